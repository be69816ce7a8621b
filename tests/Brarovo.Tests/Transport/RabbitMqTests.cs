/*
 * Runs the broker-based exchanges against a live RabbitMQ broker and a CloudStandIn in rmq modes.
 * Each test uses its own GUID-named in and out queues. Connect attaches the fixture queue as the
 * exchange's sender on start and detaches it on stop, then connects. RoundTrip starts the queue's
 * sending loop and sends a courier command. It then waits for the DeliveryOrderUpdated reply on
 * the expected channel, disposes the exchange and stops the loop. The last test aims at a loopback
 * port with no broker and checks attempt counting and bug report throttling.
 */
using System;
using System.Linq;
using System.Threading;
using braratroTransport.TransportService.Contracts;
using braratroTransport.Utils;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Xunit;

namespace Brarovo.Tests.Transport
{
    /// <summary>
    /// Needs the RabbitMQ broker on 127.0.0.1:5672 (guest/guest), as .ci/run starts it.
    /// </summary>
    [Collection("Front")]
    public class RabbitMqTests
    {
        private readonly FrontFixture f = new FrontFixture();
        /// <summary>
        /// GUID-named queues keep tests and runs from reading each other's messages.
        /// </summary>
        private readonly string queueIn = "test.in." + Guid.NewGuid().ToString("N");
        private readonly string queueOut = "test.out." + Guid.NewGuid().ToString("N");

        /// <summary>
        /// The default node is the local broker; the unreachable test overrides it with port 1.
        /// </summary>
        private RabbitMqCredentials Credentials(string node = "127.0.0.1:5672") =>
            new RabbitMqCredentials("guest", "guest", new[] { node }, queueIn, queueOut, "reply.");

        /// <summary>Wires the exchange to the queue as HandshakeWorker does, and connects it.</summary>
        private RmqInRmqOutExchange Connect(RmqInRmqOutExchange exchange)
        {
            ((ICloudExchange)exchange).OnStartListening += f.Queue.SetMessageSender;
            ((ICloudExchange)exchange).OnStopListening += () => f.Queue.SetMessageSender(null);
            // The handlers are attached before connecting, so the queue gets its sender as soon as
            // listening starts.
            exchange.ReconnectIfNeed(Credentials(), null);
            return exchange;
        }

        /// <summary>
        /// Each call builds a new processor that writes results into the fixture's queue.
        /// </summary>
        private TransportMessageProcessor Processor() =>
            new TransportMessageProcessor(f.Queue, new IncomingMessageCounter(new MethodCallSettingsFactory()));

        private static EventLoggerFactory Loggers() => new EventLoggerFactory(PluginContextEx.Log);

        private void RoundTrip(CloudStandIn cloud, RmqInRmqOutExchange exchange, string via)
        {
            using (var stop = new CancellationTokenSource())
            {
                // Run returns the sending loop's task, which ends after the token is cancelled; it
                // is awaited with Wait below.
                var sending = f.Queue.Run(stop.Token);
                Assert.True(exchange.IsOpen);

                cloud.Send("Orders/UpdateDeliveryCourier", new { OrderId = f.Delivery.Id, CourierId = f.Courier.Id }.ToJson());

                // CloudStandIn tags each received message with "via". Replies through the broker
                // read "rmq:" plus the out queue, and the HTTP variant reads "http".
                CloudStandIn.Until(() => cloud.Received().Any(r => (string)r["route"] == OutgoingRoutes.DeliveryOrderUpdated && (string)r["via"] == via));
                Assert.Same(f.Courier, f.Delivery.Courier);
                // With the exchange disposed, IsOpen must report false.
                exchange.Dispose(true);
                Assert.False(exchange.IsOpen);
                // Cancelling and then waiting ensures the loop has stopped before the fixture goes
                // away.
                stop.Cancel();
                sending.Wait();
            }
        }

        [Fact]
        public void RmqInRmqOut_CommandInAndResultOutThroughTheBroker()
        {
            using (var cloud = new CloudStandIn("--mode", "rmq", "--queue-in", queueIn, "--queue-out", queueOut))
                RoundTrip(cloud, Connect(new RmqInRmqOutExchange(Processor(), Loggers(), FrontExchangeOptions.None)), "rmq:" + queueOut);
        }

        [Fact]
        public void RmqInHttpOut_CommandInThroughTheBrokerAndResultOverHttp()
        {
            // Commands still come in through the broker, while RmqInHttpOutExchange posts results
            // to cloud.Url over HTTP.
            using (var cloud = new CloudStandIn("--mode", "rmq-http", "--queue-in", queueIn, "--queue-out", queueOut))
                RoundTrip(cloud, Connect(new RmqInHttpOutExchange(Processor(), Loggers(), FrontExchangeOptions.RmqInHttpOutExchange, cloud.Url)), "http");
        }

        [Fact]
        public void InternalRequests_AreAnsweredToTheirReplyQueue()
        {
            using (var cloud = new CloudStandIn("--mode", "rmq", "--queue-in", queueIn, "--queue-out", queueOut))
            using (var stop = new CancellationTokenSource())
            {
                var exchange = Connect(new RmqInRmqOutExchange(Processor(), Loggers(), FrontExchangeOptions.None));
                var sending = f.Queue.Run(stop.Token);

                cloud.Send("Internal/GetTerminalGroupData", "{}");
                // Asks for the known delivery order and one random id; the reply checked below
                // holds exactly one order, the known one.
                cloud.Send("Orders/MobileSyncOrders", new { OrderIds = new[] { f.Delivery.Id, Guid.NewGuid() } }.ToJson());

                CloudStandIn.Until(() => cloud.ReceivedOn(OutgoingRoutes.TerminalGroupData) != null && cloud.ReceivedOn(OutgoingRoutes.MobileSyncOrders) != null);
                // Internal requests are answered on "rmq:cloud.reply", not on the test's out
                // queue.
                Assert.Equal("rmq:cloud.reply", (string)cloud.ReceivedOn(OutgoingRoutes.TerminalGroupData)["via"]);
                Assert.Contains(f.Front.TerminalGroup.Id.ToString(), (string)cloud.ReceivedOn(OutgoingRoutes.TerminalGroupData)["data"]);
                var orders = Newtonsoft.Json.Linq.JArray.Parse((string)cloud.ReceivedOn(OutgoingRoutes.MobileSyncOrders)["data"]);
                Assert.Equal(f.Delivery.Id, (Guid)Assert.Single(orders)["Id"]);
                exchange.Dispose(false);
                stop.Cancel();
                sending.Wait();
            }
        }

        [Fact]
        public void BrokerUnreachable_AttemptsAreCountedAndReportedOnceWithinTheThrottle()
        {
            using (var cloud = new CloudStandIn())
            {
                var exchange = new RmqInRmqOutExchange(Processor(), Loggers(), FrontExchangeOptions.None);
                // Nothing listens on loopback port 1, so every connect attempt fails.
                var unreachable = Credentials("127.0.0.1:1");

                exchange.ReconnectIfNeed(unreachable, null);
                // A second attempt, this time with the same credentials also given as the second
                // argument, is still made and counted.
                exchange.ReconnectIfNeed(unreachable, unreachable);

                Assert.False(exchange.IsOpen);
                // Both failures are counted, but the 60-minute bug report interval lets only one
                // BrokerUnreachable report through.
                Assert.Contains("failed connect attempts: 2", exchange.ConnectionStatus);
                Assert.Single(cloud.Received(), r => (string)r["route"] == "BugReport" && ((string)r["data"]).Contains("BrokerUnreachable"));
            }
        }
    }
}

/*
 * Dispatches incoming cloud commands and counts incoming messages. IncomingMessageProcessor maps
 * each route to one command processor and hands the matching one the JSON body and the correlation
 * id. All the processors share the queue manager they send their results through.
 * IncomingMessageCounter adds up a count with Interlocked, and on each handshake it reports and
 * resets the count, adding it back if the report fails.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using braratroTransport.ServiceClient;
using braratroTransport.TransportService.Client;
using braratroTransport.TransportService.Contracts;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.UpdateOrder;

namespace Brarovo.Front.Api.Transport.MessagesQueue
{
    /// <summary>
    /// Routes an incoming command by its route to its command processor.
    /// </summary>
    public sealed class IncomingMessageProcessor
    {
        private readonly IDictionary<string, ICommandProcessor> processors;

        public IncomingMessageProcessor(IMessagesQueueManager messagesQueueManager)
        {
            // Route lookup ignores case, so orders/printbill reaches PrintBillProcessor.
            processors = new Dictionary<string, ICommandProcessor>(StringComparer.OrdinalIgnoreCase)
            {
                ["Orders/CreateDeliveryOrder"] = new CreateDeliveryOrderProcessor(messagesQueueManager),
                ["Orders/PrintBill"] = new PrintBillProcessor(messagesQueueManager),
                ["Orders/PrintDeliveryBill"] = new PrintDeliveryBillProcessor(messagesQueueManager),
                ["Orders/UpdateDeliveryCourier"] = new UpdateDeliveryCourierProcessor(messagesQueueManager),
                ["Orders/UpdateDeliveryEcs"] = new UpdateDeliveryEcsProcessor(messagesQueueManager),
                ["Orders/UpdateDeliveryStatus"] = new UpdateDeliveryStatusProcessor(messagesQueueManager),
                ["Orders/UpdateOrderPayments"] = new UpdatePaymentsProcessor(messagesQueueManager)
            };
        }

        public Task ProcessAsync(string message, string route, int? timeout, Guid correlationId, IDictionary<string, string> headers)
        {
            // A null or unregistered route is logged and then thrown as NotSupportedException.
            // What happens to the message is left to the caller.
            if (route == null || !processors.TryGetValue(route, out var processor))
            {
                PluginContextEx.Log.Error($"[{route}, {correlationId}] Unknown route, the message is rejected.");
                throw new NotSupportedException($"Unknown route: {route}");
            }
            PluginContextEx.Log.Info($"[{route}, {correlationId}] Processing incoming command.");
            // The returned task is the processor's own, so a failure inside it shows up for
            // whoever awaits this call.
            return processor.ProcessAsync(message, correlationId);
        }
    }

    /// <summary>
    /// Counts the incoming messages whose headers ask for it (TrnNeedCount) and reports the count to
    /// the transport server at the handshake.
    /// </summary>
    public sealed class IncomingMessageCounter
    {
        private readonly IMethodCallSettingsFactory methodCallSettingsFactory;
        private int count;

        public IncomingMessageCounter(IMethodCallSettingsFactory methodCallSettingsFactory)
        {
            this.methodCallSettingsFactory = methodCallSettingsFactory;
        }

        public void Increase() => System.Threading.Interlocked.Increment(ref count);

        public void HandleHandshake(ITransportServiceClient transportServiceClient, FrontHandshakeResponse handshakeResponse)
        {
            // Exchange reads the count and zeroes it in one step. Increments made while the report
            // is in flight go into the next count, so none is lost or sent twice.
            var counted = System.Threading.Interlocked.Exchange(ref count, 0);
            if (counted == 0)
                return;
            transportServiceClient.ReportIncomingMessageCount(counted, methodCallSettingsFactory.CreateDefault(Guid.NewGuid()))
                .ContinueWith(task =>
                {
                    if (task.IsFaulted)
                    {
                        // On failure the reported amount is added back. With 5 counted and 2 new
                        // arrivals during the report, the next handshake reports 7.
                        System.Threading.Interlocked.Add(ref count, counted);
                        PluginContextEx.Log.Warn($"Unable to report incoming messages count: {task.Exception?.GetBaseException().Message}");
                    }
                });
        }
    }
}

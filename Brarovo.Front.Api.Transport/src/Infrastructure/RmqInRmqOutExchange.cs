/*
 * Connects to RabbitMQ with the handshake credentials. It consumes commands from QueueIn, hands
 * each one to the message processor and acks it, and publishes outgoing messages to QueueOut or to
 * a reply queue. Under connectionLock, ReconnectIfNeed keeps an open connection whose credentials
 * are equal, and otherwise closes and reconnects. On success it raises OnStartListening with
 * itself as the sender, and Close raises OnStopListening when a connection existed.
 * RmqInHttpOutExchange keeps the RabbitMQ input but overrides PublishMessage to post over HTTP.
 * EventLoggerFactory gives each received message a debug-level event logger bound to its
 * correlation id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using braratroTransport.Logging.Events;
using braratroTransport.RabbitMqClient;
using braratroTransport.ServiceClient;
using braratroTransport.TransportService.Client;
using braratroTransport.TransportService.Contracts;
using Brarovo.Front.Api.Transport.MessagesQueue;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public sealed class EventLoggerFactory
    {
        private readonly TransportLogger log;

        public EventLoggerFactory(TransportLogger log)
        {
            this.log = log;
        }

        public EventLogger Create(Guid correlationId) => new EventLogger(correlationId, log.Debug);
    }

    /// <summary>
    /// Commands come in from the credentials' QueueIn and results go out to QueueOut (a reply to its
    /// reply-to queue), both through RabbitMQ. While it listens the exchange is the queue's sender.
    /// </summary>
    public class RmqInRmqOutExchange : ICloudExchange, ICloudMessageSender
    {
        /// <summary>
        /// The header that carries the message's RevisionEntityType on published messages.
        /// </summary>
        private const string RevisionEntityTypeHeader = "RevisionEntityType";

        private readonly IMessageProcessor processor;
        private readonly EventLoggerFactory eventLoggerFactory;
        private readonly ConnectAttemptsCounter connectAttempts = new ConnectAttemptsCounter();
        private readonly object connectionLock = new object();
        private IConnection connection;
        private IChannel channel;
        /// <summary>
        /// The credentials of the current connection, null while closed. They decide whether a
        /// reconnect can be skipped, and they supply QueueOut.
        /// </summary>
        private RabbitMqCredentials connectedCredentials;

        public RmqInRmqOutExchange(IMessageProcessor processor, EventLoggerFactory eventLoggerFactory, FrontExchangeOptions exchangeOptions)
        {
            this.processor = processor ?? throw new ArgumentNullException(nameof(processor));
            this.eventLoggerFactory = eventLoggerFactory ?? throw new ArgumentNullException(nameof(eventLoggerFactory));
            ExchangeOptions = exchangeOptions;
        }

        public event Action<ICloudMessageSender> OnStartListening;
        public event Action OnStopListening;

        public FrontExchangeOptions ExchangeOptions { get; }

        /// <summary>
        /// The exchange counts as open only when both the connection and its channel are open. A
        /// null connection or channel counts as closed.
        /// </summary>
        public bool IsOpen => connection?.IsOpen == true && channel?.IsOpen == true;

        public bool IsReady => IsOpen;

        public string ConnectionStatus => IsOpen
            ? $"RMQ connection is open [{connection.Endpoint}]"
            : $"RMQ connection is closed [failed connect attempts: {connectAttempts.GetAndReset()?.ToString() ?? "0"}]";

        protected RabbitMqCredentials Credentials => connectedCredentials;

        public void ReconnectIfNeed(RabbitMqCredentials credentials, RabbitMqCredentials prevCredentials)
        {
            lock (connectionLock)
            {
                // Null credentials close any connection and leave the exchange closed.
                if (credentials == null)
                {
                    Close();
                    return;
                }
                // Equal credentials keep an open connection. A connection that dropped is still
                // rebuilt even when the credentials are equal, because IsOpen is false then.
                if (IsOpen && SameCredentials(credentials, connectedCredentials))
                    return;

                Close();
                try
                {
                    // Connect is awaited synchronously here, so the whole reconnect runs inside
                    // the lock.
                    Connect(credentials).GetAwaiter().GetResult();
                    connectedCredentials = credentials;
                    PluginContextEx.Log.Info($"RMQ connected to {connection.Endpoint}, listening to {credentials.QueueIn}.");
                }
                catch (Exception e)
                {
                    // A failed connect is counted and logged, the partly built connection is
                    // closed, and a BrokerUnreachable bug report is sent. No exception leaves the
                    // method, and OnStartListening is not raised.
                    connectAttempts.IncConnectAttempts();
                    PluginContextEx.Log.Error($"RMQ connect to [{string.Join(", ", credentials.RmqNodes)}] failed: {e.Message}");
                    Close();
                    PluginContextEx.BugReportNotifier.SendMessage(e, ReportExceptionType.BrokerUnreachable);
                    return;
                }
            }
            // This is reached only after a successful connect, and it is raised after the lock has
            // been released.
            OnStartListening?.Invoke(this);
        }

        /// <summary>
        /// Publishes to the default exchange with the queue name as routing key, so the message
        /// goes straight to that queue. The route travels as the AMQP type, the correlation id as
        /// its property, and the time left to live as the per-message expiration. A message that
        /// never expires gets no expiration.
        /// </summary>
        public virtual void PublishMessage(Message message)
        {
            var (_, expiration) = MessageHelper.GetExpiration(message);
            var properties = new BasicProperties
            {
                Type = message.Route,
                CorrelationId = message.CorrelationId.ToString(),
                Expiration = expiration?.ToString(),
                Headers = new Dictionary<string, object>()
            };
            if (message.RevisionEntityType != null)
                properties.Headers[RevisionEntityTypeHeader] = message.RevisionEntityType.Value;
            // A message with a ReplyTo goes to that queue, and any other message goes to the
            // credentials' QueueOut.
            var queue = string.IsNullOrEmpty(message.ReplyTo) ? connectedCredentials.QueueOut : message.ReplyTo;
            channel.BasicPublishAsync(string.Empty, queue, false, properties, Encoding.UTF8.GetBytes(message.Data ?? string.Empty))
                .AsTask().GetAwaiter().GetResult();
            PluginContextEx.Log.Info($"[{message.Route}, {message.CorrelationId}] Published to {queue}.");
        }

        public void Dispose(bool gracefulShutdown)
        {
            lock (connectionLock)
                Close(gracefulShutdown);
        }

        private async Task Connect(RabbitMqCredentials credentials)
        {
            var factory = new ConnectionFactory
            {
                UserName = credentials.AppId,
                Password = credentials.Password,
                ClientProvidedName = "Brarovo.Front.Api.Transport",
                AutomaticRecoveryEnabled = false
            };
            // Each of the RmqNodes is parsed as an AMQP endpoint. Automatic recovery is off, so a
            // lost connection shows only as IsOpen being false, and ReconnectIfNeed rebuilds it.
            connection = await factory.CreateConnectionAsync(credentials.RmqNodes.Select(AmqpTcpEndpoint.Parse).ToList());
            channel = await connection.CreateChannelAsync();
            var consumer = new AsyncEventingBasicConsumer(channel);
            // The channel is captured so each message is acked on the channel it arrived on, even
            // after a reconnect replaces the field.
            var consumerChannel = channel;
            consumer.ReceivedAsync += (_, args) => Receive(args, consumerChannel);
            // Auto-ack is false, so Receive acks each delivery explicitly.
            await channel.BasicConsumeAsync(credentials.QueueIn, false, consumer);
        }

        private async Task Receive(BasicDeliverEventArgs args, IChannel consumerChannel)
        {
            var properties = args.BasicProperties;
            // A missing or malformed correlation id is replaced with a new one, so logging and
            // processing still have an id.
            var correlationId = Guid.TryParse(properties.CorrelationId, out var id) ? id : Guid.NewGuid();
            // Header values that arrive as byte arrays are decoded as UTF-8, and other values are
            // turned into text with ToString.
            var headers = properties.Headers?.ToDictionary(h => h.Key, h => h.Value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : h.Value?.ToString());
            // The AMQP expiration text, for example 30000, becomes the processing timeout. A
            // missing or non-numeric value gives null.
            var timeout = int.TryParse(properties.Expiration, out var expiration) ? expiration : (int?)null;
            var eventLogger = eventLoggerFactory.Create(correlationId);
            try
            {
                eventLogger.Info($"Received {properties.Type} from {args.RoutingKey}.");
                await processor.ProcessAsync(Encoding.UTF8.GetString(args.Body.ToArray()), properties.Type, timeout, properties.ReplyTo, correlationId, headers, eventLogger);
            }
            catch (Exception e)
            {
                PluginContextEx.Log.Error($"[{properties.Type}, {correlationId}] Failed to process incoming message: {e.Message}");
            }
            // The ack is sent after processing, whether processing succeeded or threw, so a
            // failing message is removed from the queue and not redelivered.
            await consumerChannel.BasicAckAsync(args.DeliveryTag, false);
        }

        private void Close(bool gracefulShutdown = true)
        {
            var wasOpen = connection != null;
            try
            {
                // A graceful close runs the AMQP close first. If that fails, the failure is only
                // logged, and the channel and connection are still disposed.
                if (gracefulShutdown && connection?.IsOpen == true)
                    connection.CloseAsync().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                PluginContextEx.Log.Warn($"RMQ close failed: {e.Message}");
            }
            channel?.Dispose();
            connection?.Dispose();
            channel = null;
            connection = null;
            connectedCredentials = null;
            // OnStopListening fires only if a connection object existed, so closing an exchange
            // that is already closed raises nothing.
            if (wasOpen)
                OnStopListening?.Invoke();
        }

        /// <summary>
        /// The node lists must match in order as well as in content.
        /// </summary>
        private static bool SameCredentials(RabbitMqCredentials a, RabbitMqCredentials b) =>
            a != null && b != null && a.AppId == b.AppId && a.Password == b.Password && a.QueueIn == b.QueueIn &&
            a.QueueOut == b.QueueOut && a.RmqNodes.SequenceEqual(b.RmqNodes);
    }

    /// <summary>
    /// Commands come in through RabbitMQ; results are posted over HTTP to the transport server with
    /// the credentials' auth headers.
    /// </summary>
    public sealed class RmqInHttpOutExchange : RmqInRmqOutExchange
    {
        private readonly ITransportServiceClient transportServiceClient;

        public RmqInHttpOutExchange(IMessageProcessor processor, EventLoggerFactory eventLoggerFactory, FrontExchangeOptions exchangeOptions, string transportServerUri)
            : base(processor, eventLoggerFactory, exchangeOptions)
        {
            // The client's own calls are logged through HandshakeTransportLogger.
            transportServiceClient = new TransportServiceClient(new HttpClient(), new TransportServiceClientOptions(transportServerUri), null, HandshakeTransportLogger.Instance);
        }

        public override void PublishMessage(Message message)
        {
            // The auth headers come from the credentials of the current RabbitMQ connection, and a
            // reply target is sent as the TrnReplyTo header.
            var settings = new MethodCallSettings(message.CorrelationId).AddAuth(Credentials, message.CorrelationId);
            if (!string.IsNullOrEmpty(message.ReplyTo))
                settings.Headers["TrnReplyTo"] = message.ReplyTo;
            transportServiceClient.SendMessage(message.Route, message.Data, settings).GetAwaiter().GetResult();
            PluginContextEx.Log.Info($"[{message.Route}, {message.CorrelationId}] Posted to the transport server.");
        }
    }
}

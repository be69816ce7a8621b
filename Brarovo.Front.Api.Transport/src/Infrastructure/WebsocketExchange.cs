/*
 * Exchange used when messages travel over the WebSocket. It registers the WebSocket worker as the
 * queue manager's message sender on construction and clears that sender on Dispose. It reports
 * itself as open and needing no RabbitMQ connection.
 */
using System;
using braratroTransport.TransportService.Contracts;
using Brarovo.Front.Api.Transport.MessagesQueue;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public class WebsocketExchange : ICloudExchange
    {
        private readonly MessagesQueueManager messagesQueueManager;

        public WebsocketExchange(MessagesQueueManager messagesQueueManager, WebSocketWorker webSocketWorker,
            FrontExchangeOptions exchangeOptions)
        {
            this.messagesQueueManager = messagesQueueManager;
            messagesQueueManager.SetMessageSender(webSocketWorker);
            ExchangeOptions = exchangeOptions;
        }

        /// <summary>
        /// Fixed text, since this mode keeps no broker connection to report on.
        /// </summary>
        public string ConnectionStatus => "RMQ connection is not required";
        public bool IsOpen => true;
        public FrontExchangeOptions ExchangeOptions { get; }

        public void ReconnectIfNeed(RabbitMqCredentials credentials, RabbitMqCredentials prevCredentials)
        {
        }

        public void Dispose(bool gracefulShutdown)
        {
            messagesQueueManager.SetMessageSender(null);
        }

        public event Action<ICloudMessageSender> OnStartListening;
        public event Action OnStopListening;
    }
}

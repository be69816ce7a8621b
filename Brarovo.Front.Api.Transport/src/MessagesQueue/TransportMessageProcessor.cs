/*
 * Dispatches an incoming transport message by route. Terminal group data requests and mobile order
 * sync requests go to their own processors, and every other route goes to the general incoming
 * message processor. The constructor builds all three processors around the same queue manager. A
 * blank message or route, or a blank replyTo on the two request routes, throws
 * ArgumentNullException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using braratroTransport.Logging.Events;
using braratroTransport.OrdersService.Contracts.Front.Incoming;
using braratroTransport.PublicApi.Contracts.Front;
using braratroTransport.RabbitMqClient;
using braratroTransport.Utils;
using Brarovo.Front.Api.Transport.MobileDeliveryOrder;
using Brarovo.Front.Api.Transport.TerminalGroupData;

namespace Brarovo.Front.Api.Transport.MessagesQueue
{
    public sealed class TransportMessageProcessor : IMessageProcessor, IDisposable
    {
        private readonly MobileDeliveryOrderProcessor mobileDeliveryOrderProcessor;
        private readonly TerminalGroupDataProcessor terminalGroupDataProcessor;
        private readonly IncomingMessageProcessor incomingMessageProcessor;
        private readonly IncomingMessageCounter incomingMessageCounter;

        public TransportMessageProcessor(IMessagesQueueManager messagesQueueManager, IncomingMessageCounter incomingMessageCounter)
        {
            if (messagesQueueManager == null)
            {
                throw new ArgumentNullException(nameof(messagesQueueManager));
            }
            this.incomingMessageCounter = incomingMessageCounter ?? throw new ArgumentNullException(nameof(incomingMessageCounter));

            incomingMessageProcessor = new IncomingMessageProcessor(messagesQueueManager);
            mobileDeliveryOrderProcessor = new MobileDeliveryOrderProcessor(messagesQueueManager);
            terminalGroupDataProcessor = new TerminalGroupDataProcessor(messagesQueueManager);
        }

        public async Task ProcessAsync(string message, string route, int? timeout, string replyTo, Guid correlationId,
            IDictionary<string, string> headers, EventLogger eventLogger)
        {
            // IsNullOrWhiteSpace rejects a message of only spaces the same way as null.
            if (string.IsNullOrWhiteSpace(message))
            {
                throw new ArgumentNullException(nameof(message));
            }
            if (string.IsNullOrWhiteSpace(route))
            {
                throw new ArgumentNullException(nameof(route));
            }

            // Only the presence of the header key matters; its value is ignored. The count is
            // raised before routing, so a message that fails later is still counted.
            if (headers?.ContainsKey("TrnNeedCount") == true)
            {
                incomingMessageCounter.Increase();
            }

            switch (route)
            {
                case "Internal/GetTerminalGroupData":
                {
                    // The JSON is parsed before replyTo is checked, so bad JSON fails first.
                    var request = message.FromJson<CollectTerminalGroupDataRequest>();
                    // Both request routes pass replyTo on to their processor and refuse to run
                    // without it.
                    if (string.IsNullOrWhiteSpace(replyTo))
                    {
                        throw new ArgumentNullException(nameof(replyTo));
                    }
                    await terminalGroupDataProcessor.Process(request, correlationId, replyTo);
                }
                    break;
                case "Orders/MobileSyncOrders":
                {
                    var request = message.FromJson<MobileOrdersSyncRequest>();
                    if (string.IsNullOrWhiteSpace(replyTo))
                    {
                        throw new ArgumentNullException(nameof(replyTo));
                    }
                    // This call is not awaited; ProcessAsync continues as soon as Process returns.
                    mobileDeliveryOrderProcessor.Process(request, correlationId, replyTo);
                }
                    break;
                default:
                    // Other routes receive the timeout and headers but not replyTo.
                    await incomingMessageProcessor.ProcessAsync(message, route, timeout, correlationId, headers);
                    break;
            }
            
        }

        public void Dispose()
        {
        }
    }
}

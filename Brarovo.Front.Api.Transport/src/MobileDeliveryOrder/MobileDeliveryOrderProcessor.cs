/*
 * Looks up each delivery order id from the sync request at the Front, turns the ones found into
 * OrderInfo entries and uploads them as one JSON array on the mobile sync route, with the
 * request's correlation id and reply-to address.
 */
using System;
using System.Linq;
using braratroTransport.OrdersService.Contracts.Front.Incoming;
using braratroTransport.Utils;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.MessagesQueue;

namespace Brarovo.Front.Api.Transport.MobileDeliveryOrder
{
    /// <summary>
    /// Answers the mobile orders sync request with the delivery orders it names (those the Front
    /// has) to its reply-to queue.
    /// </summary>
    public sealed class MobileDeliveryOrderProcessor
    {
        private readonly IMessagesQueueManager messagesQueueManager;

        public MobileDeliveryOrderProcessor(IMessagesQueueManager messagesQueueManager)
        {
            this.messagesQueueManager = messagesQueueManager;
        }

        public void Process(MobileOrdersSyncRequest request, Guid correlationId, string replyTo)
        {
            // A null id list gives an empty array, which is still sent. Ids with no delivery order
            // are dropped, so 3 ids with 1 unknown reply with 2 orders, and the log line reads "2
            // of 3".
            var orders = (request.OrderIds ?? Enumerable.Empty<Guid>().ToList())
                .Select(id => PluginContext.Operations.TryGetDeliveryOrderById(id))
                .Where(order => order != null)
                .Select(OrderInfo.Of)
                .ToArray();
            PluginContextEx.Log.Info($"[{correlationId}] Mobile orders sync: {orders.Length} of {request.OrderIds?.Count ?? 0} orders found, replying to {replyTo}.");
            messagesQueueManager.Upload(new Message(orders.ToJson(), OutgoingRoutes.MobileSyncOrders, correlationId, null, replyTo));
        }
    }
}

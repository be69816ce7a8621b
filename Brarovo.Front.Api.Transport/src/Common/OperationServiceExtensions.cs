/*
 * Helpers over the Front operation service for the transport's order commands: lookups that turn a
 * missing order into EntityNotFoundException, printing of unprinted items, grouping of delivery
 * statuses, and staging and processing of external prepayments. AddExternalPrepayments stages
 * payment items in an edit session. ProcessPrepayments then processes the unprocessed ones, but
 * only once the order is among the submitted entities, so the edit session must be submitted
 * between the two calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Transport.Exceptions;
using TransportPaymentItem = braratroTransport.OrdersService.Contracts.Front.Incoming.PaymentItem;

namespace Brarovo.Front.Api.Transport.Common
{
    public static class OperationServiceExtensions
    {
        /// <summary>
        /// A null from TryGetOrderById becomes EntityNotFoundException, which OrderErrorInfoFactory
        /// maps to the EntityNotFound code.
        /// </summary>
        public static IOrder GetRequiredOrder(this IOperationService operations, Guid orderId) =>
            operations.TryGetOrderById(orderId) ?? throw new EntityNotFoundException("Order", orderId);

        public static IDeliveryOrder GetRequiredDeliveryOrder(this IOperationService operations, Guid orderId) =>
            operations.TryGetDeliveryOrderById(orderId) ?? throw new EntityNotFoundException("Delivery order", orderId);

        /// <summary>
        /// Prints the order's items that the kitchen has not got yet.
        /// </summary>
        public static void PrintOrderItems(IOrder order, ICredentials credentials)
        {
            // Items are filtered to those with IsPrinted false and copied into a list; if none
            // remain, nothing is sent to print.
            var items = order.Items.Where(item => !item.IsPrinted).ToList();
            if (items.Count > 0)
                PluginContext.Operations.PrintOrderItems(credentials, order, items);
        }
    }

    public static class DeliveryStatusExtensions
    {
        /// <summary>
        /// Unconfirmed and New both count as new at the Front; IsFrontWaitingStatus groups Waiting
        /// and NextSms in the same way.
        /// </summary>
        public static bool IsFrontNewStatus(this DeliveryStatus status) =>
            status == DeliveryStatus.Unconfirmed || status == DeliveryStatus.New;

        public static bool IsFrontWaitingStatus(this DeliveryStatus status) =>
            status == DeliveryStatus.Waiting || status == DeliveryStatus.NextSms;
    }

    public static class PaymentExtensions
    {
        /// <summary>
        /// Stages the request's payments as external prepayments of the order.
        /// </summary>
        public static IReadOnlyList<PaymentItem> AddExternalPrepayments(this IEditSession editSession, IOrder order, List<TransportPaymentItem> items)
        {
            // ToList runs the selector at once, so every item is added to the edit session here; a
            // missing payment type throws partway through, after the earlier items have already
            // been staged.
            return items.Select(item =>
            {
                var paymentType = PluginContext.Operations.GetPaymentTypeById(item.PaymentTypeId) ?? throw new EntityNotFoundException("Payment type", item.PaymentTypeId);
                return editSession.AddPaymentItem(item.Sum, paymentType, true, true, item.IsProcessedExternally, order);
            }).ToList();
        }
    }

    public static class PaymentProccessing
    {
        /// <summary>
        /// Processes at the Front the submitted prepayments that were not processed externally.
        /// </summary>
        public static void ProcessPrepayments(IOperationService operations, ICredentials credentials, IReadOnlyList<PaymentItem> prepayments, IOrder order, SubmittedEntities submittedEntities)
        {
            // An order that is not in submittedEntities.Entities throws before any prepayment is
            // processed.
            if (!submittedEntities.Entities.Contains(order))
                throw new InvalidOperationException($"Order {order.Id} was not submitted.");
            // Only prepayments whose IsProcessed is false are passed to ProcessPrepay, one at a
            // time.
            foreach (var prepayment in prepayments.Where(p => !p.IsProcessed))
                operations.ProcessPrepay(credentials, order, prepayment);
        }
    }
}

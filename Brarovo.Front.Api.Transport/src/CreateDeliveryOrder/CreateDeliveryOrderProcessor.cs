/*
 * Handles one create-order request: it logs the request, turns away an id already stored,
 * validates, converts into a delivery order, uploads the order to the messages queue and notifies
 * the front. Each failure is matched by kind, turned into error info, uploaded under the request's
 * correlation id and then rethrown, so the caller still sees the exception after the queue has
 * been told. A repeated request is handled apart from this path: the stored order is sent again
 * instead of a new one being built.
 */
using System;
using braratroTransport.OrdersService.Contracts.Front.Incoming;
using braratroTransport.Utils;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Transport.Exceptions;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder.Validation;
using Brarovo.Front.Api.Transport.MessagesQueue;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder
{
    /// <summary>
    /// Handles a create-order command: checks for duplicates, validates, converts and reports the
    /// result or the error to the queue.
    /// </summary>
    public sealed class CreateDeliveryOrderProcessor : CommandProcessor<CreateOrderRequest>
    {
        /// <summary>
        /// One converter per processor instance, reused for every request it handles.
        /// </summary>
        private readonly OrderConverter converter = new OrderConverter();

        public CreateDeliveryOrderProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
        {
        }

        protected override void Process(CreateOrderRequest request, CommandContextLogger log)
        {
            // Read before the try block so every catch can log them and build error info, even
            // when the failure comes from the first step.
            var orderId = request.Id;
            var deliveryId = request.DeliveryId;
            try
            {
                LogBeforeSave(request, log);
                // An order with the same id already stored is reported as a duplicate error rather
                // than created twice.
                if (PluginContext.Operations.TryGetDeliveryOrderById(orderId) != null)
                {
                    throw new OrderValidationException(orderId, ErrorCode.OrderDuplicateId, $"Order already exists: {orderId}.", Brarovo.Front.Localization.Resources.TransportLocalResources.OrderAlreadyExists);
                }

                // The order type returned here is an input to Convert, so validation has to run
                // before conversion.
                IOrderType orderType = OrderRequestValidator.Validate(request, createMode: true, log.Info);
                IDeliveryOrder order = converter.Convert(request, orderType);
                LogAfterSave(order, log);
                // The upload and the front notification run only after Convert has returned an
                // order, so a conversion failure sends error info alone.
                MessagesQueueManager.UploadOrderCreate(order, log.CorrelationId);
                PluginContextEx.OrderOperationsNotifier.PostCreateDeliveryOrderNotificationToFront(order.Number, order.ExpectedDeliverTime);
            }
            catch (OrderValidationException ex)
            {
                // Validation errors carry their own order id, so the factory below gets only the
                // exception.
                log.Info($"Can not create delivery order {orderId} / {deliveryId} due to validation error: {ex.Message}.");
                var errorInfo = OrderErrorInfoFactory.Create(ex);
                MessagesQueueManager.UploadOrderError(errorInfo, log.CorrelationId);
                // Rethrown after the upload so the failure still reaches the caller of Process.
                throw;
            }
            catch (EntityNotFoundException ex)
            {
                log.Info($"Can not create delivery order {orderId} / {deliveryId}: {ex.Message}.");
                // This exception does not carry the order id, so the request's id is passed in.
                var errorInfo = OrderErrorInfoFactory.Create(ex, orderId);
                MessagesQueueManager.UploadOrderError(errorInfo, log.CorrelationId);
                throw;
            }
            catch (Exception ex)
            {
                // Unlike the two catches above, this logs the whole exception, not only its
                // message.
                log.Info($"Can not create delivery order {orderId} / {deliveryId}: {ex}.");
                // Errors that are not expected are reported as internal server errors carrying the
                // order id.
                var errorInfo = OrderErrorInfoFactory.CreateInternalServerError(ex, orderId);
                MessagesQueueManager.UploadOrderError(errorInfo, log.CorrelationId);
                throw;
            }
        }

        /// <summary>
        /// Resends the stored order for a repeated request; returns true even when the order is not
        /// found.
        /// </summary>
        protected override bool AckDuplicateIfNeed(CreateOrderRequest request, CommandContextLogger log)
        {
            log.Info($"Delivery order {request.DeliveryId} already created. Sending saved order to CloudApi.");
            var deliveryOrderById = PluginContext.Operations.TryGetDeliveryOrderById(request.Id);
            if (deliveryOrderById == null)
            {
                log.Info($"Delivery order {request.DeliveryId} not found. Skip sending saved order to CloudApi.");
            }
            else
            {
                MessagesQueueManager.UploadOrderCreate(deliveryOrderById, log.CorrelationId);
            }

            // True on both branches, so a repeated request is acknowledged whether or not the
            // stored order was found.
            return true;
        }

        private void LogBeforeSave(CreateOrderRequest request, CommandContextLogger log)
        {
            log.Info($"Start converting delivery order {request.Id} / {request.DeliveryId}.");
            if (request.DiscountsInfo != null)
            {
                log.Info("DiscountsInfo before CreateDeliveryOrderProcessor: " + request.DiscountsInfo.ToJson());
            }
        }

        private void LogAfterSave(IDeliveryOrder order, CommandContextLogger log)
        {
            log.Info($"Delivery order {order.Id} created. DeliveryId: {order.DeliveryId}, Number: {order.Number}, Sum: {order.ResultSum:F2}.");
            // Paired with the DiscountsInfo logged before conversion, so sums and discounts can be
            // compared before and after.
            log.LogSumAndDiscounts(order, "after CreateDeliveryOrderProcessor");
        }
    }
}

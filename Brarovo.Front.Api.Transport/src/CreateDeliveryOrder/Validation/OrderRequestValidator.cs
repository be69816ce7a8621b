/*
 * Checks a create-order request in a fixed order and stops at the first problem with an
 * OrderValidationException that carries the error code and localized text. The checks are: a
 * missing id in create mode, an unknown or Common order type, no items, an unknown product, and
 * courier delivery without a delivery point. On success it returns the resolved order type, which
 * OrderConverter takes.
 */
using System;
using System.Linq;
using braratroTransport.OrdersService.Contracts.Front.Incoming;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Transport.Exceptions;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder.Validation
{
    /// <summary>
    /// Checks a create request before anything is built and returns its order type.
    /// </summary>
    public static class OrderRequestValidator
    {
        public static IOrderType Validate(CreateOrderRequest request, bool createMode, Action<string> log)
        {
            // The empty id is rejected only in create mode; otherwise Guid.Empty passes.
            if (createMode && request.Id == Guid.Empty)
            {
                throw new OrderValidationException(request.Id, ErrorCode.InvalidRequest, "Order id is not specified.", TransportLocalResources.InternalServerError);
            }

            // Without an order type in the request the first courier delivery type is taken.
            var orderTypes = PluginContext.Operations.GetOrderTypes();
            // A given OrderTypeId must match exactly; when it has no match, there is no fallback
            // to the courier type.
            var orderType = request.OrderTypeId != null
                ? orderTypes.FirstOrDefault(t => t.Id == request.OrderTypeId.Value)
                : orderTypes.FirstOrDefault(t => t.OrderServiceType == OrderServiceType.DeliveryByCourier);
            // A found type whose service type is Common is rejected the same way as a missing one,
            // so only non-Common types pass.
            if (orderType == null || orderType.OrderServiceType == OrderServiceType.Common)
            {
                throw new OrderValidationException(request.Id, ErrorCode.OrderTypeNotFound, $"Delivery order type not found: {request.OrderTypeId}.", TransportLocalResources.OrderTypeNotFound);
            }
            log($"Order type: {orderType.Name} ({orderType.Id}).");

            if (request.Items == null || request.Items.Count == 0)
            {
                throw new OrderValidationException(request.Id, ErrorCode.InvalidRequest, "Order has no items.", TransportLocalResources.OrderItemsEmpty);
            }

            // Products are looked up until the first missing one, whose id appears in both
            // messages.
            var missingProduct = request.Items.FirstOrDefault(item => PluginContext.Operations.GetProductById(item.ProductId) == null);
            if (missingProduct != null)
            {
                throw new OrderValidationException(request.Id, ErrorCode.ProductNotFound, $"Product not found: {missingProduct.ProductId}.",
                    string.Format(TransportLocalResources.ProductNotFoundFormat, missingProduct.ProductId));
            }

            // Only courier delivery requires a delivery point; other non-Common types may omit it.
            if (orderType.OrderServiceType == OrderServiceType.DeliveryByCourier && request.DeliveryPoint == null)
            {
                throw new OrderValidationException(request.Id, ErrorCode.InvalidAddress, "Courier delivery has no delivery point.", TransportLocalResources.InvalidDeliveryAddress);
            }

            return orderType;
        }
    }
}

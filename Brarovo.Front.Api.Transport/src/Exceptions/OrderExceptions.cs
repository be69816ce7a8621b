/*
 * Defines the errors an order command can end with and turns them into OrderErrorInfo for the
 * cloud. OrderErrorInfoFactory has one mapping per kind. A validation exception keeps its own code
 * and localized message. A missing entity gets EntityNotFound, with its plain message also used as
 * the localized one. Any other exception gets InternalServerError with the localized
 * internal-error text.
 */
using System;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.Front.Api.Transport.Exceptions
{
    /// <summary>
    /// The values are implicit, starting at 0 with InternalServerError, so inserting a member
    /// renumbers every member after it wherever the code is stored as a number.
    /// </summary>
    public enum ErrorCode
    {
        InternalServerError,
        InvalidRequest,
        EntityNotFound,
        OrderDuplicateId,
        IncorrectOrderStatus,
        DeliveryDateNotSpecified,
        OrderStatusChangedInBraratroFront,
        OrderTypeNotFound,
        ProductNotFound,
        InvalidAddress
    }

    /// <summary>
    /// A command the order can't take; the localized message is the one the cloud shows.
    /// </summary>
    public sealed class OrderValidationException : Exception
    {
        public OrderValidationException(Guid orderId, ErrorCode errorCode, string message, string localizedMessage) : base(message)
        {
            OrderId = orderId;
            ErrorCode = errorCode;
            LocalizedMessage = localizedMessage;
        }

        public Guid OrderId { get; }
        public ErrorCode ErrorCode { get; }
        public string LocalizedMessage { get; }
    }

    public sealed class EntityNotFoundException : Exception
    {
        /// <summary>
        /// The message names the entity and id, as in "Order not found: {id}.", and the factory
        /// reuses it as the localized message.
        /// </summary>
        public EntityNotFoundException(string entityName, Guid id) : base($"{entityName} not found: {id}.")
        {
            EntityName = entityName;
            Id = id;
        }

        public string EntityName { get; }
        public Guid Id { get; }
    }

    /// <summary>
    /// What the cloud gets when an order command fails.
    /// </summary>
    public sealed class OrderErrorInfo
    {
        public Guid OrderId { get; set; }
        public ErrorCode ErrorCode { get; set; }
        public string Message { get; set; }
        public string LocalizedMessage { get; set; }
    }

    public static class OrderErrorInfoFactory
    {
        public static OrderErrorInfo Create(OrderValidationException exception) =>
            new OrderErrorInfo { OrderId = exception.OrderId, ErrorCode = exception.ErrorCode, Message = exception.Message, LocalizedMessage = exception.LocalizedMessage };

        /// <summary>
        /// The order id is passed separately because the missing entity may be something other than
        /// the order, such as a payment type.
        /// </summary>
        public static OrderErrorInfo Create(EntityNotFoundException exception, Guid orderId) =>
            new OrderErrorInfo { OrderId = orderId, ErrorCode = ErrorCode.EntityNotFound, Message = exception.Message, LocalizedMessage = exception.Message };

        /// <summary>
        /// The exception text goes only into Message; the localized text is always the generic one.
        /// </summary>
        public static OrderErrorInfo CreateInternalServerError(Exception exception, Guid orderId) =>
            new OrderErrorInfo { OrderId = orderId, ErrorCode = ErrorCode.InternalServerError, Message = exception.Message, LocalizedMessage = TransportLocalResources.InternalServerError };
    }
}

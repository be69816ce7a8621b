/*
 * Holds the plugin's user-facing texts as constants. These are the Cloud API name and button
 * label, the notification formats for orders, reserves and banquets that are created, changed or
 * cancelled, and the error texts for failed order commands. Texts whose names end in Format are
 * composite format strings for string.Format. The caller must pass enough arguments for the
 * highest placeholder index, or formatting throws FormatException.
 */
namespace Brarovo.Front.Localization.Resources
{
    /// <summary>
    /// Тексты плагина, которые видит пользователь Front.
    /// </summary>
    public static class TransportLocalResources
    {
        public const string Transport = "Cloud API";
        public const string TransportButton = "Cloud API status";
        /// <summary>
        /// It takes two arguments: the order in {0} and the expected delivery time in {1}.
        /// </summary>
        public const string DeliveryCreatedFrontNotificationMessageFormat = "Delivery order {0} was created, expected delivery time {1}.";
        public const string OrderCreatedFrontNotificationMessageFormat = "Order {0} was created for tables {1}.";
        public const string DeliveryChangedFrontNotificationMessageFormat = "Delivery order {0} was changed, expected delivery time {1}.";
        public const string OrderChangedFrontNotificationMessageFormat = "Order {0} was changed.";
        public const string ReserveCreatedFrontNotificationMessageFormat = "A reserve was created for {0}, tables {1}.";
        /// <summary>
        /// The banquet formats take three arguments, one more than the reserve formats, because {0}
        /// names the banquet itself.
        /// </summary>
        public const string BanquetCreatedFrontNotificationMessageFormat = "Banquet {0} was created for {1}, tables {2}.";
        public const string ReserveChangedFrontNotificationMessageFormat = "The reserve for {0} was changed, tables {1}.";
        public const string BanquetChangedFrontNotificationMessageFormat = "Banquet {0} for {1} was changed, tables {2}.";
        public const string ReserveCancelledFrontNotificationMessageFormat = "The reserve for {0} was cancelled, tables {1}.";
        public const string BanquetCancelledFrontNotificationMessageFormat = "Banquet {0} for {1} was cancelled, tables {2}.";
        public const string DeliveryCancelledFrontNotificationMessageFormat = "Delivery order {0} for {1} was cancelled.";
        public const string OrderCancelledFrontNotificationMessageFormat = "Order {0} for tables {1} was cancelled.";
        /// <summary>
        /// The texts from here on that have no Format in their name contain no placeholders and are
        /// used as they stand.
        /// </summary>
        public const string EntityAlreadyInUse = "The order is being edited at another terminal.";
        public const string OrderAlreadyExists = "The order already exists.";
        public const string OrderNotFound = "The order was not found.";
        /// <summary>
        /// It takes one argument, the order status that blocks the operation.
        /// </summary>
        public const string IncorrectOrderStatusFormat = "The order status {0} does not allow this operation.";
        public const string DeliveryDateNotSpecified = "The delivery date is not specified.";
        public const string OrderStatusChangedInFront = "The order status was changed at the restaurant checkout.";
        public const string ProblemUpdateDeliveryCourier = "Cloud API could not change the courier.";
        public const string ProblemUpdateDeliveryEcs = "Cloud API could not change the external courier service.";
        public const string ProblemUpdateDeliveryStatus = "Cloud API could not change the delivery status.";
        public const string ProblemUpdateDeliveryPayments = "Cloud API could not change the payments.";
        public const string OrderTypeNotFound = "The order type was not found.";
        public const string OrderItemsEmpty = "The order has no items.";
        /// <summary>
        /// It takes one argument, the product that was not found.
        /// </summary>
        public const string ProductNotFoundFormat = "Product {0} was not found.";
        public const string InvalidDeliveryAddress = "The delivery address is not valid.";
        public const string InternalServerError = "Internal error at the terminal.";
    }
}

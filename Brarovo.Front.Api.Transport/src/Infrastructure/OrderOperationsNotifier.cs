using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Localization.Resources;
using System;
using System.Linq;
using System.Media;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    /// <summary>
    /// Класс необходим для формирования уведомлений фронту об изменениях в заказах и бронях
    /// </summary>
	public sealed class OrderOperationsNotifier
	{
        /// <summary>
        /// Синглтон класса для доступа к методам
        /// </summary>
        public static OrderOperationsNotifier Instance { get; } = new OrderOperationsNotifier();

        /// <summary>
        /// Уведомление фронта о произведенных передачей изменениях.
        /// </summary>
        /// <param name="message">Сообщение уведомления</param>
		public void PostNotificationToFront(string message)
		{
			// Shown under the Transport caption. The host delivery setting is read on every call,
			// and the beep plays only when it is enabled.
			PluginContext.Operations.AddNotificationMessage(message, TransportLocalResources.Transport);

			if (PluginContext.Operations.GetHostDeliverySettings().BeepOnDeliveriesUpdate)
				SystemSounds.Beep.Play();
		}

        /// <summary>
        /// Уведомление фронта о создании заказа на доставку. Сообщение формирует плагин, исходя из номера заказа и ожидаемого времени доставки.
        /// </summary>
        /// <param name="orderNumber">Номер заказа</param>
        /// <param name="expectedDeliveryTime">Время доставки</param>
        public void PostCreateDeliveryOrderNotificationToFront(int orderNumber, DateTime expectedDeliveryTime)
		{
            // The resource format receives {0} the order number and {1} the time, formatted with
            // the current culture.
            var message = string.Format(TransportLocalResources.DeliveryCreatedFrontNotificationMessageFormat, orderNumber, expectedDeliveryTime);
            PostNotificationToFront(message);
		}

        /// <summary>
        /// Уведомление фронта о создании заказа в зале. Сообщение формирует плагин, исходя из номера заказа и указанных столов.
        /// </summary>
        /// <param name="orderNumber">Номер заказа</param>
        /// <param name="orderedTables">Номера столов заказа</param>
        public void PostCreateOrderNotificationToFront(int orderNumber, int[] orderedTables)
        {
            // Tables are joined with ", ", so {3, 7} becomes "3, 7". A null array makes
            // string.Join throw ArgumentNullException.
            var message = string.Format(TransportLocalResources.OrderCreatedFrontNotificationMessageFormat, orderNumber, string.Join(", ", orderedTables));
            PostNotificationToFront(message);
        }

        /// <summary>
        /// Уведомление фронта об изменении времени доставки заказа. Сообщение формирует плагин, исходя из номера заказа и ожидаемого времени доставки.
        /// </summary>
        /// <param name="orderNumber">Номер заказа</param>
        /// <param name="expectedDeliveryTime">Время доставки</param>
		public void PostChangeDeliveryOrderNotificationToFront(int orderNumber, DateTime expectedDeliveryTime)
		{
			// Same arguments as delivery creation: {0} number, {1} time.
			string message = string.Format(TransportLocalResources.DeliveryChangedFrontNotificationMessageFormat, orderNumber, expectedDeliveryTime);
			PostNotificationToFront(message);
		}

        /// <summary>
        /// Уведомление фронта об изменении заказа. Сообщение формирует плагин, исходя из номера заказа.
        /// </summary>
        /// <param name="orderNumber">Номер заказа</param>
		public void PostChangeOrderNotificationToFront(int orderNumber)
		{
			// Only {0}, the order number, is supplied to the format.
			string message = string.Format(TransportLocalResources.OrderChangedFrontNotificationMessageFormat, orderNumber);
			PostNotificationToFront(message);
		}

        /// <summary>
        /// Показывает ошибку на фронте.
        /// </summary>
        /// <param name="message">Текст сообщения</param>
		public void PostErrorToFront(string message)
		{
			// Errors are shown without a beep, whatever the delivery setting.
			PluginContext.Operations.AddErrorMessage(message, TransportLocalResources.Transport);
		}

        /// <summary>
        /// Уведомление фронта о создании брони. Сообщение формирует плагин, исходя из времени начала мероприятия и указанных столов.
        /// </summary>
        /// <param name="expectedDeliveryTime">Время начала мероприятия</param>
        /// <param name="orderedTables">Номера столов заказа</param>
		public void PostCreateReserveNotificationToFront(DateTime expectedDeliveryTime, int[] orderedTables)
		{
			// Reserve messages have no order number: {0} is the start time and {1} the tables. The
			// beep rule matches PostNotificationToFront.
			string message = string.Format(TransportLocalResources.ReserveCreatedFrontNotificationMessageFormat, expectedDeliveryTime, string.Join(", ", orderedTables));
			PluginContext.Operations.AddNotificationMessage(message, TransportLocalResources.Transport);

			if (PluginContext.Operations.GetHostDeliverySettings().BeepOnDeliveriesUpdate)
                SystemSounds.Beep.Play();
		}

        /// <summary>
        /// Уведомление фронта о создании мероприятия. Сообщение формирует плагин, исходя из номера заказа, времени начала мероприятия и номеров столов.
        /// </summary>
        /// <param name="orderNumber">Номер заказа</param>
        /// <param name="expectedDeliveryTime">Время начала мероприятия</param>
        /// <param name="orderedTables">Номера столов заказа</param>
        public void PostCreateBanquetNotificationToFront(int orderNumber, DateTime expectedDeliveryTime, int[] orderedTables)
		{
			// {0} order number, {1} start time, {2} tables. The resource string must keep this
			// order.
			string message = string.Format(TransportLocalResources.BanquetCreatedFrontNotificationMessageFormat, orderNumber, expectedDeliveryTime, string.Join(", ", orderedTables));
			PluginContext.Operations.AddNotificationMessage(message, TransportLocalResources.Transport);

			if (PluginContext.Operations.GetHostDeliverySettings().BeepOnDeliveriesUpdate)
				SystemSounds.Beep.Play();
		}

        /// <summary>
        /// Уведомление фронта о том, что сущность уже используется
        /// </summary>
        public void PostEntityAlreadyInUseNotificationToFront()
        {
            // Shown as a warning with a fixed resource text and no beep.
            PluginContext.Operations.AddWarningMessage(TransportLocalResources.EntityAlreadyInUse, TransportLocalResources.Transport);
        }

        /// <summary>
        /// Уведомление фронта об изменении брони. Сообщение формирует плагин, исходя из времени начала мероприятия и указанных столов.
        /// </summary>
        /// <param name="estimatedStartTime">Время начала мероприятия</param>
        /// <param name="orderedTables">Номера столов заказа</param>
        public void PostChangeReserveNotificationToFront(DateTime estimatedStartTime, int[] orderedTables)
        {
            // Same argument layout and beep rule as reserve creation.
            var message = string.Format(TransportLocalResources.ReserveChangedFrontNotificationMessageFormat, estimatedStartTime, string.Join(", ", orderedTables));
            PluginContext.Operations.AddNotificationMessage(message, TransportLocalResources.Transport);

            if (PluginContext.Operations.GetHostDeliverySettings().BeepOnDeliveriesUpdate)
                SystemSounds.Beep.Play();
        }

        /// <summary>
        /// Уведомление фронта об изменении мероприятия. Сообщение формирует плагин, исходя из номера заказа, времени начала мероприятия и номеров столов.
        /// </summary>
        /// <param name="orderNumber">Номер заказа</param>
        /// <param name="estimatedStartTime">Время начала мероприятия</param>
        /// <param name="orderedTables">Номера столов заказа</param>
        public void PostChangeBanquetNotificationToFront(int orderNumber, DateTime estimatedStartTime, int[] orderedTables)
		{
			// Same argument layout and beep rule as banquet creation.
			string message = string.Format(TransportLocalResources.BanquetChangedFrontNotificationMessageFormat, orderNumber, estimatedStartTime, string.Join(", ", orderedTables));
			PluginContext.Operations.AddNotificationMessage(message, TransportLocalResources.Transport);

			if (PluginContext.Operations.GetHostDeliverySettings().BeepOnDeliveriesUpdate)
				SystemSounds.Beep.Play();
		}

        /// <summary>
        /// Уведомление фронта об отмене брони. Сообщение формирует плагин, исходя из времени начала мероприятия и указанных столов.
        /// </summary>
        /// <param name="estimatedStartTime">Время начала мероприятия</param>
        /// <param name="orderedTables">Номера столов заказа</param>
        public void PostCancelReserveNotificationToFront(DateTime estimatedStartTime, int[] orderedTables)
        {
            // Start time and tables only. An empty table array gives an empty string in the
            // message.
            var message = string.Format(TransportLocalResources.ReserveCancelledFrontNotificationMessageFormat, estimatedStartTime, string.Join(", ", orderedTables));
            PluginContext.Operations.AddNotificationMessage(message, TransportLocalResources.Transport);

            if (PluginContext.Operations.GetHostDeliverySettings().BeepOnDeliveriesUpdate)
                SystemSounds.Beep.Play();
        }

        /// <summary>
        /// Уведомление фронта об отмене мероприятия. Сообщение формирует плагин, исходя из номера заказа, времени начала мероприятия и номеров столов.
        /// </summary>
        /// <param name="orderNumber">Номер заказа</param>
        /// <param name="estimatedStartTime">Время начала мероприятия</param>
        /// <param name="orderedTables">Номера столов заказа</param>
        public void PostCancelBanquetNotificationToFront(int orderNumber, DateTime estimatedStartTime, int[] orderedTables)
        {
            // {0} order number, {1} start time, {2} tables.
            var message = string.Format(TransportLocalResources.BanquetCancelledFrontNotificationMessageFormat, orderNumber, estimatedStartTime, string.Join(", ", orderedTables));
            PluginContext.Operations.AddNotificationMessage(message, TransportLocalResources.Transport);

            if (PluginContext.Operations.GetHostDeliverySettings().BeepOnDeliveriesUpdate)
                SystemSounds.Beep.Play();
        }

        /// <summary>
        /// Уведомление фронта об отмене заказа на доставку. Сообщение формирует плагин, исходя из номера заказа и ожидаемого времени доставки.
        /// </summary>
        /// <param name="orderNumber">Номер заказа</param>
        /// <param name="expectedDeliveryTime">Время доставки</param>
        public void PostCancelDeliveryOrderNotificationToFront(int orderNumber, DateTime expectedDeliveryTime)
        {
            // Goes through PostNotificationToFront, so the beep follows the delivery setting.
            var message = string.Format(TransportLocalResources.DeliveryCancelledFrontNotificationMessageFormat, orderNumber, expectedDeliveryTime);
            PostNotificationToFront(message);
        }

        /// <summary>
        /// Уведомление фронта об отмене заказа в зале. Сообщение формирует плагин, исходя из номера заказа и указанных столов.
        /// </summary>
        /// <param name="orderNumber">Номер заказа</param>
        /// <param name="orderedTables">Номера столов заказа</param>
        public void PostCancelOrderNotificationToFront(int orderNumber, int[] orderedTables)
        {
            // {0} order number, {1} tables joined with ", ". A null array throws.
            string message = string.Format(TransportLocalResources.OrderCancelledFrontNotificationMessageFormat, orderNumber, string.Join(", ", orderedTables));
            PostNotificationToFront(message);
        }
    }
}

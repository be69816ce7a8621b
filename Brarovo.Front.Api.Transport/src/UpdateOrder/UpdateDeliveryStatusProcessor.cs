/*
 * Applies a delivery status change sent from outside to a delivery order. Update compares the
 * order's current front status with the requested transport status. Waiting or OnWay requests for
 * orders not yet sent run printing, optional payment and sending, then return early. The remaining
 * accepted pairs are recorded in an edit session, submitted and announced to the front, and any
 * other pair is rejected as changed at the checkout. Process then queues a delivery order update.
 * If Update or the upload throws, the order gets a problem flag before the exception is rethrown.
 */
namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	using System;

	using Brarovo.Front.Api.Data.Brd;
	using Brarovo.Front.Api.Data.Orders;
	using Brarovo.Front.Api.Editors;
	using Brarovo.Front.Api.Exceptions;
	using Brarovo.Front.Api.Transport.Common;
	using Brarovo.Front.Api.Transport.Exceptions;
	using Brarovo.Front.Api.Transport.Extensions;
	using Brarovo.Front.Api.Transport.Infrastructure;
	using Brarovo.Front.Api.Transport.Infrastructure.Commands;
	using Brarovo.Front.Api.Transport.MessagesQueue;
	using Brarovo.Front.Localization.Resources;

	using DeliveryStatus = Brarovo.Front.Api.Data.Brd.DeliveryStatus;
	using TransportDeliveryStatus = global::braratroTransport.OrdersService.Contracts.Front.Common.DeliveryStatus;

	using global::braratroTransport.OrdersService.Contracts.Front.Incoming;
	using global::braratroTransport.Utils;

	public sealed class UpdateDeliveryStatusProcessor : CommandProcessor<UpdateDeliveryStatusRequest>
	{
		public UpdateDeliveryStatusProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{ }

		protected override void Process(UpdateDeliveryStatusRequest request, CommandContextLogger log)
		{
			if (request is null)
				throw new ArgumentNullException("request");

			if (log is null)
				throw new ArgumentNullException("log");

			log.Info("Start updating the delivery status.");

			try
			{
				Update(request, log);
				// Inside the try block, so a failed upload also flags the order; it also runs
				// after Update's early-return paths.
				MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
			}
			catch (Exception exception)
			{
				log.Warn(string.Format("Can not update delivery status: [Request: {0}, Exception: {1}].", request.ToJson(),
				                       exception));
				SetSavingStatusProblem(request.OrderId, log);
				throw;
			}

			log.Info(string.Format("Finish updating the delivery status: [OrderId: {0}].", request.OrderId));
		}

		private void Update(UpdateDeliveryStatusRequest request, CommandContextLogger log)
		{
			if (request is null)
				throw new ArgumentNullException("request");

			if (log is null)
				throw new ArgumentNullException("log");

			var order = PluginContext.Operations.GetRequiredDeliveryOrder(request.OrderId);
			log.LogSumAndDiscounts(order, "before UpdateDeliveryStatusProcessor");

			var currentStatus = order.DeliveryStatus;
			var newStatus = request.DeliveryStatus;
			// Read once and passed down, so the prepare and pay steps below follow the same host
			// setting.
			var deliveryPaymentTimeOption = PluginContext.Operations.GetHostDeliverySettings().DeliveryPaymentTimeOption;
			log.Info($"Current order status: {currentStatus}, new order status: {newStatus}.");

			if (newStatus == TransportDeliveryStatus.Waiting)
			{
				// A Waiting request for an order in any other status falls through to the pair
				// checks below. None of them accept Waiting, so it ends in the
				// OrderValidationException.
				if (currentStatus.IsFrontNewStatus() || currentStatus == DeliveryStatus.NextSms)
				{
					PrepareDeliveryForSending(order, deliveryPaymentTimeOption);
					return;
				}
			}

			if (newStatus == TransportDeliveryStatus.OnWay)
			{
				if (currentStatus.IsFrontNewStatus() || currentStatus.IsFrontWaitingStatus())
				{
					// Within this branch, orders in a new status or NextSms are prepared first;
					// any other waiting status skips printing and preparation.
					if (currentStatus.IsFrontNewStatus() || currentStatus == DeliveryStatus.NextSms)
						PrepareDeliveryForSending(order, deliveryPaymentTimeOption);

					try
					{
						// Pays only under BeforeSending and only for an order not yet closed, so
						// an already closed order is sent without a payment attempt.
						if (deliveryPaymentTimeOption == DeliveryPaymentTimeOption.BeforeSending && order.Status != OrderStatus.Closed)
							PluginContext.Operations.PayOrder(order, false, PluginContext.Operations.GetCredentials());
					}
					catch (Exception)
					{
						log.Error("Error on paying order before order send.", null);
						throw;
					}

					SendDelivery(order);
					return;
				}
			}

			// The three no-op pairs below record nothing, yet the session is still submitted and
			// the front notification is still sent.
			var editSession = PluginContext.Operations.CreateEditSession();

			if (currentStatus == DeliveryStatus.Sent && newStatus == TransportDeliveryStatus.Closed)
			{
				// For example, a Sent order moved to Closed without DeliveryDate is rejected with
				// DeliveryDateNotSpecified. With a date, the order is marked delivered and that
				// date becomes the actual delivery time.
				if (request.DeliveryDate is null)
				{
					var message = string.Format("Delivery date was not specified while order was marked as delivered: [OrderId: {0}].", request.OrderId);
					throw new OrderValidationException(request.OrderId, ErrorCode.DeliveryDateNotSpecified, message, TransportLocalResources.DeliveryDateNotSpecified);
				}

				editSession.SetDeliveryDelivered(order);
				editSession.ChangeDeliveryActualDeliverTime(request.DeliveryDate.Value, order);
			}
			else if (currentStatus == DeliveryStatus.Closed && newStatus == TransportDeliveryStatus.OnWay)
			{
				// Reopening a delivered order also clears its actual delivery time.
				editSession.SetDeliveryUndelivered(order);
				editSession.ChangeDeliveryActualDeliverTime(null, order);
			}
			else if (currentStatus == DeliveryStatus.Sent && newStatus == TransportDeliveryStatus.OnWay)
			{
				// статус в Front не меняется
			}
			else if (currentStatus == DeliveryStatus.Closed && newStatus == TransportDeliveryStatus.Closed)
			{
				// статус в Front не меняется
			}
			else if (currentStatus.IsFrontNewStatus() && newStatus == TransportDeliveryStatus.New)
			{
				// статус в Front не меняется
			}
			else
			{
				throw new OrderValidationException(request.OrderId,
				                                   ErrorCode.OrderStatusChangedInBraratroFront,
				                                   "Can not update order, order status was changed at the restaurant checkout: " +
				                                   $"[OrderId: {request.OrderId}].",
				                                   TransportLocalResources.OrderStatusChangedInFront);
			}

			var credentials = PluginContext.Operations.GetCredentials();
			PluginContext.Operations.SubmitChanges(editSession, credentials);
			PluginContextEx.OrderOperationsNotifier.PostChangeDeliveryOrderNotificationToFront(order.Number, order.ExpectedDeliverTime);
			log.LogSumAndDiscounts(order, "after UpdateDeliveryStatusProcessor");
		}


		private static void SendDelivery(IDeliveryOrder order)
		{
			var credentials = PluginContext.Operations.GetCredentials();
			PluginContext.Operations.SendDelivery(order, credentials);
		}

		/// <summary>
		/// Always prints the order items. The operations-service preparation runs only under
		/// AfterDelivery; under BeforeSending only the items are printed here, and payment is left
		/// to the OnWay branch of Update.
		/// </summary>
		private static void PrepareDeliveryForSending(IDeliveryOrder order, DeliveryPaymentTimeOption deliveryPaymentTimeOption)
		{
			var credentials = PluginContext.Operations.GetCredentials();
			OperationServiceExtensions.PrintOrderItems(order, credentials);

			if (deliveryPaymentTimeOption == DeliveryPaymentTimeOption.AfterDelivery)
				PluginContext.Operations.PrepareDeliveryForSending(order, credentials, false);
		}

		/// <summary>
		/// Reloads the order and uses its own edit session. Errors are logged and swallowed, so the
		/// exception that Process rethrows is the original one.
		/// </summary>
		private void SetSavingStatusProblem(Guid orderId, CommandContextLogger log)
		{
			if (log is null)
				throw new ArgumentNullException("log");

			try
			{
				var order = PluginContext.Operations.GetRequiredDeliveryOrder(orderId);
				var credentials = PluginContext.Operations.GetCredentials();
				var editSession = PluginContext.Operations.CreateEditSession();
				editSession.ChangeDeliveryProblemStatus(true, order);
				editSession.ChangeDeliveryProblemComment(TransportLocalResources.ProblemUpdateDeliveryStatus, order);
				PluginContext.Operations.SubmitChanges(editSession, credentials);
			}
			catch (Exception exception)
			{
				log.Error(string.Format("Can not save problem about update delivery status: [Exception: {0}].", exception), null);
			}
		}
	}
}

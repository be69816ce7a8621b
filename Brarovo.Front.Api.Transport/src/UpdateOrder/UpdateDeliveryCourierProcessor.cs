/*
 * Reassigns the courier of a delivery order. Update loads the order and the courier user, records
 * the change in an edit session and submits it with the current credentials. It then notifies the
 * front and queues a delivery order update. If anything in that chain throws, Process logs the
 * request, marks the order as having a problem with a localized comment, and rethrows.
 */
namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	using System;

	using Brarovo.Front.Api.Data.Orders;
	using Brarovo.Front.Api.Editors;
	using Brarovo.Front.Api.Exceptions;
	using Brarovo.Front.Api.Transport.Common;
	using Brarovo.Front.Api.Transport.Extensions;
	using Brarovo.Front.Api.Transport.Infrastructure;
	using Brarovo.Front.Api.Transport.Infrastructure.Commands;
	using Brarovo.Front.Api.Transport.MessagesQueue;
	using Brarovo.Front.Localization.Resources;

	using global::braratroTransport.OrdersService.Contracts.Front.Incoming;
	using global::braratroTransport.Utils;

	public sealed class UpdateDeliveryCourierProcessor : CommandProcessor<UpdateOrderCourierRequest>
	{
		public UpdateDeliveryCourierProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{ }

		protected override void Process(UpdateOrderCourierRequest request, CommandContextLogger log)
		{
			if (request is null)
				throw new ArgumentNullException("request");

			log.Info("Start updating order courier.");

			try
			{
				// The notification and queue upload sit inside Update, so a failure after
				// SubmitChanges still flags a problem even though the courier change was already
				// submitted.
				Update(request, log);
			}
			catch (Exception exception)
			{
				log.Warn(string.Format("Can not update order courier: [Request: {0}, Exception: {1}].", request.ToJson(),
				                       exception));
				SetSavingCourierProblem(request.OrderId, log);
				throw;
			}

			log.Info(string.Format("Finish updating order courier: [OrderId: {0}].", request.OrderId));
		}

		private void Update(UpdateOrderCourierRequest request, CommandContextLogger log)
		{
			if (request is null)
				throw new ArgumentNullException("request");

			if (log is null)
				throw new ArgumentNullException("log");

			var order = PluginContext.Operations.GetRequiredDeliveryOrder(request.OrderId);
			var courier = PluginContext.Operations.GetUserById(request.CourierId);
			var editSession = PluginContext.Operations.CreateEditSession();
			editSession.ChangeDeliveryCourier(true, order, courier);
			var credentials = PluginContext.Operations.GetCredentials();

			// The notification and upload run only after this submit returns, so they report the
			// order after the courier change.
			PluginContext.Operations.SubmitChanges(editSession, credentials);
			PluginContextEx.OrderOperationsNotifier.PostChangeDeliveryOrderNotificationToFront(order.Number, order.ExpectedDeliverTime);
			MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);

		}

		/// <summary>
		/// Reloads the order and opens a fresh edit session, so it does not rely on anything left
		/// over from the failed Update. Any error here is logged and swallowed, so the exception
		/// that Process rethrows is the original one from Update.
		/// </summary>
		private static void SetSavingCourierProblem(Guid orderId, CommandContextLogger log)
		{
			if (log is null)
				throw new ArgumentNullException("log");

			try
			{
				var order = PluginContext.Operations.GetRequiredDeliveryOrder(orderId);
				var credentials = PluginContext.Operations.GetCredentials();
				var editSession = PluginContext.Operations.CreateEditSession();
				editSession.ChangeDeliveryProblemStatus(true, order);
				editSession.ChangeDeliveryProblemComment(TransportLocalResources.ProblemUpdateDeliveryCourier, order);
				PluginContext.Operations.SubmitChanges(editSession, credentials);
			}
			catch (Exception exception)
			{
				log.Error(string.Format("Can not save problem about update order courier: [Exception: {0}].", exception), null);
			}
		}
	}
}

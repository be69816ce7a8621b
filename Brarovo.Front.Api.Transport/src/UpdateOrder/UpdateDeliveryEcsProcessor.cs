/*
 * Sets the external courier service of a delivery order from the service id and name in the
 * request. Update submits the edit, notifies the front and queues a delivery order update. Process
 * wraps this so that any failure is logged with the request as JSON, the order is flagged with a
 * localized problem comment, and the exception is rethrown.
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

	public sealed class UpdateDeliveryEcsProcessor : CommandProcessor<UpdateOrderEcsRequest>
	{
		public UpdateDeliveryEcsProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{ }

		protected override void Process(UpdateOrderEcsRequest request, CommandContextLogger log)
		{
			if (request is null)
				throw new ArgumentNullException("request");

			log.Info("Start updating order ECS.");

			try
			{
				Update(request, log);
			}
			catch (Exception exception)
			{
				log.Warn(string.Format("Can not update order ECS: [Request: {0}, Exception: {1}].", request.ToJson(), exception));
				SetSavingProblem(request.OrderId, log);
				throw;
			}

			log.Info(string.Format("Finish updating order ECS: [OrderId: {0}].", request.OrderId));
		}

		private void Update(UpdateOrderEcsRequest request, CommandContextLogger log)
		{
			if (request is null)
				throw new ArgumentNullException("request");

			if (log is null)
				throw new ArgumentNullException("log");

			var order = PluginContext.Operations.GetRequiredDeliveryOrder(request.OrderId);
			var editSession = PluginContext.Operations.CreateEditSession();
			// ServiceId is nullable. Reading Value when it is null throws
			// InvalidOperationException, which Process catches, so the order is marked as a
			// problem before the exception propagates.
			editSession.ChangeDeliveryExternalCourierService(request.ServiceId.Value, request.ServiceName, order);
			var credentials = PluginContext.Operations.GetCredentials();

			PluginContext.Operations.SubmitChanges(editSession, credentials);
			PluginContextEx.OrderOperationsNotifier.PostChangeDeliveryOrderNotificationToFront(order.Number, order.ExpectedDeliverTime);
			// Queued last, after the submit and the front notification, so an upload failure still
			// counts as a failed update in Process.
			MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
		}

		/// <summary>
		/// Any exception from loading the order or submitting the problem flag is logged as an
		/// error and not rethrown. This keeps the exception from Update as the one that reaches the
		/// caller.
		/// </summary>
		private static void SetSavingProblem(Guid orderId, CommandContextLogger log)
		{
			if (log is null)
				throw new ArgumentNullException("log");

			try
			{
				var order = PluginContext.Operations.GetRequiredDeliveryOrder(orderId);
				var credentials = PluginContext.Operations.GetCredentials();
				var editSession = PluginContext.Operations.CreateEditSession();
				editSession.ChangeDeliveryProblemStatus(true, order);
				editSession.ChangeDeliveryProblemComment(TransportLocalResources.ProblemUpdateDeliveryEcs, order);
				PluginContext.Operations.SubmitChanges(editSession, credentials);
			}
			catch (Exception exception)
			{
				log.Error(string.Format("Can not save problem about update order ECS: [Exception: {0}].", exception), null);
			}
		}
	}
}

/*
 * Adds externally made payments to an order as prepayments. Update records them in an edit
 * session. Only when at least one prepayment results does it submit the session, pass the
 * submitted entities to prepayment processing and notify the front. Delivery orders also get sum
 * logging and a queued delivery order update. Process logs and rethrows any failure after trying
 * to flag a problem, which is set only for delivery orders.
 */
namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	using System;
	using System.Linq;

	using Brarovo.Front.Api.Data.Orders;
	using Brarovo.Front.Api.Data.Security;
	using Brarovo.Front.Api.Exceptions;
	using Brarovo.Front.Api.Transport.Common;
	using Brarovo.Front.Api.Transport.Extensions;
	using Brarovo.Front.Api.Transport.Infrastructure;
	using Brarovo.Front.Api.Transport.Infrastructure.Commands;
	using Brarovo.Front.Api.Transport.MessagesQueue;
	using Brarovo.Front.Localization.Resources;

	using global::braratroTransport.OrdersService.Contracts.Front.Incoming;
	using global::braratroTransport.Utils;

	public sealed class UpdatePaymentsProcessor : CommandProcessor<UpdateOrderPaymentsRequest>
	{
		public UpdatePaymentsProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{ }

		protected override void Process(UpdateOrderPaymentsRequest request, CommandContextLogger log)
		{
			if (request is null)
				throw new ArgumentNullException("request");

			if (log is null)
				throw new ArgumentNullException("log");

			log.Info("Start updating the order payments.");

			try
			{
				Update(request, log);
			}
			catch (Exception exception)
			{
				log.Warn(string.Format("Can not update order payments: [Request: {0}, Exception: {1}].", request.ToJson(),
					exception));
				SetSavingPaymentsProblem(request.OrderId, log);
				throw;
			}

			log.Info(string.Format("Finish updating the order payments: [OrderId: {0}].", request.OrderId));
		}

		private void Update(UpdateOrderPaymentsRequest request, CommandContextLogger log)
		{
			if (request is null)
				throw new ArgumentNullException("request");

			if (log is null)
				throw new ArgumentNullException("log");

			var order = PluginContext.Operations.GetRequiredOrder(request.OrderId);
			if (order is IDeliveryOrder deliveryOrder)
				log.LogSumAndDiscounts(deliveryOrder, "before UpdatePaymentsProcessor");

			var editSession = PluginContext.Operations.CreateEditSession();
			// For example, if the request's items yield no prepayment, the order is left untouched
			// and the command still logs its finish line as a success.
			var prepayments = editSession.AddExternalPrepayments(order, request.PaymentItems.ToList());

			if (prepayments.Any())
			{
				var credentials = PluginContext.Operations.GetCredentials();
				var submittedEntities = PluginContext.Operations.SubmitChanges(editSession, credentials);
				log.Info($"Changes were submited for order {order.Id}, with {log.CorrelationId}.");

				// Runs after SubmitChanges because it takes the entities that the submit returned.
				// A failure here comes after the prepayments were submitted, yet Process still
				// flags a problem and rethrows.
				PaymentProccessing.ProcessPrepayments(PluginContext.Operations, credentials, prepayments, order, submittedEntities);

				if (order is IDeliveryOrder deliveryOrder1)
				{
					PluginContextEx.OrderOperationsNotifier.PostChangeDeliveryOrderNotificationToFront(deliveryOrder1.Number, deliveryOrder1.ExpectedDeliverTime);
					log.LogSumAndDiscounts(deliveryOrder1, "after UpdatePaymentsProcessor");
					MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
				}
				else
				{
					// Non-delivery orders get only this change notification; no queue upload is
					// made for them here.
					PluginContextEx.OrderOperationsNotifier.PostChangeOrderNotificationToFront(order.Number);
				}
			}
		}

		private void SetSavingPaymentsProblem(Guid orderId, CommandContextLogger log)
		{
			if (log is null)
				throw new ArgumentNullException("log");

			try
			{
				// The as-cast yields null for a non-delivery order, which then returns here
				// without any problem flag.
				var order = PluginContext.Operations.GetRequiredOrder(orderId) as IDeliveryOrder;

				if (order is null)
					return;

				var credentials = PluginContext.Operations.GetCredentials();
				var editSession = PluginContext.Operations.CreateEditSession();
				editSession.ChangeDeliveryProblemStatus(true, order);
				editSession.ChangeDeliveryProblemComment(TransportLocalResources.ProblemUpdateDeliveryPayments, order);
				PluginContext.Operations.SubmitChanges(editSession, credentials);
			}
			catch (Exception exception)
			{
				// Logged and swallowed, so the exception from Update is the one Process rethrows.
				log.Error(
					string.Format("Can not save problem about update delivery payments: [Exception: {0}].", exception), null);
			}
		}
	}
}

/*
 * Prints the delivery bill for one delivery order at the Front. It first checks its arguments and
 * that the order is neither closed nor deleted, and after printing it queues an update of that
 * order under the request's correlation id.
 */
namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	using System;

	using Brarovo.Framework.Common;
	using Brarovo.Front.Api.Data.Orders;
	using Brarovo.Front.Api.Transport.Common;
	using Brarovo.Front.Api.Transport.Exceptions;
	using Brarovo.Front.Api.Transport.Infrastructure.Commands;
	using Brarovo.Front.Localization.Resources;

	using global::braratroTransport.OrdersService.Contracts.Front.Incoming;

	public partial class PrintDeliveryBillProcessor
	{
		private void PrintDeliveryBill(PrintDeliveryBillRequest request, CommandContextLogger log)
		{
			if (request is null)
				throw new ArgumentNullException("request");

			if (log is null)
				throw new ArgumentNullException("log");

			var credentials = PluginContext.Operations.GetCredentials();
			// Throws if the delivery order is missing, so nothing is printed for an unknown id.
			var order = PluginContext.Operations.GetRequiredDeliveryOrder(request.OrderId);

			// Closed or deleted orders are rejected with a localized status message.
			if (order.Status.In(OrderStatus.Closed, OrderStatus.Deleted))
			{
				// The exception carries an English text and a localized one, which is formatted
				// with the status name, for example Closed.
				throw new OrderValidationException(request.OrderId, ErrorCode.IncorrectOrderStatus, $"Cannot print delivery bill for closed or cancelled order [OrderId: {request.OrderId}].",
														string.Format(TransportLocalResources.IncorrectOrderStatusFormat, order.Status.ToString()));
			}

			// Sums and discounts are logged before and after the print, so any change made while
			// printing shows in the log.
			log.LogSumAndDiscounts(order, "before PrintDeliveryBillProcessor");
			PluginContext.Operations.PrintDeliveryBill(order, credentials);
			log.LogSumAndDiscounts(order, "after PrintDeliveryBillProcessor");
			// Reached only when printing did not throw.
			MessagesQueueManager.UploadDeliveryOrderUpdate(order.Id, log.CorrelationId);
		}
	}
}

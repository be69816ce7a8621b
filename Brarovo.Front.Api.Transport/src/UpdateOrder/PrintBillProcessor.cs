/*
 * Handles a print-bill command for a table order. Process wraps PrintBill with start and finish
 * log lines, and on any failure it logs the request as JSON and rethrows with `throw;`, which
 * keeps the original stack trace. PrintBill rejects an order that was already fiscalized before
 * payment or is Closed or Deleted. It then picks one print path from the restaurant sections of
 * the order's tables. After printing it logs sums and discounts again and queues a table order
 * update tagged with the command's correlation id.
 */
namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	using System;
	using System.Linq;

	using Brarovo.Framework.Common;
	using Brarovo.Front.Api.Data.Orders;
	using Brarovo.Front.Api.Data.Payments;
	using Brarovo.Front.Api.Exceptions;
	using Brarovo.Front.Api.Transport.Common;
	using Brarovo.Front.Api.Transport.Exceptions;
	using Brarovo.Front.Api.Transport.Extensions;
	using Brarovo.Front.Api.Transport.Infrastructure;
	using Brarovo.Front.Api.Transport.Infrastructure.Commands;
	using Brarovo.Front.Api.Transport.MessagesQueue;
	using Brarovo.Front.Localization.Resources;

	using global::braratroTransport.OrdersService.Contracts.Front.Incoming;
	using global::braratroTransport.Utils;

	public class PrintBillProcessor : CommandProcessor<PrintBillRequest>
	{
		public PrintBillProcessor(IMessagesQueueManager messagesQueueManager)
			: base(messagesQueueManager)
		{ }

		protected override void Process(PrintBillRequest request, CommandContextLogger log)
		{
			if (request is null)
				throw new ArgumentNullException("request");

			if (log is null)
				throw new ArgumentNullException("log");

			log.Info(string.Format("Start printing bill [OrderId: {0}].", request.OrderId));

			// Unlike the delivery processors, a failure here sets no problem flag on the order; it
			// is only logged and rethrown.
			try
			{
				PrintBill(request, log);
			}
			catch (Exception exception)
			{
				log.Warn(string.Format("Failed to print bill: [Request: {0}, Exception: {1}].", request.ToJson(),
				                       exception));
				throw;
			}

			log.Info(string.Format("Finish printing bill [OrderId: {0}].", request.OrderId));
		}

		private void PrintBill(PrintBillRequest request, CommandContextLogger log)
		{
			if (request is null)
				throw new ArgumentNullException("request");

			if (log is null)
				throw new ArgumentNullException("log");

			var credentials = PluginContext.Operations.GetCredentials();
			var order = PluginContext.Operations.GetRequiredOrder(request.OrderId);
			if (order.IsFiscalizedBeforePayment)
				throw new InvalidOperationException("Cannot print bill: the order has already been fiscalized before payment.");

			if (order.Status.In(OrderStatus.Closed, OrderStatus.Deleted))
			{
				// Carries an English message and a localized one filled with the current status
				// name, for example Closed.
				throw new OrderValidationException(request.OrderId, ErrorCode.IncorrectOrderStatus, $"Cannot print bill for closed or cancelled order [OrderId: {request.OrderId}].",
														string.Format(TransportLocalResources.IncorrectOrderStatusFormat, order.Status.ToString()));
			}

			log.LogSumAndDiscounts(order, "before PrintBillProcessor");

			// All returns true for an order with no tables, so such an order takes the fiscal
			// cheque path. A single table whose section lacks the setting sends the whole order
			// down the item-print and bill-cheque path instead.
			if (order.Tables.All(table => table.RestaurantSection.FiscalChequeBeforePaymentEnabled))
			{
				PluginContext.Operations.PrintFiscalChequeBeforePaymentOrder(order, true, credentials);
			}
			else
			{
				OperationServiceExtensions.PrintOrderItems(order, credentials);
				PluginContext.Operations.PrintBillCheque(order, credentials);
			}

			log.LogSumAndDiscounts(order, "after PrintBillProcessor");
			// Runs only after the prints return, so an exception from either print skips both the
			// second log and the upload.
			MessagesQueueManager.UploadTableOrderUpdate(order, log.CorrelationId);
		}
	}
}

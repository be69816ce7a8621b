/*
 * Handles a print-delivery-bill command. Process checks both arguments, logs the start, calls
 * PrintDeliveryBill, and logs the finish with the order id. Any exception is logged as a warning
 * together with the request serialized to JSON, then rethrown unchanged so the command pipeline
 * still sees the failure.
 */
namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	using System;

	using Brarovo.Front.Api.Transport.Infrastructure.Commands;
    using Brarovo.Front.Api.Transport.MessagesQueue;

	using global::braratroTransport.OrdersService.Contracts.Front.Incoming;
	using global::braratroTransport.Utils;

	public partial class PrintDeliveryBillProcessor : CommandProcessor<PrintDeliveryBillRequest>
	{
		public PrintDeliveryBillProcessor(IMessagesQueueManager messagesQueueManager)
			: base(messagesQueueManager)
		{ }

		protected override void Process(PrintDeliveryBillRequest request, CommandContextLogger log)
		{
			if (request is null)
				throw new ArgumentNullException("request");

			if (log is null)
				throw new ArgumentNullException("log");

			log.Info(string.Format("Start printing delivery bill [OrderId: {0}].", request.OrderId));

			try
			{
				PrintDeliveryBill(request, log);
			}
			catch (Exception exception)
			{
				log.Warn(string.Format("Failed to print delivery bill: [Request: {0}, Exception: {1}].", request.ToJson(),
				                       exception));
				throw;
			}

			log.Info(string.Format("Finish printing delivery bill [OrderId: {0}].", request.OrderId));
		}
	}
}

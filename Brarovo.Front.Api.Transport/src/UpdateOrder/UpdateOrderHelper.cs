/*
 * Queues a reserve update for banquet orders. Given a reserve id and a banquet order, it looks the
 * reserve up by that external id and, if found, logs and queues an update under the command's
 * correlation id. Otherwise it does nothing.
 */
namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	using System;

	using Brarovo.Front.Api.Data.Orders;
	using Brarovo.Front.Api.Data.Security;
	using Brarovo.Front.Api.Editors;
	using Brarovo.Front.Api.Editors.EditStatus;
	using Brarovo.Front.Api.Transport.Common;
	using Brarovo.Front.Api.Transport.Infrastructure.Commands;
	using Brarovo.Front.Api.Transport.MessagesQueue;

	using global::braratroTransport.Utils;

	public static class UpdateOrderHelper
	{
		public static void UploadUpdateIfBanquet(this IMessagesQueueManager queueManager, IOperationService operationService, Guid? reserveId, IOrder order, CommandContextLogger log)
		{
			// Short-circuit evaluation means order is not read at all when no reserve id is given.
			if (!reserveId.HasValue || !order.IsBanquetOrder)
				return;

			var reserve = operationService.TryGetReserveByExternalId(reserveId.Value);
			if (!(reserve is null))
			{
				log.Info($"Force reserve {reserve.Id} ({reserve.ExternalId}) update.");
				queueManager.UploadReserveUpdate(reserve, log.CorrelationId);
			}
		}
	}
}

/*
 * Stores outgoing messages in a SQL Server CE file and sends them to the cloud through whichever
 * ICloudMessageSender is set. Upload writes a message under storeLock and releases wakeUp. Run
 * loops calling SendStored, then waits on wakeUp for up to 200 ms, so a new message or a new
 * sender wakes it early. SendStored walks the stored messages and deletes each one once it is
 * published or found expired. It stops at the first message that cannot be sent. MessageHelper
 * works out expiration, OrderInfo shapes orders for the cloud, and OutgoingRoutes names the
 * routes.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using braratroTransport.SyncService.Contracts.Front;
using braratroTransport.Utils;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Transport.Exceptions;
using Brarovo.Front.Api.Transport.Infrastructure;

namespace Brarovo.Front.Api.Transport.MessagesQueue
{
    /// <summary>
    /// Where outgoing messages go: the exchange that is connected at the moment.
    /// </summary>
    public interface ICloudMessageSender
    {
        /// <summary>
        /// Checked before every publish. While it is false, sending stops and the messages stay
        /// stored.
        /// </summary>
        bool IsReady { get; }
        void PublishMessage(Message message);
    }

    public interface IMessagesQueueManager
    {
        void Upload(Message message);
        void UploadOrderCreate(IDeliveryOrder order, Guid correlationId);
        void UploadOrderError(OrderErrorInfo errorInfo, Guid correlationId);
        void UploadTableOrderUpdate(IOrder order, Guid correlationId);
        void UploadDeliveryOrderUpdate(Guid orderId, Guid correlationId);
        void SetMessageSender(ICloudMessageSender sender);
    }

    /// <summary>
    /// This exception is caught around store access: the queue logs the affected messages as lost
    /// and carries on.
    /// </summary>
    public sealed class DatabaseRecreatedException : Exception
    {
        public DatabaseRecreatedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public static class MessageHelper
    {
        /// <summary>
        /// Whether the message's time to live has passed, and otherwise the milliseconds it has left
        /// (null for a message that never expires).
        /// </summary>
        public static (bool expired, long? expiresInMs) GetExpiration(Message message)
        {
            if (message.Expiration == null)
                return (false, null);
            // Example: CreatedAt 1000, Expiration 500 and now 1300 leave 200. From now 1500 on,
            // what is left is zero or less, so the result is expired with null remaining.
            var left = message.CreatedAt + message.Expiration.Value - DateTime.UtcNow.ToUnixTime();
            return left <= 0 ? (true, (long?)null) : (false, left);
        }
    }

    /// <summary>
    /// The outgoing queue: each message is stored in the local message store first and sent, oldest
    /// first, through the sender once one is set and ready; a sent or expired message leaves the store.
    /// </summary>
    public sealed class MessagesQueueManager : IMessagesQueueManager, IDisposable
    {
        /// <summary>
        /// The longest wait between passes, so stored messages are retried at least every 200 ms
        /// even without a wake-up.
        /// </summary>
        private static readonly TimeSpan SendInterval = TimeSpan.FromMilliseconds(200);
        private readonly object storeLock = new object();
        private readonly string connectionString;
        /// <summary>
        /// Starts at zero, and each Release lets one pending or later WaitAsync return at once.
        /// Releases add up, so several uploads can cause several quick extra passes.
        /// </summary>
        private readonly SemaphoreSlim wakeUp = new SemaphoreSlim(0);
        /// <summary>
        /// Volatile, because SetMessageSender writes it on one thread while SendStored reads it for
        /// each message on another.
        /// </summary>
        private volatile ICloudMessageSender sender;

        public MessagesQueueManager(string databaseFile, int maxDatabaseSizeMb)
        {
            // SQL Server CE connection string, where Max Database Size is in megabytes.
            connectionString = $"Data Source={databaseFile};Max Database Size={maxDatabaseSizeMb}";
            using (var context = CreateContext())
            {
                // Creates the database file and brings its schema up to date before the first
                // message is stored.
                context.CreateDbIfNeeded();
                context.UpdateDbIfNeed();
            }
        }

        public static MessagesQueueManager CreateDefault() =>
            new MessagesQueueManager(Path.Combine(PluginContextEx.Config.DataFolder, "messages.sdf"), PluginContextEx.Config.MaxDatabaseSizeMb);

        public void SetMessageSender(ICloudMessageSender newSender)
        {
            sender = newSender;
            PluginContextEx.Log.Info($"Message sender: {newSender?.GetType().Name ?? "none"}");
            // Wakes the send loop, so messages held back for lack of a sender go out at once.
            wakeUp.Release();
        }

        public void Upload(Message message)
        {
            try
            {
                lock (storeLock)
                    using (var context = CreateContext())
                    {
                        // The message is stored before any send is tried, and it stays stored
                        // until SendStored deletes it.
                        context.ScheduleNewMessage(message);
                        context.SubmitChanges();
                    }
                PluginContextEx.Log.Info($"Message queued: {message}");
            }
            catch (DatabaseRecreatedException e)
            {
                PluginContextEx.Log.Error($"Message {message} is lost: {e.Message}");
            }
            // Reached after the message is stored or after a DatabaseRecreatedException. Any other
            // exception leaves the method without waking the loop.
            wakeUp.Release();
        }

        public void UploadOrderCreate(IDeliveryOrder order, Guid correlationId) =>
            Upload(new Message(OrderInfo.Of(order).ToJson(), OutgoingRoutes.DeliveryOrderCreated, correlationId));

        public void UploadOrderError(OrderErrorInfo errorInfo, Guid correlationId) =>
            Upload(new Message(errorInfo.ToJson(), OutgoingRoutes.OrderError, correlationId));

        public void UploadTableOrderUpdate(IOrder order, Guid correlationId) =>
            Upload(new Message(OrderInfo.Of(order).ToJson(), OutgoingRoutes.TableOrderUpdated, correlationId, FrontSyncEntityType.TableOrder));

        public void UploadDeliveryOrderUpdate(Guid orderId, Guid correlationId)
        {
            // Reads the order's current state from the Front. A missing order throws
            // EntityNotFoundException, and nothing is queued.
            var order = PluginContext.Operations.TryGetDeliveryOrderById(orderId) ?? throw new EntityNotFoundException("Delivery order", orderId);
            Upload(new Message(OrderInfo.Of(order).ToJson(), OutgoingRoutes.DeliveryOrderUpdated, correlationId, FrontSyncEntityType.DeliveryOrder));
        }

        /// <summary>
        /// Sends what is stored until cancelled, waking up on each new message or new sender.
        /// </summary>
        public async Task Run(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    SendStored();
                }
                catch (Exception e)
                {
                    PluginContextEx.Log.Error("Sending queued messages failed.", e);
                }
                try
                {
                    // Returns on a release or after SendInterval. Cancellation throws, and that
                    // ends the loop.
                    await wakeUp.WaitAsync(SendInterval, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Hands the stored messages, oldest first, to the sender while it is ready; drops the expired ones.
        /// </summary>
        public void SendStored()
        {
            lock (storeLock)
            {
                try
                {
                    using (var context = CreateContext())
                    {
                        foreach (var message in context.LoadAllNotSentMessages())
                        {
                            // The sender is read once per message, so a sender swapped during the
                            // loop takes effect from the next message on.
                            var currentSender = sender;
                            // Expired messages are dropped even with no sender, but only up to the
                            // first unexpired message that cannot be sent, because that message
                            // breaks the loop.
                            if (MessageHelper.GetExpiration(message).expired)
                            {
                                PluginContextEx.Log.Warn($"Message expired: {message}");
                            }
                            else if (currentSender != null && currentSender.IsReady)
                            {
                                currentSender.PublishMessage(message);
                            }
                            else
                            {
                                // Stops at the first message that cannot be sent, so no later
                                // message is sent ahead of it and the order is kept.
                                break;
                            }
                            // Each message is deleted and submitted on its own. If PublishMessage
                            // throws, that message stays stored and is retried on the next pass,
                            // and the ones already sent are not sent again.
                            context.Messages.DeleteOnSubmit(message);
                            context.SubmitChanges();
                        }
                    }
                }
                catch (DatabaseRecreatedException e)
                {
                    PluginContextEx.Log.Error($"Queued messages are lost: {e.Message}");
                }
            }
        }

        public void Dispose()
        {
            wakeUp.Dispose();
        }

        /// <summary>
        /// Each operation opens its own context and connection, and storeLock stops uploads and
        /// send passes from using the store at the same time.
        /// </summary>
        private MessageStorageContext CreateContext() => new MessageStorageContext(new SqlCeConnection(connectionString));
    }

    /// <summary>
    /// The routes of the messages the plugin sends to the cloud.
    /// </summary>
    public static class OutgoingRoutes
    {
        public const string DeliveryOrderCreated = "Orders/DeliveryOrderCreated";
        public const string DeliveryOrderUpdated = "Orders/DeliveryOrderUpdated";
        public const string TableOrderUpdated = "Orders/TableOrderUpdated";
        public const string OrderError = "Orders/OrderError";
        public const string ClientUpdated = "Dictionaries/ClientUpdated";
        public const string TerminalGroupAlive = "Dictionaries/ReportTerminalGroupAlive";
        public const string TerminalGroupData = "Internal/TerminalGroupData";
        public const string MobileSyncOrders = "Orders/MobileSyncOrdersResult";
    }

    /// <summary>
    /// What the cloud gets of an order.
    /// </summary>
    public static class OrderInfo
    {
        public static object Of(IOrder order)
        {
            // For a table order the cast gives null, so every delivery field is null.
            var deliveryOrder = order as IDeliveryOrder;
            return new
            {
                order.Id,
                order.Number,
                Status = order.Status.ToString(),
                order.ResultSum,
                Tables = order.Tables.Select(t => t.Number).ToArray(),
                Items = order.Items.Select(i => new { ProductId = i.Product?.Id, i.Product?.Name, i.Amount, i.Price }).ToArray(),
                Payments = order.Payments.Select(p => new { PaymentTypeId = p.Type?.Id, p.Sum, p.IsPrepay, p.IsProcessed }).ToArray(),
                deliveryOrder?.DeliveryId,
                DeliveryStatus = deliveryOrder?.DeliveryStatus.ToString(),
                deliveryOrder?.ExpectedDeliverTime,
                deliveryOrder?.ActualDeliverTime,
                CourierId = deliveryOrder?.Courier?.Id,
                deliveryOrder?.ExternalCourierServiceId,
                deliveryOrder?.ExternalCourierServiceName,
                deliveryOrder?.HasProblem,
                deliveryOrder?.ProblemComment,
                ClientId = deliveryOrder?.Client?.Id,
                deliveryOrder?.Phone
            };
        }
    }
}

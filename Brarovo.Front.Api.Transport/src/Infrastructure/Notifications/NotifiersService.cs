/*
 * Sends the Front's change notifications for delivery orders, table orders and clients to the
 * outgoing message queue, and sends a terminal group alive message on a timer.
 * SubscribeOnNotifications takes the handshake's subscriptions. Under one lock, it rewires the
 * Front event handlers only when the set of entity types has changed, and restarts the alive timer
 * only when the interval has changed. Each change is serialized to JSON as a Message with a fresh
 * correlation id and handed to IMessagesQueueManager.Upload. A failed upload is logged, not
 * thrown. DeliveryOrdersUpdateInfo.SkipExternalOrders is read again on every delivery order event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using braratroTransport.SyncService.Contracts.Front;
using braratroTransport.TransportService.Contracts.SyncSystem;
using braratroTransport.Utils;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Transport.MessagesQueue;

namespace Brarovo.Front.Api.Transport.Infrastructure.Notifications
{
    /// <summary>
    /// Switches set by the handshake for what the plugin reports of delivery orders.
    /// </summary>
    public static class DeliveryOrdersUpdateInfo
    {
        public static bool FixFrontExchange { get; set; }

        /// <summary>
        /// Delivery orders that came from an external system (they carry a delivery id) are not reported.
        /// </summary>
        public static bool SkipExternalOrders { get; set; }
    }

    /// <summary>
    /// Whether the handshake asked for entity data to go over HTTP.
    /// </summary>
    public sealed class EntitiesToUpdate
    {
        public bool SendOverHttp { get; set; }
    }

    /// <summary>
    /// Reports the Front's changes of the entity types the handshake subscribed to, each as a message
    /// carrying its entity type, and the terminal group's alive report every report-alive interval.
    /// </summary>
    public sealed class NotifiersService : IDisposable
    {
        private readonly IMessagesQueueManager messagesQueueManager;
        private readonly object subscriptionLock = new object();
        /// <summary>
        /// The entity types whose handlers are attached now. The set is replaced, never changed in
        /// place, so SetEquals always compares against the last set applied.
        /// </summary>
        private HashSet<FrontSyncEntityType> subscribed = new HashSet<FrontSyncEntityType>();
        private Timer aliveTimer;
        /// <summary>
        /// The interval the current timer was built with. It is null when no timer was asked for,
        /// and it is compared with the new interval to detect a change.
        /// </summary>
        private TimeSpan? aliveInterval;

        public NotifiersService(IMessagesQueueManager messagesQueueManager)
        {
            this.messagesQueueManager = messagesQueueManager ?? throw new ArgumentNullException(nameof(messagesQueueManager));
        }

        public void SubscribeOnNotifications(EventSubscription<FrontSyncEntityType>[] eventSubscriptions, TimeSpan? reportAliveInterval)
        {
            // A null subscriptions array counts as none. Duplicates collapse in the set, so
            // DeliveryOrder given twice equals a set holding DeliveryOrder once.
            var entityTypes = new HashSet<FrontSyncEntityType>((eventSubscriptions ?? new EventSubscription<FrontSyncEntityType>[0]).Select(s => s.EntityType));
            lock (subscriptionLock)
            {
                if (!entityTypes.SetEquals(subscribed))
                {
                    // All handlers are detached first, so each one is attached at most once when a
                    // type stays subscribed. Without this, += would add a second copy of the
                    // handler.
                    Unsubscribe();
                    subscribed = entityTypes;
                    if (subscribed.Contains(FrontSyncEntityType.DeliveryOrder))
                        PluginContext.Notifications.DeliveryOrderChanged += OnDeliveryOrderChanged;
                    if (subscribed.Contains(FrontSyncEntityType.TableOrder))
                        PluginContext.Notifications.TableOrderChanged += OnTableOrderChanged;
                    if (subscribed.Contains(FrontSyncEntityType.Client))
                        PluginContext.Notifications.ClientChanged += OnClientChanged;
                    PluginContextEx.Log.Info($"Subscribed on notifications: {string.Join(", ", subscribed)}.");
                }

                // This is a nullable comparison. Null against null counts as equal, so a repeated
                // null leaves everything as it is, while 30 s against 60 s rebuilds the timer.
                if (reportAliveInterval != aliveInterval)
                {
                    aliveTimer?.Dispose();
                    aliveTimer = null;
                    aliveInterval = reportAliveInterval;
                    // A null, zero or negative interval stops reporting, because the lifted
                    // comparison is false for null. With a due time of zero, the first report
                    // fires at once.
                    if (reportAliveInterval > TimeSpan.Zero)
                        aliveTimer = new Timer(_ => ReportAlive(), null, TimeSpan.Zero, reportAliveInterval.Value);
                }
            }
        }

        public void UnsubscribeFromNotifications()
        {
            lock (subscriptionLock)
            {
                Unsubscribe();
                subscribed = new HashSet<FrontSyncEntityType>();
                aliveTimer?.Dispose();
                aliveTimer = null;
                aliveInterval = null;
            }
        }

        public void Dispose() => UnsubscribeFromNotifications();

        private void Unsubscribe()
        {
            PluginContext.Notifications.DeliveryOrderChanged -= OnDeliveryOrderChanged;
            PluginContext.Notifications.TableOrderChanged -= OnTableOrderChanged;
            PluginContext.Notifications.ClientChanged -= OnClientChanged;
        }

        private void OnDeliveryOrderChanged(IDeliveryOrder order)
        {
            // When SkipExternalOrders is on, an order with a DeliveryId is dropped here, before it
            // is serialized.
            if (DeliveryOrdersUpdateInfo.SkipExternalOrders && order.DeliveryId != null)
                return;
            Upload(OrderInfo.Of(order), OutgoingRoutes.DeliveryOrderUpdated, FrontSyncEntityType.DeliveryOrder);
        }

        private void OnTableOrderChanged(IOrder order) => Upload(OrderInfo.Of(order), OutgoingRoutes.TableOrderUpdated, FrontSyncEntityType.TableOrder);

        private void OnClientChanged(IClient client) => Upload(client, OutgoingRoutes.ClientUpdated, FrontSyncEntityType.Client);

        private void Upload(object entity, string route, FrontSyncEntityType entityType)
        {
            try
            {
                messagesQueueManager.Upload(new Message(entity.ToJson(), route, Guid.NewGuid(), entityType));
            }
            catch (Exception e)
            {
                PluginContextEx.Log.Error($"Unable to upload {entityType} change.", e);
            }
        }

        private void ReportAlive()
        {
            try
            {
                var terminalGroup = PluginContextEx.Config.TerminalGroup;
                var message = new Message(new { TerminalGroupId = terminalGroup.Id, terminalGroup.Name, Time = DateTime.UtcNow }.ToJson(),
                    OutgoingRoutes.TerminalGroupAlive, Guid.NewGuid());
                // The alive message expires after one interval. A 60 s interval gives an
                // Expiration of 60000 ms, so a report the queue could not send in time is dropped
                // instead of being sent late.
                message.Expiration = (int?)aliveInterval?.TotalMilliseconds;
                messagesQueueManager.Upload(message);
            }
            catch (Exception e)
            {
                PluginContextEx.Log.Error("Unable to report alive.", e);
            }
        }
    }
}

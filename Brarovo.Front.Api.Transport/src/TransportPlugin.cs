/*
 * Builds one message queue manager, a notifier service and the workers on it, then starts the
 * handshake, web socket and queue loops on one cancellation token. Each handshake result sets the
 * credentials used for method calls, and the web socket worker is built on the handshake worker.
 * Dispose cancels the token, waits a bounded time for the three loops, then disposes the workers
 * before the services they were built on.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.BugReport;
using Brarovo.Front.Api.Transport.Infrastructure.Notifications;
using Brarovo.Front.Api.Transport.MessagesQueue;

namespace Brarovo.Front.Api.Transport
{
    /// <summary>
    /// The plugin the Front creates: it connects the workers, registers the status button and runs
    /// the handshake, web socket and queue loops until the Front disposes it.
    /// </summary>
    public sealed class TransportPlugin : IFrontPlugin
    {
        /// <summary>
        /// How long Dispose waits for the worker loops. After it, disposal goes on even if they are
        /// still running.
        /// </summary>
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(10);

        private readonly CancellationTokenSource stopTokenSource = new CancellationTokenSource();
        private readonly MessagesQueueManager messagesQueueManager;
        private readonly NotifiersService notifiersService;
        private readonly HandshakeWorker handshakeWorker;
        private readonly WebSocketWorker webSocketWorker;
        private readonly Task[] workers;

        public TransportPlugin()
        {
            PluginContextEx.Log.Info($"Starting Cloud API plugin {PluginContextEx.PluginVersion}.");
            messagesQueueManager = MessagesQueueManager.CreateDefault();
            notifiersService = new NotifiersService(messagesQueueManager);
            var methodCallSettingsFactory = new MethodCallSettingsFactory();
            var sensors = new WebSocketSensors();
            handshakeWorker = new HandshakeWorker(messagesQueueManager, notifiersService, new EntitiesToUpdate(), methodCallSettingsFactory, new BugReportService(), sensors);
            // Subscribed before the workers start, so the first handshake result already updates
            // the credentials.
            handshakeWorker.HandshakeResultChanged += result => methodCallSettingsFactory.Credentials = result.Credentials;
            webSocketWorker = new WebSocketWorker(handshakeWorker, messagesQueueManager, sensors);
            var logVersionWorker = new LogVersionWorker(handshakeWorker, webSocketWorker);

            PluginContextEx.Status.EnsureButtonRegistered();
            var stopToken = stopTokenSource.Token;
            workers = new[] { handshakeWorker.Run(stopToken), webSocketWorker.Run(stopToken), messagesQueueManager.Run(stopToken) };
            // This task is not kept in workers, so Dispose cancels it through the token but does
            // not wait for it.
            logVersionWorker.Run(stopToken);
        }

        public void Dispose()
        {
            PluginContextEx.Log.Info("Stopping Cloud API plugin.");
            stopTokenSource.Cancel();
            try
            {
                // Task.WaitAll throws AggregateException when a loop ends cancelled or faulted,
                // and returns false on timeout; either way the wait ends here.
                Task.WaitAll(workers, StopTimeout);
            }
            catch (AggregateException)
            {
                // The loops end by cancellation.
            }
            handshakeWorker.Dispose();
            webSocketWorker.Dispose();
            notifiersService.Dispose();
            messagesQueueManager.Dispose();
            PluginContextEx.Status.Dispose();
            stopTokenSource.Dispose();
        }
    }
}

/*
 * Keeps a connection alive and watches it through heartbeats. One loop puts "HB" at the front of
 * the outgoing queue every 30 seconds, and the other checks every 10 seconds that a heartbeat
 * arrived within the last 70 seconds. Incoming messages are passed to Heartbeat, which records
 * receive times. If both times are stale, the tracker sets the missed-heartbeat sensor and cancels
 * the connection's token source. Run ends when its own token is cancelled, which makes the delays
 * throw.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Transport.Extensions;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public class HeartbeatTracker
    {
        private readonly LinkedQueue<object> messagesToSend; //Output message queue
        private readonly CancellationToken cancellationToken;
        private readonly CancellationTokenSource webSocketCts;
        private readonly WebSocketSensors sensors;
        private const string HeartbeatMsg = "HB";
        /// <summary>
        /// Receive times of the two most recent heartbeats; Heartbeat always overwrites the older
        /// of the two.
        /// </summary>
        private DateTime heartbeat1;
        private DateTime heartbeat2;
        private static readonly TimeSpan CheckRate = TimeSpan.FromSeconds(10); // Check heartbeats every 10 seconds
        public static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(70); // Retention of states, before fail
        private static readonly int SendRateMs = 30000;
        private readonly TickWaiter sendWaiter = new TickWaiter("### Sent heartbeat", TimeSpan.FromMinutes(3), SendRateMs);

        public HeartbeatTracker(LinkedQueue<object> messagesToSend, CancellationToken cancellationToken, 
            CancellationTokenSource webSocketCts, WebSocketSensors sensors)
        {
            this.messagesToSend = messagesToSend;
            this.cancellationToken = cancellationToken;
            this.webSocketCts = webSocketCts ?? throw new ArgumentNullException(nameof(webSocketCts));
            this.sensors = sensors;
            // Starting both 5 seconds ahead gives the first check 75 seconds of grace before any
            // heartbeat has arrived.
            heartbeat1 = heartbeat2 = DateTime.Now.AddSeconds(5);
        }

        public async Task Run()
        {
            await Task.WhenAll(RunCheckHeartbeats(), RunSendHeartbeats());
        }

        private async Task RunCheckHeartbeats()
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(CheckRate, cancellationToken);
                if (!CheckHeartbeats())
                {
                    sensors.Set(WebSocketSensor.MissedHeartbeats);
                    // The loop keeps running after cancelling, so while no heartbeat arrives the
                    // sensor is refreshed and Cancel is repeated every 10 seconds until Run's
                    // token is cancelled.
                    BreakConnection();
                }
            }
        }

        private async Task RunSendHeartbeats()
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // AddFirst lets the heartbeat jump ahead of data messages already queued.
                messagesToSend.AddFirst(HeartbeatMsg);
                await sendWaiter.LogAndWait(cancellationToken);
            }
        }

        private void BreakConnection()
        {
            PluginContextEx.Log.Error("### Disconnect by heartbeats.");
            webSocketCts.Cancel();
        }

        /// <summary>
        /// Any message beginning with "HB" counts, whatever follows it.
        /// </summary>
        public bool Heartbeat(string message)
        {
            // returns true, если сообщение - хартбит
            if (!message.StartsWith(HeartbeatMsg))
                return false;

            if (heartbeat1 > heartbeat2)
                heartbeat2 = DateTime.Now;
            else
                heartbeat1 = DateTime.Now;

            sensors.Reset(WebSocketSensor.MissedHeartbeats);
            return true;
        }

        private bool CheckHeartbeats()
        {
            // returns true, если хартбиты не устарели
            var now = DateTime.Now.Subtract(CheckInterval);
            // Example: with the last heartbeat at 0 s, checks at 10 through 70 s pass and the
            // first check after 70 s fails. A silent peer is therefore dropped 70 to 80 s after
            // its last heartbeat.
            return heartbeat1 > now || heartbeat2 > now;
        }
    }
}

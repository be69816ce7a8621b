/*
 * Counts repeated events and logs the count at most once per logRate. LogAndWait also delays for
 * delayMs after each event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public class TickWaiter
    {
        private readonly string tickMessage;
        private readonly int delayMs;
        private readonly TimeSpan logRate;
        private int tickCount;
        /// <summary>
        /// MinValue makes the first Log call print at once, with a count of 0.
        /// </summary>
        private DateTime prevLog = DateTime.MinValue;

        public TickWaiter(string tickMessage, TimeSpan logRate, int delayMs = 0)
        {
            this.tickMessage = tickMessage;
            this.delayMs = delayMs;
            this.logRate = logRate;
        }

        public async Task LogAndWait(CancellationToken cancellationToken)
        {
            Log();
            // The tick is counted before this check, so a waiter with no delay still logs once
            // before throwing.
            if (delayMs == 0) throw new ArgumentException(nameof(delayMs) + " is not defined");
            await Task.Delay(delayMs, cancellationToken);
        }

        /// <summary>
        /// Example with a 30-second tick and a 3-minute rate: the tick at 0 s logs "(0)", and the
        /// ticks at 30–150 s count up to 6. The tick at 180 s logs "(6)" and then starts the next
        /// count at 1.
        /// </summary>
        public void Log()
        {
            var curr = DateTime.Now;
            var diff = curr - prevLog;
            if (diff >= logRate)
            {
                prevLog = curr;
                PluginContextEx.Log.Info($"{tickMessage} ({tickCount})");
                tickCount = 0;
            }
            tickCount++;
        }
    }
}

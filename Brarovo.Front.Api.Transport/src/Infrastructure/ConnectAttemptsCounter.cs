using System.Linq;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    /// <summary>
    /// Counts failed connect attempts, allows getting data about them and resetting data counts.
    /// </summary>
    public class ConnectAttemptsCounter
    {
        private readonly object countLock = new object();
        private int connectAttempts;
        private int missedHeartbeats;

        /// <summary>
        /// Increments the connect attempts count by 1.
        /// Call when an attempt to connect to a broker fails.
        /// </summary>
        public void IncConnectAttempts()
        {
            lock (countLock)
            {
                this.connectAttempts++;
            }
        }

        /// <summary>
        /// Increments the missed heartbeats count by 1.
        /// Call when a heartbeat from a broker is missed. 
        /// </summary>
        public void IncMissedHeartbeats()
        {
            lock (countLock)
            {
                this.missedHeartbeats++;
            }
        }

        /// <summary>
        /// Gets a value determining number of failed connect attempts and resets their counts.
        /// </summary>
        public int? GetAndReset()
        {
            int? attempts;

            // Reading and zeroing under one lock keeps an increment from another thread from being
            // lost between them.
            lock (countLock)
            {
                // Packs both counts into one number, missed heartbeats in the thousands: 2 missed
                // heartbeats and 3 failed attempts give 2003. Connect attempts above 999 spill
                // into the heartbeat part.
                attempts = 1000 * this.missedHeartbeats + this.connectAttempts;
                this.connectAttempts = 0;
                this.missedHeartbeats = 0;
            }

            // Null, not zero, means nothing was recorded since the last reset.
            return attempts == 0 ? null : attempts;
        }
    }
}

/*
 * Tracks connection problem flags together with the time each was raised, and reports their
 * combined value. Sensors in SensorsWithTimeout count only after staying raised for more than 40
 * seconds; all others count as soon as they are set. One lock guards every access.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public class WebSocketSensors
    {
        private static readonly WebSocketSensor[] SensorsWithTimeout =
        {
            WebSocketSensor.OpeningWebSocket,
            WebSocketSensor.Receive,
            WebSocketSensor.Send,
            WebSocketSensor.Process
        };
        private static readonly TimeSpan SensorTimeout = TimeSpan.FromSeconds(40);
        private readonly object countLock = new object();
        private readonly IDictionary<WebSocketSensor, DateTime> sensors = new Dictionary<WebSocketSensor, DateTime>();

        public void Set(WebSocketSensor sensor)
        {
            lock (countLock)
            {
                // Setting a sensor again refreshes its time, which restarts the 40-second wait for
                // timed sensors.
                sensors[sensor] = DateTime.Now;
            }
        }

        public void Reset(WebSocketSensor sensor)
        {
            lock (countLock)
            {
                sensors.Remove(sensor);
            }
        }

        public int? GetState()
        {
            WebSocketSensor state;
            lock (countLock)
            {
                // The returned int is the bitwise OR of the enum values of all active sensors.
                state = sensors.Keys.Where(Has).Aggregate(WebSocketSensor.None, (current, sensor) => current | sensor);
                // clear states
                sensors.Remove(WebSocketSensor.ConnectingToWebSocket);
                sensors.Remove(WebSocketSensor.WsNotSupported);
            }

            // Returns null rather than zero when nothing is active.
            return state == WebSocketSensor.None ? null : (int)state;
        }

        public bool HasAny(params WebSocketSensor[] sensorsToCheck)
        {
            lock (countLock)
            {
                return sensorsToCheck.Any(Has);
            }
        }

        private bool Has(WebSocketSensor sensor)
        {
            if (!sensors.TryGetValue(sensor, out var time)) return false;
            // this sensor without timeout
            if (!SensorsWithTimeout.Contains(sensor)) return true;
            // this sensor with timeout
            return DateTime.Now - time > SensorTimeout;
        }
    }
}

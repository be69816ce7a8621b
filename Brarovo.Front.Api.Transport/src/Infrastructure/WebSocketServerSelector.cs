/*
 * Picks WebSocket servers from a comma-separated list, starting at a random entry and rotating
 * through them in order.
 */
using System;
using System.Linq;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public class WebSocketServerSelector
    {
        private readonly string[] allServers;
        private int index;

        public WebSocketServerSelector(string urls)
        {
            // Whitespace-only input also throws.
            if (string.IsNullOrWhiteSpace(urls)) {
                throw new ArgumentNullException(nameof(urls));
            }

            allServers = urls.Split(',');
            Reset();
        }

        public string Next()
        {
            if (allServers.Length == 1)
            {
                return allServers.Single();
            }

            // Wraps around: with three servers and index 2, Next returns the first. Entries are
            // not trimmed.
            index = (index + 1) % allServers.Length;
            return Current;
        }

        public string Current => allServers[index];

        private void Reset()
        {
            var random = new Random();
            index = random.Next(allServers.Length);
        }
    }
}

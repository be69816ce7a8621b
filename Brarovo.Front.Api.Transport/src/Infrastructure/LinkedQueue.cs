/*
 * Thread-safe double-ended queue. Producers append with AddLast or push urgent items to the front
 * with AddFirst, and consumers take items from the front. One lock guards every operation.
 */
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    /// <summary>
    /// Очередь сообщений между тпизом и плагином.
    /// </summary>
    public class LinkedQueue<T>
    {
        private readonly object lockObject = new object();
        private readonly LinkedList<T> items = new LinkedList<T>();

        public void AddFirst(T item)
        {
            lock (lockObject)
            {
                items.AddFirst(item);
            }
        }

        public void AddLast(T item)
        {
            lock (lockObject)
            {
                items.AddLast(item);
            }
        }

        public bool TryDequeue(out T result)
        {
            lock (lockObject)
            {
                // The check and the removal share the lock, so two consumers can't take the same
                // item. On an empty queue the out value is default(T) and the result is false.
                if (items.Any())
                {
                    result = items.First.Value;
                    items.RemoveFirst();
                    return true;
                }

                result = default(T);
                return false;
            }
        }
    }
}

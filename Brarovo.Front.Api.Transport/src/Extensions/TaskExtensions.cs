using System;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.Transport.Extensions
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Waits for the task at most the given time; past it throws TimeoutException and leaves
        /// the task running.
        /// </summary>
        public static async Task WithTimeout(this Task task, TimeSpan timeout)
        {
            if (await Task.WhenAny(task, Task.Delay(timeout)) != task)
                throw new TimeoutException();
            await task;
        }
    }
}

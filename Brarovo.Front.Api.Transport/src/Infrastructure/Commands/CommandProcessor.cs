using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using braratroTransport.Utils;
using Brarovo.Front.Api.Transport.MessagesQueue;

namespace Brarovo.Front.Api.Transport.Infrastructure.Commands
{
    /// <summary>
    /// A command from the cloud.
    /// </summary>
    public interface ICommandProcessor
    {
        Task ProcessAsync(string json, Guid correlationId);
    }

    /// <summary>
    /// Deserializes the request and processes it with a logger of the message's correlation id. A
    /// command whose correlation id was already processed goes to AckDuplicateIfNeed instead, and is
    /// processed again only when that returns false.
    /// </summary>
    public abstract class CommandProcessor<T> : ICommandProcessor
    {
        private static readonly ConcurrentDictionary<Guid, bool> ProcessedCommands = new ConcurrentDictionary<Guid, bool>();

        protected CommandProcessor(IMessagesQueueManager messagesQueueManager)
        {
            MessagesQueueManager = messagesQueueManager ?? throw new ArgumentNullException(nameof(messagesQueueManager));
        }

        protected IMessagesQueueManager MessagesQueueManager { get; }

        public Task ProcessAsync(string json, Guid correlationId)
        {
            return Task.Run(() =>
            {
                var request = json.FromJson<T>();
                var log = new CommandContextLogger(correlationId, GetType().Name);
                if (ProcessedCommands.ContainsKey(correlationId) && AckDuplicateIfNeed(request, log))
                    return;
                Process(request, log);
                ProcessedCommands[correlationId] = true;
            });
        }

        protected abstract void Process(T request, CommandContextLogger log);

        protected virtual bool AckDuplicateIfNeed(T request, CommandContextLogger log)
        {
            return false;
        }
    }
}

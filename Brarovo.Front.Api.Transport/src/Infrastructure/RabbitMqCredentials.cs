/*
 * Immutable holder for the application id, password, broker node list and queue names needed to
 * connect to RabbitMQ.
 */
using System;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    // ReSharper disable once ClassNeverInstantiated.Global
    public class RabbitMqCredentials
    {
        /// <summary>
        /// Every argument must be non-null, otherwise ArgumentNullException names it. Empty strings
        /// or an empty node array are accepted. The array is stored by reference, so later changes
        /// by the caller show through RmqNodes.
        /// </summary>
        public RabbitMqCredentials(string appId, string password, string[] rmqNodes, string queueIn, string queueOut, string queueReplyPrefix)
        {
            AppId = appId ?? throw new ArgumentNullException(nameof(appId));
            Password = password ?? throw new ArgumentNullException(nameof(password));
            RmqNodes = rmqNodes ?? throw new ArgumentNullException(nameof(rmqNodes));
            QueueIn = queueIn ?? throw new ArgumentNullException(nameof(queueIn));
            QueueOut = queueOut ?? throw new ArgumentNullException(nameof(queueOut));
            QueueReplyPrefix = queueReplyPrefix ?? throw new ArgumentNullException(nameof(queueReplyPrefix));
        }
        public string AppId { get; }
        public string Password { get; }
        public string[] RmqNodes { get; }
        public string QueueIn { get; }
        public string QueueOut { get; }
        public string QueueReplyPrefix { get; }
    }
}

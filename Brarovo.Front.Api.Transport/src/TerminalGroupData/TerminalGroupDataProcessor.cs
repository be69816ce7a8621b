/*
 * Replies to a terminal group data request with one JSON object on the terminal group data route,
 * sent to the given reply-to queue. The object holds the configured terminal group, the host
 * restaurant's company name, plugin and POS details and the order types.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using braratroTransport.PublicApi.Contracts.Front;
using braratroTransport.Utils;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.MessagesQueue;

namespace Brarovo.Front.Api.Transport.TerminalGroupData
{
    /// <summary>
    /// Answers the internal request for the terminal group's data to its reply-to queue.
    /// </summary>
    public sealed class TerminalGroupDataProcessor
    {
        private readonly IMessagesQueueManager messagesQueueManager;

        public TerminalGroupDataProcessor(IMessagesQueueManager messagesQueueManager)
        {
            this.messagesQueueManager = messagesQueueManager;
        }

        public Task Process(CollectTerminalGroupDataRequest request, Guid correlationId, string replyTo)
        {
            var terminalGroup = PluginContextEx.Config.TerminalGroup;
            // The reply always describes the configured terminal group, whatever id the request
            // names. Projected members keep their own names as JSON keys, and OrderServiceType is
            // sent as the enum's name.
            var data = new
            {
                TerminalGroupId = terminalGroup.Id,
                TerminalGroupName = terminalGroup.Name,
                PluginContext.Operations.GetHostRestaurant().CompanyName,
                PluginContextEx.Config.TransportServiceUri,
                PluginContextEx.PluginVersion,
                PluginContextEx.PosVersion,
                PluginContextEx.TimezoneInMinutes,
                OrderTypes = PluginContext.Operations.GetOrderTypes().Select(t => new { t.Id, t.Name, OrderServiceType = t.OrderServiceType.ToString() }).ToArray()
            };
            PluginContextEx.Log.Info($"[{correlationId}] Terminal group data requested for {request?.TerminalGroupId}, replying to {replyTo}.");
            messagesQueueManager.Upload(new Message(data.ToJson(), OutgoingRoutes.TerminalGroupData, correlationId, null, replyTo));
            // The work is synchronous, so the task is already complete on return.
            return Task.CompletedTask;
        }
    }
}

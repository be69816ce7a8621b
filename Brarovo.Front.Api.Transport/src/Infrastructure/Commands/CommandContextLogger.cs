/*
 * Writes to the plugin log through PluginContextEx.Log and puts the command name and correlation
 * id in front of each line, so all lines of one command can be found together.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.Transport.Infrastructure.Commands
{
    /// <summary>
    /// The plugin's log for one command: each line carries the command and its correlation id.
    /// </summary>
    public sealed class CommandContextLogger
    {
        private readonly string commandName;

        public CommandContextLogger(Guid correlationId, string commandName)
        {
            CorrelationId = correlationId;
            this.commandName = commandName;
        }

        public Guid CorrelationId { get; }

        public void Info(string message) => PluginContextEx.Log.Info(Format(message));

        public void Warn(string message) => PluginContextEx.Log.Warn(Format(message));

        public void Error(string message, Exception exception) => PluginContextEx.Log.Error(Format(message), exception);

        /// <summary>
        /// Logs the order's result sum, its discount sum and each payment as type name and sum, all
        /// with two decimals. A payment without a type shows an empty name.
        /// </summary>
        public void LogSumAndDiscounts(IOrder order, string stage)
        {
            Info($"Order {order.Id} {stage}: ResultSum = {order.ResultSum:F2}, DiscountSum = {order.DiscountSum:F2}, " +
                 $"Payments = [{string.Join(", ", order.Payments.Select(p => $"{p.Type?.Name} {p.Sum:F2}"))}].");
        }

        private string Format(string message) => $"[{commandName}, {CorrelationId}] {message}";
    }
}

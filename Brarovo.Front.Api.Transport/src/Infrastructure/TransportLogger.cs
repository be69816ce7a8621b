/*
 * Filters log lines and passes them on to the Front's PluginContext.Log. TransportLogger is one
 * shared instance whose LogLevel, Info by default, caps what gets written.
 * HandshakeTransportLogger adapts the logging of the transport service client and writes its info
 * lines at debug level.
 */
using System;
using braratroTransport.ServiceClient;
using braratroTransport.TransportService.Contracts;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    /// <summary>
    /// Writes to the Front's log the messages whose level is within the level the handshake set.
    /// </summary>
    public sealed class TransportLogger
    {
        public static TransportLogger Instance { get; } = new TransportLogger();

        private TransportLogger()
        {
        }

        public LogLevel LogLevel { get; set; } = LogLevel.Info;

        public void Debug(string message) => Write(LogLevel.Debug, message);

        public void Info(string message) => Write(LogLevel.Info, message);

        public void Warn(string message) => Write(LogLevel.Warn, message);

        public void Error(string message) => Write(LogLevel.Error, message);

        public void Error(string message, Exception exception) => Write(LogLevel.Error, exception == null ? message : $"{message} {exception}");

        private void Write(LogLevel level, string message)
        {
            // A message whose level value is greater than LogLevel is dropped. So is every message
            // while the Front log is null.
            if (level > LogLevel || PluginContext.Log == null)
                return;
            switch (level)
            {
                case LogLevel.Error:
                    PluginContext.Log.Error(message);
                    break;
                case LogLevel.Warn:
                    PluginContext.Log.Warn(message);
                    break;
                case LogLevel.Info:
                    PluginContext.Log.Info(message);
                    break;
                // Any level other than Error, Warn and Info is written as debug.
                default:
                    PluginContext.Log.Debug(message);
                    break;
            }
        }
    }

    /// <summary>
    /// The transport service client's log: its calls at debug level, its errors as errors.
    /// </summary>
    public sealed class HandshakeTransportLogger : IServiceClientLogger
    {
        public static HandshakeTransportLogger Instance { get; } = new HandshakeTransportLogger();

        public void Info(string message) => PluginContextEx.Log.Debug(message);

        public void Error(string message) => PluginContextEx.Log.Error(message);
    }
}

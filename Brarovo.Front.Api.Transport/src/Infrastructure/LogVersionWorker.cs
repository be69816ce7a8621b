/*
 * Writes periodic diagnostic lines to the plugin log: the plugin and API versions at startup and
 * daily at 00:05 local time, and a status block every 10 minutes. Handshake events, subscribed in
 * the constructor, supply the status with the latest success flag, UOC app id and exchange
 * options. Both loops run on the token passed to Run and stop when it is cancelled.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using braratroTransport.TransportService.Contracts;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public class LogVersionWorker
    {
        private readonly WebSocketWorker webSocketWorker;
        /// <summary>
        /// Time of day for the daily log: 0 hours, 5 minutes, 0 seconds.
        /// </summary>
        private readonly TimeSpan dailyLogTime = new TimeSpan(0, 5, 0);
        private readonly TimeSpan statusRate = TimeSpan.FromMinutes(10);
        private string uocId;
        private FrontExchangeOptions? exchangeOptions;
        private bool handshakeSuccess;

        public LogVersionWorker(HandshakeWorker handshakeWorker, WebSocketWorker webSocketWorker)
        {
            this.webSocketWorker = webSocketWorker;
            handshakeWorker.HandshakeSuccessChanged += HandshakeWorker_HandshakeSuccessChanged;
            handshakeWorker.HandshakeResultChanged += HandshakeWorker_HandshakeResultChanged;
        }

        /// <summary>
        /// Both loops are started without being awaited, so Run returns as soon as each reaches its
        /// first delay, and the returned tasks are not kept.
        /// </summary>
        public void Run(CancellationToken cancellationToken)
        {
            DailyPluginVersionLog(cancellationToken);
            LogStatus(cancellationToken);
        }

        private async Task DailyPluginVersionLog(CancellationToken cancellationToken)
        {
            LogPluginVersion();
            while (!cancellationToken.IsCancellationRequested)
            {
                // Polling once a minute and matching both hour and minute normally gives one log
                // line per day, at 00:05.
                await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);
                var now = DateTime.Now;
                if (now.Hour != dailyLogTime.Hours)
                {
                    continue;
                }

                if (now.Minute != dailyLogTime.Minutes)
                {
                    continue;
                }

                LogPluginVersion();
            }
        }

        private async Task LogStatus(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(statusRate, cancellationToken);
                var statusMessage = "STATUS:";

                // exchangeOptions stays null until the first handshake result arrives, so early
                // status lines omit the WebSocket part.
                if (exchangeOptions != null)
                {
                    var isUoc = exchangeOptions.Value.HasFlag(FrontExchangeOptions.Uoc);
                    var uocMode = isUoc ? "On, " : "Off";
                    // Example: with Uoc set and SkipHttpHandshakes true, the line reads "WebSocket
                    // mode: On, Connected"; without Uoc it reads "WebSocket mode: Off".
                    var connectionState = isUoc ? (webSocketWorker.SkipHttpHandshakes ? "Connected" : "Disconnected") : string.Empty;
                    statusMessage += $" WebSocket mode: {uocMode}{connectionState}";
                }

                var tg = PluginContextEx.Config.TerminalGroup;
                // uocId prints as empty until a handshake result carries credentials.
                statusMessage += $"{Environment.NewLine}TerminalGroup: {tg.Name}, Id = {tg.Id}, UocId = {uocId}{Environment.NewLine}";

                var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                statusMessage +=
                    $"Version: {versionInfo.FileVersion} / {versionInfo.ProductVersion}; WinVersion: {PluginContextEx.WindowsVersion}; " +
                    $"Timezone: {PluginContextEx.TimezoneInMinutes}{Environment.NewLine}";

                var handshakeStatus = handshakeSuccess ? "success" : "failed";
                statusMessage += $"Handshake: {handshakeStatus}{Environment.NewLine}";
                PluginContextEx.Log.Info(statusMessage);
            }
        }

        private static void LogPluginVersion()
        {
            var tg = PluginContextEx.Config.TerminalGroup;
            PluginContextEx.Log.Info("Cloud API plugin for group " + tg.Name + " (" + tg.Id + ").");

            // The API version is taken from the assembly that defines IFrontPlugin. The plugin
            // version is taken from this assembly's file-version resource.
            var apiAssemblyName = Assembly.GetAssembly (typeof(IFrontPlugin)).GetName();
            var versionInfo = FileVersionInfo.GetVersionInfo (Assembly.GetExecutingAssembly().Location);

            PluginContextEx.Log.Info($"Api [{apiAssemblyName.Name}] version [{apiAssemblyName.Version}].");
            PluginContextEx.Log.Info(
                $"Plugin [{versionInfo.ProductName}] version [{versionInfo.ProductVersion}], {versionInfo.Comments} ({versionInfo.OriginalFilename} v{versionInfo.FileVersion}, {versionInfo.FileDescription})");
        }

        private void HandshakeWorker_HandshakeSuccessChanged(bool status)
        {
            handshakeSuccess = status;
        }

        private void HandshakeWorker_HandshakeResultChanged(HandshakeResult handshakeResult)
        {
            // A result without credentials sets uocId to null.
            uocId = handshakeResult.Credentials?.AppId;
            exchangeOptions = handshakeResult.ExchangeOptions;
        }
    }
}

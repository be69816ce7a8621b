/*
 * Keeps the latest plugin status text and its severity in a single shared instance and exposes
 * them through a button in the host's plugins menu. EnsureButtonRegistered creates the button once
 * through a Lazy, and Set replaces the text and level. Each button click shows whatever was last
 * set as a timed message.
 */
using System;
using Brarovo.Front.Api.V9Preview7;
using TString = Brarovo.Front.Localization.Resources.TransportLocalResources;
using LogLevel = braratroTransport.TransportService.Contracts.LogLevel;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public sealed class PluginStatus : IDisposable
    {
        public static PluginStatus Instance { get; } = new PluginStatus();

        private readonly TimeSpan notificationTimeout;
        private readonly Lazy<IDisposable> buttonBehaviourLazy;

        private string pluginStatus;
        private LogLevel logLevel;
 
        private PluginStatus()
        {
            pluginStatus = string.Empty;
            notificationTimeout = TimeSpan.FromSeconds(15);
            logLevel = LogLevel.None;
            // The registration only runs on the first read of the Lazy, so nothing is added to the
            // menu until EnsureButtonRegistered is called.
            buttonBehaviourLazy = new Lazy<IDisposable>(() =>
            {
                return PluginContext.Operations
                    .AddButtonToPluginsMenu(TString.TransportButton, _ => { ShowPluginStatus(); });
            });
        }

        public void EnsureButtonRegistered()
        {
            _ = buttonBehaviourLazy.Value;
        }

        public void Set(string newPluginStatus, LogLevel newLogLevel = LogLevel.None)
        {
            pluginStatus = newPluginStatus;
            logLevel = newLogLevel;
        }

        public void Dispose()
        {
            // Checking IsValueCreated keeps Dispose from registering the button just to remove it.
            if (buttonBehaviourLazy.IsValueCreated)
            {
                buttonBehaviourLazy.Value.Dispose();
            }
        }

        private void ShowPluginStatus()
        {
            // Info uses the warning style, while None or any other level becomes a plain
            // notification; each message lasts 15 seconds.
            switch (logLevel)
            {
                case LogLevel.Error:
                    PluginContext.Operations.AddErrorMessage(pluginStatus, TString.Transport, notificationTimeout);
                    break;
                case LogLevel.Warn:
                case LogLevel.Info:
                    PluginContext.Operations.AddWarningMessage(pluginStatus, TString.Transport, notificationTimeout);
                    break;
                case LogLevel.None:
                default:
                    PluginContext.Operations.AddNotificationMessage(pluginStatus, TString.Transport, notificationTimeout);
                    break;
            }
        }
    }
}

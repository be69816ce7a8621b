/*
 * Gathers process-wide plugin context in one static place: the plugin's own file version, the host
 * application and Windows versions, shared singletons for status, logging, bug reports, config and
 * order notifications, and the local UTC offset. The two version strings are resolved lazily on
 * first read and then cached. If a lookup fails, it logs a warning and yields null instead of
 * throwing.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using Brarovo.Front.Api.Transport.Config;
using Brarovo.Front.Api.V9Preview7;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public static class PluginContextEx
    {
        public static string PluginVersion { get; } = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        public static string PosVersion => PosVersionLazy.Value;
        public static string WindowsVersion => WindowsVersionLazy.Value;
        public static PluginStatus Status { get; } = PluginStatus.Instance;
        public static TransportLogger Log { get; } = TransportLogger.Instance;
        public static BugReportNotifier BugReportNotifier { get; } = BugReportNotifier.Instance;
        public static ITransportConfig Config { get; } = TransportConfig.Instance;
        public static OrderOperationsNotifier OrderOperationsNotifier { get; } = OrderOperationsNotifier.Instance;
        /// <summary>
        /// Captured once when the type is initialized, so a later offset change is not seen; for
        /// example, an offset of +03:00 gives 180.
        /// </summary>
        public static int TimezoneInMinutes { get; } = (int)DateTimeOffset.Now.Offset.TotalMinutes;
       
        /// <summary>
        /// Because the exception is handled inside the factory, Lazy caches the null result and the
        /// host is not asked again.
        /// </summary>
        private static readonly Lazy<string> PosVersionLazy = new Lazy<string>(() =>
        {
            try
            {
                return PluginContext.Integration.GetApplicationVersion();
            }
            catch (Exception ex)
            {
                Log.Warn($"Unable to get application version: {ex.Message}");
                return null;
            }
        });

        private static readonly Lazy<string> WindowsVersionLazy = new Lazy<string>(() =>
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key == null)
                    {
                        return null;
                    }

                    var major = key.GetValue("CurrentMajorVersionNumber");
                    var minor = key.GetValue("CurrentMinorVersionNumber");
                    var build = key.GetValue("CurrentBuild");

                    // With all three values present, for example major 10, minor 0 and build
                    // 19045, the result is "10.0.19045". Otherwise it falls back to CurrentVersion
                    // plus build, for example "6.1.7601".
                    if (major != null && minor != null && build != null)
                    {
                        return $"{major}.{minor}.{build}";
                    }

                    var version = key.GetValue("CurrentVersion");
                    if (version != null && build != null)
                    {
                        return $"{version}.{build}";
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Unable to get Windows version from registry: {ex.Message}");
                return null;
            }
        });
    }
}

/*
 * Loads the transport plugin's settings once, on first use of the singleton Instance, and exposes
 * them through ITransportConfig with the numeric settings turned into TimeSpan values.
 * Construction reads the JSON file, or starts from defaults, and saves at once, so a missing or
 * partial file is written back with the default values filled in. Each setter changes one value
 * and saves under the same lock.
 */
using System;
using System.IO;
using Brarovo.Front.Api.Data.Organization;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Transport.Config
{
    public interface ITransportConfig
    {
        string DataFolder { get; }
        TerminalGroup TerminalGroup { get; }
        string BugReportUrl { get; }
        TimeSpan BugReportNotifierForSpecifyExceptionIntervalMinutes { get; }
        TimeSpan MinHandshakeInterval { get; }
        TimeSpan MaxHandshakeInterval { get; }
        TimeSpan DefaultHandshakeInterval { get; }
        int MaxDatabaseSizeMb { get; }
        string TransportServiceUri { get; }
        string Fingerprints { get; }
        string WebSocketParams { get; }
        void SetTransportServiceUri(string uri);
        void SetFingerprints(string fingerprints);
        void SetWebSocketParams(string json);
    }

    /// <summary>
    /// Settings of the plugin, kept in transport.config.json in the plugin's data folder (the
    /// BRAROVO_TRANSPORT_DATA environment variable, else the local application data folder). The
    /// setters write the file back, so a restart reuses the cached URI and fingerprints.
    /// </summary>
    public sealed class TransportConfig : ITransportConfig
    {
        /// <summary>
        /// Created on first access of the type; the constructor creates the folder and may write
        /// the file, so an IO error there surfaces as a type initializer failure.
        /// </summary>
        public static TransportConfig Instance { get; } = new TransportConfig();

        private readonly object fileLock = new object();
        private readonly string settingsFile;
        private readonly Settings settings;
        private string savedJson;

        private TransportConfig()
        {
            // The default path under LocalApplicationData is used only when the variable is not
            // set at all.
            DataFolder = Environment.GetEnvironmentVariable("BRAROVO_TRANSPORT_DATA") ??
                         Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brarovo", "FrontApiTransport");
            Directory.CreateDirectory(DataFolder);
            settingsFile = Path.Combine(DataFolder, "transport.config.json");
            // Settings absent from the file keep the defaults from Settings, because the
            // deserializer overwrites only the properties it finds.
            settings = File.Exists(settingsFile) ? JsonConvert.DeserializeObject<Settings>(File.ReadAllText(settingsFile)) : new Settings();
            // This first save writes those defaults to disk and records savedJson, which later
            // saves compare against.
            Save();
        }

        public string DataFolder { get; }
        /// <summary>
        /// This value is not stored: each read asks the Front for the host terminal group.
        /// </summary>
        public TerminalGroup TerminalGroup => PluginContext.Operations.GetHostTerminalGroup();
        public string BugReportUrl => settings.BugReportUrl;
        /// <summary>
        /// Minutes and seconds are stored as doubles; with the defaults, 60 gives a one-hour report
        /// interval and 30 gives a 30-second handshake interval.
        /// </summary>
        public TimeSpan BugReportNotifierForSpecifyExceptionIntervalMinutes => TimeSpan.FromMinutes(settings.BugReportIntervalMinutes);
        public TimeSpan MinHandshakeInterval => TimeSpan.FromSeconds(settings.MinHandshakeIntervalSeconds);
        public TimeSpan MaxHandshakeInterval => TimeSpan.FromSeconds(settings.MaxHandshakeIntervalSeconds);
        public TimeSpan DefaultHandshakeInterval => TimeSpan.FromSeconds(settings.DefaultHandshakeIntervalSeconds);
        public int MaxDatabaseSizeMb => settings.MaxDatabaseSizeMb;
        public string TransportServiceUri => settings.TransportServiceUri;
        public string Fingerprints => settings.Fingerprints;
        public string WebSocketParams => settings.WebSocketParams;

        public void SetTransportServiceUri(string uri) => Change(() => settings.TransportServiceUri = uri);
        public void SetFingerprints(string fingerprints) => Change(() => settings.Fingerprints = fingerprints);
        public void SetWebSocketParams(string json) => Change(() => settings.WebSocketParams = json);

        private void Change(Action change)
        {
            // The lock keeps each change together with its write, so two setters can't interleave
            // and savedJson always matches the last file written.
            lock (fileLock)
            {
                change();
                Save();
            }
        }

        /// <summary>
        /// Writes the file only when the settings differ from what was last written, since every
        /// handshake sets the fingerprints.
        /// </summary>
        private void Save()
        {
            var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            // savedJson is null before the first save, so the constructor's save always writes the
            // file.
            if (json == savedJson)
                return;
            File.WriteAllText(settingsFile, json);
            savedJson = json;
        }

        /// <summary>
        /// Defaults are a 60-minute report interval, handshakes between 10 and 300 seconds starting
        /// at 30, and a 64 MB database limit; the three connection values start as null.
        /// </summary>
        private sealed class Settings
        {
            public string BugReportUrl { get; set; } = string.Empty;
            public double BugReportIntervalMinutes { get; set; } = 60;
            public double MinHandshakeIntervalSeconds { get; set; } = 10;
            public double MaxHandshakeIntervalSeconds { get; set; } = 300;
            public double DefaultHandshakeIntervalSeconds { get; set; } = 30;
            public int MaxDatabaseSizeMb { get; set; } = 64;
            public string TransportServiceUri { get; set; }
            public string Fingerprints { get; set; }
            public string WebSocketParams { get; set; }
        }
    }
}

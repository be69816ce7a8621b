// Stand-in for the maker's transport libraries (braratroTransport.*): the contracts the plugin and
// the cloud exchange. DTOs carry the properties the plugin reads or writes; JSON goes through Newtonsoft.Json.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace braratroTransport.TransportService.Contracts
{
    public enum LogLevel
    {
        None = 0,
        Error = 1,
        Warn = 2,
        Info = 3,
        Debug = 4,
        All = 5
    }

    /// <summary>Uoc and WebSocket mark the same web socket mode.</summary>
    [Flags]
    public enum FrontExchangeOptions
    {
        None = 0,
        WebSocket = 1,
        Uoc = WebSocket,
        WebSocketExchange = 2,
        RmqInHttpOutExchange = 4,
        SendDataOverHttp = 8,
        SkipExternalOrders = 16,
        FallBackToWebSocket = 32
    }

    public enum ExternalSystemType
    {
        Brarovo,
        BraratroFront
    }

    public sealed class BugReportParams
    {
        public string Url { get; set; }
        public bool Enabled { get; set; }
    }

    public sealed class FrontUpdateParams
    {
    }

    public sealed class HandshakeRequest
    {
        public HandshakeRequest(ExternalSystemType systemType, string fingerprints, string password, string pluginVersion,
            int timezoneInMinutes, string posVersion, int? sensorsState = null, string windowsVersion = null)
        {
            SystemType = systemType;
            Fingerprints = fingerprints;
            Password = password;
            PluginVersion = pluginVersion;
            TimezoneInMinutes = timezoneInMinutes;
            PosVersion = posVersion;
            SensorsState = sensorsState;
            WindowsVersion = windowsVersion;
        }

        public ExternalSystemType SystemType { get; }
        public string Fingerprints { get; }
        public string Password { get; }
        public string PluginVersion { get; }
        public int TimezoneInMinutes { get; }
        public string PosVersion { get; }
        public int? SensorsState { get; }
        public string WindowsVersion { get; }
    }

    public sealed class FrontHandshakeResponse
    {
        public TimeSpan HandshakeInterval { get; set; }
        public LogLevel LogLevel { get; set; }
        public FrontExchangeOptions ExchangeOptions { get; set; }
        public Guid? OrganizationId { get; set; }
        public BugReportParams BugReportParams { get; set; }
        public bool FixFrontExchange { get; set; }
        public SyncSystem.EventSubscription<SyncService.Contracts.Front.FrontSyncEntityType>[] EventSubscriptions { get; set; }
        public TimeSpan? ReportAliveInterval { get; set; }
        public string AppId { get; set; }
        public string Password { get; set; }
        public string[] RmqNodes { get; set; }
        public string QueueIn { get; set; }
        public string QueueOut { get; set; }
        public string QueueReplyPrefix { get; set; }
        public string TransportServerUri { get; set; }
        public IDictionary<string, int[]> AllowedRequestModules { get; set; }
        public FrontUpdateParams UpdateParams { get; set; }
        public string WsUrl { get; set; }
        public TimeSpan? WsKeepAlive { get; set; }
        /// <summary>Whether the server wants the count of incoming messages that asked for it.</summary>
        public bool NeedIncomingMessageCount { get; set; }
    }
}

namespace braratroTransport.TransportService.Contracts.SyncSystem
{
    public sealed class EventSubscription<TEntityType>
    {
        public TEntityType EntityType { get; set; }
    }
}

namespace braratroTransport.SyncService.Contracts.Front
{
    public enum FrontSyncEntityType
    {
        DeliveryOrder = 1,
        TableOrder = 2,
        Client = 3,
        Street = 4,
        User = 5,
        Reserve = 6,
        TerminalGroup = 7
    }
}

namespace braratroTransport.TransportService.Contracts.Exceptions
{
    /// <summary>Errors the transport server answers with; they travel as JSON objects.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class TransportException : Exception
    {
        [JsonConstructor]
        public TransportException(string message) : base(message) { }

        [JsonProperty("Message")]
        private string MessageText => Message;
    }

    [JsonObject(MemberSerialization.OptIn)]
    public sealed class ExchangeDisabledException : TransportException
    {
        [JsonConstructor]
        public ExchangeDisabledException(string message, TimeSpan handshakeInterval) : base(message)
        {
            HandshakeInterval = handshakeInterval;
        }

        [JsonProperty]
        public TimeSpan HandshakeInterval { get; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public sealed class InvalidFingerPrintsException : TransportException
    {
        [JsonConstructor]
        public InvalidFingerPrintsException(string message) : base(message) { }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public sealed class ExternalSystemNotFoundException : TransportException
    {
        [JsonConstructor]
        public ExternalSystemNotFoundException(string message) : base(message) { }
    }
}

namespace braratroTransport.PublicApi.Contracts.Front
{
    public sealed class CollectTerminalGroupDataRequest
    {
        public Guid? TerminalGroupId { get; set; }
    }
}

namespace braratroTransport.Nats.Contracts
{
    public sealed class NatsMessageInHeader
    {
        public string Route { get; set; }
        public Guid CorrelationId { get; set; }
        public IDictionary<string, string> Headers { get; set; }
        /// <summary>Unix time in milliseconds.</summary>
        public long? ExpiresAt { get; set; }
    }

    public sealed class NatsMessageOut
    {
        public NatsMessageOut(Guid correlationId, string route, string uocId, long? expiresAt, object data)
        {
            CorrelationId = correlationId;
            Route = route;
            UocId = uocId;
            ExpiresAt = expiresAt;
            Data = data;
        }

        public Guid CorrelationId { get; }
        public string Route { get; }
        public string UocId { get; }
        public long? ExpiresAt { get; }
        public object Data { get; }
    }
}

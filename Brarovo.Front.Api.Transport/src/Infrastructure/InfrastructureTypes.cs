using System;
using braratroTransport.TransportService.Contracts;
using Brarovo.Front.Api.Transport.MessagesQueue;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    /// <summary>
    /// Web socket faults reported to the cloud in the handshake's sensors state.
    /// </summary>
    [Flags]
    public enum WebSocketSensor
    {
        None = 0,
        ConnectingToWebSocket = 1,
        OpeningWebSocket = 2,
        Receive = 4,
        Send = 8,
        Process = 16,
        WsNotSupported = 32,
        MissedHeartbeats = 64
    }

    public enum HandshakeResultSuccess
    {
        Fail,
        Success,
        Skip
    }

    /// <summary>
    /// Kind of the error in a bug report.
    /// </summary>
    public enum ReportExceptionType
    {
        Error,
        BrokerUnreachable,
        Handshake
    }

    /// <summary>
    /// The way messages reach the cloud and come back, chosen by the handshake's exchange options.
    /// </summary>
    public interface ICloudExchange
    {
        string ConnectionStatus { get; }
        bool IsOpen { get; }
        FrontExchangeOptions ExchangeOptions { get; }
        void ReconnectIfNeed(RabbitMqCredentials credentials, RabbitMqCredentials prevCredentials);
        void Dispose(bool gracefulShutdown);
        event Action<ICloudMessageSender> OnStartListening;
        event Action OnStopListening;
    }
}

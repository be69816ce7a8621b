// Stand-in for the maker's transport libraries (braratroTransport.*): Utils (JSON and Unix time),
// the service client's call settings, the transport service HTTP client (it really posts JSON),
// the RabbitMQ client's message processor contract and the event logger.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using braratroTransport.ServiceClient;
using braratroTransport.TransportService.Contracts;
using braratroTransport.TransportService.Contracts.Exceptions;
using braratroTransport.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace braratroTransport.Utils
{
    public static class JsonExtensions
    {
        public static string ToJson(this object value) => JsonConvert.SerializeObject(value);

        public static T FromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json);

        /// <summary>The JSON as a tree (null for no text), to embed in another message.</summary>
        public static JToken FromJson(this string json) => string.IsNullOrEmpty(json) ? null : JToken.Parse(json);
    }

    public static class UnixTimeExtensions
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Milliseconds since 1970-01-01 UTC.</summary>
        public static long ToUnixTime(this DateTime time) => (long)(time.ToUniversalTime() - Epoch).TotalMilliseconds;

        public static DateTime ToDateTime(this long unixTime) => Epoch.AddMilliseconds(unixTime);
    }
}

namespace braratroTransport.ServiceClient
{
    public sealed class MethodCallSettings
    {
        public MethodCallSettings(Guid correlationId)
        {
            CorrelationId = correlationId;
        }

        public Guid CorrelationId { get; }

        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
    }

    public interface IMethodCallSettingsFactory
    {
        MethodCallSettings CreateDefault(Guid correlationId);
    }

    public interface IServiceClientLogger
    {
        void Info(string message);
        void Error(string message);
    }
}

namespace braratroTransport.Common.Contracts
{
    public static class TransportHeaders
    {
        public const string AppType = "TrnAppType";
        public const string AppId = "TrnAppId";
        public const string Password = "TrnPassword";
        public const string CorrelationId = "TrnCorrelationId";
        public const string ExceptionType = "TrnExceptionType";

        public static void SetAppType(this IDictionary<string, string> headers, string value) => headers[AppType] = value;
        public static void SetAppId(this IDictionary<string, string> headers, string value) => headers[AppId] = value;
        public static void SetPassword(this IDictionary<string, string> headers, string value) => headers[Password] = value;
        public static void SetCorrelationId(this IDictionary<string, string> headers, string value) => headers[CorrelationId] = value;
    }
}

namespace braratroTransport.TransportService.Client
{
    public sealed class TransportServiceClientOptions
    {
        public TransportServiceClientOptions(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
    }

    public interface ITransportServiceClient
    {
        Task<FrontHandshakeResponse> HandshakeFront(HandshakeRequest request, MethodCallSettings settings);

        Task ReportIncomingMessageCount(int count, MethodCallSettings settings);

        Task SendMessage(string route, string json, MethodCallSettings settings);
    }

    /// <summary>
    /// Posts JSON to the transport server: /api/front/handshake, /api/front/incoming-count and
    /// /api/front/message?route=R. An answer that names an exception type in its headers is thrown as that exception.
    /// </summary>
    public sealed class TransportServiceClient : ITransportServiceClient
    {
        private readonly HttpClient httpClient;
        private readonly TransportServiceClientOptions options;
        private readonly IMethodCallSettingsFactory settingsFactory;
        private readonly IServiceClientLogger logger;

        public TransportServiceClient(HttpClient httpClient, TransportServiceClientOptions options, IMethodCallSettingsFactory settingsFactory, IServiceClientLogger logger)
        {
            this.httpClient = httpClient;
            this.options = options;
            this.settingsFactory = settingsFactory;
            this.logger = logger;
        }

        public async Task<FrontHandshakeResponse> HandshakeFront(HandshakeRequest request, MethodCallSettings settings)
        {
            return (await Post("api/front/handshake", request.ToJson(), settings)).FromJson<FrontHandshakeResponse>();
        }

        public Task ReportIncomingMessageCount(int count, MethodCallSettings settings)
        {
            return Post("api/front/incoming-count", count.ToJson(), settings);
        }

        public Task SendMessage(string route, string json, MethodCallSettings settings)
        {
            return Post("api/front/message?route=" + Uri.EscapeDataString(route), json, settings);
        }

        private async Task<string> Post(string path, string json, MethodCallSettings settings)
        {
            settings = settings ?? settingsFactory.CreateDefault(Guid.NewGuid());
            var request = new HttpRequestMessage(HttpMethod.Post, options.Uri.TrimEnd('/') + "/" + path)
            {
                Content = new StringContent(json ?? string.Empty, Encoding.UTF8, "application/json")
            };
            foreach (var header in settings.Headers)
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            logger?.Info($"POST {request.RequestUri}");
            using (var cancellation = new System.Threading.CancellationTokenSource(settings.Timeout))
            using (var response = await httpClient.SendAsync(request, cancellation.Token))
            {
                var body = await response.Content.ReadAsStringAsync();
                if (response.Headers.TryGetValues(Common.Contracts.TransportHeaders.ExceptionType, out var types))
                {
                    var type = types.First();
                    logger?.Error($"POST {request.RequestUri}: {type}");
                    switch (type)
                    {
                        case nameof(ExchangeDisabledException): throw body.FromJson<ExchangeDisabledException>();
                        case nameof(InvalidFingerPrintsException): throw body.FromJson<InvalidFingerPrintsException>();
                        case nameof(ExternalSystemNotFoundException): throw body.FromJson<ExternalSystemNotFoundException>();
                        default: throw body.FromJson<TransportException>();
                    }
                }
                response.EnsureSuccessStatusCode();
                return body;
            }
        }
    }
}

namespace braratroTransport.Logging.Events
{
    /// <summary>Writes the events of one message's handling, tagged with its correlation id.</summary>
    public sealed class EventLogger
    {
        private readonly Action<string> write;

        public EventLogger(Guid correlationId, Action<string> write)
        {
            CorrelationId = correlationId;
            this.write = write;
        }

        public Guid CorrelationId { get; }

        public void Info(string message) => write($"[{CorrelationId}] {message}");

        public void Error(string message) => write($"[{CorrelationId}] ERROR {message}");
    }
}

namespace braratroTransport.RabbitMqClient
{
    public interface IMessageProcessor
    {
        Task ProcessAsync(string message, string route, int? timeout, string replyTo, Guid correlationId,
            IDictionary<string, string> headers, Logging.Events.EventLogger eventLogger);
    }
}

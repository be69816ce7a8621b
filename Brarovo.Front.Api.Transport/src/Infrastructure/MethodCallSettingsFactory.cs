using System;
using braratroTransport.Common.Contracts;
using braratroTransport.ServiceClient;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    /// <summary>
    /// Call settings of the transport server: the correlation id, and the auth headers once the
    /// handshake gave credentials.
    /// </summary>
    public sealed class MethodCallSettingsFactory : IMethodCallSettingsFactory
    {
        public RabbitMqCredentials Credentials { get; set; }

        public MethodCallSettings CreateDefault(Guid correlationId)
        {
            var settings = new MethodCallSettings(correlationId);
            var credentials = Credentials;
            if (credentials == null)
            {
                settings.Headers.SetCorrelationId(correlationId.ToString());
                return settings;
            }
            return settings.AddAuth(credentials, correlationId);
        }
    }
}

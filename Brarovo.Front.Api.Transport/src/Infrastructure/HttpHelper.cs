/*
 * Extension methods that stamp call settings with the headers identifying this client: app type,
 * app id, password and correlation id. The first overload unpacks RabbitMQ credentials into the
 * second.
 */
using System;
using braratroTransport.Common.Contracts;
using braratroTransport.ServiceClient;
using braratroTransport.TransportService.Client;
using Newtonsoft.Json;
using braratroTransport.TransportService.Contracts;
using Brarovo.Front.Api.Transport.Extensions;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public static class HttpHelper
    {
        public static MethodCallSettings AddAuth(this MethodCallSettings callSettings, RabbitMqCredentials credentials, Guid correlationId)
        {
            return callSettings.AddAuth(credentials.AppId, credentials.Password, correlationId);
        }

        public static MethodCallSettings AddAuth(this MethodCallSettings callSettings, string appId, string password, Guid correlationId)
        {
            // The settings object is changed in place, and the same object is returned for
            // chaining.
            callSettings.Headers.SetAppType(ExternalSystemType.Brarovo.ToString());
            callSettings.Headers.SetAppId(appId);
            callSettings.Headers.SetPassword(password);
            callSettings.Headers.SetCorrelationId(correlationId.ToString());

            return callSettings;
        }
    }
}

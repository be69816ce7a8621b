/*
 * Holds the outcome of one handshake as get-only properties. HandshakeWorker builds it from a
 * server response, from the exchange-disabled path, or as a Skip marker. The handshake interval is
 * clamped to configured bounds, and the module map is rebuilt with case-insensitive keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using braratroTransport.TransportService.Contracts;
using braratroTransport.TransportService.Contracts.SyncSystem;
using braratroTransport.SyncService.Contracts.Front;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
	public class HandshakeResult
	{
		/// <summary>
		/// Only the interval and log level are required. The exchange-disabled path passes just
		/// these two, so Success stays Fail and Credentials stays null, and Run reads that as the
		/// exchange being disabled.
		/// </summary>
		public HandshakeResult(
			TimeSpan handshakeInterval,
			LogLevel logLevel,
			EventSubscription<FrontSyncEntityType>[] eventSubscriptions = null,
			Guid? organizationId = null,
			RabbitMqCredentials credentials = null,
			FrontExchangeOptions exchangeOptions = FrontExchangeOptions.None,
			string transportServerUri = null,
			IDictionary<string, int[]> allowedRequestModules = null,
			FrontUpdateParams updateParams = null,
			string wsUrl = null,
			TimeSpan? wsKeepAlive = null,
			HandshakeResultSuccess success = HandshakeResultSuccess.Fail)
		{
			// Clamps the interval into the configured Min/Max range. For example, with bounds of
			// 30 s and 10 min, a requested 5 s becomes 30 s and 1 h becomes 10 min. The 10-second
			// Skip result is clamped here as well.
			HandshakeInterval = handshakeInterval < PluginContextEx.Config.MinHandshakeInterval ?
				PluginContextEx.Config.MinHandshakeInterval :
				handshakeInterval > PluginContextEx.Config.MaxHandshakeInterval ?
					PluginContextEx.Config.MaxHandshakeInterval :
					handshakeInterval;
			LogLevel = logLevel;
			EventSubscriptions = eventSubscriptions;
			OrganizationId = organizationId;
			Credentials = credentials;
			ExchangeOptions = exchangeOptions;
			TransportServerUri = transportServerUri;

			// Copies the map into a new OrdinalIgnoreCase dictionary so module lookups ignore
			// case, and turns null into an empty map. ToDictionary throws if two source keys
			// differ only by case.
			AllowedRequestModules = allowedRequestModules != null
				? allowedRequestModules.ToDictionary(
					allowedModules => allowedModules.Key,
					allowedModules => allowedModules.Value,
					StringComparer.OrdinalIgnoreCase)
				: new Dictionary<string, int[]>();

			UpdateParams = updateParams;

			WsUrl = wsUrl;
			WsKeepAlive = wsKeepAlive;
			Success = success;
		}

		public TimeSpan HandshakeInterval { get; }

		public LogLevel LogLevel { get; }

		public EventSubscription<FrontSyncEntityType>[] EventSubscriptions { get; }

		public Guid? OrganizationId { get; }

		public RabbitMqCredentials Credentials { get; }

		public FrontExchangeOptions ExchangeOptions { get; }

		public string TransportServerUri { get; }

		public IDictionary<string, int[]> AllowedRequestModules { get; }

		public FrontUpdateParams UpdateParams { get; }

		public string WsUrl { get; }

		public TimeSpan? WsKeepAlive { get; }

		public HandshakeResultSuccess Success { get; }
	}
}

/*
 * Runs the periodic handshake loop with the transport service. It first resolves the service URI
 * from host settings or the cached config, then handshakes over HTTP or through the WebSocket
 * worker, and waits for the interval the result carries. Each result can switch the service client
 * URI, rebuild the cloud exchange when exchange options change, pass new credentials to the
 * exchange, and raise events and status updates. The fields cloudExchange, prevHandshakeResult and
 * currentTransportServerUri carry state between iterations. SetWebSocketWorker must be called
 * before Run, because Handshake reads webSocketWorker on every pass and CreateExchange hands it to
 * the WebSocket exchange.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.CloudApi.Client.Contracts;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure.BugReport;
using Brarovo.Front.Api.Transport.Infrastructure.Notifications;
using Brarovo.Front.Api.Transport.MessagesQueue;
using braratroTransport.Common.Contracts;
using braratroTransport.ServiceClient;
using braratroTransport.TransportService.Client;
using braratroTransport.TransportService.Contracts;
using braratroTransport.TransportService.Contracts.Exceptions;
using LogLevel = braratroTransport.TransportService.Contracts.LogLevel;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
	public class HandshakeWorker : IDisposable
	{
		/// <summary>
		/// Name under which the connection status string is sent through
		/// InvokeExternalNotification.
		/// </summary>
		private const string CloudApiConnectionStatusNotificationSubscriptionName = "CloudApiConnectionStatus";

		/// <summary>
		/// Raised every time a client is built for a URI, at startup and on each URI change, before
		/// currentTransportServerUri is updated.
		/// </summary>
		public event Action<string> TransportServerUriInitialized;
		/// <summary>
		/// Raised for every non-null, non-Skip result, after the exchange has been given the
		/// credentials.
		/// </summary>
		public event Action<HandshakeResult> HandshakeResultChanged;
		/// <summary>
		/// Raised on every non-Skip iteration, not only on change. It is true only for a Success
		/// result.
		/// </summary>
		public event Action<bool> HandshakeSuccessChanged;

		private readonly MessagesQueueManager messagesQueueManager;
		private readonly NotifiersService notifiersService;
		private readonly EntitiesToUpdate entitiesToUpdate;
		private readonly IMethodCallSettingsFactory methodCallSettingsFactory;
		private readonly IBugReportService bugReporter;
		private readonly WebSocketSensors sensors;
		private readonly IncomingMessageCounter incomingMessageCounter;

		/// <summary>
		/// Null until the first non-null result arrives. It is disposed and replaced whenever the
		/// effective exchange options differ.
		/// </summary>
		private ICloudExchange cloudExchange;
		/// <summary>
		/// The last applied non-null result. It is reset to null when the exchange is rebuilt, so
		/// the new exchange gets no previous credentials and the status message is chosen as on
		/// first start.
		/// </summary>
		private HandshakeResult prevHandshakeResult;
		private string currentTransportServerUri;
		private WebSocketWorker webSocketWorker;

		public HandshakeWorker(
			MessagesQueueManager messagesQueueManager,
			NotifiersService notifiersService,
			EntitiesToUpdate entitiesToUpdate,
			IMethodCallSettingsFactory methodCallSettingsFactory,
			IBugReportService bugReporter,
			WebSocketSensors sensors)
		{
			this.messagesQueueManager = messagesQueueManager ?? throw new ArgumentNullException(nameof(messagesQueueManager));
			this.notifiersService = notifiersService ?? throw new ArgumentNullException(nameof(notifiersService));
			this.entitiesToUpdate = entitiesToUpdate ?? throw new ArgumentNullException(nameof(entitiesToUpdate));
			this.methodCallSettingsFactory = methodCallSettingsFactory ?? throw new ArgumentNullException(nameof(methodCallSettingsFactory));
			this.bugReporter = bugReporter;
			this.sensors = sensors;
			// The same counter is fed each handshake response and is shared with every
			// TransportMessageProcessor that CreateExchange builds.
			incomingMessageCounter = new IncomingMessageCounter(methodCallSettingsFactory);
		}

		/// <summary>
		/// Loops until cancellation. Cancellation is checked only at the top of the loop. If
		/// cancellation happens during a Task.Delay, the delay throws, so Run can end with an
		/// exception instead of through the break.
		/// </summary>
		public async Task Run(CancellationToken cancellationToken)
		{
			SetStatus("Trying to get Cloud API uri.", LogLevel.All);
			// Blocks until a URI is found on the host or in the config cache, retrying once a
			// minute.
			var transportServiceClient = ApplyTransportServerUri(await GetTransportServerUri(cancellationToken));

			SetStatus("Trying to connect to Cloud API.", LogLevel.All);

			while (true)
			{
				if (cancellationToken.IsCancellationRequested)
					break;

				var handshakeResult = await Handshake(transportServiceClient);

				// Skip means the WebSocket worker had no response yet. The connection is reported
				// as Active, and the loop waits without raising events, changing status, or
				// touching prevHandshakeResult.
				if (handshakeResult?.Success == HandshakeResultSuccess.Skip)
				{
					// The returned task is not awaited. The notification runs in the background,
					// and its errors are logged inside the method.
					SendCloudApiAliveNotificationIfNeed(CloudApiConnectionStatus.Active);
					await Task.Delay(handshakeResult.HandshakeInterval, cancellationToken);
					continue;
				}

				HandshakeSuccessChanged?.Invoke(handshakeResult != null && handshakeResult.Success == HandshakeResultSuccess.Success);
				if (handshakeResult == null || handshakeResult.Success != HandshakeResultSuccess.Success)
					SendCloudApiAliveNotificationIfNeed(CloudApiConnectionStatus.Disconnected);

				// A null result comes from any failure other than ExchangeDisabledException. The
				// wait falls back to the last good interval or the configured default, and
				// prevHandshakeResult stays as it was, so the next success is compared with the
				// last good result.
				if (handshakeResult == null)
				{
					var handshakeInterval = prevHandshakeResult?.HandshakeInterval ??
						PluginContextEx.Config.DefaultHandshakeInterval;
					var logLevel = prevHandshakeResult?.LogLevel ??
						PluginContextEx.Log.LogLevel;

					SetStatus($"Handshake failed; {cloudExchange?.ConnectionStatus} " +
						$"[{nameof(HandshakeResult.HandshakeInterval)}: {handshakeInterval}, " +
						$"{nameof(HandshakeResult.LogLevel)}: {logLevel}].", LogLevel.Error);

					await Task.Delay(handshakeInterval, cancellationToken);
				}
				else
				{
					// Only an exchange-disabled result has null Credentials, so in that case the
					// current log level is kept.
					if (handshakeResult.Credentials != null)
						PluginContextEx.Log.LogLevel = handshakeResult.LogLevel;

					var newTransportServerUri = handshakeResult.TransportServerUri;
					// The URI is switched only when it is non-blank and differs ignoring case. The
					// new client serves later handshakes. An existing exchange keeps the URI it
					// was built with unless the options change too.
					if (!string.IsNullOrWhiteSpace(newTransportServerUri)
						&& !string.Equals(currentTransportServerUri, newTransportServerUri, StringComparison.InvariantCultureIgnoreCase))
					{
						PluginContextEx.Log.Info($"Got new CloudAPI uri: {newTransportServerUri}");
						transportServiceClient = ApplyTransportServerUri(newTransportServerUri);

						PluginContextEx.Config.SetTransportServiceUri(newTransportServerUri);
					}

					// FallBackToWebSocket is removed before comparing and choosing the
					// implementation, so only the remaining flags decide which exchange is built.
					var exchangeOptions = handshakeResult.ExchangeOptions & ~FrontExchangeOptions.FallBackToWebSocket;

					// The exchange is built on the first result and rebuilt whenever the filtered
					// options differ from those of the current exchange.
					if (cloudExchange == null || cloudExchange.ExchangeOptions != exchangeOptions)
					{
						var oldOptionsStr = cloudExchange?.ExchangeOptions.ToString() ?? "none";
						PluginContextEx.Log.Info($"Switch exchange strategy: {oldOptionsStr} -> {exchangeOptions}");

						cloudExchange?.Dispose(true);
						cloudExchange = CreateExchange(
							exchangeOptions,
							currentTransportServerUri);
						PluginContextEx.Log.Info($"CloudExchange created: {cloudExchange.GetType().Name}");
						prevHandshakeResult = null;
					}

					// Passes both the new and the previous credentials. After a rebuild, the
					// previous credentials are null.
					cloudExchange.ReconnectIfNeed(handshakeResult.Credentials, prevHandshakeResult?.Credentials);
					HandshakeResultChanged?.Invoke(handshakeResult);

					if (handshakeResult.Success == HandshakeResultSuccess.Success)
						SendCloudApiAliveNotificationIfNeed(CloudApiConnectionStatus.Active);

					// Credentials appearing where there were none (or no previous result) reports
					// "enabled". Credentials missing where they were present (or no previous
					// result) reports "disabled". Otherwise the success status is logged at Info
					// if the exchange is open and at Error if it is not.
					if ((prevHandshakeResult == null || prevHandshakeResult.Credentials == null) && handshakeResult.Credentials != null)
						SetStatus($"Exchange with Cloud API is enabled [{nameof(HandshakeResult.HandshakeInterval)}: {handshakeResult.HandshakeInterval}, " +
							$"{nameof(HandshakeResult.LogLevel)}: {handshakeResult.LogLevel}].", LogLevel.Info);
					else if((prevHandshakeResult == null || prevHandshakeResult.Credentials != null) && handshakeResult.Credentials == null)
						SetStatus($"Exchange with Cloud API is disabled [{nameof(HandshakeResult.HandshakeInterval)}: {handshakeResult.HandshakeInterval}, " +
							$"{nameof(HandshakeResult.LogLevel)}: {handshakeResult.LogLevel}].", LogLevel.Error);
					else
						SetStatus($"Handshake was successful; {cloudExchange?.ConnectionStatus} " +
							$"[{nameof(HandshakeResult.HandshakeInterval)}: {handshakeResult.HandshakeInterval}, " +
							$"{nameof(HandshakeResult.LogLevel)}: {handshakeResult.LogLevel}].",
							cloudExchange?.IsOpen == true ? LogLevel.Info : LogLevel.Error);

					// Stored only after the status is chosen, so the comparisons above always see
					// the previous iteration.
					prevHandshakeResult = handshakeResult;
					await Task.Delay(handshakeResult.HandshakeInterval, cancellationToken);
				}
			}
		}

		/// <summary>
		/// Affects later handshakes and exchanges created afterwards. An existing WebsocketExchange
		/// keeps the worker it was given.
		/// </summary>
		public void SetWebSocketWorker(WebSocketWorker newWebSocketWorker)
		{
			webSocketWorker = newWebSocketWorker;
		}

		/// <summary>
		/// Sets the host status at the given level, but always writes the log entry at Info.
		/// </summary>
		private void SetStatus(string status, LogLevel logLevel)
		{
			if (status == null) throw new ArgumentNullException(nameof(status));

			PluginContextEx.Status.Set(status, logLevel);
			PluginContextEx.Log.Info(status);
		}

		/// <summary>
		/// Returns one of four things: a Success result with credentials, a Skip result, a Fail
		/// result carrying only the interval (exchange disabled), or null for any other exception.
		/// On success, it first applies side effects from the response: HTTP send mode, bug-report
		/// parameters, order flags, notification subscriptions and the message counter.
		/// </summary>
		private async Task<HandshakeResult> Handshake(ITransportServiceClient transportServiceClient)
		{
			if (transportServiceClient == null)
				throw new ArgumentNullException(nameof(transportServiceClient));

			try
			{
				FrontHandshakeResponse handshakeResponse;

				// In WebSocket mode no HTTP call is made. A null response yields a Skip result
				// with a 10-second interval, which is then clamped by HandshakeResult.
				if (webSocketWorker.SkipHttpHandshakes)
				{
					handshakeResponse = webSocketWorker.Handshake(out var handshakeCorrelationId);
					if (handshakeResponse == null)
						return new HandshakeResult(TimeSpan.FromSeconds(10), LogLevel.All, success: HandshakeResultSuccess.Skip);
					PluginContextEx.Log.Info($"### Got handshake response from websocket: CorrelationId = {handshakeCorrelationId}");
				}
				else
				{
					PluginContextEx.Log.Info("### Handshake over http");
					// Each HTTP handshake uses a fresh correlation Guid. BuildHandshakeRequest can
					// return null when no fingerprint exists, and that null is passed to
					// HandshakeFront as is.
					var methodCallSettings = methodCallSettingsFactory.CreateDefault(Guid.NewGuid());
					handshakeResponse = await transportServiceClient.HandshakeFront(BuildHandshakeRequest(), methodCallSettings);
					PluginContextEx.Log.Debug("Handshake finished successfully.");
				}

				// These flags are read from the raw options, including flags that CreateExchange
				// ignores.
				entitiesToUpdate.SendOverHttp = handshakeResponse.ExchangeOptions.HasFlag(FrontExchangeOptions.SendDataOverHttp);
				bugReporter.UpdateParams(handshakeResponse.BugReportParams, handshakeResponse.OrganizationId);

				if (DeliveryOrdersUpdateInfo.FixFrontExchange != handshakeResponse.FixFrontExchange)
				{
					DeliveryOrdersUpdateInfo.FixFrontExchange = handshakeResponse.FixFrontExchange;
					PluginContextEx.Log.Info("FixFrontExchange has changed to " + handshakeResponse.FixFrontExchange);
				}

				DeliveryOrdersUpdateInfo.SkipExternalOrders = handshakeResponse.ExchangeOptions.HasFlag(FrontExchangeOptions.SkipExternalOrders);
				if (DeliveryOrdersUpdateInfo.SkipExternalOrders)
				{
					PluginContextEx.Log.Info("External orders are not sending to Cloud Api because SkipExternalOrders enabled.");
				}

				notifiersService.SubscribeOnNotifications(handshakeResponse.EventSubscriptions, handshakeResponse.ReportAliveInterval);
				incomingMessageCounter.HandleHandshake(transportServiceClient, handshakeResponse);

				return new HandshakeResult(
					handshakeInterval: handshakeResponse.HandshakeInterval,
					logLevel: handshakeResponse.LogLevel,
					eventSubscriptions: handshakeResponse.EventSubscriptions,
					organizationId: handshakeResponse.OrganizationId,
					credentials: new RabbitMqCredentials(
						handshakeResponse.AppId,
						handshakeResponse.Password,
						handshakeResponse.RmqNodes,
						handshakeResponse.QueueIn,
						handshakeResponse.QueueOut,
						handshakeResponse.QueueReplyPrefix),
					transportServerUri: handshakeResponse.TransportServerUri,
					exchangeOptions: handshakeResponse.ExchangeOptions,
					allowedRequestModules: handshakeResponse.AllowedRequestModules,
					updateParams: handshakeResponse.UpdateParams,
					wsUrl: handshakeResponse.WsUrl,
					wsKeepAlive: handshakeResponse.WsKeepAlive,
					success: HandshakeResultSuccess.Success);
			}
			catch (ExchangeDisabledException e)
			{
				// Drops the notification subscriptions and returns a credential-less result
				// carrying the server's interval, which Run reports as "exchange disabled".
				PluginContextEx.Log.Warn(e.Message ?? "ExchangeDisabledException");
				notifiersService.UnsubscribeFromNotifications();
				bugReporter.SendError(ReportErrorCode.HandshakeExchangeDisabled);
				return new HandshakeResult(e.HandshakeInterval, LogLevel.All);
			}
			catch (InvalidFingerPrintsException e)
			{
				PluginContextEx.Log.Error(e.Message ?? "InvalidFingerPrintsException");
				bugReporter.SendError(ReportErrorCode.HandshakeInvalidFingerPrints);
			}
			catch (ExternalSystemNotFoundException e)
			{
				PluginContextEx.Log.Error(e.Message ?? "ExternalSystemNotFoundException");
				bugReporter.SendError(ReportErrorCode.HandshakeExternalSystemNotFound);
			}
			catch (Exception e)
			{
				PluginContextEx.Log.Error($"Handshake exception: {e.GetType()}, {e.Message}");
				bugReporter.SendError(ReportErrorCode.HandshakeErrorUnknown, e.GetType());
			}

			// Reached only from the three logging handlers above. Run then waits using the
			// previous or default interval.
			return null;
		}

		/// <summary>
		/// Returns null when no fingerprint is available from the host or the cache.
		/// </summary>
		public HandshakeRequest BuildHandshakeRequest()
		{
			var fingerprints = GetFingerprints();
			if (string.IsNullOrWhiteSpace(fingerprints)) return null;
			return new HandshakeRequest(
				ExternalSystemType.BraratroFront,
				fingerprints,
				"passFront",
				PluginContextEx.PluginVersion,
				PluginContextEx.TimezoneInMinutes,
				PluginContextEx.PosVersion,
				sensorsState: sensors.GetState(),
				windowsVersion: PluginContextEx.WindowsVersion);
		}

		/// <summary>
		/// Fetches the fingerprint bytes from the host, writes each byte as two lowercase hex
		/// digits, and caches the result. If that fails, it falls back to the cached value. The
		/// terminal group id is appended after a semicolon; for example, bytes {0x0A, 0xFF} give
		/// "0aff;&lt;id&gt;".
		/// </summary>
		private string GetFingerprints()
		{
			byte[] fingerprints = null;
			string result;

			try
			{
				fingerprints = PluginContext.Operations.GetOrganizationFingerprint();
				// An empty array is only logged here, and the check below then treats it like a
				// failure and uses the cache.
				if (fingerprints.Length == 0) PluginContextEx.Log.Warn("Got empty organization fingerprints");
			}
			catch (Exception e)
			{
				PluginContext.Log.Error($"Unable to get fingerprints from RMS: {e.Message}");
			}

			if (fingerprints != null && fingerprints.Length > 0)
			{
				var sb = new StringBuilder();
				for (int i = 0; i < fingerprints.Length; i++)
				{
					sb.Append(fingerprints[i].ToString("x2"));
				}

				result = sb.ToString();

				PluginContextEx.Config.SetFingerprints(result);
			}
			else
			{
				var fingerprintsCache = PluginContextEx.Config.Fingerprints;
				if (!string.IsNullOrEmpty(fingerprintsCache))
				{
					PluginContextEx.Log.Warn($"No access to server instance. Using fingerprints from cache: {fingerprintsCache}");
					result = fingerprintsCache;
				}
				else
				{
					PluginContextEx.Log.Error("Fingerprints are undefined. Turn on the server instance if it is off.");
					result = null;
				}
			}

			return !string.IsNullOrWhiteSpace(result) ? $"{result};{PluginContextEx.Config.TerminalGroup.Id}" : null;
		}

		/// <summary>
		/// Prefers the host's URI and writes it into the config. Otherwise it uses a previously
		/// cached URI, and if neither exists it retries every minute. The return value is always
		/// read from the config.
		/// </summary>
		private async Task<string> GetTransportServerUri(CancellationToken cancellationToken)
		{
			while (true)
			{
				if (cancellationToken.IsCancellationRequested)
					break;

				var uri = PluginContext.Operations.GetTransportSettings().ServerUri;
				if (!string.IsNullOrEmpty(uri))
				{
					PluginContextEx.Config.SetTransportServiceUri(uri);
					PluginContextEx.Log.Info($"TransportServiceUri: {uri}");
					break;
				}

				if (!string.IsNullOrEmpty(PluginContextEx.Config.TransportServiceUri))
				{
					PluginContextEx.Log.Warn($"No access to server instance. Cloud API uri using from cache: " +
						$"{PluginContextEx.Config.TransportServiceUri}");
					break;
				}

				PluginContextEx.Log.Error("Cloud API uri is undefined. " +
					"Turn on the server instance if it is off or set brarovo.proterties setting.");

				await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);
			}

			return PluginContextEx.Config.TransportServiceUri;
		}

		/// <summary>
		/// Builds a new HttpClient and client for each URI, and raises the event before
		/// currentTransportServerUri changes.
		/// </summary>
		private ITransportServiceClient ApplyTransportServerUri(string newUri)
		{
			var options = new TransportServiceClientOptions(newUri);
			TransportServerUriInitialized?.Invoke(newUri);
			currentTransportServerUri = newUri;
			return new TransportServiceClient(
				new HttpClient(),
				options,
				methodCallSettingsFactory,
				HandshakeTransportLogger.Instance);
		}

		public void Dispose()
		{
			cloudExchange?.Dispose(false);
		}

		/// <summary>
		/// WebSocketExchange takes priority over RmqInHttpOutExchange, and the default is
		/// RmqInRmqOutExchange. Only the two RMQ exchanges hook the queue manager's message sender,
		/// setting it when listening starts and clearing it to null when listening stops. The URI
		/// is used only by RmqInHttpOutExchange.
		/// </summary>
		private ICloudExchange CreateExchange(FrontExchangeOptions exchangeOptions, string transportServerUri)
		{
			if (exchangeOptions.HasFlag(FrontExchangeOptions.WebSocketExchange))
				return new WebsocketExchange(messagesQueueManager, webSocketWorker, exchangeOptions);

			RmqInRmqOutExchange exchange = exchangeOptions.HasFlag(FrontExchangeOptions.RmqInHttpOutExchange) ?
				new RmqInHttpOutExchange(new TransportMessageProcessor(messagesQueueManager, incomingMessageCounter), new EventLoggerFactory(PluginContextEx.Log), exchangeOptions, transportServerUri) :
				new RmqInRmqOutExchange(new TransportMessageProcessor(messagesQueueManager, incomingMessageCounter), new EventLoggerFactory(PluginContextEx.Log), exchangeOptions);
			exchange.OnStartListening += messagesQueueManager.SetMessageSender;
			exchange.OnStopListening += () => messagesQueueManager.SetMessageSender(null);

			return exchange;
		}

		/// <summary>
		/// Runs the host notification on a pool thread and waits up to 3 seconds. A timeout or any
		/// other exception is logged and not rethrown.
		/// </summary>
		private static async Task SendCloudApiAliveNotificationIfNeed(CloudApiConnectionStatus connectionStatus)
		{
			try
			{
				await Task.Run(() =>
				{
					var value = connectionStatus.ToString();
					PluginContext.Operations.InvokeExternalNotification(CloudApiConnectionStatusNotificationSubscriptionName, value);
					PluginContext.Log.Info($"CloudApiConnectionStatus notification invoked, connection status - {value}.");
				}).WithTimeout(TimeSpan.FromSeconds(3));
			}
			catch (TimeoutException)
			{
				PluginContextEx.Log.Error("Timeout on calling SendCloudApiAliveNotificationIfNeed function");
			}
			catch (Exception e)
			{
				PluginContextEx.Log.Error($"Error on SendCloudApiAliveNotificationIfNeed operation: {e}");
			}
		}
	}
}

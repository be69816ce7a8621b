/*
 * Keeps one WebSocket link to the server list from the latest handshake result and passes JSON
 * messages both ways over it. Handshake events build new params, and any change cancels
 * handshakeCts, which restarts the Run loop with those params. Each connection runs a receive
 * loop, a send loop, a process loop and a heartbeat tracker under a shared per-connection token,
 * so when one loop fails it cancels the rest and the socket reconnects. Outgoing messages go
 * through messagesToSend; incoming ones go to receivedMessages, except handshake responses, which
 * are held in a single slot that Handshake reads.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using braratroTransport.Common.Contracts;
using braratroTransport.Nats.Contracts;
using braratroTransport.TransportService.Contracts;
using braratroTransport.TransportService.Contracts.Exceptions;
using braratroTransport.Utils;
using Polly;
using Polly.Retry;
using Brarovo.Front.Api.Transport.MessagesQueue;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public class WebSocketWorker : IDisposable, ICloudMessageSender
    {
        private static readonly TimeSpan DefaultKeepAliveInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan TasksLogRate = TimeSpan.FromSeconds(40);
        private readonly HandshakeWorker handshakeWorker;
        private readonly IncomingMessageProcessor incomingMessageProcessor;
        /// <summary>
        /// Holds both Message objects and raw strings and is also handed to HeartbeatTracker.
        /// SendMessages sends only those two kinds and drops anything else it dequeues.
        /// </summary>
        private readonly LinkedQueue<object> messagesToSend = new LinkedQueue<object>();
        private readonly LinkedQueue<WebSocketMessageIn> receivedMessages = new LinkedQueue<WebSocketMessageIn>();
        private readonly WebSocketSensors sensors;
        /// <summary>
        /// Replaced on every Run iteration. ApplyNewParams cancels it to end the current connection
        /// or wait, so the loop picks up the new params.
        /// </summary>
        private CancellationTokenSource handshakeCts;

        private readonly TickWaiter sendMessagesWaiter = new TickWaiter("### SendMessages tick", TasksLogRate, 300);
        private readonly TickWaiter processReceivedMessagesWaiter = new TickWaiter("### ProcessReceivedMessages tick", TasksLogRate, 100);
        private readonly TickWaiter successHandshakeWaiter = new TickWaiter("### WaitForSuccessHandshake tick", TasksLogRate, 3000);
        private readonly TickWaiter handshakeLogger = new TickWaiter("### Handshake over ws", TasksLogRate, 0);

        private WebSocketWorkerParams currentParams;
        private DateTime? connectedAt = null;
        /// <summary>
        /// A single slot, not a queue: a newer handshake response overwrites one that Handshake has
        /// not read yet.
        /// </summary>
        private WebSocketMessageIn handshakeResponse;

        public WebSocketWorker(
            HandshakeWorker handshakeWorker,
            IMessagesQueueManager messagesQueueManager,
            WebSocketSensors sensors)
        {
            this.handshakeWorker = handshakeWorker;
            this.sensors = sensors;
            incomingMessageProcessor = new IncomingMessageProcessor(messagesQueueManager);
            // The handshake worker gets a reference back to this instance, and its two events feed
            // ApplyNewParams. Before either event fires, currentParams is null and Run only waits.
            handshakeWorker.SetWebSocketWorker(this);
            handshakeWorker.HandshakeSuccessChanged += HandshakeWorker_HandshakeSuccessChanged;
            handshakeWorker.HandshakeResultChanged += HandshakeWorker_HandshakeResultChanged;
        }

        private void HandshakeWorker_HandshakeResultChanged(HandshakeResult handshakeResult)
        {
            PluginContextEx.Log.Info("### HandshakeResultChanged event");

            // Keeps the current HandshakeSuccess and takes the rest from the result. A null
            // Credentials gives a null TgUocId, which keeps ExchangeAllowed false.
            var newParams = new WebSocketWorkerParams(
                currentParams?.HandshakeSuccess,
                handshakeResult.WsUrl,
                handshakeResult.Credentials?.AppId,
                handshakeResult.ExchangeOptions.HasFlag(FrontExchangeOptions.WebSocket),
                handshakeResult.WsKeepAlive);
            ApplyNewParams(newParams);
        }

        private void HandshakeWorker_HandshakeSuccessChanged(bool success)
        {
            PluginContextEx.Log.Info("### HandshakeSuccessChanged event");

            // Changes only the success flag and copies the other values from currentParams. These
            // are null when no result has arrived yet.
            var newParams = new WebSocketWorkerParams(
                success,
                currentParams?.Url,
                currentParams?.TgUocId,
                currentParams?.WsMode,
                currentParams?.KeepAlive);
            ApplyNewParams(newParams);
        }

        private void ApplyNewParams(WebSocketWorkerParams newParams)
        {
            // CompareTo returns null when no field differs, so a repeated event with the same
            // values neither saves config nor drops the connection.
            var paramsDiff = newParams.CompareTo(currentParams);
            if (string.IsNullOrWhiteSpace(paramsDiff))
            {
                return;
            }

            PluginContextEx.Log.Info($"### WebSocket params changed: {paramsDiff}");
            PluginContextEx.Config.SetWebSocketParams(newParams.ToJson());
            // Set before the cancel so that the restarted Run iteration reads the new values. Each
            // new params object also builds a fresh ServerSelector.
            currentParams = newParams;
            handshakeCts?.Cancel();
        }

        /// <summary>
        /// True only when exchange is allowed, none of the Receive, Send or Process sensors is set,
        /// and the link has been up longer than HeartbeatTracker.CheckInterval. A link connected
        /// just now, or one that is busy in a loop, still reports false.
        /// </summary>
        public bool SkipHttpHandshakes
        {
            get
            {
                if (currentParams?.ExchangeAllowed != true)
                {
                    return false;
                }

                if (sensors.HasAny(WebSocketSensor.Receive, WebSocketSensor.Send, WebSocketSensor.Process))
                {
                    return false;
                }

                if (connectedAt != null)
                {
                    var connectTime = DateTime.Now - connectedAt;
                    var max = HeartbeatTracker.CheckInterval;
                    // connectTime is a nullable TimeSpan, but connectedAt was checked just above,
                    // so the comparison works on a real value.
                    return connectTime > max;
                }

                return false;
            }
        }

        public async Task Run(CancellationToken appStopToken)
        {
            try
            {
                // Each pass lasts until the app stops or ApplyNewParams cancels handshakeCts. The
                // linked token covers both cases.
                while (!appStopToken.IsCancellationRequested)
                {
                    // The previous source is disposed here, so it is disposed only after its
                    // linked token has already been released by the using scope.
                    handshakeCts?.Dispose();
                    handshakeCts = new CancellationTokenSource();

                    using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(appStopToken, handshakeCts.Token);

                    if (currentParams?.ExchangeAllowed == true)
                    {
                        await ReadWriteWebSocketAndReconnectOnFail(linkedCts.Token);
                    }
                    else
                    {
                        await WaitForSuccessHandshake(linkedCts.Token);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContextEx.Log.Info("### WebSocketWorker exception: " + ex.GetType().Name);
            }
            finally
            {
                PluginContextEx.Log.Info("### WebSocketWorker done");
            }
        }

        private async Task ReadWriteWebSocketAndReconnectOnFail(CancellationToken cancellationToken)
        {
            try
            {
                // After the first connection the retry path first tries the same server again
                // before moving to the next one.
                var isReconnecting = false;

                while (!cancellationToken.IsCancellationRequested)
                {
                    PluginContextEx.Log.Info("### ReadWriteWebSocketAndReconnectOnFail tick");

                    var ws = await EnumServersAndOpenWebSocket(isReconnecting, cancellationToken);
                    isReconnecting = true;
                    // A null socket means the token was cancelled while looping over servers, so
                    // there is nothing left to retry.
                    if (ws == null)
                    {
                        break;
                    }
                    await ReadWriteWebSocket(ws, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                PluginContextEx.Log.Info("### ReadWriteWebSocketAndReconnectOnFail exception: " + ex.GetType().Name);
            }
            finally
            {
                PluginContextEx.Log.Info("### ReadWriteWebSocketAndReconnectOnFail done");
            }
        }

        private async Task<ClientWebSocket> EnumServersAndOpenWebSocket(bool isReconnecting, CancellationToken cancellationToken)
        {
            // Run calls this only when ExchangeAllowed is true, and ExchangeAllowed needs a
            // non-blank Url, which is what creates the selector.
            var serverSelector = currentParams?.ServerSelector;
            if (serverSelector == null)
            {
                throw new Exception("Server list is not intialized");
            }

            if (isReconnecting)
            {
                // The short pause keeps a dropped link from reconnecting in a tight loop.
                // Cancellation during the pause throws and ends the caller's reconnect loop.
                await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken);
                try
                {
                    return await OpenWebSocketAndAuth(serverSelector.Current, cancellationToken);
                }
                catch (Exception ex)
                {
                    // A failed quick reconnect to the current server falls through to moving on
                    // through the list.
                    PluginContextEx.Log.Info("### Reconnect attempt failed: " + ex.Message);
                }
            }

            // Moves to the next server and tries it with backoff, without stopping, until one
            // connects or the token is cancelled.
            while (!cancellationToken.IsCancellationRequested)
            {
                var nextServer = serverSelector.Next();
                var ws = await OpenWebSocketAndAuthWithRetries(nextServer, cancellationToken);
                if (ws != null)
                {
                    return ws;
                }
            }

            return null;
        }

        private async Task<ClientWebSocket> OpenWebSocketAndAuthWithRetries(string server, CancellationToken cancellationToken)
        {
            var initialDelay = TimeSpan.FromMilliseconds(200);
            var maxDelay = TimeSpan.FromSeconds(60);

            var pipeline = new ResiliencePipelineBuilder()
                .AddRetry(new RetryStrategyOptions
                {
                    MaxRetryAttempts = CalcRetryAttempts(initialDelay.TotalMilliseconds, maxDelay.TotalMilliseconds),
                    BackoffType = DelayBackoffType.Exponential,
                    UseJitter = true,
                    MaxDelay = maxDelay,
                    Delay = initialDelay,
                    OnRetry = args =>
                    {
                        PluginContextEx.Log.Info($"### Connect attempt {args.AttemptNumber} to {server} failed. " +
                                                 $"Next retry in {args.RetryDelay.TotalSeconds:F2}s. " +
                                                 $"{args.Outcome.Exception?.Message}. ");
                        return default;
                    }
                })
                .Build();

            try
            {
                // The per-attempt token that Polly supplies is ignored; each attempt uses the
                // caller's token.
                var ws = await pipeline.ExecuteAsync(async _ => await OpenWebSocketAndAuth(server, cancellationToken), cancellationToken);
                PluginContextEx.Log.Info("### Opened websocket on " + server);
                return ws;
            }
            catch (Exception)
            {
                // When every retry has failed, null tells the caller to move on to the next
                // server.
                return null;
            }
        }

        private async Task<ClientWebSocket> OpenWebSocketAndAuth(string server, CancellationToken cancellationToken)
        {
            // This sensor is set here and not reset in this method.
            sensors.Set(WebSocketSensor.ConnectingToWebSocket);
            PluginContextEx.Log.Info("### Connecting to websocket " + server);

            var ws = new ClientWebSocket();
            try
            {
                // The keep-alive sent by the handshake result wins. Without one, the 30 s default
                // applies.
                ws.Options.KeepAliveInterval = currentParams.KeepAlive ?? DefaultKeepAliveInterval;
                await WithSensor(WebSocketSensor.OpeningWebSocket, async () => await ws.ConnectAsync(new Uri(server), cancellationToken));
                PluginContextEx.Log.Info("### Connected to websocket");

                await SendAuthMessage(ws, cancellationToken);
                PluginContextEx.Log.Info("### Authorized");

                // Set only after the auth frame is sent. This starts the uptime that
                // SkipHttpHandshakes and IsReady check.
                connectedAt = DateTime.Now;

                return ws;
            }
            catch (Exception ex)
            {
                // Marks the platform as lacking WebSocket support, for whoever reads the sensors.
                if (ex is PlatformNotSupportedException)
                {
                    sensors.Set(WebSocketSensor.WsNotSupported);
                }
                try
                {
                    // Attempts a polite close only in states where a close frame can still be
                    // sent. Errors while closing are swallowed so that the original exception is
                    // rethrown.
                    if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                    {
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "shutdown", cancellationToken);
                    }
                }
                catch
                {
                }
                ws.Dispose();
                // The exception is rethrown so that the retry pipeline counts this attempt as
                // failed.
                throw;
            }
        }

        private async Task ReadWriteWebSocket(ClientWebSocket ws, CancellationToken cancellationToken)
        {
            try
            {
                // webSocketCts belongs to this one connection. Any loop cancels it to stop its
                // siblings, and this does not touch the outer token.
                using var webSocketCts = new CancellationTokenSource();
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, webSocketCts.Token);
                
                var heartbeatTracker = new HeartbeatTracker(messagesToSend, linkedCts.Token, webSocketCts, sensors);

                var tReceiveMessages = ReceiveMessages(ws, linkedCts.Token, webSocketCts, heartbeatTracker);
                var tSendMessages = SendMessages(ws, linkedCts.Token, webSocketCts);
                // Started without being awaited, so the WhenAll below waits only on receive, send
                // and heartbeat. This loop ends when the linked token is cancelled.
                ProcessReceivedMessages(linkedCts.Token, webSocketCts);
                var tHeartbeat = heartbeatTracker.Run();

                // Returns once all three have finished. This usually follows a cancel of
                // webSocketCts, which stops the rest.
                await Task.WhenAll(tReceiveMessages, tSendMessages, tHeartbeat);
            }
            catch (OperationCanceledException)
            {
                PluginContextEx.Log.Error("### WebSocket operation canceled (likely due to ping timeout or cancellation).");
            }
            catch (WebSocketException ex)
            {
                PluginContextEx.Log.Error("### WebSocket error: " + ex.Message);
            }
            catch (Exception ex)
            {
                PluginContextEx.Log.Info("### ReadWriteWebSocket exception: " + ex.GetType().Name);
            }
            finally
            {
                // Clearing this makes IsReady false and resets the uptime before a reconnect.
                connectedAt = null;
                PluginContextEx.Log.Info("### ReadWriteWebSocket done");
                try
                {
                    if (ws.State != WebSocketState.Closed)
                    {
                        // Abort tears the socket down without a close handshake. Any state other
                        // than Closed is aborted before Dispose.
                        ws.Abort();
                    }
                }
                catch (Exception)
                {
                    // Ignore
                }
                ws.Dispose();
            }
        }

        private async Task ReceiveMessages(ClientWebSocket ws, CancellationToken cancellationToken, CancellationTokenSource webSocketCts, HeartbeatTracker heartbeatTracker)
        {
            while (!cancellationToken.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                // ReadMessage returns null both for a close frame and for any receive error, so
                // either one ends this connection.
                var json = await WithSensor(WebSocketSensor.Receive, async () => await ReadMessage(ws, cancellationToken));
                if (json == null)
                {
                    webSocketCts.Cancel();
                    break;
                }

                // Heartbeat frames are used up by the tracker and never reach the message queues.
                if (heartbeatTracker.Heartbeat(json))
                {
                    continue;
                }

                ProcessMessage(json);
            }
        }

        private async Task SendMessages(ClientWebSocket ws, CancellationToken cancellationToken, CancellationTokenSource webSocketCts)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    await WithSensor(WebSocketSensor.Send, async () =>
                    {
                        // An empty queue waits on the tick waiter instead of spinning, so a new
                        // message may wait up to one tick before it is sent.
                        if (messagesToSend.TryDequeue(out var obj))
                        {
                            if (obj is Message message)
                            {
                                await SendMessage(message, ws, cancellationToken);
                            }
                            else if (obj is string str)
                            {
                                await SendString(str, ws, cancellationToken);
                            }
                        }
                        else
                        {
                            await sendMessagesWaiter.LogAndWait(cancellationToken);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                PluginContextEx.Log.Info($"### SendMessages exception: {ex}");
                // A failed send cancels the shared token, which also stops the receive and process
                // loops and the heartbeat.
                webSocketCts.Cancel();
            }
        }

        private async Task ProcessReceivedMessages(CancellationToken cancellationToken, CancellationTokenSource webSocketCts)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    await WithSensor(WebSocketSensor.Process, async () =>
                    {
                        if (receivedMessages.TryDequeue(out var msg))
                        {
                            // Messages are handled one at a time in arrival order. The next one is
                            // dequeued only after this one finishes or times out.
                            await ProcessReceivedMessage(msg, cancellationToken);
                        }
                        else
                        {
                            await processReceivedMessagesWaiter.LogAndWait(cancellationToken);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                PluginContextEx.Log.Info($"### ProcessReceivedMessages exception: {ex}");
                webSocketCts.Cancel();
            }
        }

        private async Task ProcessReceivedMessage(WebSocketMessageIn msg, CancellationToken cancellationToken)
        {
            try
            {
                // The process task starts before the race with the timeout. When the 40 s timeout
                // wins, the processing task is not cancelled and keeps running while the loop
                // moves on.
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(40), cancellationToken);
                var processTask = incomingMessageProcessor.ProcessAsync(msg.Json, msg.Header.Route, null, msg.Header.CorrelationId, msg.Header.Headers);
                if (await Task.WhenAny(processTask, timeoutTask) == timeoutTask)
                {
                    PluginContextEx.Log.Error($"### [{msg.Header.Route}, {msg.Header.CorrelationId}] " +
                                              "Queued incoming message processing timeout.");
                    return;
                }

                // Awaiting the finished task brings out any exception it raised, which the catch
                // below logs.
                await processTask;
                PluginContextEx.Log.Info($"### [{msg.Header.Route}, {msg.Header.CorrelationId}] " +
                                         "Queued incoming message processed.");
            }
            catch (Exception ex)
            {
                PluginContextEx.Log.Error($"### [{msg.Header.Route}, {msg.Header.CorrelationId}] " +  
                                          $"Failed to process queued incoming message: {ex}");
            }
        }

        private async Task<string> ReadMessage(ClientWebSocket ws, CancellationToken cancellationToken)
        {
            try
            {
                // A message bigger than 1 KB comes in several frames. Each frame is appended until
                // EndOfMessage, so a 2500-byte message takes three reads: 1024, 1024 and 452
                // bytes.
                var buffer = new byte[1024];
                var messageBytes = new List<byte>();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                    messageBytes.AddRange(buffer.AsSpan(0, result.Count).ToArray());
                } while (!cancellationToken.IsCancellationRequested && !result.EndOfMessage);

                // On a close frame the close handshake is completed from this side and null is
                // returned, which tells the caller to stop.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", cancellationToken);
                    return null;
                }

                return Encoding.UTF8.GetString(messageBytes.ToArray());
            }
            catch (Exception ex)
            {
                PluginContextEx.Log.Info($"### ReadMessage exception: {ex}");
                return null;
            }
        }

        private void ProcessMessage(string json)
        {
            try
            {
                var packed = JObject.Parse(json);
                // The header fields are read from the top level of the envelope, and the payload
                // is taken from its "data" property as a JSON string. This is null when the
                // property is missing.
                var header = packed.ToObject<NatsMessageInHeader>();
                PluginContextEx.Log.Info($"### [{header.Route}, {header.CorrelationId}] " +
                                         $"Got message from websocket: {json.Length} bytes");

                var data = packed.GetValue("data")?.ToString();

                var msg = new WebSocketMessageIn(header, data);

                if (header.Route == "Transport/HandshakeResponse")
                {
                    // Handshake responses skip the processing queue so that Handshake can return
                    // them directly.
                    handshakeResponse = msg;
                }
                else
                {
                    receivedMessages.AddLast(msg);
                }
            }
            catch (Exception ex)
            {
                // A frame that cannot be parsed is logged and dropped, and the connection stays
                // up.
                PluginContextEx.Log.Error($"### Failed to process websocket message: {ex}");
            }
        }

        private async Task SendMessage(Message message, ClientWebSocket ws, CancellationToken cancellationToken)
        {
            // An already expired message is dropped without sending. Otherwise a relative lifetime
            // in milliseconds is turned into an absolute Unix time. For example, 5000 ms becomes
            // UtcNow plus 5 s.
            var (expired, expiresInMs) = MessageHelper.GetExpiration(message);
            if (expired)
            {
                return;
            }

            var expireAt = expiresInMs == null ? (long?)null : DateTime.UtcNow.AddMilliseconds(expiresInMs.Value).ToUnixTime();

            // The outgoing envelope carries the front id from the current params, and Data is
            // parsed back from JSON so that it is embedded as an object.
            var payload = new NatsMessageOut(
                    message.CorrelationId,
                    message.Route,
                    currentParams.TgUocId,
                    expireAt,
                    message.Data.FromJson())
                .ToJson();

            PluginContextEx.Log.Info($"### [{message.Route}, {message.CorrelationId}] Sending message to websocket");

            await SendString(payload, ws, cancellationToken);
        }

        private async Task SendString(string str, ClientWebSocket ws, CancellationToken cancellationToken)
        {
            var bytes = Encoding.UTF8.GetBytes(str);
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken);
        }

        private async Task WaitForSuccessHandshake(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Nothing to do until the params change. The loop only ticks until
                    // ApplyNewParams or app stop cancels the token.
                    await successHandshakeWaiter.LogAndWait(cancellationToken);
                }
            }
            catch (Exception ex)
            {
                PluginContextEx.Log.Info("### WaitForSuccessHandshake exception: " + ex.GetType().Name);
            }
            finally
            {
                PluginContextEx.Log.Info("### WaitForSuccessHandshake done");
            }
        }

        private async Task SendAuthMessage(ClientWebSocket ws, CancellationToken cancellationToken)
        {
            // The auth frame carries only the front id and is sent straight on the socket, ahead
            // of anything in messagesToSend.
            var json = new AuthRequest(currentParams.TgUocId).ToJson();
            var bytes = Encoding.UTF8.GetBytes(json);
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken);
            PluginContextEx.Log.Info("### Front Id = " + currentParams.TgUocId + " is authorizing");
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Returns the response to an earlier request, or null when none has arrived or it has
        /// expired. correlationId stays default in both null cases.
        /// </summary>
        public FrontHandshakeResponse Handshake(out Guid correlationId)
        {
            handshakeLogger.Log();
            // Each call asks for the next response; the one read below answers the previous request.
            EnqueueHandshakeRequest();

            correlationId = default;
            if (handshakeResponse == null)
            {
                return null;
            }

            // The slot is cleared once read, so each stored response is returned at most once.
            var result = handshakeResponse;
            handshakeResponse = null;

            if (result.Expired)
            {
                return null;
            }
            correlationId = result.Header.CorrelationId;
            ThrowHandshakeExceptionIfNeed(result);
            return result.Json.FromJson<FrontHandshakeResponse>();
        }

        private static void ThrowHandshakeExceptionIfNeed(WebSocketMessageIn result)
        {
            var exceptionType = "";
            // With no Headers, or no TrnExceptionType entry, the response counts as a success and
            // nothing is thrown.
            if (result.Header.Headers?.TryGetValue("TrnExceptionType", out exceptionType) != true)
            {
                return;
            }

            switch (exceptionType)
            {
                case nameof(ExchangeDisabledException):
                    throw result.Json.FromJson<ExchangeDisabledException>();
                case nameof(InvalidFingerPrintsException):
                    throw result.Json.FromJson<InvalidFingerPrintsException>();
                case nameof(ExternalSystemNotFoundException):
                    throw result.Json.FromJson<ExternalSystemNotFoundException>();
                // Any exception type name that is not listed is rebuilt as a plain
                // TransportException from the same JSON.
                default:
                    throw result.Json.FromJson<TransportException>();
            }
        }

        private void EnqueueHandshakeRequest()
        {
            // Each request gets a fresh correlation id. PublishMessage puts it at the front of the
            // send queue.
            var request = handshakeWorker.BuildHandshakeRequest();
            var correlationId = Guid.NewGuid();
            PublishMessage(new Message(request.ToJson(), "Transport/Handshake", correlationId, null, ""));
        }

        /// <summary>
        /// Counts how many doublings from initialDelay it takes to go past maxDelay. For 200 and
        /// 60000: 400, 800, … 51200, 102400, which gives 9.
        /// </summary>
        private static int CalcRetryAttempts(double initialDelay, double maxDelay)
        {
            var delay = initialDelay;
            var attempts = 0;
            do
            {
                delay *= 2;
                attempts++;
            } while (delay <= maxDelay);
            return attempts;
        }

        /// <summary>
        /// The sensor marks work in progress for SkipHttpHandshakes. Reset runs only when func
        /// finishes without throwing.
        /// </summary>
        private async Task WithSensor(WebSocketSensor sensor, Func<Task> func)
        {
            sensors.Set(sensor);
            await func();
            sensors.Reset(sensor);
        }

        private async Task<T> WithSensor<T>(WebSocketSensor sensor, Func<Task<T>> func)
        {
            sensors.Set(sensor);
            var result = await func();
            sensors.Reset(sensor);
            return result;
        }

        /// <summary>
        /// True from a successful auth until that connection's read/write session ends.
        /// </summary>
        public bool IsReady => connectedAt != null;

        public void PublishMessage(Message message)
        {
            // Messages on this route are dropped and never sent over the WebSocket.
            if (message.Route == "Dictionaries/ReportTerminalGroupAlive")
            {
                return;
            }

            PluginContextEx.Log.Info($"### [{message.Route}, {message.CorrelationId}] Enqueue websocket message");

            if (message.Route == "Transport/Handshake")
            {
                // Handshake requests jump the queue so they go out before any backlog.
                messagesToSend.AddFirst(message);
                return;
            }

            messagesToSend.AddLast(message);
        }

        private class WebSocketMessageIn
        {
            public WebSocketMessageIn(NatsMessageInHeader header, string json)
            {
                Header = header;
                Json = json;
            }

            public NatsMessageInHeader Header { get; }
            public string Json { get; }
            /// <summary>
            /// A zero ExpiresAt means the message has no expiry, so it never counts as expired.
            /// </summary>
            public bool Expired => Header.ExpiresAt != 0 && Header.ExpiresAt <= DateTime.UtcNow.ToUnixTime();
        }

        /// <summary>
        /// Serialized to JSON and sent as the first frame on each new connection.
        /// </summary>
        [DataContract]
        private class AuthRequest
        {
            public AuthRequest(string uocId)
            {
                UocId = uocId;
            }

            [DataMember(IsRequired = true)]
            public string UocId { get; }
        }
    }
}

// Stand-in for the cloud transport server the plugin talks to. It answers the handshake over HTTP
// (refusing one without fingerprints) and over the web socket, carries commands to the plugin (web
// socket, or RabbitMQ through the real broker), takes the plugin's outgoing messages (web socket, RabbitMQ queues, HTTP intake, error
// reports) and lists them. Options come from the command line:
//   --urls http://127.0.0.1:5080  --mode ws|rmq|rmq-http  --disabled true  --handshake-interval 30
//   --report-alive 60  --subscriptions DeliveryOrder,TableOrder,Client  --log-level Info  --fall-back-to-web-socket true
//   --rmq-node 127.0.0.1:5672  --app-id guest  --password guest  --queue-in front.in  --queue-out front.out
// POST /send?route=R (body: the command's JSON) pushes a command; GET /received lists what came back.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var config = app.Configuration;
string Option(string name, string fallback) => config[name] ?? fallback;

var mode = Option("mode", "ws");
var disabled = bool.Parse(Option("disabled", "false"));
var appId = Option("app-id", "guest");
var password = Option("password", "guest");
var queueIn = Option("queue-in", "front.in");
var queueOut = Option("queue-out", "front.out");
const string replyQueue = "cloud.reply";
var rmqNode = Option("rmq-node", "127.0.0.1:5672");
var received = new ConcurrentQueue<JsonObject>();
WebSocket plugin = null;
var sendLock = new SemaphoreSlim(1);
IChannel rmq = null;

void Record(string route, string correlationId, string data, string via) =>
    received.Enqueue(new JsonObject { ["route"] = route, ["correlationId"] = correlationId, ["data"] = data, ["via"] = via, ["at"] = DateTime.UtcNow });

object HandshakeResponse(HttpRequest request)
{
    var baseUri = $"{request.Scheme}://{request.Host}";
    return new
    {
        HandshakeInterval = TimeSpan.FromSeconds(double.Parse(Option("handshake-interval", "30"))),
        LogLevel = Option("log-level", "Info"),
        ExchangeOptions = (mode == "ws" ? 3 : mode == "rmq-http" ? 4 : 0) | (bool.Parse(Option("fall-back-to-web-socket", "false")) ? 32 : 0),
        OrganizationId = Guid.Empty,
        BugReportParams = new { Enabled = true },
        EventSubscriptions = Option("subscriptions", "DeliveryOrder,TableOrder,Client").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => new { EntityType = s }),
        ReportAliveInterval = TimeSpan.FromSeconds(double.Parse(Option("report-alive", "60"))),
        AppId = appId,
        Password = password,
        RmqNodes = new[] { rmqNode },
        QueueIn = queueIn,
        QueueOut = queueOut,
        QueueReplyPrefix = "reply.",
        TransportServerUri = baseUri,
        WsUrl = baseUri.Replace("http", "ws") + "/ws",
        WsKeepAlive = TimeSpan.FromSeconds(30)
    };
}

object DisabledError() => new { Message = "Exchange is disabled for this terminal group.", HandshakeInterval = TimeSpan.FromSeconds(double.Parse(Option("handshake-interval", "30"))) };

async Task SendToPlugin(object message)
{
    var socket = plugin ?? throw new InvalidOperationException("No plugin is connected.");
    await sendLock.WaitAsync();
    try
    {
        var text = message as string ?? JsonSerializer.Serialize(message);
        await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
    }
    finally
    {
        sendLock.Release();
    }
}

long ExpiresAt() => DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeMilliseconds();

if (mode != "ws")
{
    var endpoint = AmqpTcpEndpoint.Parse(rmqNode);
    var connection = await new ConnectionFactory { HostName = endpoint.HostName, Port = endpoint.Port, UserName = appId, Password = password }.CreateConnectionAsync();
    rmq = await connection.CreateChannelAsync();
    foreach (var queue in new[] { queueIn, queueOut, replyQueue })
        await rmq.QueueDeclareAsync(queue, false, false, false);
    foreach (var queue in new[] { queueOut, replyQueue })
    {
        var consumer = new AsyncEventingBasicConsumer(rmq);
        consumer.ReceivedAsync += (_, e) =>
        {
            Record(e.BasicProperties.Type, e.BasicProperties.CorrelationId, Encoding.UTF8.GetString(e.Body.ToArray()), "rmq:" + e.RoutingKey);
            return Task.CompletedTask;
        };
        await rmq.BasicConsumeAsync(queue, true, consumer);
    }
}

app.UseWebSockets();

app.MapPost("/api/front/handshake", async (HttpContext context) =>
{
    var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
    Record("Transport/Handshake", context.Request.Headers["TrnCorrelationId"], body, "http");
    // Without fingerprints the server cannot tell the terminal's organization.
    if (string.IsNullOrWhiteSpace((string)JsonNode.Parse(body)?["Fingerprints"]))
    {
        context.Response.Headers["TrnExceptionType"] = "InvalidFingerPrintsException";
        return Results.Json(new { Message = "Fingerprints are missing: the organization is unknown." }, statusCode: 403);
    }
    if (!disabled)
        return Results.Json(HandshakeResponse(context.Request));
    context.Response.Headers["TrnExceptionType"] = "ExchangeDisabledException";
    return Results.Json(DisabledError(), statusCode: 403);
});

app.MapPost("/api/front/incoming-count", async (HttpContext context) =>
    Record("Transport/IncomingCount", context.Request.Headers["TrnCorrelationId"], await new StreamReader(context.Request.Body).ReadToEndAsync(), "http"));

app.MapPost("/api/front/message", async (HttpContext context, string route) =>
{
    if (context.Request.Headers["TrnAppId"] != appId || context.Request.Headers["TrnPassword"] != password)
        return Results.Unauthorized();
    Record(route, context.Request.Headers["TrnCorrelationId"], await new StreamReader(context.Request.Body).ReadToEndAsync(), "http");
    return Results.Ok();
});

app.MapPost("/bugreport", async (HttpContext context) =>
    Record("BugReport", null, await new StreamReader(context.Request.Body).ReadToEndAsync(), "http"));

app.MapGet("/received", () => Results.Json(received.ToArray()));

app.MapPost("/send", async (HttpContext context, string route) =>
{
    var correlationId = Guid.NewGuid();
    var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
    if (mode == "ws")
    {
        await SendToPlugin(new { Route = route, CorrelationId = correlationId, ExpiresAt = ExpiresAt(), data = JsonNode.Parse(body) });
    }
    else
    {
        var properties = new BasicProperties { Type = route, CorrelationId = correlationId.ToString(), ReplyTo = replyQueue, Headers = new Dictionary<string, object> { ["TrnNeedCount"] = "1" } };
        await rmq.BasicPublishAsync(string.Empty, queueIn, false, properties, Encoding.UTF8.GetBytes(body));
    }
    return Results.Json(new { correlationId });
});

app.Map("/ws", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
        return Results.BadRequest();
    var socket = await context.WebSockets.AcceptWebSocketAsync();
    plugin = socket;
    var buffer = new byte[1 << 16];
    while (socket.State == WebSocketState.Open)
    {
        var text = new StringBuilder();
        WebSocketReceiveResult result;
        try
        {
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            } while (!result.EndOfMessage);
        }
        catch (WebSocketException)
        {
            break;
        }
        if (result.MessageType == WebSocketMessageType.Close)
        {
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            break;
        }
        var message = text.ToString();
        if (message.StartsWith("HB"))
        {
            await SendToPlugin("HB");
            continue;
        }
        var json = JsonNode.Parse(message).AsObject();
        var route = (string)json["Route"] ?? "Transport/Auth";
        var correlationId = (string)json["CorrelationId"];
        Record(route, correlationId, json["Data"]?.ToJsonString() ?? message, "ws");
        if (route == "Transport/Handshake")
        {
            await SendToPlugin(disabled
                ? new { Route = "Transport/HandshakeResponse", CorrelationId = correlationId, ExpiresAt = ExpiresAt(), Headers = new { TrnExceptionType = "ExchangeDisabledException" }, data = DisabledError() }
                : new { Route = "Transport/HandshakeResponse", CorrelationId = correlationId, ExpiresAt = ExpiresAt(), Headers = (object)null, data = HandshakeResponse(context.Request) });
        }
    }
    if (plugin == socket)
        plugin = null;
    return Results.Empty;
});

app.Run();

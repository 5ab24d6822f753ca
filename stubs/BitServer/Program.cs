// BitServer stand-in: the BeInTouch (BiT) API and ActionCable endpoint on https://127.0.0.1:443, answering from data.json and recording what it receives.
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
string Setting(string arg, string env, string fallback = null) => builder.Configuration[arg] ?? Environment.GetEnvironmentVariable(env) ?? fallback;
var certPath = Setting("cert", "BIT_CERT") ?? throw new ArgumentException("give the certificate: --cert PATH or BIT_CERT");
var keyPath = Setting("key", "BIT_KEY") ?? throw new ArgumentException("give the private key: --key PATH or BIT_KEY");
var dataPath = Setting("data", "BIT_DATA", Path.Combine(AppContext.BaseDirectory, "data.json"));
var data = JsonNode.Parse(File.ReadAllText(dataPath))!.AsObject();
var cert = X509Certificate2.CreateFromPemFile(certPath, keyPath);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, int.Parse(Setting("https-port", "BIT_HTTPS_PORT", "443")), o => o.UseHttps(cert));
    kestrel.Listen(IPAddress.Loopback, int.Parse(Setting("pos-port", "BIT_POS_PORT", "7001")));
});
var app = builder.Build();
app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });

var received = new JsonObject();
foreach (var kind in new[] { "connect", "disconnect", "order", "guest", "bonus_limit", "delete", "order_groups", "cable" }) received[kind] = new JsonArray();
var cables = new List<Cable>();
var options = new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

string TokenOf(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
}
bool Valid(string token) => Guid.TryParse(token, out var guid) && data["tokens"]!.AsArray().Any(t => Guid.TryParse((string)t, out var known) && known == guid);
void Record(string kind, string token, string id, JsonNode body, int status)
{
    lock (received) received[kind]!.AsArray().Add(new JsonObject { ["at"] = DateTime.Now.ToString("O"), ["token"] = token, ["id"] = id, ["status"] = status, ["body"] = body?.DeepClone() });
}
async Task<JsonNode> BodyOf(HttpRequest request)
{
    var text = await new StreamReader(request.Body).ReadToEndAsync();
    try { return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); } catch (JsonException) { return JsonValue.Create(text); }
}
IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(options), "application/json", Encoding.UTF8, status);
// AES-256-CBC, PKCS7; key and iv are the base64 halves of data.json's "key" ("key:iv"); the answer is base64.
string Encrypt(string text)
{
    var parts = ((string)data["key"]!).Split(':');
    using var aes = Aes.Create();
    aes.Key = Convert.FromBase64String(parts[0]);
    aes.IV = Convert.FromBase64String(parts[1]);
    var bytes = Encoding.UTF8.GetBytes(text);
    return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length));
}
JsonObject PosCredentials() => new() { ["login"] = data["pos"]!["login"]!.DeepClone(), ["password"] = data["pos"]!["password"]!.DeepClone() };

// One BiT route: checks the token, records the body, answers with what answer() makes of it.
void Route(string method, string pattern, string kind, Func<HttpContext, JsonNode, JsonNode> answer) =>
    app.MapMethods(pattern, new[] { method }, async (HttpContext context) =>
    {
        var token = TokenOf(context.Request);
        var body = await BodyOf(context.Request);
        var id = context.Request.RouteValues["id"]?.ToString() ?? (body as JsonObject)?["id"]?.ToString();
        if (!Valid(token))
        {
            Record(kind, token, id, body, 401);
            return Json(new JsonObject { ["is_success"] = false, ["error"] = "unknown token" }, 401);
        }
        JsonNode reply;
        lock (received) reply = answer(context, body);
        Record(kind, token, id, body, 200);
        return Json(reply);
    });

app.MapGet("/", () => Results.Text("BiT stand-in\n"));
Route("POST", "/api/v1/connect", "connect", (_, _) => new JsonObject
{
    ["is_success"] = true,
    ["restaurant_code"] = data["restaurant_code"]!.DeepClone(),
    ["join_us_url"] = data["join_us_url"]!.DeepClone(),
    ["key"] = data["key"]!.DeepClone(),
    ["pos_enabled"] = data["pos"]!["enabled"]!.DeepClone(),
    ["pos_address"] = data["pos"]!["address"]!.DeepClone(),
    ["pos_port"] = data["pos"]!["port"]!.DeepClone(),
    ["credentials_string"] = Encrypt(PosCredentials().ToJsonString()),
    ["credentials"] = PosCredentials(),
    ["wallet_id"] = data["wallet_id"]!.DeepClone(),
});
Route("POST", "/api/v1/disconnect", "disconnect", (_, _) => new JsonObject { ["is_success"] = true });
Route("POST", "/api/v1/orders", "order", (_, body) =>
{
    // Created for a new order id, Unchanged for a revision already received, else Updated.
    var id = (string)body?["id"];
    var revisions = received["order"]!.AsArray().Where(o => o!["status"]!.GetValue<int>() == 200 && (string)o["body"]?["id"] == id).Select(o => o!["body"]!["revision"]?.ToJsonString()).ToList();
    var code = id == null ? "Error" : revisions.Count == 0 ? "Created" : revisions.Contains(body["revision"]?.ToJsonString()) ? "Unchanged" : "Updated";
    return new JsonObject { ["status_code"] = code, ["order_id"] = id };
});
Route("POST", "/api/v1/orders/{id}/guest", "guest", (c, _) => new JsonObject { ["is_success"] = true, ["order_id"] = c.Request.RouteValues["id"]?.ToString() });
Route("POST", "/api/v1/orders/{id}/bonus_limit", "bonus_limit", (c, _) => new JsonObject { ["is_success"] = true, ["order_id"] = c.Request.RouteValues["id"]?.ToString() });
Route("DELETE", "/api/v1/orders/{id}", "delete", (c, _) => new JsonObject { ["is_success"] = true, ["order_id"] = c.Request.RouteValues["id"]?.ToString() });
Route("POST", "/api/v1/order_groups", "order_groups", (_, body) => new JsonObject { ["is_success"] = true, ["groups"] = body is JsonArray groups ? groups.Count : 0 });

// ActionCable (actioncable-v1-json): welcome, pings every 3 s, confirm_subscription, performs recorded under "cable".
app.Map("/cable", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    var protocol = context.WebSockets.WebSocketRequestedProtocols.Contains("actioncable-v1-json") ? "actioncable-v1-json" : null;
    var cable = new Cable(await context.WebSockets.AcceptWebSocketAsync(protocol), TokenOf(context.Request));
    if (!Valid(cable.Token))
    {
        await cable.Send(new JsonObject { ["type"] = "disconnect", ["reason"] = "unauthorized", ["reconnect"] = false });
        await cable.Socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "unauthorized", CancellationToken.None);
        return;
    }
    lock (cables) cables.Add(cable);
    using var stop = new CancellationTokenSource();
    try
    {
        await cable.Send(new JsonObject { ["type"] = "welcome" });
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested && cable.Socket.State == WebSocketState.Open)
            {
                await cable.Send(new JsonObject { ["type"] = "ping", ["message"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
                await Task.Delay(3000, stop.Token);
            }
        });
        while (await cable.Receive() is JsonObject command)
        {
            var identifier = (string)command["identifier"];
            // An unsubscribe command matches no case here, so its identifier stays on the cable
            // and keeps receiving pushes. An ActionCable server instead removes that subscription.
            switch ((string)command["command"])
            {
                case "subscribe":
                    lock (cable.Identifiers) if (!cable.Identifiers.Contains(identifier)) cable.Identifiers.Add(identifier);
                    await cable.Send(new JsonObject { ["identifier"] = identifier, ["type"] = "confirm_subscription" });
                    break;
                case "message":
                    JsonNode performed;
                    try { performed = JsonNode.Parse((string)command["data"] ?? "null"); } catch (JsonException) { performed = command["data"]?.DeepClone(); }
                    Record("cable", cable.Token, identifier, performed, 200);
                    break;
            }
        }
    }
    catch (Exception) { }
    finally
    {
        stop.Cancel();
        lock (cables) cables.Remove(cable);
    }
});

// Control routes for runs and tests (reachable on both ports).
app.MapGet("/control/received", () =>
{
    lock (received)
    {
        var copy = received.DeepClone().AsObject();
        lock (cables) copy["cable_subscribers"] = cables.Sum(c => c.Identifiers.Count);
        return Json(copy);
    }
});
app.MapPost("/control/push", async (HttpContext context) =>
{
    var request = (await BodyOf(context.Request)) as JsonObject ?? new JsonObject();
    var action = (string)request["action"];
    var payload = request["data"]?.DeepClone() as JsonObject ?? new JsonObject();
    switch (action)
    {
        case "update_pos_properties":
            var pos = data["pos"]!;
            foreach (var (name, value) in new (string, JsonNode)[] { ("pos_credentials", Encrypt(PosCredentials().ToJsonString())), ("pos_address", pos["address"]!.DeepClone()),
                ("pos_port", pos["port"]!.DeepClone()), ("pos_enabled", pos["enabled"]!.DeepClone()), ("pos_login", pos["login"]!.DeepClone()), ("pos_password", pos["password"]!.DeepClone()) })
                if (!payload.ContainsKey(name)) payload[name] = value;
            break;
        case "bonuses_spend":
        case "check_in":
            if (payload["transaction_id"] == null) payload["transaction_id"] = Guid.NewGuid().ToString();
            break;
        default:
            return Json(new JsonObject { ["error"] = "action is one of update_pos_properties, bonuses_spend, check_in" }, 400);
    }
    var message = new JsonObject { ["action"] = action, ["data"] = payload };
    Cable[] targets;
    lock (cables) targets = cables.ToArray();
    var sent = 0;
    foreach (var cable in targets)
    {
        string[] identifiers;
        lock (cable.Identifiers) identifiers = cable.Identifiers.ToArray();
        foreach (var identifier in identifiers)
        {
            try { await cable.Send(new JsonObject { ["identifier"] = identifier, ["message"] = message.DeepClone() }); sent++; } catch (Exception) { }
        }
    }
    return Json(new JsonObject { ["sent"] = sent, ["message"] = message });
});

// Close the cables on shutdown (else the graceful stop waits for them).
app.Lifetime.ApplicationStopping.Register(() => { lock (cables) foreach (var cable in cables) cable.Socket.Abort(); });
Pos.MapPos(app.MapGroup("/").RequireHost("*:" + Setting("pos-port", "BIT_POS_PORT", "7001")), data);
app.Run();

class Cable(WebSocket socket, string token)
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    public WebSocket Socket { get; } = socket;
    public string Token { get; } = token;
    public List<string> Identifiers { get; } = new();

    public async Task Send(JsonNode frame)
    {
        var bytes = Encoding.UTF8.GetBytes(frame.ToJsonString());
        await _lock.WaitAsync();
        try { await Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _lock.Release(); }
    }

    public async Task<JsonNode> Receive()
    {
        var buffer = new byte[8192];
        using var stream = new MemoryStream();
        ValueWebSocketReceiveResult result;
        do
        {
            result = await Socket.ReceiveAsync(buffer.AsMemory(), CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            stream.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return JsonNode.Parse(stream.ToArray());
    }
}

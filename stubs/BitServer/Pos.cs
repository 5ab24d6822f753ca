// BitServer stand-in: the iikoCard POS API routes (HTTP :7001), answering from data.json's "pos" section.
using System.Text.Json.Nodes;

static class Pos
{
    static readonly HashSet<string> Tokens = new();

    /// <summary>Maps the POS routes; Program.cs restricts them to port 7001 (RequireHost("*:7001")).</summary>
    public static void MapPos(IEndpointRouteBuilder pos, JsonObject data)
    {
        var config = data["pos"].AsObject();
        var campaigns = config["campaigns"].AsArray();

        pos.MapPost("/api/auth/login", (JsonObject body) =>
        {
            if ((string)body["login"] != (string)config["login"] || (string)body["password"] != (string)config["password"])
                return Results.Unauthorized();
            var token = Guid.NewGuid().ToString();
            lock (Tokens) Tokens.Add(token);
            return Results.Json(new { token });
        });

        pos.MapGet("/api/orders/{orderId}/payments", (HttpRequest request) => !Authorized(request)
            ? Results.Unauthorized()
            : Results.Json(new { infos = campaigns.Select(item => new { walletId = (string)item["wallet_id"], programName = (string)item["program_name"], paymentLimit = Limit(item) }) }));

        pos.MapGet("/api/orders/{orderId}/payment_limit", (HttpRequest request, Guid walletId) =>
        {
            if (!Authorized(request))
                return Results.Unauthorized();
            var campaign = campaigns.FirstOrDefault(item => Guid.Parse((string)item["wallet_id"]) == walletId);
            if (campaign == null)
                return Results.NotFound(new { error = "wallet_not_found" });
            var limit = Limit(campaign);
            return limit == null ? Results.NotFound(new { error = "payment_limit_not_found" }) : Results.Json(limit);
        });

        pos.MapGet("/api/guests/wallets", (HttpRequest request, string phone) =>
        {
            if (!Authorized(request))
                return Results.Unauthorized();
            var wallets = config["guests"]?[new string(phone.Where(char.IsDigit).ToArray())]?.AsArray() ?? new JsonArray();
            return Results.Json(new { wallets = wallets.Select(item => new { name = (string)item["program_name"], balance = (decimal)item["balance"] }) });
        });
    }

    static object Limit(JsonNode campaign) => campaign["payment_limit"] is JsonObject limit
        ? new { maxSum = (decimal)limit["max_sum"], minSum = (decimal)limit["min_sum"] }
        : null;

    static bool Authorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        lock (Tokens) return header.StartsWith("Bearer ") && Tokens.Contains(header[7..]);
    }
}

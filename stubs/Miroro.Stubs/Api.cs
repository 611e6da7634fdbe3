// Stand-in (tests and local runs only) of the launcher's API server: sign-in against accounts read
// from a small JSON file, session heartbeat, game token and logout. Not a production server; it
// checks no request signature.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Miroro.Stubs;

public static class Api
{
    sealed record Account(string Username, string Password);
    sealed record Session(string Username, string Password);
    sealed record LoginBody(string? Username, string? Password);

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// <paramref name="accountsFile"/> is re-read on every call, so changing a password there ends
    /// the sessions opened with the old one; a second sign-in of the same account replaces its
    /// previous session. <paramref name="authHost"/>/<paramref name="authPort"/> name the game server.
    /// </summary>
    public static void Map(WebApplication app, string accountsFile, string authHost, int authPort)
    {
        var sessions = new ConcurrentDictionary<string, Session>();
        var current = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Account? Find(string? username) => JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(accountsFile), Json)!
            .FirstOrDefault(a => string.Equals(a.Username, username?.Trim(), StringComparison.OrdinalIgnoreCase));
        static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        object Zaap(string username) => new
        {
            gameSession = NewToken(),
            settings = new Dictionary<string, string> { ["autoConnectType"] = "0", ["language"] = "fr" },
            userInfo = JsonSerializer.Serialize(new { login = username, nickname = username }),
            hasGameAccess = true,
            hasPremiumAccess = true,
            gameToken = NewToken()
        };

        app.MapGet("/", () => Results.Ok(new { status = "ok" }));

        app.MapPost("/launcher/login", async (HttpRequest request) =>
        {
            var body = await JsonSerializer.DeserializeAsync<LoginBody>(request.Body, Json);
            if (string.IsNullOrWhiteSpace(body?.Username) || string.IsNullOrEmpty(body.Password))
                return Results.Json(new { success = false, error = "missing_credentials" }, statusCode: 400);
            var account = Find(body.Username);
            if (account is null || account.Password != body.Password)
                return Results.Json(new { success = false, error = "wrong_credentials" }, statusCode: 401);
            var sessionToken = NewToken();
            sessions[sessionToken] = new Session(account.Username, account.Password);
            current[account.Username] = sessionToken;
            return Results.Json(new
            {
                success = true, token = NewToken(), sessionToken, zaapHash = NewToken(),
                authHost, authPort, zaap = Zaap(account.Username)
            });
        });

        // Each session route answers 401 with the reason the launcher shows when the session ends.
        IResult? Refusal(HttpRequest request, out Session session)
        {
            var header = request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : "";
            if (!sessions.TryGetValue(token, out session!))
                return Results.Json(new { success = false, error = "session_invalid" }, statusCode: 401);
            if (current.TryGetValue(session.Username, out var latest) && latest != token)
                return Results.Json(new { success = false, error = "session_replaced" }, statusCode: 401);
            if (Find(session.Username)?.Password != session.Password)
                return Results.Json(new { success = false, error = "password_changed" }, statusCode: 401);
            return null;
        }

        app.MapPost("/launcher/heartbeat", (HttpRequest request) =>
            Refusal(request, out _) ?? Results.Json(new { success = true }));
        app.MapPost("/launcher/game-token", (HttpRequest request) =>
            Refusal(request, out var session) ?? Results.Json(new
            {
                success = true, gameToken = NewToken(), authHost, authPort, zaap = Zaap(session.Username)
            }));
        app.MapPost("/launcher/logout", (HttpRequest request) =>
        {
            var refusal = Refusal(request, out var session);
            if (refusal is not null) return refusal;
            foreach (var (token, _) in sessions.Where(s => s.Value.Username == session.Username)) sessions.TryRemove(token, out _);
            return Results.Json(new { success = true });
        });
    }
}

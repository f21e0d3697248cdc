using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pelbera.Launcher.Tests;

/// <summary>
/// The game's server played inside a test, as the HttpMessageHandler of the launcher's client:
/// one player, the tokens last issued (which a test can revoke), and a log of every call.
/// </summary>
internal sealed class FakeGcServer : HttpMessageHandler
{
    public const string BaseUrl = "http://127.0.0.1:1/";

    /// <summary>For Harness's <c>configure</c>: points the launcher at this server, and the game's
    /// CDN at a closed local port so the update check a sign-in starts stays on this machine.</summary>
    public static void Configure(LauncherConfig config)
    {
        config.Set("apiBaseUrl", BaseUrl);
        config.Set("gameCdnBaseUrl", "http://127.0.0.1:9/game/");
    }

    public string Username = "neo", Password = "pw", Persona = "Neo";
    public ulong SteamId = 76561198000000042;

    /// <summary>The tokens the server accepts now; null accepts none.</summary>
    public string? AccessToken, RefreshToken;

    /// <summary>Every call fails as an unreachable host.</summary>
    public volatile bool Offline;

    /// <summary>When set, a refresh is answered only once it completes.</summary>
    public TaskCompletionSource? HoldRefresh;

    /// <summary>"METHOD /path" of each call, in order.</summary>
    public readonly ConcurrentQueue<string> Calls = new();

    private int _issued;

    public int Count(string call) => Calls.Count(c => c == call);

    /// <summary>The player's next access token is rejected (it must be refreshed).</summary>
    public void ExpireAccessToken() => AccessToken = null;

    /// <summary>The session is over on the server: both tokens are rejected.</summary>
    public void Revoke() => AccessToken = RefreshToken = null;

    public Task<JsonNode?> SignIn(Harness h, bool rememberMe = false) =>
        h.Bridge.Call("auth.login", new { username = Username, password = Password, rememberMe });

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var route = $"{request.Method} {request.RequestUri!.AbsolutePath}";
        Calls.Enqueue(route);
        if (Offline)
            throw new HttpRequestException("connection refused");
        var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
        switch (route)
        {
            case "POST /api/auth/login":
                return (string?)body!["username"] == Username && (string?)body["password"] == Password
                    ? Reply(NewSession())
                    : Error(HttpStatusCode.Unauthorized, "bad-credentials");
            case "POST /api/auth/register":
                if ((string?)body!["username"] == Username)
                    return Error(HttpStatusCode.Conflict, "taken");
                Username = Persona = (string)body["username"]!;
                Password = (string)body["password"]!;
                SteamId++;
                return Reply(NewSession());
            case "POST /api/auth/refresh":
                if (HoldRefresh is { } hold)
                    await hold.Task;
                if (RefreshToken is null || (string?)body!["refreshToken"] != RefreshToken)
                    return Error(HttpStatusCode.Unauthorized, "unauthorized");
                return Reply(new { accessToken = AccessToken = Issue("a"), refreshToken = RefreshToken = Issue("r") });
        }
        if (AccessToken is null || request.Headers.Authorization?.Parameter != AccessToken)
            return Error(HttpStatusCode.Unauthorized, "unauthorized");
        switch (route)
        {
            case "POST /api/auth/logout":
                Revoke();
                return Reply(new { });
            case "GET /api/account":
                return Reply(new { steamid = SteamId.ToString(), accountId = (long)(SteamId - 76561197960265728), persona = Persona, username = Username });
            case "GET /api/account/matches":
                return Reply(new { matches = new[] { new { id = 7, placement = 1 } } });
            case "GET /api/account/stats":
                return Reply(new { matches = 1, wins = 1 });
            case "GET /api/account/tops":
                return Reply(new { heroes = new[] { new { hero = "ranger", matches = 1 } } });
            case "GET /api/account/matches/7":
                return Reply(new { id = 7, placement = 1, players = new[] { Persona } });
            case "PUT /api/account/persona":
                // The server's own form of the name: inner runs of spaces collapsed.
                Persona = string.Join(' ', ((string)body!["personaName"]!).Split(' ', StringSplitOptions.RemoveEmptyEntries));
                return Reply(new { persona = Persona });
            default:
                return Error(HttpStatusCode.NotFound, "not_found");
        }
    }

    private object NewSession() => new
    {
        steamid = SteamId.ToString(),
        accessToken = AccessToken = Issue("a"),
        refreshToken = RefreshToken = Issue("r"),
        persona = Persona,
    };

    private string Issue(string kind) => kind + Interlocked.Increment(ref _issued);

    private static HttpResponseMessage Reply(object body, HttpStatusCode status = HttpStatusCode.OK) => new(status)
    {
        Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
    };

    private static HttpResponseMessage Error(HttpStatusCode status, string error) =>
        Reply(new { error, message = error + " (test server)" }, status);
}

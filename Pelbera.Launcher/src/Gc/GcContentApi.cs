using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelbera.Launcher.Gc;

/// <summary>
/// Client for the GameCoordinator's authenticated `/api/account` endpoints.
///
/// Every call sends the access token as `Authorization: Bearer {token}`.
///
/// The profile and persona calls are typed; matches, stats, tops and match detail are
/// returned as raw response bytes so the caller can parse them with its own projection.
/// </summary>
public sealed class GcContentApi : IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly string _root;

    public GcContentApi(string baseUrl, HttpClient? http = null)
    {
        _root = GcHttp.NormalizeBaseUrl(baseUrl, nameof(baseUrl));
        // Only a client created here is disposed later; a supplied HttpClient stays owned by the
        // caller and remains usable after Dispose.
        _ownsHttp = http is null;
        // The 15-second timeout applies only to the client created here; a supplied client keeps
        // its own timeout.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// GET /api/account — the logged-in user's profile.
    /// </summary>
    public Task<Profile?> GetProfileAsync(string accessToken, CancellationToken ct) =>
        GetAuthedAsync<Profile?>("api/account", accessToken, ct);

    /// <summary>
    /// GET /api/account/matches — the raw response bytes.
    /// </summary>
    public Task<byte[]> GetMatchesAsync(string accessToken, CancellationToken ct) =>
        GcHttp.SendRawAsync(_http, Authed("api/account/matches", accessToken), ct);

    /// <summary>GET /api/account/stats — the raw response bytes.</summary>
    public Task<byte[]> GetStatsAsync(string accessToken, CancellationToken ct) =>
        GcHttp.SendRawAsync(_http, Authed("api/account/stats", accessToken), ct);

    /// <summary>GET /api/account/tops — the raw response bytes.</summary>
    public Task<byte[]> GetTopsAsync(string accessToken, CancellationToken ct) =>
        GcHttp.SendRawAsync(_http, Authed("api/account/tops", accessToken), ct);

    /// <summary>
    /// GET /api/account/matches/{matchId} — a single match's raw response bytes.
    /// </summary>
    public Task<byte[]> GetMatchDetailAsync(long matchId, string accessToken, CancellationToken ct) =>
        GcHttp.SendRawAsync(_http, Authed($"api/account/matches/{matchId}", accessToken), ct);

    /// <summary>
    /// PUT /api/account/persona — change the display name. Returns the confirmed value.
    /// </summary>
    public Task<PersonaUpdate?> SetPersonaAsync(string accessToken, string persona, CancellationToken ct) =>
        GcHttp.SendAsync<PersonaUpdate>(
            _http,
            Authed(HttpMethod.Put, "api/account/persona", accessToken, new { personaName = persona }),
            ct);

    private Task<T?> GetAuthedAsync<T>(string path, string accessToken, CancellationToken ct) =>
        GcHttp.SendAsync<T>(_http, Authed(path, accessToken), ct);

    /// <summary>
    /// Every GET shares this helper, so all of them get the same bearer header and no body.
    /// </summary>
    private HttpRequestMessage Authed(string path, string accessToken) =>
        Authed(HttpMethod.Get, path, accessToken, null);

    private HttpRequestMessage Authed(
        HttpMethod method,
        string path,
        string accessToken,
        object? body)
    {
        // A fresh message is built for every call because an HttpRequestMessage cannot be sent
        // twice. The relative path is appended to the normalized root by plain string
        // concatenation.
        var request = new HttpRequestMessage(method, _root + path);
        // Bearer scheme.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // GET requests pass a null body, so they carry no content; only the persona PUT sends
        // JSON.
        if (body is not null)
        {
            // The body is serialized with GcHttp.Json, so its personaName property follows those
            // serializer options.
            request.Content = new StringContent(JsonSerializer.Serialize(body, GcHttp.Json), Encoding.UTF8, "application/json");
        }
        return request;
    }

    public void Dispose()
    {
        // Disposing twice is harmless here because HttpClient.Dispose tolerates repeated calls.
        if (_ownsHttp)
        {
            _http.Dispose();
        }
    }

    /// <summary>
    /// `/api/account` profile.
    /// </summary>
    public sealed record Profile(
        [property: JsonPropertyName("steamid")] string SteamId,
        long AccountId,
        string? Persona,
        string? Username,
        string? Email,
        int MmrLevel,
        int MmrLevelScore,
        long Credits,
        Wins Wins,
        Ratings Ratings,
        int BattlePassLevel,
        int MatchCount);

    public sealed record Wins(int First, int Second, int Third);

    public sealed record Ratings(
        LadderStanding Standard,
        LadderStanding Knockout,
        LadderStanding Duos);

    public sealed record LadderStanding(int Rating, int Rd, int Matches);

    /// <summary>`/api/account/persona` PUT response.</summary>
    public sealed record PersonaUpdate(string Persona);
}

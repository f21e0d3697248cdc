using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelbera.Launcher.Gc;

/// <summary>
/// Launcher→Grand Crew auth transport — the only place launcher C# speaks to Grand Crew's
/// /api/auth.
///   base url = web_origin + "/", e.g. "http://127.0.0.1:7777/"
///   POST {root}api/auth/{register|login|refresh|logout}, Content-Type application/json
///   body = JSON object; access token in the Authorization header as "Bearer &lt;token&gt;" —
///   NEVER in the JSON body.
///   reply = JSON object matching the action shape exactly (no wrapper) — except logout,
///   where only the status is checked and nothing in the reply is consumed.
/// A 200 with a non-conforming shape is a server defect, never silently "repaired":
/// missing tokens or a missing/zero steamid throw GcApiException(500, ...).
/// steamid is a decimal STRING on the wire (uint64 exceeds 2^53).
/// Owned clients have a hard 30 s timeout per request. Tokens never form part of any exception.
/// HTTP status → GcApiException mapping is shared via GcHttp.
/// </summary>
public sealed class AuthApi : IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly string _root; // normalized: ends in exactly one '/'

    /// <param name="baseUrl">absolute web origin, e.g. "http://127.0.0.1:7777" or
    /// "http://127.0.0.1:7777/".</param>
    /// <param name="http">optional client (e.g. injected test-double transport); when null an
    /// owned HttpClient with a hard 30 s timeout is created and disposed by AuthApi.</param>
    public AuthApi(string baseUrl, HttpClient? http = null)
    {
        _root = GcHttp.NormalizeBaseUrl(baseUrl, nameof(baseUrl));
        _ownsHttp = http is null;
        // The 30 s timeout applies only to the owned client; an injected client keeps whatever
        // timeout it already has.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>api/auth session shape = { steamid:uint64str, accessToken, refreshToken, persona }. Extra keys are ignored.</summary>
    public sealed record SessionDto(string AccessToken, string RefreshToken, ulong SteamId64, string Persona);

    /// <summary>POST /api/auth/register. username/email/password are required — an
    /// empty-string value is sent as an empty STRING, not omitted.</summary>
    public Task<SessionDto> RegisterAsync(string username, string email, string password,
        CancellationToken ct) => SessionCallAsync("register",
            new { username, email, password }, ct);

    /// <summary>POST /api/auth/login.</summary>
    public Task<SessionDto> LoginAsync(string username, string password,
        CancellationToken ct) => SessionCallAsync("login",
            new { username, password }, ct);

    /// <summary>POST /api/auth/refresh → new accessToken, and a rotated refreshToken when the
    /// server returns one (null means the existing refresh token remains valid).</summary>
    public async Task<RefreshResult> RefreshAsync(string refreshToken, CancellationToken ct)
    {
        // The refresh token travels in the JSON body, and this call sends no Authorization header.
        var w = await PostAsync<RefreshWire>(
            "refresh", new { refreshToken }, accessToken: null, ct);
        if (string.IsNullOrEmpty(w.AccessToken))
            throw new GcApiException(500, "internal", "refresh reply had no accessToken");
        // An empty or absent refreshToken becomes null, which tells the caller to keep its current
        // refresh token; only the access token is mandatory here.
        return new RefreshResult(w.AccessToken,
            string.IsNullOrEmpty(w.RefreshToken) ? null : w.RefreshToken);
    }

    /// <summary>POST /api/auth/logout with the access token as Bearer.</summary>
    public Task LogoutAsync(string accessToken, CancellationToken ct)
        => PostAsync<JsonDocument>("logout", new { }, accessToken, ct);

    /// <summary>Shared single path for the two session-shaped replies (register/login):
    /// status → throw, then steamid/tokens checks → throw, then parse. No second parser.</summary>
    private async Task<SessionDto> SessionCallAsync(string action, object body, CancellationToken ct)
    {
        var w = await PostAsync<SessionWire>(action, body, accessToken: null, ct);
        // TryParse fails on null, non-numeric, negative or over-range text, so each of these, like
        // a literal "0", is raised as a server defect rather than yielding a session with no
        // account.
        if (!ulong.TryParse(w.SteamId, out var steamId) || steamId == 0)
            throw new GcApiException(500, "internal", $"malformed steamid in {action} reply");
        if (string.IsNullOrEmpty(w.AccessToken) || string.IsNullOrEmpty(w.RefreshToken))
            throw new GcApiException(500, "internal", $"missing tokens in {action} reply");
        // A missing persona becomes "", so SessionDto never carries null there.
        return new SessionDto(w.AccessToken, w.RefreshToken, steamId, w.Persona ?? "");
    }

    private Task<T> PostAsync<T>(string action, object body, string? accessToken, CancellationToken ct)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, _root + "api/auth/" + action)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, GcHttp.Json), Encoding.UTF8, "application/json"),
        };
        // Only logout passes a token; register, login and refresh are sent without an
        // Authorization header.
        if (accessToken is not null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return GcHttp.SendAsync<T>(_http, req, ct);
    }

    public void Dispose()
    {
        // An injected client belongs to the caller and stays open; only the client created in the
        // constructor is disposed.
        if (_ownsHttp) _http.Dispose();
    }

    // Only steamid needs an explicit wire name; the other members follow GcHttp.Json's naming.
    private sealed record SessionWire(
        string? AccessToken,
        string? RefreshToken,
        [property: JsonPropertyName("steamid")] string? SteamId,
        string? Persona);

    /// <summary>
    /// Both members are nullable so an absent key yields null and is judged by the checks in
    /// RefreshAsync.
    /// </summary>
    private sealed record RefreshWire(
        string? AccessToken,
        string? RefreshToken);

    public sealed record RefreshResult(string AccessToken, string? RefreshToken);
}

/// <summary>Error raised by the Grand Crew transport: carries the HTTP status, a
/// char-domain error code, and whether the failure was a transport-level (offline) one.</summary>
public sealed class GcApiException : Exception
{
    public GcApiException(int status, string code, string message, bool offline = false)
        : base(message)
    {
        Status = status;
        Code = code;
        Offline = offline;
    }

    /// <summary>HTTP status, or 0 when there was no HTTP response at all.</summary>
    public int Status { get; }

    /// <summary>Char-domain error code, e.g. "taken"/"bad-credentials"/"conflict"/"internal".</summary>
    public string Code { get; }

    /// <summary>True for a genuine transport failure where the host was unreachable.</summary>
    public bool Offline { get; }

    /// <summary>Refresh-token/session rejection specifically — HTTP 401 or 403. Drives the
    /// launcher's "show sign-in" vs "still offline" decision on refresh.</summary>
    public bool Rejected => Status is 401 or 403;
}

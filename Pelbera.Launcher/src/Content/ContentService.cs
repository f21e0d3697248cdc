using Pelbera.Launcher.Auth;
using Pelbera.Launcher.Gc;

namespace Pelbera.Launcher.Content;

/// <summary>
/// The launcher's reads of GC content. Each call takes the current token (refreshing it if there is none);
/// if the GC rejects it, it forces a refresh and tries once more.
/// </summary>
public sealed class ContentService
{
    private readonly GcContentApi api;
    private readonly AuthSession auth;

    public ContentService(GcContentApi api, AuthSession auth)
    {
        this.api = api;
        this.auth = auth;
    }

    public Task<GcContentApi.Profile> GetProfileAsync(CancellationToken ct) => WithFreshTokenAsync(t => api.GetProfileAsync(t, ct), ct);
    public Task<byte[]> GetMatchesAsync(CancellationToken ct) => WithFreshTokenAsync(t => api.GetMatchesAsync(t, ct), ct);
    public Task<byte[]> GetStatsAsync(CancellationToken ct) => WithFreshTokenAsync(t => api.GetStatsAsync(t, ct), ct);
    public Task<byte[]> GetTopsAsync(CancellationToken ct) => WithFreshTokenAsync(t => api.GetTopsAsync(t, ct), ct);
    public Task<byte[]> GetMatchDetailAsync(long matchId, CancellationToken ct) => WithFreshTokenAsync(t => api.GetMatchDetailAsync(matchId, t, ct), ct);
    public Task<GcContentApi.PersonaUpdate> SetPersonaAsync(string persona, CancellationToken ct) => WithFreshTokenAsync(t => api.SetPersonaAsync(t, persona, ct), ct);

    private async Task<T> WithFreshTokenAsync<T>(Func<string, Task<T>> call, CancellationToken ct)
    {
        // With no token yet, refresh first; if that refresh fails, the error goes to the caller.
        var token = auth.AccessToken ?? await auth.ForceRefreshAsync(ct);
        try { return await call(token); }
        catch (GcApiException ex) when (ex.Rejected)
        {
            token = await auth.ForceRefreshAsync(ct);
            // A second failure, rejection or not, goes to the caller.
            return await call(token);
        }
    }
}

using Pelbera.Launcher.Boot;
using Pelbera.Launcher.Bridge;
using Pelbera.Launcher.Gc;

namespace Pelbera.Launcher.Auth;

/// <summary>
/// The signed-in session: who is signed in, their current access token and the refresh token
/// that renews it. Every sign-in and sign-out is posted as <c>auth.state</c> (the StateView
/// shape) and handed to <c>onAuthChanged</c>; a persona change is only posted, since a new name
/// is no reason for the update engine to cancel and recheck.
/// </summary>
public sealed class AuthSession(AuthApi api, TokenVault vault, IBridgeEvents events, Action<bool> onAuthChanged)
{
    public const string StateEvent = "auth.state";

    /// <summary>One installed login. AccessToken is null for a remembered session resumed while
    /// the server could not be reached; the next refresh supplies it.</summary>
    private sealed record Session(string? AccessToken, string RefreshToken, ulong SteamId64, string Persona, bool Remembered);

    private readonly object _gate = new();
    private Session? _session;
    private long _generation;
    private Task<string>? _refresh;

    public bool LoggedIn => _session is not null;
    public string? Persona => _session?.Persona;
    public ulong? SteamId64 => _session?.SteamId64;
    public string? AccessToken => _session?.AccessToken;
    public long Generation => Interlocked.Read(ref _generation);

    /// <summary>auth.getState: the steam id is a decimal string, as on the wire (uint64 exceeds 2^53).</summary>
    public object StateView => View(_session);

    public async Task<object> LoginAsync(string username, string password, bool rememberMe)
        => Install(await api.LoginAsync(username, password, CancellationToken.None), rememberMe);

    public async Task<object> RegisterAsync(string username, string email, string password, bool rememberMe)
        => Install(await api.RegisterAsync(username, email, password, CancellationToken.None), rememberMe);

    /// <summary>Tells the server, then signs out whatever it answered.</summary>
    public async Task LogoutAsync()
    {
        var generation = Generation;
        if (_session?.AccessToken is { } token)
        {
            try { await api.LogoutAsync(token, CancellationToken.None); }
            catch (GcApiException e) { BootLog.Mark("logout not confirmed: " + e.Message); }
        }
        Clear(generation);
    }

    /// <summary>A new access token. Concurrent callers share one refresh; a rejected refresh
    /// token signs out, an unreachable server keeps the session. Either way the error is rethrown.</summary>
    public Task<string> ForceRefreshAsync(CancellationToken ct = default)
    {
        Task<string> refresh;
        lock (_gate)
        {
            if (_session is null)
                return Task.FromException<string>(new GcApiException(401, "forbidden", "login required"));
            // A finished refresh is never shared again; the next caller starts its own.
            if (_refresh is null || _refresh.IsCompleted)
                _refresh = RefreshAsync(_session, _generation);
            refresh = _refresh;
        }
        // The shared refresh runs to its end even if this caller gives up waiting.
        return refresh.WaitAsync(ct);
    }

    /// <summary>Takes the persona the server confirmed, unless the session it was asked for has
    /// since been replaced or cleared.</summary>
    public void AdoptPersona(string persona, long generation)
    {
        Session s;
        lock (_gate)
        {
            if (_session is null || generation != _generation)
                return;
            _session = s = _session with { Persona = persona };
            if (s.Remembered)
                Remember(s);
        }
        events.PostEvent(StateEvent, View(s));
    }

    /// <summary>Resumes the remembered session at start. It is installed at once from the vault
    /// and then refreshed; a rejection forgets it, any other failure is only logged.</summary>
    public async Task TryAutoLoginAsync()
    {
        if (vault.Load() is not { } saved)
            return;
        var s = new Session(null, saved.RefreshToken, saved.SteamId64, saved.Persona, Remembered: true);
        lock (_gate)
            Swap(s);
        Publish(s);
        try { await ForceRefreshAsync(); }
        catch (GcApiException e) { BootLog.Mark("auto sign-in: " + e.Message); }
    }

    private async Task<string> RefreshAsync(Session s, long generation)
    {
        try
        {
            var r = await api.RefreshAsync(s.RefreshToken, CancellationToken.None);
            var renewed = s with { AccessToken = r.AccessToken, RefreshToken = r.RefreshToken ?? s.RefreshToken };
            lock (_gate)
            {
                // A session installed or cleared meanwhile is not this refresh's to update.
                if (generation == _generation)
                {
                    _session = renewed;
                    // A rotated refresh token replaces the remembered one, or the next start would be rejected.
                    if (s.Remembered && r.RefreshToken is not null)
                        Remember(renewed);
                }
            }
            return r.AccessToken;
        }
        catch (GcApiException e) when (e.Rejected)
        {
            Clear(generation);
            throw;
        }
    }

    private object Install(AuthApi.SessionDto dto, bool rememberMe)
    {
        var s = new Session(dto.AccessToken, dto.RefreshToken, dto.SteamId64, dto.Persona, rememberMe);
        lock (_gate)
        {
            // Without rememberMe no earlier session outlives this one either.
            if (rememberMe)
                Remember(s);
            else
                vault.Clear();
            Swap(s);
        }
        return Publish(s);
    }

    /// <summary>Signs out and forgets the remembered session, unless the session of that
    /// generation has already been replaced.</summary>
    private void Clear(long generation)
    {
        lock (_gate)
        {
            if (generation != _generation)
                return;
            vault.Clear();
            Swap(null);
        }
        Publish(null);
    }

    /// <summary>Installs or clears the session under the lock; a new generation begins.</summary>
    private void Swap(Session? s)
    {
        _session = s;
        _generation++;
        // A refresh of the replaced session is not shared with the new one.
        _refresh = null;
    }

    private object Publish(Session? s)
    {
        var view = View(s);
        events.PostEvent(StateEvent, view);
        onAuthChanged(s is not null);
        return view;
    }

    private void Remember(Session s) => vault.Save(new TokenVault.Saved(s.RefreshToken, s.SteamId64, s.Persona));

    private static object View(Session? s)
        => new { loggedIn = s is not null, persona = s?.Persona, steamId = s?.SteamId64.ToString() };
}

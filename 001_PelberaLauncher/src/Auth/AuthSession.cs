// SKELETON: to be implemented (issue 6)
using Pelbera.Launcher.Bridge;
using Pelbera.Launcher.Gc;

namespace Pelbera.Launcher.Auth;

public sealed class AuthSession(AuthApi api, TokenVault vault, IBridgeEvents events, Action<bool> onAuthChanged)
{
    public bool LoggedIn => false;
    public string? Persona => null;
    public ulong? SteamId64 => null;
    public string? AccessToken => null;
    public long Generation => 0;
    public object StateView => new { loggedIn = false };

    public Task<object> LoginAsync(string username, string password, bool rememberMe) => throw new NotImplementedException();
    public Task<object> RegisterAsync(string username, string email, string password, bool rememberMe) => throw new NotImplementedException();
    public Task LogoutAsync() => throw new NotImplementedException();
    public Task<string> ForceRefreshAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public void AdoptPersona(string persona, long generation) { }
    public Task TryAutoLoginAsync() => Task.CompletedTask;
}

using System.Text.Json.Nodes;
using Pelbera.Launcher.Auth;

namespace Pelbera.Launcher.Tests;

/// <summary>Sign-in and the account reads, through the bridge, against the game's server played in the test.</summary>
public sealed class AuthTests
{
    private readonly FakeGcServer _server = new();

    private Harness Start(string? dir = null) => new(FakeGcServer.Configure, _server, dir: dir);

    private static string? State(JsonNode? state, string key) => state![key]?.ToString();

    private static async Task<JsonNode?> GetState(Harness h) => await h.Bridge.Call("auth.getState");

    [Fact]
    public async Task RememberedLoginIsResumedAtTheNextStartAndForgottenWithoutRememberMe()
    {
        using var h1 = Start();
        Assert.Equal("bad-credentials", await h1.Bridge.Refused("auth.login", new { username = "neo", password = "wrong" }));
        Assert.Equal("false", State(await GetState(h1), "loggedIn"));

        var state = (await _server.SignIn(h1, rememberMe: true))!["state"];
        Assert.Equal("true", State(state, "loggedIn"));
        Assert.Equal("Neo", State(state, "persona"));
        Assert.Equal("76561198000000042", State(state, "steamId"));
        Assert.Equal("Neo", State(h1.Bridge.Posted(AuthSession.StateEvent).Last(), "persona"));
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(h1.Dir, "session.bin")));

        // Each resume rotates the refresh token, so the third start succeeds only if the second
        // remembered the new one.
        for (var start = 2; start <= 3; start++)
        {
            using var again = Start(h1.Dir);
            await again.Auth.TryAutoLoginAsync();
            Assert.Equal("Neo", State(await GetState(again), "persona"));
            Assert.NotNull(again.Auth.AccessToken);
        }
        Assert.Equal(2, _server.Count("POST /api/auth/refresh"));

        // A login without rememberMe leaves nothing for the next start.
        await _server.SignIn(h1);
        using var h4 = Start(h1.Dir);
        await h4.Auth.TryAutoLoginAsync();
        Assert.Equal("false", State(await GetState(h4), "loggedIn"));
        Assert.Equal(2, _server.Count("POST /api/auth/refresh"));
    }

    [Fact]
    public async Task RegisterReadTheAccountAndLogOut()
    {
        using var h = Start();
        Assert.Equal("NeedsAuth", h.Update.State);
        var state = (await h.Bridge.Call("auth.register",
            new { username = "trinity", email = "t@matrix.io", password = "pw2" }))!["state"];
        Assert.Equal("trinity", State(state, "persona"));
        Assert.Equal("taken", await h.Bridge.Refused("auth.register",
            new { username = "trinity", email = "t@matrix.io", password = "pw3" }));
        // Signing in opens the update gate.
        for (var i = 0; i < 200 && h.Update.State == "NeedsAuth"; i++)
            await Task.Delay(10);
        Assert.NotEqual("NeedsAuth", h.Update.State);

        var profile = await h.Bridge.Call("account.getProfile");
        Assert.Equal("trinity", State(profile, "username"));
        Assert.Equal("76561198000000043", State(profile, "steamid"));
        // The reads that are not typed reach the page exactly as the server sent them.
        Assert.Equal("""{"matches":[{"id":7,"placement":1}]}""", (await h.Bridge.Call("account.getMatches"))!.ToJsonString());
        Assert.Equal("""{"matches":1,"wins":1}""", (await h.Bridge.Call("account.getStats"))!.ToJsonString());
        Assert.Equal("ranger", State((await h.Bridge.Call("account.getTops"))!["heroes"]![0], "hero"));
        Assert.Equal("7", State(await h.Bridge.Call("account.getMatchDetail", new { matchId = 7 }), "id"));
        Assert.Equal("not_found", await h.Bridge.Refused("account.getMatchDetail", new { matchId = 8 }));

        await h.Bridge.Call("auth.logout");
        Assert.Equal(1, _server.Count("POST /api/auth/logout"));
        Assert.Null(_server.AccessToken);
        Assert.Equal("false", State(await GetState(h), "loggedIn"));
        Assert.Equal("false", State(h.Bridge.Posted(AuthSession.StateEvent).Last(), "loggedIn"));
        Assert.Equal("NeedsAuth", h.Update.State);
        Assert.Equal("forbidden", await h.Bridge.Refused("account.getProfile"));

        // Signed in again, a logout the server does not answer still signs out.
        await _server.SignIn(h);
        _server.Offline = true;
        await h.Bridge.Call("auth.logout");
        Assert.Equal("false", State(await GetState(h), "loggedIn"));
    }

    [Fact]
    public async Task OfflineStartKeepsTheSessionAndARejectedRefreshSignsOut()
    {
        using var h1 = Start();
        await _server.SignIn(h1, rememberMe: true);

        // Unreachable at start: the remembered player is signed in, with no token yet.
        _server.Offline = true;
        using var h = Start(h1.Dir);
        await h.Auth.TryAutoLoginAsync();
        Assert.Equal("true", State(await GetState(h), "loggedIn"));
        Assert.Null(h.Auth.AccessToken);
        Assert.Equal("offline", await h.Bridge.Refused("account.getProfile"));
        Assert.Equal("true", State(await GetState(h), "loggedIn"));

        // Reachable again: the first read fetches the token it lacks.
        _server.Offline = false;
        Assert.Equal("Neo", State(await h.Bridge.Call("account.getProfile"), "persona"));

        // The server ends the session: the refresh after the rejected read is rejected too.
        _server.Revoke();
        var generation = h.Auth.Generation;
        Assert.Equal("unauthorized", await h.Bridge.Refused("account.getStats"));
        Assert.Equal("false", State(await GetState(h), "loggedIn"));
        Assert.Equal("false", State(h.Bridge.Posted(AuthSession.StateEvent).Last(), "loggedIn"));
        Assert.NotEqual(generation, h.Auth.Generation);
        Assert.Equal("NeedsAuth", h.Update.State);
        Assert.False(File.Exists(Path.Combine(h.Dir, "session.bin")));
    }

    [Fact]
    public async Task BadEmailAndBadDisplayNameAreRefusedBeforeTheWire()
    {
        using var h = Start();
        foreach (var email in new[] { "trinity", "t@matrix", "t@@matrix.io", "t @matrix.io" })
            Assert.Equal("invalid_params", await h.Bridge.Refused("auth.register",
                new { username = "trinity", email, password = "pw" }));
        Assert.Equal("forbidden", await h.Bridge.Refused("account.setDisplayName", new { displayName = "Morpheus" }));
        await _server.SignIn(h);
        foreach (var name in new[] { "  ab  ", "a\u0001bc", new string('x', 21) })
            Assert.Equal("invalid_params", await h.Bridge.Refused("account.setDisplayName", new { displayName = name }));
        Assert.Equal(new[] { "POST /api/auth/login" }, _server.Calls);
    }

    [Fact]
    public async Task RejectedAccessTokenIsRefreshedOnceAndRetried()
    {
        using var h = Start();
        await _server.SignIn(h);
        _server.ExpireAccessToken();
        Assert.Equal("ranger", State((await h.Bridge.Call("account.getTops"))!["heroes"]![0], "hero"));
        Assert.Equal(new[] { "POST /api/auth/login", "GET /api/account/tops", "POST /api/auth/refresh", "GET /api/account/tops" }, _server.Calls);

        // Callers that ask while a refresh is under way share it.
        _server.HoldRefresh = new();
        var first = h.Auth.ForceRefreshAsync();
        var second = h.Auth.ForceRefreshAsync();
        _server.HoldRefresh.SetResult();
        Assert.Equal(await first, await second);
        Assert.Equal(2, _server.Count("POST /api/auth/refresh"));
        Assert.Equal(_server.AccessToken, h.Auth.AccessToken);
    }

    [Fact]
    public async Task RenameIsAnsweredWithTheServersNameAndRemembered()
    {
        using var h = Start();
        await _server.SignIn(h, rememberMe: true);
        var reply = await h.Bridge.Call("account.setDisplayName", new { displayName = "  Neo   Prime " });
        Assert.Equal("Neo Prime", State(reply, "displayName"));
        Assert.Equal("Neo Prime", State(await GetState(h), "persona"));
        Assert.Equal("Neo Prime", State(h.Bridge.Posted(AuthSession.StateEvent).Last(), "persona"));

        // The next start shows the new name even before the server answers.
        _server.Offline = true;
        using var again = Start(h.Dir);
        await again.Auth.TryAutoLoginAsync();
        Assert.Equal("Neo Prime", State(await GetState(again), "persona"));

        // A rename confirmed after its session ended is not adopted by the next one.
        var generation = h.Auth.Generation;
        _server.Offline = false;
        await _server.SignIn(h);
        h.Auth.AdoptPersona("Stale", generation);
        Assert.Equal("Neo Prime", State(await GetState(h), "persona"));
    }
}

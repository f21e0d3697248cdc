using System.Linq;
using System.Text.Json.Nodes;
using Pelbera.Launcher.Assistant;
using Pelbera.Launcher.Auth;
using Pelbera.Launcher.Boot;
using Pelbera.Launcher.Content;
using Pelbera.Launcher.Gc;
using Pelbera.Launcher.GameData;
using Pelbera.Launcher.Shell;
using Pelbera.Launcher.Update;
using Pelbera.Shared;

namespace Pelbera.Launcher.Bridge;

/// <summary>Implementations of the UI↔host contract: window, locale, settings,
/// update, launch, session, account, news, install and assistant methods.
/// The GC API is reached through <see cref="Auth.AuthSession"/> (login,
/// registration, session) and <see cref="Content.ContentService"/> (profile,
/// history, display name) — never duplicated here — and the GSI state
/// through the Assistant.
///
/// Error policy: a missing/invalid parameter is <c>invalid_params</c>; a
/// forbidden operation (off-allowlist URL, locked setting, changing the
/// install while the game runs) is <c>forbidden</c>. GC calls carry the
/// error code of the underlying <see cref="GcApiException"/>.</summary>
internal static class BridgeHandlers
{
    /// <summary>Length bounds for a visible name. The
    /// aggregator re-validates server-side and stays the authority; these
    /// mirror it so an out-of-range name is rejected before the wire.</summary>
    private const int DisplayNameMinCodePoints = 3;
    private const int DisplayNameMaxCodePoints = 20;

    /// <summary>
    /// Registers every UI method on the bridge. Registering the same method name again replaces the
    /// earlier handler. Handlers run on the UI thread, so anything they await resumes there.
    /// </summary>
    public static void RegisterAll(
        IBridgeRegistry bridge,
        IShellWindow window,
        LauncherConfig config,
        AuthSession auth,
        UpdateEngine update,
        GameBoot gameBoot,
        ContentService content,
        NewsStore news,
        AssistantService assistant,
        GameDataService gameData,
        IInstallLocation install,
        Action onLocaleChanged)
    {
        bridge.On("window.minimize", _ => { window.Minimize(); return null; });
        bridge.On("window.maximize", _ => new { maximized = window.ToggleMaximize() });
        // Closing only hides the window to the tray. The process, and every handler registered
        // here, stays alive.
        bridge.On("window.close", _ => { window.HideToTray(); return null; });
        bridge.On("window.startDrag", _ => { window.StartDrag(); return null; });
        bridge.On("ui.ready", _ => { window.UiReady(); return null; });

        bridge.On("app.getVersion", _ =>
            new { shell = AppInfo.Shell, ui = AppInfo.Ui, content = "552" });

        bridge.On("app.getLocale", _ =>
            new { locale = config.ResolveLocale() });

        bridge.On("app.setLocale", p =>
        {
            var locale = ReqString(p, "locale");
            // The match is exact and case-sensitive, so "EN" or "en-US" is rejected. The value is
            // stored before onLocaleChanged runs, so the callback already reads the new locale.
            if (locale is not ("ru" or "en"))
                throw BridgeException.InvalidParams("locale must be 'ru' or 'en'");
            config.Set("locale", locale);
            onLocaleChanged();
            return null;
        });

        bridge.On("settings.get", p =>
        {
            var key = Optional(p, "key");
            // A missing key, or a key that is not a JSON string, returns the whole snapshot
            // instead of a single value.
            return key is null
                ? config.Snapshot()
                : new JsonObject { ["value"] = config.Get(key) };
        });

        bridge.On("settings.set", p =>
        {
            var key = ReqString(p, "key");
            var value = (p as JsonObject)?["value"];
            // The install-path gate runs before validation and before anything is stored. A
            // running game or a busy updater therefore leaves the config untouched.
            var wasInstallPath = key == "gameInstallPath";
            if (wasInstallPath)
                RequireIdle(gameBoot, update);
            // An unknown or read-only key throws inside ValidateSetting before Set is reached.
            // AutoStart.Sync reads the config, so it must run after Set.
            config.Set(key, ValidateSetting(key, value));
            if (key is "autoStart" or "startMinimized")
                AutoStart.Sync(config);
            // Recheck runs after Set so the engine checks the new folder, not the old one.
            if (wasInstallPath)
                update.Recheck();
            return null;
        });

        bridge.On("fs.pickGameFolder", p =>
        {
            var strings = HostStrings.For(config.ResolveLocale());
            // Only the exact value "move" selects the move prompt. A missing or different purpose
            // gets the install-folder prompt.
            var purpose = Optional(p, "purpose") == "move"
                ? strings.PickMoveTarget
                : strings.PickInstallFolder;
            var picked = window.PickFolder(purpose);
            return picked is null
                ? new JsonObject { ["cancelled"] = true }
                : new JsonObject { ["path"] = picked };
        });

        bridge.On("external.openUrl", p =>
        {
            // The parsed AbsoluteUri is opened, not the raw string, so the shell receives exactly
            // the form whose scheme and host were checked.
            ShellOpen.Url(ValidateExternalUrl(ReqString(p, "url")).AbsoluteUri);
            return null;
        });

        // ---- update actions
        // check → the engine's current snapshot.
        // start / fullVerify are refused while the game runs.
        // The result events on the bus say how each run ended.
        bridge.On("update.check", _ => update.Check());
        bridge.On("update.start", _ =>
        {
            RequireGameStopped(gameBoot);
            update.Start();
            return null;
        });
        bridge.On("update.fullVerify", _ =>
        {
            RequireGameStopped(gameBoot);
            update.FullVerify();
            return null;
        });
        bridge.On("update.cancel", _ =>
        {
            update.Cancel();
            return null;
        });

        bridge.OnAsync("game.launch", async p =>
        {
            RequireLogin(auth);
            // Keep the boot against the identity seen here: without a persona
            // and a steam id there is nothing to launch as.
            if (auth.Persona is not { } persona || auth.SteamId64 is not { } steamId)
                throw BridgeException.Forbidden("login required");
            // Identity that started this boot flow. The refresh below awaits,
            // and in it AuthSession may tear the session down and start a NEW
            // login, which must NOT then have its token launched as this
            // identity's game. Generation bumps on every install and clear.
            var generation = auth.Generation;
            // One launch never runs two instances.
            // Refuse here, before the refresh, so the running game and the
            // session state are never touched.
            if (gameBoot.IsRunning)
                throw BridgeException.Forbidden("game already running");
            // Hand the game fresh credentials. A
            // refresh that fails is not fatal — the cached token is used.
            var token = auth.AccessToken;
            // Only GcApiException is absorbed here. Any other failure of the refresh ends the
            // request as "internal" and the game is not started.
            try
            {
                token = await auth.ForceRefreshAsync();
            }
            catch (GcApiException)
            {
                // Keep the cached token.
            }
            // A refresh that lost the session must not become THAT identity's
            // game. A new login's game is started by that new login instead.
            if (auth.Generation != generation)
                throw BridgeException.Forbidden("login required");
            try
            {
                return new { pid = gameBoot.Start(persona, steamId, install.Path, token) };
            }
            catch (GameBoot.IncompleteInstallException e)
            {
                // The mode gate disagreed with the index (deleted game
                // folder, interrupted first install). Say so directly and
                // re-check, instead of the generic unexpected-condition
                // failure.
                update.Recheck();
                // Recheck runs before the throw, so the updater already reflects the broken
                // install when the UI reacts to this error.
                throw new BridgeException("install_incomplete", e.Message);
            }
        });

        bridge.On("game.isRunning", _ => new { running = gameBoot.IsRunning });

        // ---- session / account ----
        bridge.OnAsync("auth.login", async p =>
        {
            // ReqString treats an empty string as missing, so blank credentials never reach the
            // server. The password is passed as given, not trimmed.
            var username = ReqString(p, "username");
            var password = ReqString(p, "password");
            // Forward the caller's rememberMe (absent → false).
            return new { state = await Translating(
                () => auth.LoginAsync(username, password, RememberMe(p))) };
        });

        bridge.OnAsync("auth.register", async p =>
        {
            var username = ReqString(p, "username");
            var email = ReqString(p, "email");
            var password = ReqString(p, "password");
            // Only the e-mail shape is checked locally. Username and password rules are left to
            // the server.
            if (!LooksLikeEmail(email))
                throw BridgeException.InvalidParams("invalid email");
            return new { state = await Translating(
                () => auth.RegisterAsync(username, email, password,
                    RememberMe(p))) };
        });

        bridge.OnAsync("auth.logout", async _ =>
        {
            await auth.LogoutAsync();
            return null;
        });

        // Needs no login, so the UI can ask for the state while signed out.
        bridge.On("auth.getState", _ => auth.StateView);

        bridge.OnAsync("account.getProfile", _ =>
        {
            RequireLogin(auth);
            // This lambda is not async, so RequireLogin throws synchronously. The caller in
            // HostBridge invokes the handler inside its try, so that still becomes a "forbidden"
            // reply.
            return Translating(() => content.GetProfileAsync(CancellationToken.None));
        });

        bridge.OnAsync("account.getMatches", async _ =>
        {
            RequireLogin(auth);
            // Translating returns object?, so the result is cast back to byte[]. The bytes are
            // passed through as raw JSON without being parsed and re-serialized.
            return new RawJson((byte[])(await Translating(() => content.GetMatchesAsync(CancellationToken.None)))!);
        });

        bridge.OnAsync("account.getStats", async _ =>
        {
            RequireLogin(auth);
            return new RawJson((byte[])(await Translating(() => content.GetStatsAsync(CancellationToken.None)))!);
        });

        bridge.OnAsync("account.getTops", async _ =>
        {
            RequireLogin(auth);
            return new RawJson((byte[])(await Translating(() => content.GetTopsAsync(CancellationToken.None)))!);
        });

        bridge.OnAsync("account.setDisplayName", async p =>
        {
            RequireLogin(auth);
            var wanted = ValidateDisplayName(ReqString(p, "displayName"));
            // The generation is captured before the rename is awaited. This lets AdoptPersona tell
            // whether the session changed while the request was in flight.
            var generation = auth.Generation;
            var update = (GcContentApi.PersonaUpdate)(await Translating(() => content.SetPersonaAsync(wanted, CancellationToken.None)))!;
            auth.AdoptPersona(update.Persona, generation);
            // The name reported back is the one the server returned, not the requested one.
            return new { displayName = update.Persona };
        });

        bridge.OnAsync("account.getMatchDetail", async p =>
        {
            RequireLogin(auth);
            // matchId must be a JSON number that fits in a long. A numeric string is rejected.
            var id = ReqLong(p, "matchId");
            return new RawJson((byte[])(await Translating(() => content.GetMatchDetailAsync(id, CancellationToken.None)))!);
        });

        // ---- content (news) ----
        bridge.OnAsync("news.list", async p =>
        {
            // The refresh is awaited first, but its failure does not fail the request. Cached
            // items are still listed with stale = true.
            var fresh = await news.RefreshAsync(CancellationToken.None);
            return new
            {
                items = news.List(Optional(p, "locale") ?? config.ResolveLocale()),
                stale = !fresh,
            };
        });

        bridge.On("news.get", p =>
        {
            var id = ReqString(p, "id");
            var locale = Optional(p, "locale") ?? config.ResolveLocale();
            var markdown = news.Body(id, locale);
            if (markdown is null)
                throw BridgeException.NotFound("no such article: " + id);
            return new { id, markdown };
        });

        // ---- game client: install details + move ----
        bridge.On("client.getInfo", _ => ClientInfo(install));

        // The moving op. The host engine's
        // transaction discipline gives the UI its per-step progress, all-or-
        // none failure and resumable pending state. Refused while the game
        // is running.
        bridge.OnAsync("client.move", async p =>
        {
            RequireGameStopped(gameBoot);
            // Uses the same validation and normalization as the gameInstallPath setting, so a link
            // is replaced by its local target and trailing separators are dropped.
            var target = ValidateGameInstallPath(
                (p as JsonObject)?["path"]).GetValue<string>();
            try
            {
                await update.MoveInstallAsync(target);
            }
            catch (InstallMover.MoveException e)
            {
                // The mover's own error code is passed to the UI unchanged.
                throw new BridgeException(e.Code, e.Message);
            }
            return new { path = target };
        });

        // ---- assistant (GSI) ----
        // Backend → renderer PUSH events are registered by AssistantService
        // itself, numbered by seq — mapping
        // gsi_connected/gsi_snapshot/status_changed plus the
        // updated→assistant.update projection. assistant.getState returns the
        // last PUBLISHED snapshot (the initial one before the first match):
        // reads and pushes share the engine's single ordered output, so a
        // request can't observe a store ahead of its push.
        bridge.On("assistant.getState", _ =>
            GsiJson.Raw(assistant.CurrentState()));

        // ---- game data (static; built from the install, per definition set) ----
        bridge.OnAsync("assistant.getGameData", async p =>
        {
            var raw = await gameData.GetAsync(
                Optional(p, "locale"),
                DefSet.FromWire(Optional(p, "set")), CancellationToken.None);
            // A missing data set is reported as a normal result, not an error, so the UI can show
            // a fallback.
            return raw is null
                ? new JsonObject { ["unavailable"] = true }
                : new RawJson(raw);
        });
    }

    // ---- helpers ----

    private static object ClientInfo(IInstallLocation install)
    {
        var path = install.Path;
        var installed = InstalledStore.Load(path);
        var (entries, size) = InstalledStore.Totals(installed);
        // With nothing installed, Load yields null and the reply reports version 0 and installed =
        // false.
        return new
        {
            path,
            version = installed?.Version ?? 0,
            entries,
            size,
            installed = installed is not null,
        };
    }

    /// <summary>Gate for operations that need a game account (profile,
    /// history, launch) — <c>forbidden</c> without session.</summary>
    private static void RequireLogin(AuthSession auth)
    {
        if (!auth.LoggedIn)
            throw BridgeException.Forbidden("login required");
    }

    /// <summary>Gate for game-folder mutations that the running game process
    /// must not observe: starting an update or a full verify, or moving the
    /// install.</summary>
    private static void RequireGameStopped(GameBoot gameBoot)
    {
        if (gameBoot.IsRunning)
            throw BridgeException.Forbidden("the game is running");
    }

    /// <summary>Gate for changing the install path: the game must be stopped
    /// and no update may be in progress, otherwise <c>forbidden</c>.</summary>
    private static void RequireIdle(GameBoot gameBoot, UpdateEngine update)
    {
        RequireGameStopped(gameBoot);
        if (update.IsBusy)
            throw BridgeException.Forbidden("an update is in progress: " + update.State);
    }

    /// <summary>Reads the optional camelCase <c>rememberMe</c> param (absent
    /// → false) for login/register. Anything else
    /// — a non-boolean value, a non-object params body — is treated as false
    /// rather than rejected: the field is purely a "keep me signed in"
    /// preference on an otherwise well-formed request, so a malformed
    /// preference never fails a login.</summary>
    internal static bool RememberMe(JsonNode? @params)
    {
        try
        {
            return (@params as JsonObject)?["rememberMe"]?.GetValue<bool>() == true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Translates <see cref="GcApiException"/> into
    /// <see cref="BridgeException"/> carrying the exception's contract error
    /// code.</summary>
    private static async Task<object?> Translating<T>(Func<Task<T>> call)
    {
        try
        {
            // The await must stay inside the try. Returning the task unawaited would let a faulted
            // GcApiException escape untranslated. Other exception types pass through and become
            // "internal".
            return await call();
        }
        catch (GcApiException e)
        {
            throw new BridgeException(e.Code, e.Message);
        }
    }

    /// <summary>Visible-name checks the launcher does itself:
    /// 3–20 code points after trim, no control characters. The aggregator
    /// re-validates; this only catches obvious errors early.</summary>
    internal static string ValidateDisplayName(string raw)
    {
        // Every check applies to the trimmed name, and the trimmed name is what gets sent. "  ab
        // " counts as 2 and is rejected.
        var name = raw.Trim();
        if (name.Length == 0)
            throw BridgeException.InvalidParams("display name must not be blank");
        if (name.Any(char.IsControl))
            throw BridgeException.InvalidParams("display name must not contain control characters");
        // Counts runes rather than UTF-16 units. Three emoji have Length 6 but count as 3, so they
        // pass.
        var length = name.EnumerateRunes().Count();
        if (length < DisplayNameMinCodePoints)
            throw BridgeException.InvalidParams(
                $"display name must be at least {DisplayNameMinCodePoints} characters");
        if (length > DisplayNameMaxCodePoints)
            throw BridgeException.InvalidParams(
                $"display name must be at most {DisplayNameMaxCodePoints} characters");
        return name;
    }

    /// <summary>Very light e-mail shape check — server rules are the authority.</summary>
    internal static bool LooksLikeEmail(string email)
    {
        var atIndex = email.IndexOf('@');
        if (atIndex <= 0 || atIndex != email.LastIndexOf('@') || atIndex == email.Length - 1)
            return false;
        var domain = email[(atIndex + 1)..];
        return domain.Contains('.')
            && !domain.StartsWith('.')
            && !domain.EndsWith('.')
            && !email.Any(char.IsWhiteSpace);
    }

    /// <summary>Setting-specific value validation from the contract — a bad
    /// value is <c>invalid_params</c>, a key not writable from the UI is
    /// <c>forbidden</c>. Returns the value to store (paths normalized).</summary>
    internal static JsonNode ValidateSetting(string key, JsonNode? value)
    {
        // Only these keys are writable from the UI. Any other key is forbidden, even one the
        // config holds.
        return key switch
        {
            "gameInstallPath" => ValidateGameInstallPath(value),
            "autoStart" or "startMinimized" => ValidateBool(key, value),
            _ => throw BridgeException.Forbidden("setting is not writable from the UI: " + key),
        };
    }

    private static JsonNode ValidateBool(string key, JsonNode? value)
    {
        if (value is not JsonValue jv || !jv.TryGetValue(out bool _))
            throw BridgeException.InvalidParams(key + " must be a boolean");
        // The original node is returned, so the stored value is the boolean exactly as received.
        return jv;
    }

    private static JsonNode ValidateGameInstallPath(JsonNode? value)
    {
        // JSON null, a number or a missing value all fail here as "must be a string".
        if (value is not JsonValue jv || !jv.TryGetValue(out string? s))
            throw BridgeException.InvalidParams("gameInstallPath must be a string");
        string full;
        try
        {
            // A relative input is resolved against the process's current directory before the
            // existence check.
            full = Path.GetFullPath(s);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw BridgeException.InvalidParams("gameInstallPath is not a usable path");
        }

        // The \\ prefix rejects UNC shares as well as \\?\ and \\.\ device paths.
        if (s.IndexOfAny(Path.GetInvalidPathChars()) >= 0
            || full.StartsWith(@"\\", StringComparison.Ordinal)
            || !Directory.Exists(full))
        {
            throw BridgeException.InvalidParams("gameInstallPath must be an existing local absolute path");
        }

        // UNC can be hidden behind a reparse point: validate the target of a
        // symlink/junction, not just its lexical path.
        var info = new DirectoryInfo(full).ResolveLinkTarget(returnFinalTarget: true);
        if (info is not null)
        {
            var target = Path.GetFullPath(info.FullName);
            if (target.StartsWith(@"\\", StringComparison.Ordinal)
                || !Directory.Exists(target))
            {
                throw BridgeException.InvalidParams(
                    "gameInstallPath resolves outside the local filesystem");
            }
            // The stored path becomes the resolved target, not the link itself.
            full = target;
        }

        // Collapse trailing separators except for a drive root (C:\).
        if (full.Length > 3)
            full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return JsonValue.Create(full)!;
    }

    internal static string? Optional(JsonNode? @params, string key)
        => (@params as JsonObject)?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static string ReqString(JsonNode? @params, string key)
        => (@params as JsonObject)?[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0
            ? s
            : throw BridgeException.InvalidParams("Missing required string param: " + key);

    private static long ReqLong(JsonNode? @params, string key)
        => (@params as JsonObject)?[key] is JsonValue v && v.TryGetValue<long>(out var n)
            ? n
            : throw BridgeException.InvalidParams("Missing required number param: " + key);

    // ---------------- external URL allowlist ----------------

    private static readonly string[] AllowedHosts =
    {
        "game-portal.example",
        "store.steampowered.com",
        "steamcommunity.com",
        "discord.com",
        "discord.gg",
        "github.com",
    };

    internal static Uri ValidateExternalUrl(string url)
    {
        // Relative URLs and any scheme other than https (http, file, custom schemes) are refused.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw BridgeException.Forbidden("Only absolute https URLs are allowed");
        }

        var host = uri.Host;
        // Matches the exact host or a subdomain of it, case-insensitively. The leading "." keeps
        // "notgithub.com" out while letting "gist.github.com" in. Port and path are not
        // restricted.
        if (!AllowedHosts.Any(h =>
                host.Equals(h, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase)))
        {
            throw BridgeException.Forbidden("Host not in allowlist: " + host);
        }

        return uri;
    }
}

using System.Text;
using System.Text.Json;
using Pelbera.Launcher.Bridge;

namespace Pelbera.Launcher.Tests;

/// <summary>The host's own methods: locale, settings, external links, and the reply frame.</summary>
public class HostTests
{
    [Fact]
    public async Task SetLocale_StoresTheLocaleAndRebuildsTheTray_AndRefusesAnyOther()
    {
        using var h = new Harness(c => c.Set("locale", "en"));

        await h.Bridge.Call("app.setLocale", new { locale = "ru" });
        Assert.Equal("ru", (string?)(await h.Bridge.Call("app.getLocale"))!["locale"]);
        Assert.Equal(1, h.LocaleChanges);

        // Exact match only: no case folding, no region.
        Assert.Equal("invalid_params", await h.Bridge.Refused("app.setLocale", new { locale = "EN" }));
        Assert.Equal("ru", h.Config.GetString("locale"));
        Assert.Equal(1, h.LocaleChanges);
    }

    [Fact]
    public async Task SetSetting_StoresABoolean_AndRefusesReadOnlyKeysAndNonBooleans()
    {
        using var h = new Harness();

        // autoStart goes on through AutoStart.Sync, which must leave a non-Windows system alone.
        await h.Bridge.Call("settings.set", new { key = "autoStart", value = true });
        Assert.True((bool)(await h.Bridge.Call("settings.get", new { key = "autoStart" }))!["value"]!);

        Assert.Equal("forbidden", await h.Bridge.Refused("settings.set", new { key = "apiBaseUrl", value = "https://elsewhere.example/" }));
        Assert.Equal("invalid_params", await h.Bridge.Refused("settings.set", new { key = "startMinimized", value = "yes" }));
        Assert.Null(h.Config.Get("apiBaseUrl"));
        Assert.Null(h.Config.Get("startMinimized"));
    }

    [Fact]
    public async Task SetInstallPath_StoresTheNormalizedFolder_WhichANewConfigReadsFromTheFile()
    {
        // The recheck that follows the change asks a closed local port, not the real CDN.
        using var h = new Harness(c => c.Set("gameCdnBaseUrl", "http://127.0.0.1:9/game/"));
        var target = Directory.CreateDirectory(Path.Combine(h.Dir, "games", "pelbera")).FullName;

        var given = Path.Combine(h.Dir, "games", "missing", "..", "pelbera") + Path.DirectorySeparatorChar;
        await h.Bridge.Call("settings.set", new { key = "gameInstallPath", value = given });

        Assert.Equal(target, new LauncherConfig(Path.Combine(h.Dir, "settings.json")).GetString("gameInstallPath"));
    }

    [Fact]
    public async Task OpenUrl_RefusesAHostOffTheList()
    {
        using var h = new Harness();

        // Ends with an allowed host's name, but is not that host nor a subdomain of it.
        Assert.Equal("forbidden", await h.Bridge.Refused("external.openUrl", new { url = "https://notgithub.com/x" }));
    }

    [Fact]
    public void RawJsonReply_LandsInTheFrameByteForByte()
    {
        // Spacing, a capitalized name and a trailing zero would all change if it were re-serialized.
        var raw = "{\"Matches\": [1, 2.50, {\"k\" : null}]}";

        var frame = JsonSerializer.SerializeToUtf8Bytes(
            new { id = "1", result = new RawJson(Encoding.UTF8.GetBytes(raw)) }, TestBridge.FrameOptions);

        Assert.Equal("{\"id\":\"1\",\"result\":" + raw + "}", Encoding.UTF8.GetString(frame));
    }
}

using Pelbera.Shared;

namespace Pelbera.Launcher.Update;

/// <summary>Where each package comes from, which key must sign it, and where it goes.</summary>
public sealed class UpdateSettings
{
    public required string UiBaseUrl { get; init; }
    public required string GameBaseUrl { get; init; }
    public required string ShellBaseUrl { get; init; }
    public required byte[] TrustKey { get; init; }
    public string? UiInstallPath { get; init; }
    public required string GameInstallPath { get; init; }

    /// <summary>Base URLs from the config, else the launcher's CDN; the trust root unless the config
    /// names another public key (base64).</summary>
    public static UpdateSettings FromConfig(LauncherConfig config) => new()
    {
        UiBaseUrl = config.GetString("uiCdnBaseUrl") ?? "https://cdn.launcher-host.example/ui/",
        GameBaseUrl = config.GetString("gameCdnBaseUrl") ?? "https://cdn.launcher-host.example/game/",
        ShellBaseUrl = config.GetString("shellCdnBaseUrl") ?? "https://cdn.launcher-host.example/shell/",
        TrustKey = config.GetString("trustKey") is { } key ? Convert.FromBase64String(key) : TrustRoot.PublicKey,
        UiInstallPath = LauncherPaths.Web,
        GameInstallPath = new ConfigInstallLocation(config).Path,
    };
}

using System.Globalization;

namespace Pelbera.Launcher.Boot;

/// <summary>The Steam-API emulator's per-machine settings, written beside the game's
/// <c>steam_api64.dll</c> before each start: who the player is (<c>steam_settings/configs.user.ini</c>)
/// and which app runs (<c>steam_appid.txt</c>). The packages leave these out (Categorizer).</summary>
public sealed class GbeAssets
{
    /// <summary>The app id the emulator reports; the game needs one, any fixed value serves.</summary>
    public const uint AppId = 480;

    public void Write(string dllDir, string persona, ulong steamId)
    {
        var settings = Directory.CreateDirectory(Path.Combine(dllDir, "steam_settings")).FullName;
        File.WriteAllText(Path.Combine(settings, "configs.user.ini"),
            $"[user::general]\naccount_name={persona}\naccount_steamid={steamId.ToString(CultureInfo.InvariantCulture)}\n");
        File.WriteAllText(Path.Combine(dllDir, "steam_appid.txt"), AppId.ToString(CultureInfo.InvariantCulture));
    }
}

using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Pelbera.Launcher.Shell;

/// <summary>The per-user start-at-login entry (HKCU\...\Run), kept in step with the
/// <c>autoStart</c> and <c>startMinimized</c> settings.</summary>
public static class AutoStart
{
    /// <summary>The argument the login entry starts the launcher with when it should stay in the tray.</summary>
    public const string MinimizedArg = "--minimized";

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Pelbera Launcher";

    /// <summary>Writes the entry when autoStart is on, removes it otherwise. Does nothing off Windows.</summary>
    public static void Sync(LauncherConfig config)
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } exe) return;
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        if (Flag(config, "autoStart"))
            run.SetValue(ValueName, $"\"{exe}\"" + (Flag(config, "startMinimized") ? " " + MinimizedArg : ""));
        else
            run.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    public static bool IsMinimizedArg(string arg) => string.Equals(arg, MinimizedArg, StringComparison.OrdinalIgnoreCase);

    // Absent or not a boolean counts as off.
    private static bool Flag(LauncherConfig config, string key) =>
        config.Get(key) is JsonValue v && v.TryGetValue(out bool on) && on;
}

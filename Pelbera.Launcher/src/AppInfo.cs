using System.Diagnostics;
using Pelbera.Launcher.Update;

namespace Pelbera.Launcher;

/// <summary>Versions reported by app.getVersion.</summary>
public static class AppInfo
{
    /// <summary>The running program's file version.</summary>
    public static string Shell =>
        Environment.ProcessPath is { } exe && FileVersionInfo.GetVersionInfo(exe).FileVersion is { Length: > 0 } v ? v : "0";

    /// <summary>The UI package version recorded in the Web folder, "0" when none is.</summary>
    public static string Ui => (InstalledStore.Load(LauncherPaths.Web)?.Version ?? 0).ToString();
}

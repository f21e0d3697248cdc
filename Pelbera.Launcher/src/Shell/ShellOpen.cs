using System.Diagnostics;

namespace Pelbera.Launcher.Shell;

/// <summary>Hands a URL to the system's default browser.</summary>
public static class ShellOpen
{
    public static void Url(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}

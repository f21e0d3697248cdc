using System.Diagnostics;

namespace Pelbera.Launcher.Boot;

/// <summary>Start-up timeline: one line per mark, with the time since the process started.</summary>
public static class BootLog
{
    private static readonly Stopwatch Since = Stopwatch.StartNew();
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(LauncherPaths.Root, "boot.log");

    public static void Mark(string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(LauncherPaths.Root);
                File.AppendAllText(FilePath, $"{Since.ElapsedMilliseconds,7} ms  {text}{Environment.NewLine}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Diagnostics only; a missing log never stops the launcher.
        }
    }
}

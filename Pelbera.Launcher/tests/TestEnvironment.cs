using System.Runtime.CompilerServices;

namespace Pelbera.Launcher.Tests;

/// <summary>Points the user's local application data (LauncherPaths.Root) at a temporary folder
/// before any test runs, so no test writes into the real user's folders.</summary>
internal static class TestEnvironment
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "pelbera-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Home);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Home, recursive: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        };
    }

    /// <summary>A new empty folder under the test home.</summary>
    public static string NewDir(string name)
    {
        var dir = Path.Combine(Home, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}

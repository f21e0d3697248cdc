namespace Pelbera.Launcher.Update;

/// <summary>Where the game is installed.</summary>
public interface IInstallLocation
{
    string Path { get; }

    void Set(string path);
}

/// <summary>The configured <c>gameInstallPath</c>, else the default install folder.</summary>
public sealed class ConfigInstallLocation(LauncherConfig config) : IInstallLocation
{
    public string Path => config.GetString("gameInstallPath") ?? InstallDefaults.GameFolder;

    public void Set(string path) => config.Set("gameInstallPath", path);
}

/// <summary>A path that never changes but by <see cref="Set"/>.</summary>
public sealed class FixedInstallLocation(string path) : IInstallLocation
{
    public string Path { get; private set; } = path;

    public void Set(string path) => Path = path;
}

public static class InstallDefaults
{
    /// <summary>The game folder when the config names none.</summary>
    public static string GameFolder => System.IO.Path.Combine(LauncherPaths.Root, "game");

    /// <summary>Whether a file can be created in <paramref name="dir"/>.</summary>
    public static bool IsWritable(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var probe = System.IO.Path.Combine(dir, ".write-probe-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

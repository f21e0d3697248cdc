using Pelbera.Launcher.Update;

namespace Pelbera.Launcher;

/// <summary>
/// The web content + the folders it's served from, and the first-boot materialize that
/// turns the bundled copy into the working folder.
/// </summary>
public static class WebContent
{
    /// <summary>The host the web content is served under.</summary>
    public const string VirtualHost = "app.pelbera";

    // Shape of a built UI folder
    public static bool Exists(string folder) => File.Exists(Path.Combine(folder, "index.html"));

    /// <summary>Materializes the bundled copy when there is one; null otherwise.</summary>
    public static string? TryMaterialize()
    {
        // Without a bundle there is nothing to materialize. The caller gets null and shows no UI.
        if (!Exists(LauncherPaths.BundledWeb)) return null;
        return Materialize();
    }

    /// <summary>
    /// Copies the bundled web layer into the working folder, refreshing every file that is
    /// missing there, differs in size or is older, and returns the working folder.
    /// </summary>
    public static string Materialize()
    {
        var bundledWeb = LauncherPaths.BundledWeb;
        var web = LauncherPaths.Web;
        if (!Directory.Exists(bundledWeb))
            throw new DirectoryNotFoundException(
                $"No web bundle found at '{bundledWeb}'. Run the web build first (see release).");

        Directory.CreateDirectory(web);
        // Directories are created first, including empty ones, so every file copy below has a
        // parent.
        foreach (var dir in Directory.EnumerateDirectories(bundledWeb, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(web, Path.GetRelativePath(bundledWeb, dir)));
        var changed = false;
        foreach (var src in Directory.EnumerateFiles(bundledWeb, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(web, Path.GetRelativePath(bundledWeb, src));
            var srcInfo = new FileInfo(src);
            var destInfo = new FileInfo(dest);
            // A working file that is newer and the same size is kept. Files that exist only in the
            // working folder are never removed.
            if (!destInfo.Exists || destInfo.Length != srcInfo.Length || destInfo.LastWriteTimeUtc < srcInfo.LastWriteTimeUtc)
            {
                File.Copy(src, dest, overwrite: true);
                changed = true;
            }
        }

        // A materialize that wrote anything means the served web content is no longer exactly
        // what the recorded pack manifest describes. Drop the installed record so the next
        // check sees no installed record at all.
        if (changed)
            PackageSync.TryDeleteFile(InstalledStore.PathFor(web));

        // Returned even when nothing changed, so the working folder is served as is.
        return web;
    }

    /// <summary>
    /// Deletes pre-cache files a previous version left in the working folder — nothing reads
    /// them any more (in particular old `icons/` art).
    /// </summary>
    public static void PruneLegacyAssets()
    {
        try
        {
            var legacyIcons = Path.Combine(LauncherPaths.Web, "icons");
            // Recursive delete. A locked or denied file leaves the folder behind until the next
            // session tries again.
            if (Directory.Exists(legacyIcons)) Directory.Delete(legacyIcons, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

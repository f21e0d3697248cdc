namespace Pelbera.Launcher.Update;

/// <summary>
/// Moves the game install to another folder, all or nothing: every file is copied with byte
/// progress, and the source is removed only once all of them have landed.
/// </summary>
public static class InstallMover
{
    /// <summary>A refused move; <see cref="Code"/> is the error code the page receives.</summary>
    public sealed class MoveException(string code, string message) : Exception(message)
    {
        public string Code { get; } = code;
    }

    /// <summary>
    /// Moves <paramref name="source"/> into <paramref name="target"/>, which must be empty and not
    /// inside the source. A failure or a cancel removes what was copied and leaves the source as it
    /// was.
    /// </summary>
    public static void Move(string source, string target, Action<long, long> progress, CancellationToken ct)
    {
        source = Path.GetFullPath(source);
        target = Path.GetFullPath(target);
        // GetRelativePath compares as the platform does; "." is the source itself.
        var rel = Path.GetRelativePath(source, target);
        if (!(rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(rel)))
            throw new MoveException("invalid_params", "the target folder is inside the current install");
        var existed = Directory.Exists(target);
        if (existed && Directory.EnumerateFileSystemEntries(target).Any())
            throw new MoveException("invalid_params", "the target folder is not empty");

        // Nothing installed yet moves as an empty folder.
        var files = Directory.Exists(source) ? Directory.GetFiles(source, "*", SearchOption.AllDirectories) : [];
        var total = files.Sum(f => new FileInfo(f).Length);
        long done = 0;
        try
        {
            Directory.CreateDirectory(target);
            var buffer = new byte[1 << 20];
            foreach (var file in files)
            {
                var dest = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                using var from = File.OpenRead(file);
                using var to = File.Create(dest);
                int read;
                while ((read = from.Read(buffer)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    to.Write(buffer, 0, read);
                    progress(done += read, total);
                }
            }
        }
        catch
        {
            // The target goes back to how it was found: empty, or absent.
            if (!existed)
                PackageSync.TryDeleteDir(target);
            else
            {
                foreach (var dir in Directory.GetDirectories(target))
                    PackageSync.TryDeleteDir(dir);
                foreach (var file in Directory.GetFiles(target))
                    PackageSync.TryDeleteFile(file);
            }
            throw;
        }
        PackageSync.TryDeleteDir(source);
    }
}

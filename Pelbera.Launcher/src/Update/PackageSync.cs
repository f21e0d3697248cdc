using Pelbera.Launcher.Boot;
using Pelbera.Shared;

namespace Pelbera.Launcher.Update;

/// <summary>
/// Brings a folder to the latest package: each object is downloaded once, decompressed and checked
/// outside the install root, then the staged files go to the <see cref="Applier"/>.
/// </summary>
public sealed class PackageSync(CdnClient cdn)
{
    /// <summary>Download progress: a file the current object is for, and compressed bytes done of
    /// the plan's total.</summary>
    public delegate void Progress(string file, long done, long total);

    /// <summary>
    /// Resolves the package, refuses a rollback, and applies what the folder lacks. False on any
    /// failure or cancel, logged, so the caller goes on with what is on disk.
    /// </summary>
    public async Task<bool> TrySyncAsync(string baseUrl, PackageType type, byte[] trustKey, string localPath, CancellationToken ct, Progress? report = null)
    {
        try
        {
            var resolved = await cdn.ResolveAsync(baseUrl, type, trustKey, ct);
            var state = InstalledStore.Load(localPath);
            if (UpdateFreshness.Check(state, resolved.Manifest) is { } refused)
                throw new UpdateException(refused);
            var plan = Differ.Quick(state, resolved.Manifest, localPath);
            if (!plan.IsEmpty)
                await DownloadApplyAsync(resolved, plan, localPath, report, ct);
            return true;
        }
        catch (Exception e)
        {
            BootLog.Mark($"{ManifestFormat.PackageName(type)} sync failed: {e.GetType().Name}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Downloads each object of the plan once into a staging folder beside the install, decompresses
    /// it there, checks its SHA-256 against its name, and hands the staged files to
    /// <see cref="Applier.Apply"/>. The staging folder is removed afterwards, whatever happened.
    /// </summary>
    public async Task DownloadApplyAsync(CdnClient.Resolved resolved, UpdatePlan plan, string installPath, Progress? report, CancellationToken ct)
    {
        var staging = StagingDirFor(installPath);
        // A leftover from an interrupted run is discarded; its objects are fetched again.
        TryDeleteDir(staging);
        Directory.CreateDirectory(staging);
        try
        {
            var staged = new Dictionary<string, string>();
            var total = plan.DownloadBytes;
            long done = 0;
            foreach (var files in plan.Apply.GroupBy(f => f.Sha256))
            {
                var (sha, file) = (files.Key, files.First().Path);
                // Staged files are named by count, not by the manifest's sha, so no name from the
                // package ever becomes a local path.
                var packed = Path.Combine(staging, staged.Count + ".zst");
                var raw = Path.Combine(staging, staged.Count.ToString());
                var before = done;
                await cdn.DownloadObjectAsync(resolved, sha, packed, n => report?.Invoke(file, before + n, total), ct);
                done = before + new FileInfo(packed).Length;
                if (!string.Equals(Zstd.DecompressToFile(packed, raw), sha, StringComparison.OrdinalIgnoreCase))
                    throw new UpdateException($"object {sha} for {file} does not match its name");
                File.Delete(packed);
                staged[sha] = raw;
            }
            Applier.Apply(resolved.Manifest, plan, installPath, staged);
        }
        finally
        {
            TryDeleteDir(staging);
        }
    }

    public static void TryDeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static void TryDeleteDir(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>A sibling of the install root: outside it, yet on its volume, so staged files move
    /// in rather than being copied.</summary>
    static string StagingDirFor(string installPath)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installPath));
        // A drive root has no sibling; its staging goes under the launcher's own folder.
        return Path.GetDirectoryName(full) is { } parent
            ? Path.Combine(parent, "." + Path.GetFileName(full) + ".staging")
            : Path.Combine(LauncherPaths.Root, "staging");
    }
}

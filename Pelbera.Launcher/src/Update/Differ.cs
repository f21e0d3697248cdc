using Pelbera.Shared;

namespace Pelbera.Launcher.Update;

/// <summary>Works out what an install needs from a manifest.</summary>
public static class Differ
{
    /// <summary>
    /// From the record and file sizes alone: files that are new, changed, missing or of another size
    /// on disk, and the recorded files the manifest no longer lists. A Once file is only put back when
    /// it is missing.
    /// </summary>
    public static UpdatePlan Quick(InstalledState? state, Manifest manifest, string installPath)
    {
        var recorded = (state?.Files ?? []).ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        var apply = new List<ManifestFile>();
        foreach (var file in manifest.Files)
        {
            var disk = new FileInfo(DestOf(installPath, file.Path));
            if (file.Category == FileCategory.Once)
            {
                if (!disk.Exists) apply.Add(file);
                continue;
            }
            if (!disk.Exists || disk.Length != file.Size
                || !recorded.TryGetValue(file.Path, out var was) || !string.Equals(was.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase))
                apply.Add(file);
        }
        var listed = manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new UpdatePlan { Apply = apply, Delete = recorded.Keys.Where(p => !listed.Contains(p)).ToList() };
    }

    /// <summary>Hashes every file the manifest lists: what is missing or differs.</summary>
    public static UpdatePlan FullVerify(Manifest manifest, string installPath, Action<int, int> progress, CancellationToken ct)
    {
        var apply = new List<ManifestFile>();
        var done = 0;
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var disk = new FileInfo(DestOf(installPath, file.Path));
            if (!disk.Exists
                || file.Category != FileCategory.Once
                   && (disk.Length != file.Size || !string.Equals(Hashing.Sha256HexOfFile(disk.FullName), file.Sha256, StringComparison.OrdinalIgnoreCase)))
                apply.Add(file);
            progress(++done, manifest.Files.Count);
        }
        return new UpdatePlan { Apply = apply, Delete = [] };
    }

    /// <summary>The recorded files that are not on disk.</summary>
    public static IReadOnlyList<InstalledFile> Missing(InstalledState state, string installPath) =>
        state.Files.Where(f => !File.Exists(DestOf(installPath, f.Path))).ToList();

    /// <summary>Where a package path lands under the install; an unsafe path is refused.</summary>
    public static string DestOf(string installPath, string relPath) =>
        Hashing.IsSafeRelativePath(relPath)
            ? Fs.LocalPath(installPath, relPath)
            : throw new UpdateException($"unsafe path in package: '{relPath}'");
}

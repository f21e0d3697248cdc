using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelbera.Shared;

namespace Pelbera.Launcher.Update;

/// <summary>
/// Applies a classified plan. Files move in atomically (temp + move-over), so an
/// interrupted update never leaves a half-written file and a retry just redoes the
/// same files; the installed record is the last write, committed only once every file
/// has landed.
/// </summary>
public static class Applier
{
    /// <summary>
    /// Writes every `apply` file to its RELATIVE on-disk path, then removes `delete`
    /// paths, then saves the installed record. `stagedRaw` maps sha → the verified
    /// staged file.
    /// </summary>
    /// <param name="stagedRaw">sha -> staged file</param>
    public static void Apply(
        Manifest manifest, UpdatePlan plan, string installPath,
        IReadOnlyDictionary<string, string> stagedRaw)
    {
        // Remaining applies per staged blob: several files may share one blob, and the staged
        // copy is moved in by the last of them and copied for the others.
        var remaining = plan.Apply.GroupBy(static f => f.Sha256)
                                  .ToDictionary(static g => g.Key, static g => g.Count());

        // Apply
        foreach (var file in plan.Apply)
        {
            // Files already placed stay in place. Because the installed record is not saved, a
            // retry redoes them.
            if (!stagedRaw.TryGetValue(file.Sha256, out var staged))
                throw new UpdateException($"internal: no staged object for {file.Path}");

            // The count is decremented before the comparison. Example: three files sharing one
            // blob give copy, copy, then a move on the third.
            PlaceAtomic(staged, Differ.DestOf(installPath, file.Path), consumeSource: --remaining[file.Sha256] == 0);
        }

        // Remove
        if (plan.Delete.Count > 0)
        {
            // Case-insensitive, so a path listed in both Apply and Delete ends up present with its
            // new content.
            var applied = plan.Apply.Select(f => f.Path).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            foreach (var path in plan.Delete)
            {
                if (applied.Contains(path)) continue;
                PackageSync.TryDeleteFile(Differ.DestOf(installPath, path));
            }
        }

        // Written last: an interrupted apply leaves the previous record and the update runs again.
        InstalledStore.Save(InstalledStore.FromManifest(manifest, installPath));
    }

    /// <summary>
    /// Places a file at its destination: the source is moved to a temp file when it is
    /// consumed, copied otherwise, and the temp file then replaces the destination.
    /// </summary>
    private static void PlaceAtomic(string src, string dest, bool consumeSource)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // The temp file sits beside dest on the same volume, so the final move replaces dest in
        // one step. A leftover .part from an interrupted run is overwritten.
        var temp = dest + ".part";
        if (consumeSource) File.Move(src, temp, overwrite: true);
        else File.Copy(src, temp, overwrite: true);
        File.Move(temp, dest, overwrite: true);
    }
}

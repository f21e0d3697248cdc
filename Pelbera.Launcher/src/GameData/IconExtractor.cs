using System.Collections.Concurrent;

using Pelbera.Launcher.Boot;
using Pelbera.Launcher.GameData.Formats;

namespace Pelbera.Launcher.GameData;

/// <summary>
/// Turns the game's own <c>vtex_c</c> art into PNGs under one directory, and reports what it wrote.
/// </summary>
/// <remarks>
/// Whole folders under <c>panorama/images</c> are extracted rather than a list of every referenced name, so a mod update that ships
/// new art needs no code change to appear. Only the stars are taken by name.
/// </remarks>
internal static class IconExtractor
{
    /// <summary>
    /// Folder under <c>panorama/images</c>, name under the output directory, and an explicit file list or <c>null</c> for all of them.
    /// </summary>
    private static readonly (string Folder, string Out, string[]? Names)[] Sets =
    [
        (GameFiles.HeroIcons, "heroes", null),
        (GameFiles.ItemIcons, "items", null),
        (GameFiles.SynergyIcons, "synergies", null),
        (GameFiles.SynergyCapsuleIcons, "capsules", null),
        (GameFiles.SpellIcons, "spellicons", null),
        (GameFiles.RankIcons, "ranks", null),
        (GameFiles.UnderlordIcons, "pelbera", null),
        (GameFiles.HudIcons, "stars", GameFiles.StarIcons),
    ];

    /// <summary>
    /// Every icon written, by the single key <see cref="Key"/> builds.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Extract(VpkArchive vpk, string destination)
    {
        // Concurrent because the parallel workers add to it; case-insensitive like IndexOf.
        var index = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var files = new List<(string Path, string Folder)>();

        foreach (var (folder, @out, names) in Sets)
        {
            // Every output folder exists before the parallel loop, so workers only write files.
            Directory.CreateDirectory(Path.Combine(destination, @out));
            // Names are compared after BaseName, so "star_rank1_png.vtex_c" matches "star_rank1".
            var matching = vpk.ListDirectory(folder).Where(path => names is null || names.Contains(BaseName(path), StringComparer.OrdinalIgnoreCase));
            files.AddRange(matching.Select(path => (path, @out)));
        }

        // One core is left free, and Math.Max keeps a single-core machine at one worker.
        Parallel.ForEach(files, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) }, item =>
        {
            var name = BaseName(item.Path);
            try
            {
                var bytes = vpk.Read(item.Path);
                var image = VtexReader.Read(bytes);
                File.WriteAllBytes(Path.Combine(destination, item.Folder, name + ".png"), image.ToPng());
                // An entry is added only after its PNG is written, so every index value names an
                // existing file.
                index[Key(item.Folder, name)] = Relative(item.Folder, name);
            }
            // Content we cannot decode is skipped and logged rather than taking the whole catalog down.
            // Everything else is a real fault that must surface rather than produce a silently empty icon tree.
            catch (Exception error) when (error is InvalidDataException or NotSupportedException or FileNotFoundException)
            {
                BootLog.Mark($"gamedata: skipped {item.Folder}/{name} — {error.Message}");
            }
        });
        return index;
    }

    /// <summary>The only place an index key is spelled out.</summary>
    public static string Key(string folder, string name) => folder + "/" + name;

    /// <summary>
    /// The icon's path relative to the icon tree, composed from <see cref="Key"/> so the two cannot disagree.
    /// </summary>
    public static string Relative(string folder, string name) => Key(folder, name) + ".png";

    public static string BaseName(string vpkPath)
    {
        var name = Path.GetFileNameWithoutExtension(vpkPath.AsSpan());
        // Example: "axe_png.vtex_c" loses ".vtex_c" and then "_png", giving "axe". The suffix
        // check is case-sensitive.
        return name.EndsWith("_png", StringComparison.Ordinal) || name.EndsWith("_psd", StringComparison.Ordinal) ? name[..^4].ToString() : name.ToString();
    }
}

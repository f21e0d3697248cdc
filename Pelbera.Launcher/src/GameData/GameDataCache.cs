using System.Text;
using System.Text.Json;
using Pelbera.Launcher.GameData.Formats;
using Pelbera.Launcher.Update;
using Pelbera.Shared;

namespace Pelbera.Launcher.GameData;

/// <summary>
/// Owns the two artifacts the page consumes — the icon tree and the catalog JSON — and the fingerprint under which both live.
/// The fingerprint is taken over the inputs' own identities, so a patched VPK or an install at a new path misses the cache and rebuilds;
/// nothing about the contents is inspected.
/// </summary>
/// <remarks>
/// Each interface language and definition set is a separate catalog file under the same fingerprint. The schema version rides in the fingerprint,
/// so a change to the catalog shape rebuilds transparently. Sweeping removes every other generation.
/// </remarks>
internal static class GameDataCache
{
    /// <summary>
    /// Bumped when the catalog's shape or meaning changes without any game file changing.
    /// It is part of the fingerprint, so such a change rebuilds the artifacts.
    /// </summary>
    public const int SchemaVersion = 8;

    /// <summary>
    /// Identifies everything the artifacts are derived from: the install path and the size and last write time of every VPK chunk,
    /// definition script and localisation file.
    /// A missing input is rendered as <c>name:-</c>, so its absence is part of the fingerprint.
    /// </summary>
    public static string Fingerprint(string install)
    {
        // Each input adds "name:length:ticks", so a patch that rewrites a file changes at least
        // its write time. A missing file adds "name:-" rather than being dropped.
        string Stat(string path)
        {
            var info = new FileInfo(path);
            return info.Exists ? $"{info.Name}:{info.Length}:{info.LastWriteTimeUtc.Ticks}" : Path.GetFileName(path) + ":-";
        }

        // The schema version comes first and the full path is lower-cased, so "C:\Games" and
        // "c:\games" share one generation, while moving the install gives a new one.
        var sb = new StringBuilder().Append('v').Append(SchemaVersion).Append('\n').Append(Path.GetFullPath(install).ToLowerInvariant()).Append('\n');
        // VpkSet returns the chunks already sorted, so the line order, and with it the hash, does
        // not depend on listing order.
        foreach (var vpk in GameFiles.VpkSet(install)) sb.Append(Stat(vpk)).Append('\n');
        foreach (var def in GameFiles.CatalogDefs) sb.Append(Stat(GameFiles.Def(install, def))).Append('\n');
        foreach (var language in GameFiles.Languages) sb.Append(Stat(GameFiles.UiLocalization(install, language))).Append('\n');
        // Only the first 16 hex characters (64 bits) are kept. They name the icon directory and
        // prefix every catalog file.
        return Hashing.Sha256Hex(Encoding.UTF8.GetBytes(sb.ToString()))[..16];
    }

    /// <summary>The icon tree for one generation.</summary>
    public static string IconDirectory(string fingerprint) => Path.Combine(LauncherPaths.GameDataIcons, fingerprint);

    /// <summary>The catalog JSON for one generation, one interface language and one definition set.</summary>
    public static string CatalogFile(string fingerprint, string language, DefinitionSet set) =>
        Path.Combine(LauncherPaths.GameDataCatalog, $"{fingerprint}-{language}-{DefSet.Name(set)}.json");

    /// <summary>
    /// The catalog JSON for <paramref name="locale"/>, building it and the fingerprint's icon set first when neither exists yet.
    /// </summary>
    /// <exception cref="FileNotFoundException">The install does not look complete.</exception>
    /// <remarks>
    /// Served from disk only when both the catalog file and the generation's icon tree exist.
    /// </remarks>
    public static byte[] GetOrBuild(string install, string locale, DefinitionSet set)
    {
        var fingerprint = Fingerprint(install);
        var language = GameFiles.GameLanguage(locale);
        var catalog = CatalogFile(fingerprint, language, set);
        // A catalog without its icon tree is not served, because its icon paths would point into a
        // missing tree. That case rebuilds both.
        if (File.Exists(catalog) && Directory.Exists(IconDirectory(fingerprint))) return File.ReadAllBytes(catalog);
        // This is checked only on a miss, so a generation already on disk keeps being served even
        // if the install later looks incomplete.
        if (!GameFiles.LooksComplete(install)) throw new FileNotFoundException($"'{install}' does not look like a complete game install.");

        var built = Build(install, fingerprint, language, set);
        Fs.WriteAtomic(catalog, built);
        return built;
    }

    private static byte[] Build(string install, string fingerprint, string language, DefinitionSet set)
    {
        // The archive stays open across both steps because the catalog also reads the ability
        // strings from it.
        using var vpk = VpkArchive.Open(GameFiles.Vpk(install));
        var icons = PublishIcons(vpk, fingerprint);
        return Serialize(BuildCatalog(vpk, install, language, set, icons, fingerprint));
    }

    internal static byte[] Serialize(GameCatalog catalog) => JsonSerializer.SerializeToUtf8Bytes(catalog, Json);

    /// <summary>Everything the page reads, for one install and one interface language — the part of a cache miss that is not icon decoding.</summary>
    public static GameCatalog BuildCatalog(VpkArchive vpk, string install, string language, DefinitionSet set, IReadOnlyDictionary<string, string> icons, string fingerprint)
    {
        var strings = new LocalizationTable(
            LocalizationKeyValues.ReadFlat(File.ReadAllBytes(GameFiles.UiLocalization(install, language))),
            LocalizationKeyValues.ReadFlat(vpk.Read(GameFiles.AbilityLocalizationInVpk(language))));

        var source = new CatalogBuilder(
            DefSet.Load(File.ReadAllBytes(GameFiles.Def(install, "units")), set),
            DefSet.Load(File.ReadAllBytes(GameFiles.Def(install, "items")), set),
            DefSet.Load(File.ReadAllBytes(GameFiles.Def(install, "synergies")), set),
            DefSet.Load(File.ReadAllBytes(GameFiles.Def(install, "abilities")), set),
            DefSet.Load(File.ReadAllBytes(GameFiles.Def(install, "underlord_builds")), set),
            strings, icons);

        return source.Build(SchemaVersion, fingerprint, language);
    }

    /// <summary>
    /// Extracts the icons once per fingerprint and publishes them by moving a complete directory into place, so no reader can see a half-written tree.
    /// A rename that loses the race to a concurrent extraction of the same generation is the winner's tree by construction — same fingerprint, same inputs, same bytes — and the loser's copy is simply discarded.
    /// </summary>
    private static IReadOnlyDictionary<string, string> PublishIcons(VpkArchive vpk, string fingerprint)
    {
        var destination = IconDirectory(fingerprint);
        if (Directory.Exists(destination)) return IndexOf(destination);

        // Staging sits beside the final directory, so Directory.Move is a rename within one
        // volume. The random suffix keeps concurrent extractions apart.
        var staging = Path.Combine(LauncherPaths.GameDataIcons, ".tmp-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(LauncherPaths.GameDataIcons);
        Directory.CreateDirectory(staging);
        try
        {
            var index = IconExtractor.Extract(vpk, staging);
            try { Directory.Move(staging, destination); }
            // Another extraction finished the identical generation between our check and our rename; its tree is equivalent.
            catch (IOException) when (Directory.Exists(destination)) { }
            // The index built in staging stays valid after the move because its values are
            // relative to the tree root.
            return index;
        }
        finally { TryDelete(staging); }
    }

    /// <summary>Re-derives the index for an already-published tree, so a hit does not re-list the VPK.</summary>
    internal static IReadOnlyDictionary<string, string> IndexOf(string directory)
    {
        // Keys are looked up case-insensitively, the same as the index Extract builds.
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(directory, "*.png", SearchOption.AllDirectories))
        {
            // Only the immediate parent folder is used, e.g. "<tree>/heroes/axe.png" gives key
            // "heroes/axe" and path "heroes/axe.png". This matches the one-level layout Extract
            // writes.
            var folder = Path.GetFileName(Path.GetDirectoryName(file))!;
            var name = Path.GetFileNameWithoutExtension(file);
            index[IconExtractor.Key(folder, name)] = IconExtractor.Relative(folder, name);
        }
        return index;
    }

    /// <summary>
    /// Removes every artifact except the current generation's: every foreign icon directory, every foreign catalog JSON.
    /// </summary>
    public static void SweepStale(string install)
    {
        // Only these I/O and path errors are logged and swallowed; any other exception reaches the
        // caller.
        try { Sweep(Fingerprint(install)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Boot.BootLog.Mark($"gamedata: sweep skipped — {error.Message}");
        }
    }

    private static void Sweep(string keepFingerprint)
    {
        if (Directory.Exists(LauncherPaths.GameDataIcons))
        {
            // Every directory not named exactly after the fingerprint is deleted, ".tmp-" staging
            // directories included.
            foreach (var dir in Directory.EnumerateDirectories(LauncherPaths.GameDataIcons))
                if (!string.Equals(Path.GetFileName(dir), keepFingerprint, StringComparison.OrdinalIgnoreCase)) TryDelete(dir);
        }

        if (Directory.Exists(LauncherPaths.GameDataCatalog))
        {
            // Catalog names begin with the fingerprint, so a prefix match keeps every language and
            // definition set of the current generation.
            foreach (var file in Directory.EnumerateFiles(LauncherPaths.GameDataCatalog, "*.json"))
                if (!Path.GetFileName(file).StartsWith(keepFingerprint, StringComparison.OrdinalIgnoreCase)) TryDelete(file);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // A path that is not an existing file falls through to the directory delete. A file
            // that cannot be deleted is left in place.
            if (File.Exists(path))
            {
                File.Delete(path);
                return;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return; }
        PackageSync.TryDeleteDir(path);
    }

    /// <summary>
    /// Web defaults with relaxed escaping, so localised text is written without escaping its non-ASCII characters.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}

using DotNet.Globbing;

namespace Pelbera.Shared;

/// <summary>
/// File-category rules. The default rule set covers the content/tool tree; callers may pass extra
/// pattern+category rows to <see cref="Categorizer(IEnumerable{ValueTuple{string, FileCategory}})"/>.
///
/// Matching is case-insensitive and forward-slash normalized (paths from a Windows tree are '\\' separated
/// and case-insensitive). Glob semantics (<c>**</c>) come from DotNet.Globbing.
/// Among matching rules the highest category rank wins; rule order does not decide.
/// </summary>
public sealed class Categorizer
{
    // Private glob rule table: pattern + the category it assigns.
    // ------------------------------------------------------------------
    // Category semantics:
    //   Normal    — content/tools; packaged.
    //   Critical  — engine/launcher helpers; packaged.
    //   Once      — loose files; packaged.
    //   Ignored   — present locally, NOT distributed (saves, logs, caches).
    //   Excluded  — personal/user state; NOT distributed.

    private static readonly (string Pattern, FileCategory Cat)[] Defaults = [
        // Excluded — user state, keys, identity. Never packaged. Excluded is the highest
        //            rank, so these outrank every other matching rule.
        ("**/user_[0-9]*.vcfg",            FileCategory.Excluded),
        ("**/user_keys_[0-9]*.vcfg",       FileCategory.Excluded),
        ("**/dackeys_personal.lst",        FileCategory.Excluded),
        ("**/gamestate_integration_pelbera.cfg", FileCategory.Excluded),

        // ExcludedBootConfig: boot.vcfg, launch.vcfg, machine.vcfg, machine_convars.vcfg,
        //                    video.txt, steam_appid.txt.
        ("**/cfg/boot.vcfg",            FileCategory.Excluded),
        ("**/cfg/launch.vcfg",          FileCategory.Excluded),
        ("**/cfg/machine.vcfg",         FileCategory.Excluded),
        ("**/cfg/machine_convars.vcfg", FileCategory.Excluded),
        ("**/cfg/video.txt",            FileCategory.Excluded),
        ("**/bin/win64/steam_appid.txt", FileCategory.Excluded),

        // Ignored — present locally, not distributed.
        ("**/console*.log",       FileCategory.Ignored),
        ("**/*.cache",            FileCategory.Ignored),
        ("**/*.soc",              FileCategory.Ignored),
        ("**/*.tmp",              FileCategory.Ignored),
        ("**/SAVE/**",            FileCategory.Ignored),
        ("**/saves/**",           FileCategory.Ignored),

        // Critical — engine/launcher files.
        ("**/*.vpk",                  FileCategory.Critical),
        ("bin/win64/*.dll",           FileCategory.Critical),
        ("**/pelbera.exe",         FileCategory.Critical),
        ("**/vconsole2.exe",          FileCategory.Critical),
        ("**/*.gi",                   FileCategory.Critical),
        ("**/*.vdacdefs_c",           FileCategory.Critical),
        ("**/*.ttf",                  FileCategory.Critical),
        ("**/*.otf",                  FileCategory.Critical)
        // Everything else is FileCategory.Normal by default.
    ];

    // Compiled (Glob, Category) pairs. Set by the constructor.
    private readonly (Glob Glob, FileCategory Cat)[] _rules;

    /// <summary>
    /// Build the matcher. <paramref name="overrides"/> are extra pattern+category rows added after the
    /// defaults; like every rule they take effect only by outranking the other matches (see
    /// <see cref="Classify"/>).
    /// </summary>
    public Categorizer(IEnumerable<(string Pattern, FileCategory Cat)>? overrides = null)
    {
        // Capacity leaves room for a few overrides; the list still grows past that if needed.
        var list = new List<(Glob, FileCategory)>(Defaults.Length + 8);
        // Patterns are lowercased to match the lowercased path in Classify, which makes matching
        // case-insensitive.
        foreach (var (p, cat) in Defaults) list.Add((Glob.Parse(p.ToLowerInvariant()), cat));
        if (overrides != null)
            foreach (var (p, cat) in overrides)
                list.Add((Glob.Parse(p.ToLowerInvariant()), cat));
        // Rules are fixed after construction, so Classify only reads this array.
        _rules = list.ToArray();
    }

    /// <summary>Classify a content-root-relative path (forward slashes, lowercased here).</summary>
    public FileCategory Classify(string relPath)
    {
        // Backslashes become '/' so a Windows-style relative path matches the same globs as a
        // forward-slash one.
        var path = relPath.Replace('\\', '/').ToLowerInvariant();
        // Starting at Normal means a path that matches no rule, or an empty path, stays Normal.
        var best = FileCategory.Normal;
        // Order of the rules does not matter: only a strictly higher category replaces best, so a
        // tie keeps the earlier match.
        foreach (var (glob, cat) in _rules)
            // Highest category rank wins (e.g. **/*.vpk → Critical outranks the default Normal).
            if (cat > best && glob.IsMatch(path))
                best = cat;
        // Example: "SAVE/x.vpk" matches Ignored and Critical, and Ignored outranks Critical, so
        // the file is Ignored.
        return best;
    }

    /// <summary>True when a file in this category ships in a remote package at all.</summary>
    public static bool IsPackable(FileCategory cat) => cat <= FileCategory.Once;
}

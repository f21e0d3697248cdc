namespace Pelbera.Launcher.GameData;

/// <summary>
/// The paths under a Pelbera install that the catalog is built from, as one source of truth.
/// </summary>
/// <remarks>
/// Artifacts derived from these files must be invalidated when any of them changes —
/// see the fingerprint in <see cref="GameDataCache"/> which covers every input.
/// </remarks>
internal static class GameFiles
{
    /// <summary>Panorama folders the renderers reference, and the <see cref="IconExtractor"/> keys they are stored under.</summary>
    public const string HeroIcons = "panorama/images/heroes/icons";

    public const string SpellIcons = "panorama/images/heroes/spellicons";
    public const string ItemIcons = "panorama/images/items/small";
    public const string SynergyIcons = "panorama/images/synergyicons";

    public const string RankIcons = "panorama/images/mini_profile";

    /// <summary>
    /// This lies inside the synergy folder yet is listed as a set of its own, with its own output
    /// folder.
    /// </summary>
    public const string SynergyCapsuleIcons = "panorama/images/synergyicons/synergy_backing_layers";

    /// <summary>Underlord portraits.</summary>
    public const string UnderlordIcons = "panorama/images/pelbera";

    /// <summary>The HUD folder the star icons are taken from.</summary>
    public const string HudIcons = "panorama/images/hud";

    /// <summary>The directory file of the content VPK.</summary>
    public static string Vpk(string install) => Path.Combine(install, "dac", "pak01_dir.vpk");

    /// <summary>
    /// Every chunk in the set, for fingerprinting.
    /// Patches may modify any chunk, so the fingerprint has to see the whole set's identity, not just <c>pak01_dir.vpk</c>'s.
    /// </summary>
    /// <remarks>
    /// Discovered by listing rather than fixed indices, so a gap in the sequence cannot hide a patched chunk.
    /// </remarks>
    public static string[] VpkSet(string install)
    {
        var directory = Path.GetDirectoryName(Vpk(install))!;
        // A missing directory yields an empty set rather than an exception, and the fingerprint
        // then has no VPK lines.
        if (!Directory.Exists(directory)) return [];

        // The pattern also matches pak01_dir.vpk itself, so the directory file is fingerprinted
        // along with its chunks.
        var found = Directory.GetFiles(directory, "pak01_*.vpk");
        // Sorted case-insensitively so the fingerprint does not depend on the order the file
        // system lists them.
        Array.Sort(found, StringComparer.OrdinalIgnoreCase);
        return found;
    }

    /// <summary>One of the compiled definition scripts, by its name in <see cref="CatalogDefs"/>.</summary>
    public static string Def(string install, string name) =>
        Path.Combine(install, "dac", "scripts", name + ".vdacdefs_c");

    /// <summary>
    /// The definition scripts the catalog is built from.
    /// </summary>
    public static readonly string[] CatalogDefs = ["units", "items", "synergies", "abilities", "underlord_builds"];

    /// <summary>
    /// Every language here is fingerprinted whether or not it is requested. A new entry adds its
    /// file, present or "name:-", to every fingerprint and so rebuilds all generations.
    /// </summary>
    public static readonly string[] Languages = ["english", "russian"];

    /// <summary>
    /// The interface localisation file for one game language.
    /// </summary>
    public static string UiLocalization(string install, string language) =>
        Path.Combine(install, "dac", "panorama", "localization", "dac_" + language + ".txt");

    /// <summary>The ability localisation file for one game language, inside the VPK.</summary>
    public static string AbilityLocalizationInVpk(string language) =>
        "resource/localization/dac_abilities_" + language + ".txt";

    /// <summary>The game language for an interface locale: Russian for <c>ru</c>, English otherwise.</summary>
    public static string GameLanguage(string locale) => locale == "ru" ? "russian" : "english";

    /// <summary>Whether the VPK, the English interface localisation and every definition script are present.</summary>
    public static bool LooksComplete(string install) =>
        File.Exists(Vpk(install))
        && File.Exists(UiLocalization(install, "english"))
        && CatalogDefs.All(name => File.Exists(Def(install, name)));

    /// <summary>
    /// The star icons taken from the HUD folder.
    /// </summary>
    public static readonly string[] StarIcons = ["star_rank1", "star_rank2", "star_rank3"];
}

namespace Pelbera.Launcher.GameData;

/// <summary>
/// Every tribe the game defines, by the id its dialog uses.
/// </summary>
internal static class KeywordIds
{
    /// <summary>
    /// Compares definition names with <see cref="Names"/>: the definitions this map does not know, and the names that have no definition,
    /// each sorted ordinally.
    /// </summary>
    public static (IReadOnlyList<string>, IReadOnlyList<string>) Validate(IEnumerable<string> defNames)
    {
        // Membership is case-insensitive, so "beast" counts as Beast, and names differing only in
        // case collapse.
        var defs = new HashSet<string>(defNames, StringComparer.OrdinalIgnoreCase);
        var known = new HashSet<string>(Names.Values, StringComparer.OrdinalIgnoreCase);
        // First come the definition names the map lacks, then the map names with no definition.
        // E.g. defs ["Beast", "Frog"] give (["Frog"], every name but Beast).
        return (
            defs.Where(d => !known.Contains(d)).Order(StringComparer.Ordinal).ToArray(),
            Names.Values.Where(n => !defs.Contains(n)).Order(StringComparer.Ordinal).ToArray());
    }

    /// <summary>Tribes the game names without a definition of their own.</summary>
    public static readonly string[] WithoutDefs = ["Spectral", "Meepo", "Brawler", "Guardian"];

    /// <summary>
    /// Every tribe name, by id.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> Names = new Dictionary<int, string>
    {
        [1] = "Beast", [2] = "Demon", [3] = "Dragon", [4] = "Dwarf", [5] = "Element", [6] = "Elf", [7] = "Goblin",
        [8] = "Human", [9] = "Naga", [10] = "Ogre", [11] = "Orc", [12] = "Troll", [13] = "Undead",
        [14] = "Satyr", [15] = "Assassin", [16] = "DemonHunter", [17] = "Druid", [18] = "Hunter", [19] = "Knight",
        [20] = "Mage", [21] = "Mech", [22] = "Shaman", [23] = "Warlock", [24] = "Warrior", [25] = "MegaWarrior",
        [26] = "MegaAssassin", [27] = "MegaBloodbound", [28] = "MegaElusive", [29] = "MegaWarlock", [30] = "MegaScaled", [31] = "MegaTroll",
        [32] = "MegaDemon", [33] = "Primordial", [34] = "Brawny", [35] = "Savage", [36] = "Inventor", [37] = "Insect",
        [38] = "Spectral", [39] = "Summoner", [40] = "SpiritBrother", [41] = "Meepo", [42] = "Fallen", [43] = "Brawler",
        [44] = "Wild", [45] = "Swordsman", [46] = "Guardian", [47] = "Rogue", [48] = "Poisoner", [49] = "Magus",
        [50] = "Champion", [51] = "Wisp", [52] = "Brutal", [53] = "Healer", [54] = "Vigilant", [55] = "Void",
    };
}

/*
 * Immutable records describing a game data catalog: a top-level record holds read-only lists of
 * units, items, synergies, abilities and underlords plus two string-to-string lookup tables, and
 * each unit carries its own stat lists.
 */
using System.Collections.Generic;

namespace Pelbera.Launcher.GameData
{
    /// <summary>
    /// Positional record, so equality compares every component, but the list and dictionary
    /// components compare by reference, not by contents.
    /// </summary>
    internal sealed record GameCatalog(
        int Schema,
        string Fingerprint,
        string Language,
        string IconBase,
        IReadOnlyList<CatalogUnit> Units,
        IReadOnlyList<CatalogItem> Items,
        IReadOnlyList<CatalogSynergy> Synergies,
        IReadOnlyList<CatalogAbility> Abilities,
        IReadOnlyList<CatalogUnderlord> Pelbera,
        IReadOnlyDictionary<string, string> Ranks,
        IReadOnlyDictionary<string, string> BotNames);

    /// <summary>
    /// Nothing here makes the stat lists the same length or checks Keywords against any other
    /// catalog entry.
    /// </summary>
    internal sealed record CatalogUnit(
        int Id,
        string Key,
        string Name,
        string UnitName,
        int Tier,
        bool Placeable,
        int Cost,
        IReadOnlyList<int> Keywords,
        string Icon,
        IReadOnlyList<double> Health,
        IReadOnlyList<double> DamageMin,
        IReadOnlyList<double> DamageMax,
        IReadOnlyList<double> Armor,
        IReadOnlyList<double> AttackRate,
        IReadOnlyList<double> MagicResist,
        IReadOnlyList<string> Abilities);
}

/*
 * Immutable positional records that hold game catalog entries: items, synergies with their levels,
 * abilities, and underlords with their builds.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Pelbera.Launcher.GameData;

/// <summary>
/// Record equality compares the Desc list by reference, so two items whose text matches but sits in
/// separate lists are not equal.
/// </summary>
internal sealed record CatalogItem(int Id, string Key, string Name, int Tier, string Type, string TypeName, string Icon, IReadOnlyList<string> Desc);
internal sealed record CatalogSynergy(int Keyword, string Key, string Name, string Type, string Color, string Icon, int CapsuleStyle, IReadOnlyList<SynergyLevel> Levels);
/// <summary>
/// Each level of a synergy pairs a Count with its own description.
/// </summary>
internal sealed record SynergyLevel(int Count, string Desc);
internal sealed record CatalogAbility(string Key, string Name, string Icon, IReadOnlyList<string> Desc, string Lore);
internal sealed record CatalogUnderlord(int Id, int UnderlordId, string Key, string Subtitle, string Overview, string Icon, IReadOnlyList<UnderlordBuild> Builds);

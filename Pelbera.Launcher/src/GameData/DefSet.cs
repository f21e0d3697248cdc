using Pelbera.Launcher.GameData.Formats;

namespace Pelbera.Launcher.GameData;

/// <summary>Which definition set a lobby plays: <c>set_balance</c> for full lobbies, <c>set_base</c>
/// below that.</summary>
internal static class DefSet
{
    public const DefinitionSet Playing = DefinitionSet.Balance;

    /// <summary>The player count at which a lobby plays the balance set.</summary>
    public const int FullLobby = 8;

    public static string Name(DefinitionSet set) => set == DefinitionSet.Balance ? "set_balance" : "set_base";

    /// <summary>
    /// Only the exact, case-sensitive "set_base" maps to Base; any other name maps to Balance.
    /// </summary>
    public static DefinitionSet FromWire(string name) =>
        name == "set_base" ? DefinitionSet.Base : DefinitionSet.Balance;

    /// <summary>Lobbies below <see cref="FullLobby"/> play the base set; full ones play balance.</summary>
    public static DefinitionSet ForLobby(int playerCount) =>
        playerCount < FullLobby ? DefinitionSet.Base : DefinitionSet.Balance;

    /// <summary>Parse a def bundle (a KV3) and return the set's entity definitions by entity name.
    /// Disabled entities are left out.</summary>
    public static IReadOnlyDictionary<string, Kv3Node> Load(byte[] resource, DefinitionSet set)
    {
        // Only the resource's DATA block holds the KV3 definitions.
        Kv3Node root = BinaryKv3Reader.Read(SourceResource.Parse(resource).Block("DATA"));
        // A balance request against a bundle without a set_balance block reads set_base instead.
        Dictionary<string, Kv3Node>? entities = Entities(root, Name(set));
        // The fallback runs one way only: a Base request against a bundle with no set_base block
        // throws.
        if (entities is null && set == DefinitionSet.Balance)
        {
            entities = Entities(root, Name(DefinitionSet.Base));
        }
        return entities ?? throw new InvalidDataException(
            "Def bundle has no " + Name(set) + " block, and no set_base to fall back on.");
    }

    private static Dictionary<string, Kv3Node>? Entities(Kv3Node root, string name)
    {
        // A missing or empty block counts as absent, so the caller can fall back.
        IReadOnlyList<KeyValuePair<string, Kv3Node>> defs = root[name]?.Fields ?? [];
        if (defs.Count == 0)
        {
            return null;
        }
        // Names compare ordinally; if an entity name is repeated, the last definition is kept.
        var entities = new Dictionary<string, Kv3Node>(defs.Count, StringComparer.Ordinal);
        foreach (var (entityName, entity) in defs)
        {
            // Entities gated behind a content enable group are left out.
            if (!Disabled(entity))
            {
                entities[entityName] = entity;
            }
        }
        return entities;
    }

    private static bool Disabled(Kv3Node entity)
    {
        string? enableGroup = entity["content_enable_group"]?.AsString;
        // Any non-empty group excludes the entity, whatever its value.
        return enableGroup is { Length: > 0 };
    }
}

/*
 * Turns parsed KV3 definition tables, a localisation table and an icon map keyed by "folder/name"
 * into one GameCatalog. Build calls each section builder, and each one walks its own dictionary,
 * skips entries that lack required fields, resolves display text through the shared
 * LocalizationTable and looks up icon URLs through Icon. Item and ability descriptions are
 * expanded once per level by StatInterpolator through RenderLevels; synergies render one string
 * per entry in their levels list. Underlords are picked out of the unit table and matched to their
 * builds by comparing simplified build comments with the names of their ultimate abilities.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Pelbera.Launcher.GameData.Formats;

namespace Pelbera.Launcher.GameData;

/// <summary>Turns the game's definition tables into the catalog the UI reads.</summary>
internal sealed partial class CatalogBuilder
{
    /// <summary>
    /// Unit definitions by definition name; both BuildUnits and BuildPelbera walk this table, the
    /// latter keeping only entries flagged isUnderlord.
    /// </summary>
    private readonly IReadOnlyDictionary<string, Kv3Node> _units;
    private readonly IReadOnlyDictionary<string, Kv3Node> _items;
    private readonly IReadOnlyDictionary<string, Kv3Node> _synergies;
    private readonly IReadOnlyDictionary<string, Kv3Node> _abilities;
    /// <summary>
    /// Keyed by the unit id as invariant-culture text; the fields of each value are the build
    /// slots.
    /// </summary>
    private readonly IReadOnlyDictionary<string, Kv3Node> _underlordBuilds;
    private readonly LocalizationTable _strings;
    /// <summary>
    /// Icon URL by relative path such as "heroes/name"; BuildRanks also scans these keys.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _icons;

    /// <summary>Upper bound on the number of rendered description levels.</summary>
    private const int MaxLevels = 8;

    /// <summary>
    /// Inverts KeywordIds.Names from id-to-name into name-to-id, ignoring case; ToDictionary throws
    /// if two names differ only in case.
    /// </summary>
    private static readonly Dictionary<string, int> KeywordByName = KeywordIds.Names.ToDictionary(
        e => e.Value, e => e.Key, StringComparer.OrdinalIgnoreCase);

    // Trait icons in synergies/ aren't named after their trait key, so a handful are spelt out.
    private static readonly Dictionary<string, string> IconAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Savage"] = "beast", ["Primordial"] = "element", ["Inventor"] = "mech",
        ["Dwarf"] = "deadeye", ["Ogre"] = "bloodbound",
    };

    // Build comments whose simplified form doesn't match the ability they refer to.
    private static readonly Dictionary<string, string> CommentAliases = new(StringComparer.Ordinal)
    {
        ["friendlyfire"] = "airstrike",
        ["yoink"] = "steal",
        ["alloutattack"] = "airbrawl",
    };

    public CatalogBuilder(
        IReadOnlyDictionary<string, Kv3Node> units,
        IReadOnlyDictionary<string, Kv3Node> items,
        IReadOnlyDictionary<string, Kv3Node> synergies,
        IReadOnlyDictionary<string, Kv3Node> abilities,
        IReadOnlyDictionary<string, Kv3Node> underlordBuilds,
        LocalizationTable strings,
        IReadOnlyDictionary<string, string> icons)
    {
        _units = units;
        _items = items;
        _synergies = synergies;
        _abilities = abilities;
        _underlordBuilds = underlordBuilds;
        _strings = strings;
        _icons = icons;
    }

    /// <summary>
    /// The fingerprint becomes a path segment of the base URL. Every section builder re-walks the
    /// input tables, so each call to Build recomputes the whole catalog.
    /// </summary>
    public GameCatalog Build(int schema, string fingerprint, string language) =>
        new(schema, fingerprint, language, $"https://gamedata.pelbera/{fingerprint}/",
            BuildUnits(), BuildItems(), BuildSynergies(), BuildAbilities(), BuildPelbera(),
            BuildRanks(), BuildBotNames());

    // ---------------- units ----------------

    private IReadOnlyList<CatalogUnit> BuildUnits()
    {
        var units = new List<CatalogUnit>(_units.Count);
        foreach (var (defName, unit) in _units)
        {
            // A unit without an integer id is left out of the catalog entirely.
            if (unit["id"]?.AsInt is not { } id)
            {
                continue;
            }
            // Falls back to the definition key, and this same name selects the hero icon.
            string canonical = unit["dota_unit_name"]?.AsString ?? defName;
            // Keywords are space-separated names. An unknown name maps to 0 and is filtered out,
            // so "Savage Bogus" yields only the id of "Savage"; a known name whose id is 0 or
            // below is dropped too.
            int[] keywords = (unit["keywords"]?.AsString ?? "")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(token => KeywordByName.TryGetValue(token, out int k) ? k : 0)
                .Where(k => k > 0)
                .ToArray();

            // Missing fields default quietly: tier and cost to 0, isPlaceable to false, and each
            // stat array to empty.
            units.Add(new CatalogUnit(
                (int)id,
                defName,
                _strings.Resolve(unit["displayName"]?.AsString ?? defName),
                canonical,
                (int)(unit["draftTier"]?.AsInt ?? 0),
                unit["isPlaceable"]?.AsBool ?? false,
                (int)(unit["goldCost"]?.AsInt ?? 0),
                keywords,
                Icon("heroes", canonical),
                unit["health"]?.Numbers() ?? [],
                unit["damageMin"]?.Numbers() ?? [],
                unit["damageMax"]?.Numbers() ?? [],
                unit["armor"]?.Numbers() ?? [],
                unit["attackRate"]?.Numbers() ?? [],
                unit["magicResist"]?.Numbers() ?? [],
                Abilities(unit)));
        }
        return units;
    }

    // ---------------- items ----------------

    private IReadOnlyList<CatalogItem> BuildItems()
    {
        var items = new List<CatalogItem>(_items.Count);
        foreach (var (defName, item) in _items)
        {
            // As with units, an item without an id is skipped.
            if (item["id"]?.AsInt is not { } id)
            {
                continue;
            }
            // A missing type becomes the empty string, which ItemTypeName then passes through
            // unchanged unless a bare tooltip key exists.
            string type = item["type"]?.AsString ?? "";
            items.Add(new CatalogItem(
                (int)id,
                defName,
                _strings.Resolve(item["displayName"]?.AsString ?? defName),
                (int)(item["tier"]?.AsInt ?? 0),
                type,
                ItemTypeName(type),
                Icon("items", item["icon"]?.AsString),
                RenderLevels(_strings.Resolve(item["description"]?.AsString), item)));
        }
        return items;
    }

    /// <summary>The item's type label as the game localises it, looked up from the per-type tooltip
    /// key. Falls back to the raw value for a type the key set doesn't cover.</summary>
    private string ItemTypeName(string type)
    {
        const string prefix = "equipment_";
        // For example, "equipment_weapon" is stripped to "weapon" and looked up as
        // "dac_item_tooltip_item_type_weapon". Has is given the bare token, while Resolve is given
        // it with a leading "#".
        string key = type.StartsWith(prefix, StringComparison.Ordinal) ? type[prefix.Length..] : type;
        string token = "dac_item_tooltip_item_type_" + key;
        return _strings.Has(token) ? _strings.Resolve("#" + token) : type;
    }

    // ---------------- synergies ----------------

    private IReadOnlyList<CatalogSynergy> BuildSynergies()
    {
        var synergies = new List<CatalogSynergy>(_synergies.Count);
        foreach (var (name, node) in _synergies)
        {
            // Only traits that have a keyword id are synergies.
            if (!KeywordByName.TryGetValue(name, out int keyword))
            {
                continue;
            }
            // One description template per synergy, rendered separately for each level index
            // below.
            string template = _strings.Resolve("#DAC_Synergy_Desc_" + name);
            var levels = new List<SynergyLevel>();
            int index = 0;
            // The running index tells the interpolator which level's values to read; a level with
            // no unitcount is recorded as 0 units.
            foreach (Kv3Node level in node["levels"]?.Items ?? [])
            {
                levels.Add(new SynergyLevel(
                    (int)(level["unitcount"]?.AsInt ?? 0),
                    StatInterpolator.Render(template, node, index++, _strings)));
            }

            synergies.Add(new CatalogSynergy(
                keyword,
                name,
                _strings.Resolve("#DAC_Synergy_" + name),
                node["type"]?.AsString ?? "",
                CssColor(node["color"]?.AsString),
                SynergyIcon(name),
                CapsuleStyleOf(keyword),
                levels));
        }
        return synergies;
    }

    /// <summary>The capsule's shape, decided from the trait's keyword id alone.</summary>
    private static int CapsuleStyleOf(int keyword) => keyword % 16 + 1;

    /// <summary>A trait's icon under <c>synergies/</c>, falling back to an alias for the few whose
    /// art is named differently.</summary>
    private string? SynergyIcon(string key) =>
        Icon("synergies", key)
        ?? (IconAliases.TryGetValue(key, out string? alt) ? Icon("synergies", alt) : null);

    // ---------------- abilities ----------------

    private IReadOnlyList<CatalogAbility> BuildAbilities()
    {
        var abilities = new List<CatalogAbility>(_abilities.Count);
        foreach (var (name, node) in _abilities)
        {
            // An empty template makes RenderLevels return no levels at all.
            string template = _strings.Resolve("#dac_ability_" + name + "_Description");
            abilities.Add(new CatalogAbility(
                name,
                _strings.Resolve("#dac_ability_" + name),
                Icon("spellicons", name),
                RenderLevels(template, node),
                _strings.Has("dac_ability_" + name + "_Lore")
                    ? _strings.Resolve("#dac_ability_" + name + "_Lore")
                    : ""));
        }
        return abilities;
    }

    /// <summary>
    /// Returns null for an unknown key so callers can chain the null-conditional indexer.
    /// </summary>
    private Kv3Node? Ability(string key) => _abilities.TryGetValue(key, out Kv3Node? n) ? n : null;

    /// <summary>
    /// Null and empty entries are dropped; a unit with no abilities field gets an empty list.
    /// </summary>
    private static IReadOnlyList<string> Abilities(Kv3Node unit) =>
        unit["abilities"]?.Items.Select(a => a.AsString ?? "").Where(a => a.Length > 0).ToArray() ?? [];

    // ---------------- pelbera ----------------

    private IReadOnlyList<CatalogUnderlord> BuildPelbera()
    {
        var lords = new List<CatalogUnderlord>(4);
        foreach (var (defName, node) in _units)
        {
            // Requires isUnderlord to be exactly true and an id to be present.
            if (node["isUnderlord"]?.AsBool != true || node["id"]?.AsInt is not { } id)
            {
                continue;
            }
            // The underlord id comes from the first of the unit's abilities that carries one.
            IReadOnlyList<string> lordAbilities = Abilities(node);
            // Abilities are tried in listed order, and one missing from the ability table
            // contributes null and is passed over. If none carries an id, the lord is left out.
            if (lordAbilities.Select(a => Ability(a)?["underlord_id"]?.AsInt).FirstOrDefault(v => v is not null)
                is not { } underlordId)
            {
                continue;
            }
            // Subtitle and overview keys use the underlord id, while the icon uses "pelbera/icon_"
            // plus the definition name.
            lords.Add(new CatalogUnderlord(
                (int)id,
                (int)underlordId,
                defName,
                _strings.Resolve($"#DAC_Underlord_Subtitle_{underlordId}"),
                _strings.Resolve($"#DAC_Underlord_Overview_{underlordId}"),
                Icon("pelbera", "icon_" + defName),
                BuildsOf((int)id, (int)underlordId, defName, lordAbilities)));
        }
        return lords;
    }

    /// <summary>The lord's builds, keyed by unit id: each slot's comment picks the ultimate ability
    /// that the build enhances.</summary>
    private IReadOnlyList<UnderlordBuild> BuildsOf(
        int unitId, int underlordId, string lordKey, IReadOnlyList<string> lordAbilities)
    {
        // A lord with no entry in the builds table gets no builds.
        if (!_underlordBuilds.TryGetValue(unitId.ToString(CultureInfo.InvariantCulture), out Kv3Node? slots))
        {
            return [];
        }
        // Ultimates keep the unit's listed order, so when several could match a slot, the first
        // one wins.
        List<string> ultimates = lordAbilities.Where(a => Ability(a)?["ultimate"]?.AsBool == true).ToList();
        List<UnderlordBuild> builds = new(2);
        foreach (var (slot, terms) in slots.Fields)
        {
            // Aliases are looked up after simplifying, since their keys are in simplified form;
            // "Friendly Fire!" becomes "friendlyfire" and then "airstrike".
            string comment = Simplify(terms["comment"]?.AsString ?? "");
            comment = CommentAliases.TryGetValue(comment, out string? aliased) ? aliased : comment;
            // A slot that no ultimate claims is dropped, so a lord can end up with fewer builds
            // than slots.
            if (ultimates.FirstOrDefault(u => Claims(u, lordKey, comment)) is not { } ability)
            {
                continue;
            }
            // Title and description keys combine the underlord id with the slot's field name.
            builds.Add(new UnderlordBuild(
                _strings.Resolve($"#dac_underlord_picker_{underlordId}_build_{slot}_title"),
                _strings.Resolve($"#dac_underlord_picker_{underlordId}_build_{slot}_ability_desc"),
                ability));
        }
        return builds;
    }

    /// <summary>Whether an ultimate matches a build comment: the ability name, without the lord's key
    /// prefix and simplified, contains the comment or is contained in it.</summary>
    internal static bool Claims(string ability, string lordKey, string comment)
    {
        // For lord key "lord", the ability "lord_air_strike" loses its prefix and simplifies to
        // "airstrike", which claims the comment "airstrike" or "air".
        string group = Simplify(ability.StartsWith(lordKey + "_", StringComparison.Ordinal)
            ? ability[(lordKey.Length + 1)..] : ability);
        // An empty comment is rejected first, because every string contains the empty string.
        return comment.Length > 0 && (group.Contains(comment, StringComparison.Ordinal) || comment.Contains(group, StringComparison.Ordinal));
    }

    private IReadOnlyDictionary<string, string> BuildRanks()
    {
        var ranks = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (rel, data) in _icons)
        {
            // The match ignores case, so two paths differing only in case land on the same key,
            // and the later one overwrites the earlier.
            Match m = RankPin().Match(rel);
            if (m.Success)
            {
                // "ranks/mini_profile_rank_3_tier_2_pin" is stored under "3_2". The digits are
                // kept as written, including any leading zeros.
                ranks[m.Groups[1].Value + "_" + m.Groups[2].Value] = data;
            }
        }
        return ranks;
    }

    /// <summary>
    /// Anchored at both ends, so the whole relative path must match.
    /// </summary>
    [GeneratedRegex(@"^ranks/mini_profile_rank_(\d+)_tier_(\d+)_pin$", RegexOptions.IgnoreCase)]
    private static partial Regex RankPin();

    /// <summary>
    /// Each key is lowercased with the invariant culture; two keys differing only in case would
    /// make ToDictionary throw.
    /// </summary>
    private IReadOnlyDictionary<string, string> BuildBotNames() =>
        _strings.WithPrefix("DAC_BotName_").ToDictionary(e => e.Key.ToLowerInvariant(), e => e.Value,
            StringComparer.Ordinal);

    // ---------------- helpers ----------------

    private IReadOnlyList<string> RenderLevels(string template, Kv3Node def)
    {
        // Skips the interpolator when there is no description to render.
        if (template.Length == 0)
        {
            return [];
        }
        // The level count comes from the interpolator and is capped at MaxLevels, so a reported 10
        // renders 8.
        int levels = Math.Min(MaxLevels, StatInterpolator.LevelCount(template, def));
        var rendered = new List<string>(levels);
        for (int level = 0; level < levels; level++)
        {
            rendered.Add(StatInterpolator.Render(template, def, level, _strings));
        }
        return rendered;
    }

    /// <summary>
    /// A null or empty name yields null without any lookup.
    /// </summary>
    private string? Icon(string folder, string? name) =>
        !string.IsNullOrEmpty(name) && _icons.TryGetValue(folder + "/" + name, out string? url) ? url : null;

    private static string Simplify(string name)
    {
        // Keeps only letters and digits, lowercased, so "Air-Strike 2" becomes "airstrike2".
        var sb = new StringBuilder(name.Length);
        foreach (char c in name)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }
        return sb.ToString();
    }

    /// <summary>"255 148 72" -> "#ff9448". The game writes colours as bare RGB triples.</summary>
    private static string CssColor(string? rgb)
    {
        if (rgb is null)
        {
            return "";
        }
        string[] parts = rgb.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Needs exactly three tokens. Repeated spaces are tolerated, but "255 148" yields the
        // empty string.
        if (parts.Length != 3)
        {
            return "";
        }
        Span<int> v = stackalloc int[3];
        for (int i = 0; i < 3; i++)
        {
            // Each part must parse as an invariant integer from 0 to 255. A leading "+" is
            // accepted, "-1" fails the range check, and any failure returns the empty string.
            if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out v[i])
                || v[i] is < 0 or > 255)
            {
                return "";
            }
        }
        // Each channel becomes two lowercase hex digits, so 72 becomes "48".
        return $"#{v[0]:x2}{v[1]:x2}{v[2]:x2}";
    }
}

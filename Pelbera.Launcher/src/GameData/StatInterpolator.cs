using System.Globalization;
using Pelbera.Launcher.GameData.Formats;

namespace Pelbera.Launcher.GameData;

/// <summary>
/// Substitutes the <c>{s:field}</c> placeholders into one ability body.
/// </summary>
/// <remarks>
/// A scalar field is written as is; an array is indexed by the level, clamped to its bounds. The walk stays defensive: an unknown shape,
/// a missing field or an empty array yields the original hole text rather than a wrong number.
/// </remarks>
internal static class StatInterpolator
{
    /// <returns>The widest array any hole in <paramref name="template"/> resolves to, and one for a template with no array holes.</returns>
    public static int LevelCount(string template, Kv3Node def)
    {
        var widest = 1;
        var at = 0;
        // Only closed holes count; the first unclosed "{s:" ends the scan.
        while ((at = template.IndexOf(OpenHole, at, StringComparison.Ordinal)) >= 0)
        {
            var close = template.IndexOf('}', at);
            if (close < 0) break;

            var node = def[template[(at + OpenHole.Length)..close]];
            // Example: a template using a 4-item array and a scalar gives 4.
            if (node is { Kind: Kv3Kind.Array }) widest = Math.Max(widest, node.Items.Count);
            at = close + 1;
        }
        return widest;
    }

    public static string Render(string template, Kv3Node def, int level, LocalizationTable strings)
    {
        // A template without holes is returned as the same instance.
        if (!template.Contains(OpenHole, StringComparison.Ordinal)) return template;

        var sb = new System.Text.StringBuilder(template.Length);
        var at = 0;
        while (at < template.Length)
        {
            var open = template.IndexOf(OpenHole, at, StringComparison.Ordinal);
            if (open < 0)
            {
                sb.Append(template, at, template.Length - at);
                break;
            }

            var close = template.IndexOf('}', open);
            if (close < 0)
            {
                // An unclosed hole and everything after it are copied verbatim.
                sb.Append(template, at, template.Length - at);
                break;
            }

            sb.Append(template, at, open - at);
            var field = template[(open + OpenHole.Length)..close];
            // An unresolved hole keeps its text, e.g. "{s:missing}" stays as written.
            sb.Append(Lookup(def, field, level, strings) ?? template[open..(close + 1)]);

            at = close + 1;
        }
        return sb.ToString();
    }

    private const string OpenHole = "{s:";

    /// <param name="field">The name between <c>{s:</c> and <c>}</c>.</param>
    /// <returns>The interpolated value, or <c>null</c> when there is nothing sensible to show for it.</returns>
    private static string? Lookup(Kv3Node def, string field, int level, LocalizationTable strings)
    {
        var node = def[field];
        if (node is null) return null;

        if (node.Kind == Kv3Kind.Array)
        {
            if (node.Items.Count == 0) return null;
            // The level is clamped, e.g. level 5 on a 3-item array takes item 2, and a negative
            // level takes item 0.
            node = node.Items[Math.Clamp(level, 0, node.Items.Count - 1)];
        }

        if (node.AsNumber is { } number) return Format(number);
        // A string value goes through the localisation table, so a token resolves to its text and
        // a literal stays as is.
        return node.AsString is { } text ? strings.Resolve(text) : null;
    }

    /// <summary>A whole number is written without a fraction; anything else with up to three decimals.</summary>
    private static string Format(double value)
    {
        // Below 1e15 a whole double converts to long exactly. E.g. 3.0 gives "3", 2.5 gives "2.5"
        // and 0.33333 gives "0.333".
        if (value == Math.Floor(value) && Math.Abs(value) < 1e15) return ((long)value).ToString(CultureInfo.InvariantCulture);
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }
}

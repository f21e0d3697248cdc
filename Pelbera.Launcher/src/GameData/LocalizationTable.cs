using System.Text;

namespace Pelbera.Launcher.GameData;

/// <summary>
/// The game's localisation tokens: the interface file with the ability strings laid over it.
/// </summary>
internal sealed class LocalizationTable
{
    private readonly Dictionary<string, string> _tokens;

    public LocalizationTable(Dictionary<string, string> ui, Dictionary<string, string> abilities)
    {
        // The interface dictionary is adopted rather than copied, and the ability strings are
        // written into it, so the caller's dictionary changes.
        _tokens = ui;
        // On a shared key the ability string wins.
        foreach (var (key, value) in abilities) _tokens[key] = value;
    }

    public int Count => _tokens.Count;

    /// <summary>The plain text for a token, with or without its leading <c>#</c>; anything that is not a known token comes back unchanged.</summary>
    public string Resolve(string tokenOrLiteral)
    {
        if (string.IsNullOrEmpty(tokenOrLiteral)) return string.Empty;

        // One leading '#' is dropped, so "#" alone looks up the empty key. An unknown token comes
        // back with its '#'.
        var key = tokenOrLiteral[0] == '#' ? tokenOrLiteral[1..] : tokenOrLiteral;
        return _tokens.TryGetValue(key, out var text) ? Plain(text) : tokenOrLiteral;
    }

    /// <summary>Every token whose key starts with <paramref name="prefix"/>, as plain text.</summary>
    public IEnumerable<KeyValuePair<string, string>> WithPrefix(string prefix)
    {
        foreach (var (key, value) in _tokens)
        {
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) yield return new KeyValuePair<string, string>(key, Plain(value));
        }
    }

    /// <summary>
    /// Follows the same '#' rule as Resolve.
    /// </summary>
    public bool Has(string token) => _tokens.ContainsKey(token.Length > 0 && token[0] == '#' ? token[1..] : token);

    /// <summary>Strips markup tags, turning a <c>br</c> tag into a line break; an unclosed <c>&lt;</c> is kept as text.</summary>
    public static string Plain(string markup)
    {
        // With no '<' the input itself is returned.
        if (markup.IndexOf('<') < 0) return markup;

        var sb = new StringBuilder(markup.Length);
        for (var i = 0; i < markup.Length; i++)
        {
            if (markup[i] != '<')
            {
                sb.Append(markup[i]);
                continue;
            }

            var close = markup.IndexOf('>', i);
            // In "1 < 2" there is no later '>', so the '<' is kept and the scan goes on.
            if (close < 0)
            {
                sb.Append(markup[i]);
                continue;
            }

            // Slashes are trimmed, so "<br>", "<br/>" and "</br>" all become a line break. Any
            // other tag is dropped with its brackets, e.g. "a<b>x</b><br/>y" gives "ax\ny".
            if (markup.AsSpan(i + 1, close - i - 1).TrimStart('/').TrimEnd('/').StartsWith("br", StringComparison.OrdinalIgnoreCase)) sb.Append('\n');
            i = close;
        }
        return sb.ToString();
    }
}

using ValveKeyValue;

namespace Pelbera.Launcher.GameData.Formats;

/// <summary>
/// Reads a localisation file (<c>"lang" { "Language" "..." "Tokens" { "key" "value" ... } }</c>,
/// KeyValues text in UTF-8 or UTF-16 with its byte order mark).
/// </summary>
public static class LocalizationKeyValues
{
    /// <summary>
    /// The "Tokens" section as one dictionary. Keys compare case-insensitively, since the game's
    /// own lookups ignore case; a repeated key keeps its last value.
    /// </summary>
    public static Dictionary<string, string> ReadFlat(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        // The reader detects the encoding from the byte order mark; escapes such as \" and \n are
        // part of the format.
        var root = KVSerializer.Create(KVSerializationFormat.KeyValues1Text)
            .Deserialize(stream, new KVSerializerOptions { HasEscapeSequences = true });

        var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var section = root.Children.FirstOrDefault(child => string.Equals(child.Name, "Tokens", StringComparison.OrdinalIgnoreCase));
        foreach (var token in section?.Children ?? [])
        {
            if (token.Value.ValueType != KVValueType.Collection) tokens[token.Name] = token.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return tokens;
    }
}

namespace Pelbera.Launcher.GameData.Formats;

/// <summary>The kinds of value a binary KeyValues3 tree holds; every integer width reads as Int.</summary>
public enum Kv3Kind { Null, Bool, Int, Double, String, Blob, Array, Object }

/// <summary>
/// One value of a KeyValues3 tree. Each accessor answers for its own kind and gives null (or an
/// empty list) for any other, so a caller walks an unknown shape without type checks.
/// </summary>
public sealed class Kv3Node
{
    // bool, long, double, string, byte[], List<Kv3Node> or the object's field list.
    private readonly object? _value;
    private readonly Dictionary<string, Kv3Node>? _byName;

    internal Kv3Node(Kv3Kind kind, object? value)
    {
        Kind = kind;
        _value = value;
        if (value is List<KeyValuePair<string, Kv3Node>> fields)
        {
            // Names compare ordinally, as KV3 keys do; a repeated name finds its last value.
            _byName = new Dictionary<string, Kv3Node>(fields.Count, StringComparer.Ordinal);
            foreach (var (name, node) in fields) _byName[name] = node;
        }
    }

    public Kv3Kind Kind { get; }

    /// <summary>A field of an object; null when absent or when this is not an object.</summary>
    public Kv3Node? this[string name] => _byName is not null && _byName.TryGetValue(name, out var node) ? node : null;

    public string? AsString => _value as string;

    public long? AsInt => _value as long?;

    public bool? AsBool => _value as bool?;

    /// <summary>An Int or a Double as a double.</summary>
    public double? AsNumber => _value switch { long l => l, double d => d, _ => null };

    /// <summary>The numbers of an array (other items left out), or a single number as a one-item list.</summary>
    public IReadOnlyList<double> Numbers() =>
        Kind == Kv3Kind.Array ? Items.Select(item => item.AsNumber).OfType<double>().ToArray()
        : AsNumber is { } number ? [number] : [];

    public IReadOnlyList<Kv3Node> Items => _value as List<Kv3Node> ?? [];

    /// <summary>An object's fields in file order.</summary>
    public IReadOnlyList<KeyValuePair<string, Kv3Node>> Fields => _value as List<KeyValuePair<string, Kv3Node>> ?? [];
}

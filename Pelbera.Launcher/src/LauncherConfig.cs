using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelbera.Shared;

namespace Pelbera.Launcher;

/// <summary>
/// The user's settings: one JSON object in a file, written atomically on every <see cref="Set"/>.
/// A missing or unreadable file starts empty.
/// </summary>
public sealed class LauncherConfig
{
    public static string DefaultPath => Path.Combine(LauncherPaths.Root, "settings.json");

    private static readonly JsonSerializerOptions FileOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly object _gate = new();
    private readonly JsonObject _values;

    public LauncherConfig(string path)
    {
        _path = path;
        _values = Read(path);
    }

    private static JsonObject Read(string path)
    {
        try
        {
            return File.Exists(path) && JsonNode.Parse(File.ReadAllBytes(path)) is JsonObject o ? o : new JsonObject();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return new JsonObject();
        }
    }

    /// <summary>A copy of the stored value, or null.</summary>
    public JsonNode? Get(string key)
    {
        lock (_gate) return _values[key]?.DeepClone();
    }

    public string? GetString(string key) =>
        Get(key) is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public int? GetInt(string key) =>
        Get(key) is JsonValue v && v.TryGetValue<int>(out var n) ? n : null;

    /// <summary>Stores a copy of <paramref name="value"/> (the caller's node may belong to another
    /// tree) and writes the file.</summary>
    public void Set(string key, JsonNode? value)
    {
        lock (_gate)
        {
            _values[key] = value?.DeepClone();
            Fs.WriteAtomic(_path, Encoding.UTF8.GetBytes(_values.ToJsonString(FileOptions)));
        }
    }

    /// <summary>Every setting, as a copy.</summary>
    public JsonObject Snapshot()
    {
        lock (_gate) return (JsonObject)_values.DeepClone();
    }

    /// <summary>"ru" or "en": the stored locale, else the system's UI language.</summary>
    public string ResolveLocale()
    {
        var stored = GetString("locale");
        if (stored is "ru" or "en") return stored;
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en";
    }
}

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelbera.Shared;

/// <summary>
/// Round-trip-safe JSON (de)serialization for the manifest, pointer and installed-state records.
/// One static options instance: camelCase, enums as camelCase STRINGS (integers still accepted on read),
/// compact output, null values written.
/// </summary>
public static class ManifestJson
{
    /// <summary>
    /// These options define the signed bytes, so changing naming, enum format or the null handling
    /// breaks every existing signature.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true, // tolerate a producer writing e.g. "Sha256" instead of "sha256"
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    /// <summary>
    /// Canonical serialized bytes for a manifest: file entries sorted by <see cref="ManifestFile.Path"/>
    /// so produced files are byte-stable regardless of enumeration order.
    /// The signature is NOT stripped here — signing operates on <see cref="SigningBytes"/> and then sets
    /// <see cref="Manifest.Signature"/>; a manifest must be signed as a final step.
    /// </summary>
    public static byte[] SerializeManifest(Manifest m)
    {
        // This sorts the caller's list in place. Ordinal comparison keeps the order the same on
        // every machine and culture.
        m.Files.Sort(static (a, b) => string.CompareOrdinal(a.Path, b.Path));
        // Serialization follows the JsonPropertyOrder attributes, so the byte layout is fixed.
        return JsonSerializer.SerializeToUtf8Bytes(m, Options);
    }

    /// <summary>
    /// The bytes a signature commits to: <see cref="SerializeManifest"/> with
    /// <see cref="Manifest.Signature"/> cleared to null for the duration of the call.
    /// </summary>
    public static byte[] SigningBytes(Manifest m)
    {
        // The caller's Signature is restored in finally, even when serialization throws.
        var sig = m.Signature;
        m.Signature = null;
        try { return SerializeManifest(m); }
        finally { m.Signature = sig; }
    }

    /// <summary>
    /// A JSON literal null gives this exception; malformed JSON throws JsonException instead.
    /// </summary>
    public static Manifest ReadManifest(byte[] utf8) =>
        JsonSerializer.Deserialize<Manifest>(utf8, Options)
        ?? throw new InvalidDataException("manifest.json is empty/null");

    /// <summary>
    /// Pointer bytes are not signed or hashed anywhere here; CheckPointer links them to the
    /// manifest instead.
    /// </summary>
    public static byte[] SerializeLatest(LatestPointer p) => JsonSerializer.SerializeToUtf8Bytes(p, Options);

    public static LatestPointer ReadLatest(byte[] utf8) =>
        JsonSerializer.Deserialize<LatestPointer>(utf8, Options)
        ?? throw new InvalidDataException("latest.json is empty/null");

    public static byte[] SerializeInstalled(InstalledState s) => JsonSerializer.SerializeToUtf8Bytes(s, Options);

    public static InstalledState ReadInstalled(byte[] utf8) =>
        JsonSerializer.Deserialize<InstalledState>(utf8, Options)
        ?? throw new InvalidDataException("installed.json is empty/null");
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelbera.Shared;

/// <summary>
/// Each name lowercased gives the package name used in manifest paths, e.g. Game gives "game".
/// </summary>
public enum PackageType { Game, Ui, News, Shell }
/// <summary>
/// Declaration order is the rank that Classify compares: Normal &lt; Critical &lt; Once &lt;
/// Ignored &lt; Excluded. Reordering changes both which rule wins and IsPackable.
/// </summary>
public enum FileCategory { Normal, Critical, Once, Ignored, Excluded }

/// <summary>One file entry in a signed manifest.</summary>
public sealed class ManifestFile
{
    /// <summary>
    /// Clients check this path with Hashing.IsSafeRelativePath before mapping it to disk.
    /// </summary>
    [JsonPropertyOrder(0)] public string Path { get; set; } = ""; // content-root-relative, '/' separators

    /// <summary>
    /// Example: two files of 10 and 20 bytes make TotalSize 30.
    /// </summary>
    [JsonPropertyOrder(1)] public long Size { get; set; }              // decompressed ("installed") size

    /// <summary>
    /// This is also the object name, so two entries with the same content point to one object file.
    /// </summary>
    [JsonPropertyOrder(2)] public string Sha256 { get; set; } = "";    // SHA-256 hex of the decompressed content

    // zstd-compressed size, serialized as "zsize".
    [JsonPropertyOrder(3), JsonPropertyName("zsize")] public long ZSize { get; set; }

    [JsonPropertyOrder(4)] public FileCategory Category { get; set; }

    // Optional updater state flags — only written when present; clients must tolerate
    // the field's absence.
    [JsonPropertyOrder(5), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string[]? Flags { get; set; }
}

/// <summary>
/// Signed inventory of one package version. Immutable per <see cref="BuildVersion"/>.
/// <see cref="Mirrors"/> lists the hosts the package is served from.
///
/// <para><b>Serialization note.</b> Names are camelCased on the wire;
/// <see cref="PackageType"/> serializes as a camelCase string ("game", "ui", ...), not an int.</para>
/// </summary>
public sealed class Manifest
{
    /// <summary>
    /// A manifest with a schema version above ManifestFormat.Version is rejected by
    /// PackageReader.Validate.
    /// </summary>
    [JsonPropertyOrder(0)]  public int SchemaVersion { get; set; } = ManifestFormat.Version;
    [JsonPropertyOrder(1)]  public PackageType PackageType { get; set; }
    /// <summary>
    /// BuildVersion is compared against InstalledState.Version to refuse rollbacks, and it names
    /// the manifest file.
    /// </summary>
    [JsonPropertyOrder(2)]  public int BuildVersion { get; set; }
    [JsonPropertyOrder(3)]  public string Channel { get; set; } = ManifestFormat.DefaultChannel;

    /// <summary>
    /// Display only; version ordering uses BuildVersion, not this field.
    /// </summary>
    [JsonPropertyOrder(4)]
    public string CreatedAt { get; set; } = ""; // ISO-8601 UTC when produced (display only), e.g. "2026-06-26T17:55:23Z"

    /// <summary>
    /// Mirrors is inside the signed bytes, so it cannot be changed after signing.
    /// </summary>
    [JsonPropertyOrder(5)]  public List<string> Mirrors { get; set; } = new();  // authoritative host first, then alternate mirrors; serialized even when empty

    /// <summary>
    /// Validate requires this to equal Files.Count.
    /// </summary>
    [JsonPropertyOrder(6)]  public int TotalFiles { get; set; }
    /// <summary>
    /// Validate checks this sum.
    /// </summary>
    [JsonPropertyOrder(7)]  public long TotalSize { get; set; }                 // sum of ManifestFile.Size

    /// <summary>
    /// Kept last before Files; it is set to null while computing the signing bytes.
    /// </summary>
    [JsonPropertyOrder(8)]
    public string? Signature { get; set; }      // base64 Ed25519 signature by the trust root; written as null when unsigned.

    // Serialized as [] when empty.
    [JsonPropertyOrder(9)] public List<ManifestFile> Files { get; set; } = new();
}

/// <summary>
/// What an install root records about itself. Serialization is camelCased and enums
/// travel as strings.
/// </summary>
public sealed class InstalledState
{
    /// <summary>
    /// This schema version is recorded with the installed state; nothing here checks it on read.
    /// </summary>
    [JsonPropertyOrder(0)] public int SchemaVersion { get; set; } = ManifestFormat.Version;
    [JsonPropertyOrder(1)] public PackageType PackageType { get; set; }
    /// <summary>
    /// UpdateFreshness refuses any manifest whose BuildVersion is lower than this value.
    /// </summary>
    [JsonPropertyOrder(2)] public int Version { get; set; }                    // same scale as Manifest.BuildVersion

    [JsonPropertyOrder(3)] public string InstallPath { get; set; } = "";       // resolved content root (platform path)
    [JsonPropertyOrder(4)] public string AppliedAt { get; set; } = "";         // ISO-8601 UTC to the second
    [JsonPropertyOrder(5)] public List<InstalledFile> Files { get; set; } = new();   // all installed files
}

/// <summary>One installed file.</summary>
public sealed class InstalledFile
{
    [JsonPropertyOrder(0)] public string Path { get; set; } = "";
    [JsonPropertyOrder(1)] public long Size { get; set; }
    [JsonPropertyOrder(2)] public string Sha256 { get; set; } = "";
    [JsonPropertyOrder(3)] public FileCategory Category { get; set; }
}

/// <summary>
/// Shared constants and naming helpers for the manifest and pointer files
/// (<c>manifest/&lt;package&gt;-&lt;ver&gt;.json</c>, <c>latest.json</c>).
/// </summary>
public static class ManifestFormat
{
    /// <summary>
    /// Raising this makes older readers reject newer manifests in Validate.
    /// </summary>
    public const int Version = 1; // schema version of the layouts below
    public const string LatestFileName = "latest.json";
    /// <summary>
    /// The 'Z' is a literal suffix, so the value must be formatted from a UTC time.
    /// </summary>
    public const string TimestampFormat = "yyyy-MM-ddTHH:mm:ssZ";
    public const string DefaultChannel = "stable";

    /// <summary>
    /// The lowercased enum name is used both in manifest paths and in error messages.
    /// </summary>
    public static string PackageName(PackageType type) => type.ToString().ToLowerInvariant();

    /// <summary>
    /// Whether a package type's manifest must be signed for a client to accept it: game, ui and shell
    /// packages must be signed; news packages need not be.
    /// </summary>
    public static bool RequiresSignature(PackageType type)
        => type is PackageType.Game or PackageType.Ui or PackageType.Shell;

    /// <summary>Content-root-relative path a manifest for this package+version gets packaged at.</summary>
    public static string ManifestRelPath(PackageType type, int version) => $"manifest/{PackageName(type)}-{version}.json";
}

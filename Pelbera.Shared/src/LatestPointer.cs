using System.Text.Json.Serialization;

namespace Pelbera.Shared;

/// <summary>
/// <c>latest.json</c> at the root of every product tree — the per-product pointer to the current manifest.
///
/// <para>Manifests are immutable per-version objects; this file is the only thing whose meaning changes.
/// It is rewritten by the packager after the manifest. Clients compare <see cref="Version"/> against their
/// installed state to decide whether to update.</para>
/// </summary>
public sealed class LatestPointer
{
    /// <summary>
    /// The property order fixes the JSON field order, so the same values always serialize to the
    /// same bytes.
    /// </summary>
    [JsonPropertyOrder(0)] public PackageType PackageType { get; set; }
    [JsonPropertyOrder(1)] public int Version { get; set; }
    /// <summary>
    /// This is the hash of the exact stored bytes, so reformatting the manifest breaks the link
    /// even if its content is unchanged.
    /// </summary>
    [JsonPropertyOrder(2)] public string ManifestHash { get; set; } = ""; // SHA-256 hex of manifest.json raw bytes; clients verify after download
    [JsonPropertyOrder(3)] public string ManifestUrl { get; set; } = "";  // content-root-relative path of the manifest
}

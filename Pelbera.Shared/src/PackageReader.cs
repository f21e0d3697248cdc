using System.Text.Json;

namespace Pelbera.Shared;

/// <summary>
/// Client-side manifest checks that need only the manifest itself, not the disk: product match,
/// mandatory signature, path safety, schema bounds, totals, and the latest.json -> manifest hash link.
/// </summary>
public static class PackageReader
{
    /// <summary>
    /// Returns every problem found; an empty list means the manifest passed these checks.
    /// </summary>
    public static IReadOnlyList<string> Validate(Manifest manifest, PackageType expected, byte[] trustKey)
    {
        var errors = new List<string>();
        // A newer schema returns at once, since its other fields cannot be trusted to mean the
        // same thing.
        if (manifest.SchemaVersion > ManifestFormat.Version)
        {
            errors.Add($"manifest schemaVersion {manifest.SchemaVersion} is newer than supported " +
                       $"({ManifestFormat.Version})");
            return errors; // do not interpret a forward-version manifest
        }
        // A type mismatch is recorded but checking continues. The signature requirement follows
        // the manifest's own type, not the expected one.
        if (manifest.PackageType != expected)
            errors.Add($"expected {ManifestFormat.PackageName(expected)} package, " +
                       $"got {ManifestFormat.PackageName(manifest.PackageType)}");

        // Signature: required for the game, ui and shell packages and must verify against the
        // trust-root key — absence and forgery both fail here.
        if (ManifestFormat.RequiresSignature(manifest.PackageType) && !Ed25519Signer.VerifyManifest(manifest, trustKey))
            errors.Add($"{ManifestFormat.PackageName(manifest.PackageType)} manifest is not signed by the trust root " +
                       "(unsigned or signed by another key)");

        // Each entry is checked independently, so one bad entry can add two errors.
        foreach (var f in manifest.Files)
        {
            if (!Hashing.IsSafeRelativePath(f.Path)) errors.Add($"unsafe path in manifest: '{f.Path}'");
            if (f.Sha256.Length != 64) errors.Add($"bad sha256 for {f.Path}");
        }
        // A shell package may hold only a single executable at the content root.
        if (manifest.PackageType == PackageType.Shell)
        {
            if (manifest.Files.Count != 1)
                errors.Add($"shell package must contain exactly one file, has {manifest.Files.Count}");
            foreach (var f in manifest.Files)
                if (f.Path.Contains('/') || !f.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    errors.Add($"shell package entry must be a bare .exe filename: '{f.Path}'");
        }
        // Both totals are recomputed from the entries, because a signed total can still disagree
        // with them.
        if (manifest.TotalFiles != manifest.Files.Count)
            errors.Add($"totalFiles {manifest.TotalFiles} != {manifest.Files.Count}");
        // Sum throws OverflowException if the sizes exceed long.MaxValue.
        var sum = manifest.Files.Sum(f => f.Size);
        if (manifest.TotalSize != sum)
            errors.Add($"totalSize {manifest.TotalSize} != {sum}");
        return errors;
    }

    /// <summary>The fetched manifest bytes must hash to the pointer's ManifestHash.</summary>
    public static string? CheckPointer(LatestPointer latest, byte[] manifestBytes)
        => Hashing.Sha256Hex(manifestBytes) == latest.ManifestHash
            ? null : "manifest hash does not match latest.json (tampered or truncated)";
}

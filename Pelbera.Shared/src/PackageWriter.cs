namespace Pelbera.Shared;

/// <summary>
/// Writes package metadata (manifest and <c>latest.json</c> pointer) under a content root.
/// </summary>
/// <remarks>
/// Host rules this writer enforces: manifest before pointer. The manifest is immutable and may exist ahead
/// of its pointer (a crash strands an unreferenced file; the next run overwrites it harmlessly — still
/// self-consistent, so the atomic write may replace an existing manifest), but the pointer is the update
/// signal and must never name a manifest that is missing. <see cref="MissingObject"/> is the
/// completeness check for a whole content root.
/// </remarks>
public static class PackageWriter
{
    /// <summary>Result of a write under a content root.</summary>
    public readonly record struct Written(string ManifestRelPath, string ManifestHash);

    /// <summary>
    /// Signs (when <paramref name="signKey"/> is set), serializes, and atomically writes
    /// <c>manifest/&lt;product&gt;-&lt;version&gt;.json</c>, then writes <c>latest.json</c> under
    /// <paramref name="outDir"/>, pairing the pointer's
    /// <see cref="LatestPointer.ManifestHash"/> with the raw bytes written.
    ///
    /// <para>Every object the manifest names must already be present under
    /// <paramref name="outDir"/> (that invariant is what makes <c>latest.json</c> safe to treat as a
    /// "this version is deliverable" signal).</para>
    /// </summary>
    /// <param name="outDir">Content root to write into (also where object presence is verified).</param>
    /// <param name="manifest">
    /// Manifest to finalize. <see cref="Manifest.Signature"/> is set here when
    /// <paramref name="signKey"/> is given — callers should not pre-sign.
    /// </param>
    /// <param name="signKey">
    /// Optional 32-byte trust-root private seed. Null writes an unsigned manifest.
    /// </param>
    public static Written WriteManifest(string outDir, Manifest manifest, byte[]? signKey)
    {
        // This check runs before signing or writing, so a failure leaves no new manifest or
        // pointer behind.
        RequireObjectsPresent(outDir, manifest);
        // Signing comes before SerializeManifest, so the signature that gets written is inside the
        // stored bytes.
        if (signKey != null)
            Ed25519Signer.SignManifest(manifest, signKey);

        // Files are sorted here in the same way as during signing, so the signed bytes match the
        // written bytes minus the signature.
        var bytes = ManifestJson.SerializeManifest(manifest);
        var rel = ManifestFormat.ManifestRelPath(manifest.PackageType, manifest.BuildVersion);
        // Writing the same version again overwrites its manifest.
        Fs.WriteAtomic(Fs.LocalPath(outDir, rel), bytes);

        // The hash covers exactly the bytes just written, so CheckPointer can compare against the
        // downloaded file.
        var hash = Hashing.Sha256Hex(bytes);
        var latest = new LatestPointer { PackageType = manifest.PackageType, Version = manifest.BuildVersion, ManifestHash = hash, ManifestUrl = rel };
        // The pointer is written last; if the process crashes before this line, the old pointer
        // stays in place.
        Fs.WriteAtomic(Path.Combine(outDir, ManifestFormat.LatestFileName), ManifestJson.SerializeLatest(latest));
        return new Written(rel, hash);
    }

    /// <summary>
    /// Fail-fast guard: every distinct object hash named by the manifest's file entries must
    /// already exist under
    /// <paramref name="outDir"/>. Called by <see cref="WriteManifest"/> (existence only).
    /// </summary>
    private static void RequireObjectsPresent(string outDir, Manifest manifest)
    {
        // A null result means every object named by the manifest is present.
        var missing = MissingObject(outDir, manifest);
        if (missing != null)
            throw new InvalidOperationException(
                $"refusing to write {ManifestFormat.LatestFileName}: object {missing} " +
                "is named by the manifest but not present in the tree");
    }

    /// <summary>First object path the manifest names that is not present under
    /// <paramref name="outDir"/>, or null.</summary>
    public static string? MissingObject(string outDir, Manifest manifest) =>
        manifest.Files.Select(f => f.Sha256).Distinct()
            .Where(sha => !File.Exists(Fs.LocalObject(outDir, sha)))
            .Select(Hashing.ObjectPath)
            .FirstOrDefault();

    /// <summary>
    /// Unsigned manifest skeleton stamped with the current schema version and a UTC timestamp.
    /// <paramref name="files"/> is stored as given — <see cref="ManifestJson.SerializeManifest"/> sorts by
    /// path at serialization time, and the signature then covers this canonical form.
    /// <paramref name="channel"/> null → <see cref="ManifestFormat.DefaultChannel"/>; null
    /// <paramref name="createdAt"/> → now; null <paramref name="mirrors"/> → none.
    /// Does not validate or sign.
    /// </summary>
    public static Manifest BuildManifest(PackageType type, int version, IReadOnlyList<ManifestFile> files,
        string? channel = null, IReadOnlyList<string>? mirrors = null, string? createdAt = null) => new()
        {
            PackageType = type, BuildVersion = version, Channel = channel ?? ManifestFormat.DefaultChannel,
            CreatedAt = createdAt ?? DateTime.UtcNow.ToString(ManifestFormat.TimestampFormat),
            Mirrors = mirrors?.ToList() ?? new(),
            TotalFiles = files.Count, TotalSize = files.Sum(f => f.Size), Signature = null,
            Files = [.. files],
        };
}

using System.Security.Cryptography;

namespace Pelbera.Shared;

/// <summary>
/// Hashing and path conventions shared by all phases.
///
/// <para><b>Content-addressed objects</b> are named by the SHA-256 of the RAW FILE BYTES — never of the
/// compressed bytes — and stored compressed at
/// <c>objects/&lt;first2hex&gt;/&lt;fullhex&gt;.zst</c> under the content root.
/// Two files with identical content share one object.</para>
/// </summary>
public static class Hashing
{
    /// <summary>Lowercase hex of a byte span.</summary>
    public static string ToHex(ReadOnlySpan<byte> bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>SHA-256 hex of an in-memory buffer.</summary>
    public static string Sha256Hex(ReadOnlySpan<byte> data) => ToHex(SHA256.HashData(data));

    /// <summary>SHA-256 hex of a stream from its current position to the end.</summary>
    public static string Sha256Hex(Stream stream) => ToHex(SHA256.HashData(stream));

    /// <summary>SHA-256 hex of a file on disk (streamed; safe for multi-GB pack files).</summary>
    public static string Sha256HexOfFile(string path)
    {
        // A 1 MiB buffer with SequentialScan keeps memory flat while hashing large files.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        return Sha256Hex(fs);
    }

    /// <summary>Relative object path for a content hash: <c>objects/ab/abcdef….zst</c>.</summary>
    public static string ObjectPath(string sha256Hex)
    {
        // Only the length is checked, not the hex characters. The name is used exactly as given,
        // so it should already be lowercase.
        if (sha256Hex.Length != 64) throw new ArgumentException($"expected 64-hex SHA-256, got {sha256Hex.Length} chars", nameof(sha256Hex));
        // The first two hex characters form the directory, e.g. "ab12…" gives
        // objects/ab/ab12….zst.
        return $"objects/{sha256Hex[0]}{sha256Hex[1]}/{sha256Hex}.zst";
    }

    /// <summary>
    /// True when a path is safe to map into a content root (untrusted package input): no absolute roots,
    /// no backslashes, no traversal, no empty segments, no colons.
    /// </summary>
    public static bool IsSafeRelativePath(string path)
    {
        // Null or empty, a leading '/' (absolute) and any backslash are rejected before the
        // segment checks.
        if (string.IsNullOrEmpty(path) || path.StartsWith('/') || path.Contains('\\')) return false;
        if (path.Contains(':')) return false; // drive letters / alternate data streams
        // Splitting on '/' turns "a//b" or a trailing '/' into an empty segment, which is
        // rejected.
        foreach (var seg in path.Split('/'))
            if (seg.Length == 0 || seg == "." || seg == "..") return false;
        return true;
    }
}

using System.Security.Cryptography;
using ZstdSharp;
using ZstdSharp.Unsafe;

namespace Pelbera.Shared;

/// <summary>
/// zstd object handling for content-addressed packages: objects are named by SHA-256 of the RAW
/// file bytes and stored compressed, using the ZstdSharp managed encoder/decoder (no host zstd
/// binary needed). Callers stream with <see cref="DecompressToFile"/> (O(1) memory; game files reach multi-GB).
/// </summary>
public static class Zstd
{
    /// <summary>
    /// Compress a file to an object file with the ZstdSharp managed encoder at
    /// <paramref name="level"/>, using <paramref name="workers"/> threads when above one.
    /// Returns the compressed size.
    /// </summary>
    public static long CompressToFile(string sourcePath, string destPath, int level, int workers = 0)
    {
        using var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20,
            FileOptions.SequentialScan);
        using (var dest = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        using (var compress = new CompressionStream(dest, level, 0, true))
        {
            // Worker threads are used only above one; 0 and 1 keep single-threaded compression.
            if (workers > 1) compress.SetParameter(ZSTD_cParameter.ZSTD_c_nbWorkers, workers);
            // The using block closes the encoder first so the frame is complete before its length
            // is read.
            input.CopyTo(compress, 1 << 20);
        }
        // The size is read back from disk after the streams close, so it includes the frame end.
        return new FileInfo(destPath).Length;
    }

    /// <summary>
    /// Decompress the zstd content of <paramref name="compressed"/> into <paramref name="rawOut"/>.
    /// Throws if the stream is not a complete, well-formed zstd frame.
    /// </summary>
    public static void Decompress(Stream compressed, Stream rawOut)
    {
        // The trailing true leaves compressed open; the caller owns and closes both streams.
        using var dec = new DecompressionStream(compressed, 0, true, true);
        dec.CopyTo(rawOut, bufferSize: 1 << 20);
    }

    /// <summary>
    /// SHA-256 hex of the decompressed content of an object file — the file's identity
    /// (its name) and the manifest's per-file identity.
    /// </summary>
    public static string Sha256OfDecompressed(string objectPath)
    {
        using var fs = new FileStream(objectPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20,
            FileOptions.SequentialScan);
        using var dec = new DecompressionStream(fs, 0, true, true);
        // The hash is of the raw bytes, which should equal the object's file name.
        return Hashing.Sha256Hex(dec);
    }

    /// <summary>
    /// Decompress an object file to <paramref name="destRawPath"/>, hashing the raw bytes as
    /// they stream through. Updater-side callers must keep the destination outside the install
    /// root.
    /// </summary>
    public static string DecompressToFile(string objectPath, string destRawPath)
    {
        using var src = new FileStream(objectPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20,
            FileOptions.SequentialScan);
        using var dec = new DecompressionStream(src, 0, true, true);
        using var dest = new FileStream(destRawPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        using var sha = SHA256.Create();
        // Writing through the CryptoStream hashes and stores each chunk in one pass.
        using var tee = new CryptoStream(dest, sha, CryptoStreamMode.Write);
        dec.CopyTo(tee, 1 << 20);
        // FlushFinalBlock finalizes the hash; without it sha.Hash is not set.
        tee.FlushFinalBlock();
        return Hashing.ToHex(sha.Hash!);
    }
}

using System.Security.Cryptography;

namespace Pelbera.Shared;

/// <summary>
/// Deals with CDN-relative ("manifest") paths: '/' separated, <b>no</b> leading separator, relative
/// to the content root. All mapping is done in terms of a caller-supplied root.
/// </summary>
public static class Fs
{
    /// <summary>Map a CDN-relative path to a native local path under <paramref name="root"/>.</summary>
    public static string LocalPath(string root, string cdnRel)
        => Path.Combine(root, cdnRel.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>Local path of a content object by hash.</summary>
    public static string LocalObject(string root, string sha)
        => LocalPath(root, Hashing.ObjectPath(sha));

    /// <summary>
    /// Write bytes via a temp file + rename so a crash mid-write never leaves a truncated file that
    /// later reads accept. Creates parent directories.
    /// </summary>
    public static void WriteAtomic(string path, byte[] bytes)
    {
        // GetFullPath gives a bare file name a parent directory; without it GetDirectoryName would
        // return empty.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temp name is fixed, so two concurrent writers to the same path share one temp file.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        // The rename replaces any existing file; readers see either the old bytes or the new bytes
        // in full.
        File.Move(tmp, path, overwrite: true);
    }
}

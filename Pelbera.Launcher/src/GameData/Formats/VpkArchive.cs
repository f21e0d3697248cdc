using System.Buffers.Binary;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Pelbera.Launcher.GameData.Formats;

/// <summary>
/// A VPK archive (versions 1 and 2): the directory file's tree, read once on open, and file data
/// read on demand from the directory file or its numbered chunks (<c>pak01_000.vpk</c>, ...).
/// </summary>
/// <remarks>
/// Reads are positional, so several threads may read at once (the icon extraction does).
/// </remarks>
public sealed class VpkArchive : IDisposable
{
    private const uint Signature = 0x55AA1234;
    private const ushort InDirectoryFile = 0x7FFF;

    private readonly string _dirPath;
    private int _dataStart;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<string>> _folders = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, SafeFileHandle> _handles = [];

    private sealed record Entry(byte[] Preload, ushort Archive, uint Offset, uint Length);

    private VpkArchive(string dirPath) => _dirPath = dirPath;

    public static VpkArchive Open(string path)
    {
        var archive = new VpkArchive(path);
        // A directory file that cannot be read closes the handle it opened.
        try { archive.ReadDirectory(); }
        catch { archive.Dispose(); throw; }
        return archive;
    }

    private void ReadDirectory()
    {
        var handle = Handle(InDirectoryFile);
        var header = new byte[28];
        var headerRead = RandomAccess.Read(handle, header, 0);
        if (headerRead < 12 || BinaryPrimitives.ReadUInt32LittleEndian(header) != Signature)
            throw new InvalidDataException($"'{_dirPath}' is not a VPK directory file.");
        var version = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
        var treeSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
        // Version 2 adds four section sizes (file data, archive and other MD5s, signature) to the header.
        var headerSize = version switch
        {
            1 => 12,
            2 => 28,
            _ => throw new NotSupportedException($"VPK version {version} is not supported."),
        };
        _dataStart = headerSize + treeSize;
        // Only the tree is read; data kept in the directory file stays on disk until asked for.
        var tree = new byte[treeSize];
        ReadAt(handle, tree, headerSize, _dirPath);
        ReadTree(tree);
    }

    /// <summary>The full paths of the files directly in <paramref name="folder"/>, not in its subfolders.</summary>
    public IReadOnlyList<string> ListDirectory(string folder) =>
        _folders.TryGetValue(folder, out var files) ? files : [];

    /// <summary>A file's bytes: its preload bytes followed by its data in the archive.</summary>
    /// <exception cref="FileNotFoundException">The archive has no such file.</exception>
    public byte[] Read(string path)
    {
        if (!_entries.TryGetValue(path, out var entry)) throw new FileNotFoundException($"'{path}' is not in the VPK.", path);

        var bytes = new byte[entry.Preload.Length + entry.Length];
        entry.Preload.CopyTo(bytes, 0);
        if (entry.Length == 0) return bytes;

        // Data kept in the directory file is placed after the tree.
        var offset = entry.Archive == InDirectoryFile ? _dataStart + entry.Offset : entry.Offset;
        ReadAt(Handle(entry.Archive), bytes.AsSpan(entry.Preload.Length), offset, path);
        return bytes;
    }

    public void Dispose()
    {
        lock (_handles)
        {
            foreach (var handle in _handles.Values) handle.Dispose();
            _handles.Clear();
        }
    }

    /// <summary>The open chunk, or the directory file itself, opened on first use.</summary>
    private SafeFileHandle Handle(ushort archive)
    {
        lock (_handles)
        {
            if (_handles.TryGetValue(archive, out var handle)) return handle;
            // "pak01_dir.vpk" names its chunks "pak01_000.vpk", "pak01_001.vpk", ...
            var path = archive == InDirectoryFile
                ? _dirPath
                : Path.Combine(Path.GetDirectoryName(_dirPath)!,
                    Path.GetFileName(_dirPath).Replace("_dir.vpk", $"_{archive:D3}.vpk", StringComparison.OrdinalIgnoreCase));
            handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            _handles[archive] = handle;
            return handle;
        }
    }

    /// <summary>
    /// The tree groups files by extension, then folder, then name, each list ending in an empty
    /// string. A single space stands for no extension or the root folder.
    /// </summary>
    private void ReadTree(byte[] dir)
    {
        var at = 0;
        while (NextString(dir, ref at) is { Length: > 0 } extension)
        {
            while (NextString(dir, ref at) is { Length: > 0 } folder)
            {
                while (NextString(dir, ref at) is { Length: > 0 } name)
                {
                    // CRC (u32), preload size (u16), archive index (u16), offset (u32), length
                    // (u32), terminator (u16), then the preload bytes.
                    var entry = dir.AsSpan(at, 18);
                    var preload = BinaryPrimitives.ReadUInt16LittleEndian(entry[4..]);
                    var archive = BinaryPrimitives.ReadUInt16LittleEndian(entry[6..]);
                    var offset = BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]);
                    var length = BinaryPrimitives.ReadUInt32LittleEndian(entry[12..]);
                    at += 18;

                    var key = folder == " " ? "" : folder;
                    var path = (key.Length > 0 ? key + "/" : "") + name + (extension == " " ? "" : "." + extension);
                    _entries[path] = new Entry(dir.AsSpan(at, preload).ToArray(), archive, offset, length);
                    at += preload;

                    if (!_folders.TryGetValue(key, out var files)) _folders[key] = files = [];
                    files.Add(path);
                }
            }
        }
    }

    private static void ReadAt(SafeFileHandle handle, Span<byte> target, long offset, string name)
    {
        while (target.Length > 0)
        {
            var read = RandomAccess.Read(handle, target, offset);
            if (read == 0) throw new InvalidDataException($"'{name}' runs past the end of its VPK file.");
            target = target[read..];
            offset += read;
        }
    }

    private static string NextString(byte[] bytes, ref int at)
    {
        var end = Array.IndexOf(bytes, (byte)0, at);
        if (end < 0) throw new InvalidDataException("VPK directory tree is truncated.");
        var text = Encoding.UTF8.GetString(bytes, at, end - at);
        at = end + 1;
        return text;
    }
}

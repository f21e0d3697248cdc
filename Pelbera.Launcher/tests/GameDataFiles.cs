using System.Text;
using K4os.Compression.LZ4;

namespace Pelbera.Launcher.Tests;

/// <summary>Writes the game's file formats for GameDataTests: VPKs, compiled resources, binary KV3 and textures.</summary>
internal static class GameDataFiles
{
    /// <summary>
    /// A VPK at <paramref name="dirPath"/>: version 1 keeps the data in the directory file, version 2
    /// in chunk 000. The first <paramref name="preload"/> bytes of each file are stored as preload.
    /// </summary>
    public static void Vpk(string dirPath, int version, Dictionary<string, byte[]> files, int preload = 0)
    {
        var tree = new MemoryStream();
        var data = new MemoryStream();
        var w = new BinaryWriter(tree);
        void Str(string s) { w.Write(Encoding.UTF8.GetBytes(s)); w.Write((byte)0); }
        foreach (var ext in files.GroupBy(f => Path.GetExtension(f.Key).TrimStart('.')))
        {
            Str(ext.Key.Length > 0 ? ext.Key : " ");
            foreach (var dir in ext.GroupBy(f => Path.GetDirectoryName(f.Key)!))
            {
                Str(dir.Key.Length > 0 ? dir.Key : " ");
                foreach (var (path, bytes) in dir)
                {
                    var pre = Math.Min(preload, bytes.Length);
                    Str(Path.GetFileNameWithoutExtension(path));
                    w.Write(0u);
                    w.Write((ushort)pre);
                    w.Write((ushort)(version == 1 ? 0x7FFF : 0));
                    w.Write((uint)data.Length);
                    w.Write((uint)(bytes.Length - pre));
                    w.Write((ushort)0xFFFF);
                    w.Write(bytes, 0, pre);
                    data.Write(bytes, pre, bytes.Length - pre);
                }
                Str("");
            }
            Str("");
        }
        Str("");

        using var file = new BinaryWriter(File.Create(dirPath));
        file.Write(0x55AA1234u);
        file.Write((uint)version);
        file.Write((uint)tree.Length);
        if (version == 2) file.Write(new byte[16]);
        file.Write(tree.ToArray());
        if (version == 1) file.Write(data.ToArray());
        else File.WriteAllBytes(dirPath.Replace("_dir.vpk", "_000.vpk"), data.ToArray());
    }

    /// <summary>A compiled resource with an empty RED2 block and then <paramref name="data"/> as its DATA block.</summary>
    public static byte[] Resource(byte[] data)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(40 + data.Length);
        w.Write((ushort)12);
        w.Write((ushort)0);
        w.Write(8); // block table at 16
        w.Write(2);
        w.Write("RED2"u8);
        w.Write(40 - 20);
        w.Write(0);
        w.Write("DATA"u8);
        w.Write(40 - 32);
        w.Write(data.Length);
        w.Write(data);
        return ms.ToArray();
    }

    /// <summary>
    /// Binary KV3 of a tree of dictionaries, object arrays, strings, ints, longs, doubles, bools and
    /// nulls. Version 0 is the legacy layout; compression 0 is none, 1 LZ4, 2 zstd.
    /// </summary>
    public static byte[] Kv3(object tree, int version = 2, int compression = 0)
    {
        var legacy = version == 0;
        var strings = new List<string>();
        var (b4, b8, types) = (new MemoryStream(), new MemoryStream(), new MemoryStream());
        // The legacy layout writes every value into one stream.
        var w4 = new BinaryWriter(b4);
        var w8 = legacy ? w4 : new BinaryWriter(b8);
        var wt = legacy ? w4 : new BinaryWriter(types);
        int Id(string s)
        {
            if (!strings.Contains(s)) strings.Add(s);
            return strings.IndexOf(s);
        }
        void Value(object? v, string? name)
        {
            if (legacy && name is not null) w4.Write(Id(name));
            wt.Write((byte)(v switch { null => 1, true => 13, false => 14, int => 11, long => 3, double => 5, string => 6, object?[] => 8, _ => 9 }));
            if (!legacy && name is not null) w4.Write(Id(name));
            switch (v)
            {
                case int i: w4.Write(i); break;
                case long l: w8.Write(l); break;
                case double d: w8.Write(d); break;
                case string s: w4.Write(Id(s)); break;
                case object?[] a: w4.Write(a.Length); foreach (var x in a) Value(x, null); break;
                case Dictionary<string, object?> o: w4.Write(o.Count); foreach (var (k, x) in o) Value(x, k); break;
            }
        }
        Value(tree, null);

        var table = strings.SelectMany(s => Encoding.UTF8.GetBytes(s + "\0")).ToArray();
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        if (legacy)
        {
            w.Write(strings.Count);
            w.Write(table);
            w.Write(b4.ToArray());
            w.Write(-1);
        }
        else
        {
            w.Write(strings.Count);
            w.Write(b4.ToArray());
            if (ms.Length % 8 != 0) w.Write(0);
            w.Write(b8.ToArray());
            w.Write(table);
            w.Write(types.ToArray());
            w.Write(0xFFEEDD00);
        }
        var raw = ms.ToArray();
        var packed = compression switch { 0 => raw, 1 => Lz4(raw), _ => new ZstdSharp.Compressor().Wrap(raw).ToArray() };

        ms = new MemoryStream();
        w = new BinaryWriter(ms);
        if (legacy)
        {
            w.Write(0x03564B56);
            w.Write(new Guid(compression == 1 ? "6847348a-63a1-4f5c-a197-53806fd9b119" : "1b860500-f7d8-40c1-ad82-75a48267e714").ToByteArray());
            w.Write(new byte[16]);
            if (compression == 1) w.Write(raw.Length);
        }
        else
        {
            w.Write(0x4B563300 + version);
            w.Write(new byte[16]);
            w.Write(compression);
            if (version == 2) w.Write(compression == 1 ? 16384 << 16 : 0); // dictionary id, frame size
            w.Write(0); // one-byte values
            w.Write(1 + (int)b4.Length / 4);
            w.Write((int)b8.Length / 8);
            if (version == 2)
            {
                w.Write(table.Length + (int)types.Length);
                w.Write(0); // object and array counts
            }
            w.Write(raw.Length);
            if (version == 2)
            {
                w.Write(packed.Length);
                w.Write(0L); // no blob blocks
            }
        }
        w.Write(packed);
        return ms.ToArray();
    }

    /// <summary>
    /// A texture whose mips are given largest first and stored smallest first; with
    /// <paramref name="lz4"/> each mip is stored LZ4-compressed where that is smaller.
    /// </summary>
    public static byte[] Vtex(int format, int width, int height, byte[][] mips, bool lz4 = false)
    {
        var stored = mips.Select(m => lz4 && Lz4(m) is var c && c.Length < m.Length ? c : m).ToArray();
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write((ushort)1);
        w.Write((ushort)0);
        w.Write(new byte[16]);
        w.Write((ushort)width);
        w.Write((ushort)height);
        w.Write((ushort)1);
        w.Write((byte)format);
        w.Write((byte)mips.Length);
        w.Write(0);
        // The extra data table follows the 40-byte header: one entry listing the stored mip sizes.
        w.Write(lz4 ? 8 : 0);
        w.Write(lz4 ? 1 : 0);
        if (lz4)
        {
            w.Write(4);
            w.Write(8);
            w.Write(12 + 4 * mips.Length);
            w.Write(1);
            w.Write(8);
            w.Write(mips.Length);
            foreach (var m in stored) w.Write(m.Length);
        }
        return [.. Resource(ms.ToArray()), .. stored.Reverse().SelectMany(m => m)];
    }

    private static byte[] Lz4(byte[] raw)
    {
        var packed = new byte[LZ4Codec.MaximumOutputSize(raw.Length)];
        return packed[..LZ4Codec.Encode(raw, packed)];
    }
}

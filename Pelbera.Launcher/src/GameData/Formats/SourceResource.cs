using System.Buffers.Binary;
using System.Text;

namespace Pelbera.Launcher.GameData.Formats;

/// <summary>
/// A compiled resource (<c>*_c</c>): its header and block table, and each block's bytes by type.
/// </summary>
/// <remarks>
/// Header: file size (u32), header version (u16, 12), type version (u16), block table offset
/// (u32, from its own field) and block count (u32). Each block entry is a four-letter type, an
/// offset (u32, from its own field) and a size (u32).
/// </remarks>
public sealed class SourceResource
{
    private const ushort HeaderVersion = 12;

    private readonly byte[] _bytes;
    private readonly List<(string Type, int Offset, int Size)> _blocks;

    private SourceResource(byte[] bytes, List<(string, int, int)> blocks)
    {
        _bytes = bytes;
        _blocks = blocks;
    }

    public static SourceResource Parse(byte[] bytes)
    {
        if (bytes.Length < 16 || BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(4)) != HeaderVersion)
            throw new InvalidDataException("Not a compiled resource.");

        var table = 8 + (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(8));
        var count = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(12));
        var blocks = new List<(string, int, int)>(count);
        for (var i = 0; i < count; i++)
        {
            var entry = table + i * 12;
            if (entry < 0 || entry + 12 > bytes.Length) throw new InvalidDataException("Resource block table is truncated.");
            var offset = entry + 4 + (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(entry + 4));
            var size = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(entry + 8));
            if (offset < 0 || size < 0 || offset + size > bytes.Length) throw new InvalidDataException("Resource block lies outside the file.");
            blocks.Add((Encoding.ASCII.GetString(bytes, entry, 4), offset, size));
        }
        return new SourceResource(bytes, blocks);
    }

    /// <summary>The bytes of the first block of <paramref name="type"/>, e.g. <c>DATA</c>.</summary>
    public byte[] Block(string type)
    {
        var (offset, size) = Find(type);
        return _bytes.AsSpan(offset, size).ToArray();
    }

    /// <summary>The file offset just past a block; a texture's mip data starts there.</summary>
    public int End(string type)
    {
        var (offset, size) = Find(type);
        return offset + size;
    }

    private (int Offset, int Size) Find(string type)
    {
        foreach (var block in _blocks)
            if (block.Type == type) return (block.Offset, block.Size);
        throw new InvalidDataException($"Resource has no {type} block.");
    }
}

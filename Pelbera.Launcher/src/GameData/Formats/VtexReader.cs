using System.Buffers.Binary;
using BCnEncoder.Decoder;
using BCnEncoder.Shared;
using K4os.Compression.LZ4;
using StbImageWriteSharp;

namespace Pelbera.Launcher.GameData.Formats;

/// <summary>One decoded texture: either RGBA pixels or the PNG file the texture carried as is.</summary>
public sealed class VtexImage
{
    internal readonly int Width, Height;
    internal readonly byte[]? Rgba;
    private readonly byte[]? _png;

    internal VtexImage(int width, int height, byte[] rgba) => (Width, Height, Rgba) = (width, height, rgba);

    internal VtexImage(byte[] png) => _png = png;

    public byte[] ToPng()
    {
        if (_png is not null) return _png;
        using var output = new MemoryStream();
        new ImageWriter().WritePng(Rgba!, Width, Height, ColorComponents.RedGreenBlueAlpha, output);
        return output.ToArray();
    }
}

/// <summary>
/// Reads the largest mip of a compiled texture (<c>vtex_c</c>) in the formats panorama images use:
/// RGBA8888, BGRA8888, DXT1, DXT5 and the two that carry a PNG file.
/// </summary>
/// <remarks>
/// The DATA block is the texture header: version (u16), flags (u16), reflectivity (4 floats),
/// width, height, depth (u16 each), format and mip count (a byte each), picmip size (u32), and the
/// extra data table's offset (u32, from its own field) and count (u32). Mips follow the DATA block,
/// smallest first. Extra data of type 4 lists each mip's stored size, and a flag saying whether a
/// mip smaller than its decoded size is LZ4-compressed.
/// </remarks>
public static class VtexReader
{
    private const int Dxt1 = 1, Dxt5 = 2, Rgba8888 = 4, PngRgba8888 = 16, PngDxt5 = 18, Bgra8888 = 28;
    private const uint CompressedMipSizes = 4;

    public static VtexImage Read(byte[] bytes)
    {
        try { return ReadTexture(bytes); }
        // An offset or size that points past the file is a damaged texture, which the caller skips.
        catch (ArgumentOutOfRangeException error) { throw new InvalidDataException("Texture data is truncated.", error); }
    }

    private static VtexImage ReadTexture(byte[] bytes)
    {
        var resource = SourceResource.Parse(bytes);
        var header = resource.Block("DATA");
        if (header.Length < 40 || BinaryPrimitives.ReadUInt16LittleEndian(header) != 1)
            throw new InvalidDataException("Unknown texture header.");
        int width = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(20));
        int height = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(22));
        int format = header[26];
        int mips = header[27];
        var data = resource.End("DATA");

        // A PNG-carrying texture holds the PNG file itself, which is served as is.
        if (format is PngRgba8888 or PngDxt5)
        {
            var png = bytes[data..];
            if (png.Length < 8 || BinaryPrimitives.ReadUInt64BigEndian(png) != 0x89504E470D0A1A0A)
                throw new InvalidDataException("Texture does not carry a PNG.");
            return new VtexImage(png);
        }
        if (format is not (Dxt1 or Dxt5 or Rgba8888 or Bgra8888))
            throw new NotSupportedException($"Texture format {format} is not supported.");

        var (compressed, stored) = StoredSizes(header);
        // Skip every smaller mip to reach mip 0, the largest, which is stored last.
        for (var mip = mips - 1; mip > 0; mip--) data += stored?[mip] ?? MipSize(format, width >> mip, height >> mip);

        var size = MipSize(format, width, height);
        var storedSize = stored?[0] ?? size;
        var pixels = bytes.AsSpan(data, storedSize);
        byte[] mip0;
        if (compressed && storedSize < size)
        {
            mip0 = new byte[size];
            if (LZ4Codec.Decode(pixels, mip0) != size) throw new InvalidDataException("Texture mip does not decode to its size.");
        }
        else mip0 = pixels[..size].ToArray();

        return new VtexImage(width, height, format switch
        {
            Dxt1 => Decode(mip0, width, height, CompressionFormat.Bc1WithAlpha),
            Dxt5 => Decode(mip0, width, height, CompressionFormat.Bc3),
            Bgra8888 => SwapRedBlue(mip0),
            _ => mip0,
        });
    }

    /// <summary>The compressed-mip flag and per-mip stored sizes from the extra data, when present.</summary>
    private static (bool Compressed, int[]? Sizes) StoredSizes(byte[] header)
    {
        var table = 32 + (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(32));
        var count = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(36));
        for (var i = 0; i < count; i++)
        {
            // Each entry: type (u32), offset (u32, from its own field), size (u32).
            var entry = table + i * 12;
            if (BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(entry)) != CompressedMipSizes) continue;
            var at = entry + 4 + (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(entry + 4));
            // Payload: compressed flag (u32), offset to the sizes (u32, from its own field), count (u32).
            var compressed = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(at)) == 1;
            var sizes = at + 4 + (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(at + 4));
            var mips = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(at + 8));
            var result = new int[mips];
            for (var mip = 0; mip < mips; mip++) result[mip] = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(sizes + mip * 4));
            return (compressed, result);
        }
        return (false, null);
    }

    /// <summary>Bytes of one mip: whole 4x4 blocks for DXT, four bytes a pixel otherwise.</summary>
    private static int MipSize(int format, int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        return format switch
        {
            Dxt1 => (width + 3) / 4 * ((height + 3) / 4) * 8,
            Dxt5 => (width + 3) / 4 * ((height + 3) / 4) * 16,
            _ => width * height * 4,
        };
    }

    private static byte[] Decode(byte[] blocks, int width, int height, CompressionFormat format)
    {
        var pixels = new BcDecoder().DecodeRaw(blocks, width, height, format);
        var rgba = new byte[pixels.Length * 4];
        for (var i = 0; i < pixels.Length; i++)
            (rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]) = (pixels[i].r, pixels[i].g, pixels[i].b, pixels[i].a);
        return rgba;
    }

    private static byte[] SwapRedBlue(byte[] bgra)
    {
        for (var i = 0; i < bgra.Length; i += 4) (bgra[i], bgra[i + 2]) = (bgra[i + 2], bgra[i]);
        return bgra;
    }
}

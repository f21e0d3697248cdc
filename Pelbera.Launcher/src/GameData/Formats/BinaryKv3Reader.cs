using System.Buffers.Binary;
using System.Text;
using K4os.Compression.LZ4;

namespace Pelbera.Launcher.GameData.Formats;

/// <summary>
/// Reads binary KeyValues3 as compiled resources carry it: the legacy <c>VKV\x03</c> layout
/// (uncompressed or LZ4) and the versioned layouts 1 and 2 (uncompressed, LZ4 or zstd).
/// </summary>
/// <remarks>
/// The legacy layout keeps everything in one stream: string table, then each value's name id,
/// type byte and data in order. The versioned layouts split the same walk over separate buffers
/// (one-byte, four-byte and eight-byte values, then strings and type bytes), each read in order.
/// Any other layout is refused rather than guessed at.
/// </remarks>
public static class BinaryKv3Reader
{
    private const uint LegacyMagic = 0x03564B56; // "VKV\x03"
    private const uint VersionedMagic = 0x4B563300; // "\x013VK" for version 1: the version is the low byte
    private const uint LegacyTrailer = 0xFFFFFFFF;
    private const uint VersionedTrailer = 0xFFEEDD00;

    private static readonly Guid EncodingBinary = new("1b860500-f7d8-40c1-ad82-75a48267e714");
    private static readonly Guid EncodingLz4 = new("6847348a-63a1-4f5c-a197-53806fd9b119");

    public static Kv3Node Read(ReadOnlySpan<byte> data)
    {
        if (data.Length < 4) throw new InvalidDataException("KV3 data is too short.");
        try
        {
            var magic = BinaryPrimitives.ReadUInt32LittleEndian(data);
            if (magic == LegacyMagic) return ReadLegacy(data);
            if ((magic & 0xFFFFFF00) == VersionedMagic) return ReadVersioned(data, (int)(magic & 0xFF));
            throw new InvalidDataException($"Not binary KV3 (magic 0x{magic:X8}).");
        }
        // A count or offset that points past its buffer is a damaged file, not a bug here.
        catch (ArgumentOutOfRangeException error) { throw new InvalidDataException("KV3 data is truncated.", error); }
        catch (IndexOutOfRangeException error) { throw new InvalidDataException("KV3 data is truncated.", error); }
    }

    private static Kv3Node ReadLegacy(ReadOnlySpan<byte> data)
    {
        // Header: magic, encoding GUID, format GUID (the format is not needed to read the tree).
        var encoding = new Guid(data.Slice(4, 16));
        var body = data[36..];
        byte[] buffer;
        if (encoding == EncodingBinary) buffer = body.ToArray();
        else if (encoding == EncodingLz4) buffer = Lz4(body[4..], BinaryPrimitives.ReadInt32LittleEndian(body));
        else throw new NotSupportedException($"KV3 encoding {encoding} is not supported.");

        return new Walk(buffer, legacy: true).ReadRoot(LegacyTrailer);
    }

    private static Kv3Node ReadVersioned(ReadOnlySpan<byte> data, int version)
    {
        if (version is not (1 or 2)) throw new NotSupportedException($"KV3 version {version} is not supported.");

        // Header after the magic and the format GUID; version 2 adds compression details, the
        // string-and-type size and the binary blob counts.
        var header = data[20..];
        var compression = BinaryPrimitives.ReadInt32LittleEndian(header);
        int bytes1, bytes4, bytes8, size;
        ReadOnlySpan<byte> payload;
        if (version == 1)
        {
            bytes1 = BinaryPrimitives.ReadInt32LittleEndian(header[4..]);
            bytes4 = BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
            bytes8 = BinaryPrimitives.ReadInt32LittleEndian(header[12..]);
            size = BinaryPrimitives.ReadInt32LittleEndian(header[16..]);
            // Version 1 compresses everything that follows the header.
            payload = header[20..];
        }
        else
        {
            var dictionary = BinaryPrimitives.ReadUInt16LittleEndian(header[4..]);
            bytes1 = BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
            bytes4 = BinaryPrimitives.ReadInt32LittleEndian(header[12..]);
            bytes8 = BinaryPrimitives.ReadInt32LittleEndian(header[16..]);
            size = BinaryPrimitives.ReadInt32LittleEndian(header[28..]);
            var compressedSize = BinaryPrimitives.ReadInt32LittleEndian(header[32..]);
            var blobs = BinaryPrimitives.ReadInt32LittleEndian(header[36..]);
            if (dictionary != 0) throw new NotSupportedException("KV3 with a compression dictionary is not supported.");
            // Blobs live in separately compressed frames after the buffer; definitions carry none.
            if (blobs != 0) throw new NotSupportedException("KV3 with binary blob blocks is not supported.");
            payload = header[44..].Slice(0, compressedSize);
        }

        var buffer = compression switch
        {
            0 => payload[..size].ToArray(),
            1 => Lz4(payload, size),
            2 => Zstd(payload, size),
            _ => throw new NotSupportedException($"KV3 compression {compression} is not supported."),
        };
        return new Walk(buffer, legacy: false, bytes1, bytes4, bytes8).ReadRoot(VersionedTrailer);
    }

    private static byte[] Lz4(ReadOnlySpan<byte> source, int size)
    {
        var output = new byte[size];
        if (LZ4Codec.Decode(source, output) != size) throw new InvalidDataException("KV3 LZ4 data does not decode to its stated size.");
        return output;
    }

    private static byte[] Zstd(ReadOnlySpan<byte> source, int size)
    {
        var output = new byte[size];
        using var zstd = new ZstdSharp.Decompressor();
        if (!zstd.TryUnwrap(source, output, out var written) || written != size) throw new InvalidDataException("KV3 zstd data does not decode to its stated size.");
        return output;
    }

    /// <summary>
    /// The walk over a decompressed buffer. Each value kind reads from its own cursor; in the
    /// legacy layout all cursors are the one stream position.
    /// </summary>
    private sealed class Walk
    {
        private readonly byte[] _buffer;
        private readonly bool _legacy;
        private int _at1, _at4, _at8, _atTypes;
        private string[] _strings = [];

        public Walk(byte[] buffer, bool legacy, int bytes1 = 0, int bytes4 = 0, int bytes8 = 0)
        {
            _buffer = buffer;
            _legacy = legacy;
            if (!legacy)
            {
                // One-byte values, then four-byte values aligned to 4, then eight-byte values
                // aligned to 8, then the strings and the type bytes.
                _at4 = Align(bytes1, 4);
                _at8 = Align(_at4 + bytes4 * 4, 8);
                _atTypes = _at8 + bytes8 * 8;
            }
            // The string count is the first four-byte value. The table sits just before the types,
            // so the type cursor reads it (in the legacy layout it opens the stream).
            ReadStrings(Int32());
        }

        private void ReadStrings(int count)
        {
            _strings = new string[count];
            for (var i = 0; i < count; i++)
            {
                ref var at = ref Cursor(ref _atTypes);
                var end = Array.IndexOf(_buffer, (byte)0, at);
                if (end < 0) throw new InvalidDataException("KV3 string table is not terminated.");
                _strings[i] = Encoding.UTF8.GetString(_buffer, at, end - at);
                at = end + 1;
            }
        }

        public Kv3Node ReadRoot(uint trailer)
        {
            var root = Value(Type());
            // The trailer follows the last type byte; anything else means the walk went astray.
            if (BinaryPrimitives.ReadUInt32LittleEndian(_buffer.AsSpan(Cursor(ref _atTypes))) != trailer)
                throw new InvalidDataException("KV3 data does not end where its tree does.");
            return root;
        }

        private Kv3Node Value(byte type) => type switch
        {
            1 => new Kv3Node(Kv3Kind.Null, null),
            2 => new Kv3Node(Kv3Kind.Bool, Bytes(1)[0] != 0),
            3 => new Kv3Node(Kv3Kind.Int, BinaryPrimitives.ReadInt64LittleEndian(Eight())),
            4 => new Kv3Node(Kv3Kind.Int, (long)BinaryPrimitives.ReadUInt64LittleEndian(Eight())),
            5 => new Kv3Node(Kv3Kind.Double, BinaryPrimitives.ReadDoubleLittleEndian(Eight())),
            6 => new Kv3Node(Kv3Kind.String, Text(Int32())),
            // A blob's length is a four-byte value and its bytes are one-byte values.
            7 => new Kv3Node(Kv3Kind.Blob, Bytes(Int32()).ToArray()),
            8 => ReadArray(Int32(), null),
            9 => ReadObject(Int32()),
            // A typed array names its item type once, before the items.
            10 => ReadArray(Int32(), Type()),
            11 => new Kv3Node(Kv3Kind.Int, (long)Int32()),
            12 => new Kv3Node(Kv3Kind.Int, (long)(uint)Int32()),
            13 => new Kv3Node(Kv3Kind.Bool, true),
            14 => new Kv3Node(Kv3Kind.Bool, false),
            15 => new Kv3Node(Kv3Kind.Int, 0L),
            16 => new Kv3Node(Kv3Kind.Int, 1L),
            17 => new Kv3Node(Kv3Kind.Double, 0.0),
            18 => new Kv3Node(Kv3Kind.Double, 1.0),
            _ => throw new InvalidDataException($"KV3 type {type} is not known."),
        };

        private Kv3Node ReadArray(int count, byte? itemType)
        {
            var items = new List<Kv3Node>(count);
            for (var i = 0; i < count; i++) items.Add(Value(itemType ?? Type()));
            return new Kv3Node(Kv3Kind.Array, items);
        }

        private Kv3Node ReadObject(int count)
        {
            var fields = new List<KeyValuePair<string, Kv3Node>>(count);
            for (var i = 0; i < count; i++)
            {
                // The legacy layout writes a field's name before its type; the versioned ones after.
                string name;
                byte type;
                if (_legacy) { name = Text(Int32()); type = Type(); }
                else { type = Type(); name = Text(Int32()); }
                fields.Add(new(name, Value(type)));
            }
            return new Kv3Node(Kv3Kind.Object, fields);
        }

        private byte Type()
        {
            var type = Bytes(1, ref _atTypes)[0];
            // A set high bit means a flag byte follows (resource name, panorama, ...); the reader
            // needs only the type.
            if ((type & 0x80) == 0) return type;
            Bytes(1, ref _atTypes);
            return (byte)(type & 0x7F);
        }

        private string Text(int id) => id == -1 ? string.Empty : _strings[id];

        private int Int32() => BinaryPrimitives.ReadInt32LittleEndian(Bytes(4, ref _at4));

        private ReadOnlySpan<byte> Eight() => Bytes(8, ref _at8);

        private ReadOnlySpan<byte> Bytes(int count) => Bytes(count, ref _at1);

        private ReadOnlySpan<byte> Bytes(int count, ref int own)
        {
            ref var at = ref Cursor(ref own);
            var span = _buffer.AsSpan(at, count);
            at += count;
            return span;
        }

        private ref int Cursor(ref int own) => ref _legacy ? ref _at1 : ref own;

        private static int Align(int offset, int to) => (offset + to - 1) & ~(to - 1);
    }
}

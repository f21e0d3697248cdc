// SKELETON: to be implemented (issue 9)
namespace Pelbera.Launcher.GameData.Formats;

public enum Kv3Kind { Null, Bool, Int, Double, String, Blob, Array, Object }

public sealed class Kv3Node
{
    public Kv3Kind Kind { get; }
    public Kv3Node? this[string name] => null;
    public string? AsString => null;
    public long? AsInt => null;
    public bool? AsBool => null;
    public double? AsNumber => null;
    public IReadOnlyList<double> Numbers() => [];
    public IReadOnlyList<Kv3Node> Items => [];
    public IReadOnlyList<KeyValuePair<string, Kv3Node>> Fields => [];
}

public static class BinaryKv3Reader { public static Kv3Node Read(ReadOnlySpan<byte> data) => throw new NotImplementedException(); }

public sealed class SourceResource
{
    public static SourceResource Parse(byte[] bytes) => throw new NotImplementedException();
    public byte[] Block(string type) => throw new NotImplementedException();
}

public sealed class VpkArchive : IDisposable
{
    public static VpkArchive Open(string path) => throw new NotImplementedException();
    public IReadOnlyList<string> ListDirectory(string folder) => throw new NotImplementedException();
    public byte[] Read(string path) => throw new NotImplementedException();
    public void Dispose() { }
}

public sealed class VtexImage { public byte[] ToPng() => throw new NotImplementedException(); }

public static class VtexReader { public static VtexImage Read(byte[] bytes) => throw new NotImplementedException(); }

public static class LocalizationKeyValues { public static Dictionary<string, string> ReadFlat(byte[] bytes) => throw new NotImplementedException(); }

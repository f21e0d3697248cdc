using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Pelbera.Launcher.Bridge;

/// <summary>A synchronous method handler: the request's params in, the reply object out.</summary>
public delegate object? BridgeHandler(JsonNode? @params);

/// <summary>An asynchronous method handler.</summary>
public delegate Task<object?> BridgeAsyncHandler(JsonNode? @params);

/// <summary>Where UI methods are registered by name.</summary>
public interface IBridgeRegistry
{
    void On(string method, BridgeHandler handler);

    void OnAsync(string method, BridgeAsyncHandler handler);
}

/// <summary>Pushes events to the UI; callable from any thread.</summary>
public interface IBridgeEvents
{
    void PostEvent(string @event, object payload);
}

/// <summary>
/// A reply that is already JSON: its bytes land in the frame as they are, neither parsed nor
/// re-serialized.
/// </summary>
[JsonConverter(typeof(RawJsonConverter))]
public sealed record RawJson(byte[] Utf8);

internal sealed class RawJsonConverter : JsonConverter<RawJson>
{
    public override RawJson Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        return new RawJson(JsonSerializer.SerializeToUtf8Bytes(doc.RootElement));
    }

    public override void Write(Utf8JsonWriter writer, RawJson value, JsonSerializerOptions options)
        => writer.WriteRawValue(value.Utf8, skipInputValidation: false);
}

using System.Text.Json;
using System.Text.Json.Serialization;
using Pelbera.Launcher.Bridge;

namespace Pelbera.Launcher.Assistant;

/// <summary>The JSON of the game-state integration: how the game's payloads are read and how the
/// state is written for the UI.</summary>
public static class GsiJson
{
    /// <summary>snake_case both ways, so the UI sees the game's own names; combat outcomes are
    /// written as words ("win", "loss", "draw").</summary>
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };

    /// <summary>The state as the reply frame carries it, serialized once here.</summary>
    public static RawJson Raw(MatchUpdate state) => new(JsonSerializer.SerializeToUtf8Bytes(state, Options));
}

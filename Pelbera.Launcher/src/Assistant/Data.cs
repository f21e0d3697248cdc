/*
 * Immutable records with value equality that describe units and their board positions, keyword
 * synergy counts, item slots and shop offers; only BoardBuddy sets explicit JSON property names.
 */
using System.Text.Json.Serialization;

namespace Pelbera.Launcher.Assistant;

public sealed record Unit(
    int Entindex,
    int UnitId,
    UnitPosition Position,
    int Rank,
    int GoldValue,
    int KillCount,
    int KillStreak,
    List<int> Keywords,
    int UnitCapCost,
    bool CanMoveToBench,
    bool CanBeSold);

public sealed record UnitPosition(int X, int Y);

public sealed record Synergy(int Keyword, int UniqueUnitCount, int BenchAdditionalUniqueUnitCount);

public sealed record ItemSlot(int SlotIndex, int ItemId, int AssignedUnitEntindex);

/// <summary>
/// System.Text.Json reads and writes its two float coordinates under snake_case keys such as
/// desired_pos_x, unlike the integer UnitPosition.
/// </summary>
public sealed record BoardBuddy(
    [property: JsonPropertyName("desired_pos_x")]
    float DesiredPosX,

    [property: JsonPropertyName("desired_pos_y")]
    float DesiredPosY);

public sealed record ShopUnit(int UnitId, int GoldCost, List<int> Keywords, bool WillCombineTwoStars,
    bool WillCombineThreeStars, bool WantedLegendary);

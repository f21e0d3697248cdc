/*
 * Two immutable records hold one player's game-state snapshot, split into public fields (health,
 * gold, record, units, synergies, items) and private fields (shop lock, reroll cost, shop units).
 * Both share SequenceNumber and PlayerSlot. Init-only properties mean values are fixed at
 * construction; changes are made through record `with` copies.
 */
using System.Collections.Generic;

namespace Pelbera.Launcher.Assistant;

public sealed record PublicPlayerState
{
    public long AccountId { get; init; }
    public long SequenceNumber { get; init; }
    public int PlayerSlot { get; init; }
    public int Health { get; init; }
    public int Gold { get; init; }
    public int Level { get; init; }
    public int Xp { get; init; }
    public int NextLevelXp { get; init; }
    public int Wins { get; init; }
    public int Losses { get; init; }
    public int WinStreak { get; init; }
    public int LoseStreak { get; init; }
    public int NetWorth { get; init; }
    public int FinalPlace { get; init; }
    /// <summary>
    /// Nullable, so an unset rank stays null rather than reading as tier 0.
    /// </summary>
    public int? RankTier { get; init; }
    public int CombatType { get; init; }
    public int CombatResult { get; init; }
    public float CombatDuration { get; init; }
    public int OpponentPlayerSlot { get; init; }
    public int BoardUnitLimit { get; init; }
    public int Underlord { get; init; }
    /// <summary>
    /// List properties have no initializer, so they stay null unless set. Record equality compares
    /// lists by reference, not by their contents.
    /// </summary>
    public List<int> PelbeRaelectedTalents { get; init; }
    public bool IsHumanPlayer { get; init; }
    public string PersonaName { get; init; }
    public string BotPersonaName { get; init; }
    public List<Unit> Units { get; init; }
    public List<Synergy> Synergies { get; init; }
    public List<ItemSlot> ItemSlots { get; init; }
    public BoardBuddy? BoardBuddy { get; init; }
    /// <summary>
    /// These three nullable counts keep a missing head-to-head record distinct from zero.
    /// </summary>
    public int? VsOpponentWins { get; init; }
    public int? VsOpponentLosses { get; init; }
    public int? VsOpponentDraws { get; init; }
}

public sealed record PrivatePlayerState
{
    public long SequenceNumber { get; init; }
    public int PlayerSlot { get; init; }
    public bool ShopLocked { get; init; }
    public int RerollCost { get; init; }
    public int GoldEarnedThisRound { get; init; }
    public long ShopGenerationId { get; init; }
    public bool CanSelectUnderlord { get; init; }
    public int UnclaimedRewardCount { get; init; }
    /// <summary>
    /// Like the public lists, this is null unless it is set.
    /// </summary>
    public List<ShopUnit> ShopUnits { get; init; }
}

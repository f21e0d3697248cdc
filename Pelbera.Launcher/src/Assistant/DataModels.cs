/*
 * Immutable records hold match snapshots: a MatchUpdate combines match info, public and private
 * player state, the current round, and string-keyed lists of CombatRecord entries.
 */
using System.Collections.Generic;

namespace Pelbera.Launcher.Assistant;

public sealed record CombatRecord(
  int RoundNumber,
  long PlayerAccountId,
  long OpponentAccountId,
  int OpponentPlayerSlot,
  int CombatType,
  float CombatDuration,
  CombatOutcome Result,
  string Timestamp);

/// <summary>
/// PrivatePlayerAccountId is nullable and LocalPersona defaults to null, so callers may omit
/// either.
/// </summary>
public sealed record MatchUpdate(
  MatchInfo Match,
  List<PublicPlayerState> PublicPlayerStates,
  PrivatePlayerState PrivatePlayerState,
  long? PrivatePlayerAccountId,
  CurrentRound CurrentRound,
  Dictionary<string, List<CombatRecord>> CombatResults,
  bool GsiEmulated,
  string? LocalPersona = null);

public sealed record MatchInfo(string MatchId, string StartedAt, int PlayerCount, string DefinitionSet, bool JoinedLate);

public sealed record CurrentRound(int RoundNumber, string RoundPhase);

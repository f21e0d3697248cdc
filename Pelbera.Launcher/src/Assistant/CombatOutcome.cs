namespace Pelbera.Launcher.Assistant;

/// <summary>How a player's combat in a round ended. A combat still without a result has no
/// <see cref="CombatRecord"/>, so there is no "none" here.</summary>
public enum CombatOutcome
{
    Win,
    Loss,
    Draw,
}

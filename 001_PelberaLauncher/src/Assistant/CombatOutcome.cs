// SKELETON: to be implemented (issue 8)
namespace Pelbera.Launcher.Assistant;

public enum CombatOutcome { }

namespace Pelbera.Launcher.GameData;

/// <summary>
/// One Underlord build: its name, its blurb and its ability.
/// </summary>
internal sealed record UnderlordBuild(string Title, string Blurb, string Ability);

namespace Pelbera.Launcher.GameData;

/// <summary>The two definition sets a def bundle carries: <c>set_base</c> and <c>set_balance</c>.</summary>
public enum DefinitionSet { Base, Balance }

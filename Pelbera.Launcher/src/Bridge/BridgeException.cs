namespace Pelbera.Launcher.Bridge;

/// <summary>
/// Throw from a handler to send the web an error with a stable code.
/// </summary>
public sealed class BridgeException : Exception
{
    public BridgeException(string code, string message) : base(message) => Code = code;

    /// <summary>
    /// The web sees this code, so existing values must not change.
    /// </summary>
    public string Code { get; }

    public static BridgeException InvalidParams(string message) => new("invalid_params", message);
    public static BridgeException Forbidden(string message) => new("forbidden", message);
    public static BridgeException NotFound(string message) => new("not_found", message);
}

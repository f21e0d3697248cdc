namespace Pelbera.Launcher.Update;

/// <summary>An update step that failed; <see cref="Offline"/> when the CDN could not be reached.</summary>
public sealed class UpdateException(string message, bool offline = false) : Exception(message)
{
    public bool Offline { get; } = offline;
}

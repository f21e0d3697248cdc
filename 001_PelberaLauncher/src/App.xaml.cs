namespace Pelbera.Launcher;

public partial class App
{
    public static bool StartMinimized { get; private set; }

    public static IReadOnlyList<string> GameArgs { get; private set; } = [];
}

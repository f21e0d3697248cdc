// SKELETON: to be implemented (issue 6)
namespace Pelbera.Launcher.Auth;

public sealed class TokenVault(string path)
{
    public static TokenVault Default() => new(Path.Combine(LauncherPaths.Root, "session.bin"));
}

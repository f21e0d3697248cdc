// SKELETON: to be implemented (issue 7)
using Pelbera.Launcher.Bridge;

namespace Pelbera.Launcher.Boot;

public sealed class GameBoot(IBridgeEvents events, GbeAssets gbe, string listenerUri, string? gcBridgeHost, int? gcBridgePort, IReadOnlyList<string> gameArgs)
{
    public sealed class IncompleteInstallException(string message) : Exception(message);

    public bool IsRunning => false;

    public int Start(string persona, ulong steamId, string installPath, string? accessToken) => throw new NotImplementedException();

    public void AdoptRunning(string installPath) { }
}

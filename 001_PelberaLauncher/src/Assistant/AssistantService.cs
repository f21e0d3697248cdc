// SKELETON: to be implemented (issue 8)
using Pelbera.Launcher.Bridge;

namespace Pelbera.Launcher.Assistant;

public sealed class AssistantService(IBridgeEvents events, int port) : IDisposable
{
    public string ListenerUri => $"http://127.0.0.1:{port}/";
    public Func<string?>? LocalPersona { get; set; }
    public void Start() { }
    public MatchUpdate CurrentState() => throw new NotImplementedException();
    public void Dispose() { }
}

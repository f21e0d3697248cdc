/*
 * Wraps another bridge registry so each registered handler is timed, and writes one boot log mark
 * per method name once its first call finishes, whether it returned or threw.
 */
using System.Text.Json.Nodes;
using Pelbera.Launcher.Boot;

namespace Pelbera.Launcher.Bridge;

/// <summary>Logs how long each method's first call took. Never changes its arguments or result.</summary>
internal sealed class BootTimingRegistry(IBridgeRegistry inner) : IBridgeRegistry
{
    private readonly HashSet<string> _logged = new(StringComparer.Ordinal);

    public void On(string method, BridgeHandler handler) =>
        inner.On(method, (JsonNode? p) =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { return handler(p); }
            finally { Log(method, sw); }
        });

    public void OnAsync(string method, BridgeAsyncHandler handler) =>
        inner.OnAsync(method, async p =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { return await handler(p); }
            finally { Log(method, sw); }
        });

    private void Log(string method, System.Diagnostics.Stopwatch sw)
    {
        // HashSet is not thread-safe, so the check-and-add is locked; Add returns false for a name
        // already logged, so only the first finished call per method writes a mark.
        lock (_logged) { if (!_logged.Add(method)) return; }
        BootLog.Mark($"bridge {method} took {sw.ElapsedMilliseconds} ms");
    }
}

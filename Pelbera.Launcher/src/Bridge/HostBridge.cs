using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pelbera.Launcher.Bridge;

/// <summary>Host side of the UI↔backend IPC:
/// binds to the WebView2 host object <c>UI</c>, dispatches
/// requests to registered method handlers, and can push events to the UI.
///
/// Threading: <c>WebMessageReceived</c> arrives on the UI thread; handlers run
/// there. <see cref="PostEvent"/> may be called from any thread — it marshals
/// to the UI thread, because <c>PostWebMessageAsJson</c> is UI-thread-only.</summary>
public sealed class HostBridge : IBridgeEvents, IBridgeRegistry
{
    private readonly CoreWebView2 _core;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// Ordinal comparison makes method names case-sensitive.
    /// </summary>
    private readonly Dictionary<string, BridgeAsyncHandler> _handlers = new(StringComparer.Ordinal);

    /// <summary>
    /// Web defaults give camelCase property names in every frame written here.
    /// </summary>
    private static readonly JsonSerializerOptions FrameOptions = new(JsonSerializerDefaults.Web);

    public HostBridge(CoreWebView2 core)
    {
        _core = core;
        // Captures the dispatcher of the constructing thread. The bridge must therefore be created
        // on the thread that owns the WebView2, because Post marshals to this dispatcher.
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        _core.WebMessageReceived += OnWebMessageReceived;
    }

    public void On(string method, BridgeHandler handler)
        => _handlers[method] = p => Task.FromResult(handler(p));

    public void OnAsync(string method, BridgeAsyncHandler handler)
        => _handlers[method] = handler;

    public void PostEvent(string @event, object payload)
    {
        Post(JsonSerializer.Serialize(new { @event, payload }, FrameOptions));
    }

    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Never `throw` out of this async-void handler or out of the marshaled
        // Post lambda — either would be an unhandled exception (crash) rather
        // than an error on the UI thread.
        JsonObject? request;
        try
        {
            // Valid JSON that is not an object, such as an array or a literal, becomes null and is
            // dropped below.
            request = JsonNode.Parse(e.WebMessageAsJson) as JsonObject;
        }
        catch (Exception)
        {
            return; // Malformed request has no usable id — nothing to correlate.
        }

        // id and method must both be JSON strings. A numeric id gets no reply at all.
        if (request is null || BridgeHandlers.Optional(request, "id") is not { } id
            || BridgeHandlers.Optional(request, "method") is not { } method)
        {
            return;
        }

        try
        {
            if (!_handlers.TryGetValue(method, out var handler))
                throw new BridgeException("not_found", "Unknown method: " + method);
            // An absent params member passes null, which the parameter helpers treat as missing.
            var result = await handler(request["params"]);
            Respond(id, result);
        }
        catch (BridgeException ex)
        {
            RespondError(id, ex.Code, ex.Message);
        }
        catch (Exception ex)
        {
            // Any exception other than BridgeException is reported as "internal" with its own
            // message.
            RespondError(id, "internal", ex.Message);
        }
    }

    private void Respond(string id, object result)
        => Post(JsonSerializer.Serialize(new { id, result }, FrameOptions));

    private void RespondError(string id, string code, string message)
        => Post(JsonSerializer.Serialize(new { id, error = new { code, message } }, FrameOptions));

    /// <summary>Hops to the UI thread, then PostWebMessageAsJson. Guarded so a
    /// late/woken task racing the host window's close (which disposes the
    /// CoreWebView2, COM CO_E_OBJNOTCONNECTED) degrades to a dropped frame
    /// instead of an unhandled crash.</summary>
    private void Post(string json)
    {
        try
        {
            // On the UI thread the frame is posted at once. From other threads it is queued to the
            // dispatcher.
            if (_dispatcher.CheckAccess())
                _core.PostWebMessageAsJson(json);
            else
                _dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        _core.PostWebMessageAsJson(json);
                    }
                    catch (Exception)
                    {
                        // Same race, but the UI thread already tore the WebView2
                        // down between InvokeAsync and this lambda (ObjectDisposed/
                        // COM disconnect) — dropping the stale frame is correct.
                    }
                });
        }
        catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException
            or System.Runtime.InteropServices.COMException)
        {
            // The host dispatcher is already gone (the window can close before
            // an event from another thread is delivered): drop the frame.
        }
    }
}

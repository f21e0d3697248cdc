using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Pelbera.Launcher.Gc;

/// <summary>Shared plumbing for the game-content clients: URL normalisation, one-line JSON send with
/// the contract's error mapping.</summary>
internal static class GcHttp
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Trim + ensure trailing slash + verify https. HttpClient.BaseAddress handles relative
    /// path joining (<c>def-bundle/info</c>); the trailing slash keeps the base path from being
    /// replaced by the relative segment.</summary>
    public static string NormalizeBaseUrl(string baseUrl, string paramName)
    {
        string normalized = baseUrl.TrimEnd('/') + "/";
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out Uri? uri))
        {
            throw new ArgumentException($"GC base URL is not absolute: '{normalized}'", paramName);
        }
        // Plain http is accepted only for loopback hosts; any other non-https scheme is rejected.
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
        {
            throw new ArgumentException(
                $"GC base URL must be https (or loopback), got '{uri.Scheme}://{uri.Host}'", paramName);
        }
        return normalized;
    }

    /// <summary>Send and decode a JSON response body into <typeparamref name="T"/>. A non-2xx
    /// response with a parseable <c>{error,message}</c> body surfaces as a <see cref="GcApiException"/>
    /// with the contract's error code; transport failures surface as <c>error="offline",retryable=true</c>;
    /// a malformed or empty body surfaces as <c>error="internal"</c>.</summary>
    public static async Task<T> SendAsync<T>(HttpClient http, HttpRequestMessage request, CancellationToken ct)
    {
        byte[] bytes = await SendRawAsync(http, request, ct);
        try
        {
            T? reply = JsonSerializer.Deserialize<T>(bytes, Json);
            // A body that is the JSON literal null deserialises to null and is reported as empty;
            // a zero-byte body throws JsonException and lands below.
            return reply ?? throw new GcApiException(500, "internal", "empty reply body", false);
        }
        catch (JsonException)
        {
            throw new GcApiException(500, "internal", "malformed reply body", false);
        }
    }

    public static async Task<byte[]> SendRawAsync(HttpClient http, HttpRequestMessage request, CancellationToken ct)
    {
        // Disposing the request is harmless, and we own it by the time we're here.
        using HttpRequestMessage req = request;
        HttpResponseMessage resp;
        try
        {
            // The filters let the caller's own cancellation propagate as cancellation; a
            // TaskCanceledException without it comes from the HttpClient timeout and is reported
            // as offline.
            resp = await http.SendAsync(req, ct);
        }
        catch (HttpRequestException ex) when (!ct.IsCancellationRequested)
        {
            throw new GcApiException(0, "offline", "cannot reach the server: " + ex.Message, true);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new GcApiException(0, "offline", "cannot reach the server: " + ex.Message, true);
        }
        using (resp)
        {
            // The body is read before the status check so that an error reply's JSON can be
            // mapped.
            byte[] body = await resp.Content.ReadAsByteArrayAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                // Error replies from the server are never marked retryable; only transport
                // failures are.
                throw ErrorFrom(resp.StatusCode, body);
            }
            return body;
        }
    }

    /// <summary>Parse <c>{error,message}</c> off the wire; fall back to internal/"HTTP n" when the
    /// body isn't the contract's error shape (e.g. a reverse-proxy 502 HTML page).</summary>
    private static GcApiException ErrorFrom(HttpStatusCode status, byte[] body)
    {
        string error = "internal";
        // A 502 with an HTML body, for example, ends up as error "internal" with message "HTTP
        // 502".
        string message = $"HTTP {(int)status}";
        try
        {
            ErrorWire? err = JsonSerializer.Deserialize<ErrorWire>(body, Json);
            if (err is not null)
            {
                if (!string.IsNullOrEmpty(err.Error))
                {
                    error = err.Error;
                }
                if (!string.IsNullOrEmpty(err.Message))
                {
                    message = err.Message;
                }
            }
        }
        catch (JsonException)
        {
            // Leave the fallbacks in place - a non-contract body (proxy HTML) isn't fatal.
        }
        return new GcApiException((int)status, error, message, false);
    }

    /// <summary>
    /// The Web defaults match "error" and "message" case-insensitively; an absent field binds as
    /// null, which the IsNullOrEmpty checks absorb.
    /// </summary>
    private sealed record ErrorWire(string Error, string Message);
}

using System.Text.Json;
using Pelbera.Shared;

namespace Pelbera.Launcher.Update;

/// <summary>
/// The reading side of a package tree on the CDN: <c>latest.json</c>, the manifest it names, and the
/// objects a plan needs. Every failure is an <see cref="UpdateException"/>, Offline when the host
/// could not be reached.
/// </summary>
public sealed class CdnClient : IDisposable
{
    /// <summary>A manifest that matched its pointer and passed the reader's checks.</summary>
    public sealed record Resolved(string BaseUrl, LatestPointer Latest, Manifest Manifest);

    // A silent network is judged offline after this long.
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Fetches latest.json, then the manifest it names. The manifest's bytes must hash to the
    /// pointer's and the manifest must pass <see cref="PackageReader.Validate"/> (signed by
    /// <paramref name="trustKey"/> where its type requires it).
    /// </summary>
    public async Task<Resolved> ResolveAsync(string baseUrl, PackageType type, byte[] trustKey, CancellationToken ct)
    {
        baseUrl = WithSlash(baseUrl);
        try
        {
            var latest = ManifestJson.ReadLatest(await GetBytesAsync(new Uri(baseUrl + ManifestFormat.LatestFileName), ct));
            // The pointer names the manifest relative to the package's root.
            var manifestBytes = await GetBytesAsync(new Uri(new Uri(baseUrl), latest.ManifestUrl), ct);
            if (PackageReader.CheckPointer(latest, manifestBytes) is { } mismatch)
                throw new UpdateException(mismatch);
            var manifest = ManifestJson.ReadManifest(manifestBytes);
            var errors = PackageReader.Validate(manifest, type, trustKey);
            if (errors.Count > 0)
                throw new UpdateException(string.Join("; ", errors));
            return new Resolved(baseUrl, latest, manifest);
        }
        catch (Exception e) when (e is JsonException or InvalidDataException or UriFormatException)
        {
            throw new UpdateException($"unreadable {ManifestFormat.PackageName(type)} package at {baseUrl}: {e.Message}");
        }
    }

    /// <summary>
    /// Downloads an object's compressed bytes to <paramref name="dest"/>, from the package's base URL
    /// and then from each of the manifest's mirrors; <paramref name="progress"/> gets the bytes so far.
    /// </summary>
    public async Task DownloadObjectAsync(Resolved resolved, string sha, string dest, Action<long> progress, CancellationToken ct)
    {
        UpdateException? failed = null;
        foreach (var root in resolved.Manifest.Mirrors.Prepend(resolved.BaseUrl).Select(WithSlash).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                using var response = await SendAsync(new Uri(new Uri(root), Hashing.ObjectPath(sha)), HttpCompletionOption.ResponseHeadersRead, ct);
                await using var body = await response.Content.ReadAsStreamAsync(ct);
                await using var file = File.Create(dest);
                var buffer = new byte[1 << 16];
                long done = 0;
                int read;
                while ((read = await body.ReadAsync(buffer, ct)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    progress(done += read);
                }
                return;
            }
            catch (UpdateException e)
            {
                failed = e;
            }
            // A transfer cut off midway moves on to the next host like a refused one.
            catch (Exception e) when (e is HttpRequestException or IOException or UriFormatException)
            {
                failed = new UpdateException($"object {sha} from {root}: {e.Message}");
            }
        }
        throw failed!;
    }

    async Task<byte[]> GetBytesAsync(Uri url, CancellationToken ct)
    {
        // ResponseContentRead buffers the body inside SendAsync, so a cut-off body fails there too.
        using var response = await SendAsync(url, HttpCompletionOption.ResponseContentRead, ct);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>A GET that succeeded, else an UpdateException: Offline when no answer came.</summary>
    async Task<HttpResponseMessage> SendAsync(Uri url, HttpCompletionOption completion, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.GetAsync(url, completion, ct);
        }
        catch (HttpRequestException e)
        {
            throw new UpdateException($"{url}: {e.Message}", offline: true);
        }
        // HttpClient's own timeout, not the caller's cancel.
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new UpdateException($"{url}: timed out", offline: true);
        }
        if (response.IsSuccessStatusCode)
            return response;
        var status = (int)response.StatusCode;
        response.Dispose();
        // The host answered, so this is not offline.
        throw new UpdateException($"{url}: HTTP {status}");
    }

    // Relative paths resolve under the base only when it ends with a slash.
    static string WithSlash(string url) => url.EndsWith('/') ? url : url + "/";

    public void Dispose() => _http.Dispose();
}

// SKELETON: to be implemented (issue 5)
using Pelbera.Shared;

namespace Pelbera.Launcher.Update;

public sealed class CdnClient : IDisposable
{
    public sealed record Resolved(string BaseUrl, LatestPointer Latest, Manifest Manifest);

    public Task<Resolved> ResolveAsync(string baseUrl, PackageType type, byte[] trustKey, CancellationToken ct) => throw new NotImplementedException();

    public void Dispose() { }
}

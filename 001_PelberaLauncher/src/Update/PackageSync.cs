// SKELETON: to be implemented (issue 5)
using Pelbera.Shared;

namespace Pelbera.Launcher.Update;

public sealed class PackageSync(CdnClient cdn)
{
    public delegate void Progress(string file, long done, long total);

    public Task<bool> TrySyncAsync(string baseUrl, PackageType type, byte[] trustKey, string localPath, CancellationToken ct, Progress? report = null) => throw new NotImplementedException();

    public Task DownloadApplyAsync(CdnClient.Resolved resolved, UpdatePlan plan, string installPath, Progress? report, CancellationToken ct) => throw new NotImplementedException();

    public static void TryDeleteFile(string path) { }

    public static void TryDeleteDir(string path) { }
}

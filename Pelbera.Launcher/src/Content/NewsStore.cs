/*
 * Keeps a locally synced news package up to date and reads its index and markdown bodies for the
 * front page. RefreshAsync runs at most one sync at a time through PackageSync and skips syncing
 * for ten minutes after a success. List and Body only read files under localPath and never start a
 * sync. A missing file or a read or JSON failure yields an empty list or null rather than an
 * exception.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelbera.Launcher.Update;
using Pelbera.Shared;

namespace Pelbera.Launcher.Content;

/// <summary>The front page's news.</summary>
public sealed class NewsStore
{
    public sealed record NewsItem(string Id, string Title, string Date, string Tag, string Summary, string Cover);

    private sealed record Translation(string? Title, string? Tag, string? Summary);
    /// <summary>
    /// For uses the translation only when English is asked for and En is present; each null
    /// translated field falls back to the original, so En with Title set and Tag null gives the
    /// translated title with the original tag.
    /// </summary>
    private sealed record IndexEntry(string Id, string Title, string Date, string Tag, string Summary, string Cover, Translation? En)
    {
        public NewsItem For(bool english)
            => english && En is { } t ? new NewsItem(Id, t.Title ?? Title, Date, t.Tag ?? Tag, t.Summary ?? Summary, Cover)
                                      : new NewsItem(Id, Title, Date, Tag, Summary, Cover);
    }

    private static readonly TimeSpan Freshness = TimeSpan.FromMinutes(10);

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    private const string IndexFile = "index.json";

    private readonly PackageSync sync;
    private readonly string baseUrl;
    private readonly string localPath;
    private readonly byte[] trustKey;

    private readonly object _gate = new();
    private long _lastSyncTicks;
    private bool _everSynced;
    private Task<bool>? _syncInFlight;

    public NewsStore(PackageSync sync, string baseUrl, string localPath, byte[] trustKey)
    {
        this.sync = sync;
        this.baseUrl = baseUrl;
        this.localPath = localPath;
        this.trustKey = trustKey;
    }

    public async Task<bool> RefreshAsync(CancellationToken ct)
    {
        Task<bool> wait;
        lock (_gate)
        {
            // A success less than ten minutes ago, measured in monotonic Stopwatch ticks, answers
            // true without syncing; failed syncs never set these fields, so the next call retries.
            if (_everSynced && System.Diagnostics.Stopwatch.GetElapsedTime(_lastSyncTicks) < Freshness)
                return true;
            // Concurrent callers join the unfinished task; a completed one, successful or not, is
            // replaced by a new sync.
            wait = _syncInFlight is { IsCompleted: false } ongoing ? ongoing : _syncInFlight = SyncOnceAsync();
        }
        // Shared sync, private cancellation. Our wait is cancellable, but the sync goes on.
        return await wait.WaitAsync(ct);
    }

    private async Task<bool> SyncOnceAsync()
    {
        var ok = await sync.TrySyncAsync(baseUrl, PackageType.News, trustKey, localPath, CancellationToken.None);
        if (ok)
            lock (_gate) { _lastSyncTicks = System.Diagnostics.Stopwatch.GetTimestamp(); _everSynced = true; }
        return ok;
    }

    /// <summary>Newest first; entries with an unsafe id are skipped.</summary>
    public IReadOnlyList<NewsItem> List(string locale)
    {
        var english = IsEnglish(locale);
        try
        {
            var path = Path.Combine(localPath, IndexFile);
            if (!File.Exists(path))
                return Array.Empty<NewsItem>();
            var entries = JsonSerializer.Deserialize<List<IndexEntry>>(File.ReadAllBytes(path), Options) ?? new();
            // Dates are compared as plain strings, so newest-first holds only for formats that
            // sort lexically, such as zero-padded year-month-day.
            return entries
                .Where(e => IsSafeId(e.Id))
                .OrderByDescending(e => e.Date, StringComparer.Ordinal)
                .Select(e => e.For(english))
                .ToList();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return Array.Empty<NewsItem>();
        }
    }

    /// <summary>A missing translation falls back to the editor's original.</summary>
    public string? Body(string id, string locale)
    {
        if (!IsSafeId(id))
            return null;
        // Non-English locales read only {id}.md; for English an unreadable .en.md also falls back
        // to the original.
        return (IsEnglish(locale) ? Read($"{id}.en.md") : null) ?? Read($"{id}.md");
    }

    private string? Read(string name)
    {
        try
        {
            var path = Path.Combine(localPath, name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static bool IsEnglish(string locale) => string.Equals(locale, "en", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only letters, digits, '-' and '_', at most 64 characters, so an id cannot hold separators or
    /// '..' and Path.Combine stays inside localPath.
    /// </summary>
    private static bool IsSafeId(string? id)
        => !string.IsNullOrEmpty(id) && id.Length <= 64 && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}

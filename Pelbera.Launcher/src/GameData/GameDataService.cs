using Pelbera.Launcher.Boot;
using Pelbera.Launcher.Update;

namespace Pelbera.Launcher.GameData;

/// <summary>
/// Produces the catalog bytes for the page, building them on first use from the game install and answering every later request from disk.
/// </summary>
/// <remarks>
/// <para>
/// The install and the locale are read per request rather than captured at construction: the install can change between the first
/// open and a later one, and a capture would then serve the previous install's data.
/// </para>
/// <para>
/// Concurrent first requests for one locale share one in-flight build. The shared tasks live in a map that is discarded whenever the
/// install or its fingerprint changes, because a build started against the old install must not be handed to a requester of the new one.
/// </para>
/// </remarks>
internal sealed class GameDataService(IInstallLocation install, Func<string> locale)
{
    /// <summary>The root the icon trees are served from.</summary>
    public static string IconRoot => LauncherPaths.GameDataIcons;

    private readonly object _gate = new();
    private readonly Dictionary<string, Task<byte[]>> _inFlight = new(StringComparer.Ordinal);
    private string? _generation;

    /// <summary>The catalog JSON, or <c>null</c> when the install cannot be scanned (see <see cref="Load"/>).</summary>
    public Task<byte[]?> GetAsync(string? requestedLocale, DefinitionSet set, CancellationToken ct)
    {
        // A null locale means the interface locale at call time, not at construction.
        var language = requestedLocale ?? locale();
        // This stats every input file on each request, which is what lets a patched install drop
        // the shared tasks.
        var generation = install.Path + "|" + GameDataCache.Fingerprint(install.Path);
        // The key uses the requested locale, not the game language, so "en" and "de" get separate
        // entries though both map to English.
        var key = language + "|" + DefSet.Name(set);

        lock (_gate)
        {
            if (_generation != generation)
            {
                _inFlight.Clear();
                _generation = generation;
            }
            // A build that finished with null (a failed load) is replaced, so the next request
            // retries. A running or successful task is shared.
            if (!_inFlight.TryGetValue(key, out var task) || task.IsCompletedSuccessfully && task.Result is null)
            {
                var build = LoadOverride ?? Load;
                task = Task.Run(() => build(install.Path, language, set));
                _inFlight[key] = task;
            }
            return task!;
        }
    }

    /// <summary>Replaces the real scan, so the responses can be exercised without a game install.</summary>
    internal Func<string, string, DefinitionSet, byte[]?>? LoadOverride { get; init; }

    /// <summary>
    /// Sweeps stale artifacts and builds the catalog for every definition set in the background, before the page first asks for it.
    /// </summary>
    public void WarmUp()
    {
        // Fire-and-forget: failures are logged and never reach the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                // The sweep runs before the builds and keeps only the current fingerprint's
                // artifacts.
                GameDataCache.SweepStale(install.Path);
                // Sets build one after another, each through GetAsync, so a page request for the
                // same set meanwhile joins the running task.
                foreach (var set in Enum.GetValues<DefinitionSet>()) await GetAsync(null, set, CancellationToken.None);
            }
            catch (Exception error) { BootLog.Mark("gamedata warm-up failed: " + error.GetType().Name + " " + error.Message); }
        });
    }

    /// <summary>
    /// Reads or builds the catalog and logs the outcome; a failed build is logged and yields <c>null</c>.
    /// </summary>
    private static byte[]? Load(string installPath, string currentLocale, DefinitionSet set)
    {
        try
        {
            var started = DateTime.UtcNow;
            var data = GameDataCache.GetOrBuild(installPath, currentLocale, set);
            // Size is whole kilobytes by integer division, e.g. 1,500 bytes logs as 1 KB.
            BootLog.Mark($"gamedata ready ({DefSet.Name(set)}, {data.Length / 1024} KB, {(DateTime.UtcNow - started).TotalMilliseconds:F0} ms)");
            return data;
        }
        catch (Exception error) { BootLog.Mark($"gamedata unavailable ({DefSet.Name(set)}): {error.GetType().Name} {error.Message}"); return null; }
    }
}

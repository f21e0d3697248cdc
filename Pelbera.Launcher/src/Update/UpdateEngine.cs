using System.Diagnostics;
using System.IO;
using Pelbera.Launcher.Bridge;
using Pelbera.Shared;

namespace Pelbera.Launcher.Update;

/// <summary>
/// Drives the game install through one operation at a time and reports state and progress over the
/// bridge.
/// </summary>
public sealed class UpdateEngine : IDisposable
{
  readonly IBridgeEvents _bridge;

  readonly UpdateSettings _settings;

  readonly CdnClient _cdn;

  readonly PackageSync _sync;

  /// <summary>
  /// Only a CdnClient created here is disposed here.
  /// </summary>
  readonly bool _ownsCdn;

  readonly IInstallLocation _install;

  // Delta for update.state{Ready|NeedsUpdate}, computed from the manifest and each object's
  // size. Reset on any state change that invalidates it.
  long _deltaSize;

  long _deltaFiles;

  // What the last full verify found missing or corrupted: sizes and records cannot see it, so
  // every plan fetches it until it is applied.
  HashSet<string> _found = [];

  CancellationTokenSource? _cts;

  volatile bool _authGated;

  /// <summary>
  /// The published state, which stays at NeedsAuth while gated.
  /// </summary>
  volatile string _state = "NeedsAuth";

  /// <summary>
  /// The actual state, always updated even while gated, so IsBusy still sees a running operation.
  /// </summary>
  volatile string _liveState = "NeedsAuth";

  readonly SemaphoreSlim _runLock = new(1, 1);

  long _lastEmitTick;

  public UpdateEngine(IBridgeEvents bridge, UpdateSettings settings, CdnClient? cdn = null, IInstallLocation? install = null)
  {
    _bridge = bridge;
    _settings = settings;
    _ownsCdn = cdn is null;
    _cdn = cdn ?? new CdnClient();
    _sync = new PackageSync(_cdn);
    _install = install ?? new FixedInstallLocation(settings.GameInstallPath);
  }

  public string State => _state;

  public string InstallPath => _install.Path;

  public bool IsBusy => _liveState is "Downloading" or "Verifying" or "Moving";

  /// <summary>The cached state for a webview reload, with the delta figure Ready+0-byte sessions
  /// need (they never receive a state/progress edge).</summary>
  public object Check()
  {
    // Local totals come from the installed snapshot, not from a disk scan.
    var local = InstalledStore.Totals(InstalledStore.Load(_install.Path));
    return new
    {
      state = _state,
      updateAvailable = _state == "NeedsUpdate",
      downloadFiles = Interlocked.Read(ref _deltaFiles),
      downloadSize = Interlocked.Read(ref _deltaSize),
      localFiles = local.Count,
      localSize = local.Bytes,
    };
  }

  /// <summary>Gating forces NeedsAuth and suppresses every transition/delta out of it, so the
  /// strip neither shows Download nor shrinks while logged out. Logging in cancels any run and
  /// rechecks once the engine is idle.</summary>
  public void SetAuthenticated(bool loggedIn)
  {
    if (!loggedIn)
    {
      // The gate is set before cancelling so the cancelled run's final SetState is not published.
      _authGated = true;
      Cancel();
      SetState("NeedsAuth");
      return;
    }

    Cancel();
    _authGated = false;
    // Waits for the cancelled run to release the lock, so this check's result replaces whatever
    // that run left.
    RunGuarded(CheckAsync, waitForIdle: true);
  }

  public void Start() => StartAsync();

  public void FullVerify() => FullVerifyAsync();

  public void Cancel() => _cts?.Cancel();

  public void Recheck() => CheckNowAsync();

  public async Task MoveInstallAsync(string target)
  {
    // RunGuarded would also refuse, but this rejects with a specific message first.
    if (IsBusy)
      throw new InstallMover.MoveException("forbidden", "an update is already running");
    // False when another operation holds the lock.
    var ran = await RunGuarded(ct => MoveAsync(target, ct));
    if (!ran)
      throw new InstallMover.MoveException("forbidden", "another operation is in progress");
  }

  /// <summary>Async so tests drive the real path deterministically.</summary>
  internal Task StartAsync() =>
    _state is "NeedsUpdate" or "Error" ? RunGuarded(RunUpdateAsync) : Task.CompletedTask;

  internal Task FullVerifyAsync() =>
    _state is "Ready" or "Error" ? RunGuarded(RunFullVerifyAsync) : Task.CompletedTask;

  /// <summary>Waits for any in-flight run to finish first: Recheck is also the launcher's
  /// pre-launch gate, so it must never see the engine parked at NeedsUpdate/Error mid-run.</summary>
  internal Task CheckNowAsync() => RunGuarded(CheckAsync, waitForIdle: true);

  // Picks the UI to serve this session: the synced copy when the sync succeeds, else the
  // bundled copy, else whatever synced copy is already on disk, else none.
  public static async Task<string?> PrepareUiAsync(
    PackageSync sync, UpdateSettings settings, Func<string?> materializeBundled,
    PackageSync.Progress report, CancellationToken ct)
  {
    if (await sync.TrySyncAsync(settings.UiBaseUrl, PackageType.Ui, settings.TrustKey, settings.UiInstallPath!, ct, report))
      return settings.UiInstallPath;

    return materializeBundled()
      ?? (WebContent.Exists(settings.UiInstallPath!) ? settings.UiInstallPath : null);
  }

  async Task CheckAsync(CancellationToken ct)
  {
    try
    {
      var (plan, _) = await ResolveGamePlanAsync(ct);
      SetDelta(plan);
      SetState(plan.IsEmpty ? "Ready" : "NeedsUpdate");
    }
    catch (OperationCanceledException)
    {
    }
    catch (UpdateException e) when (e.Offline)
    {
      // Offline: the manifest never arrived, so "ready" hangs on what's on disk.
      var state = InstalledStore.Load(_install.Path);
      // Offline with no snapshot, there is nothing to judge readiness by.
      if (state is null)
      {
        SetState("Error");
        return;
      }
      // The offline delta uses the files' Size, whereas the online delta uses compressed ZSize.
      var missing = Differ.Missing(state, _install.Path);
      SetDelta(missing.Count, missing.Sum(f => f.Size));
      SetState(missing.Count == 0 ? "Ready" : "NeedsUpdate");
    }
    catch (Exception)
    {
      SetState("Error");
    }
  }

  async Task RunUpdateAsync(CancellationToken ct)
  {
    try
    {
      SetState("Downloading");
      var (plan, resolved) = await ResolveGamePlanAsync(ct);
      SetDelta(plan);
      if (plan.IsEmpty)
      {
        SetState("Ready");
        return;
      }
      await _sync.DownloadApplyAsync(resolved, plan, _install.Path, EmitDownload, ct);
      _found = [];
      SetState("Ready");
    }
    catch (OperationCanceledException)
    {
      // A cancelled download leaves the install still needing the update.
      SetState("NeedsUpdate");
    }
    catch (Exception)
    {
      SetState("Error");
    }
  }

  async Task RunFullVerifyAsync(CancellationToken ct)
  {
    // Captured before Verifying replaces it.
    var restoreState = _state;
    UpdatePlan? plan = null;
    try
    {
      SetState("Verifying");
      var (resolved, _) = await ResolveGameAsync(ct);
      // Reports progress in files through EmitVerify.
      plan = Differ.FullVerify(resolved.Manifest, _install.Path, EmitVerify, ct);
      _found = [.. plan.Apply.Select(f => f.Path)];
      if (plan.IsEmpty)
      {
        SetState("Ready");
        return;
      }
      // Re-materialize exactly what was missing or corrupted.
      SetDelta(plan);
      SetState("Downloading");
      await _sync.DownloadApplyAsync(resolved, plan, _install.Path, EmitDownload, ct);
      _found = [];
      SetState("Ready");
    }
    catch (OperationCanceledException)
    {
      // A cancelled re-download leaves the damaged files still needing it; a verify cancelled
      // before it found any leaves the state it started from.
      SetState(plan is null ? restoreState : "NeedsUpdate");
    }
    catch (Exception)
    {
      SetState("Error");
    }
  }

  async Task MoveAsync(string target, CancellationToken ct)
  {
    var source = _install.Path;
    // Captured before Moving replaces it.
    var restoreState = _state;
    SetState("Moving");
    try
    {
      InstallMover.Move(source, target, EmitMove, ct);
    }
    catch (Exception)
    {
      // Restore rather than park at Error: a move that ends early must leave the engine exactly
      // as able as it was.
      SetState(restoreState);
      throw;
    }
    try
    {
      _install.Set(target);
    }
    catch (Exception)
    {
      // The files are at the new path but it could not be recorded: park at Error.
      SetState("Error");
      throw;
    }
    // Recomputes state and delta against the new path.
    await CheckAsync(ct);
  }

  /// <summary>Resolve the game package and refuse a manifest that fails the freshness check
  /// against the installed state.</summary>
  async Task<(CdnClient.Resolved Resolved, InstalledState? State)> ResolveGameAsync(CancellationToken ct)
  {
    var resolved = await _cdn.ResolveAsync(
      _settings.GameBaseUrl, PackageType.Game, _settings.TrustKey, ct);
    var state = InstalledStore.Load(_install.Path);
    var refused = UpdateFreshness.Check(state, resolved.Manifest);
    // A refusal is not an offline error, so callers treat it as Error.
    if (refused is not null)
      throw new UpdateException(refused, false);
    return (resolved, state);
  }

  async Task<(UpdatePlan Plan, CdnClient.Resolved Resolved)> ResolveGamePlanAsync(CancellationToken ct)
  {
    var (resolved, state) = await ResolveGameAsync(ct);
    var plan = Differ.Quick(state, resolved.Manifest, _install.Path);
    return (new UpdatePlan { Apply = [.. plan.Apply.Union(resolved.Manifest.Files.Where(f => _found.Contains(f.Path)))], Delete = plan.Delete }, resolved);
  }

  void SetState(string state)
  {
    _liveState = state;
    // The delta is cleared to zero even while gated, because zeroes pass the gate.
    if (state is "Ready" or "Error" or "NeedsAuth")
      SetDelta(plan: null);
    if (_authGated && state != "NeedsAuth")
      return;
    _state = state;
    _bridge.PostEvent("update.state", new { state });
  }

  void SetDelta(UpdatePlan? plan)
  {
    // Clearing with null passes the gate; a real plan does not.
    if (_authGated && plan is not null)
      return;
    SetDelta(plan?.Apply.Count ?? 0, plan?.DownloadBytes ?? 0);
  }

  void SetDelta(long files, long bytes)
  {
    if (_authGated && (files != 0 || bytes != 0))
      return;
    Interlocked.Exchange(ref _deltaFiles, files);
    Interlocked.Exchange(ref _deltaSize, bytes);
  }

  // State edges always go out via SetState.
  void EmitDownload(string file, long bytesDone, long bytesTotal)
  {
    if (!ShouldEmit(bytesDone, bytesTotal))
      return;
    Emit("download", file, ProgressUnit.Bytes, bytesDone, bytesTotal);
  }

  void EmitVerify(int done, int total)
  {
    if (!ShouldEmit(done, total))
      return;
    Emit("verify", null, ProgressUnit.Files, done, total);
  }

  void EmitMove(long done, long total)
  {
    if (!ShouldEmit(done, total))
      return;
    Emit("move", null, ProgressUnit.Bytes, done, total);
  }

  void Emit(string phase, string? file, string unit, long done, long total) =>
    _bridge.PostEvent("update.progress", new { phase, file, unit, done, total });

  // Throttled to 10/s with an Interlocked claim; the completion edge always goes out.
  bool ShouldEmit(long done, long total)
  {
    var now = Stopwatch.GetTimestamp();
    var last = Interlocked.Read(ref _lastEmitTick);
    // The completion edge bypasses the throttle.
    if (done >= total && total > 0)
      return true;
    // Frequency / 10 ticks is 100 ms.
    if (now - last < Stopwatch.Frequency / 10)
      return false;
    // Only the thread that wins the compare-exchange emits; concurrent callers in the same window
    // drop their update.
    return Interlocked.CompareExchange(ref _lastEmitTick, now, last) == last;
  }

  // One at a time, async end to end. Start/FullVerify use TryEnter (skip); Recheck waits for
  // idle so a pre-launch check always sees a settled engine. Dispose cancels once first.
  async Task<bool> RunGuarded(Func<CancellationToken, Task> run, bool waitForIdle = false)
  {
    if (waitForIdle)
      await _runLock.WaitAsync();
    else if (!await _runLock.WaitAsync(0))
      return false;
    var cts = new CancellationTokenSource();
    _cts = cts;
    try
    {
      // If the token is cancelled before the run starts, OperationCanceledException leaves
      // RunGuarded.
      await Task.Run(() => run(cts.Token), cts.Token);
    }
    finally
    {
      _cts = null;
      cts.Dispose();
      try
      {
        // Dispose may have disposed the lock while a run was in flight.
        _runLock.Release();
      }
      catch (ObjectDisposedException)
      {
      }
    }
    return true;
  }

  public void Dispose()
  {
    try
    {
      _cts?.Cancel();
    }
    catch (ObjectDisposedException)
    {
    }
    _runLock.Dispose();
    if (_ownsCdn)
      _cdn.Dispose();
  }

  static class ProgressUnit
  {
    public const string Bytes = "bytes";

    public const string Files = "files";
  }
}

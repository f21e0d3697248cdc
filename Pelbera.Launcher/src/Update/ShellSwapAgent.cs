using System.Diagnostics;

namespace Pelbera.Launcher.Update;

/// <summary>The shell's swap-from-disk agent. It runs as a process separate from the shell it
/// replaces, because a running exe can't be overwritten in-process. The agent waits for the old
/// shell to exit, puts the staged copy in place, and relaunches it with the original arguments.
/// </summary>
internal static class ShellSwapAgent
{
  /// <summary>
  /// The shell's startup checks for this flag, in any case, to switch into agent mode.
  /// </summary>
  public const string Flag = "--apply-update";

  static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(20);

  static readonly TimeSpan GuardWait = TimeSpan.FromSeconds(10);

  const string PidArg = "--pid";

  const string TargetArg = "--target";

  const string SourceArg = "--source";

  const string RestSeparator = "--";

  public static IEnumerable<string> BuildArgs(
    int pid,
    string target,
    string source,
    IReadOnlyList<string> relaunchArgs)
  {
    yield return Flag;
    yield return PidArg;
    yield return pid.ToString();
    yield return TargetArg;
    yield return target;
    yield return SourceArg;
    yield return source;
    // Arguments that IsMinimizedArg matches are dropped, so the relaunched shell never receives
    // them.
    var rest = relaunchArgs.Where(a => !Shell.AutoStart.IsMinimizedArg(a)).ToList();
    // With no relaunch arguments the separator is omitted too; Rest then yields an empty list.
    if (rest.Count == 0)
      yield break;
    // Value stops scanning at this separator, so a relaunch argument such as "--target" is never
    // read as an agent option.
    yield return RestSeparator;
    foreach (var extra in rest)
      yield return extra;
  }

  /// <summary>If this process is the agent, perform the swap and relaunch. True when handled, so
  /// the caller exits; false to run as a normal shell.</summary>
  public static bool TryRun(IReadOnlyList<string> args)
  {
    if (!args.Any(a => string.Equals(a, Flag, StringComparison.OrdinalIgnoreCase)))
      return false;

    // Read outside the try so the finally block can still relaunch if Run throws.
    var target = Value(args, TargetArg);
    try
    {
      Run(args, target);
    }
    catch (Exception e)
    {
      Log($"failed: {e.GetType().Name}: {e.Message}");
    }
    finally
    {
      // Always relaunches whatever exe sits at the target, even after a refused or failed swap, so
      // the user still gets a launcher back.
      Relaunch(target, Rest(args));
    }
    return true;
  }

  static void Run(IReadOnlyList<string> args, string? target)
  {
    var source = Value(args, SourceArg);
    if (target is null || source is null)
    {
      Log("missing --target/--source");
      return;
    }
    // The agent runs from a work dir one level below the exe dir. For example, agent
    // X\.shell-swap\apply.exe gives agentDir X\.shell-swap and exeDir X.
    var agentDir = Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? "";
    var exeDir = Path.GetDirectoryName(agentDir);
    // The source must sit beside the agent and the target in the agent dir's parent; any other
    // paths are refused.
    if (exeDir is null || !SameDir(Path.GetDirectoryName(source), agentDir) || !SameDir(Path.GetDirectoryName(target), exeDir))
    {
      Log($"refused out-of-tree swap: source='{source}' target='{target}' agent='{agentDir}'");
      return;
    }
    // An unparsable pid skips this wait, but the guard check below still applies.
    if (int.TryParse(Value(args, PidArg), out var pid))
      WaitForExit(pid);
    // This covers any launcher instance, not only the pid passed in.
    if (!WaitForGuardReleased())
    {
      Log("launcher still running after the wait — leaving the exe alone");
      return;
    }
    Place(source, target);
  }

  /// <summary>Wait, bounded, for the old shell process to exit.</summary>
  static void WaitForExit(int pid)
  {
    try
    {
      // GetProcessById throws ArgumentException when no process has that id, which means it has
      // already exited. The WaitForExit result is ignored because the guard poll decides.
      using var old = Process.GetProcessById(pid);
      old.WaitForExit((int)ExitWait.TotalMilliseconds);
    }
    catch (ArgumentException)
    {
    }
  }

  /// <summary>Poll until no launcher instance holds the single-instance guard. Bounded so a
  /// wedged launcher can't strand the agent.</summary>
  static bool WaitForGuardReleased()
  {
    var deadline = DateTime.UtcNow + GuardWait;
    while (Shell.SingleInstance.IsHeld())
    {
      if (DateTime.UtcNow >= deadline)
        return false;
      Thread.Sleep(100);
    }
    return true;
  }

  /// <summary>Move the staged exe into place, retrying for the few seconds an old instance
  /// takes to let go of the file.</summary>
  static void Place(string source, string target)
  {
    // There are six attempts with 6000 ms of sleep in total. After the last one the IOException or
    // UnauthorizedAccessException propagates to TryRun, which logs it.
    int[] backoffMs = [200, 400, 800, 1600, 3000];
    for (int attempt = 0; ; attempt++)
    {
      try
      {
        File.Move(source, target, overwrite: true);
        Log($"placed {source} -> {target}");
        return;
      }
      catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && attempt < backoffMs.Length)
      {
        Thread.Sleep(backoffMs[attempt]);
      }
    }
  }

  static void Relaunch(string? target, IReadOnlyList<string> rest)
  {
    // A missing target path means there is nothing to start.
    if (target is null || !File.Exists(target))
      return;
    try
    {
      var psi = new ProcessStartInfo(target)
      {
        UseShellExecute = false,
        WorkingDirectory = Path.GetDirectoryName(target),
      };
      foreach (var a in rest)
        psi.ArgumentList.Add(a);
      Process.Start(psi);
    }
    catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException)
    {
      Log($"relaunch failed: {e.Message}");
    }
  }

  /// <summary>
  /// Compares full paths case-insensitively, ignoring a trailing separator.
  /// </summary>
  static bool SameDir(string? a, string? b) =>
    a is not null && b is not null && string.Equals(
      Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
      Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
      StringComparison.OrdinalIgnoreCase);

  static string? Value(IReadOnlyList<string> args, string name)
  {
    // The loop stops one short of the end because a name needs a following value. A name given as
    // the last argument yields null.
    for (int i = 0; i < args.Count - 1; i++)
    {
      if (string.Equals(args[i], RestSeparator, StringComparison.Ordinal))
        break;
      if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
        return args[i + 1];
    }
    return null;
  }

  static IReadOnlyList<string> Rest(IReadOnlyList<string> args)
  {
    // Only the first separator counts; any later "--" is passed through as a relaunch argument.
    for (int i = 0; i < args.Count; i++)
      if (string.Equals(args[i], RestSeparator, StringComparison.Ordinal))
        return args.Skip(i + 1).ToList();
    return [];
  }

  static void Log(string line)
  {
    try
    {
      Directory.CreateDirectory(LauncherPaths.Root);
      File.AppendAllText(Path.Combine(LauncherPaths.Root, "shell-swap.log"), $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ} {line}{Environment.NewLine}");
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      // Diagnostics only; never fail a swap over a missing log.
    }
  }
}

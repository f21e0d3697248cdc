using System.ComponentModel;
using System.Diagnostics;
using Pelbera.Launcher.Boot;
using Pelbera.Shared;

namespace Pelbera.Launcher.Update;

/// <summary>The shell's self-update. It pulls the shell's own package and, when a newer copy is
/// staged, has a separate agent process swap the exe on disk and relaunch. Failures log and
/// launch as before — a bad shell update must not brick startup.</summary>
internal static class ShellUpdate
{
  internal const string WorkDirName = ".shell-swap";

  const string PayloadName = "new.exe";

  const string AgentName = "apply.exe";

  /// <summary>Pull the shell package to its staging dir when the exe's dir is writable.</summary>
  public static async Task TryStageAsync(PackageSync sync, UpdateSettings settings, CancellationToken ct)
  {
    var exeDir = ExeDir();
    // Without write access a staged shell could never be swapped in, so staging is skipped.
    if (exeDir is null || !InstallDefaults.IsWritable(exeDir))
      return;

    await sync.TrySyncAsync(
      settings.ShellBaseUrl, PackageType.Shell, settings.TrustKey,
      LauncherPaths.Shell, ct);
  }

  /// <summary>Remove the swap agent's work dir.</summary>
  public static void Sweep()
  {
    var exeDir = ExeDir();
    if (exeDir is not null)
      PackageSync.TryDeleteDir(Path.Combine(exeDir, WorkDirName));
  }

  /// <summary>If a strictly newer shell is staged, hand the swap to a copied-out agent and
  /// return true — the caller must then exit without finishing startup. False means there is
  /// nothing to swap; launch normally.</summary>
  public static bool TryHandOff(IReadOnlyList<string> originalArgs)
  {
    try
    {
      var exe = Environment.ProcessPath;
      if (exe is null || exe.Length == 0)
        return false;
      var exeDir = ExeDir();
      if (exeDir is null)
        return false;

      // Null unless the staged copy is newer and matches its snapshot.
      var stagedExe = StagedUpgrade(exe, LauncherPaths.Shell);
      if (stagedExe is null)
        return false;
      // Without write access to the exe's dir the swap can't happen; launch as is.
      if (!InstallDefaults.IsWritable(exeDir))
        return false;

      // The agent runs from a copy in the work dir, never from the exe being replaced.
      var workDir = Path.Combine(exeDir, WorkDirName);
      // This location is what the agent's out-of-tree check requires: the payload sits beside the
      // agent, and the target lives in the work dir's parent.
      Directory.CreateDirectory(workDir);
      var payload = Path.Combine(workDir, PayloadName);
      var agent = Path.Combine(workDir, AgentName);

      // The staged exe is copied rather than moved; the agent puts it in place once this
      // process is gone.
      File.Copy(stagedExe, payload, overwrite: true);
      // The agent is a copy of this same exe. The flag added by BuildArgs makes it take the agent
      // path in TryRun.
      File.Copy(exe, agent, overwrite: true);

      var psi = new ProcessStartInfo(agent)
      {
        UseShellExecute = false,
        WorkingDirectory = workDir,
      };
      // Passes this process's id so the agent waits for it to exit before replacing the exe.
      foreach (var a in ShellSwapAgent.BuildArgs(Environment.ProcessId, exe, payload, originalArgs))
        psi.ArgumentList.Add(a);

      // If no process was started, the swap is abandoned and startup continues.
      if (Process.Start(psi) is null)
        return false;

      BootLog.Mark("shell swap handed off -> " + Path.GetFileName(agent));
      return true;
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception)
    {
      // A partly filled work dir is left behind here; Sweep removes it.
      BootLog.Mark("shell swap skipped: " + e.GetType().Name);
      return false;
    }
  }

  static string? ExeDir()
  {
    var dir = Path.GetDirectoryName(Environment.ProcessPath ?? "");
    // Both a null and an empty directory map to null.
    return dir is not null && dir.Length > 0 ? dir : null;
  }

  /// <summary>The staged exe only when it is a genuine upgrade: higher file version than the
  /// running build, and hash-equal to the staged dir's installed snapshot.
  /// Anything else means "nothing to do".</summary>
  internal static string? StagedUpgrade(string runningExe, string stagedDir)
  {
    // The staged exe is expected under the same file name as the running one.
    var staged = Path.Combine(stagedDir, Path.GetFileName(runningExe));
    if (!File.Exists(staged))
      return null;

    if (!IsNewer(VersionOf(staged), VersionOf(runningExe)))
      return null;

    if (!MatchesSnapshot(staged, stagedDir))
      return null;

    return staged;
  }

  internal static bool IsNewer(Version? staged, Version? running) =>
    staged is not null && running is not null && staged > running;

  internal static Version? VersionOf(string path)
  {
    try
    {
      var info = FileVersionInfo.GetVersionInfo(path);
      return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      return null;
    }
  }

  static bool MatchesSnapshot(string staged, string stagedDir)
  {
    var state = InstalledStore.Load(stagedDir);
    // A shell snapshot must list exactly one file.
    if (state is null || state.PackageType != PackageType.Shell || state.Files.Count != 1)
      return false;

    try
    {
      return string.Equals(
        Hashing.Sha256HexOfFile(staged), state.Files[0].Sha256, StringComparison.OrdinalIgnoreCase);
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      return false;
    }
  }
}

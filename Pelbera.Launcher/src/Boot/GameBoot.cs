using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Pelbera.Launcher.Bridge;
using Pelbera.Launcher.Update;

namespace Pelbera.Launcher.Boot;

/// <summary>
/// Starts the game from an install and watches it, one game at a time.
/// Before each start it writes the per-machine files the packages leave out: the emulator's
/// settings (<see cref="GbeAssets"/>) and the game-state-integration config that points the game
/// at the assistant's listener. Posts <c>game.started</c> {pid} and <c>game.exited</c>
/// {pid, exitCode}.
/// </summary>
public sealed class GameBoot(IBridgeEvents events, GbeAssets gbe, string listenerUri, string? gcBridgeHost, int? gcBridgePort, IReadOnlyList<string> gameArgs)
{
    /// <summary>The game program in an install (the Categorizer's <c>pelbera.exe</c>); the
    /// emulator's <c>steam_api64.dll</c> sits beside it.</summary>
    public const string ExePath = "bin/win64/pelbera.exe";

    /// <summary>The game-state-integration config, in the game's cfg folder.</summary>
    public const string GsiConfigPath = "dac/cfg/gamestate_integration_pelbera.cfg";

    /// <summary>The install disagrees with its record: none, or a recorded file is missing.</summary>
    public sealed class IncompleteInstallException(string message) : Exception(message);

    private readonly object _gate = new();
    // The watched game; cleared when it exits.
    private Process? _game;

    public bool IsRunning
    {
        get { lock (_gate) return _game is not null; }
    }

    /// <summary>Starts the game of <paramref name="installPath"/> as this player and returns its
    /// process id.</summary>
    public int Start(string persona, ulong steamId, string installPath, string? accessToken)
    {
        var state = InstalledStore.Load(installPath)
            ?? throw new IncompleteInstallException("the game is not installed");
        var missing = Differ.Missing(state, installPath);
        if (missing.Count > 0)
            throw new IncompleteInstallException($"{missing.Count} installed file(s) missing, first '{missing[0].Path}'");

        var exe = Differ.DestOf(installPath, ExePath);
        var binDir = Path.GetDirectoryName(exe)!;
        gbe.Write(binDir, persona, steamId);
        var gsi = Differ.DestOf(installPath, GsiConfigPath);
        Directory.CreateDirectory(Path.GetDirectoryName(gsi)!);
        File.WriteAllText(gsi, $"\"Pelbera Launcher\"\n{{\n\t\"uri\"\t\"{listenerUri}\"\n}}\n");

        var psi = new ProcessStartInfo(exe) { WorkingDirectory = binDir, UseShellExecute = false };
        if (gcBridgeHost is not null)
            AddArg(psi, "-gcbridge_host", gcBridgeHost);
        if (gcBridgePort is { } port)
            AddArg(psi, "-gcbridge_port", port.ToString(CultureInfo.InvariantCulture));
        if (accessToken is not null)
            AddArg(psi, "-gc_token", accessToken);
        foreach (var arg in gameArgs)
            psi.ArgumentList.Add(arg);

        // Held until the game is recorded, so an exit this early still finds it to clear.
        lock (_gate)
        {
            var game = Process.Start(psi)!;
            Watch(game);
            return game.Id;
        }
    }

    /// <summary>Watches a game program of <paramref name="installPath"/> that an earlier launcher
    /// session started, as if this one had.</summary>
    public void AdoptRunning(string installPath)
    {
        var exe = Path.GetFullPath(Differ.DestOf(installPath, ExePath));
        Process? found = null;
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
        {
            if (found is null && RunsFrom(p, exe))
                found = p;
            else
                p.Dispose();
        }
        if (found is null)
            return;
        lock (_gate)
        {
            // A game launched meanwhile is already watched.
            if (_game is not null)
            {
                found.Dispose();
                return;
            }
            Watch(found);
        }
    }

    /// <summary>Records the game and posts its start; on exit clears it and posts the exit.
    /// Called under the lock.</summary>
    private void Watch(Process game)
    {
        var pid = game.Id;
        _game = game;
        game.Exited += (_, _) =>
        {
            lock (_gate)
            {
                if (_game == game)
                    _game = null;
            }
            events.PostEvent("game.exited", new { pid, exitCode = ExitCodeOf(game) });
            game.Dispose();
        };
        // Raises Exited at once if the game has already ended.
        game.EnableRaisingEvents = true;
        events.PostEvent("game.started", new { pid });
    }

    private static void AddArg(ProcessStartInfo psi, string flag, string value)
    {
        psi.ArgumentList.Add(flag);
        psi.ArgumentList.Add(value);
    }

    private static bool RunsFrom(Process p, string exe)
    {
        try
        {
            return p.MainModule?.FileName is { } path
                && string.Equals(Path.GetFullPath(path), exe, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            // Another user's or an elevated process, or one that has just ended.
            return false;
        }
    }

    private static int? ExitCodeOf(Process game)
    {
        try
        {
            return game.ExitCode;
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        {
            // An adopted game whose exit code the system does not give out.
            return null;
        }
    }
}

using System.Diagnostics;
using System.Runtime.CompilerServices;
using Pelbera.Launcher.Boot;
using Pelbera.Launcher.Update;
using Pelbera.Shared;

namespace Pelbera.Launcher.Tests;

public class GameBootTests
{
    private readonly FakeGcServer _gc = new();

    private Harness NewHarness() => new(configure: c =>
    {
        FakeGcServer.Configure(c);
        c.Set("gcBridgeHost", "127.0.0.1");
        c.Set("gcBridgePort", 4000);
    }, gcServer: _gc, gameArgs: ["-novid"]);

    /// <summary>Puts the stand-in game and an emulator placeholder in the install, recorded as installed.</summary>
    private static void InstallStandIn(string dir, [CallerFilePath] string here = "")
    {
        var bin = Directory.CreateDirectory(Path.Combine(dir, "bin", "win64")).FullName;
        File.Copy(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", "game", "pelbera.exe"), Path.Combine(bin, "pelbera.exe"));
        File.WriteAllText(Path.Combine(bin, "steam_api64.dll"), "");
        var manifest = new Manifest
        {
            PackageType = PackageType.Game,
            BuildVersion = 1,
            Files = [new() { Path = GameBoot.ExePath }, new() { Path = "bin/win64/steam_api64.dll" }],
        };
        InstalledStore.Save(InstalledStore.FromManifest(manifest, dir));
    }

    private static async Task<T> Eventually<T>(Func<T?> probe) where T : class
    {
        for (var i = 0; i < 100; i++)
        {
            if (probe() is { } value)
                return value;
            await Task.Delay(50);
        }
        throw new TimeoutException();
    }

    [Fact]
    public async Task Launch_StartsTheGameWithItsFilesAndArguments_AndWatchesItUntilItExits()
    {
        using var h = NewHarness();
        await _gc.SignIn(h);
        var dir = h.Install.Path;
        InstallStandIn(dir);

        var pid = (int)(await h.Bridge.Call("game.launch"))!["pid"]!;
        using var game = Process.GetProcessById(pid);
        try
        {
            Assert.Equal(pid, (int)h.Bridge.Posted("game.started").Single()!["pid"]!);
            Assert.True((bool)(await h.Bridge.Call("game.isRunning"))!["running"]!);
            Assert.Equal("forbidden", await h.Bridge.Refused("game.launch"));

            var bin = Path.Combine(dir, "bin", "win64");
            var args = await Eventually(() => File.Exists(Path.Combine(bin, "args.txt")) ? File.ReadAllLines(Path.Combine(bin, "args.txt")) : null);
            // The token is the one the refresh before the start fetched.
            Assert.Equal(["-gcbridge_host", "127.0.0.1", "-gcbridge_port", "4000", "-gc_token", _gc.AccessToken!, "-novid"], args);
            Assert.Equal("480", File.ReadAllText(Path.Combine(bin, "steam_appid.txt")));
            var user = File.ReadAllText(Path.Combine(bin, "steam_settings", "configs.user.ini"));
            Assert.Contains($"account_name={_gc.Persona}\n", user);
            Assert.Contains($"account_steamid={_gc.SteamId}\n", user);
            Assert.Contains($"\"uri\"\t\"{h.Assistant.ListenerUri}\"", File.ReadAllText(Path.Combine(dir, GameBoot.GsiConfigPath)));
        }
        finally
        {
            game.Kill();
        }

        var exited = await Eventually(() => h.Bridge.Posted("game.exited").SingleOrDefault());
        Assert.Equal(pid, (int)exited["pid"]!);
        Assert.NotNull(exited["exitCode"]);
        Assert.False((bool)(await h.Bridge.Call("game.isRunning"))!["running"]!);
    }

    [Fact]
    public async Task Launch_IsRefusedSignedOut_AndIsInstallIncompleteWithoutRecordOrWithAFileMissing()
    {
        using var h = NewHarness();
        Assert.Equal("forbidden", await h.Bridge.Refused("game.launch"));
        await _gc.SignIn(h);

        Assert.Equal("install_incomplete", await h.Bridge.Refused("game.launch"));
        InstallStandIn(h.Install.Path);
        File.Delete(Path.Combine(h.Install.Path, "bin", "win64", "steam_api64.dll"));
        Assert.Equal("install_incomplete", await h.Bridge.Refused("game.launch"));
        Assert.False(h.Boot.IsRunning);
    }
}

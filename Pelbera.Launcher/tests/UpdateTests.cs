using System.Net;
using System.Text.Json.Nodes;
using Pelbera.Launcher.Update;
using Pelbera.Shared;

namespace Pelbera.Launcher.Tests;

/// <summary>Package trees written with the Shared library, served over HTTP on 127.0.0.1.</summary>
internal sealed class TestCdn : IDisposable
{
    public readonly string Root = TestEnvironment.NewDir("cdn");
    public readonly string Url = $"http://127.0.0.1:{Harness.FreePort()}/";
    public readonly (byte[] PrivateKey, byte[] PublicKey) Key = Ed25519Signer.GenerateKeyPair();
    private static readonly Categorizer Rules = new([("**/*.cfg", FileCategory.Once)]);
    private readonly HttpListener _listener = new();

    /// <summary>While set, each request waits for the task it answers for the requested file.</summary>
    public Func<string, Task>? Hold;

    public TestCdn()
    {
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            // GetContextAsync throws once the listener is closed, which ends the loop.
            while (true)
            {
                var ctx = await _listener.GetContextAsync();
                var path = Path.Combine(Root, ctx.Request.Url!.AbsolutePath.TrimStart('/'));
                if (Hold is { } hold) await hold(path);
                try
                {
                    if (File.Exists(path)) await ctx.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
                    else ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
                catch (HttpListenerException) { }
            }
        });
    }

    /// <summary>Publishes a version of a package under /name/ (path -> text) and answers its base URL.</summary>
    public string Publish(string name, PackageType type, int version, Dictionary<string, string> files,
        byte[]? signKey = null, List<string>? mirrors = null)
    {
        var root = Path.Combine(Root, name);
        var raw = Path.Combine(Root, "raw");
        var entries = new List<ManifestFile>();
        foreach (var (rel, text) in files)
        {
            File.WriteAllText(raw, text);
            var sha = Hashing.Sha256HexOfFile(raw);
            var obj = Fs.LocalObject(root, sha);
            Directory.CreateDirectory(Path.GetDirectoryName(obj)!);
            entries.Add(new ManifestFile { Path = rel, Size = new FileInfo(raw).Length, Sha256 = sha,
                ZSize = Zstd.CompressToFile(raw, obj, 3), Category = Rules.Classify(rel) });
        }
        PackageWriter.WriteManifest(root, PackageWriter.BuildManifest(type, version, entries, mirrors: mirrors), signKey ?? Key.PrivateKey);
        return Url + name + "/";
    }

    public void Dispose() => _listener.Close();
}

public sealed class UpdateTests
{
    private static readonly Dictionary<string, string> V1 = new() { ["a.txt"] = "alpha", ["b/b.txt"] = "beta", ["c.cfg"] = "cfg one" };

    /// <summary>A launcher whose game package is the CDN's "game" tree, signed by its key.</summary>
    private static Harness Launcher(TestCdn cdn, bool signedIn = true)
    {
        var h = new Harness(c =>
        {
            c.Set("gameCdnBaseUrl", cdn.Url + "game/");
            c.Set("trustKey", Convert.ToBase64String(cdn.Key.PublicKey));
        });
        if (signedIn) h.Update.SetAuthenticated(true);
        return h;
    }

    private static async Task<Harness> InstalledV1(TestCdn cdn)
    {
        cdn.Publish("game", PackageType.Game, 1, V1);
        var h = Launcher(cdn);
        await h.Update.CheckNowAsync();
        await h.Update.StartAsync();
        Assert.Equal("Ready", h.Update.State);
        return h;
    }

    private static string Game(Harness h, string rel) => File.ReadAllText(Path.Combine(h.Install.Path, rel));

    private static T Field<T>(JsonNode? node, string key) => node![key]!.GetValue<T>();

    [Fact]
    public async Task Update_installs_v1_then_v2_through_the_bridge_with_events()
    {
        using var cdn = new TestCdn();
        cdn.Publish("game", PackageType.Game, 1, V1);
        using var h = Launcher(cdn, signedIn: false);
        // Signed out, the check stays gated.
        await h.Update.CheckNowAsync();
        Assert.Equal("NeedsAuth", Field<string>(await h.Bridge.Call("update.check"), "state"));

        h.Update.SetAuthenticated(true);
        await h.Update.CheckNowAsync();
        var check = await h.Bridge.Call("update.check");
        Assert.Equal("NeedsUpdate", Field<string>(check, "state"));
        Assert.Equal(3, Field<int>(check, "downloadFiles"));
        await h.Bridge.Call("update.start");
        await h.Update.CheckNowAsync(); // waits for the started run
        Assert.Equal("alpha", Game(h, "a.txt"));
        var states = h.Bridge.Posted("update.state").Select(s => Field<string>(s, "state"));
        Assert.Equal(["Downloading", "Ready"], states.SkipWhile(s => s != "Downloading").Take(2));
        var last = h.Bridge.Posted("update.progress").Last();
        Assert.Equal("download", Field<string>(last, "phase"));
        Assert.Equal(Field<long>(last, "total"), Field<long>(last, "done"));

        // v2 changes a, drops b, adds d (served by the mirror alone) and changes the Once file
        // the player edited, which stays theirs.
        File.WriteAllText(Path.Combine(h.Install.Path, "c.cfg"), "mine");
        cdn.Publish("game", PackageType.Game, 2, new() { ["a.txt"] = "alpha 2", ["c.cfg"] = "cfg two", ["d/d.txt"] = "delta" },
            mirrors: [cdn.Url + "mirror/"]);
        var sha = Hashing.Sha256Hex("delta"u8);
        var mirrored = Fs.LocalObject(Path.Combine(cdn.Root, "mirror"), sha);
        Directory.CreateDirectory(Path.GetDirectoryName(mirrored)!);
        File.Move(Fs.LocalObject(Path.Combine(cdn.Root, "game"), sha), mirrored);
        await h.Update.CheckNowAsync();
        Assert.Equal(2, Field<int>(await h.Bridge.Call("update.check"), "downloadFiles"));
        await h.Bridge.Call("update.start");
        await h.Update.CheckNowAsync();

        Assert.Equal("Ready", h.Update.State);
        Assert.Equal("alpha 2", Game(h, "a.txt"));
        Assert.Equal("delta", Game(h, "d/d.txt"));
        Assert.Equal("mine", Game(h, "c.cfg"));
        Assert.False(File.Exists(Path.Combine(h.Install.Path, "b", "b.txt")));
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(h.Install.Path)!, ".*staging"));
        var info = await h.Bridge.Call("client.getInfo");
        Assert.Equal(2, Field<int>(info, "version"));
        Assert.Equal(3, Field<int>(info, "entries"));
    }

    [Fact]
    public async Task Offline_check_is_judged_from_what_is_on_disk()
    {
        var cdn = new TestCdn();
        using var h = await InstalledV1(cdn);
        cdn.Dispose();
        await h.Update.CheckNowAsync();
        Assert.Equal("Ready", h.Update.State);

        File.Delete(Path.Combine(h.Install.Path, "a.txt"));
        await h.Update.CheckNowAsync();
        var check = await h.Bridge.Call("update.check");
        Assert.Equal("NeedsUpdate", Field<string>(check, "state"));
        Assert.Equal(1, Field<int>(check, "downloadFiles"));
        Assert.Equal(5, Field<int>(check, "downloadSize"));

        // Without an installed record there is nothing to judge by.
        File.Delete(InstalledStore.PathFor(h.Install.Path));
        await h.Update.CheckNowAsync();
        Assert.Equal("Error", h.Update.State);
    }

    [Fact]
    public async Task Foreign_signed_or_tampered_packages_and_rollbacks_are_refused()
    {
        using var cdn = new TestCdn();
        using var h = await InstalledV1(cdn);
        var v2 = new Dictionary<string, string> { ["a.txt"] = "evil" };
        Action[] refused =
        [
            () => cdn.Publish("game", PackageType.Game, 2, v2, signKey: Ed25519Signer.GenerateKeyPair().PrivateKey),
            () =>
            {
                cdn.Publish("game", PackageType.Game, 2, v2);
                File.AppendAllText(Path.Combine(cdn.Root, "game", "manifest", "game-2.json"), " ");
            },
            () => cdn.Publish("game", PackageType.Game, 0, v2),
            () =>
            {
                // An object whose content is not the one its name promises.
                cdn.Publish("game", PackageType.Game, 2, v2);
                File.WriteAllText(Path.Combine(cdn.Root, "raw"), "other");
                Zstd.CompressToFile(Path.Combine(cdn.Root, "raw"), Fs.LocalObject(Path.Combine(cdn.Root, "game"), Hashing.Sha256Hex("evil"u8)), 3);
            },
        ];
        foreach (var publish in refused)
        {
            publish();
            await h.Update.CheckNowAsync();
            await h.Update.StartAsync();
            Assert.Equal("Error", h.Update.State);
            Assert.Equal("alpha", Game(h, "a.txt"));
        }
    }

    [Fact]
    public async Task Full_verify_repairs_a_corrupted_file()
    {
        using var cdn = new TestCdn();
        using var h = await InstalledV1(cdn);
        File.WriteAllText(Path.Combine(h.Install.Path, "a.txt"), "ALPHA");
        // Same size and record: only hashing finds it.
        await h.Update.CheckNowAsync();
        Assert.Equal("Ready", h.Update.State);

        // Cancelled while it fetches what it found, the install still needs the update.
        var hold = new TaskCompletionSource();
        cdn.Hold = p => p.Contains("objects") ? hold.Task : Task.CompletedTask;
        var verify = h.Update.FullVerifyAsync();
        while (h.Update.State != "Downloading") await Task.Delay(10);
        h.Update.Cancel();
        await verify;
        hold.SetResult();
        Assert.Equal("NeedsUpdate", h.Update.State);
        Assert.Equal(1, Field<int>(await h.Bridge.Call("update.check"), "downloadFiles"));
        Assert.Equal("ALPHA", Game(h, "a.txt"));
        // The next update fetches what the cancelled verify found.
        await h.Update.StartAsync();
        Assert.Equal("alpha", Game(h, "a.txt"));
        File.WriteAllText(Path.Combine(h.Install.Path, "a.txt"), "ALPHA");

        // Cancelled before it found anything, the state it started from stands.
        var latest = Path.Combine(cdn.Root, "game", ManifestFormat.LatestFileName);
        File.Move(latest, latest + ".off");
        await h.Update.CheckNowAsync();
        Assert.Equal("Error", h.Update.State);
        File.Move(latest + ".off", latest);
        hold = new TaskCompletionSource();
        cdn.Hold = _ => hold.Task;
        verify = h.Update.FullVerifyAsync();
        while (h.Update.State != "Verifying") await Task.Delay(10);
        h.Update.Cancel();
        await verify;
        hold.SetResult();
        Assert.Equal("Error", h.Update.State);

        await h.Bridge.Call("update.fullVerify");
        await h.Update.CheckNowAsync();
        Assert.Equal("alpha", Game(h, "a.txt"));
        Assert.Contains(h.Bridge.Posted("update.progress"), p => Field<string>(p, "phase") == "verify");
    }

    [Fact]
    public async Task News_list_and_get_read_the_synced_news_package()
    {
        using var cdn = new TestCdn();
        var url = cdn.Publish("news", PackageType.News, 1, new()
        {
            ["index.json"] = """[{"id":"n1","title":"Т","date":"2025-01-02","tag":"t","summary":"s","cover":"c.png","en":{"title":"Title"}}]""",
            ["n1.md"] = "# ru",
            ["n1.en.md"] = "# en",
        });
        using var h = new Harness(c => c.Set("trustKey", Convert.ToBase64String(cdn.Key.PublicKey)), newsBaseUrl: url);

        var list = await h.Bridge.Call("news.list", new { locale = "en" });
        Assert.False(Field<bool>(list, "stale"));
        Assert.Equal("Title", Field<string>(list!["items"]![0], "title"));
        Assert.Equal("# en", Field<string>(await h.Bridge.Call("news.get", new { id = "n1", locale = "en" }), "markdown"));
    }

    [Fact]
    public async Task Client_move_moves_the_install_or_is_refused()
    {
        using var cdn = new TestCdn();
        using var h = await InstalledV1(cdn);
        var source = h.Install.Path;
        var target = TestEnvironment.NewDir("moved");

        Assert.Equal("invalid_params", await h.Bridge.Refused("client.move", new { path = Path.Combine(source, "b") }));
        File.WriteAllText(Path.Combine(target, "x"), "");
        Assert.Equal("invalid_params", await h.Bridge.Refused("client.move", new { path = target }));
        File.Delete(Path.Combine(target, "x"));
        // A cancelled move leaves the source and takes back what it copied.
        Assert.ThrowsAny<OperationCanceledException>(() => InstallMover.Move(source, target, (_, _) => { }, new CancellationToken(true)));
        Assert.Empty(Directory.EnumerateFileSystemEntries(target));
        Assert.Equal("alpha", Game(h, "a.txt"));

        Assert.Equal(target, Field<string>(await h.Bridge.Call("client.move", new { path = target }), "path"));
        Assert.False(Directory.Exists(source));
        var info = await h.Bridge.Call("client.getInfo");
        Assert.Equal(target, Field<string>(info, "path"));
        Assert.True(Field<bool>(info, "installed"));
        Assert.Equal("alpha", Game(h, "a.txt"));
        Assert.Equal("Ready", h.Update.State);
    }

    [Fact]
    public async Task The_ui_package_is_synced_at_start_else_the_bundled_or_last_copy_is_served()
    {
        var cdn = new TestCdn();
        var ui = TestEnvironment.NewDir("web");
        var settings = new UpdateSettings
        {
            UiBaseUrl = cdn.Publish("ui", PackageType.Ui, 1, new() { ["index.html"] = "<html>" }),
            GameBaseUrl = "", ShellBaseUrl = "", GameInstallPath = "", TrustKey = cdn.Key.PublicKey, UiInstallPath = ui,
        };
        using var client = new CdnClient();
        var sync = new PackageSync(client);
        Assert.Equal(ui, await UpdateEngine.PrepareUiAsync(sync, settings, () => "bundled", null!, CancellationToken.None));
        Assert.True(WebContent.Exists(ui));

        cdn.Dispose();
        Assert.Equal("bundled", await UpdateEngine.PrepareUiAsync(sync, settings, () => "bundled", null!, CancellationToken.None));
        Assert.Equal(ui, await UpdateEngine.PrepareUiAsync(sync, settings, () => null, null!, CancellationToken.None));
    }

    [Fact]
    public void Swap_agent_arguments_round_trip_to_the_relaunched_shell()
    {
        var dir = TestEnvironment.NewDir("swap");
        var target = Path.Combine(dir, "shell.sh");
        var source = Path.Combine(dir, "new.exe");
        var output = Path.Combine(dir, "args");
        File.WriteAllText(target, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{output}.tmp' && mv '{output}.tmp' '{output}'\n");
        File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string[] rest = ["--target", "a b", "--", "last"];

        Assert.True(ShellSwapAgent.TryRun(ShellSwapAgent.BuildArgs(42, target, source, rest).ToList()));
        // The swap is refused (the source is not beside this agent), yet the target is relaunched.
        Assert.Contains($"source='{source}' target='{target}'", File.ReadAllText(Path.Combine(LauncherPaths.Root, "shell-swap.log")));
        Assert.True(SpinWait.SpinUntil(() => File.Exists(output), TimeSpan.FromSeconds(10)));
        Assert.Equal(rest, File.ReadAllLines(output));
    }
}

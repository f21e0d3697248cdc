using System.Text;
using Pelbera.Shared;

namespace Pelbera.Shared.Tests;

/// <summary>Reading: the pointer link, Validate's checks, path safety and the rollback guard.</summary>
public class ReadingTests
{
    private static readonly (byte[] Private, byte[] Public) Key = Ed25519Signer.GenerateKeyPair();

    [Fact]
    public void WrittenTree_ReadsBackThroughItsPointer()
    {
        var root = PackingTests.NewDir();
        var m = PackageWriter.BuildManifest(PackageType.Ui, 7,
        [
            PackingTests.AddObject(root, "index.html", Encoding.UTF8.GetBytes("<html></html>")),
            PackingTests.AddObject(root, "css/site.css", Encoding.UTF8.GetBytes("body{}")),
        ]);
        PackageWriter.WriteManifest(root, m, Key.Private);

        var latestBytes = File.ReadAllBytes(Path.Combine(root, ManifestFormat.LatestFileName));
        Assert.Contains("\"packageType\":\"ui\"", Encoding.UTF8.GetString(latestBytes)); // enums travel as strings
        var latest = ManifestJson.ReadLatest(latestBytes);
        Assert.Equal((PackageType.Ui, 7, "manifest/ui-7.json"), (latest.PackageType, latest.Version, latest.ManifestUrl));

        var bytes = File.ReadAllBytes(Fs.LocalPath(root, latest.ManifestUrl));
        Assert.Null(PackageReader.CheckPointer(latest, bytes));
        var read = ManifestJson.ReadManifest(bytes);
        Assert.Empty(PackageReader.Validate(read, PackageType.Ui, Key.Public));
        Assert.Null(PackageWriter.MissingObject(root, read));

        bytes[^2] ^= 1; // a manifest changed in transit no longer matches its pointer
        Assert.NotNull(PackageReader.CheckPointer(latest, bytes));
    }

    [Theory]
    [InlineData("valid", null)]
    [InlineData("newer schema", "schemaVersion 2 is newer")] // and stops there, despite the unsafe path
    [InlineData("other type", "expected ui package, got game")]
    [InlineData("unsigned", "ui manifest is not signed")]
    [InlineData("unsigned news", null)]
    [InlineData("unsafe path", "unsafe path in manifest: '../a.txt'")]
    [InlineData("bad sha", "bad sha256 for a.txt")]
    [InlineData("total files", "totalFiles 3 != 1")]
    [InlineData("total size", "totalSize 99 != 3")]
    [InlineData("shell", null)]
    [InlineData("shell two files", "exactly one file, has 2")]
    [InlineData("shell in folder", "bare .exe filename: 'bin/pelbera.exe'")]
    [InlineData("shell not exe", "bare .exe filename: 'pelbera.txt'")]
    public void Validate_ReportsEachProblem(string @case, string? error)
    {
        var type = @case.StartsWith("shell") ? PackageType.Shell
            : @case == "unsigned news" ? PackageType.News
            : @case == "other type" ? PackageType.Game : PackageType.Ui;
        ManifestFile Entry(string path) => new() { Path = path, Size = 3, Sha256 = new string('a', 64), ZSize = 3 };
        var m = PackageWriter.BuildManifest(type, 1, [Entry(type == PackageType.Shell ? "pelbera.exe" : "a.txt")]);
        switch (@case)
        {
            case "newer schema": m.SchemaVersion = ManifestFormat.Version + 1; m.Files[0].Path = "../a.txt"; break;
            case "unsafe path": m.Files[0].Path = "../a.txt"; break;
            case "bad sha": m.Files[0].Sha256 = "abc"; break;
            case "total files": m.TotalFiles = 3; break;
            case "total size": m.TotalSize = 99; break;
            case "shell two files": m.Files.Add(Entry("b.exe")); m.TotalFiles = 2; m.TotalSize = 6; break;
            case "shell in folder": m.Files[0].Path = "bin/pelbera.exe"; break;
            case "shell not exe": m.Files[0].Path = "pelbera.txt"; break;
        }
        if (!@case.StartsWith("unsigned")) Ed25519Signer.SignManifest(m, Key.Private);

        var errors = PackageReader.Validate(m, type == PackageType.Game ? PackageType.Ui : type, Key.Public);
        if (error == null) Assert.Empty(errors);
        else Assert.Contains(error, Assert.Single(errors));
    }

    [Theory]
    [InlineData("game/pak01.vpk", true)]
    [InlineData("", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData(@"game\pak01.vpk", false)]
    [InlineData("C:/Windows/x.dll", false)]
    [InlineData("game//pak01.vpk", false)]
    [InlineData("game/", false)]
    [InlineData("./pak01.vpk", false)]
    [InlineData("game/../../x.dll", false)]
    public void IsSafeRelativePath_RefusesEscapesFromTheRoot(string path, bool safe)
        => Assert.Equal(safe, Hashing.IsSafeRelativePath(path));

    [Theory]
    [InlineData(null, 5, true)]
    [InlineData(5, 5, true)]
    [InlineData(6, 5, false)]
    public void UpdateFreshness_RefusesOnlyARollback(int? installed, int offered, bool allowed)
    {
        var state = installed is { } v ? new InstalledState { PackageType = PackageType.Game, Version = v } : null;
        var m = PackageWriter.BuildManifest(PackageType.Game, offered, []);
        Assert.Equal(allowed, UpdateFreshness.Check(state, m) == null);
    }
}

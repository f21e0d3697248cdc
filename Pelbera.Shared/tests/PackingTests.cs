using Pelbera.Shared;

namespace Pelbera.Shared.Tests;

/// <summary>Packing: which files ship, how they are stored, and the writer's object guard.</summary>
public class PackingTests
{
    /// <summary>A fresh temp folder.</summary>
    internal static string NewDir() => Directory.CreateTempSubdirectory("pelbera-shared-").FullName;

    /// <summary>Stores <paramref name="content"/> as the object of a file entry under <paramref name="root"/>.</summary>
    internal static ManifestFile AddObject(string root, string path, byte[] content)
    {
        var src = Path.Combine(NewDir(), "raw");
        File.WriteAllBytes(src, content);
        var sha = Hashing.Sha256Hex(content);
        var obj = Fs.LocalObject(root, sha);
        Directory.CreateDirectory(Path.GetDirectoryName(obj)!);
        var zsize = Zstd.CompressToFile(src, obj, 3);
        return new ManifestFile { Path = path, Size = content.Length, Sha256 = sha, ZSize = zsize };
    }

    [Theory]
    [InlineData("content/readme.txt", FileCategory.Normal, true)]
    [InlineData("game/pak01_dir.vpk", FileCategory.Critical, true)]
    [InlineData(@"GAME\PAK01_DIR.VPK", FileCategory.Critical, true)]     // backslashes and case
    [InlineData("bin/win64/engine2.dll", FileCategory.Critical, true)]
    [InlineData("tools/bin/win64/engine2.dll", FileCategory.Normal, true)] // that rule is anchored at the root
    [InlineData("game/logs/console.log", FileCategory.Ignored, false)]
    [InlineData("game/SAVE/slot1.vpk", FileCategory.Ignored, false)]      // Ignored outranks Critical
    [InlineData("game/cfg/user_123.vcfg", FileCategory.Excluded, false)]
    [InlineData(@"Game\Cfg\Boot.vcfg", FileCategory.Excluded, false)]
    public void Categorizer_HighestRankWins_AndOnlyLowRanksShip(string path, FileCategory expected, bool packable)
    {
        var cat = new Categorizer().Classify(path);
        Assert.Equal(expected, cat);
        Assert.Equal(packable, Categorizer.IsPackable(cat));
    }

    [Fact]
    public void Categorizer_OverridesCountOnlyByOutranking()
    {
        var c = new Categorizer([("**/*.vpk", FileCategory.Normal), ("**/*.txt", FileCategory.Once)]);
        Assert.Equal(FileCategory.Critical, c.Classify("game/pak01.vpk"));
        Assert.Equal(FileCategory.Once, c.Classify("notes/a.TXT"));
    }

    [Fact]
    public void Zstd_ObjectIsNamedByRawShaAndRestoresTheBytes()
    {
        var root = NewDir();
        var content = System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("pelbera ", 500)));
        var entry = AddObject(root, "a.txt", content);
        var obj = Fs.LocalObject(root, entry.Sha256);
        Assert.EndsWith($"{entry.Sha256[..2]}{Path.DirectorySeparatorChar}{entry.Sha256}.zst", obj);
        Assert.True(entry.ZSize < content.Length);
        Assert.Equal(entry.Sha256, Zstd.Sha256OfDecompressed(obj));

        var raw = Path.Combine(NewDir(), "a.txt");
        Assert.Equal(entry.Sha256, Zstd.DecompressToFile(obj, raw));
        Assert.Equal(content, File.ReadAllBytes(raw));

        // The whole object decompresses; a truncated one is not a complete frame.
        var bytes = File.ReadAllBytes(obj);
        var whole = new MemoryStream();
        Zstd.Decompress(new MemoryStream(bytes), whole);
        Assert.Equal(content, whole.ToArray());
        Assert.ThrowsAny<Exception>(() => Zstd.Decompress(new MemoryStream(bytes[..^4]), new MemoryStream()));
    }

    [Fact]
    public void WriteManifest_RefusesAManifestNamingAMissingObject()
    {
        var root = NewDir();
        var present = AddObject(root, "a.txt", [1, 2, 3]);
        var absent = new ManifestFile { Path = "b.txt", Size = 1, Sha256 = Hashing.Sha256Hex([9]) };
        var m = PackageWriter.BuildManifest(PackageType.Ui, 2, [present, absent]);

        Assert.Equal(Hashing.ObjectPath(absent.Sha256), PackageWriter.MissingObject(root, m));
        var ex = Assert.Throws<InvalidOperationException>(() => PackageWriter.WriteManifest(root, m, null));
        Assert.Contains(absent.Sha256, ex.Message);
        // Nothing is written: no manifest and, above all, no pointer.
        Assert.False(Directory.Exists(Path.Combine(root, "manifest")));
        Assert.False(File.Exists(Path.Combine(root, ManifestFormat.LatestFileName)));
    }
}

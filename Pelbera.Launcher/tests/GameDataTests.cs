using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelbera.Launcher.GameData;
using Pelbera.Launcher.GameData.Formats;
using static Pelbera.Launcher.Tests.GameDataFiles;

namespace Pelbera.Launcher.Tests;

public class GameDataTests
{
    /// <summary>JSON as the catalog writes it, quotes escaped and nothing else.</summary>
    private static string J(JsonNode? node) =>
        node!.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    private static Dictionary<string, object?> O(params (string Key, object? Value)[] fields) =>
        fields.ToDictionary(f => f.Key, f => f.Value);

    /// <summary>
    /// An install with the layout of GameFiles: a VPK of icons (one in a format the reader refuses)
    /// and the ability strings, the five definition files and the interface strings in UTF-16.
    /// </summary>
    private static void MakeInstall(string install)
    {
        Directory.CreateDirectory(Path.Combine(install, "dac", "scripts"));
        Directory.CreateDirectory(Path.Combine(install, "dac", "panorama", "localization"));
        var red = Vtex(4, 1, 1, [[255, 0, 0, 255]]);
        Vpk(GameFiles.Vpk(install), 2, new()
        {
            ["panorama/images/heroes/icons/npc_dota_hero_axe_png.vtex_c"] = red,
            ["panorama/images/items/small/blink_png.vtex_c"] = Vtex(20, 4, 4, [new byte[16]]),
            ["panorama/images/synergyicons/warrior_png.vtex_c"] = red,
            ["panorama/images/synergyicons/synergy_backing_layers/capsule_png.vtex_c"] = red,
            ["panorama/images/heroes/spellicons/axe_berserkers_call_png.vtex_c"] = red,
            ["panorama/images/mini_profile/mini_profile_rank_3_tier_2_pin_png.vtex_c"] = red,
            ["panorama/images/pelbera/icon_lord_ash_png.vtex_c"] = red,
            [GameFiles.AbilityLocalizationInVpk("english")] = Encoding.UTF8.GetBytes("""
                "lang" { "Tokens" {
                  "DAC_Ability_axe_berserkers_call" "Berserker's Call"
                  "dac_ability_axe_berserkers_call_Description" "Taunts for {s:duration}s."
                } }
                """),
        });
        void Def(string name, object set) =>
            File.WriteAllBytes(GameFiles.Def(install, name), Resource(Kv3(O(("set_base", set)))));
        Def("units", O(
            ("axe", O(("id", 1), ("dota_unit_name", "npc_dota_hero_axe"), ("displayName", "#dac_hero_axe"), ("draftTier", 1L),
                ("isPlaceable", true), ("goldCost", 3), ("keywords", "Warrior Orc"), ("health", new object[] { 550, 1100.0, 2200L }),
                ("abilities", new object[] { "axe_berserkers_call" }))),
            ("lord_ash", O(("id", 50), ("isUnderlord", true), ("abilities", new object[] { "lord_ash_big_hit" })))));
        Def("items", O(("item_blink", O(("id", 7), ("tier", 2), ("type", "equipment_weapon"), ("icon", "blink"), ("displayName", "#dac_item_blink")))));
        Def("synergies", O(("Warrior", O(("levels", new object[] { O(("unitcount", 3)), O(("unitcount", 6)) }),
            ("armor", new object[] { 5, 10.5 }), ("color", "255 148 72")))));
        Def("abilities", O(("axe_berserkers_call", O(("duration", new object[] { 2.0, 2.5 }))),
            ("lord_ash_big_hit", O(("underlord_id", 3), ("ultimate", true)))));
        Def("underlord_builds", O(("50", O(("0", O(("comment", "Big Hit")))))));
        File.WriteAllText(GameFiles.UiLocalization(install, "english"), """
            "lang" { "Language" "English" "Tokens" {
              "dac_hero_axe" "Axe"
              "DAC_Synergy_Warrior" "Warriors"
              "DAC_Synergy_Desc_Warrior" "+{s:armor} \"Armor\""
              "dac_item_blink" "Blink"
              "DAC_Underlord_Subtitle_3" "The Ash"
              "dac_underlord_picker_3_build_0_title" "Hitter"
            } }
            """, Encoding.Unicode);
    }

    [Fact]
    public async Task GetGameData_BuildsTheCatalogAndIconsFromTheInstall_ThenServesItFromDisk()
    {
        using var h = new Harness();
        MakeInstall(h.Install.Path);

        var catalog = (await h.Bridge.Call("assistant.getGameData", new { locale = "en", set = "set_balance" }))!;

        var axe = catalog["units"]![0]!;
        Assert.Equal("""
            "Axe" 1 true 3 "heroes/npc_dota_hero_axe.png" [24,11] [550,1100,2200]
            """, string.Join(" ", new[] { "name", "tier", "placeable", "cost", "icon", "keywords", "health" }.Select(k => J(axe[k]))));
        // The item's icon is in a texture format the reader refuses, so it is skipped.
        Assert.Equal("""{"id":7,"key":"item_blink","name":"Blink","tier":2,"type":"equipment_weapon","typeName":"equipment_weapon","icon":null,"desc":[]}""",
            J(catalog["items"]![0]));
        Assert.Equal("""{"keyword":24,"key":"Warrior","name":"Warriors","type":"","color":"#ff9448","icon":"synergies/warrior.png","capsuleStyle":9,"levels":[{"count":3,"desc":"+5 \"Armor\""},{"count":6,"desc":"+10.5 \"Armor\""}]}""",
            J(catalog["synergies"]![0]));
        Assert.Equal("""{"key":"axe_berserkers_call","name":"Berserker's Call","icon":"spellicons/axe_berserkers_call.png","desc":["Taunts for 2s.","Taunts for 2.5s."],"lore":""}""",
            J(catalog["abilities"]![0]));
        var lord = catalog["pelbera"]![0]!;
        Assert.Equal((50, 3, "The Ash", "pelbera/icon_lord_ash.png", "Hitter"),
            ((int)lord["id"]!, (int)lord["underlordId"]!, (string)lord["subtitle"]!, (string)lord["icon"]!, (string)lord["builds"]![0]!["title"]!));
        Assert.Equal("ranks/mini_profile_rank_3_tier_2_pin.png", (string)catalog["ranks"]!["3_2"]!);

        // The icon tree holds PNGs; a folder's subfolder is a set of its own, not part of the folder.
        var icons = GameDataCache.IconDirectory((string)catalog["fingerprint"]!);
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(Path.Combine(icons, "heroes", "npc_dota_hero_axe.png"))[..4]);
        Assert.True(File.Exists(Path.Combine(icons, "capsules", "capsule.png")));
        Assert.False(File.Exists(Path.Combine(icons, "synergies", "capsule.png")));

        // Another locale of the same game language reads the catalog file written by the first call.
        File.WriteAllText(GameDataCache.CatalogFile((string)catalog["fingerprint"]!, "english", DefinitionSet.Balance), """{"fromDisk":true}""");
        Assert.Equal("""{"fromDisk":true}""", J(await h.Bridge.Call("assistant.getGameData", new { locale = "de", set = "set_balance" })));
    }

    [Fact]
    public async Task GetGameData_OnAnIncompleteInstall_AnswersUnavailable()
    {
        using var h = new Harness();
        Assert.Equal("""{"unavailable":true}""", J(await h.Bridge.Call("assistant.getGameData", new { locale = "en", set = "set_base" })));
    }

    [Fact]
    public async Task WarmUp_BuildsBothSets_AndSweepsOlderGenerations()
    {
        using var h = new Harness(config => config.Set("locale", "en"));
        MakeInstall(h.Install.Path);
        // Only the stale catalog is checked: stale icon trees go through PackageSync.TryDeleteDir.
        Directory.CreateDirectory(LauncherPaths.GameDataCatalog);
        var staleCatalog = Path.Combine(LauncherPaths.GameDataCatalog, "0123456789abcdef-english-set_base.json");
        File.WriteAllText(staleCatalog, "{}");

        h.GameData.WarmUp();

        var fingerprint = GameDataCache.Fingerprint(h.Install.Path);
        var built = Enum.GetValues<DefinitionSet>().Select(set => GameDataCache.CatalogFile(fingerprint, "english", set)).ToArray();
        for (var wait = 0; wait < 300 && !built.All(File.Exists); wait++) await Task.Delay(100);
        Assert.All(built, file => Assert.True(File.Exists(file)));
        Assert.False(File.Exists(staleCatalog));
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(0, 1)]
    [InlineData(1, 0)]
    [InlineData(1, 1)]
    [InlineData(2, 0)]
    [InlineData(2, 1)]
    [InlineData(2, 2)]
    public void Kv3_ReadsEachLayoutAndCompression(int version, int compression)
    {
        var tree = O(("null", null), ("yes", true), ("no", false), ("int", -5), ("long", 1L << 40), ("double", 2.5), ("text", "héllo"),
            ("list", new object?[] { 1, 2.5, "x", O(("deep", "y")) }), ("empty", O()));

        var root = BinaryKv3Reader.Read(Kv3(tree, version, compression));

        Assert.Equal(tree.Keys, root.Fields.Select(f => f.Key));
        Assert.Equal(Kv3Kind.Null, root["null"]!.Kind);
        Assert.Equal((true, false), (root["yes"]!.AsBool, root["no"]!.AsBool));
        Assert.Equal((-5L, 1L << 40, 2.5, "héllo"), (root["int"]!.AsInt, root["long"]!.AsInt, root["double"]!.AsNumber, root["text"]!.AsString));
        var list = root["list"]!;
        Assert.Equal((Kv3Kind.Array, "y"), (list.Kind, list.Items[3]["deep"]!.AsString));
        // Numbers() keeps an array's numbers and wraps a single one; fields of a non-object are absent.
        Assert.Equal([1, 2.5], list.Numbers());
        Assert.Equal([-5.0], root["int"]!.Numbers());
        Assert.Null(list["deep"]);
        Assert.Null(root["missing"]);
        Assert.Null(root["text"]!.AsNumber);
    }

    [Fact]
    public void Kv3_RefusesLayoutsItDoesNotRead()
    {
        var v2 = Kv3(O(("a", 1)));
        var legacy = Kv3(O(("a", 1)), version: 0);

        v2[0] = 3; // "KV3\x03"
        Assert.Throws<NotSupportedException>(() => BinaryKv3Reader.Read(v2));
        v2[0] = 2;
        v2[20] = 3; // compression method 3
        Assert.Throws<NotSupportedException>(() => BinaryKv3Reader.Read(v2));
        legacy[4] ^= 0xFF; // an encoding other than binary or LZ4
        Assert.Throws<NotSupportedException>(() => BinaryKv3Reader.Read(legacy));
        Assert.Throws<InvalidDataException>(() => BinaryKv3Reader.Read("text"u8));
        // A buffer cut short is refused rather than read as a smaller tree.
        Assert.Throws<InvalidDataException>(() => BinaryKv3Reader.Read(Kv3(O(("a", 1)))[..^6]));
        Assert.Throws<InvalidDataException>(() => SourceResource.Parse(Resource([])).Block("REDI"));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void Vpk_ReadsPreloadAndArchiveData_AndListsOnlyAFoldersOwnFiles(int version)
    {
        var dir = Path.Combine(TestEnvironment.NewDir("vpk"), "pak01_dir.vpk");
        Vpk(dir, version, new()
        {
            ["a/b/x.txt"] = "hello"u8.ToArray(),
            ["a/b/c/y.txt"] = "deeper"u8.ToArray(),
            ["root.bin"] = [1],
        }, preload: 2);

        using var vpk = VpkArchive.Open(dir);

        Assert.Equal("hello"u8.ToArray(), vpk.Read("a/b/x.txt"));
        Assert.Equal([1], vpk.Read("root.bin"));
        Assert.Equal(["a/b/x.txt"], vpk.ListDirectory("a/b"));
        Assert.Equal(["a/b/c/y.txt"], vpk.ListDirectory("a/b/c"));
        Assert.Empty(vpk.ListDirectory("nowhere"));
        Assert.Throws<FileNotFoundException>(() => vpk.Read("a/b/missing.txt"));
    }

    [Theory]
    [InlineData(4, "ff000080", false, "ff000080")] // RGBA8888
    [InlineData(28, "0000ff80", true, "ff000080")] // BGRA8888, LZ4 mips
    [InlineData(1, "00f8000000000000", false, "ff0000ff")] // DXT1: red, opaque
    [InlineData(2, "800000000000000000f8000000000000", true, "ff000080")] // DXT5: red, half alpha
    public void Vtex_DecodesTheLargestMip(int format, string unit, bool lz4, string pixel)
    {
        // Mip 0 is 8x8 of the unit (a pixel or a 4x4 block); mip 1 (4x4) is zeros and stored first.
        var bytes = Convert.FromHexString(unit);
        var perUnit = format is 1 or 2 ? 16 : 1;
        byte[] Fill(int pixels, byte[] with) => [.. Enumerable.Repeat(with, pixels / perUnit).SelectMany(b => b)];

        var image = VtexReader.Read(Vtex(format, 8, 8, [Fill(64, bytes), Fill(16, new byte[bytes.Length])], lz4));

        Assert.Equal((8, 8), (image.Width, image.Height));
        Assert.Equal(pixel, Convert.ToHexString(image.Rgba![..4]).ToLowerInvariant());
        Assert.Equal(pixel, Convert.ToHexString(image.Rgba![^4..]).ToLowerInvariant());
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], image.ToPng()[..4]);
    }

    [Fact]
    public void Vtex_PassesACarriedPngThrough_AndRefusesOtherFormats()
    {
        var png = VtexReader.Read(Vtex(4, 1, 1, [[1, 2, 3, 4]])).ToPng();

        Assert.Equal(png, VtexReader.Read(Vtex(16, 1, 1, [png])).ToPng());
        Assert.Throws<NotSupportedException>(() => VtexReader.Read(Vtex(20, 4, 4, [new byte[16]])));
        Assert.Throws<InvalidDataException>(() => VtexReader.Read(Vtex(18, 1, 1, [[1, 2, 3, 4]])));
    }

    [Fact]
    public void Localization_ReadsTheTokensOfUtf8AndUtf16Files_WithKeysIgnoringCase()
    {
        const string text = "\"lang\" { \"Language\" \"English\" \"Tokens\" { \"DAC_Hello\" \"Hi \\\"you\\\"\" // note\n \"dac_bye\" \"Bye\" } }";
        foreach (var encoding in new Encoding[] { new UTF8Encoding(false), Encoding.Unicode })
        {
            var tokens = LocalizationKeyValues.ReadFlat([.. encoding.GetPreamble(), .. encoding.GetBytes(text)]);

            Assert.Equal(2, tokens.Count);
            Assert.Equal(("Hi \"you\"", "Bye"), (tokens["dac_hello"], tokens["DAC_BYE"]));
        }
    }
}

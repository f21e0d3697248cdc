using Pelbera.Shared;

// A packager and a checker in three commands, through the library's own calls only:
// one content tree per package type, laid out as the launcher's CDN base URLs expect.
return args switch
{
    ["keygen", var keyFile] => KeyGen(keyFile),
    ["pack", var source, var tree, var type, var version, .. var key] when key.Length <= 1
        => Pack(source, tree, Enum.Parse<PackageType>(type, ignoreCase: true), int.Parse(version), key.FirstOrDefault()),
    ["verify", var tree, var type, var publicKey]
        => Verify(tree, Enum.Parse<PackageType>(type, ignoreCase: true), Convert.FromBase64String(publicKey)),
    _ => Usage(),
};

/// <summary>Saves a fresh private seed (base64 text) and prints the public key for the launcher's trustKey.</summary>
static int KeyGen(string keyFile)
{
    var (privateKey, publicKey) = Ed25519Signer.GenerateKeyPair();
    File.WriteAllText(keyFile, Convert.ToBase64String(privateKey));
    Console.WriteLine(Convert.ToBase64String(publicKey));
    return 0;
}

/// <summary>Stores every packable file of <paramref name="source"/> as an object, then writes the
/// manifest and latest.json (signed when a key file is given).</summary>
static int Pack(string source, string tree, PackageType type, int version, string? keyFile)
{
    // Only a news package may go out unsigned; the launcher refuses the others.
    if (keyFile == null && ManifestFormat.RequiresSignature(type))
        return Fail($"a {ManifestFormat.PackageName(type)} package must be signed: give a key file");
    var categorizer = new Categorizer();
    var files = new List<ManifestFile>();
    foreach (var full in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
    {
        var rel = Path.GetRelativePath(source, full).Replace('\\', '/');
        var category = categorizer.Classify(rel);
        if (!Categorizer.IsPackable(category))
        {
            Console.WriteLine($"skip {rel} ({category})");
            continue;
        }
        // Objects are named by the SHA-256 of the raw bytes, so identical files share one.
        var sha = Hashing.Sha256HexOfFile(full);
        var obj = Fs.LocalObject(tree, sha);
        Directory.CreateDirectory(Path.GetDirectoryName(obj)!);
        var zsize = Zstd.CompressToFile(full, obj, level: 3);
        files.Add(new ManifestFile { Path = rel, Size = new FileInfo(full).Length, Sha256 = sha, ZSize = zsize, Category = category });
    }
    var key = keyFile == null ? null : Convert.FromBase64String(File.ReadAllText(keyFile).Trim());
    var written = PackageWriter.WriteManifest(tree, PackageWriter.BuildManifest(type, version, files), key);
    Console.WriteLine($"{written.ManifestRelPath}: {files.Count} files, manifest sha256 {written.ManifestHash}");
    return 0;
}

/// <summary>Reads a tree back as the launcher does and prints every problem found.</summary>
static int Verify(string tree, PackageType type, byte[] publicKey)
{
    var latest = ManifestJson.ReadLatest(File.ReadAllBytes(Path.Combine(tree, ManifestFormat.LatestFileName)));
    var bytes = File.ReadAllBytes(Fs.LocalPath(tree, latest.ManifestUrl));
    var manifest = ManifestJson.ReadManifest(bytes);
    var problems = new List<string>();
    if (PackageReader.CheckPointer(latest, bytes) is { } pointer) problems.Add(pointer);
    problems.AddRange(PackageReader.Validate(manifest, type, publicKey));
    if (PackageWriter.MissingObject(tree, manifest) is { } missing) problems.Add($"missing object {missing}");

    Console.WriteLine($"{latest.ManifestUrl}: {ManifestFormat.PackageName(manifest.PackageType)} v{manifest.BuildVersion}, " +
                      $"{manifest.TotalFiles} files, {manifest.TotalSize} bytes, {(manifest.Signature == null ? "unsigned" : "signed")}");
    foreach (var problem in problems) Console.WriteLine($"  {problem}");
    Console.WriteLine(problems.Count == 0 ? "ok" : $"{problems.Count} problem(s)");
    return problems.Count == 0 ? 0 : 1;
}

static int Usage() => Fail("""
    usage: keygen <keyfile>
           pack <source> <tree> <game|ui|news|shell> <version> [<keyfile>]
           verify <tree> <game|ui|news|shell> <publickey-base64>
    """);

static int Fail(string message)
{
    Console.Error.WriteLine(message);
    return 2;
}

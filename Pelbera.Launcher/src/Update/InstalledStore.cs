using System.Text.Json;
using Pelbera.Shared;

namespace Pelbera.Launcher.Update;

/// <summary>The installed record a folder keeps about itself (<c>installed.json</c>).</summary>
public static class InstalledStore
{
    public static string PathFor(string dir) => Path.Combine(dir, "installed.json");

    /// <summary>The record, or null when there is none or it cannot be read.</summary>
    public static InstalledState? Load(string dir)
    {
        try
        {
            var path = PathFor(dir);
            return File.Exists(path) ? ManifestJson.ReadInstalled(File.ReadAllBytes(path)) : null;
        }
        catch (Exception e) when (e is JsonException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void Save(InstalledState state) =>
        Fs.WriteAtomic(PathFor(state.InstallPath), ManifestJson.SerializeInstalled(state));

    public static InstalledState FromManifest(Manifest manifest, string installPath) => new()
    {
        PackageType = manifest.PackageType,
        Version = manifest.BuildVersion,
        InstallPath = installPath,
        AppliedAt = DateTime.UtcNow.ToString(ManifestFormat.TimestampFormat),
        Files = manifest.Files.Select(f => new InstalledFile { Path = f.Path, Size = f.Size, Sha256 = f.Sha256, Category = f.Category }).ToList(),
    };

    public static (int Count, long Bytes) Totals(InstalledState? state) =>
        (state?.Files.Count ?? 0, state?.Files.Sum(f => f.Size) ?? 0);
}

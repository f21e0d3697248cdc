namespace Pelbera.Shared;

/// <summary>
/// Update decision: refuse when the installed build is strictly newer than the one on offer.
/// Otherwise null (update or reinstall of the same build).
/// </summary>
public static class UpdateFreshness
{
    public static string? Check(InstalledState? installed, Manifest manifest)
    {
        // No installed state means a fresh install, which is always allowed. An equal version is a
        // reinstall and is allowed too.
        if (installed == null || manifest.BuildVersion >= installed.Version)
            return null;
        return $"{ManifestFormat.PackageName(manifest.PackageType)} version {manifest.BuildVersion} " +
               $"is older than the installed {installed.Version} — refusing to roll back";
    }
}

using System.Security.Cryptography;
using System.Text.Json;

namespace Pelbera.Launcher.Auth;

/// <summary>
/// The remembered session (refresh token, steam id, persona) in one file. On Windows it is
/// encrypted for the current user (DPAPI); elsewhere the file is readable by its owner only.
/// </summary>
public sealed class TokenVault(string path)
{
    public sealed record Saved(string RefreshToken, ulong SteamId64, string Persona);

    public static TokenVault Default() => new(Path.Combine(LauncherPaths.Root, "session.bin"));

    /// <summary>The remembered session, or null when there is none or it cannot be read (another
    /// user's or a damaged file is simply not remembered).</summary>
    public Saved? Load()
    {
        try
        {
            if (!File.Exists(path))
                return null;
            var bytes = File.ReadAllBytes(path);
            if (OperatingSystem.IsWindows())
                bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Saved>(bytes);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    public void Save(Saved saved)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(saved);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (OperatingSystem.IsWindows())
        {
            File.WriteAllBytes(path, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
            return;
        }
        // The mode applies when the file is created; an existing one was created here the same way.
        using var file = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
        file.Write(bytes);
    }

    public void Clear()
    {
        // Deleting a file whose folder is missing throws on Windows.
        if (File.Exists(path))
            File.Delete(path);
    }
}

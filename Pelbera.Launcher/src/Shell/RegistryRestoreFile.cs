using System.Text.Json.Nodes;
using Microsoft.Win32;
using Pelbera.Launcher.Boot;

namespace Pelbera.Launcher.Shell;

/// <summary>
/// Puts back per-user registry values saved before they were changed, when the program that
/// changed them could not put them back itself. The file holds one JSON object a line:
/// <c>{"key": "Software\\...", "name": "...", "kind": "String", "value": "..."}</c>, the key under
/// HKEY_CURRENT_USER, the kind a <see cref="RegistryValueKind"/> name (String, ExpandString,
/// DWord, QWord), and a null value meaning the value did not exist and is deleted.
/// </summary>
public static class RegistryRestoreFile
{
    public const string FileName = "registry-restore.jsonl";

    public static void RestoreIfPresent(string root)
    {
        var path = Path.Combine(root, FileName);
        if (!OperatingSystem.IsWindows() || !File.Exists(path)) return;
        try
        {
            foreach (var line in File.ReadLines(path))
            {
                if (line.Length == 0 || JsonNode.Parse(line) is not JsonObject entry) continue;
                using var key = Registry.CurrentUser.CreateSubKey((string)entry["key"]!);
                var name = (string?)entry["name"] ?? "";
                var kind = Enum.Parse<RegistryValueKind>((string?)entry["kind"] ?? "String");
                if (entry["value"] is not { } value)
                    key.DeleteValue(name, throwOnMissingValue: false);
                else
                    key.SetValue(name, kind switch
                    {
                        RegistryValueKind.DWord => (int)value,
                        RegistryValueKind.QWord => (long)value,
                        _ => (object)(string)value!,
                    }, kind);
            }
            File.Delete(path);
        }
        catch (Exception e)
        {
            // The window still opens; the file stays for the next start to try again.
            BootLog.Mark("registry restore failed: " + e.Message);
        }
    }
}

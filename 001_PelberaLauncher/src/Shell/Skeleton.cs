// SKELETON: to be implemented (issue 4)
namespace Pelbera.Launcher.Shell;

public sealed class HostStrings
{
    public static HostStrings For(string locale) => new();
    public IReadOnlyList<string> LoadingPhrases => [];
    public string SplashStartingWebView => "";
    public string SplashCheckingUi => "";
    public string SplashOpening => "";
    public string SplashDownloadingUi(int percent) => "";
    public string UiUnavailable(string url) => "";
    public string UiUnavailableTitle => "";
    public string TrayOpen => "";
    public string TrayClose => "";
    public string PickInstallFolder => "";
    public string PickMoveTarget => "";
}

public interface IShellWindow
{
    void Minimize();
    bool ToggleMaximize();
    void HideToTray();
    void StartDrag();
    void UiReady();
    string? PickFolder(string prompt);
}

public static class AutoStart
{
    public static void Sync(LauncherConfig config) { }
    public static bool IsMinimizedArg(string arg) => false;
}

public static class SingleInstance
{
    public static int ActivateMessage => 0;
    public static bool IsHeld() => false;
}

public static class TaskbarButton
{
    public static void Add(nint hwnd) { }
    public static void Remove(nint hwnd) { }
}

public static class MaximizeArea { public static void TryApply(nint hwnd, nint lParam) { } }

public static class ShellOpen { public static void Url(string url) { } }

public static class RegistryRestoreFile { public static void RestoreIfPresent(string root) { } }

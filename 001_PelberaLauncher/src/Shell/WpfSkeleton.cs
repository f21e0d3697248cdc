// SKELETON: to be implemented (issue 4)
namespace Pelbera.Launcher.Shell;

public class SplashView : System.Windows.Controls.UserControl
{
    public void Start(IReadOnlyList<string> phrases) { }
    public void SetStatus(string text) { }
    public void Dismiss() { }
}

public sealed class TrayIcon(string tooltip, string openText, string closeText, Action onOpen, Action onExit) : IDisposable
{
    public void Dispose() { }
}

public sealed class WindowControls(System.Windows.Window window, Action onUiReady, Action hideToTray) : IShellWindow
{
    public void Minimize() { }
    public bool ToggleMaximize() => false;
    public void HideToTray() => hideToTray();
    public void StartDrag() { }
    public void UiReady() => onUiReady();
    public string? PickFolder(string prompt) => null;
}

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Pelbera.Launcher.Shell;

/// <summary>The WPF window behind the page's window methods.</summary>
public sealed class WindowControls(Window window, Action onUiReady, Action hideToTray) : IShellWindow
{
    private const uint WmNcLButtonDown = 0x00A1;
    private const nint HtCaption = 2;

    public void Minimize() => window.WindowState = WindowState.Minimized;

    public bool ToggleMaximize()
    {
        window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        return window.WindowState == WindowState.Maximized;
    }

    public void HideToTray() => hideToTray();

    /// <summary>WPF's DragMove needs WPF to have seen the button go down, but the press landed in
    /// the web view's own window: tell Windows the press was on the caption instead.</summary>
    public void StartDrag()
    {
        ReleaseCapture();
        SendMessageW(new WindowInteropHelper(window).Handle, WmNcLButtonDown, HtCaption, 0);
    }

    public void UiReady() => onUiReady();

    public string? PickFolder(string prompt)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = prompt };
        return dialog.ShowDialog(window) == true ? dialog.FolderName : null;
    }

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern nint SendMessageW(nint hwnd, uint msg, nint wParam, nint lParam);
}

using System.Runtime.InteropServices;

namespace Pelbera.Launcher.Shell;

/// <summary>WM_GETMINMAXINFO: a maximized window fills its monitor's work area, so the taskbar
/// stays visible.</summary>
public static class MaximizeArea
{
    private const uint MonitorDefaultToNearest = 2;

    public static void TryApply(nint hwnd, nint lParam)
    {
        var monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == 0 || !GetMonitorInfoW(monitor, ref info)) return;
        // MINMAXINFO is five POINTs: reserved, max size (offset 8), max position (offset 16), then
        // the track sizes. The position is relative to the monitor's top-left corner.
        Marshal.WriteInt32(lParam, 8, info.Work.Right - info.Work.Left);
        Marshal.WriteInt32(lParam, 12, info.Work.Bottom - info.Work.Top);
        Marshal.WriteInt32(lParam, 16, info.Work.Left - info.Monitor.Left);
        Marshal.WriteInt32(lParam, 20, info.Work.Top - info.Monitor.Top);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Size; public Rect Monitor; public Rect Work; public uint Flags; }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);
}

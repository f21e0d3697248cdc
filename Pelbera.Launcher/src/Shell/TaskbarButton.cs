using System.Runtime.InteropServices;

namespace Pelbera.Launcher.Shell;

/// <summary>Adds or removes a window's taskbar button through the shell's ITaskbarList, leaving the
/// window itself as it is.</summary>
public static class TaskbarButton
{
    private static readonly Lazy<ITaskbarList> List = new(() =>
    {
        var list = (ITaskbarList)new TaskbarList();
        list.HrInit();
        return list;
    });

    public static void Add(nint hwnd) => List.Value.AddTab(hwnd);

    public static void Remove(nint hwnd) => List.Value.DeleteTab(hwnd);

    [ComImport, Guid("56FDF342-FD6D-11d0-958A-006097C9A090"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList
    {
        void HrInit();
        void AddTab(nint hwnd);
        void DeleteTab(nint hwnd);
        void ActivateTab(nint hwnd);
        void SetActiveAlt(nint hwnd);
    }

    [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
    private class TaskbarList;
}

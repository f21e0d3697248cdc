using System.Runtime.InteropServices;

namespace Pelbera.Launcher.Shell;

/// <summary>One launcher per user session: a named mutex that exists while a launcher runs, and a
/// registered window message a second launch sends to bring the first one's window back.</summary>
public static class SingleInstance
{
    private const string MutexName = @"Local\Pelbera.Launcher";
    private const nint HwndBroadcast = 0xFFFF;

    // Registered on first use only, so IsHeld works where there is no user32 (the swap agent's
    // checks, tests off Windows).
    private static readonly Lazy<int> Message = new(() => (int)RegisterWindowMessageW("Pelbera.Launcher.Activate"));

    /// <summary>Kept for the process's lifetime: the mutex exists as long as a handle to it is open.</summary>
    private static Mutex? _guard;

    public static int ActivateMessage => Message.Value;

    /// <summary>Takes the guard; when another launcher holds it, asks that one to show its window
    /// and answers false.</summary>
    public static bool TryAcquire()
    {
        _guard = new Mutex(initiallyOwned: false, MutexName, out var created);
        if (created) return true;
        PostMessageW(HwndBroadcast, (uint)ActivateMessage, 0, 0);
        return false;
    }

    /// <summary>Whether any launcher holds the guard.</summary>
    public static bool IsHeld()
    {
        if (!Mutex.TryOpenExisting(MutexName, out var existing)) return false;
        existing.Dispose();
        return true;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessageW(string name);

    [DllImport("user32.dll")]
    private static extern bool PostMessageW(nint hwnd, uint msg, nint wParam, nint lParam);
}

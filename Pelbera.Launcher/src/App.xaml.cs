using System.Windows;
using Pelbera.Launcher.Boot;
using Pelbera.Launcher.Shell;
using Pelbera.Launcher.Update;

namespace Pelbera.Launcher;

public partial class App
{
    public static bool StartMinimized { get; private set; }

    public static IReadOnlyList<string> GameArgs { get; private set; } = [];

    /// <summary>Swap agent, staged-shell hand-off and second launches end here; otherwise the
    /// window opens with the user's settings.</summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        BootLog.Mark("start");
        if (ShellSwapAgent.TryRun(e.Args) || ShellUpdate.TryHandOff(e.Args))
        {
            Shutdown();
            return;
        }
        ShellUpdate.Sweep();
        // A second launch has asked the running one to show itself.
        if (!SingleInstance.TryAcquire())
        {
            Shutdown();
            return;
        }
        StartMinimized = e.Args.Any(AutoStart.IsMinimizedArg);
        GameArgs = e.Args.Where(a => !AutoStart.IsMinimizedArg(a)).ToList();
        new MainWindow(new LauncherConfig(LauncherConfig.DefaultPath)).Show();
    }
}

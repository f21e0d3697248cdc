using System.Windows.Forms;

namespace Pelbera.Launcher.Shell;

/// <summary>The notification-area icon: a left click or Open brings the window back, Close quits.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;

    public TrayIcon(string tooltip, string openText, string closeText, Action onOpen, Action onExit)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(openText, null, (_, _) => onOpen());
        menu.Items.Add(closeText, null, (_, _) => onExit());
        _icon = new NotifyIcon
        {
            Text = tooltip,
            // The program's own icon (Windows' default one when the exe has none).
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) onOpen(); };
    }

    public void Dispose()
    {
        // Hidden first, so the icon leaves the notification area at once.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}

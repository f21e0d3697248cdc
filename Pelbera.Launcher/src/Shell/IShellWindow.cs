namespace Pelbera.Launcher.Shell;

/// <summary>The host window as the page's window.*, ui.ready and fs.pickGameFolder methods drive it.</summary>
public interface IShellWindow
{
    void Minimize();

    /// <summary>Maximizes a normal window, restores a maximized one; true when now maximized.</summary>
    bool ToggleMaximize();

    void HideToTray();

    /// <summary>Moves the window with the mouse, as a drag on a title bar would.</summary>
    void StartDrag();

    /// <summary>The page has drawn its first screen.</summary>
    void UiReady();

    /// <summary>The folder the user chose, or null when cancelled.</summary>
    string? PickFolder(string prompt);
}

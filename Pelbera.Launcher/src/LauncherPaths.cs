namespace Pelbera.Launcher;

/// <summary>Where the launcher keeps its data: one folder under the user's local application data.</summary>
public static class LauncherPaths
{
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Pelbera");

    /// <summary>The working UI folder the page is served from.</summary>
    public static string Web => Path.Combine(Root, "web");

    /// <summary>The UI copy shipped beside the program.</summary>
    public static string BundledWeb => Path.Combine(AppContext.BaseDirectory, "web");

    public static string WebView2Data => Path.Combine(Root, "webview2");

    public static string News => Path.Combine(Root, "news");

    /// <summary>The staged shell package.</summary>
    public static string Shell => Path.Combine(Root, "shell");

    public static string GameDataIcons => Path.Combine(Root, "gamedata", "icons");

    public static string GameDataCatalog => Path.Combine(Root, "gamedata", "catalog");
}

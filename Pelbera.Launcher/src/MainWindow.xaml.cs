using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Pelbera.Launcher.Assistant;
using Pelbera.Launcher.Auth;
using Pelbera.Launcher.Boot;
using Pelbera.Launcher.Bridge;
using Pelbera.Launcher.Content;
using Pelbera.Launcher.Gc;
using Pelbera.Launcher.GameData;
using Pelbera.Launcher.Shell;
using Pelbera.Launcher.Update;

namespace Pelbera.Launcher;

public partial class MainWindow
{
    // The GC API host, if the config doesn't name one.
    private const string DefaultApiBaseUrl = "https://api.launcher-host.example/";

    /// <summary>
    /// Window message id for WM_GETMINMAXINFO. WndProc passes it to MaximizeArea.
    /// </summary>
    private const int WmGetMinMaxInfo = 0x0024;

    private readonly LauncherConfig _config;

    // Update
    private UpdateEngine? _update;

    // GC
    private AuthApi? _authApi;
    private GcContentApi? _contentApi;
    private HttpClient? _gcHttp;
    private CdnClient? _cdn;

    // Assistant
    private AssistantService? _assistant;

    // Game data (the catalog and icons behind assistant.getGameData)
    private GameDataService? _gameData;
    /// <summary>
    /// NavigationCompleted fires on every navigation. This flag keeps the game-data warm-up to one
    /// run per window.
    /// </summary>
    private bool _warmedGameData;

    // Taskbar / tray
    private TrayIcon? _tray;

    /// <summary>The window hook's reference to the live bridge (null until wired).</summary>
    private IBridgeEvents? _bridge;

    // Window
    private WindowState _restoreTo = WindowState.Normal;

    public MainWindow(LauncherConfig config)
    {
        _config = config;

        RegistryRestoreFile.RestoreIfPresent(LauncherPaths.Root);

        InitializeComponent();

        Splash.Start(HostStrings.For(_config.ResolveLocale()).LoadingPhrases);

        StateChanged += OnStateChanged;

        RestoreWindowState();

        // Boot-time launch (user opted in to run in the background): the WebView2 init
        // and content check below are left exactly as they'd be for a normal launch,
        // but the window starts minimized. Unminimizing later goes through RestoreFromTray,
        // which re-adds the taskbar button.
        if (App.StartMinimized)
        {
            WindowState = WindowState.Minimized;
        }

        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _tray = CreateTrayIcon();

            // Registers or removes the startup entry so it matches the config.
            AutoStart.Sync(_config);

            // Dark backdrop — the window doesn't take the CSS background until WebView2 paints
            Web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(17, 17, 17);

            var s = HostStrings.For(_config.ResolveLocale());
            Splash.SetStatus(s.SplashStartingWebView);

            var settings = UpdateSettings.FromConfig(_config);
            var install = new ConfigInstallLocation(_config);
            _cdn = new CdnClient();

            // A warm app starts immediately — the point of the cache. Cold (first run after
            // install) has nothing to show until a download lands, and a missing or broken
            // archive must not brick the app: give up after a while and open without it.
            bool haveUi = WebContent.Exists(LauncherPaths.Web) || WebContent.Exists(LauncherPaths.BundledWeb);
            // The same token limits both the start of the task and the preparation itself: 8
            // seconds when a UI folder already exists, 5 minutes on a cold install. A cancellation
            // that surfaces as an exception ends up in the catch below, which closes the window.
            using var uiCts = new CancellationTokenSource(haveUi ? TimeSpan.FromSeconds(8) : TimeSpan.FromMinutes(5));
            // Runs alongside the WebView2 environment creation below. It is awaited only once the
            // bridge and update engine exist.
            var uiTask = Task.Run(
                () => UpdateEngine.PrepareUiAsync(
                    new PackageSync(_cdn), settings, WebContent.TryMaterialize,
                    haveUi ? null : UiDownloadProgress(), uiCts.Token),
                uiCts.Token);

            // Extra browser-process argument, applied to every page in this environment.
            var environmentOptions = new CoreWebView2EnvironmentOptions("--disable-gpu");
            // A null browser folder selects the installed WebView2 runtime. Profile data lives
            // under LauncherPaths.WebView2Data.
            var environment = await CoreWebView2Environment.CreateAsync(null, LauncherPaths.WebView2Data, environmentOptions);
            await Web.EnsureCoreWebView2Async(environment);
            BootLog.Mark("webview2 ready");

            Splash.SetStatus(s.SplashCheckingUi);
            var core = Web.CoreWebView2;
            ApplySettings(core);

            var bridge = new HostBridge(core);
            _bridge = bridge;
            _update = new UpdateEngine(bridge, settings, _cdn, install);

            // The await resumes on the UI thread, so the CoreWebView2 calls that follow stay on
            // their owning thread.
            var uiDir = await uiTask;
            BootLog.Mark($"ui package ready ({(haveUi ? "warm" : "cold")}) -> {uiDir ?? "NONE"}");
            // Null means neither a downloaded nor a bundled UI could be produced. There is nothing
            // to show, so the launcher exits.
            if (uiDir is null)
            {
                Splash.Dismiss();
                MessageBox.Show(this, s.UiUnavailable(settings.UiBaseUrl),
                    s.UiUnavailableTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }

            Splash.SetStatus(s.SplashOpening);

            // Deny: pages from any other origin cannot reach these files at all.
            core.SetVirtualHostNameToFolderMapping(
                WebContent.VirtualHost, uiDir, CoreWebView2HostResourceAccessKind.Deny);
            // The mapped folder must exist before mapping. CreateDirectory does nothing if it is
            // already there.
            Directory.CreateDirectory(GameDataService.IconRoot);
            // DenyCors: pages can load these icons as plain resources, but CORS requests from
            // other origins are refused.
            core.SetVirtualHostNameToFolderMapping(
                "gamedata.pelbera", GameDataService.IconRoot, CoreWebView2HostResourceAccessKind.DenyCors);

            // The trailing slash in the prefix means a host that only begins with "app.pelbera"
            // does not match.
            core.NavigationStarting += (_, args) =>
            {
                // On-screen navigation is confined to the local UI origin. Everything else — about:blank included — stays
                // cancelled.
                if (!args.Uri.StartsWith("https://app.pelbera/", StringComparison.OrdinalIgnoreCase))
                {
                    args.Cancel = true;
                }
            };
            // Marking the request handled without supplying a window suppresses it.
            core.NewWindowRequested += (_, args) => args.Handled = true; // no popups, ever

            // Assistant — started before the content is loaded.
            _assistant = new AssistantService(bridge, 3007);
            // Started before GameBoot is built, because GameBoot takes ListenerUri.
            _assistant.Start();

            var boot = new GameBoot(bridge, new GbeAssets(), _assistant.ListenerUri,
                _config.GetString("gcBridgeHost"), _config.GetInt("gcBridgePort"),
                App.GameArgs);

            // Reconnect to a game a previous launcher session started, off the UI thread.
            _ = Task.Run(() =>
            {
                // The scan can block, so it runs on a pool thread instead of the UI thread.
                boot.AdoptRunning(install.Path);
                BootLog.Mark("running-game scan");
            });

            // GC
            var apiBase = _config.GetString("apiBaseUrl") ?? DefaultApiBaseUrl;
            // A single client is shared by AuthApi and GcContentApi. OnClosing disposes it after
            // both of them.
            _gcHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            _authApi = new AuthApi(apiBase, _gcHttp);
            var auth = new AuthSession(_authApi, TokenVault.Default(), bridge, _update.SetAuthenticated);
            // The lambda reads the persona on every call, so the assistant always sees the current
            // sign-in.
            _assistant.LocalPersona = () => auth.Persona;
            _contentApi = new GcContentApi(apiBase, _gcHttp);
            var content = new ContentService(_contentApi, auth);
            var newsStore = new NewsStore(new PackageSync(_cdn),
                _config.GetString("newsCdnBaseUrl") ?? "https://cdn.launcher-host.example/news/",
                LauncherPaths.News, settings.TrustKey);

            // Game data (the catalog and icons behind assistant.getGameData). WarmUp is
            // queued after the page has loaded, not here.
            _gameData = new GameDataService(install, () => _config.ResolveLocale());

            // Handlers are registered before Navigate, so the first page load already finds them.
            BridgeHandlers.RegisterAll(new BootTimingRegistry(bridge), new WindowControls(this, OnUiReady, HideToTray),
                _config, auth, _update, boot, content, newsStore, _assistant, _gameData, install, RebuildTrayIcon);

            // The engine starts out signed-out. AuthSession flips this through the callback it was
            // given.
            _update.SetAuthenticated(false);

            // Also runs on later navigations, so the 6-second fallback below fires after every
            // completed load, even when OnUiReady has already revealed the page.
            core.NavigationCompleted += async (_, _) =>
            {
                BootLog.Mark("page loaded");
                // This event is raised on the UI thread, so checking and setting the flag cannot
                // race.
                if (!_warmedGameData)
                {
                    _warmedGameData = true;
                    _ = Task.Run(() =>
                    {
                        _gameData?.WarmUp();
                        WebContent.PruneLegacyAssets();  // old install's icons/ folder — no longer served, so no longer read
                    });
                }

                // The page gets 6 seconds to call OnUiReady before the fallback reveals it.
                await Task.Delay(TimeSpan.FromSeconds(6));

                // If nothing revealed the UI yet, show it anyway — a blank window is worse than a visible one
                BootLog.Mark("fallback timer — revealing web");
                RevealWeb();
            };

            BootLog.Mark("host ready, navigating");
            core.Navigate("https://app.pelbera/index.html");

            // The page still loads while hidden, so a later restore shows a finished UI.
            if (App.StartMinimized) HideToTray();

            // If the player logged in last session, resume their GC session quietly — before they've
            // navigated anywhere, so nothing depends on it completing. Failures are logged and ignored.
            _ = auth.TryAutoLoginAsync();

            // Shell (launcher) self-update — rides the same manifest + the trust anchor the
            // client pack uses. Off the UI thread (the whole check is network work and the
            // page is already up).
            _ = Task.Run(() => ShellUpdate.TryStageAsync(new PackageSync(_cdn), settings, CancellationToken.None));
        }
        catch (Exception ex)
        {
            // Any startup failure ends up here, including a WebView2 environment that could not be
            // created.
            Splash.Dismiss();
            MessageBox.Show(this, ex.Message, "Pelbera Launcher — failed to start web host",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    private void OnUiReady()
    {
        BootLog.Mark("ui content ready — revealing web");
        PostWindowState();
        RevealWeb();
    }

    private void RevealWeb()
    {
        Web.Visibility = Visibility.Visible;
        Splash.Dismiss();
    }

    /// <summary>
    /// Cold-install progress for the splash. Throttled to visible steps and marshalled to
    /// the UI thread — the reporter runs on a download-pool worker.
    /// </summary>
    private PackageSync.Progress UiDownloadProgress()
    {
        var strings = HostStrings.For(_config.ResolveLocale());
        int last = -1;
        return (_, done, total) =>
        {
            // A zero total reports 0 instead of dividing. Example: done 512 of total 2048 gives
            // 25.
            int pct = total > 0 ? (int)(done * 100 / total) : 0;
            // Only a change in the percentage is posted, so the splash receives at most 101
            // updates.
            if (pct == last) return;
            last = pct;
            // Not awaited, so the download worker never waits on the UI thread.
            Dispatcher.InvokeAsync(() => Splash.SetStatus(strings.SplashDownloadingUi(pct)));
        };
    }

    /// <summary>The user-facing WebView2 settings — right-click menu, DevTools and zoom off.</summary>
    private static void ApplySettings(CoreWebView2 core)
    {
        var settings = core.Settings;
        settings.IsZoomControlEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
    }

    private void RebuildTrayIcon()
    {
        // The old icon is disposed first so two icons never coexist. The new icon re-reads the
        // locale, picking up a changed language.
        _tray?.Dispose();
        _tray = CreateTrayIcon();
    }

    private TrayIcon CreateTrayIcon()
    {
        var s = HostStrings.For(_config.ResolveLocale());
        return new TrayIcon("Pelbera Launcher", s.TrayOpen, s.TrayClose,
            onOpen: RestoreFromTray, onExit: Close);
    }

    /// <summary>
    /// Hooks the window procedure: the single-instance activation message brings the window
    /// back, and WM_GETMINMAXINFO is handed to the maximize-area adjustment.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // OnSourceInitialized is the first point at which the HWND exists for the hook.
        HwndSource.FromHwnd(Handle)?.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // handled is never set, so every message, these two included, continues to WPF's own
        // processing.
        if (msg == SingleInstance.ActivateMessage)
        {
            RestoreFromTray();
        }

        else if (msg == WmGetMinMaxInfo)
        {
            MaximizeArea.TryApply(hwnd, lParam);
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Zero until the source is initialized. Every access builds a new helper.
    /// </summary>
    private nint Handle => new WindowInteropHelper(this).Handle;

    /// <summary>Remembers the state to restore to and reports the change to the UI.</summary>
    private void OnStateChanged(object? sender, EventArgs e)
    {
        // Minimized is never recorded, so a restore returns to Normal or Maximized.
        if (WindowState != WindowState.Minimized) _restoreTo = WindowState;
        PostWindowState();
    }

    /// <summary>Broadcasts the canonical window state to the UI.</summary>
    private void PostWindowState() =>
        _bridge?.PostEvent("window.state", new { maximized = WindowState == WindowState.Maximized });

    /// <summary>The notify icon is the way back, so the taskbar button always goes with it.</summary>
    private void HideToTray()
    {
        WindowState = WindowState.Minimized;
        // Called only after Loaded, when the handle exists.
        TaskbarButton.Remove(Handle);
    }

    /// <summary>Re-adds the taskbar button before unminimizing. Always in this order.</summary>
    private void RestoreFromTray()
    {
        TaskbarButton.Add(Handle);
        WindowState = _restoreTo;
        Activate();
    }

    // ------------------------------------------------------------------
    // Window placement
    // ------------------------------------------------------------------

    # region placement

    private void RestoreWindowState()
    {
        // A missing or non-object entry leaves the XAML size and placement unchanged.
        if (_config.Get("windowState") is not System.Text.Json.Nodes.JsonObject ws) return;
        var x = ReadJson<double>(ws["x"]);
        var y = ReadJson<double>(ws["y"]);
        var w = ReadJson<double>(ws["width"]);
        var h = ReadJson<double>(ws["height"]);
        // The pattern rejects null, zero and negative sizes.
        if (w is > 0 && h is > 0) { Width = w.Value; Height = h.Value; }
        if (x.HasValue && y.HasValue)
        {
            // Clamp onto the virtual screen (the union of every monitor).
            var sw = SystemParameters.VirtualScreenWidth;
            var sh = SystemParameters.VirtualScreenHeight;
            var sl = SystemParameters.VirtualScreenLeft;
            var st = SystemParameters.VirtualScreenTop;
            // Keeps at least 100 DIPs of the window on the virtual screen. Example: left 0, width
            // 1920, saved x 2500 gives 1820; saved x -50 gives 0.
            Left = Math.Min(Math.Max(x.Value, sl), sl + sw - 100);
            Top = Math.Min(Math.Max(y.Value, st), st + sh - 100);
            WindowStartupLocation = WindowStartupLocation.Manual;
        }
        // Absent or non-boolean counts as not maximized.
        if (ReadJson<bool>(ws["maximized"]) == true)
        {
            WindowState = WindowState.Maximized;
            // Set directly so a restore from the tray returns to maximized even before any state
            // change has been seen.
            _restoreTo = WindowState.Maximized;
        }
    }
    # endregion

    // ------------------------------------------------------------------
    // Teardown
    // ------------------------------------------------------------------

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The API clients are disposed before the HttpClient they share.
        _tray?.Dispose();
        _assistant?.Dispose();
        _update?.Dispose();
        _authApi?.Dispose();
        _contentApi?.Dispose();
        _cdn?.Dispose();
        _gcHttp?.Dispose();

        // Persist the window — placement and maximized state both
        var full = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        _config.Set("windowState", new System.Text.Json.Nodes.JsonObject
        {
            ["x"] = full.Left,
            ["y"] = full.Top,
            ["width"] = full.Width,
            ["height"] = full.Height,
            ["maximized"] = _restoreTo == WindowState.Maximized,
        });
    }

    /// <summary>Typed read of a config value; null when absent, unparsable, or the wrong type.</summary>
    internal static T? ReadJson<T>(System.Text.Json.Nodes.JsonNode? node) where T : struct
    {
        // Objects, arrays and null all read as absent. A value of the wrong JSON type, such as a
        // string for x, also gives null.
        if (node is not System.Text.Json.Nodes.JsonValue value) return null;
        return value.TryGetValue<T>(out var result) ? result : null;
    }
}

namespace Pelbera.Launcher.Shell;

/// <summary>The texts the host shows itself (splash, tray, dialogs), before or outside the page.
/// Russian for "ru", English otherwise.</summary>
public sealed class HostStrings
{
    private static readonly HostStrings Ru = new(ru: true);
    private static readonly HostStrings En = new(ru: false);

    private readonly bool _ru;

    private HostStrings(bool ru) => _ru = ru;

    public static HostStrings For(string locale) => locale == "ru" ? Ru : En;

    /// <summary>Shown in turn on the splash while the launcher starts.</summary>
    public IReadOnlyList<string> LoadingPhrases => _ru
        ? ["Раскладываем фигуры…", "Тасуем пул героев…", "Точим клинки…", "Зажигаем факелы…"]
        : ["Setting up the pieces…", "Shuffling the hero pool…", "Sharpening the blades…", "Lighting the torches…"];

    public string SplashStartingWebView => _ru ? "Запуск веб-движка…" : "Starting the web engine…";

    public string SplashCheckingUi => _ru ? "Проверка интерфейса…" : "Checking the interface…";

    public string SplashOpening => _ru ? "Открываем…" : "Opening…";

    public string SplashDownloadingUi(int percent) =>
        _ru ? $"Загрузка интерфейса… {percent}%" : $"Downloading the interface… {percent}%";

    public string UiUnavailable(string url) => _ru
        ? $"Не удалось загрузить интерфейс лаунчера ({url}). Проверьте подключение к интернету и запустите лаунчер снова."
        : $"The launcher's interface could not be downloaded ({url}). Check your internet connection and start the launcher again.";

    public string UiUnavailableTitle => _ru ? "Интерфейс недоступен" : "Interface unavailable";

    public string TrayOpen => _ru ? "Открыть" : "Open";

    public string TrayClose => _ru ? "Закрыть" : "Close";

    public string PickInstallFolder => _ru ? "Выберите папку для установки игры" : "Choose the folder to install the game in";

    public string PickMoveTarget => _ru ? "Выберите папку, куда перенести игру" : "Choose the folder to move the game to";
}

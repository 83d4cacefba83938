/*
 * Settings are loaded first so the language and theme are in place before any window is built.
 * Then the services and the shell view model are created, and the main window is shown. Only after
 * that does the shell's asynchronous initialization run. OnExit disposes the three services kept
 * in the disposal list.
 */
using System.Windows;
using SolnoMex.Localization;
using SolnoMex.Services;
using SolnoMex.ViewModels;

namespace SolnoMex;

/// <summary>
/// The start: loads the settings, applies their language and theme, creates the services and the
/// shell, and shows the main window.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Services that OnExit disposes, in the order they were added here.
    /// </summary>
    private readonly List<IDisposable> _disposables = [];

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var store = new SettingsStore();
        var settings = store.Load();
        Loc.Current.Language = settings.Language;
        ThemeService.Apply(settings.Theme);

        var master = new MasterListClient();
        var steam = new SteamService();
        var discord = new DiscordService();
        _disposables.AddRange([master, steam, discord]);

        var shell = new ShellViewModel(store, new UserDataStore(), master, steam, new GameLauncher(),
            new SteamPathResolver(), new UpdateService(), new ServerQueryService(), discord);

        var window = new MainWindow { DataContext = shell };
        shell.MinimizeRequested += () => window.WindowState = WindowState.Minimized;
        MainWindow = window;
        window.Show();

        // Awaited after Show, so the window is already visible while initialization is still
        // running.
        await shell.InitializeAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        foreach (var disposable in _disposables) disposable.Dispose();
        base.OnExit(e);
    }
}

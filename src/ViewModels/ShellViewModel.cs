/*
 * Root view model of a WPF game launcher: it builds the section view models, tracks the current
 * page, raises the visibility flags the view binds to, and runs the launch pipeline. A server
 * reaches LaunchAsync from a command, a direct address or a Discord join. LaunchAsync checks the
 * settings and collects mod folders in one of three ways: the user's enabled mods, a per-server
 * catalog split between Steam Workshop and a CDN, or a server query retried until the server
 * answers. It then starts the game, waits for its window and watches the process to reset Discord
 * presence. Status, progress and error fields for the bottom panel are shared by every launch
 * step, and one CancellationTokenSource at a time lets a newer launch or the cancel command stop
 * the running one. InitializeAsync is expected to run first: it may update and shut down the app,
 * resolves the game folder and loads the server list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SolnoMex.Localization;
using SolnoMex.Models;
using SolnoMex.Mvvm;
using SolnoMex.Services;

namespace SolnoMex.ViewModels;

/// <summary>
/// Корневая модель представления: владеет разделами, навигацией по <see cref="Page"/>
/// и запуском игры.
/// </summary>
public sealed class ShellViewModel : ObservableObject
{
    private readonly SettingsStore _store;
    private readonly UserDataStore _userData;
    private readonly ISteamService _steam;
    private readonly GameLauncher _launcher;
    private readonly SteamPathResolver _paths;
    private readonly UpdateService _updates;
    private readonly ServerQueryService _serverQuery;
    private readonly DiscordService _discord;

    private readonly ServerListViewModel _list;
    private readonly SettingsViewModel _settings;
    private readonly ServerDetailViewModel _detail;
    private readonly SavedServersViewModel _saved;
    private readonly ModsViewModel _mods;
    /// <summary>
    /// Asked first for a server's mod catalog; a null result sends LaunchAsync to the server-query
    /// fallback.
    /// </summary>
    private readonly Ar16ModsClient _prirerex = new();
    private readonly CdnModService _cdn = new();
    /// <summary>
    /// Pause between mod-list queries while the server does not answer; Task.Delay ends it early
    /// when the launch is cancelled.
    /// </summary>
    private static readonly TimeSpan _workshopRetryDelay = TimeSpan.FromSeconds(6);

    // --- маршрутизация ----------------------------------------------

    public ServerListViewModel List => _list;
    public SettingsViewModel Settings => _settings;
    public ServerDetailViewModel Detail => _detail;
    public SavedServersViewModel Saved => _saved;
    public ModsViewModel Mods => _mods;

    /// <summary>
    /// Сворачивание остаётся чистой оболочкой: само свойство окна принадлежит коду за
    /// разметкой, поэтому ViewModel лишь запрашивает событие.
    /// </summary>
    public event Action? MinimizeRequested;

    /// <summary>
    /// Starts on the launch panel, so update progress can show before InitializeAsync switches to
    /// the server list.
    /// </summary>
    private Page _current = Page.Launch;

    /// <summary>
    /// Текущий раздел; флаги видимости ниже выводятся из него.
    /// </summary>
    public Page Current
    {
        get => _current;
        private set => Apply(value);
    }

    // Триггеры видимости разделов в представлении.
    public bool IsServers => _current is Page.Servers;
    public bool IsFavorites => _current is Page.Favorites;
    public bool IsHistory => _current is Page.History;
    public bool IsDirect => _current is Page.Direct;
    public bool IsMods => _current is Page.Mods;
    public bool IsFilters => _current is Page.Filters;
    public bool IsSettings => _current is Page.Settings;
    public bool IsLaunch => _current is Page.Launch;
    public bool IsInfo => _current is Page.ServerInfo;

    /// <summary>
    /// Активный элемент верхней панели: карточка сервера относится к разделу «Серверы».
    /// </summary>
    public bool IsServersSection => _current is Page.Servers or Page.ServerInfo;

    /// <summary>Активный элемент подменю внутри «Сохранённых».</summary>
    public bool IsSaved => _current is Page.Favorites or Page.History;

    /// <summary>
    /// Every derived flag is raised by hand because none of them has its own backing field; a flag
    /// added above needs a line here or the view will not update.
    /// </summary>
    private void Apply(Page value)
    {
        _current = value;
        OnPropertyChanged(nameof(Current));
        OnPropertyChanged(nameof(IsServers)); OnPropertyChanged(nameof(IsFavorites));
        OnPropertyChanged(nameof(IsHistory)); OnPropertyChanged(nameof(IsDirect));
        OnPropertyChanged(nameof(IsMods));
        OnPropertyChanged(nameof(IsFilters));
        OnPropertyChanged(nameof(IsSettings));
        OnPropertyChanged(nameof(IsLaunch)); OnPropertyChanged(nameof(IsInfo));
        OnPropertyChanged(nameof(IsServersSection)); OnPropertyChanged(nameof(IsSaved));
        // The saved lists' empty state depends on the current page as well as on saved data, so it
        // is re-raised on every page change.
        RefreshSelectionState();
    }

    /// <summary>
    /// These three properties read both the current page and the saved lists, so they are raised on
    /// page changes, language changes and any change in Saved.
    /// </summary>
    private void RefreshSelectionState()
    {
        OnPropertyChanged(nameof(ShowSavedEmpty));
        OnPropertyChanged(nameof(SavedEmptyTitle));
        OnPropertyChanged(nameof(SavedEmptyText));
    }

    /// <summary>
    /// The store returns the new favourite state, which is written back to the server object so its
    /// star updates, then the saved lists are rebuilt.
    /// </summary>
    private void ToggleFavorite(MasterServer server)
    {
        server.IsFavorite = _userData.ToggleFavorite(server);
        Saved.Reload();
    }

    /// <summary>
    /// Setting LocalModPaths makes LaunchAsync use the user's enabled local mods and skip the
    /// server catalog and query steps.
    /// </summary>
    private async Task PlayDirectAsync()
    {
        var server = await Saved.ResolveDirectAsync();
        if (server == null) return;

        server.LocalModPaths = Mods.EnabledPaths;
        await LaunchAsync(server);
    }

    // --- команды --------------------------------------------------

    public RelayCommand ShowServersCommand { get; }
    public RelayCommand ShowFavoritesCommand { get; }
    public RelayCommand ShowHistoryCommand { get; }
    public RelayCommand ShowDirectCommand { get; }
    public RelayCommand ShowModsCommand { get; }
    public RelayCommand ShowFiltersCommand { get; }
    public RelayCommand ShowSettingsCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand CancelLaunchCommand { get; }
    public RelayCommand OpenSiteCommand { get; }
    public AsyncRelayCommand PlayCommand { get; }
    public AsyncRelayCommand PlayDirectCommand { get; }
    public AsyncRelayCommand<MasterServer> PlayServerCommand { get; }
    public AsyncRelayCommand<MasterServer> ShowInfoCommand { get; }
    public RelayCommand<MasterServer> ToggleFavoriteCommand { get; }

    // --- обзорный HUD внизу ---------------------------------------

    public string HistoryLead =>
        Loc.Current.Format(Loc.Current.ServerHistoryTitle, UserDataStore.HistoryLimit);

    /// <summary>
    /// On any page other than Favorites this reports the history state, so only the Favorites page
    /// uses the favourites check.
    /// </summary>
    public bool ShowSavedEmpty =>
        IsFavorites ? !Saved.HasFavorites : !Saved.HasHistory;

    public string SavedEmptyTitle => Loc.Current[
        IsFavorites ? Loc.Current.FavoritesEmptyTitle : Loc.Current.HistoryEmptyTitle];

    public string SavedEmptyText => Loc.Current[
        IsFavorites ? Loc.Current.FavoritesEmptyHint : Loc.Current.HistoryEmptyHint];

    /// <summary>
    /// These only forward List.Selected; OnSelectionChanged raises them when the list reports a
    /// change.
    /// </summary>
    public MasterServer? Selected => List.Selected;
    public bool HasSelection => List.Selected != null;
    public string SelectedTitle => List.Selected?.Name ?? Loc.Current[Loc.Current.SelectServer];
    public string VersionText => Loc.Current.Format(Loc.Current.Version, RosterVersion.Live.Version);

    // -----------------------------------------------------------------
    // состояние запуска (нижняя панель)
    // -----------------------------------------------------------------

    private bool _isBusy;
    private string _status = string.Empty;
    private string _sizeText = string.Empty;
    private double _progress;
    private bool _isError;
    private bool _isWaitingForServer;
    /// <summary>
    /// Owned by the launch now running; LaunchAsync replaces it and clears it only if it still
    /// holds its own instance.
    /// </summary>
    private CancellationTokenSource? _launchCancellation;
    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string SizeText { get => _sizeText; private set => SetProperty(ref _sizeText, value); }
    public double Progress { get => _progress; private set => SetProperty(ref _progress, value); }
    public bool IsError { get => _isError; private set => SetProperty(ref _isError, value); }
    public bool IsWaitingForServer { get => _isWaitingForServer; private set => SetProperty(ref _isWaitingForServer, value); }
    /// <summary>
    /// Child view models share the same stores and services, so a change saved by one is visible to
    /// the others through those objects.
    /// </summary>
    public ShellViewModel(SettingsStore store, UserDataStore userData, MasterListClient master,
                          ISteamService steam, GameLauncher launcher, SteamPathResolver paths,
                          UpdateService updates, ServerQueryService serverQuery, DiscordService discord)
    {
        _store = store;
        _userData = userData;
        _steam = steam;
        _launcher = launcher;
        _paths = paths;
        _updates = updates;
        _serverQuery = serverQuery;
        _discord = discord;

        _list = new ServerListViewModel(master, store, userData);
        _settings = new SettingsViewModel(store);
        _detail = new ServerDetailViewModel(master, serverQuery);
        _saved = new SavedServersViewModel(userData, master);
        _mods = new ModsViewModel(userData, store, paths, steam);

        List.SelectionChanged += OnSelectionChanged;

        // Play and PlayDirect can only run while no launch is busy; PlayServer checks only the
        // busy flag and passes a null server on to LaunchAsync, which reports it as an error.
        PlayCommand = new AsyncRelayCommand(() => LaunchAsync(List.Selected), () => List.Selected != null && !_isBusy);
        PlayServerCommand = new AsyncRelayCommand<MasterServer>(s => LaunchAsync(s), s => !_isBusy);
        PlayDirectCommand = new AsyncRelayCommand(() => PlayDirectAsync(), () => _saved.IsDirectValid && !_isBusy);
        OpenSiteCommand = new RelayCommand(() => OpenUrl(Consts.Site));
        ToggleFavoriteCommand = new RelayCommand<MasterServer>(ToggleFavorite);
        ShowInfoCommand = new AsyncRelayCommand<MasterServer>(s => ShowInfoAsync(s!));

        // Cancellation reaches whichever launch currently owns the token source; with no launch
        // running the field is null and nothing happens.
        CancelLaunchCommand = new RelayCommand(() => _launchCancellation?.Cancel(), () => _isBusy);
        BackCommand = new RelayCommand(() => Current = Page.Servers);

        ShowServersCommand = new RelayCommand(() => Current = Page.Servers);
        // The refresh is started without awaiting, so the page switches at once and the lists fill
        // in when it completes.
        ShowFavoritesCommand = new RelayCommand(() => { Current = Page.Favorites; _ = _saved.RefreshAsync(); });
        ShowHistoryCommand = new RelayCommand(() => { Current = Page.History; _ = _saved.RefreshAsync(); });
        ShowDirectCommand = new RelayCommand(() => { Current = Page.Direct; _mods.Reload(); });
        ShowModsCommand = new RelayCommand(() => { Current = Page.Mods; _mods.Reload(); });
        ShowFiltersCommand = new RelayCommand(() => Current = Page.Filters);
        ShowSettingsCommand = new RelayCommand(() => Current = Page.Settings);

        Loc.Current.LanguageChanged += OnLanguageChanged;
        Saved.PropertyChanged += OnSavedChanged;

        _discord.JoinRequested += OnJoinRequested;
    }

    // --- инициализация ------------------------------------------------

    /// <summary>
    /// Проверяет обновления лаунчера, восстанавливает путь к игре и загружает список серверов.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            // Проверка обновлений проходит первой: если лаунчер устарел,
            // он обновляется и перезапускается.
            var update = await _updates.CheckAsync();
            if (update != null)
            {
                await ApplyUpdateAsync(update);
                return;
            }
        }
        catch
        {
            // Ошибка проверки или установки обновления не должна мешать запуску игры.
        }
        // Only leaves the launch panel; a page chosen while the update check ran is kept.
        if (Current == Page.Launch) Current = Page.Servers;

        ResolveGameDir();

        await List.InitializeAsync();
    }

    /// <summary>Папка игры задана и существует.</summary>
    private static bool IsGameDir(string? dir) =>
        !string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir);

    /// <summary>
    /// Если папка игры не задана или отсутствует, пытается найти её автоматически
    /// и сохраняет результат в настройках.
    /// </summary>
    private void ResolveGameDir()
    {
        var settings = _store.Settings;
        // A configured folder that still exists is kept as is, even if auto-detection would find
        // another.
        if (IsGameDir(settings.GamePath)) return;
        try
        {
            // Resolve fills the settings object in place; saving and refreshing the settings page
            // only happen when it does not throw.
            _paths.Resolve(settings);
            _store.Save();
            _settings.Refresh();
        }
        catch
        {
            // Путь не найден: панель останется как есть, через «Изменить» его можно указать вручную.
        }
    }

    /// <summary>
    /// Any failure in download or apply propagates to InitializeAsync, which swallows it and
    /// continues with normal startup on the server list.
    /// </summary>
    private async Task ApplyUpdateAsync(UpdateInfo update)
    {
        Current = Page.Launch;
        Progress = 0;
        SizeText = string.Empty;
        IsError = false;
        Status = Loc.Current.Format(Loc.Current.UpdateAvailable, update.Version);

        // Progress<T> captures the UI synchronization context here, so the callback can set the
        // bound property safely.
        var progress = new Progress<double>(value => Progress = value);
        await _updates.DownloadAndApplyAsync(update, progress);

        Status = Loc.Current[Loc.Current.RestartingLauncher];
        // The app closes only after the update has been applied without throwing.
        Application.Current.Shutdown();
    }

    // --- запуск --------------------------------------------------------

    private void OnJoinRequested(string? address)
    {
        // Runs the join on the UI dispatcher so navigation and bound properties change on the UI
        // thread; with no application instance the request is dropped.
        Application.Current?.Dispatcher.InvokeAsync(() => JoinAsync(address!));
    }

    public async Task JoinAsync(string addr)
    {
        Current = Page.Servers;

        // A server known to the master list is preferred, keeping its real ports and name;
        // otherwise a bare entry is built from the address text.
        var server = await List.SelectByAddressAsync(addr) ?? ParseAddress(addr);
        if (server != null)
            await LaunchAsync(server);
    }

    internal static MasterServer? ParseAddress(string address)
    {
        var colon = address.LastIndexOf(':');
        // Rejects text with no colon, a colon in first position, a non-numeric port, or a port
        // outside 1 to 65535, returning null.
        if (colon <= 0 || !int.TryParse(address[(colon + 1)..], out var port) ||
            port is < 1 or > 65535)
            return null;

        var ip = address[..colon];
        return new MasterServer
        {
            Addr = address,
            Ip = ip,
            GamePort = port,
            QueryPort = port + 1,
            Name = address,
        };
    }

    /// <summary>
    /// Unlike ParseAddress this never fails: any address without a parsable port after a colon
    /// falls back to 2302, and the port's range is not checked.
    /// </summary>
    private static int ParsePort(string address)
    {
        var colon = address.LastIndexOf(':');
        if (colon > 0 && int.TryParse(address[(colon + 1)..], out var port))
            return port;

        return 2302;
    }

    /// <summary>
    /// The page switches before the detail load, so the info view shows while its data arrives.
    /// </summary>
    private async Task ShowInfoAsync(MasterServer server)
    {
        Current = Page.ServerInfo;
        await Detail.ShowAsync(server);
    }

    /// <summary>
    /// Запуск игры: проверяет настройки, готовит моды сервера и ждёт появления окна игры.
    /// </summary>
    private async Task LaunchAsync(MasterServer? server)
    {
        // With no server, the launch panel is shown with an error and no launch state is touched.
        if (server is null)
        {
            Status = Loc.Current[Loc.Current.NoServerSelected];
            IsError = true;
            Current = Page.Launch;
            return;
        }

        // The selection is set only when it differs, so an existing selection does not raise
        // SelectionChanged again.
        if (!ReferenceEquals(List.Selected, server))
            List.Selected = server;

        // The connection is saved to history before any check, so failed launches are recorded
        // too.
        _userData.RecordConnect(server);
        _saved.OnConnected();
        Current = Page.Launch;

        IsBusy = true;
        Progress = 0;
        SizeText = string.Empty;
        IsError = false;
        IsWaitingForServer = false;
        Status = Loc.Current[Loc.Current.Connecting];

        // Cancels any earlier launch still running (a Discord join can start one without the busy
        // check) before this launch takes over the field.
        _launchCancellation?.Cancel();
        _launchCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _launchCancellation = cancellation;

        try
        {
            var settings = _store.Settings;
            // A nickname shorter than four characters after trimming, or a missing one, stops the
            // launch with a message.
            if ((settings.Nick?.Trim().Length ?? 0) < 4)
                throw new InvalidOperationException(Loc.Current[Loc.Current.PickNick]);

            // Auto-detection runs if either path is empty, but only a missing game folder is
            // fatal; a missing workshop path is not checked here.
            if (string.IsNullOrEmpty(settings.GamePath) || string.IsNullOrEmpty(settings.WorkshopPath))
                _paths.Resolve(settings);
            if (!IsGameDir(settings.GamePath))
                throw new InvalidOperationException(Loc.Current[Loc.Current.MissingGameDir]);
            _store.Save();

            IReadOnlyList<string> paths;
            // Directories that no longer exist are silently dropped from the user's list.
            if (server.LocalModPaths is { } forced)
            {
                // Прямое подключение: используются моды, включённые пользователем.
                paths = forced.Where(Directory.Exists).ToList();
            }
            else
            {
                Status = Loc.Current[Loc.Current.FetchingModList];

                // A GamePort of zero or less means it is unknown, so it is parsed from the address
                // text instead.
                var gamePort = server.GamePort > 0 ? server.GamePort : ParsePort(server.Addr);
                var catalog = await _prirerex.GetServerModsAsync(server.Ip, gamePort, cancellation.Token);

                if (catalog is not null)
                {
                    paths = await EnsureMountsAsync(catalog, cancellation.Token);
                }
                else
                {
                    // Steam is only initialized when this branch needs it, and a failed
                    // initialization ends the launch with a message.
                    if (!_steam.IsReady && !_steam.Initialize())
                        throw new InvalidOperationException(Loc.Current[Loc.Current.SteamInitFailed]);

                    var queryPorts = ServerDetailViewModel.GetQueryPorts(server);
                    var mods = await FetchWorkshopModsAsync(server.Ip, queryPorts, settings, cancellation.Token);

                    // Each call to ReportMod creates a fresh progress reporter bound to the shared
                    // status fields.
                    paths = await _steam.EnsureModsAsync(mods, ReportMod(), cancellation.Token);
                }
            }

            Progress = 100;
            SizeText = string.Empty;
            Status = Loc.Current[Loc.Current.Launching];
            // The port is computed again the same way, since the forced-path branch does not
            // compute it.
            var port = server.GamePort > 0 ? server.GamePort : ParsePort(server.Addr);
            _launcher.Launch(settings, paths, server.Ip, port);
            _discord.SetInGame(server);

            Status = Loc.Current[Loc.Current.WaitingForGame];
            // Success means a game process gained a main window within the wait, not that it
            // joined the server.
            if (await WaitForGameWindowAsync())
            {
                Status = Loc.Current[Loc.Current.Playing];
                Current = Page.Servers;
                MinimizeRequested?.Invoke();
                // Monitoring is started without awaiting, so LaunchAsync finishes and the busy
                // state clears while the game runs.
                _ = MonitorSessionAsync();
            }
            else
            {
                _discord.SetIdle();
                Status = Loc.Current[Loc.Current.GameDidNotStart];
                IsError = true;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Cancellation from this launch's own token returns quietly to the server list; the
            // filter sends other cancellations to the next handler.
            Current = Page.Servers;
        }
        catch (OperationCanceledException)
        {
            // Reached by a cancellation not raised by this launch's token, which is shown as a
            // cancelled download.
            SizeText = string.Empty;
            Status = Loc.Current[Loc.Current.DownloadCancelled];
            IsError = true;
        }
        catch (Exception ex)
        {
            SizeText = string.Empty;
            Status = ex.Message;
            IsError = true;
        }
        finally
        {
            // Runs on every path, so the busy flag always clears and re-enables the play commands.
            IsBusy = false;
            IsWaitingForServer = false;
            // A newer launch may already have replaced the field; only this launch's own source is
            // cleared, then it is disposed either way.
            if (_launchCancellation == cancellation)
                _launchCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Моды из Steam Workshop ставятся через Steam, остальные загружаются с CDN.
    /// Пути возвращаются в порядке каталога сервера.
    /// </summary>
    private async Task<IReadOnlyList<string>> EnsureMountsAsync(IReadOnlyList<Ar16ServerMod> catalog,
                                                               CancellationToken cancellation)
    {
        // Every catalog entry must be installable through Steam or the CDN; otherwise the launch
        // fails before anything is downloaded, naming the rejected mods.
        var failed = catalog.Where(static m => !IsWorkshopMod(m) && !IsDownloadableMod(m)).ToList();
        if (failed.Count > 0)
            throw new InvalidOperationException(Loc.Current.Format(Loc.Current.CdnModFailed,
                string.Join(Loc.Current.ListSeparator, failed.Select(static m => m.DisplayName))));

        // Results are collected per catalog entry so the final list can follow catalog order, even
        // though the Workshop and CDN mods are installed as two groups.
        var result = new Dictionary<Ar16ServerMod, string>();

        var workshop = catalog.Where(IsWorkshopMod).ToList();
        if (workshop.Count > 0)
        {
            if (!_steam.IsReady && !_steam.Initialize())
                throw new InvalidOperationException(Loc.Current[Loc.Current.SteamInitFailed]);
            // ulong.Parse cannot fail here because IsWorkshopMod has already required WorkshopId
            // to parse as ulong.
            var mods = workshop.Select(m => new WorkshopMod { Id = ulong.Parse(m.WorkshopId), Name = m.DisplayName }).ToList();
            var paths = await _steam.EnsureModsAsync(mods, ReportMod(), cancellation);
            // Paths are matched to mods by position, which relies on each service returning one
            // path per input mod in the same order.
            for (var i = 0; i < workshop.Count; i++) result[workshop[i]] = paths[i];
        }

        var cdn = catalog.Where(IsDownloadableMod).ToList();
        if (cdn.Count > 0)
        {
            var paths = await _cdn.EnsureAsync(cdn, ReportMod(), cancellation);
            for (var i = 0; i < cdn.Count; i++) result[cdn[i]] = paths[i];
        }

        // Indexing cannot miss, because the check at the top has ensured each entry falls into one
        // of the two groups.
        return catalog.Select(m => result[m]).ToList();
    }

    private IProgress<ModProgress> ReportMod() =>
        new Progress<ModProgress>(state =>
        {
            Progress = state.Percent;
            SizeText = FormatSize(state.BytesDone, state.BytesTotal);
            // Index is zero-based, so the first of three mods is shown as 1 of 3; at 100 percent
            // the ready text replaces the progress text.
            Status = Loc.Current.Format(state.Percent >= 100 ? Loc.Current.ModReady : Loc.Current.ModProgress,
                state.ModName, state.Index + 1, state.Total);
        });

    private async Task<IReadOnlyList<WorkshopMod>> FetchWorkshopModsAsync(string host, int[] queryPorts,
                                                                          LauncherSettings settings,
                                                                          CancellationToken cancellation)
    {
        // Counts failed queries; the status shows 1 after the first timeout, 2 after the second,
        // and so on.
        var attempt = 1;
        // Loops until the server answers or the token is cancelled; only
        // ServerUnreachableException is retried and every other error propagates to LaunchAsync.
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                var mods = await _serverQuery.GetServerModsAsync(host, queryPorts, cancellation);
                settings.CachedMods = mods.ToList();
                // The timestamp is stored in round-trip format, so it can be parsed back exactly.
                settings.CachedModsUtc = DateTime.UtcNow.ToString("o");
                _store.Save();
                IsWaitingForServer = false;
                return mods;
            }
            catch (ServerUnreachableException)
            {
                // Сервер не ответил: повторяем запрос после паузы.
                IsWaitingForServer = true;
                Status = Loc.Current.Format(Loc.Current.PingingServer, attempt);
                await Task.Delay(_workshopRetryDelay, cancellation);
            }

            attempt++;
        }
    }

    /// <summary>
    /// Returns an empty string when the total is unknown (zero) and clamps done to total.
    /// </summary>
    private static string FormatSize(ulong done, ulong total)
    {
        if (total == 0) return string.Empty;
        if (done > total) done = total;
        // Totals under 1 GiB use MB with one decimal (52428800 of 104857600 bytes gives "50.0 /
        // 100.0 MB"); larger ones use GB with two ("0.49 / 1.00 GB" for 524288000 of 1073741824).
        return total < 1024UL * 1024 * 1024
            ? $"{done / 1048576.0:0.0} / {total / 1048576.0:0.0} MB"
            : $"{done / 1073741824.0:0.00} / {total / 1073741824.0:0.00} GB";
    }

    /// <summary>
    /// Ждёт до 180 секунд, опрашивая раз в секунду, пока у процесса игры появится главное окно.
    /// </summary>
    private static async Task<bool> WaitForGameWindowAsync()
    {
        // 180 polls one second apart, so about three minutes plus the time the polls take.
        for (var i = 0; i < 180; i++)
        {
            if (HasGameWindow()) return true;
            await Task.Delay(1000);
        }

        return false;
    }

    private static bool HasGameWindow()
    {
        foreach (var process in FindGameProcesses())
        {
            try
            {
                // Any one matching process with a main window is enough; each process object is
                // disposed in finally, including the one that returns true.
                if (process.MainWindowHandle != IntPtr.Zero) return true;
            }
            catch
            {
                // процесс мог завершиться между перечислением и опросом
            }
            finally
            {
                process.Dispose();
            }
        }

        return false;
    }

    /// <summary>
    /// Reports whether any process with one of the game's names exists, stopping at the first one
    /// found.
    /// </summary>
    private static bool IsAlive()
    {
        foreach (var process in FindGameProcesses())
        {
            process.Dispose();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks three process names in turn, so every game binary name the launcher knows counts as
    /// the game running.
    /// </summary>
    private static IEnumerable<Process> FindGameProcesses()
    {
        foreach (var name in new[] { GameLauncher.ProcessName, GameLauncher.GameName, GameLauncher.X64ProcessName })
            foreach (var process in Process.GetProcessesByName(name))
                yield return process;
    }

    private async Task MonitorSessionAsync()
    {
        // Игра считается закрытой после двух проверок подряд (раз в 5 секунд) без её процесса.
        for (var missed = 0; missed < 2;)
        {
            // Polls every five seconds; a run of two misses means the game is gone, roughly ten
            // seconds after it exits.
            await Task.Delay(5000);
            try
            {
                missed = IsAlive() ? 0 : missed + 1;
            }
            catch
            {
                // A failed check counts as alive, so an enumeration error never ends the session.
                missed = 0;
            }
        }

        // Discord returns to idle only after the game has been gone for two polls in a row.
        _discord.SetIdle();
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute is needed so the URL opens with the default browser rather than
            // being run as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Браузер недоступен — экран остаётся на месте, без уведомления.
        }
    }

    /// <summary>
    /// Raised by the server list when its selection changes; the argument is ignored because the
    /// properties read List.Selected directly.
    /// </summary>
    private void OnSelectionChanged(MasterServer? _)
    {
        OnPropertyChanged(nameof(Selected));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectedTitle));
    }

    /// <summary>
    /// Localized text properties are raised again so the view picks up the new language.
    /// </summary>
    private void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(SelectedTitle));
        OnPropertyChanged(nameof(VersionText));
        RefreshSelectionState();
    }

    private void OnSavedChanged(object? _, PropertyChangedEventArgs args) =>
        RefreshSelectionState();

    /// <summary>
    /// A Workshop mod needs the Workshop source and an id that parses as ulong; EnsureMountsAsync
    /// relies on this to parse without a check.
    /// </summary>
    internal static bool IsWorkshopMod(Ar16ServerMod mod) =>
        mod.Source == Ar16ModsClient.WorkshopSource && ulong.TryParse(mod.WorkshopId, out _);

    /// <summary>
    /// A CDN mod is accepted only with no reported error, a manifest URL and a SHA-256 value, so
    /// anything partly described fails the catalog check.
    /// </summary>
    internal static bool IsDownloadableMod(Ar16ServerMod mod) =>
        mod.Source == Ar16ModsClient.CdnSource &&
        string.IsNullOrEmpty(mod.Error) &&
        !string.IsNullOrEmpty(mod.ManifestUrl) &&
        !string.IsNullOrEmpty(mod.Sha256);
}

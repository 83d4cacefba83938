/*
 * Runs the Servers tab: the filter properties are packed into a ServerFilter, which LoadPageAsync
 * sends to the master list client, and each returned page of up to 50 entries replaces the Servers
 * collection. A new query cancels the one in flight through _cts, so a stale response is dropped
 * rather than shown. After a page is filled, the current or saved selection is re-pointed at the
 * matching entry, and a player tally starts on its own token in the background. InitializeAsync
 * loads the first page and then the map and version lists. Display strings are re-raised after
 * each load and whenever the language changes.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using SolnoMex.Localization;
using SolnoMex.Models;
using SolnoMex.Mvvm;
using SolnoMex.Services;

namespace SolnoMex.ViewModels;

/// <summary>Owns everything behind the Servers tab: the filter panel, the
/// server list, and which entry is selected (which drives the Play button).
/// Starting a game is left to the Play button.
/// </summary>
public sealed class ServerListViewModel : ObservableObject
{
    private const int PageSize = 50;

    private readonly MasterListClient _client;
    private readonly SettingsStore _store;
    private readonly UserDataStore _userData;
    /// <summary>
    /// Query restarts this timer on every change, so it ticks 450 ms after the last keystroke; a
    /// DispatcherTimer ticks on the UI thread.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce = new() { Interval = TimeSpan.FromMilliseconds(450) };
    /// <summary>
    /// Token of the newest page query, or null when none is running; LoadPageAsync compares against
    /// it by reference to tell whether its own query is still the latest.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>Current player count, on its own cancellation — a slow count
    /// request must not hold up (or be cancelled by) the server list query.</summary>
    private CancellationTokenSource? _countCts;
    private readonly ObservableCollection<MasterServer> _servers = [];
    private readonly ObservableCollection<MapFacet> _maps = [];
    private readonly ObservableCollection<VersionFacet> _versions = [];
    private readonly AsyncRelayCommand _apply, _reset, _refresh, _nextPage, _prevPage;

    public ServerListViewModel(MasterListClient client, SettingsStore store, UserDataStore userData)
    {
        _client = client;
        _store = store;
        _userData = userData;
        // Apply always goes back to the first page, since a changed filter can shrink the result
        // below the current offset.
        _apply = new AsyncRelayCommand(() => LoadPageAsync(0));
        // Reset writes the backing fields instead of the setters, which would each start a query;
        // the single empty-name notification tells bindings that every property changed, and then
        // one query runs.
        _reset = new AsyncRelayCommand(async () =>
        {
            _query = string.Empty;
            _map = null;
            _version = null;
            _modded = null;
            _occupancy = null;
            _minPlayers = 0;
            _battlEye = _firstPerson = _privateHive = _whitelist = false;
            _sort = "status";
            OnPropertyChanged(string.Empty);
            await LoadPageAsync(0);
        });
        _refresh = new AsyncRelayCommand(() => LoadPageAsync(_offset));
        // Next is enabled only while a later page exists: offset 100 and Total 160 gives 150 <
        // 160, so it is enabled; offset 150 gives 200 < 160, so it is disabled.
        _nextPage = new AsyncRelayCommand(() => LoadPageAsync(_offset + PageSize),
            () => _offset + PageSize < Total);
        // Clamped at 0 so a short offset never goes negative.
        _prevPage = new AsyncRelayCommand(() => LoadPageAsync(Math.Max(0, _offset - PageSize)),
            () => _offset > 0);
        _searchDebounce.Tick += OnSearchDebounceTick;
        // Formatted texts depend on the current language, so they are re-raised when it changes.
        Loc.Current.LanguageChanged += NotifyDisplayTextChanged;
    }

    public ObservableCollection<MasterServer> Servers => _servers;
    public ObservableCollection<MapFacet> Maps => _maps;
    public ObservableCollection<VersionFacet> Versions => _versions;

    public AsyncRelayCommand ApplyCommand => _apply;
    public AsyncRelayCommand ResetCommand => _reset;
    public AsyncRelayCommand RefreshCommand => _refresh;
    public AsyncRelayCommand NextPageCommand => _nextPage;
    public AsyncRelayCommand PrevPageCommand => _prevPage;

    // ---- filters ------------------------------------------------------
    // The free-text field applies as you type (like a search box), but only
    // after a short pause so a burst of keystrokes isn't a burst of requests;
    // the pick-style filters apply immediately. Apply/Refresh/Reset stay
    // available for forcing a query.

    private string _query = string.Empty;
    public string Query
    {
        get => _query;
        set
        {
            // SetProperty returns false for an unchanged value, so the timer is not restarted
            // then.
            if (!SetProperty(ref _query, value)) return;
            // Stopping before starting resets the interval; otherwise a running timer would tick
            // on its old schedule mid-typing.
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }
    }

    private string? _map;
    /// <summary>
    /// Pick-style filters reload page 0 at once; the task is discarded because LoadPageAsync
    /// catches its own errors and sets Error.
    /// </summary>
    public string? Map { get => _map; set { if (SetProperty(ref _map, value)) _ = LoadPageAsync(0); } }

    private string? _version;
    public string? Version { get => _version; set { if (SetProperty(ref _version, value)) _ = LoadPageAsync(0); } }

    /// <summary>null = show both, true = modded only, false = vanilla only.</summary>
    private bool? _modded;
    public bool? Modded { get => _modded; set { if (SetProperty(ref _modded, value)) _ = LoadPageAsync(0); } }

    private string? _occupancy;
    public string? Occupancy { get => _occupancy; set { if (SetProperty(ref _occupancy, value)) _ = LoadPageAsync(0); } }

    private int _minPlayers;
    /// <summary>
    /// Unlike the other filters, this setter starts no query; the new value is sent with the next
    /// one.
    /// </summary>
    public int MinPlayers { get => _minPlayers; set => SetProperty(ref _minPlayers, value); }

    private bool _battlEye;
    public bool BattlEye { get => _battlEye; set { if (SetProperty(ref _battlEye, value)) _ = LoadPageAsync(0); } }

    private bool _firstPerson;
    public bool FirstPerson { get => _firstPerson; set { if (SetProperty(ref _firstPerson, value)) _ = LoadPageAsync(0); } }

    private bool _privateHive;
    public bool PrivateHive { get => _privateHive; set { if (SetProperty(ref _privateHive, value)) _ = LoadPageAsync(0); } }

    private bool _whitelist;
    public bool Whitelist { get => _whitelist; set { if (SetProperty(ref _whitelist, value)) _ = LoadPageAsync(0); } }

    private string _sort = "status";
    public string Sort { get => _sort; set { if (SetProperty(ref _sort, value)) _ = LoadPageAsync(0); } }

    // ---- result state -------------------------------------------------

    private int _offset;

    private int _total;
    public int Total { get => _total; private set => SetProperty(ref _total, value); }

    private bool _loading;
    /// <summary>
    /// ShowEmpty reads IsLoading, so its binding is notified here as well.
    /// </summary>
    public bool IsLoading { get => _loading; private set { if (SetProperty(ref _loading, value)) OnPropertyChanged(nameof(ShowEmpty)); } }

    private string? _error;
    public string? Error { get => _error; private set { if (SetProperty(ref _error, value)) { OnPropertyChanged(nameof(HasError)); OnPropertyChanged(nameof(ShowEmpty)); } } }

    public bool HasError => !string.IsNullOrEmpty(Error);
    public bool ShowEmpty => !IsLoading && !HasError && Servers.Count == 0;

    // ---- selection ----------------------------------------------------

    private MasterServer? _selected;
    public MasterServer? Selected
    {
        get => _selected;
        set
        {
            if (!SetProperty(ref _selected, value)) return;
            OnPropertyChanged(nameof(HasSelection));
            // Only a non-null selection is saved, so clearing the selection keeps the last saved
            // address.
            if (value != null) { _store.Settings.LastServerAddr = value.Addr; _store.Save(); }
            SelectionChanged?.Invoke(value);
        }
    }

    public bool HasSelection => Selected != null;

    /// <summary>Fired whenever the user picks a different server.</summary>
    public event Action<MasterServer?>? SelectionChanged;

    private int _totalPlayers;
    /// <summary>Player count for the current filter across every page; shown
    /// in its own tile instead of summing the visible page.</summary>
    public int TotalPlayers { get => _totalPlayers; private set { if (SetProperty(ref _totalPlayers, value)) OnPropertyChanged(nameof(TotalPlayersText)); } }

    /// <summary>
    /// With offset 50, 20 servers shown and Total 70, this reads as 51 to 70 of 70; an empty page
    /// gives an empty string.
    /// </summary>
    public string ShowingText => Servers.Count == 0 ? string.Empty
        : Loc.Current.Format("servers.showing", (_offset + 1).ToString("N0"), (_offset + Servers.Count).ToString("N0"), Total.ToString("N0"));

    public string PageText
    {
        get
        {
            // Offset 100 is page 3; Total 101 gives ceil(2.02) = 3 pages, and Total 0 still
            // reports 1 page.
            var page = _offset / PageSize + 1;
            var pages = Math.Max(1, (int)Math.Ceiling(Total / (double)PageSize));
            return Loc.Current.Format("servers.page", page, pages);
        }
    }

    public string TotalText => Total.ToString("N0");
    public string TotalPlayersText => TotalPlayers.ToString("N0");

    public async Task InitializeAsync()
    {
        // The page loads before the facets; a facet failure is swallowed and leaves the map and
        // version lists unchanged.
        await LoadPageAsync(0);
        await LoadFacetsAsync();
    }

    private async Task LoadFacetsAsync()
    {
        try
        {
            var facets = await _client.GetFacetsAsync();
            Maps.Clear(); foreach (var m in facets.Maps) Maps.Add(m);
            Versions.Clear(); foreach (var v in facets.Versions) Versions.Add(v);
        }
        catch { }
    }

    private async Task LoadPageAsync(int offset)
    {
        // Cancelling the previous query means only the newest response is applied.
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;
        IsLoading = true;
        Error = null;
        try
        {
            var filter = new ServerFilter
            {
                Query = _query,
                Map = _map,
                Version = _version,
                Modded = _modded,
                Occupancy = _occupancy,
                MinPlayers = _minPlayers,
                BattlEye = _battlEye,
                FirstPerson = _firstPerson,
                PrivateHive = _privateHive,
                Whitelist = _whitelist,
                Sort = _sort,
            };
            var page = await _client.GetPageAsync(filter, PageSize, offset, cts.Token);
            // A response that arrives after a newer query started is dropped here even if the
            // client did not throw.
            if (cts.IsCancellationRequested) return;
            // The offset is taken from the response, not the requested value, so paging follows
            // whatever page the client reports.
            _offset = page.Offset;
            Total = page.Total;
            Servers.Clear();
            foreach (var server in page.Servers)
            {
                // Favorite is local data the master list never sends.
                server.IsFavorite = _userData.IsFavorite(server.Addr);
                Servers.Add(server);
            }
            // Runs after the list is filled so the saved address can be found among the new
            // entries.
            RestoreSelection();
            RefreshPlayerCount(filter);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            // On failure the list is emptied so no stale rows show beside the error message.
            Servers.Clear();
            Error = ex.Message;
        }
        finally
        {
            // Only the newest query clears IsLoading and _cts; a superseded one finishing late
            // leaves the loading state to its successor.
            if (ReferenceEquals(_cts, cts)) { IsLoading = false; _cts = null; }
            cts.Dispose();
        }
        // Reached after success or a non-cancellation failure; a cancelled or dropped query
        // returns before this point.
        NotifyDisplayTextChanged();
    }

    /// <summary>Sums the filter's player count in the background; the list
    /// itself renders without waiting on it.</summary>
    private void RefreshPlayerCount(ServerFilter filter)
    {
        // A tally for an older filter is cancelled so its late result cannot overwrite the new
        // one.
        _countCts?.Cancel();
        _countCts?.Dispose();
        var cts = new CancellationTokenSource();
        _countCts = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                var total = await _client.GetTotalPlayersAsync(filter, cts.Token);
                // The total is stored only if this tally was not superseded in the meantime.
                if (!cts.IsCancellationRequested) TotalPlayers = total;
            }
            catch { } // keep the previous figure if the tally request fails
        }, cts.Token);
    }

    /// <summary>Re-points Selected at the entry for the saved address once
    /// the page contains it.</summary>
    private void RestoreSelection()
    {
        // Prefers the current selection's address and falls back to the saved one, so the first
        // load re-selects the last server played.
        var addr = _selected?.Addr ?? _store.Settings.LastServerAddr;
        if (string.IsNullOrEmpty(addr)) return;
        var match = Servers.FirstOrDefault(s => s.Addr == addr);
        if (match is null) return;
        // The field is set directly so the settings are not saved again; the change events are
        // raised by hand instead.
        _selected = match;
        OnPropertyChanged(nameof(Selected));
        OnPropertyChanged(nameof(HasSelection));
        SelectionChanged?.Invoke(match);
    }

    /// <summary>The entry for an address — from the current page if it's there,
    /// otherwise fetched — and selects it.</summary>
    public async Task<MasterServer?> SelectByAddressAsync(string addr)
    {
        // The current page is checked first to avoid a request and to keep the same object the
        // list shows.
        var existing = Servers.FirstOrDefault(s => s.Addr == addr);
        if (existing != null) { Selected = existing; return existing; }
        MasterServer? found;
        try
        {
            // Takes the first entry the lookup returns; any failure returns null and leaves the
            // selection unchanged.
            found = (await _client.GetByAddressAsync(addr)).Servers.FirstOrDefault();
        }
        catch { return null; }
        if (found != null) Selected = found;
        return found;
    }

    private void NotifyDisplayTextChanged()
    {
        OnPropertyChanged(nameof(ShowingText));
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(TotalPlayersText));
        OnPropertyChanged(nameof(ShowEmpty));
    }

    private async void OnSearchDebounceTick(object? sender, EventArgs e)
    {
        // Stopping makes the timer fire once per pause instead of repeating every 450 ms.
        _searchDebounce.Stop();
        await LoadPageAsync(0);
    }
}

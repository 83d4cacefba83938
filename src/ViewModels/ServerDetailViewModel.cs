/*
 * Backs a detail view for one server. ShowAsync sets the server, resets the mod list and error,
 * then runs a non-forced refresh. RefreshAsync first re-fetches the server's master-list record by
 * address and swaps in that copy, then asks the server itself for its workshop mods over a list of
 * candidate ports. The field _cts is shared between calls, so each new refresh cancels the one
 * before it, and only the latest run may clear the busy state. Derived text properties are
 * re-raised when the server, the query state or the UI language changes.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using SolnoMex.Localization;
using SolnoMex.Models;
using SolnoMex.Mvvm;
using SolnoMex.Services;

namespace SolnoMex.ViewModels
{

    public sealed class ServerDetailViewModel : ObservableObject
    {
        private readonly MasterListClient _master;
        private readonly ServerQueryService _query;
        /// <summary>
        /// Source for the refresh in flight, or null when none is running; replaced at the start of
        /// every refresh.
        /// </summary>
        private CancellationTokenSource? _cts;
        private MasterServer? _server;
        private bool _isQuerying;
        private string? _queryError;
        /// <summary>
        /// Elapsed milliseconds of the last completed mod query, shown by ModsStatus.
        /// </summary>
        private long _queryMs;

        public ServerDetailViewModel(MasterListClient master, ServerQueryService query)
        {
            _master = master;
            _query = query;
            // The command always forces a new mod query, unlike the first load from ShowAsync.
            RefreshCommand = new AsyncRelayCommand(() => RefreshAsync(force: true), () => Server is not null);
            CopyAddressCommand = new RelayCommand(CopyAddress, () => Server is not null);
            OpenWorkshopCommand = new RelayCommand<WorkshopMod>(OpenWorkshop);
            // Only the localized text properties are re-raised on a language change; the data is
            // not reloaded.
            Loc.Current.LanguageChanged += OnLanguageChanged;
        }

        public AsyncRelayCommand RefreshCommand { get; }
        public RelayCommand CopyAddressCommand { get; }
        public RelayCommand<WorkshopMod> OpenWorkshopCommand { get; }
        public ObservableCollection<WorkshopMod> Mods { get; } = new();

        public MasterServer? Server
        {
            get => _server;
            private set
            {
                // An unchanged value stops here, so the dependent properties raise nothing.
                if (!SetProperty(ref _server, value, nameof(Server))) return;
                OnPropertyChanged(nameof(HasServer));
                OnPropertyChanged(nameof(FirstSeenText));
                OnPropertyChanged(nameof(LastSeenText));
                OnPropertyChanged(nameof(RestartText));
                OnPropertyChanged(nameof(HasRestart));
            }
        }

        public bool HasServer => _server is not null;

        public bool IsQuerying
        {
            get => _isQuerying;
            private set
            {
                if (SetProperty(ref _isQuerying, value, nameof(IsQuerying)))
                    OnPropertyChanged(nameof(ModsStatus));
            }
        }

        public string? QueryError
        {
            get => _queryError;
            private set
            {
                if (SetProperty(ref _queryError, value, nameof(QueryError)))
                {
                    OnPropertyChanged(nameof(HasQueryError));
                    OnPropertyChanged(nameof(ModsStatus));
                }
            }
        }

        public bool HasQueryError => !string.IsNullOrEmpty(_queryError);

        /// <summary>
        /// Checks in order: busy, then error, then count, then none. For example, 3 mods found in
        /// 120 ms give DetailModsCount formatted with 3 and 120.
        /// </summary>
        public string ModsStatus
        {
            get
            {
                if (IsQuerying) return Loc.Current[I18nKeys.DetailModsQuerying];
                if (HasQueryError) return _queryError!;
                if (Mods.Count != 0) return Loc.Current.Format(I18nKeys.DetailModsCount, Mods.Count, _queryMs);
                return Loc.Current[I18nKeys.DetailModsNone];
            }
        }

        public string FirstSeenText => FormatRelative(_server?.FirstSeen);

        public string LastSeenText => FormatRelative(_server?.LastSeen);

        public bool HasRestart
        {
            get
            {
                MasterServer? s = _server;
                return s is not null && s.TimeLeft > 0;
            }
        }

        public string RestartText
        {
            get
            {
                MasterServer? s = _server;
                if (s is null || s.TimeLeft <= 0) return string.Empty;
                // Integer division, so a TimeLeft of 125 shows 2, and any value under 60 shows 0.
                return Loc.Current.Format(I18nKeys.DetailRestartIn, s.TimeLeft / 60);
            }
        }

        /// <summary>
        /// The mod list is emptied before the refresh, so the non-forced refresh still runs the mod
        /// query for the new server.
        /// </summary>
        public async Task ShowAsync(MasterServer server)
        {
            Server = server;
            Mods.Clear();
            QueryError = null;
            OnPropertyChanged(nameof(ModsStatus));
            await RefreshAsync(force: false);
        }

        private async Task RefreshAsync(bool force)
        {
            MasterServer? current = Server;
            if (current is null) return;

            // The previous run's token is cancelled. ourCts keeps this run's source so that
            // finally can tell whether a newer run has replaced it.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            CancellationTokenSource ourCts = _cts;
            var ct = ourCts.Token;

            try
            {
                // Any failure of this lookup is swallowed, and the mod query still goes ahead
                // using the server passed in.
                MasterServerPage page = await _master.GetByAddressAsync(current.Addr, ct);
                MasterServer? enriched = page.Servers.FirstOrDefault();
                if (enriched is not null && !ct.IsCancellationRequested) Server = enriched;
            }
            catch { }

            if (ct.IsCancellationRequested) return;
            // A non-forced refresh skips the query when mods are already listed.
            if (!force && Mods.Count > 0) return; // deja interroge pour cette address

            IsQuerying = true;
            QueryError = null;
            Mods.Clear();
            var sw = Stopwatch.StartNew();

            try
            {
                int[] ports = GetQueryPorts(current);
                IReadOnlyList<WorkshopMod> mods = await _query.GetServerModsAsync(current.Ip, ports, ct);
                // A cancelled run leaves Mods untouched; finally still runs.
                if (ct.IsCancellationRequested) return;
                sw.Stop();
                _queryMs = sw.ElapsedMilliseconds;
                foreach (WorkshopMod m in mods) Mods.Add(m);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                QueryError = ex.Message;
            }
            finally
            {
                // A run that was superseded leaves IsQuerying and _cts to the newer run, but it
                // still disposes its own source.
                if (_cts == ourCts)
                {
                    IsQuerying = false;
                    _cts = null;
                }
                ourCts.Dispose();
                OnPropertyChanged(nameof(ModsStatus));
            }
        }

        /// <summary>
        /// Order: the declared query port, then the configured fallbacks, then game port plus one,
        /// then the game port. Non-positive ports and repeats are dropped. With QueryPort 27016,
        /// GamePort 2302 and a fallback list holding only 27016, the result is 27016, 2303, 2302.
        /// </summary>
        internal static int[] GetQueryPorts(MasterServer server)
        {
            var ports = new List<int>();
            static void Add(int port, List<int> list)
            {
                if (port > 0 && !list.Contains(port)) list.Add(port);
            }

            Add(server.QueryPort, ports);
            foreach (int fallback in AppConfig.FallbackQueryPorts) Add(fallback, ports);
            Add(server.GamePort + 1, ports);
            Add(server.GamePort, ports);
            return ports.ToArray();
        }

        private void CopyAddress()
        {
            if (Server is null) return;
            // The port falls back to 2302 when GamePort is not positive.
            try { Clipboard.SetText($"{Server.Ip}:{(Server.GamePort > 0 ? Server.GamePort : 2302)}"); }
            catch { /* pas de clipboard */ }
        }

        private static void OpenWorkshop(WorkshopMod m)
        {
            // An id of 0 opens nothing. Any other id is opened through the shell as a steam URL,
            // and launch errors are swallowed.
            if (m.Id == 0UL) return;
            try
            {
                var psi = new ProcessStartInfo($"steam://url/CommunityFilePage/{m.Id}") { UseShellExecute = true };
                Process.Start(psi);
            }
            catch { }
        }

        /// <summary>
        /// Null or non-positive input gives the unknown text, and future times clamp to zero.
        /// Values are truncated, so 90 minutes ago has TotalHours 1.5 and shows HoursAgo with 1.
        /// </summary>
        private static string FormatRelative(long? unixSeconds)
        {
            if (unixSeconds is not > 0) return Loc.Current[I18nKeys.DetailTimeUnknown];
            TimeSpan delta = DateTimeOffset.UtcNow
                - DateTimeOffset.FromUnixTimeSeconds(unixSeconds.Value);
            if (delta < TimeSpan.Zero) delta = TimeSpan.Zero;
            if (delta.TotalMinutes < 1) return Loc.Current[I18nKeys.JustNow];
            if (delta.TotalHours < 1) return Loc.Current.Format(I18nKeys.MinutesAgo, (int)delta.TotalMinutes);
            if (delta.TotalDays < 1) return Loc.Current.Format(I18nKeys.HoursAgo, (int)delta.TotalHours);
            return Loc.Current.Format(I18nKeys.DaysAgo, (int)delta.TotalDays);
        }

        private void OnLanguageChanged()
        {
            OnPropertyChanged(nameof(ModsStatus));
            OnPropertyChanged(nameof(FirstSeenText));
            OnPropertyChanged(nameof(LastSeenText));
            OnPropertyChanged(nameof(RestartText));
        }
    }
}

using System.Collections.ObjectModel;
using SolnoMex.Localization;
using SolnoMex.Models;
using SolnoMex.Mvvm;
using SolnoMex.Services;

namespace SolnoMex.ViewModels;

/// <summary>
/// Behind the Favourites, History and Direct connect pages: the saved servers, refreshed with live
/// data from the server list, and the typed address of a direct connection.
/// </summary>
public sealed class SavedServersViewModel : ObservableObject
{
    private readonly UserDataStore _store;
    private readonly MasterListClient _master;
    private string _directAddress = string.Empty;

    public SavedServersViewModel(UserDataStore store, MasterListClient master)
    {
        _store = store;
        _master = master;
        PickChipCommand = new RelayCommand<string>(addr => DirectAddress = addr);
        Reload();
    }

    public ObservableCollection<MasterServer> Favorites { get; } = [];
    public ObservableCollection<MasterServer> History { get; } = [];
    public bool HasFavorites => Favorites.Count > 0;
    public bool HasHistory => History.Count > 0;

    /// <summary>The newest addresses of the history, offered under the address box.</summary>
    public IReadOnlyList<string> DirectAddressChips => _store.History.Take(5).Select(s => s.Addr).ToList();

    /// <summary>Puts a chip's address into the box.</summary>
    public RelayCommand<string> PickChipCommand { get; }

    public string DirectAddress
    {
        get => _directAddress;
        set
        {
            if (!SetProperty(ref _directAddress, value)) return;
            OnPropertyChanged(nameof(DirectAddressError));
            OnPropertyChanged(nameof(IsDirectValid));
        }
    }

    /// <summary>An empty box shows no error; anything else must be host:port.</summary>
    public string? DirectAddressError =>
        _directAddress.Length > 0 && !IsDirectValid ? Loc.Current["direct.invalid"] : null;

    public bool IsDirectValid => ShellViewModel.ParseAddress(_directAddress) != null;

    /// <summary>
    /// Fills both lists from the store at once. An entry already shown keeps its live object, so
    /// a reload does not undo the last refresh.
    /// </summary>
    public void Reload()
    {
        Fill(Favorites, _store.Favorites);
        Fill(History, _store.History);
        OnPropertyChanged(nameof(HasFavorites));
        OnPropertyChanged(nameof(HasHistory));
        OnPropertyChanged(nameof(DirectAddressChips));
    }

    /// <summary>
    /// Replaces the saved entries with what the server list knows now; servers it does not list,
    /// and every entry when the request fails, stay as saved.
    /// </summary>
    public async Task RefreshAsync()
    {
        Reload();
        try
        {
            var page = await _master.GetByAddressesAsync(Favorites.Concat(History).Select(s => s.Addr).Distinct());
            Replace(Favorites, page.Servers);
            Replace(History, page.Servers);
        }
        catch
        {
            // The list is unreachable: the saved entries remain.
        }
    }

    /// <summary>A connection was made, so the history changed.</summary>
    public void OnConnected() => Reload();

    /// <summary>
    /// The listed server for the typed address, or one built from the address when the list does
    /// not know it or cannot be reached; null while the address is invalid.
    /// </summary>
    public async Task<MasterServer?> ResolveDirectAsync()
    {
        var built = ShellViewModel.ParseAddress(_directAddress);
        if (built == null) return null;
        try
        {
            var page = await _master.GetByAddressAsync(built.Addr);
            return page.Servers.FirstOrDefault(s => s.Addr == built.Addr) ?? built;
        }
        catch
        {
            return built;
        }
    }

    private void Fill(ObservableCollection<MasterServer> list, IReadOnlyList<MasterServer> saved)
    {
        var shown = list.ToList();
        list.Clear();
        foreach (var entry in saved)
        {
            var server = shown.FirstOrDefault(s => s.Addr == entry.Addr) ?? entry;
            server.IsFavorite = _store.IsFavorite(server.Addr);
            list.Add(server);
        }
    }

    private void Replace(ObservableCollection<MasterServer> list, List<MasterServer> live)
    {
        for (var i = 0; i < list.Count; i++)
        {
            if (live.FirstOrDefault(s => s.Addr == list[i].Addr) is not { } server) continue;
            server.IsFavorite = _store.IsFavorite(server.Addr);
            list[i] = server;
        }
    }
}

using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Win32;
using SolnoMex.Models;
using SolnoMex.Mvvm;
using SolnoMex.Services;

namespace SolnoMex.ViewModels;

/// <summary>
/// The Mods page: the Workshop folders under the settings' WorkshopPath plus the folders the user
/// added, each switched on or off for direct connections.
/// </summary>
public sealed class ModsViewModel : ObservableObject
{
    private readonly UserDataStore _store;
    private readonly SettingsStore _settings;
    private readonly SteamPathResolver _paths;
    private readonly ISteamService _steam;

    public ModsViewModel(UserDataStore store, SettingsStore settings, SteamPathResolver paths, ISteamService steam)
    {
        _store = store;
        _settings = settings;
        _paths = paths;
        _steam = steam;
        AddFolderCommand = new RelayCommand(BrowseFolder);
        DeleteCommand = new RelayCommand<LocalMod>(Delete);
        CancelDeleteCommand = new RelayCommand<LocalMod>(mod => mod.ConfirmingDelete = false);
    }

    public ObservableCollection<LocalMod> Mods { get; } = [];
    public RelayCommand AddFolderCommand { get; }
    /// <summary>First click asks for confirmation, the second one deletes.</summary>
    public RelayCommand<LocalMod> DeleteCommand { get; }
    public RelayCommand<LocalMod> CancelDeleteCommand { get; }

    public IReadOnlyList<string> EnabledPaths => Mods.Where(m => m.Enabled).Select(m => m.Path).ToList();

    public void Reload()
    {
        var settings = _settings.Settings;
        if (string.IsNullOrEmpty(settings.WorkshopPath))
        {
            try
            {
                _paths.Resolve(settings);
                _settings.Save();
            }
            catch
            {
                // The game was not found: only the added folders are listed.
            }
        }

        Mods.Clear();
        if (Directory.Exists(settings.WorkshopPath))
        {
            foreach (var dir in Directory.GetDirectories(settings.WorkshopPath))
            {
                var mod = LocalMod.FromFolder(dir);
                mod.Source = LocalMod.SourceWorkshop;
                Add(mod);
            }
        }
        foreach (var dir in _store.ModFolders)
            Add(LocalMod.FromFolder(dir));
    }

    /// <summary>Adds a folder of the user's; one already added is ignored.</summary>
    public void AddFolder(string path)
    {
        var mod = LocalMod.FromFolder(path);
        if (_store.ModFolders.Contains(mod.Path)) return;
        _store.AddModFolder(mod.Path);
        Add(mod);
    }

    private void Add(LocalMod mod)
    {
        mod.Enabled = _store.IsModEnabled(mod.Path);
        // A folder that no longer exists keeps the "not computed" size and an empty label.
        if (mod.Exists)
            mod.SizeBytes = new DirectoryInfo(mod.Path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        mod.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LocalMod.Enabled)) _store.SetModEnabled(mod.Path, mod.Enabled);
        };
        Mods.Add(mod);
    }

    private void BrowseFolder()
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog() == true)
            AddFolder(dialog.FolderName);
    }

    /// <summary>
    /// An added folder is only dropped from the list (its files stay); a Workshop item is
    /// unsubscribed, and stays listed when Steam cannot start or refuses.
    /// </summary>
    private void Delete(LocalMod mod)
    {
        if (!mod.ConfirmingDelete)
        {
            mod.ConfirmingDelete = true;
            return;
        }
        mod.ConfirmingDelete = false;
        if (mod.IsWorkshop)
        {
            if (!(_steam.IsReady || _steam.Initialize()) || !_steam.UnsubscribeMod(mod.WorkshopId)) return;
        }
        else
        {
            _store.RemoveModFolder(mod.Path);
        }
        Mods.Remove(mod);
    }
}

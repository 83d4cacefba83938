using System.IO;
using System.Text.Json;
using SolnoMex.Models;

namespace SolnoMex.Services;

/// <summary>
/// The user's own data in a JSON file beside the settings: favourite servers, the connection
/// history (newest first) and the local mods. Read once here, written on every change.
/// </summary>
public sealed class UserDataStore
{
    public const int HistoryLimit = 50;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly Data _data = new();

    /// <summary>
    /// With no path given, the file lives next to the executable; an unreadable file starts empty.
    /// </summary>
    public UserDataStore(string? path = null)
    {
        _path = path ?? Path.Combine(AppContext.BaseDirectory, "userdata.json");
        if (File.Exists(_path))
        {
            try { _data = JsonSerializer.Deserialize<Data>(File.ReadAllText(_path)) ?? new Data(); }
            catch { }
        }
    }

    public IReadOnlyList<MasterServer> Favorites => _data.Favorites;
    public IReadOnlyList<MasterServer> History => _data.History;
    /// <summary>Mod folders the user added himself.</summary>
    public IReadOnlyList<string> ModFolders => _data.ModFolders;

    public bool IsFavorite(string addr) => _data.Favorites.Any(s => s.Addr == addr);

    /// <summary>Adds or removes the server by address and returns whether it is now a favourite.</summary>
    public bool ToggleFavorite(MasterServer server)
    {
        var removed = _data.Favorites.RemoveAll(s => s.Addr == server.Addr) > 0;
        if (!removed) _data.Favorites.Add(Copy(server));
        Save();
        return !removed;
    }

    /// <summary>Moves the server to the top of the history, which keeps the newest 50.</summary>
    public void RecordConnect(MasterServer server)
    {
        _data.History.RemoveAll(s => s.Addr == server.Addr);
        _data.History.Insert(0, Copy(server));
        if (_data.History.Count > HistoryLimit)
            _data.History.RemoveRange(HistoryLimit, _data.History.Count - HistoryLimit);
        Save();
    }

    public void AddModFolder(string path)
    {
        _data.ModFolders.Add(path);
        Save();
    }

    public void RemoveModFolder(string path)
    {
        _data.ModFolders.Remove(path);
        _data.DisabledMods.Remove(path);
        Save();
    }

    /// <summary>Mods are enabled unless the user switched them off, so only those are kept.</summary>
    public bool IsModEnabled(string path) => !_data.DisabledMods.Contains(path);

    public void SetModEnabled(string path, bool enabled)
    {
        _data.DisabledMods.Remove(path);
        if (!enabled) _data.DisabledMods.Add(path);
        Save();
    }

    /// <summary>
    /// A saved copy holds the list's fields only, so local state set on the live object (such as
    /// LocalModPaths for a direct connection) never sticks to the saved entry.
    /// </summary>
    private static MasterServer Copy(MasterServer server) =>
        JsonSerializer.Deserialize<MasterServer>(JsonSerializer.Serialize(server))!;

    private void Save() => File.WriteAllText(_path, JsonSerializer.Serialize(_data, JsonOptions));

    private sealed class Data
    {
        public List<MasterServer> Favorites { get; set; } = [];
        public List<MasterServer> History { get; set; } = [];
        public List<string> ModFolders { get; set; } = [];
        public List<string> DisabledMods { get; set; } = [];
    }
}

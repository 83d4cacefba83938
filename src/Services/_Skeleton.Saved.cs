// TEMPORARY signatures so the project compiles while the real classes are written; the helper
// that writes them deletes this file.
using SolnoMex.Models;
using SolnoMex.Mvvm;
namespace SolnoMex.Services
{
    public sealed class UserDataStore
    {
        public UserDataStore(string? path = null) { }
        public bool IsFavorite(string addr) => throw new NotImplementedException();
        public bool ToggleFavorite(MasterServer server) => throw new NotImplementedException();
        public void RecordConnect(MasterServer server) => throw new NotImplementedException();
    }
}
namespace SolnoMex.ViewModels
{
    using SolnoMex.Services;
    public sealed class SavedServersViewModel : ObservableObject
    {
        public SavedServersViewModel(UserDataStore store, MasterListClient master) { }
        public void Reload() { }
        public Task RefreshAsync() => Task.CompletedTask;
        public void OnConnected() { }
        public bool HasFavorites => false;
        public bool HasHistory => false;
        public bool IsDirectValid => false;
        public Task<MasterServer?> ResolveDirectAsync() => throw new NotImplementedException();
    }
    public sealed class ModsViewModel : ObservableObject
    {
        public ModsViewModel(UserDataStore store, SettingsStore settings, SteamPathResolver paths, ISteamService steam) { }
        public void Reload() { }
        public IReadOnlyList<string> EnabledPaths => throw new NotImplementedException();
    }
}

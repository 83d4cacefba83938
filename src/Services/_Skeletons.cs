// TEMPORARY signatures so the project compiles while each piece is written; every class here
// moves to its own file and this file is deleted.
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
    public sealed class SteamPathResolver
    {
        public void Resolve(LauncherSettings settings) => throw new NotImplementedException();
    }
    public static class LaunchOptionsBuilder
    {
        public static string DefaultLogDir => throw new NotImplementedException();
    }
    public sealed class GameLauncher
    {
        public const string ProcessName = "x", GameName = "y", X64ProcessName = "z";
        public void Launch(LauncherSettings settings, IReadOnlyList<string> mods, string ip, int port) => throw new NotImplementedException();
    }
    public sealed class UpdateService
    {
        public Task<UpdateInfo?> CheckAsync(CancellationToken ct = default) => throw new NotImplementedException();
        public Task DownloadAndApplyAsync(UpdateInfo update, IProgress<double> progress, CancellationToken ct = default) => throw new NotImplementedException();
    }
    public sealed class DiscordService : IDisposable
    {
        public event Action<string?>? JoinRequested;
        public void SetInGame(MasterServer server) => throw new NotImplementedException();
        public void SetIdle() => throw new NotImplementedException();
        public void Dispose() { }
    }
    public static class ThemeService
    {
        public const string Dark = "Dark", Light = "Light";
        public static string Active => throw new NotImplementedException();
        public static void Apply(string theme) => throw new NotImplementedException();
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
namespace SolnoMex.Services
{
    public sealed class SteamService : ISteamService
    {
        public bool Initialize() => false;
        public bool IsReady => false;
        public ulong SteamId => 0;
        public Task<IReadOnlyList<string>> EnsureModsAsync(IReadOnlyList<SolnoMex.Models.WorkshopMod> mods, IProgress<ModProgress> progress, CancellationToken cancellationToken = default) => throw new NotImplementedException();
        public bool UnsubscribeMod(ulong publishedFileId) => false;
        public void Dispose() { }
    }
}

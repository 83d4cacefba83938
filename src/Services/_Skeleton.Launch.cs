// TEMPORARY signatures so the project compiles while the real classes are written; the helper
// that writes them deletes this file.
using SolnoMex.Models;
using SolnoMex.Mvvm;
namespace SolnoMex.Services
{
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
    public sealed class DiscordService : IDisposable
    {
        public event Action<string?>? JoinRequested;
        public void SetInGame(MasterServer server) => throw new NotImplementedException();
        public void SetIdle() => throw new NotImplementedException();
        public void Dispose() { }
    }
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

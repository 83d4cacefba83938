/*
 * Talks to Steam through the static Steamworks API. Initialize must succeed before SteamId returns
 * a real id, and Dispose shuts the API down only if it was started. EnsureModsAsync handles mods
 * one at a time: it subscribes to each, requests its download, then polls every half second until
 * Steam reports it installed, reporting progress as it goes.
 */
using SolnoMex.Models;
using Steamworks;

namespace SolnoMex.Services;

/// <summary>
/// Steam Workshop through the Steamworks API: subscribes a server's items, asks Steam to download
/// them and waits until Steam has installed them.
/// </summary>
public sealed class SteamService : ISteamService
{
    private static readonly TimeSpan PollDelay = TimeSpan.FromMilliseconds(500);

    public bool IsReady { get; private set; }

    public ulong SteamId => IsReady ? SteamUser.GetSteamID().m_SteamID : 0;

    public bool Initialize() => IsReady = SteamAPI.Init();

    public async Task<IReadOnlyList<string>> EnsureModsAsync(IReadOnlyList<WorkshopMod> mods,
                                                             IProgress<ModProgress> progress,
                                                             CancellationToken cancellationToken = default)
    {
        // One installed folder per mod, in the order of the mods passed in.
        var folders = new List<string>(mods.Count);
        for (var index = 0; index < mods.Count; index++)
        {
            var mod = mods[index];
            var item = new PublishedFileId_t(mod.Id);
            SteamUGC.SubscribeItem(item);
            SteamUGC.DownloadItem(item, true);

            ulong size;
            string folder;
            // Polls until Steam reports the item installed. If the token is cancelled, Task.Delay
            // throws and the folders gathered so far are never returned.
            while (!SteamUGC.GetItemInstallInfo(item, out size, out folder, 1024, out _))
            {
                SteamUGC.GetItemDownloadInfo(item, out var done, out var total);
                progress.Report(new ModProgress(mod.Name, index, mods.Count,
                    total == 0 ? 0 : done * 100.0 / total, done, total));
                await Task.Delay(PollDelay, cancellationToken);
            }

            progress.Report(new ModProgress(mod.Name, index, mods.Count, 100, size, size));
            folders.Add(folder);
        }

        return folders;
    }

    public bool UnsubscribeMod(ulong publishedFileId) =>
        SteamUGC.UnsubscribeItem(new PublishedFileId_t(publishedFileId)) != SteamAPICall_t.Invalid;

    public void Dispose()
    {
        if (IsReady) SteamAPI.Shutdown();
        IsReady = false;
    }
}

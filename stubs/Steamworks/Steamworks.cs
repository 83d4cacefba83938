// A plain stand-in for the few Steamworks API calls SteamService makes: Steam is a host program and
// Steamworks.NET is not on NuGet. Its Workshop is the folder the setting SOLNOMEX_STEAM_CONTENT
// names: Init succeeds only when that folder exists, and item N is installed when {folder}/N exists.
// Subscribe and download only record the request; unsubscribe forgets it.
using System.IO;

namespace Steamworks;

public readonly record struct PublishedFileId_t(ulong m_PublishedFileId);

public readonly record struct CSteamID(ulong m_SteamID);

public readonly record struct SteamAPICall_t(ulong m_SteamAPICall)
{
    public static readonly SteamAPICall_t Invalid = new(0);
}

public static class SteamAPI
{
    internal static string? Content;

    public static bool Init()
    {
        var folder = Environment.GetEnvironmentVariable("SOLNOMEX_STEAM_CONTENT");
        Content = Directory.Exists(folder) ? folder : null;
        return Content != null;
    }

    public static void Shutdown() => Content = null;
}

public static class SteamUser
{
    public static CSteamID GetSteamID() => new(SteamAPI.Content == null ? 0UL : 1UL);
}

public static class SteamUGC
{
    private static readonly HashSet<ulong> Requested = [];
    private static ulong _calls;

    public static SteamAPICall_t SubscribeItem(PublishedFileId_t item)
    {
        Requested.Add(item.m_PublishedFileId);
        return new(++_calls);
    }

    public static bool DownloadItem(PublishedFileId_t item, bool bHighPriority)
    {
        Requested.Add(item.m_PublishedFileId);
        return true;
    }

    public static SteamAPICall_t UnsubscribeItem(PublishedFileId_t item)
    {
        Requested.Remove(item.m_PublishedFileId);
        return new(++_calls);
    }

    /// <summary>Bytes of a requested download; the stand-in's downloads never report any.</summary>
    public static bool GetItemDownloadInfo(PublishedFileId_t item, out ulong punBytesDownloaded, out ulong punBytesTotal)
    {
        punBytesDownloaded = punBytesTotal = 0;
        return Requested.Contains(item.m_PublishedFileId);
    }

    public static bool GetItemInstallInfo(PublishedFileId_t item, out ulong punSizeOnDisk, out string pchFolder,
                                          uint cchFolderSize, out uint punTimeStamp)
    {
        pchFolder = Path.Combine(SteamAPI.Content ?? string.Empty, item.m_PublishedFileId.ToString());
        var installed = SteamAPI.Content != null && Directory.Exists(pchFolder);
        punSizeOnDisk = installed
            ? (ulong)new DirectoryInfo(pchFolder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
            : 0;
        punTimeStamp = 0;
        return installed;
    }
}

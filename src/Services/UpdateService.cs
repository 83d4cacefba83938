using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using App.Mapping;
using SolnoMex.Models;

namespace SolnoMex.Services;

/// <summary>
/// Checks the launcher API for a newer launcher and installs it: download, SHA-256 check, start.
/// </summary>
public sealed class UpdateService
{
    // One shared client: the check runs once per start, so there is nothing to dispose per instance.
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(Branding.UserAgent);
        return http;
    }

    /// <summary>The published build when it is newer than the running one, else null.</summary>
    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        var info = await Http.GetFromJsonAsync<UpdateInfo>(LauncherVersion.Endpoint, ct);
        return info != null && Version.Parse(info.Version) > Version.Parse(RosterVersion.Live.Version)
            ? info
            : null;
    }

    /// <summary>
    /// Downloads the build to a temp folder reporting percent (0..100), checks its SHA-256 and
    /// starts it. A mismatch deletes the file and throws before anything is started.
    /// </summary>
    public async Task DownloadAndApplyAsync(UpdateInfo update, IProgress<double> progress, CancellationToken ct = default)
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SolnoMex-update")).FullName;
        var path = Path.Combine(dir, Path.GetFileName(new Uri(update.Url).LocalPath));

        using (var response = await Http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await using var file = File.Create(path);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                if (total > 0) progress.Report(done * 100.0 / total);
            }
        }
        progress.Report(100);

        string hash;
        await using (var file = File.OpenRead(path))
            hash = Convert.ToHexString(await SHA256.HashDataAsync(file, ct)).ToLowerInvariant();
        if (hash != update.Sha256.Trim().ToLowerInvariant())
        {
            File.Delete(path);
            throw new InvalidDataException("SHA-256 mismatch: " + update.Url);
        }

        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}

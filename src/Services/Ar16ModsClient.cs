/*
 * Asks a remote endpoint which mods a game server uses, sending the server's ip:port and a
 * configured key, and turns the JSON reply into Ar16ServerMod records. A private wrapper type
 * carries the reply's ok flag and mod list. Any failure other than the caller cancelling gives
 * null. The client owns its HttpClient, so dispose it when done.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolnoMex.Services;

public sealed class Ar16ServerMod
{
    [JsonPropertyName("folder")]
    public string Folder { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("source")]
    public string Source { get; set; } = string.Empty;

    [JsonPropertyName("workshop_id")]
    public string? WorkshopId { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("manifest_url")]
    public string ManifestUrl { get; set; } = string.Empty;

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>Friendly label — prefers Name, falls back to Folder.</summary>
    public string DisplayName
    {
        get
        {
            // Whitespace-only names count as missing; Folder may still be empty, since both
            // default to empty.
            if (!string.IsNullOrWhiteSpace(Name))
                return Name;
            return Folder;
        }
    }
}

public sealed class Ar16ModsClient : IDisposable
{
    /// <summary>The catalog's <c>source</c> values: a Steam Workshop item, or files on the CDN.</summary>
    public const string WorkshopSource = "workshop";
    public const string CdnSource = "cdn";

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public async Task<IReadOnlyList<Ar16ServerMod>?> GetServerModsAsync(
        string ip, int gamePort, CancellationToken ct)
    {
        // The ip and port are escaped as one value, so the colon is sent percent-encoded.
        var url = $"{LauncherVersion.ModsEndpoint}" +
                  $"?ip={Uri.EscapeDataString($"{ip}:{gamePort}")}" +
                  $"&server_key={Uri.EscapeDataString(LauncherVersion.ModsServerKey)}";

        try
        {
            using var resp = await _http.GetAsync(url, ct);
            // Only exactly 200 counts; other success codes such as 204 also give null.
            if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            var parsed = JsonSerializer.Deserialize<ServerModsResponse>(body);
            // ok true with no mods array counts as failure, while an empty array comes back as an
            // empty list.
            if (parsed == null || !parsed.Ok || parsed.Mods == null)
                return null;
            return parsed.Mods;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrown only when the caller's token fired; the 10-second HttpClient timeout throws
            // the same type but fails the filter, so it returns null below.
            throw;
        }
        catch
        {
            return null;
        }
    }

    private sealed class ServerModsResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("mods")]
        public List<Ar16ServerMod>? Mods { get; set; }
    }

    public void Dispose() => _http.Dispose();
}

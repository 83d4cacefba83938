/*
 * Talks to the master server's JSON API. BuildQuery turns a ServerFilter plus paging values into a
 * servers URL, and GetPageAsync fetches and checks one page. The player total and the local facet
 * count both walk pages through GetPageAsync until the reported total is reached. GetFacetsAsync
 * tries the facets endpoint first and counts locally only when that fails or comes back empty.
 * Every call shares the instance's HttpClient and JSON options, and Dispose releases the client.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Mapping;
using SolnoMex.Models;

namespace SolnoMex.Services;

public sealed class MasterListClient : IDisposable
{
    /// <summary>
    /// Largest page size. BuildQuery clamps to it, and the paging loops and address lookups request
    /// it.
    /// </summary>
    private const int MaxLimit = 5000;
    /// <summary>
    /// Field subset for the paging loops, which only need counts, maps and versions, instead of
    /// "all".
    /// </summary>
    private const string LightFields = "addr,ip,game_port,query_port,steamid,name,map,map_name,version,players,max_players,players_peak,battleye,first_person,private_hive,modded,whitelist,in_game_time,mods_count,time_left,queried,shard,gametype,time_day,time_night,os,first_seen,last_seen";

    /// <summary>
    /// The 25-second timeout applies to each request made through this client.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Matches property names case-insensitively and accepts numbers sent as JSON strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    public static readonly TimeSpan MinRefreshInterval = TimeSpan.FromMinutes(1);

    public MasterListClient()
    {
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(Branding.UserAgent);
    }

    public async Task<MasterServerPage> GetPageAsync(ServerFilter filter, int limit, int offset, CancellationToken token = default, string? fields = null)
    {
        var url = BuildQuery(filter, limit, offset, fields);
        // A null body or Ok == false becomes an HttpRequestException whose message includes the
        // URL.
        var page = await _http.GetFromJsonAsync<MasterServerPage>(url, JsonOpts, token);
        return page is null || !page.Ok
            ? throw new HttpRequestException(Branding.MasterServerDownMessage + " : " + url)
            : page;
    }

    // Sums the players of every server that has at least one player.
    public async Task<int> GetTotalPlayersAsync(ServerFilter filter, CancellationToken token = default)
    {
        var f = filter.Clone();
        // Null or 0 becomes 1, while 3 stays 3, so empty servers are filtered out before counting.
        if (f.MinPlayers is null or < 1) f.MinPlayers = 1;

        int sum = 0;
        int offset = 0;
        // Starts at 1 so the loop runs once; the first page then sets the real total.
        int total = 1;
        while (offset < total)
        {
            var page = await GetPageAsync(f, MaxLimit, offset, token, fields: LightFields);
            // Stops if the server reports more servers than it delivers; otherwise offset would
            // never reach total and the loop would not end.
            if (page.Returned == 0) break;
            total = page.Total;
            // Example: Total 12000 gives pages of 5000, 5000 and 2000, and offset ends at 12000.
            offset += page.Returned;
            sum += page.Servers.Sum(s => s.Players);
        }
        return sum;
    }

    // Reads the facets endpoint; falls back to local aggregation when it
    // fails or returns nothing.
    public async Task<ServerFacets> GetFacetsAsync(CancellationToken token = default)
    {
        try
        {
            var resp = await _http.GetFromJsonAsync<FacetsResponse>(Branding.MasterServerBaseUrl + "/api/v1/facets", JsonOpts, token);
            // An Ok answer with no maps and no versions counts as empty and also falls back.
            if (resp is not null && resp.Ok && (resp.Maps.Count > 0 || resp.Versions.Count > 0))
            {
                // Map names are lowercased, and a blank label is replaced by the raw name.
                var maps = resp.Maps.Where(m => !string.IsNullOrWhiteSpace(m.Name))
                    .Select(m => new MapFacet(m.Name.ToLowerInvariant(), string.IsNullOrWhiteSpace(m.Label) ? m.Name : m.Label, m.Servers, m.Players))
                    .ToList();
                var versions = resp.Versions.Where(v => !string.IsNullOrWhiteSpace(v.Name) && v.Name != "(unknown)")
                    .Select(v => new VersionFacet(v.Name, v.Servers, v.Players))
                    .ToList();
                return new ServerFacets(maps, versions);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            // Fall through to local aggregation.
        }
        // Cancellation is rethrown above, so only other failures or an empty answer reach the
        // local count.
        return await AggregateFacetsAsync(token);
    }

    private async Task<ServerFacets> AggregateFacetsAsync(CancellationToken token)
    {
        // Case-insensitive keys merge "ABC" and "abc" into one facet whose label comes from the
        // first server seen.
        var maps = new Dictionary<string, MapFacet>(StringComparer.OrdinalIgnoreCase);
        var versions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Only servers with players are counted, matching GetTotalPlayersAsync.
        var filter = new ServerFilter { MinPlayers = 1, Sort = Constants.ServerSortPlayers };
        int offset = 0;
        int total = 1;
        while (offset < total)
        {
            var page = await GetPageAsync(filter, MaxLimit, offset, token, fields: LightFields);
            if (page.Returned == 0) break;
            total = page.Total;
            offset += page.Returned;

            foreach (var s in page.Servers)
            {
                if (!string.IsNullOrWhiteSpace(s.Map))
                {
                    if (maps.TryGetValue(s.Map, out var existing))
                        maps[s.Map] = existing with { Servers = existing.Servers + 1 };
                    else
                        maps[s.Map] = new MapFacet(s.Map.ToLowerInvariant(), s.MapLabel, 1, 0);
                }
                if (!string.IsNullOrWhiteSpace(s.Version))
                    versions[s.Version] = versions.GetValueOrDefault(s.Version) + 1;
            }
        }

        // Both lists are ordered by server count, highest first. Map ties go by name ascending and
        // version ties by version string descending.
        return new ServerFacets(
            maps.Values.OrderByDescending(m => m.Servers).ThenBy(m => m.Name).ToList(),
            versions.OrderByDescending(kv => kv.Value).ThenByDescending(kv => kv.Key)
                .Select(kv => new VersionFacet(kv.Key, kv.Value, 0))
                .ToList());
    }

    internal static string BuildQuery(ServerFilter f, int limit, int offset, string? fields = null)
    {
        var sb = new System.Text.StringBuilder(Branding.MasterServerBaseUrl);
        // Example: a limit of 0 becomes 1, 9000 becomes 5000, and an offset of -5 becomes 0.
        sb.Append("/api/v1/servers?limit=").Append(Math.Clamp(limit, 1, MaxLimit));
        sb.Append("&offset=").Append(Math.Max(0, offset));
        sb.Append("&fields=").Append(string.IsNullOrWhiteSpace(fields) ? "all" : fields);
        // Sort is always sent, so it must be non-null, or EscapeDataString throws.
        sb.Append("&sort=").Append(Uri.EscapeDataString(f.Sort));
        if (!string.IsNullOrWhiteSpace(f.Query)) sb.Append("&q=").Append(Uri.EscapeDataString(f.Query.Trim()));
        if (!string.IsNullOrWhiteSpace(f.Map)) sb.Append("&map=").Append(Uri.EscapeDataString(f.Map));
        if (!string.IsNullOrWhiteSpace(f.Version)) sb.Append("&version=").Append(Uri.EscapeDataString(f.Version));
        // Modded has three states: null leaves the parameter out, and true or false send 1 or 0.
        if (f.Modded is not null) sb.Append("&modded=").Append(f.Modded == true ? '1' : '0');
        if (!string.IsNullOrWhiteSpace(f.Occupancy)) sb.Append("&occupancy=").Append(Uri.EscapeDataString(f.Occupancy));
        if (f.MinPlayers is > 0) sb.Append("&min_players=").Append(f.MinPlayers.Value);
        // These flags are sent only when true; false adds no parameter and does not filter.
        if (f.BattlEye) sb.Append("&battleye=1");
        if (f.FirstPerson) sb.Append("&first_person=1");
        if (f.PrivateHive) sb.Append("&private_hive=1");
        if (f.Whitelist) sb.Append("&whitelist=1");
        return sb.ToString();
    }

    public Task<MasterServerPage> GetByAddressAsync(string addr, CancellationToken token = default)
        => GetByAddressesAsync(new[] { addr }, token);

    // Fetches every given address in a single request.
    public async Task<MasterServerPage> GetByAddressesAsync(IEnumerable<string> addrs, CancellationToken token = default)
    {
        var sb = new System.Text.StringBuilder(Branding.MasterServerBaseUrl);
        // Requests the largest page so that all matches arrive in one response.
        sb.Append("/api/v1/servers?limit=").Append(MaxLimit);
        sb.Append("&offset=0");
        sb.Append("&fields=all");
        sb.Append("&sort=players_peak");

        int n = 0;
        foreach (var a in addrs)
        {
            if (string.IsNullOrWhiteSpace(a)) continue;
            sb.Append("&addr=").Append(Uri.EscapeDataString(a));
            n++;
        }
        // When every address is blank, an empty Ok page is returned without any request.
        if (n == 0) return new MasterServerPage { Ok = true };

        var page = await _http.GetFromJsonAsync<MasterServerPage>(sb.ToString(), JsonOpts, token);
        return page is null || !page.Ok ? throw new HttpRequestException(Branding.MasterServerDownMessage) : page;
    }

    /// <summary>
    /// The instance owns its HttpClient, so it cannot be used after Dispose.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

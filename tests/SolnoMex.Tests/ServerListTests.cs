/*
 * Runs MasterListClient and ServerDetailViewModel against the shared local API server started
 * through StandIn.Shared. The expected names, counts, ports and mod IDs all come from that
 * server's data folder, so editing those files changes these assertions. One test starts a second
 * server with facets switched off and points SOLNOMEX_API_URL at it. It restores the shared URL in
 * finally, so the following tests reach the shared server again.
 */
using LauncherApi;
using SolnoMex.Models;
using SolnoMex.Services;
using SolnoMex.ViewModels;
using Xunit;

namespace SolnoMex.Tests;

public class ServerListTests
{
    private readonly MasterListClient _client = new();

    /// <summary>
    /// xUnit creates a new instance for each test, so this runs every time, but the Lazy in StandIn
    /// starts the server only once.
    /// </summary>
    public ServerListTests() => _ = StandIn.Shared;

    [Fact]
    public async Task AFilteredPageHoldsOnlyMatchingServersAndPagingMovesTheOffset()
    {
        var filter = new ServerFilter { Map = "chernarusplus", MinPlayers = 1 };

        // A page size of 1 with offsets 0 and 1 walks the two matching servers one at a time, and
        // Total reports 2 on both pages.
        var first = await _client.GetPageAsync(filter, 1, 0);
        var second = await _client.GetPageAsync(filter, 1, 1);

        Assert.Equal((2, 1, 0), (first.Total, first.Returned, first.Offset));
        Assert.Equal((2, 1, 1), (second.Total, second.Returned, second.Offset));
        Assert.Equal(["Solno Stand-in PvE", "Stand-in Old Chernarus"], first.Servers.Concat(second.Servers).Select(s => s.Name));
    }

    [Fact]
    public async Task FacetsCountServersAndPlayersPerMapAndVersion()
    {
        var facets = await _client.GetFacetsAsync();

        Assert.Equal(new MapFacet("chernarusplus", "Chernarus+", 3, 51), facets.Maps[0]);
        Assert.Equal(4, facets.Maps.Count);
        Assert.Equal([new VersionFacet("1.26", 4, 65), new VersionFacet("1.25", 2, 63)], facets.Versions);
    }

    [Fact]
    public async Task FacetsFallBackToCountingOccupiedServersPageByPage()
    {
        using var down = StandInServer.Start(StandIn.DataDir);
        // With facets failing, the client must build the counts by paging through servers. Only
        // occupied servers are counted, and player totals come back 0.
        down.FacetsDown = true;
        Environment.SetEnvironmentVariable("SOLNOMEX_API_URL", down.BaseUrl);
        ServerFacets facets;
        try { facets = await _client.GetFacetsAsync(); }
        finally { Environment.SetEnvironmentVariable("SOLNOMEX_API_URL", StandIn.Shared); }

        // The empty vanilla server counts nowhere, and player totals stay 0.
        Assert.Equal(new MapFacet("chernarusplus", "Chernarus+", 2, 0), facets.Maps[0]);
        Assert.Equal([new VersionFacet("1.26", 3), new VersionFacet("1.25", 2)], facets.Versions);
    }

    [Fact]
    public async Task TotalPlayersSumsEveryMatchingServerAndLeavesTheFilterAlone()
    {
        var filter = new ServerFilter { Version = "1.26" };

        Assert.Equal(48 + 12 + 5, await _client.GetTotalPlayersAsync(filter));
        // GetTotalPlayersAsync must not leave a MinPlayers value on the filter the caller passed
        // in.
        Assert.Null(filter.MinPlayers);
    }

    [Fact]
    public async Task DetailsShowTheServersWorkshopModsUnderTheirSteamTitles()
    {
        var server = (await _client.GetByAddressAsync("127.0.0.1:27200")).Servers.Single();
        var details = new ServerDetailViewModel(_client, new ServerQueryService());

        await details.ShowAsync(server);

        Assert.Null(details.QueryError);
        Assert.Equal([(3400000101UL, "Solno Framework"), (3400000102UL, "Solno Building Kit")],
            details.Mods.Select(m => (m.Id, m.Name)));
    }

    [Fact]
    public async Task DetailsReportAServerThatDoesNotAnswer()
    {
        var details = new ServerDetailViewModel(_client, new ServerQueryService());

        // Nothing answers on this address, so ShowAsync sets a query error and leaves Mods empty.
        await details.ShowAsync(new MasterServer { Addr = "127.0.0.1:27290", Ip = "127.0.0.1", GamePort = 27290, QueryPort = 27291 });

        Assert.True(details.HasQueryError);
        Assert.Empty(details.Mods);
    }
}

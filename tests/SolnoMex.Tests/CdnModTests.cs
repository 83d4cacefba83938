/*
 * Checks that Ar16ModsClient fetches a server's mod list from the HTTP catalog and that
 * CdnModService installs and repairs that server's CDN mods, with StandIn.Shared set up first. The
 * download test points XDG_DATA_HOME at a new temporary folder, so the mods land there. Its
 * finally block restores the variable and deletes the folder.
 */
using System.IO;
using SolnoMex.Services;
using Xunit;

namespace SolnoMex.Tests;

public class CdnModTests
{
    /// <summary>
    /// Reading StandIn.Shared in the constructor ensures whatever it sets up exists before any test
    /// in this class runs.
    /// </summary>
    public CdnModTests() => _ = StandIn.Shared;

    [Fact]
    public async Task DownloadsTheServersCdnModAndFetchesAChangedFileAgain()
    {
        // ModsRoot lies under LocalApplicationData, which follows XDG_DATA_HOME on Linux.
        var home = Directory.CreateTempSubdirectory().FullName;
        // The previous value is kept so the finally block can restore it even when an assertion
        // fails.
        var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            using var catalogClient = new Ar16ModsClient();
            using var cdn = new CdnModService();
            var catalog = await catalogClient.GetServerModsAsync("127.0.0.1", 27200, CancellationToken.None);
            var mods = catalog!.Where(m => m.Source == Ar16ModsClient.CdnSource).ToList();

            // Assert.Single fails unless EnsureAsync returns exactly one root folder for the CDN
            // mods of the server on port 27200.
            var root = Assert.Single(await cdn.EnsureAsync(mods, new Progress<ModProgress>(), CancellationToken.None));

            Assert.StartsWith(home, root);
            var pbo = Path.Combine(root, "addons", "core.pbo");
            var shipped = File.ReadAllBytes(Path.Combine(StandIn.DataDir, "cdn", "solno_core", "addons", "core.pbo"));
            Assert.Equal(shipped, File.ReadAllBytes(pbo));
            // The marker file must hold the catalog's sha256, which is the hash of the manifest
            // bytes built from the mod's folder.
            Assert.Equal(mods[0].Sha256, File.ReadAllText(Path.Combine(root, ".prirerex-manifest")));

            // A listed file is corrupted and an unlisted file is added, so the second EnsureAsync
            // must restore the first and delete the second.
            File.WriteAllText(pbo, "changed");
            File.WriteAllText(Path.Combine(root, "stray.txt"), "not in the manifest");
            await cdn.EnsureAsync(mods, new Progress<ModProgress>(), CancellationToken.None);

            Assert.Equal(shipped, File.ReadAllBytes(pbo));
            Assert.False(File.Exists(Path.Combine(root, "stray.txt")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public async Task AServerWithoutACatalogGivesNoModList()
    {
        using var catalogClient = new Ar16ModsClient();

        // Null, unlike the empty list asserted next, is what the client must return for a server
        // that has no catalog at all.
        Assert.Null(await catalogClient.GetServerModsAsync("127.0.0.1", 27290, CancellationToken.None));
        // A listed server that runs no mods gets an empty list, not null.
        Assert.Empty((await catalogClient.GetServerModsAsync("127.0.0.1", 27220, CancellationToken.None))!);
    }
}

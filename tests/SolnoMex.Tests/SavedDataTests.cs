/*
 * Tests how user data is saved through UserDataStore and the view models built on it. Each test
 * works in a temporary file or folder and deletes it afterwards. Favourites, connect history and
 * added mod folders are written by one store and read back by a new instance on the same path. The
 * assertions therefore cover what reached the file, not only what is held in memory. The
 * direct-connect test also needs the shared local API server, because resolving an address goes
 * through MasterListClient.
 */
using System.IO;
using SolnoMex.Models;
using SolnoMex.Services;
using SolnoMex.ViewModels;
using Xunit;

namespace SolnoMex.Tests;

public class SavedDataTests
{
    [Fact]
    public void FavouritesAndHistorySurviveANewStoreAndHistoryKeepsTheNewest50()
    {
        var path = Path.GetTempFileName();
        try
        {
            var store = new UserDataStore(path);
            var fav = new MasterServer { Addr = "127.0.0.1:2302", Ip = "127.0.0.1", GamePort = 2302, QueryPort = 27016, Name = "Fav" };
            // ToggleFavorite returns true when it adds the server; on the reloaded store the same
            // call removes it and returns false.
            Assert.True(store.ToggleFavorite(fav));
            store.RecordConnect(fav);
            // Fifty-five more connects push the first record of fav past the 50-entry cap.
            // Recording fav again must put it back at the front, followed by the newest other
            // entry, port 3054.
            for (var i = 0; i < 55; i++)
                store.RecordConnect(new MasterServer { Addr = $"127.0.0.1:{3000 + i}" });
            store.RecordConnect(fav);

            // A new store on the same path shows that favourites and history were written to the
            // file.
            var reloaded = new UserDataStore(path);
            Assert.True(reloaded.IsFavorite(fav.Addr));
            Assert.Equal(("Fav", "127.0.0.1", 27016), (reloaded.Favorites[0].Name, reloaded.Favorites[0].Ip, reloaded.Favorites[0].QueryPort));
            Assert.Equal(50, reloaded.History.Count);
            Assert.Equal([fav.Addr, "127.0.0.1:3054"], reloaded.History.Take(2).Select(s => s.Addr));

            Assert.False(reloaded.ToggleFavorite(fav));
            // A third store confirms that the removal was saved as well.
            Assert.False(new UserDataStore(path).IsFavorite(fav.Addr));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task DirectConnectRejectsABadAddressAndResolvesListedAndUnlistedOnes()
    {
        var path = Path.GetTempFileName();
        try
        {
            var store = new UserDataStore(path);
            // History is newest first, so the entry on port 27200 becomes chip 0.
            store.RecordConnect(new MasterServer { Addr = "127.0.0.1:65001", Name = "Gone" });
            store.RecordConnect(new MasterServer { Addr = "127.0.0.1:27200", Name = "Saved" });
            // Reading StandIn.Shared starts the shared local API server and points
            // SOLNOMEX_API_URL at it before the client is used.
            _ = StandIn.Shared;
            using var master = new MasterListClient();
            var vm = new SavedServersViewModel(store, master);

            // Port 70000 is above 65535, so the address is rejected and resolving yields null.
            vm.DirectAddress = "localhost:70000";
            Assert.Equal("Enter the address as host:port.", vm.DirectAddressError);
            Assert.False(vm.IsDirectValid);
            Assert.Null(await vm.ResolveDirectAsync());

            // The newest chip is a server the stand-in lists: its live entry comes back.
            vm.PickChipCommand.Execute(vm.DirectAddressChips[0]);
            Assert.Null(vm.DirectAddressError);
            var listed = await vm.ResolveDirectAsync();
            Assert.Equal(("127.0.0.1:27200", 27201), (listed!.Addr, listed.QueryPort));
            Assert.NotEqual(listed.Addr, listed.Name);

            // This address is not listed by the server, so the server is built from the text:
            // QueryPort is GamePort + 1 (65001 → 65002), and Name falls back to Addr.
            vm.DirectAddress = "127.0.0.1:65001";
            var built = await vm.ResolveDirectAsync();
            Assert.Equal(("127.0.0.1", 65001, 65002, built!.Addr), (built.Ip, built.GamePort, built.QueryPort, built.Name));

            // Refreshing takes the listed server live and keeps the unlisted one as saved.
            await vm.RefreshAsync();
            // Saved was recorded last, so it leads under its live name, and the unlisted Gone
            // entry keeps its saved name.
            Assert.Equal([listed.Name, "Gone"], vm.History.Select(s => s.Name));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ModsListsWorkshopAndAddedFoldersAndKeepsWhichAreEnabled()
    {
        // The folder holds a workshop item, an added "@Local" folder, and the settings and user
        // data files for this run.
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var item = Directory.CreateDirectory(Path.Combine(root, "workshop", "1559212036")).FullName;
            File.WriteAllBytes(Path.Combine(item, "a.pbo"), new byte[10]);
            var added = Directory.CreateDirectory(Path.Combine(root, "@Local")).FullName;
            File.WriteAllBytes(Path.Combine(added, "b.pbo"), new byte[5]);
            var settings = new SettingsStore(Path.Combine(root, "settings.json"));
            settings.Settings.WorkshopPath = Path.Combine(root, "workshop");
            var data = Path.Combine(root, "userdata.json");

            // The first view model adds the folder and disables it. The second, built over new
            // stores on the same files, must show both choices after Reload.
            var first = new ModsViewModel(new UserDataStore(data), settings, new SteamPathResolver(), null!);
            first.AddFolder(added);
            first.Mods.Single(m => !m.IsWorkshop).Enabled = false;

            var vm = new ModsViewModel(new UserDataStore(data), settings, new SteamPathResolver(), null!);
            vm.Reload();
            // A workshop mod takes its folder name as WorkshopId, while an added folder gets 0.
            // The sizes match the .pbo files written above (10 and 5 bytes). Only the enabled
            // workshop item appears in EnabledPaths.
            Assert.Equal([(1559212036UL, 10L, true), (0UL, 5L, false)], vm.Mods.Select(m => (m.WorkshopId, m.SizeBytes, m.Enabled)));
            Assert.Equal([item], vm.EnabledPaths);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void DeletingAnAddedFolderAsksFirstThenDropsItButKeepsTheFiles()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var settings = new SettingsStore(Path.Combine(root, "settings.json"));
            settings.Settings.WorkshopPath = Path.Combine(root, "workshop");
            var data = Path.Combine(root, "userdata.json");
            var vm = new ModsViewModel(new UserDataStore(data), settings, new SteamPathResolver(), null!);
            // The temp root itself is added as the only mod, so after deletion a real folder can
            // be checked for survival.
            vm.AddFolder(root);
            var mod = vm.Mods.Single();

            // The first Execute only sets ConfirmingDelete. The second removes the mod from Mods
            // and from the saved ModFolders, but leaves the directory on disk.
            vm.DeleteCommand.Execute(mod);
            Assert.True(mod.ConfirmingDelete);
            vm.DeleteCommand.Execute(mod);
            Assert.Empty(vm.Mods);
            Assert.Empty(new UserDataStore(data).ModFolders);
            Assert.True(Directory.Exists(root));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}

/*
 * Checks that SettingsViewModel saves each change through SettingsStore straight away, confirmed
 * by loading a new store on the same temporary file. It also checks that a regenerated nickname is
 * a word from the embedded list followed by four digits. UpdateService is tested against local API
 * servers. CheckAsync returns the published version from the shared server, but null from a second
 * server that publishes the running version. A download whose hash check fails throws
 * InvalidDataException, and no exe is left in the temp update folder.
 */
using System.IO;
using System.Text.RegularExpressions;
using LauncherApi;
using SolnoMex.Services;
using SolnoMex.ViewModels;
using Xunit;

namespace SolnoMex.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingAnOptionSavesItToTheSettingsFile()
    {
        var path = Path.GetTempFileName();
        try
        {
            var vm = new SettingsViewModel(new SettingsStore(path));
            vm.WindowMode = true;
            vm.Nick = "Tester";

            var saved = new SettingsStore(path).Load();
            Assert.True(saved.WindowMode);
            Assert.Equal("Tester", saved.Nick);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void RegenerateNickGivesAListWordAndFourDigits()
    {
        var path = Path.GetTempFileName();
        try
        {
            var vm = new SettingsViewModel(new SettingsStore(path));
            vm.RegenerateNickCommand.Execute(null);

            using var stream = typeof(NicknameGenerator).Assembly.GetManifestResourceStream("SolnoMex.Assets.nicknames.txt")!;
            // TrimEntries removes any \r left by CRLF line endings, so list words compare equal to
            // the nickname part.
            var words = new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.TrimEntries);
            // The pattern splits the nickname into leading non-digits and exactly four trailing
            // digits, and the first group must be a list word.
            var match = Regex.Match(vm.Nick, @"^(\D+)(\d{4})$");
            Assert.True(match.Success, vm.Nick);
            Assert.Contains(match.Groups[1].Value, words);
            Assert.Equal(vm.Nick, new SettingsStore(path).Load().Nick);
        }
        finally
        {
            File.Delete(path);
        }
    }
}

public class UpdateTests
{
    [Fact]
    public async Task CheckReturnsOnlyANewerVersion()
    {
        var shared = StandIn.Shared;
        var updates = new UpdateService();
        var newer = await updates.CheckAsync();
        // The version.txt of the shared server is the version expected from the check.
        Assert.Equal(File.ReadAllText(Path.Combine(StandIn.DataDir, "launcher", "version.txt")).Trim(), newer?.Version);

        // A second stand-in publishing the running version: nothing to update.
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "launcher"));
        // Publishing RosterVersion.Live.Version makes the offered version equal to the running
        // one, so CheckAsync must return null.
        File.WriteAllText(Path.Combine(dir, "launcher", "version.txt"), RosterVersion.Live.Version);
        File.WriteAllBytes(Path.Combine(dir, "launcher", "SolnoMex.exe"), [1]);
        using var same = StandInServer.Start(dir);
        try
        {
            Environment.SetEnvironmentVariable("SOLNOMEX_API_URL", same.BaseUrl);
            Assert.Null(await updates.CheckAsync());
        }
        finally
        {
            // Restores the shared URL so later tests, which run one at a time, reach the shared
            // server again.
            Environment.SetEnvironmentVariable("SOLNOMEX_API_URL", shared);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task DownloadWithAWrongHashFailsAndStartsNothing()
    {
        _ = StandIn.Shared;
        var updates = new UpdateService();
        var info = (await updates.CheckAsync())!;
        // The expected hash is replaced, so checking the downloaded bytes fails, and
        // DownloadAndApplyAsync must throw before anything is started.
        info.Sha256 = new string('0', 64);

        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAndApplyAsync(info, new Progress<double>()));
        // The failed download must not leave SolnoMex.exe in the SolnoMex-update temp folder.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "SolnoMex-update", "SolnoMex.exe")));
    }
}

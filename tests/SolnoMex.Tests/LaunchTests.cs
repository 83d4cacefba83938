/*
 * Tests SteamService, SteamPathResolver and GameLauncher against temporary folders. A Workshop
 * item counts as installed when a folder named by its id exists under the folder
 * SOLNOMEX_STEAM_CONTENT names. Steam libraries are read from a written libraryfolders.vdf, and
 * the game is a shell script that records its arguments. Each test makes its own folders with
 * TempDir, so the tests share no files.
 */
using SolnoMex.Models;
using SolnoMex.Services;
using Xunit;

namespace SolnoMex.Tests;

public class LaunchTests
{
    private static string TempDir()
    {
        // The Guid's N format gives 32 hex digits without hyphens, so each call names a fresh
        // folder under the system temp path.
        var dir = Path.Combine(Path.GetTempPath(), "solnomex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static SteamService StartSteam(string content)
    {
        // This is set first because SteamAPI.Init reads the variable when called and succeeds only
        // if it names an existing folder.
        Environment.SetEnvironmentVariable("SOLNOMEX_STEAM_CONTENT", content);
        var steam = new SteamService();
        Assert.True(steam.Initialize());
        return steam;
    }

    [Fact]
    public async Task EnsureModsReturnsInstalledFoldersInTheOrderGiven()
    {
        var content = TempDir();
        Directory.CreateDirectory(Path.Combine(content, "20"));
        Directory.CreateDirectory(Path.Combine(content, "10"));
        using var steam = StartSteam(content);

        var folders = await steam.EnsureModsAsync(
            [new WorkshopMod { Id = 20, Name = "B" }, new WorkshopMod { Id = 10, Name = "A" }],
            new Progress<ModProgress>());

        // The folders are requested as 20, then 10, and the expected list keeps that request order
        // rather than sorting by id.
        Assert.Equal([Path.Combine(content, "20"), Path.Combine(content, "10")], folders);
    }

    [Fact]
    public async Task EnsureModsWaitsForTheDownloadUntilCancelled()
    {
        using var steam = StartSteam(TempDir());
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));

        // Item 30 has no folder and GetItemDownloadInfo reports zero bytes, so the call keeps
        // waiting until the one-second token cancels. ThrowsAnyAsync also accepts
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => steam.EnsureModsAsync(
            [new WorkshopMod { Id = 30, Name = "C" }], new Progress<ModProgress>(), cancel.Token));
    }

    [Fact]
    public void ResolverFindsTheGameInASecondLibrary()
    {
        var steam = TempDir();
        var library = TempDir();
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        // Library 0 is the Steam folder itself and holds no game, and only library 1 has
        // steamapps/common/DayZ, so the resolver must read past the first entry.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{steam}\"\n\t}}\n" +
            $"\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{library}\"\n\t}}\n}}\n");
        Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", "DayZ"));
        var settings = new LauncherSettings { SteamPath = steam };

        new SteamPathResolver().Resolve(settings);

        Assert.Equal(Path.Combine(library, "steamapps", "common", "DayZ"), settings.GamePath);
        Assert.Equal(Path.Combine(library, "steamapps", "workshop", "content", "221100"), settings.WorkshopPath);
    }

    [Fact]
    public void ResolverThrowsWhenNoLibraryHoldsTheGame()
    {
        var settings = new LauncherSettings { SteamPath = TempDir() };

        // The Steam folder is empty and has no libraryfolders.vdf, so no library can hold the
        // game.
        Assert.Throws<InvalidOperationException>(() => new SteamPathResolver().Resolve(settings));
    }

    [Fact]
    public async Task LaunchStartsTheGameInItsFolderWithTheServerAndMods()
    {
        var game = TempDir();
        var exe = Path.Combine(game, "DayZ_BE.exe");
        // The script writes each argument on its own line to args.tmp and then renames it, so
        // args.txt appears only once complete. Because the path is relative, the file also shows
        // that the game folder was the working directory.
        File.WriteAllText(exe, "#!/bin/sh\nprintf '%s\\n' \"$@\" > args.tmp && mv args.tmp args.txt\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var settings = new LauncherSettings
        {
            Nick = "Tester One", GamePath = game, ServerPassword = "pw", WindowMode = true,
            Logs = "log dir", ExtraArgs = "-dologs",
        };

        new GameLauncher().Launch(settings, ["/mods/a", "/mods/b c"], "127.0.0.1", 2302);

        var output = Path.Combine(game, "args.txt");
        // Polls up to 100 times at 100 ms, about ten seconds, because the test does not wait on
        // the started process.
        for (var i = 0; i < 100 && !File.Exists(output); i++) await Task.Delay(100);
        // Spaces in the nick, in a mod path and in the log folder must stay inside a single
        // argument each. The -nosplash argument is expected even though no setting here asks for
        // it.
        Assert.Equal(
            ["-connect=127.0.0.1", "-port=2302", "-name=Tester One", "-password=pw", "-mod=/mods/a;/mods/b c",
             "-window", "-nosplash", "-logs=log dir", "-dologs"],
            File.ReadAllLines(output));
    }
}

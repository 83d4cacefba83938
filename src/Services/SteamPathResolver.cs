using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SolnoMex.Localization;
using SolnoMex.Models;

namespace SolnoMex.Services;

/// <summary>
/// Finds the Steam folder, the Steam library holding the game, and the game's Workshop folder.
/// </summary>
public sealed class SteamPathResolver
{
    private const string DayZAppId = "221100";
    private static readonly Regex LibraryPath = new("\"path\"\\s+\"([^\"]+)\"");

    /// <summary>
    /// Sets SteamPath, GamePath and WorkshopPath; throws when no library holds the game.
    /// </summary>
    public void Resolve(LauncherSettings settings)
    {
        var steam = Directory.Exists(settings.SteamPath) ? settings.SteamPath : ReadRegistry();
        if (steam != null)
        {
            foreach (var library in Libraries(steam))
            {
                var game = Path.Combine(library, "steamapps", "common", GameLauncher.GameName);
                if (!Directory.Exists(game)) continue;
                settings.SteamPath = steam;
                settings.GamePath = game;
                settings.WorkshopPath = Path.Combine(library, "steamapps", "workshop", "content", DayZAppId);
                return;
            }
        }

        throw new InvalidOperationException(Loc.Current[Loc.Current.MissingGameDir]);
    }

    private static string? ReadRegistry() =>
        OperatingSystem.IsWindows()
            ? Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Valve\Steam", "SteamPath", null) as string
            : null;

    /// <summary>Steam's own folder, then the "path" entries of steamapps/libraryfolders.vdf.</summary>
    private static IEnumerable<string> Libraries(string steam)
    {
        yield return steam;
        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(vdf)) yield break;
        foreach (Match match in LibraryPath.Matches(File.ReadAllText(vdf)))
            yield return match.Groups[1].Value.Replace(@"\\", @"\");
    }
}

using System.Collections.Generic;
namespace App.Mapping
{
    /// <summary>
    /// The English text table (Strings.En): every other language falls back to it, and a key it
    /// lacks shows as the key itself. It holds the texts of the keys the launcher's code and views
    /// look up; templates keep the {0} placeholders their callers fill.
    /// </summary>
    internal static class SecondaryMappings
    {
        public static readonly IReadOnlyDictionary<string, string> SecondaryLookup = new Dictionary<string, string>
        {
            ["launch.no_server"] = "Select a server first.",
            ["launch.connecting"] = "Connecting…",
            ["launch.pick_nick"] = "Choose a nickname of at least 4 characters in Settings.",
            ["launch.missing_game_dir"] = "The game folder was not found. Set it in Settings.",
            ["launch.fetching_mods"] = "Fetching the server's mod list…",
            ["launch.steam_failed"] = "Steam is not running or could not be started.",
            ["launch.launching"] = "Starting the game…",
            ["launch.waiting_game"] = "Waiting for the game window…",
            ["launch.playing"] = "In game",
            ["launch.game_not_started"] = "The game did not start.",
            ["launch.download_cancelled"] = "The download was cancelled.",
            ["launch.cdn_mod_failed"] = "These mods cannot be downloaded: {0}",
            ["launch.mod_ready"] = "{0} is ready ({1}/{2})",
            ["launch.mod_progress"] = "Downloading {0} ({1}/{2})",
            ["launch.pinging"] = "Waiting for the server to answer (attempt {0})…",
            ["update.available"] = "Updating the launcher to {0}…",
            ["update.restarting"] = "Restarting the launcher…",
            ["history.title"] = "The last {0} servers you joined",
            ["favorites.empty.title"] = "No favourites yet",
            ["favorites.empty.hint"] = "Star a server in the list to keep it here.",
            ["history.empty.title"] = "No history yet",
            ["history.empty.hint"] = "The servers you join appear here.",
            ["servers.select"] = "Select a server",
            ["app.version"] = "Version {0}",
            ["servers.showing"] = "Showing {0}–{1} of {2}",
            ["servers.page"] = "Page {0} of {1}",
            ["detail.mods.querying"] = "Reading the server's mods…",
            ["detail.mods.count"] = "{0} mods ({1} ms)",
            ["detail.mods.none"] = "No mods",
            ["detail.restart_in"] = "Restart in {0} min",
            ["detail.time.unknown"] = "unknown",
            ["time.just_now"] = "just now",
            ["time.minutes_ago"] = "{0} min ago",
            ["time.hours_ago"] = "{0} h ago",
            ["time.days_ago"] = "{0} days ago",
            ["settings.game_path_dialog"] = "Choose the game folder",
            ["cdn.timed_out"] = "The download of {0} timed out.",
            ["cdn.blocked"] = "The download of {0} was refused.",
            ["cdn.missing_file"] = "A file of {0} is missing on the server.",
            ["cdn.download_failed"] = "{0} could not be downloaded.",
            ["cdn.path_error"] = "A mod file points outside its folder.",
            ["direct.invalid"] = "Enter the address as host:port.",
        };
    }
}

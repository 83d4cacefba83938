/*
 * Holds localization keys, language codes and folder names as constants for other code to pass
 * along. AppLoc turns keys into text by indexing Loc.Current on each read, so it always returns
 * the text of the language that is current at that moment.
 */
namespace SolnoMex.Localization;

/// <summary>Keys of the server details texts.</summary>
public static class I18nKeys
{
    public const string DetailModsQuerying = "detail.mods.querying";
    public const string DetailModsCount = "detail.mods.count";
    public const string DetailModsNone = "detail.mods.none";
    public const string DetailRestartIn = "detail.restart_in";
    public const string DetailTimeUnknown = "detail.time.unknown";
    public const string JustNow = "time.just_now";
    public const string MinutesAgo = "time.minutes_ago";
    public const string HoursAgo = "time.hours_ago";
    public const string DaysAgo = "time.days_ago";
}

/// <summary>
/// The nested class makes the key read as LocKeys.Settings.GamePathDialogTitle.
/// </summary>
public static class LocKeys
{
    public static class Settings
    {
        public const string GamePathDialogTitle = "settings.game_path_dialog";
    }
}

/// <summary>The mod download's texts, looked up in the current language.</summary>
public static class AppLoc
{
    /// <summary>
    /// These properties have expression bodies and are not cached, so a change of
    /// Loc.Current.Language shows up on the next read without rebuilding anything.
    /// </summary>
    public static string MessageTimedOut => Loc.Current["cdn.timed_out"];
    public static string MessageBlocked => Loc.Current["cdn.blocked"];
    public static string MessageMissingFile => Loc.Current["cdn.missing_file"];
    public static string MessageDownloadFailed => Loc.Current["cdn.download_failed"];
    public static string ProgressPathError => Loc.Current["cdn.path_error"];
}

/// <summary>Folder names under LocalApplicationData.</summary>
public static class UiText
{
    public const string ApiApp = "SolnoMex";
    public const string ApiMods = "mods";
}

/// <summary>The codes of the settings page's two language buttons.</summary>
public static class LanguageCatalog
{
    public const string Russian = "ru";
    public const string English = "en";
}

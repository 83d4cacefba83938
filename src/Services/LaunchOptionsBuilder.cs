using System.IO;
using SolnoMex.Models;

namespace SolnoMex.Services;

/// <summary>The game's command line from the launcher settings, the mods and the server.</summary>
public static class LaunchOptionsBuilder
{
    /// <summary>The game's own log folder, shown while no log setting is stored.</summary>
    public static string DefaultLogDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), GameLauncher.GameName);

    public static string Build(LauncherSettings settings, IReadOnlyList<string> mods, string ip, int port)
    {
        var args = new List<string> { $"-connect={ip}", $"-port={port}", Quote("-name=" + settings.Nick) };
        if (!string.IsNullOrEmpty(settings.ServerPassword)) args.Add(Quote("-password=" + settings.ServerPassword));
        if (mods.Count > 0) args.Add(Quote("-mod=" + string.Join(';', mods)));
        if (settings.WindowMode) args.Add("-window");
        if (settings.NoSplash) args.Add("-nosplash");
        if (settings.SkipIntro) args.Add("-skipIntro");
        if (settings.NoPause) args.Add("-noPause");
        if (settings.FilePatching) args.Add("-filePatching");
        if (settings.NewErrorsAreWarnings) args.Add("-newErrorsAreWarnings=1");
        if (!string.IsNullOrEmpty(settings.ProfilesPath)) args.Add(Quote("-profiles=" + settings.ProfilesPath));
        // The stored log value is passed through; with none stored, the default folder is used.
        args.Add(Quote("-logs=" + (settings.Logs ?? DefaultLogDir)));
        if (!string.IsNullOrWhiteSpace(settings.ExtraArgs)) args.Add(settings.ExtraArgs);
        return string.Join(' ', args);
    }

    private static string Quote(string arg) => $"\"{arg}\"";
}

using System.Diagnostics;
using System.IO;
using SolnoMex.Models;

namespace SolnoMex.Services;

/// <summary>Starts the game with the server's address and mods.</summary>
public sealed class GameLauncher
{
    /// <summary>The BattlEye starter.</summary>
    public const string ProcessName = "DayZ_BE";
    public const string GameName = "DayZ";
    /// <summary>The 64-bit game executable, started directly when BattlEye is skipped.</summary>
    public const string X64ProcessName = "DayZ_x64";

    public void Launch(LauncherSettings settings, IReadOnlyList<string> mods, string ip, int port)
    {
        var exe = (settings.SkipBattlEye ? X64ProcessName : ProcessName) + ".exe";
        var info = new ProcessStartInfo(Path.Combine(settings.GamePath, exe),
                                        LaunchOptionsBuilder.Build(settings, mods, ip, port))
        {
            WorkingDirectory = settings.GamePath,
            UseShellExecute = settings.RunAsAdmin,
            Verb = settings.RunAsAdmin ? "runas" : string.Empty,
        };
        Process.Start(info)?.Dispose();
    }
}

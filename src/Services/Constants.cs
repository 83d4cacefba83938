using App.Mapping;

namespace SolnoMex.Services;

public static class Constants
{
    /// <summary>The server list's sort by player count.</summary>
    public const string ServerSortPlayers = "players";
}

public static class AppConfig
{
    /// <summary>Query ports tried after the advertised one: DayZ's default.</summary>
    public static readonly int[] FallbackQueryPorts = [27016];
}

public static class Consts
{
    /// <summary>The launcher's site, on the launcher API's host.</summary>
    public static string Site => Branding.MasterServerBaseUrl;
}

public static class LauncherVersion
{
    /// <summary>The server mod catalog of the launcher API.</summary>
    public static string ModsEndpoint => Branding.MasterServerBaseUrl + "/api/v1/mods";

    /// <summary>The launcher's key for the catalog, sent as server_key.</summary>
    public const string ModsServerKey = "solnomex-launcher";

    /// <summary>The launcher's latest version and its file.</summary>
    public static string Endpoint => Branding.MasterServerBaseUrl + "/api/v1/launcher";
}

/// <summary>The running launcher's version, the assembly's.</summary>
public sealed class RosterVersion
{
    public static RosterVersion Live { get; } = new();

    public string Version { get; } = typeof(RosterVersion).Assembly.GetName().Version!.ToString(3);
}

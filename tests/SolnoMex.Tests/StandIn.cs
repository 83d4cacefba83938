using LauncherApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolnoMex.Tests;

/// <summary>
/// The launcher API stand-in (stubs/LauncherApi), started once in-process on a free loopback port
/// with its shipped data; the launcher's clients reach it through SOLNOMEX_API_URL and
/// SOLNOMEX_STEAM_API_URL.
/// </summary>
public static class StandIn
{
    private static readonly Lazy<string> Url = new(() =>
    {
        var server = StandInServer.Start(DataDir);
        Environment.SetEnvironmentVariable("SOLNOMEX_API_URL", server.BaseUrl);
        Environment.SetEnvironmentVariable("SOLNOMEX_STEAM_API_URL", server.BaseUrl);
        return server.BaseUrl;
    });

    /// <summary>The shared stand-in's base URL; starts it on first use.</summary>
    public static string Shared => Url.Value;

    /// <summary>The stand-in's shipped data folder, copied beside the tests.</summary>
    public static string DataDir => Path.Combine(AppContext.BaseDirectory, "data");
}

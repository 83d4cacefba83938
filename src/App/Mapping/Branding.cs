namespace App.Mapping
{
    /// <summary>
    /// Where the launcher API is and how the launcher names itself to it. The address is a setting:
    /// SOLNOMEX_API_URL, else the stand-in's own loopback address (stubs/LauncherApi).
    /// </summary>
    public static class Branding
    {
        public static string MasterServerBaseUrl =>
            (Environment.GetEnvironmentVariable("SOLNOMEX_API_URL") ?? "http://127.0.0.1:8787").TrimEnd('/');

        public static string UserAgent => "SolnoMex/" + SolnoMex.Services.RosterVersion.Live.Version;

        public const string MasterServerDownMessage = "The server list is not available";
    }
}

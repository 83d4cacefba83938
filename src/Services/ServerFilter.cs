namespace SolnoMex.Services;

/// <summary>
/// One server-browser filter selection.
/// </summary>
public sealed class ServerFilter
{
    /// <summary>Name-substring search; null when empty.</summary>
    public string? Query { get; set; }

    /// <summary>Selected map code ("dsc"); null = all maps.</summary>
    public string? Map { get; set; }

    /// <summary>Selected version string; null = all versions.</summary>
    public string? Version { get; set; }

    /// <summary>Modded radio; null = either.</summary>
    public bool? Modded { get; set; }

    /// <summary>Player-count tier: "empty", "low-mid", "full", "featured".</summary>
    public string? Occupancy { get; set; }

    /// <summary>Featured threshold (>= N players).</summary>
    public int? MinPlayers { get; set; }

    /// <summary>
    /// Each flag narrows the list only when true; false means no restriction rather than requiring
    /// servers without the feature.
    /// </summary>
    public bool BattlEye { get; set; }
    public bool FirstPerson { get; set; }
    public bool PrivateHive { get; set; }
    public bool Whitelist { get; set; }

    /// <summary>players_desc | name_asc | queue_desc.</summary>
    public string Sort { get; set; } = Constants.ServerSortPlayers;

    /// <summary>
    /// Shallow copy is enough because every field is a string, bool, nullable value or int, so the
    /// copy can be edited without touching the original filter.
    /// </summary>
    public ServerFilter Clone() => (ServerFilter)MemberwiseClone();
}

using System.Text.Json.Serialization;
using SolnoMex.Mvvm;

namespace SolnoMex.Models
{
    /// <summary>
    /// One server of the server list, as the list API sends it (snake_case fields), plus the
    /// launcher's own local state.
    /// </summary>
    public sealed class MasterServer : ObservableObject
    {
        /// <summary>"ip:game_port", the key favourites and history are kept under.</summary>
        [JsonPropertyName("addr")] public string Addr { get; set; } = string.Empty;
        [JsonPropertyName("ip")] public string Ip { get; set; } = string.Empty;
        [JsonPropertyName("game_port")] public int GamePort { get; set; }
        [JsonPropertyName("query_port")] public int QueryPort { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
        /// <summary>Map code, e.g. "chernarusplus".</summary>
        [JsonPropertyName("map")] public string Map { get; set; } = string.Empty;
        /// <summary>The map's display name.</summary>
        [JsonPropertyName("map_name")] public string MapLabel { get; set; } = string.Empty;
        [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
        [JsonPropertyName("players")] public int Players { get; set; }
        [JsonPropertyName("max_players")] public int MaxPlayers { get; set; }
        /// <summary>Unix seconds; null when the list does not know.</summary>
        [JsonPropertyName("first_seen")] public long? FirstSeen { get; set; }
        [JsonPropertyName("last_seen")] public long? LastSeen { get; set; }
        /// <summary>Seconds until the next restart; 0 or less when unknown.</summary>
        [JsonPropertyName("time_left")] public int TimeLeft { get; set; }

        private bool _isFavorite;
        /// <summary>Local only: the list API never sends it.</summary>
        [JsonIgnore]
        public bool IsFavorite { get => _isFavorite; set => SetProperty(ref _isFavorite, value); }

        /// <summary>
        /// Local only: set for a direct connection, the user's enabled mod folders replace the
        /// server's catalog.
        /// </summary>
        [JsonIgnore]
        public IReadOnlyList<string>? LocalModPaths { get; set; }
    }

    public sealed class MasterServerPage
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("total")] public int Total { get; set; }
        [JsonPropertyName("returned")] public int Returned { get; set; }
        [JsonPropertyName("offset")] public int Offset { get; set; }
        [JsonPropertyName("servers")] public List<MasterServer> Servers { get; set; } = [];
    }
}

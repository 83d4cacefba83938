/*
 * Data shape of the facets reply, read by System.Text.Json through the JsonPropertyName names.
 * Each map entry and each version entry carries a server count and a player count.
 */
using System.Text.Json.Serialization;

namespace SolnoMex.Models
{
    /// <summary>The facets call: server and player counts per map and per version.</summary>
    public sealed class FacetsResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        /// <summary>
        /// Both lists start empty, so a reply that leaves the field out gives an empty list.
        /// </summary>
        [JsonPropertyName("maps")] public List<MapCount> Maps { get; set; } = [];
        [JsonPropertyName("versions")] public List<VersionCount> Versions { get; set; } = [];

        public sealed class MapCount
        {
            [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
            /// <summary>
            /// Label is nullable, while Name defaults to empty.
            /// </summary>
            [JsonPropertyName("label")] public string? Label { get; set; }
            [JsonPropertyName("servers")] public int Servers { get; set; }
            [JsonPropertyName("players")] public int Players { get; set; }
        }

        public sealed class VersionCount
        {
            [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
            [JsonPropertyName("servers")] public int Servers { get; set; }
            [JsonPropertyName("players")] public int Players { get; set; }
        }
    }
}

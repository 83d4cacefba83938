using System.Text.Json.Serialization;

namespace SolnoMex.Models
{
    /// <summary>A newer launcher build, as the launcher API describes it.</summary>
    public sealed class UpdateInfo
    {
        [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
        [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = string.Empty;
    }
}

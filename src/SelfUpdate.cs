/*
 * Holds an update manifest read from JSON, with each property bound to a lowercase key. When a key
 * is absent, the strings stay empty and the notes list stays empty rather than null.
 */
using System.Text.Json.Serialization;

namespace ValvoLor;

/// <summary>Манифест обновления приложения.</summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";
    [JsonPropertyName("url")]
    public string Url { get; set; } = "";
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
    [JsonPropertyName("size")]
    public long Size { get; set; }
    [JsonPropertyName("date")]
    public string Date { get; set; } = "";
    [JsonPropertyName("notes")]
    public List<string> Notes { get; set; } = [];
}

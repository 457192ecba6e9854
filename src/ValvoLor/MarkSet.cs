using System.Text.Json.Serialization;

namespace ValvoLor;

/// <summary>Пометки файла в виде для JSON.</summary>
public sealed class MarkSet
{
    [JsonPropertyName("marks")] public List<MarkData> Marks { get; set; } = [];
}

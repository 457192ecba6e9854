using System.Text.Json.Serialization;

namespace ValvoLor;

/// <summary>Пометки файла в виде для JSON.</summary>
public sealed class MarkSet
{
    /// <summary>
    /// The JSON key is fixed by the attribute, so renaming the C# member does not change the file
    /// format.
    /// </summary>
    [JsonPropertyName("marks")] public List<MarkData> Marks { get; set; } = [];
}

/// <summary>Цветная пометка на тексте сцены (с заметкой) для соавторов.</summary>
public sealed class MarkData
{
    /// <summary>
    /// Create fills this with 10 hex chars from a new GUID.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    /// <summary>Номер абзаца, начало и длина выделения в нём.</summary>
    [JsonPropertyName("block")] public int Block { get; set; }
    [JsonPropertyName("start")] public int Start { get; set; }
    /// <summary>
    /// This is the full selection length, which may exceed Quote.Length.
    /// </summary>
    [JsonPropertyName("length")] public int Length { get; set; }
    /// <summary>Выделенный текст (до 200 знаков): по нему пометку находят после правок.</summary>
    [JsonPropertyName("quote")] public string Quote { get; set; } = "";
    [JsonPropertyName("note")] public string Note { get; set; } = "";
    /// <summary>Номер цвета в <see cref="MarkPalette.Colors"/>.</summary>
    [JsonPropertyName("color")] public int Color { get; set; }
    [JsonPropertyName("at")] public DateTime At { get; set; }
}

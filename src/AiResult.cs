/*
 * Holds one AI analysis result with its texts, flags and findings; each finding points to scenes
 * by 1-based number, which SceneAt resolves against SceneIds.
 */
using System.Text.Json.Serialization;
namespace ValvoLor;
public sealed class AiResult
{
    public string SceneId { get; set; } = "";
    public List<string> SceneIds { get; set; } = new();
    public AiKind Kind { get; set; }
    public string Summary { get; set; } = "";
    public bool Cut { get; set; }
    public List<string> Strengths { get; set; } = new();
    public List<AiFinding> Findings { get; set; } = new();
    public string Logline { get; set; } = "";
    public string Tagline { get; set; } = "";
    public string Genre { get; set; } = "";
    public string Synopsis { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// With three ids, 1 gives SceneIds[0] and 3 gives SceneIds[2]; 0 or 4 give null instead of
    /// throwing.
    /// </summary>
    public string? SceneAt(int number) => number < 1 || number > SceneIds.Count ? null : SceneIds[number - 1];
}
/// <summary>
/// The JSON names bind each finding's lowercase keys; Scenes holds the 1-based numbers that are
/// read back through SceneAt.
/// </summary>
public sealed class AiFinding
{
    [JsonPropertyName("topic")] public string Topic { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("detail")] public string Detail { get; set; } = "";
    [JsonPropertyName("quote")] public string Quote { get; set; } = "";
    [JsonPropertyName("scenes")] public List<int> Scenes { get; set; } = new();
    [JsonPropertyName("priority")] public string Priority { get; set; } = "";
}

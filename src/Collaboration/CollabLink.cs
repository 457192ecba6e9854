using System.Text.Json.Serialization;

namespace ValvoLor;

/// <summary>
/// Связь проекта с комнатой соавторов; хранится в самом проекте (<see cref="ProjectData.Collab"/>).
/// Комната, приглашение и ключ — Base64Url 16, 16 и 32 байт (<see cref="CollabCrypto.MakeCode"/>).
/// </summary>
public sealed class CollabLink
{
    public string RoomId { get; set; } = "";
    public string Invite { get; set; } = "";
    public string Key { get; set; } = "";
    /// <summary>owner или writer — как его называет сервер.</summary>
    public string Role { get; set; } = "writer";
    /// <summary>
    /// LastRev is the room revision that the next pull resumes from. It only ever grows.
    /// </summary>
    public long LastRev { get; set; }
    public long MarksRev { get; set; }
    /// <summary>Ключ куска → ревизия на сервере.</summary>
    public Dictionary<string, long> ItemRevs { get; set; } = new();
    /// <summary>Ключ куска → хэш отправленного текста.</summary>
    public Dictionary<string, string> SyncedHashes { get; set; } = new();
    /// <summary>Сцена → участник → его пометки.</summary>
    public Dictionary<string, Dictionary<string, List<MarkData>>> Marks { get; set; } = new();

    /// <summary>Код приглашения; пустой, пока частей ссылки не хватает.</summary>
    [JsonIgnore]
    public string Code
    {
        get
        {
            // Missing or malformed parts give an empty code instead of an exception. Since Code is
            // ignored by JSON, it is never stored.
            try { return CollabCrypto.MakeCode(this); }
            catch (Exception ex) when (ex is CollabException or FormatException) { return ""; }
        }
    }
}

/*
 * Defines the JSON data shapes for a shared editing room: members, revisioned items, locks, chat
 * messages and marks. One reply envelope carries whichever of these a response holds, and a typed
 * exception carries an error code. Every property is bound to a lowercase wire name through
 * JsonPropertyName, so renaming a C# property leaves the JSON unchanged. Strings default to empty
 * and lists to new instances, so a field missing from the JSON stays empty rather than null; only
 * the nullable ones stay null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValvoLor;

public sealed class CollabException : Exception
{
    /// <summary>
    /// Machine-readable code kept apart from the human message, so callers can branch on it without
    /// parsing text.
    /// </summary>
    public string Code { get; }

    public CollabException(string code, string message) : base(message)
    {
        Code = code;
    }
}

public sealed class CollabMember
{
    [JsonPropertyName("id")]
    public int Id { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("role")]
    public string Role { get; set; } = "writer";
    [JsonPropertyName("color")]
    public int Color { get; set; }
    [JsonPropertyName("title")]
    public string Title { get; set; } = "";
    [JsonPropertyName("online")]
    public bool Online { get; set; }
    [JsonPropertyName("me")]
    public bool Me { get; set; }
}

public sealed class CollabItem
{
    [JsonPropertyName("rev")]
    public long Rev { get; set; }
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";
    [JsonPropertyName("data")]
    public string Data { get; set; } = "";
    [JsonPropertyName("deleted")]
    public bool Deleted { get; set; }
    [JsonPropertyName("author")]
    public int Author { get; set; }
    /// <summary>
    /// Unlike the other strings here, Reason stays null when the field is absent.
    /// </summary>
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}

public sealed class CollabLock
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";
    [JsonPropertyName("user")]
    public int User { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
}

public sealed class CollabReply
{
    /// <summary>
    /// Ok is false when absent, so a reply without the field reads as a failure.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }
    [JsonPropertyName("error")]
    public string? Error { get; set; }
    [JsonPropertyName("message")]
    public string? Message { get; set; }
    [JsonPropertyName("room")]
    public string? Room { get; set; }
    [JsonPropertyName("invite")]
    public string? Invite { get; set; }
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    /// <summary>
    /// Rev and Id are long here, while member and author ids are int.
    /// </summary>
    [JsonPropertyName("rev")]
    public long Rev { get; set; }
    [JsonPropertyName("more")]
    public bool More { get; set; }
    [JsonPropertyName("role")]
    public string? Role { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }
    [JsonPropertyName("id")]
    public long Id { get; set; }

    /// <summary>
    /// All six lists start as empty instances, so iterating an omitted list needs no null check.
    /// </summary>
    [JsonPropertyName("items")]
    public List<CollabItem> Items { get; set; } = new();
    [JsonPropertyName("marks")]
    public List<CollabMarkItem> Marks { get; set; } = new();
    [JsonPropertyName("members")]
    public List<CollabMember> Members { get; set; } = new();
    [JsonPropertyName("locks")]
    public List<CollabLock> Locks { get; set; } = new();

    [JsonPropertyName("accepted")]
    public List<CollabItem> Accepted { get; set; } = new();
    [JsonPropertyName("conflicts")]
    public List<CollabItem> Conflicts { get; set; } = new();
    [JsonPropertyName("messages")]
    public List<CollabChatItem> Messages { get; set; } = new();
}

public sealed class CollabChatItem
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("user")] public int User { get; set; }
    /// <summary>
    /// System.Text.Json sets the Kind of At from the text: a trailing Z gives Utc, an offset gives
    /// Local, and no offset gives Unspecified.
    /// </summary>
    [JsonPropertyName("at")] public DateTime At { get; set; }
    [JsonPropertyName("data")] public string Data { get; set; } = "";
}

public sealed class CollabMarkItem
{
    [JsonPropertyName("user")] public int User { get; set; }
    [JsonPropertyName("scene")] public string Scene { get; set; } = "";
    [JsonPropertyName("data")] public string Data { get; set; } = "";
    /// <summary>
    /// Rev is long, the same width as CollabItem.Rev.
    /// </summary>
    [JsonPropertyName("rev")] public long Rev { get; set; }
}

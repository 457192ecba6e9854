using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ValvoLor;

/// <summary>
/// Вычисляет, какие части проекта отправить на сервер, и применяет присланные. Проект делится на куски по ключам meta, order и scene:id.
/// </summary>
public static class CollabEngine
{
    /// <summary>Локальные поля проекта: сетевой код их не трогает и не шлёт.</summary>
    private static readonly HashSet<string> LocalOnly = new(StringComparer.Ordinal)
        { nameof(ProjectData.Scenes), nameof(ProjectData.DeletedScenes), nameof(ProjectData.Collab), "ProjectId", nameof(ProjectData.EditLocked), "PrivateModeEnabled" };

    /// <summary>
    /// Hashes compare this exact output, so any change to these options alters every hash and makes
    /// every piece look changed. The relaxed encoder leaves non-ASCII text such as Cyrillic
    /// unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public const string Meta = "meta";
    public const string Order = "order";
    public const string ScenePrefix = "scene:";

    public static string SceneKey(string id) => ScenePrefix + id;

    /// <summary>Отпечаток куска: по нему сравнивают содержание с прошлым отправленным, не храня все куски подряд.</summary>
    public static string Hash(string json) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).Substring(0, 32);

    public static string MetaJson(ProjectData p)
    {
        // Relies on JSON names being equal to C# property names, which holds while Json sets no
        // naming policy. LocalOnly is matched against those names.
        JsonObject obj = JsonSerializer.SerializeToNode(p, Json)!.AsObject();
        foreach (string local in LocalOnly)
        {
            obj.Remove(local);
        }
        return obj.ToJsonString(Json);
    }

    public static string OrderJson(ProjectData p) => JsonSerializer.Serialize(p.Scenes.Select(s => s.Id).ToList(), Json);

    public static string SceneJson(SceneData s) => JsonSerializer.Serialize(s, Json);

    /// <summary>Всё состояние проекта в том виде, как оно видно другим. Не проверяет, кто что держит; этим занимается LocalChanges.</summary>
    public static Dictionary<string, string> Snapshot(ProjectData p)
    {
        Dictionary<string, string> snap = new(StringComparer.Ordinal)
        {
            [Meta] = MetaJson(p),
            [Order] = OrderJson(p),
        };
        foreach (SceneData s in p.Scenes)
        {
            snap[SceneKey(s.Id)] = SceneJson(s);
        }
        return snap;
    }

    /// <summary>Локальные изменения после последней сверки. Сцену, уже известную серверу, отправляет и удаляет только тот, кто её держит.</summary>
    public static List<Change> LocalChanges(ProjectData p, CollabLink link, ISet<string> held)
    {
        Dictionary<string, string> now = Snapshot(p);
        List<Change> result = [];

        foreach (var (key, json) in now)
        {
            // Unchanged since the last sync, so skip it.
            if (link.SyncedHashes.TryGetValue(key, out string? done) && done == Hash(json))
            {
                continue;
            }
            // Сцена, которая уже есть на сервере, без удержания не отправляется.
            if (key.StartsWith(ScenePrefix, StringComparison.Ordinal) && link.ItemRevs.ContainsKey(key) && !held.Contains(key))
            {
                continue;
            }
            // Meta, order and scenes the server has no revision for yet are sent without any hold.
            result.Add(new Change(key, json, false));
        }
        // A deletion is a scene that has a revision and a synced hash but is no longer in the
        // project. Unheld deletions are neither sent nor dropped from link, so they come up again
        // on the next call.
        foreach (string key in link.ItemRevs.Keys.Where(k => k.StartsWith(ScenePrefix, StringComparison.Ordinal) && !now.ContainsKey(k) && link.SyncedHashes.ContainsKey(k)).ToList())
        {
            // Удаление сцены отправляет только её держатель.
            if (held.Contains(key))
            {
                // An empty JSON string marks the deletion.
                result.Add(new Change(key, "", true));
            }
        }
        return result;
    }

    /// <summary>Копирует значения открытых свойств, кроме перечисленных в skip и помеченных JsonIgnore. Объект остаётся тем же, поэтому всё, что на него ссылается, видит новые значения.</summary>
    private static void CopyInto<T>(T target, T source, ISet<string>? skip = null)
    {
        // Reads typeof(T), the static type, so properties declared only on a subclass are not
        // copied.
        foreach (PropertyInfo prop in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // JsonIgnore properties are skipped because the deserialized source never received
            // them and would overwrite them with defaults.
            if (!prop.CanRead || !prop.CanWrite || prop.GetIndexParameters().Length > 0 || prop.GetCustomAttribute<JsonIgnoreAttribute>() != null || skip != null && skip.Contains(prop.Name))
            {
                continue;
            }
            // References are assigned, not cloned, so target takes over the source's lists and
            // objects.
            prop.SetValue(target, prop.GetValue(source));
        }
    }

    /// <summary>Применяет куски, пришедшие от других, к текущему проекту.</summary>
    public static Applied ApplyRemote(ProjectData p, IEnumerable<(string key, string? json, bool deleted)> items)
    {
        Applied res = new();
        // If several order pieces arrive, the last one wins. It is applied after the loop so that
        // scenes added in this same batch can be placed.
        List<string>? order = null;
        foreach ((string key, string? json, bool deleted) in items)
        {
            if (key == Meta && json != null)
            {
                // Malformed JSON throws out of this method, and items earlier in the batch stay
                // applied.
                ProjectData? meta = JsonSerializer.Deserialize<ProjectData>(json, Json);
                if (meta != null)
                {
                    // Локальные поля, в том числе Scenes, не трогаются: иначе сцены, пришедшие раньше описания проекта, пропали бы.
                    CopyInto(p, meta, LocalOnly);
                    res.MetaChanged = true;
                }
            }
            else if (key == Order && json != null)
            {
                order = JsonSerializer.Deserialize<List<string>>(json, Json);  // неизвестные идентификаторы пропускает Reorder
            }
            else if (key.StartsWith(ScenePrefix, StringComparison.Ordinal))
            {
                string id = key[ScenePrefix.Length..];
                SceneData? existing = p.Scenes.FirstOrDefault(s => s.Id == id);
                if (deleted)
                {
                    // Deleting a scene that is not here is ignored.
                    if (existing != null)
                    {
                        p.Scenes.Remove(existing);
                        res.ScenesRemoved.Add(id);
                    }
                }
                else if (json != null)
                {
                    SceneData? scene = JsonSerializer.Deserialize<SceneData>(json, Json);
                    if (scene != null)
                    {
                        scene.Id = id;  // идентификатор берётся из ключа куска
                        if (existing != null)
                        {
                            // The scene is updated in place so that bindings and references to it
                            // stay valid.
                            CopyInto(existing, scene);
                        }
                        else
                        {
                            p.Scenes.Add(scene);
                        }
                        res.ScenesChanged.Add(id);
                    }
                }
            }
        }
        if (order != null)
        {
            res.OrderChanged = Reorder(p.Scenes, order) || res.OrderChanged;
        }
        return res;
    }

    /// <summary>Ставит сцены в присланном порядке; сцены, которых в нём нет, сохраняют место относительно соседей. Возвращает, изменился ли порядок.</summary>
    public static bool Reorder(ObservableCollection<SceneData> scenes, IList<string> order)
    {
        // Scene ids must be unique, because ToDictionary throws on a duplicate.
        Dictionary<string, SceneData> map = scenes.ToDictionary(s => s.Id, StringComparer.Ordinal);
        // Unknown ids and repeats in the received order are dropped.
        List<string> target = order.Where(map.ContainsKey).Distinct().ToList();
        foreach (string id in scenes.Select(s => s.Id))
        {
            if (!target.Contains(id))
            {
                // Сцена встаёт после ближайшей предыдущей из нового порядка, а если такой нет — в начало.
                string? before = null;
                for (int i = scenes.IndexOf(map[id]) - 1; i >= 0; i--)
                {
                    if (target.Contains(scenes[i].Id))
                    {
                        before = scenes[i].Id;
                        break;
                    }
                }
                // Example: scenes A,B,C,D with order [C,A]. B follows A, giving [C,A,B]; then D
                // follows C, giving [C,D,A,B].
                target.Insert(before == null ? 0 : target.IndexOf(before) + 1, id);
            }
        }
        // If the order is the same, nothing is moved and no change is reported.
        if (target.SequenceEqual(scenes.Select(s => s.Id)))
        {
            return false;
        }
        // Items before i are already final, so each found index is at least i. Move shifts items
        // in place and raises move notifications rather than a reset.
        for (int i = 0; i < target.Count; i++)
        {
            int at = scenes.IndexOf(map[target[i]]);
            if (at != i)
            {
                scenes.Move(at, i);
            }
        }
        return true;
    }

    /// <summary>Изменение для отправки на сервер: ключ куска, его JSON и признак удаления.</summary>
    public sealed record Change(string Key, string? Json, bool Deleted);

    /// <summary>Чем закончилось применение присланных кусков: что изменилось в проекте.</summary>
    public sealed class Applied
    {
        public bool MetaChanged { get; set; }
        public bool OrderChanged { get; set; }
        public HashSet<string> ScenesChanged { get; } = new(StringComparer.Ordinal);
        public HashSet<string> ScenesRemoved { get; } = new(StringComparer.Ordinal);
    }
}

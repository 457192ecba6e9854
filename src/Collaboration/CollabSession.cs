using System.Net.Http;
using System.Text.Json;

namespace ValvoLor;

/// <summary>
/// Совместная работа: этот класс держит связь с комнатой и синхронизирует
/// проект с соавторами. Вся логика слияния — в CollabEngine; здесь только
/// сеть, очередь запросов и состояние.
/// </summary>
public sealed class CollabSession
{
    /// <summary>Максимальный объём одной отправки; больше идёт следующей.</summary>
    private const long PushBytes = 2 * 1024 * 1024;

    /// <summary>Проект, с которым работает сессия.</summary>
    public ProjectData Project { get; private set; }

    /// <summary>
    /// Меняет проект сессии, сохраняя связь с комнатой: новый проект получает
    /// ту же связь, что была у прежнего.
    /// </summary>
    public void Rebind(ProjectData project)
    {
        // The new project shares the same link instance, so revisions, hashes and marks carry
        // over.
        project.Collab = Link;
        Project = project;
    }

    /// <summary>Связь комнаты с проектом; она хранится в самом проекте.</summary>
    public CollabLink Link => Project.Collab;

    /// <summary>
    /// Идентификатор сцены, чья отправленная правка проиграла конфликт
    /// соавтору при последней синхронизации.
    /// </summary>
    public string LostWork { get; private set; }

    /// <summary>Выполняет изменение проекта; по умолчанию сразу, окно может направить его в свой поток.</summary>
    public Action<Action> Mutate { get; set; } = change => change();

    /// <summary>Применяет удалённые изменения к проекту через Mutate.</summary>
    private CollabEngine.Applied Apply(List<(string Key, string Data, bool Deleted)> items)
    {
        // With nothing to apply, Mutate is not called at all.
        if (items.Count == 0) return new CollabEngine.Applied();
        CollabEngine.Applied applied = null;
        // applied is set inside the callback, so Mutate must run the change before returning.
        // Otherwise null comes back.
        Mutate(() => applied = CollabEngine.ApplyRemote(Project, items));
        return applied;
    }

    /// <summary>Участники комнаты по последнему опросу.</summary>
    public List<CollabMember> Members { get; private set; } = [];

    /// <summary>Замки комнаты по последнему опросу.</summary>
    public List<CollabLock> Locks { get; private set; } = [];

    /// <summary>Замки, которыми владеет этот участник.</summary>
    public HashSet<string> Held { get; } = new(StringComparer.Ordinal);

    /// <summary>Опрос, отправка и захват замков не идут параллельно: иначе ответы перепутаются.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CollabSession(ProjectData project)
    {
        if (project.Collab == null) throw new ArgumentException("not shared");
        Project = project;
    }

    /// <summary>Замок, поставленный другим участником: сцену менять нельзя.</summary>
    public CollabLock LockedByOther(string sceneId) =>
        Locks.FirstOrDefault(l => l.Key == CollabEngine.SceneKey(sceneId) && !Members.Any(m => m.Me && m.Id == l.User));

    /// <summary>
    /// Открывает совместный доступ к проекту: создаёт комнату на сервере,
    /// помечает проект как общий с новым ключом шифрования и отправляет его.
    /// </summary>
    public static async Task<CollabSession> ShareAsync(ProjectData project, string editingSceneId, CancellationToken token)
    {
        CollabReply reply = await CollabClient.CreateAsync(token);
        project.Collab = new CollabLink
        {
            RoomId = reply.Room,
            Invite = reply.Invite,
            Key = CollabCrypto.NewKey(),
            Role = "owner",
        };
        CollabSession session = new(project);
        // The scene being edited is held before the first sync, so its first push asks for the
        // lock.
        if (editingSceneId != null) session.Held.Add(CollabEngine.SceneKey(editingSceneId)); // сцена уже в правке
        await session.SyncAsync(token);
        return session;
    }

    /// <summary>
    /// Вступает в проект по коду приглашения и загружает его содержимое.
    /// Если в комнате ещё нет сцен, вступление прерывается с ошибкой.
    /// </summary>
    public static async Task<CollabSession> JoinAsync(string code, CancellationToken token)
    {
        (string room, string invite, string key) = CollabCrypto.ReadCode(code);
        await CollabClient.JoinAsync(room, invite, token);
        ProjectData project = new()
        {
            Title = "Совместный проект",
            Collab = new CollabLink { RoomId = room, Invite = invite, Key = key, Role = "writer" },
        };
        // Scenes are cleared so that only pulled scenes remain. The empty check below then means
        // the room had none.
        project.Scenes.Clear();
        CollabSession session = new(project);
        await session.PullAllAsync(token);
        if (project.Scenes.Count == 0)
            throw new CollabException("empty", "Совместный проект пока пуст: автор ещё не отправил сцены. Попробуйте через минуту.");
        // У локальной копии свой идентификатор проекта.
        project.ProjectId = Guid.NewGuid().ToString("N");
        return session;
    }

    /// <summary>Расшифровывает ответ сервера в строку слияния.</summary>
    private (string Key, string Data, bool Deleted) Open(CollabItem item) =>
        (item.Key, item.Deleted ? null : CollabCrypto.Decrypt(Link.Key, Link.RoomId, item.Key, item.Data), item.Deleted);

    /// <summary>
    /// Запоминает принятую версию объекта: номер на сервере и отпечаток,
    /// по которому позже узнаётся его состав.
    /// </summary>
    private void Remember(string key, long rev, string json)
    {
        Link.ItemRevs[key] = rev;
        if (json == null) Link.SyncedHashes.Remove(key);
        else Link.SyncedHashes[key] = CollabEngine.Hash(json);
    }

    /// <summary>
    /// Получает всю новизну комнаты и применяет её к проекту. Версии объектов
    /// копятся по мере получения: при обрыве связи в середине докачка не
    /// пересылает уже принятое.
    /// </summary>
    public async Task<CollabEngine.Applied> PullAllAsync(CancellationToken token)
    {
        CollabEngine.Applied total = new();
        CollabReply reply;
        do
        {
            reply = await CollabClient.PullAsync(Link.RoomId, Link.LastRev, Held, token);
            Members = reply.Members;
            Locks = reply.Locks;
            if (reply.Role != null) Link.Role = reply.Role;
            // замки, которые теперь принадлежат другому участнику, больше не наши
            foreach (string key in Held.ToList())
                if (Locks.Any(l => l.Key == key && !Members.Any(m => m.Me && m.Id == l.User))) Held.Remove(key);
            // When no member is marked Me this is -1, so no item counts as our own.
            int mine = Members.FirstOrDefault(m => m.Me)?.Id ?? -1;
            var changes = new List<(string Key, string Data, bool Deleted)>();
            foreach (CollabItem item in reply.Items)
            {
                // Items at or below the known revision are skipped, so repeated pages or a resumed
                // pull do no harm.
                if (Link.ItemRevs.TryGetValue(item.Key, out long known) && item.Rev <= known) continue;
                // своя сцена под своим замком: принимаем только номер версии
                if (Held.Contains(item.Key) && item.Author == mine)
                {
                    // For our own held scene the local text stays and only the revision advances.
                    // The next push then uses it as its base.
                    Link.ItemRevs[item.Key] = item.Rev;
                    continue;
                }
                (string Key, string Data, bool Deleted) change = Open(item);
                changes.Add(change);
                // The revision is recorded before Apply, page by page, so an interrupted pull does
                // not fetch these items again.
                Remember(item.Key, item.Rev, change.Data);
            }
            CollabEngine.Applied part = Apply(changes);
            total.ScenesChanged.UnionWith(part.ScenesChanged);
            total.ScenesRemoved.UnionWith(part.ScenesRemoved);
            total.MetaChanged |= part.MetaChanged;
            total.OrderChanged |= part.OrderChanged;
            // Max keeps LastRev from moving back if a page reports a lower revision.
            Link.LastRev = Math.Max(Link.LastRev, reply.Rev);
        } while (reply.More);
        return total;
    }

    /// <summary>
    /// Полная синхронизация: вытягивает чужие изменения и замки, затем отправляет
    /// свои. При конфликте в проект возвращается версия с сервера.
    /// </summary>
    public async Task<CollabEngine.Applied> SyncAsync(CancellationToken token)
    {
        // The gate is not reentrant. Code that already holds it calls SyncCoreAsync directly.
        await _gate.WaitAsync(token);
        try { return await SyncCoreAsync(token); } finally { _gate.Release(); }
    }

    /// <summary>Синхронизация без очереди: ее вызывают, уже захватив очередь.</summary>
    private async Task<CollabEngine.Applied> SyncCoreAsync(CancellationToken token)
    {
        // This is reset on every sync. When several scenes conflict, only the last one is kept.
        LostWork = null;
        CollabEngine.Applied applied = await PullAllAsync(token);
        var changes = CollabEngine.LocalChanges(Project, Link, Held);
        if (changes.Count == 0) return applied;
        CollabReply all = new();
        var batch = new List<object>();
        long size = 0;
        // сцены отправляются раньше остальных объектов
        foreach (CollabEngine.Change c in changes.OrderBy(c => c.Key.StartsWith(CollabEngine.ScenePrefix, StringComparison.Ordinal) ? 0 : 1))
        {
            string data = c.Deleted ? "" : CollabCrypto.Encrypt(Link.Key, Link.RoomId, c.Key, c.Json);
            // A batch is flushed before it would pass 2 MiB of encrypted text or already holds 40
            // items. A single item larger than PushBytes is still sent alone.
            if (batch.Count > 0 && (size + data.Length > PushBytes || batch.Count >= 40))
            {
                await Flush();
                batch.Clear();
                size = 0;
            }
            batch.Add(new Dictionary<string, object>
            {
                ["key"] = c.Key,
                ["data"] = data,
                ["deleted"] = c.Deleted,
                ["baseRev"] = Link.ItemRevs.GetValueOrDefault(c.Key),
                ["lock"] = Held.Contains(c.Key),
            });
            size += data.Length;
        }
        if (batch.Count > 0) await Flush();
        // Отклонённые сервером объекты принимаются в серверной версии.
        var conflicts = new List<(string Key, string Data, bool Deleted)>();
        foreach (CollabItem item in all.Conflicts)
        {
            (string Key, string Data, bool Deleted) change = Open(item);
            conflicts.Add(change);
            Remember(item.Key, item.Rev, change.Data);
            if (item.Key.StartsWith(CollabEngine.ScenePrefix, StringComparison.Ordinal))
            {
                // A scene that lost its conflict also loses our lock, and its id is reported
                // through LostWork.
                Held.Remove(item.Key);
                LostWork = item.Key[CollabEngine.ScenePrefix.Length..];
            }
        }
        if (conflicts.Count > 0)
        {
            CollabEngine.Applied part = Apply(conflicts);
            applied.ScenesChanged.UnionWith(part.ScenesChanged);
            applied.ScenesRemoved.UnionWith(part.ScenesRemoved);
            applied.MetaChanged |= part.MetaChanged;
            applied.OrderChanged |= part.OrderChanged;
        }
        return applied;

        async Task Flush()
        {
            CollabReply reply = await CollabClient.PushAsync(Link.RoomId, batch, token);
            foreach (CollabItem a in reply.Accepted)
            {
                // This throws if the server accepts a key that was not in the local changes.
                CollabEngine.Change local = changes.First(x => x.Key == a.Key);
                Remember(a.Key, a.Rev, local.Deleted ? null : local.Json);
                // For an accepted deletion, both the revision and the hash are dropped.
                if (local.Deleted) Link.ItemRevs.Remove(a.Key);
            }
            all.Conflicts.AddRange(reply.Conflicts);
        }
    }

    /// <summary>
    /// Занимает сцену перед правкой. Если сцену уже держит другой участник,
    /// возвращает его имя; иначе замок ставится и возвращается null.
    /// </summary>
    public async Task<string> TryLockAsync(string sceneId, CancellationToken token = default)
    {
        string key = CollabEngine.SceneKey(sceneId);
        await _gate.WaitAsync(token);
        try
        {
            // A lock already held needs no server call.
            if (Held.Contains(key)) return null;
            if (!Link.ItemRevs.ContainsKey(key))
            {
                // A scene the server has never seen cannot be locked yet. Holding it makes the
                // first push send the lock flag.
                Held.Add(key); // новая сцена, замок поставит её первая отправка
                return null;
            }
            CollabReply reply = await CollabClient.LockAsync(Link.RoomId, key, token);
            // Without a holder's name, a generic co-author label is returned.
            if (!reply.Ok) return reply.Name ?? "Соавтор";
            Held.Add(key);
            return null;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Отдает сцену: отправляет несохранённый текст и снимает замок, чтобы
    /// другие смогли продолжить.
    /// </summary>
    public async Task ReleaseAsync(string sceneId, CancellationToken token = default)
    {
        string key = CollabEngine.SceneKey(sceneId);
        await _gate.WaitAsync(token);
        try
        {
            if (!Held.Contains(key)) return;
            // Pending text is pushed while the lock is still held, so the push is not rejected as
            // foreign.
            await SyncCoreAsync(token);
            // The sync may already have dropped the lock, on conflict or when someone else took
            // it. In that case nothing is unlocked.
            if (!Held.Remove(key)) return;
            // Only keys the server knows can hold a server lock, so only those are unlocked.
            if (Link.ItemRevs.ContainsKey(key))
                await CollabClient.UnlockAsync(Link.RoomId, key, token);
        }
        finally { _gate.Release(); }
    }
}

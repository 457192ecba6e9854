// Stand-in for the product's servers, for tests only: room.php (collaboration rooms) and social.php (friends,
// direct messages, prekeys, sealed invites). Rooms hold only the ciphertext strings the clients send, verbatim.
using System.Security.Cryptography;
using System.Text.Json;

namespace ValvoLor.Stubs;

sealed class Member
{
    public User User = null!;
    public string Role = "writer", Title = "";
    public int Color;
    public DateTime Seen = DateTime.MinValue;
}

sealed record Item(long Rev, string Data, bool Deleted, int Author);
sealed record Chat(long Id, int User, DateTime At, string Data);
sealed record Mark(int User, string Scene, string Data, long Rev);
sealed record Dm(long Id, int From, int To, string Body, DateTime At) { public bool Read; }
sealed record Invite(long Id, int From, int To, string Room, string Blob, DateTime At);

sealed class Room
{
    public string Id = "", Invite = "";
    public long Rev, ChatId, MarksRev;
    public Dictionary<int, Member> Members = new();
    public Dictionary<string, Item> Items = new();
    public Dictionary<string, (int User, DateTime Until)> Locks = new();
    public List<Chat> Chat = new();
    public Dictionary<(string Scene, int User), Mark> Marks = new();
}

static partial class Stub
{
    static readonly Dictionary<string, Room> Rooms = new();
    static readonly HashSet<string> Closed = new();
    static readonly HashSet<(int A, int B)> Friends = new();
    static readonly HashSet<(int From, int To)> Requests = new();
    static readonly List<Dm> Dms = new();
    static readonly List<Invite> Invites = new();
    static long _dmId, _inviteId;
    static readonly TimeSpan LockFor = TimeSpan.FromSeconds(60), OnlineFor = TimeSpan.FromSeconds(20);

    /// <summary>base64url of 16 random bytes, unpadded (the form CollabCrypto.MakeCode needs).</summary>
    static string Id16() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static void Leave(Room room, int user)
    {
        if (room.Members[user].Role == "owner") { Rooms.Remove(room.Id); Closed.Add(room.Id); return; }   // the owner's leave closes the room
        room.Members.Remove(user);
        foreach (var key in room.Locks.Where(l => l.Value.User == user).Select(l => l.Key).ToList()) room.Locks.Remove(key);
    }

    /// <summary>Up to a page of rows past `since`; when it pages, rev is the last rev included, not the head.</summary>
    static (List<T> Page, long Rev, bool More) Page<T>(IEnumerable<T> rows, Func<T, long> rev, long since, long head)
    {
        var all = rows.Where(r => rev(r) > since).OrderBy(rev).ToList();
        var size = (int)Cfg("page", 100);
        return all.Count > size ? (all.Take(size).ToList(), rev(all[size - 1]), true) : (all, head, false);
    }

    public static object? Room(JsonElement b)
    {
        var u = Who(b).User;
        var action = b.S("action");
        if (action == "create")
        {
            var created = new Room { Id = Id16(), Invite = Id16() };
            created.Members[u.Id] = new Member { User = u, Role = "owner", Seen = Now };
            Rooms[created.Id] = created;
            return new { room = created.Id, invite = created.Invite };
        }
        var id = b.S("room");
        if (!Rooms.TryGetValue(id, out var room))
            throw Closed.Contains(id) ? new Fail("gone", "Совместная работа закрыта: создатель удалил проект с сервера.", 410)
                                      : new Fail("not_found", "Совместного проекта нет на сервере.", 404);
        foreach (var expired in room.Locks.Where(l => l.Value.Until < Now).Select(l => l.Key).ToList()) room.Locks.Remove(expired);
        if (action == "join")
        {
            if (b.S("invite") != room.Invite) throw new Fail("bad_invite", "Код приглашения устарел или неверен. Попросите новый код.", 403);
            if (!room.Members.ContainsKey(u.Id)) room.Members[u.Id] = new Member { User = u, Color = room.Members.Count % 4 };
            return null;
        }
        if (!room.Members.TryGetValue(u.Id, out var me)) throw new Fail("not_member", "Вы больше не участник этого проекта.", 403);
        me.Seen = Now;
        var key = b.S("key");
        string? Holder(string k) => room.Locks.TryGetValue(k, out var l) && l.User != u.Id ? room.Members.GetValueOrDefault(l.User)?.User.Name ?? "Соавтор" : null;
        void OwnerOnly() { if (me.Role != "owner") throw new Fail("owner_only", "Это может только создатель проекта.", 403); }
        switch (action)
        {
            case "pull":
                foreach (var held in b.A("hold").Select(h => h.GetString() ?? ""))
                    if (room.Locks.TryGetValue(held, out var l) && l.User == u.Id) room.Locks[held] = (u.Id, Now + LockFor);
                var (items, rev, more) = Page(room.Items, i => i.Value.Rev, b.N("since"), room.Rev);
                return new
                {
                    items = items.Select(i => new { rev = i.Value.Rev, key = i.Key, data = i.Value.Data, deleted = i.Value.Deleted, author = i.Value.Author }),
                    members = room.Members.Values.Select(m => new
                    { id = m.User.Id, name = m.User.Name, role = m.Role, color = m.Color, title = m.Title, online = Now - m.Seen < OnlineFor, me = m == me }),
                    locks = room.Locks.Select(l => new { key = l.Key, user = l.Value.User, name = room.Members.GetValueOrDefault(l.Value.User)?.User.Name ?? "" }),
                    rev, more, role = me.Role,
                };
            case "push":
                var accepted = new List<object>();
                var conflicts = new List<object>();
                foreach (var it in b.A("items"))
                {
                    var k = it.S("key");
                    var cur = room.Items.GetValueOrDefault(k);
                    var locked = k.StartsWith("scene:", StringComparison.Ordinal) && Holder(k) != null;
                    if ((cur?.Rev ?? 0) != it.N("baseRev") || locked)
                    {
                        conflicts.Add(new { key = k, rev = cur?.Rev ?? 0, data = cur?.Data ?? "", deleted = cur?.Deleted ?? true, author = cur?.Author ?? 0, reason = locked ? "locked" : "stale" });
                        continue;
                    }
                    var deleted = it.F("deleted");
                    room.Items[k] = new Item(++room.Rev, deleted ? "" : it.S("data"), deleted, u.Id);
                    if (it.F("lock")) room.Locks[k] = (u.Id, Now + LockFor);
                    accepted.Add(new { key = k, rev = room.Rev });
                }
                return new { accepted, conflicts };
            case "lock":
                if (Holder(key) is { } name) throw new Fail("locked", name + " сейчас правит эту сцену.", 409, name);
                room.Locks[key] = (u.Id, Now + LockFor);
                return null;
            case "unlock":
                if (room.Locks.TryGetValue(key, out var mine) && mine.User == u.Id) room.Locks.Remove(key);
                return null;
            case "invite":
                OwnerOnly();
                room.Invite = Id16();
                return new { invite = room.Invite };
            case "remove":
                OwnerOnly();
                var gone = (int)b.N("user");
                if (gone == u.Id || !room.Members.ContainsKey(gone)) throw new Fail("not_member", "Такого участника в проекте нет.", 404);
                Leave(room, gone);
                return null;
            case "leave":
                Leave(room, u.Id);
                return null;
            case "title":
                me.Title = b.S("title").Trim();
                return null;
            case "chat_send":
                room.Chat.Add(new Chat(++room.ChatId, u.Id, Now, b.S("data")));
                if (room.Chat.Count > 1000) room.Chat.RemoveRange(0, room.Chat.Count - 1000);
                return new { id = room.ChatId };
            case "chat_pull":
                return new { messages = room.Chat.Where(c => c.Id > b.N("since")).Select(c => new { id = c.Id, user = c.User, at = c.At, data = c.Data }) };
            case "marks_push":
                var scene = b.S("scene");
                room.Marks[(scene, u.Id)] = new Mark(u.Id, scene, b.S("data"), ++room.MarksRev);   // "" = cleared, still a new rev
                return null;
            case "marks_pull":
                var (marks, marksRev, moreMarks) = Page(room.Marks.Values, m => m.Rev, b.N("since"), room.MarksRev);
                return new { marks = marks.Select(m => new { user = m.User, scene = m.Scene, data = m.Data, rev = m.Rev }), rev = marksRev, more = moreMarks };
        }
        throw BadAction(b);
    }

    // ------------------------------------------------------------------ social.php
    static string NewCode()
    {
        const string abc = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        return new string(RandomNumberGenerator.GetItems<char>(abc, 4)) + "-" + new string(RandomNumberGenerator.GetItems<char>(abc, 4));
    }

    static string Plain(string code) => new(code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    static bool AreFriends(int a, int b) => Friends.Contains((Math.Min(a, b), Math.Max(a, b)));
    static object Person(int id) => new { id, name = Users.GetValueOrDefault(id)?.Name ?? "" };

    public static object? Social(JsonElement b)
    {
        var u = Who(b).User;
        var other = (int)b.N("user");
        switch (b.S("action"))
        {
            case "overview":
                return new
                {
                    code = u.Code,
                    friends = Friends.Where(f => f.A == u.Id || f.B == u.Id).Select(f => f.A == u.Id ? f.B : f.A).Where(Users.ContainsKey).Select(id => new
                    { id, name = Users[id].Name, online = Now - Users[id].Seen < TimeSpan.FromSeconds(60), unread = Dms.Count(m => m.From == id && m.To == u.Id && !m.Read) }),
                    incoming = Requests.Where(r => r.To == u.Id).Select(r => Person(r.From)),
                    outgoing = Requests.Where(r => r.From == u.Id).Select(r => Person(r.To)),
                    invites = Invites.Where(i => i.To == u.Id).Select(i => new { id = i.Id, user = i.From, name = Users.GetValueOrDefault(i.From)?.Name ?? "", room = i.Room, blob = i.Blob, at = i.At }),
                };
            case "add":
                var value = b.S("value").Trim();
                var to = b.S("by") == "email"
                    ? Users.Values.FirstOrDefault(x => x.Email.Length > 0 && string.Equals(x.Email, value, StringComparison.OrdinalIgnoreCase))
                    : Users.Values.FirstOrDefault(x => Plain(x.Code) == Plain(value) && value.Length > 0);
                if (to == null) throw new Fail("not_found", "Никого не нашлось. Проверьте код.", 404);
                if (to == u) throw new Fail("self", "Это ваш собственный код.");
                if (AreFriends(u.Id, to.Id)) throw new Fail("already", "Вы уже друзья.", 409);
                if (Requests.Remove((to.Id, u.Id))) Friends.Add((Math.Min(u.Id, to.Id), Math.Max(u.Id, to.Id)));   // they asked first
                else Requests.Add((u.Id, to.Id));
                return null;
            case "accept":
                if (!Requests.Remove((other, u.Id))) throw new Fail("no_request", "Запроса в друзья нет.", 404);
                Friends.Add((Math.Min(u.Id, other), Math.Max(u.Id, other)));
                return null;
            case "decline":
                Requests.Remove((other, u.Id));
                return null;
            case "cancel":
                Requests.Remove((u.Id, other));
                return null;
            case "remove":
                Friends.Remove((Math.Min(u.Id, other), Math.Max(u.Id, other)));
                return null;
            case "newcode":
                return new { code = u.Code = NewCode() };
            case "send":
                if (!AreFriends(u.Id, other)) throw new Fail("not_friend", "Писать можно только друзьям.", 403);
                if (b.S("body").Trim().Length == 0) throw new Fail("empty", "Пустое сообщение.");
                Dms.Add(new Dm(++_dmId, u.Id, other, b.S("body"), Now));
                return new { id = _dmId };
            case "history":
                var talk = Dms.Where(m => m.Id > b.N("since") && (m.From == u.Id && m.To == other || m.From == other && m.To == u.Id)).ToList();
                talk.Where(m => m.To == u.Id).ToList().ForEach(m => m.Read = true);
                return new { messages = talk.Select(m => new { id = m.Id, body = m.Body, at = m.At, mine = m.From == u.Id }) };
            case "prekey_put":
                u.Prekey = b.S("pub");
                return null;
            case "prekey_get":
                return new { pub = Users.GetValueOrDefault(other)?.Prekey };
            case "invite_send":
                if (!AreFriends(u.Id, other)) throw new Fail("not_friend", "Пригласить можно только друга.", 403);
                Invites.Add(new Invite(++_inviteId, u.Id, other, b.S("room"), b.S("blob"), Now));
                return null;
            case "invite_done":
                Invites.RemoveAll(i => i.Id == b.N("id") && (i.To == u.Id || i.From == u.Id));
                return null;
        }
        throw BadAction(b);
    }
}

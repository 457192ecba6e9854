// Stand-in for the product's servers, for tests only: status/signin/signout, account.php, cloud.php, ai.php and the
// update manifest with the installer it names (room.php and social.php are in Rooms.cs). State lives in memory. Sign-in,
// billing, the licence issuer and the AI provider are not rebuilt: signin.php always answers 503 not_configured, the
// browser sign-in page login.php sends the browser back to the app's loopback address with a "not configured" error, no
// licence is ever issued, every user stays on the free plan, and the AI answer is computed from the text it is sent.
// The installer at /downloads/ValvoLor-<version>-setup.exe is a stand-in body made for that version; it installs nothing.
// Start:  dotnet run --project stubs -- 5123   (or --urls http://127.0.0.1:5123)
// Options: --quota BYTES, --max-file BYTES, --page N (pull page size), --ai-limit N.
// Test-only routes: POST /api/test/session {provider, subject, name, email}, /api/test/ai {proRequired},
//          /api/test/manifest {version}.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ValvoLor.Stubs;

var port = args.Length > 0 && int.TryParse(args[0], out _) ? args[0] : null;   // a bare port must come first
var builder = WebApplication.CreateBuilder(args.Skip(port == null ? 0 : 1).ToArray());
builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);   // keeps "Now listening on"
if (port != null || builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://127.0.0.1:" + (port ?? "5123"));
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 256L << 20);
var app = builder.Build();
Stub.Config = app.Configuration;
foreach (var (name, handler) in new Dictionary<string, Func<JsonElement, object?>>
{
    ["signin.php"] = Stub.SignIn, ["signout.php"] = Stub.SignOut, ["plan.php"] = Stub.Plan, ["account.php"] = Stub.Account,
    ["cloud.php"] = Stub.Cloud, ["ai.php"] = Stub.Ai, ["room.php"] = Stub.Room, ["social.php"] = Stub.Social,
    ["test/session"] = Stub.TestSession, ["test/ai"] = Stub.TestAi, ["test/manifest"] = Stub.TestManifest,
})
    app.MapPost("/api/" + name, c => Stub.Handle(c, handler));
app.MapGet("/api/status.php", () => Results.Json(new { ok = true, accounts = true, promoTotal = 100, promoLeft = 0 }));
app.MapGet("/api/login.php", Stub.Login);
app.MapGet("/downloads/latest.json", Stub.Manifest);
app.MapGet("/downloads/ValvoLor-{version}-setup.exe", Stub.Setup);
app.Run();

namespace ValvoLor.Stubs
{
    /// <summary>An error reply: {ok:false, error, message} with an HTTP status (and the lock holder's name for 409).</summary>
    sealed class Fail(string code, string message, int status = 400, string? name = null) : Exception(message)
    {
        public string Code => code;
        public int Status => status;
        public string? Name => name;
    }

    sealed class User
    {
        public int Id, AvatarRev, AiUsed;
        public string Provider = "", Subject = "", ProviderName = "", Name = "", Email = "", Code = "", Crop = "", Mime = "", AiMonth = "";
        public bool NameCustom, Animated;
        public string? Prekey;
        public byte[]? Avatar;
        public object? Request;
        public DateTime Created = Stub.Now, Seen = Stub.Now;
        public Dictionary<string, List<Ver>> Files = new();
        public Dictionary<string, int> Revs = new();
    }

    sealed class Session
    {
        public string Token = "", Platform = "", Os = "", AppVersion = "", DeviceId = "";
        public int Id;
        public User User = null!;
        public DateTime Created = Stub.Now, Seen = Stub.Now;
    }

    sealed record Ver(int Rev, byte[] Data, string Title, string Ext, string DeviceId, string DeviceName, DateTime Updated);
    sealed record Job(string Id, int User, string Kind, string Text, string Title, DateTime Started) { public int Polls; }

    static partial class Stub
    {
        public static IConfiguration Config = null!;
        public static DateTime Now => DateTime.UtcNow;
        static readonly object Gate = new();
        static readonly Dictionary<int, User> Users = new();
        static readonly Dictionary<string, Session> Sessions = new();
        static readonly Dictionary<string, Job> Jobs = new();
        static int _userId, _sessionId;
        static bool _proRequired;
        static string? _manifestVersion;
        static long Cfg(string key, long fallback) => long.TryParse(Config[key], out var v) ? v : fallback;

        /// <summary>Reads the JSON body, runs the handler under one lock, and writes {ok:true, …} or the error.</summary>
        public static async Task Handle(HttpContext c, Func<JsonElement, object?> handler)
        {
            JsonElement body = default;
            try { body = await JsonSerializer.DeserializeAsync<JsonElement>(c.Request.Body); } catch (JsonException) { }
            IResult result;
            lock (Gate)
                try
                {
                    var reply = handler(body) is { } o ? JsonSerializer.SerializeToNode(o, JsonSerializerOptions.Web)!.AsObject() : new JsonObject();
                    reply.Insert(0, "ok", true);
                    result = Results.Json(reply);
                }
                catch (Fail f) { result = Results.Json(new { ok = false, error = f.Code, message = f.Message, name = f.Name }, statusCode: f.Status); }
            await result.ExecuteAsync(c);
        }

        // ------------------------------------------------------------------ JSON helpers
        public static string S(this JsonElement b, string k) =>
            b.ValueKind == JsonValueKind.Object && b.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        public static long N(this JsonElement b, string k) =>
            b.ValueKind == JsonValueKind.Object && b.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;
        public static bool F(this JsonElement b, string k) =>
            b.ValueKind == JsonValueKind.Object && b.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
        public static IEnumerable<JsonElement> A(this JsonElement b, string k) =>
            b.ValueKind == JsonValueKind.Object && b.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : [];
        static string Token(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
        static Fail BadAction(JsonElement b) => new("bad_action", "Неизвестное действие: " + b.S("action"));

        /// <summary>The caller's session, from "session" in the body; unknown → signed_out.</summary>
        static Session Who(JsonElement b)
        {
            if (!Sessions.TryGetValue(b.S("session"), out var s))
                throw new Fail("signed_out", "Сеанс завершён — войдите в аккаунт заново.", 401);
            s.Seen = s.User.Seen = Now;
            if (b.S("deviceId") is { Length: > 0 } device) s.DeviceId = device;
            return s;
        }

        // ------------------------------------------------------------------ sign-in (not rebuilt)
        public static object? SignIn(JsonElement b) =>
            throw new Fail("not_configured", "Вход через сервер аккаунтов здесь не настроен (тестовая замена: лицензии не выдаются).", 503);

        /// <summary>The browser sign-in page: Google and Apple are not rebuilt, so the browser goes back to the app's
        /// loopback address with its state and the error of a provider that is not configured. No session is made.</summary>
        public static IResult Login(string? provider, string? redirect, string? state)
        {
            if (!Uri.TryCreate(redirect, UriKind.Absolute, out var back) || back.Scheme != Uri.UriSchemeHttp || !back.IsLoopback)
                return Results.BadRequest("redirect must be an http loopback address");
            var name = string.IsNullOrEmpty(provider) ? "провайдера" : char.ToUpperInvariant(provider[0]) + provider[1..];
            return Results.Redirect(Microsoft.AspNetCore.WebUtilities.QueryHelpers.AddQueryString(redirect!, new Dictionary<string, string?>
            {
                ["state"] = state ?? "", ["error"] = "not_configured", ["error_description"] = $"Вход через {name} на этом сервере не настроен.",
            }));
        }

        public static object? SignOut(JsonElement b) { Sessions.Remove(b.S("session")); return null; }

        /// <summary>Plan re-check: a known session stays on the free plan, with no licence.</summary>
        public static object? Plan(JsonElement b)
        {
            var u = Who(b).User;
            return new { plan = "free", promo = "none", name = u.Name, email = u.Email, avatar = u.Avatar == null ? 0 : u.AvatarRev };
        }

        /// <summary>Test-only: signs a test user in (created on first use) and opens a new session for it.</summary>
        public static object? TestSession(JsonElement b)
        {
            var provider = b.S("provider") is { Length: > 0 } p ? p : "google";
            var subject = b.S("subject");
            if (subject.Length == 0) throw new Fail("bad_request", "Нужен subject.");
            var u = Users.Values.FirstOrDefault(x => x.Provider == provider && x.Subject == subject);
            if (u == null)
            {
                var name = b.S("name") is { Length: > 0 } n ? n : "Test " + subject;
                u = new User { Id = ++_userId, Provider = provider, Subject = subject, ProviderName = name, Name = name, Email = b.S("email"), Code = NewCode() };
                Users[u.Id] = u;
            }
            var s = new Session
            {
                Token = Token(24), Id = ++_sessionId, User = u, DeviceId = b.S("deviceId"),
                Platform = b.S("platform") is { Length: > 0 } pl ? pl : "windows", Os = b.S("os"), AppVersion = b.S("appVersion"),
            };
            Sessions[s.Token] = s;
            return new { session = s.Token, id = u.Id, sessionId = s.Id, name = u.Name, code = u.Code };
        }

        // ------------------------------------------------------------------ account.php
        public static object? Account(JsonElement b)
        {
            var me = Who(b);
            var u = me.User;
            switch (b.S("action"))
            {
                case "profile":
                    return new
                    {
                        name = u.Name, nameCustom = u.NameCustom, providerName = u.ProviderName, email = u.Email, provider = u.Provider,
                        plan = "free", promo = "none", avatar = u.Avatar == null ? 0 : u.AvatarRev, avatarCrop = u.Crop,
                        avatarAnimated = u.Avatar != null && u.Animated, createdAt = u.Created, proUntil = (DateTime?)null,
                        sessions = Sessions.Values.Where(s => s.User == u).OrderBy(s => s.Id).Select(s => new
                        { id = s.Id, platform = s.Platform, os = s.Os, appVersion = s.AppVersion, createdAt = s.Created, lastSeen = s.Seen, current = s == me }),
                        payments = Array.Empty<object>(), request = u.Request,
                    };
                case "rename":
                    var name = b.S("name").Trim();
                    if (name.Length > 60) throw new Fail("too_long", "Имя не длиннее 60 символов.");
                    u.NameCustom = name.Length > 0;
                    u.Name = name.Length > 0 ? name : u.ProviderName;
                    return new { name = u.Name };
                case "avatar_get":
                    if (u.Avatar == null) throw new Fail("no_avatar", "Аватарки нет.", 404);
                    return new { data = Convert.ToBase64String(u.Avatar), mime = u.Mime, crop = u.Crop, rev = u.AvatarRev };
                case "avatar_put":
                    byte[] data;
                    try { data = Convert.FromBase64String(b.S("data")); } catch (FormatException) { throw new Fail("bad_image", "Картинка повреждена."); }
                    var (mime, animated) = ImageKind(data);
                    if (mime.Length == 0) throw new Fail("bad_image", "Нужна картинка PNG, JPEG или GIF.");
                    if (data.Length > (animated ? 4 << 20 : 1 << 20)) throw new Fail("bad_image", animated ? "GIF больше 4 МБ." : "Картинка больше 1 МБ.", 413);
                    if (mime == "image/gif" && (BitConverter.ToUInt16(data, 6) > 1024 || BitConverter.ToUInt16(data, 8) > 1024))
                        throw new Fail("bad_image", "GIF больше 1024 точек по стороне.");
                    (u.Avatar, u.Mime, u.Animated, u.Crop) = (data, mime, animated, b.S("crop"));
                    return new { rev = ++u.AvatarRev };
                case "avatar_crop":
                    if (u.Avatar == null) throw new Fail("no_avatar", "Аватарки нет.", 404);
                    u.Crop = b.S("crop");
                    return new { rev = ++u.AvatarRev };
                case "avatar_delete":
                    u.Avatar = null;
                    return null;
                case "session_end":
                    var end = Sessions.Values.FirstOrDefault(s => s.User == u && s.Id == b.N("id")) ?? throw new Fail("not_found", "Такого сеанса нет.", 404);
                    Sessions.Remove(end.Token);
                    return null;
                case "sessions_end_others":
                    var others = Sessions.Values.Where(s => s.User == u && s != me).ToList();
                    others.ForEach(s => Sessions.Remove(s.Token));
                    return new { ended = others.Count };
                case "pro_request":   // stored and shown; the plan never changes here
                    if (b.S("period") is not ("month" or "year" or "lifetime" or "student")) throw new Fail("bad_period", "Выберите срок.");
                    u.Request = new { period = b.S("period"), contact = b.S("contact"), comment = b.S("comment"), createdAt = Now };
                    return null;
                case "pro_request_cancel":
                    u.Request = null;
                    return null;
                case "delete":
                    if (b.S("confirm") != "delete") throw new Fail("confirm", "Подтвердите удаление словом delete.");
                    DeleteUser(u);
                    return null;
            }
            throw BadAction(b);
        }

        /// <summary>PNG/JPEG/GIF by signature; a GIF with the NETSCAPE loop block counts as animated.</summary>
        static (string Mime, bool Animated) ImageKind(byte[] d)
        {
            if (d.AsSpan().StartsWith((byte[])[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A])) return ("image/png", false);
            if (d.AsSpan().StartsWith((byte[])[0xFF, 0xD8, 0xFF])) return ("image/jpeg", false);
            if (d.Length >= 10 && (d.AsSpan().StartsWith("GIF87a"u8) || d.AsSpan().StartsWith("GIF89a"u8)))
                return ("image/gif", d.AsSpan().IndexOf("NETSCAPE2.0"u8) >= 0);
            return ("", false);
        }

        static void DeleteUser(User u)
        {
            foreach (var s in Sessions.Values.Where(s => s.User == u).ToList()) Sessions.Remove(s.Token);
            foreach (var room in Rooms.Values.Where(r => r.Members.ContainsKey(u.Id)).ToList()) Leave(room, u.Id);
            Friends.RemoveWhere(f => f.A == u.Id || f.B == u.Id);
            Requests.RemoveWhere(r => r.From == u.Id || r.To == u.Id);
            Dms.RemoveAll(m => m.From == u.Id || m.To == u.Id);
            Invites.RemoveAll(i => i.From == u.Id || i.To == u.Id);
            Users.Remove(u.Id);
        }

        // ------------------------------------------------------------------ cloud.php
        static object Space(User u) => new
        { used = u.Files.Values.Sum(v => v.Sum(x => (long)x.Data.Length)), quota = Cfg("quota", 50L << 20), count = u.Files.Count };

        static object Merge(object a, object b)
        {
            var node = JsonSerializer.SerializeToNode(a, JsonSerializerOptions.Web)!.AsObject();
            foreach (var (k, v) in JsonSerializer.SerializeToNode(b, JsonSerializerOptions.Web)!.AsObject()) node[k] = v?.DeepClone();
            return node;
        }

        public static object? Cloud(JsonElement b)
        {
            var me = Who(b);
            var u = me.User;
            var project = b.S("project");
            u.Files.TryGetValue(project, out var versions);
            Ver Latest() => versions?[^1] ?? throw new Fail("not_found", "Этого проекта нет в облаке.", 404);
            switch (b.S("action"))
            {
                case "usage":
                    return Space(u);
                case "list":
                    return Merge(Space(u), new
                    {
                        files = u.Files.Select(p => (Id: p.Key, V: p.Value[^1], Count: p.Value.Count)).OrderByDescending(f => f.V.Updated).Select(f => new
                        {
                            project = f.Id, title = f.V.Title, ext = f.V.Ext, rev = f.V.Rev, size = (long)f.V.Data.Length, versions = f.Count,
                            deviceName = f.V.DeviceName, here = f.V.DeviceId == me.DeviceId, updated = f.V.Updated,
                        }),
                    });
                case "head":
                    if (versions == null) return new { rev = 0 };
                    var head = Latest();
                    return new { rev = head.Rev, title = head.Title, deviceName = head.DeviceName, here = head.DeviceId == me.DeviceId, updated = head.Updated };
                case "put":
                    if (project.Length == 0) throw new Fail("bad_request", "Нет идентификатора проекта.");
                    byte[] data;
                    try { data = Convert.FromBase64String(b.S("data")); } catch (FormatException) { throw new Fail("bad_data", "Файл повреждён при отправке."); }
                    if (data.Length > Cfg("max-file", 20L << 20)) throw new Fail("too_big", "Файл слишком большой для облака.", 413);
                    var kept = versions == null ? 0 : versions.Skip(Math.Max(0, versions.Count - 10)).Sum(x => (long)x.Data.Length);
                    var others = u.Files.Where(p => p.Key != project).Sum(p => p.Value.Sum(x => (long)x.Data.Length));
                    if (others + kept + data.Length > Cfg("quota", 50L << 20)) throw new Fail("quota", "В облаке не хватает места: удалите ненужные проекты.", 413);
                    var rev = u.Revs[project] = u.Revs.GetValueOrDefault(project) + 1;
                    versions = u.Files[project] = versions ?? [];
                    versions.Add(new Ver(rev, data, b.S("title"), b.S("ext"), me.DeviceId, b.S("deviceName"), Now));
                    if (versions.Count > 11) versions.RemoveRange(0, versions.Count - 11);   // the latest and 10 earlier ones
                    return Merge(Space(u), new { rev });
                case "get":
                    var want = b.N("rev");
                    var v = want == 0 ? Latest() : versions?.FirstOrDefault(x => x.Rev == want) ?? throw new Fail("not_found", "Этой версии уже нет в облаке.", 404);
                    return new { rev = v.Rev, title = v.Title, ext = v.Ext, deviceName = v.DeviceName, updated = v.Updated, data = Convert.ToBase64String(v.Data) };
                case "versions":
                    Latest();
                    return new { versions = versions!.AsEnumerable().Reverse().Select(x => new { rev = x.Rev, updated = x.Updated, deviceName = x.DeviceName, size = (long)x.Data.Length }) };
                case "delete":
                    u.Files.Remove(project);
                    return Space(u);
            }
            throw BadAction(b);
        }

        // ------------------------------------------------------------------ ai.php (the provider is not rebuilt)
        public static object? TestAi(JsonElement b) { _proRequired = b.F("proRequired"); return null; }

        public static object? Ai(JsonElement b)
        {
            var u = Who(b).User;
            var limit = (int)Cfg("ai-limit", 20);
            if (u.AiMonth != Now.ToString("yyyy-MM")) (u.AiMonth, u.AiUsed) = (Now.ToString("yyyy-MM"), 0);
            switch (b.S("action"))
            {
                case "usage":
                    return new { used = u.AiUsed, limit, left = Math.Max(0, limit - u.AiUsed), ready = true, provider = "local",
                                 providerName = "Локальная замена ИИ", company = "ValvoLor (тестовый сервер)", trains = false };
                case "start":
                    if (_proRequired) throw new Fail("pro_required", "ИИ-анализ доступен в ValvoLor Pro.", 403);
                    if (u.AiUsed >= limit) throw new Fail("limit", "Анализы на этот месяц закончились.", 429);
                    var kind = b.S("kind") is "scene" or "pitch" ? b.S("kind") : "script";
                    var text = b.S("text");
                    if (text.Trim().Length == 0) throw new Fail("empty", "Нет текста для анализа.");
                    if (text.Length > (kind == "scene" ? 40_000 : 350_000)) throw new Fail("too_long", "Текст слишком длинный для анализа.", 413);
                    foreach (var old in Jobs.Values.Where(j => Now - j.Started > TimeSpan.FromHours(24)).ToList()) Jobs.Remove(old.Id);
                    var job = new Job(Token(12), u.Id, kind, text, b.S("title"), Now);
                    Jobs[job.Id] = job;
                    u.AiUsed++;
                    return new { job = job.Id, status = "queued", left = limit - u.AiUsed };
                case "poll":
                    if (!Jobs.TryGetValue(b.S("job"), out var j) || j.User != u.Id) throw new Fail("not_found", "Задача анализа не найдена.", 404);
                    var left = Math.Max(0, limit - u.AiUsed);
                    if (j.Polls++ == 0) return new { job = j.Id, status = "running", detail = "Читаем сценарий…", left };
                    return new { job = j.Id, status = "done", left, result = Analyse(j.Kind, j.Text, j.Title) };
            }
            throw BadAction(b);
        }

        sealed record Scene(int No, string Heading, List<string> Lines, int Words, int DialogueWords, bool Empty);

        /// <summary>Builds an answer in the shape AiClient.Parse reads, from the sent text alone.</summary>
        static object Analyse(string kind, string text, string title)
        {
            var parts = Regex.Split(text.Replace("\r", ""), @"^\[#(\d+)\]\s*$", RegexOptions.Multiline);
            var scenes = new List<Scene>();
            for (var i = parts.Length > 1 ? 1 : -1; i < parts.Length; i += 2)
            {
                var body = i < 0 ? parts[0] : parts[i + 1];
                var no = i < 0 ? 1 : int.Parse(parts[i]);
                var raw = body.Split('\n').Select(l => l.Trim()).ToList();
                var lines = raw.Where(l => l.Length > 0).ToList();
                int words = 0, dialogue = 0;
                var speaking = false;
                foreach (var l in raw)
                {
                    var w = l.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
                    words += w;
                    if (l.Length == 0) speaking = false;
                    else if (IsCue(l) && l != lines[0]) speaking = true;
                    else if (speaking && !l.StartsWith('(')) dialogue += w;
                }
                scenes.Add(new Scene(no, lines.FirstOrDefault() ?? "", lines, words, dialogue, body.Contains("(сцена пока без текста)")));
            }
            var total = Math.Max(1, scenes.Sum(s => s.Words));
            var speakers = scenes.SelectMany(s => s.Lines.Skip(1).Where(IsCue)).Select(l => Regex.Replace(l, @"\s*\(.*\)$", "")).Distinct().ToList();
            var share = 100 * scenes.Sum(s => s.DialogueWords) / total;
            var findings = new List<object>();
            void Add(string t, string detail, string quote, string priority, string topic, IEnumerable<int> nos) =>
                findings.Add(new { title = t, detail, quote, priority, topic, scenes = nos.ToList() });

            var empty = scenes.Where(s => s.Empty).ToList();
            if (empty.Count > 0) Add("Пустые сцены", $"Сцен без текста: {empty.Count}. Допишите их или уберите.", empty[0].Heading, "high", "describe", empty.Select(s => s.No));
            var silent = scenes.Where(s => !s.Empty && s.DialogueWords == 0).ToList();
            if (silent.Count > 0) Add("Сцены без диалога", $"В {silent.Count} сценах никто не говорит: проверьте, держится ли в них действие.", silent[0].Heading, "medium", "pacing", silent.Select(s => s.No));
            var longest = scenes.MaxBy(s => s.Words)!;
            if (scenes.Count > 1) Add("Самая длинная сцена", $"Сцена {longest.No} — {longest.Words} слов ({100 * longest.Words / total}% текста). Её стоит сократить.", longest.Heading, "low", "pacing", [longest.No]);
            foreach (var s in scenes)
                if (Regex.Match(string.Join("\n", s.Lines), @"\b(\w+)\s+\1\b", RegexOptions.IgnoreCase) is { Success: true } m)
                    Add("Повтор слова", $"Слово «{m.Groups[1].Value}» стоит дважды подряд.", m.Value, "medium", "grammar", [s.No]);
            if (speakers.Count == 1) Add("Один говорящий", $"Реплики есть только у персонажа {speakers[0]}.", speakers[0], "low", "live-coaching", scenes.Select(s => s.No));

            var action = scenes.SelectMany(s => s.Lines.Skip(1)).FirstOrDefault(l => !IsCue(l) && !l.StartsWith('(')) ?? "";
            var name = title.Trim().Length > 0 ? title.Trim() : "Без названия";
            return new
            {
                summary = $"{scenes.Count} сцен, {total} слов; диалог — {share}% текста; персонажей с репликами: {speakers.Count}.",
                logline = kind == "pitch" ? (action.Length > 0 ? $"{name}: {action}" : name) : "",
                tagline = kind == "pitch" ? name : "", genre = "", synopsis = kind == "pitch" ? string.Join(" ", scenes.Select(s => s.Heading)) : "",
                cut = text.Length >= (kind == "scene" ? 40_000 : 350_000),
                strengths = share is >= 30 and <= 70 ? new[] { "Диалог и действие в равновесии." } : speakers.Count > 1 ? [$"Говорят {speakers.Count} персонажей."] : ["Текст читается связно."],
                findings,
            };
        }

        static bool IsCue(string l) =>
            l.Length is > 0 and < 40 && l == l.ToUpperInvariant() && l.Any(char.IsLetter) && !l.EndsWith(':') && !l.StartsWith('(')
            && !Regex.IsMatch(l, @"^(INT|EXT|ИНТ|НАТ|ЭКСТ|INT\./EXT)[\. ]");

        // ------------------------------------------------------------------ update manifest
        public static object? TestManifest(JsonElement b) { _manifestVersion = b.S("version"); return null; }

        public static IResult Manifest()
        {
            string? version;
            lock (Gate) version = _manifestVersion;
            if (string.IsNullOrEmpty(version)) version = "0.1.0";
            var url = $"https://selvarel.example/downloads/ValvoLor-{version}-setup.exe";
            var installer = Installer(version);
            return Results.Json(new
            {
                version, url, size = (long)installer.Length, date = Now.ToString("yyyy-MM-dd"), notes = new[] { $"Версия {version} (тестовая замена ленты обновлений)" },
                sha256 = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(),
            });
        }

        /// <summary>The installer that the manifest names: a stand-in body made for that version, which installs nothing.</summary>
        public static IResult Setup(string version) => Results.Bytes(Installer(version), "application/octet-stream");
        static byte[] Installer(string version) => Encoding.UTF8.GetBytes($"MZ ValvoLor {version} setup: a stand-in installer from the stub server; it installs nothing.\n");
    }
}

/*
 * Builds the screenplay text sent for AI analysis and talks to the server's ai.php endpoint, which
 * calls the AI itself. RunAsync posts a "start" request with the text, then polls the returned job
 * until its status is done or failed, or a deadline passes. It then hands the JSON result to
 * Parse. Every request goes through CallAsync, which adds the signed-in session and turns failed
 * HTTP or JSON replies into AiException values with a short user message and a diagnostic detail.
 * UsageAsync uses the same path to read the quota and the connected provider.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace ValvoLor;

/// <summary>Что почувствовал пользователь: слова остаются настоящими, диагностика отдельно.</summary>
public sealed class AiException(string code, string message, string? detail = null) : Exception(message)
{
    /// <summary>
    /// Code is a short machine value such as "signed_out", "host_blocked" or "timeout", or the
    /// server's own error; the message stays user-facing.
    /// </summary>
    public string Code { get; } = code;
    /// <summary>
    /// Detail holds diagnostics such as "HTTP 504, poll", or the server's detail for a failed job.
    /// </summary>
    public string? Detail { get; } = detail;
}

public sealed record AiUsage(int Used, int Limit, int Left, bool Ready, string Provider, string ProviderName, string Company, bool Trains);

/// <summary>Текст сценария, который уходит на ИИ-анализ.</summary>
public static class AiText
{
    public const int ScriptMax = 350_000;
    public const int SceneMax = 40_000;

    /// <summary>
    /// Each scene gets a 1-based label "[#n]", and sceneIds is filled in the same order, so the
    /// scene labelled [#n] has its id at sceneIds[n-1].
    /// </summary>
    public static string Script(ProjectData project, out List<string> sceneIds)
    {
        StringBuilder text = new();
        sceneIds = [];
        int number = 0;
        foreach (SceneData scene in project.Scenes)
        {
            number++;
            sceneIds.Add(scene.Id);
            text.Append("[#").Append(number).Append("]\n");
            AppendScene(text, scene);
            text.Append('\n');
        }
        // Trailing blank lines are trimmed, so the text always ends with exactly one newline.
        return text.ToString().TrimEnd() + "\n";
    }

    public static string Scene(SceneData scene)
    {
        StringBuilder text = new();
        AppendScene(text, scene);
        return text.ToString().TrimEnd() + "\n";
    }

    private static void AppendScene(StringBuilder text, SceneData scene)
    {
        bool anyBlock = false;
        foreach (BlockData block in scene.Blocks)
        {
            // Carriage returns are removed and the text is trimmed, so blocks that are only
            // whitespace are skipped and do not count as text.
            string textOf = ScreenplayRules.Text(block).Replace("\r", "").Trim();
            if (textOf.Length == 0) continue;
            anyBlock = true;
            switch (block.Kind)
            {
                case BlockKind.Heading: text.Append('\n').Append(textOf.ToUpperInvariant()).Append("\n\n"); break;
                case BlockKind.Character: text.Append('\n').Append(textOf.ToUpperInvariant()).Append('\n'); break;
                // A parenthetical "quietly" is written as "(quietly)", while "(quietly)" is kept
                // unchanged; headings, character names and transitions are uppercased.
                case BlockKind.Parenthetical: text.Append(textOf.StartsWith('(') ? textOf : "(" + textOf + ")").Append('\n'); break;
                case BlockKind.Dialogue: text.Append(textOf).Append('\n'); break;
                case BlockKind.Transition: text.Append('\n').Append(textOf.ToUpperInvariant()).Append("\n\n"); break;
                default: text.Append(textOf).Append("\n\n"); break;
            }
        }
        // A scene with no non-empty block still appears, as its title plus a placeholder line, so
        // the scene numbering stays complete.
        if (!anyBlock) text.Append(scene.Title).Append("\n(сцена пока без текста)\n");
    }

    /// <summary>Есть ли в сценах хоть один непустой блок, кроме заголовка сцены.</summary>
    public static bool HasText(IEnumerable<SceneData> scenes) =>
        scenes.SelectMany(scene => scene.Blocks).Any(block => block.Kind != BlockKind.Heading && ScreenplayRules.Text(block).Trim().Length > 0);
}

public static class AiClient
{
    /// <summary>
    /// One shared client serves every call; its 150-second timeout applies to each request, while
    /// the overall wait for a job is set by GiveUpAfter.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        HttpClient client = new() { Timeout = TimeSpan.FromSeconds(150) };
        // The User-Agent carries the app version with three components.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ValvoLor/" + UpdateService.CurrentVersion.ToString(3) + " (Windows; ai)");
        return client;
    }

    /// <summary>
    /// Сервер сам обращается к ИИ: сессия передаётся в теле запроса. Ошибки сервера превращаются
    /// в понятное сообщение, а не в сырой текст ответа.
    /// </summary>
    private static async Task<Reply> CallAsync(Dictionary<string, object?> body, CancellationToken token)
    {
        AccountInfo? account = Account.Current;
        if (account == null || account.Session.Length == 0)
            throw new AiException("signed_out", "Войдите в аккаунт, чтобы запустить ИИ-анализ.");
        // The caller's dictionary is changed in place to carry the session.
        body["session"] = account.Session;
        // The action name is kept only to build the diagnostic detail, e.g. "HTTP 403, start".
        string stage = body.TryGetValue("action", out object? a) ? (a as string) ?? "" : "";
        using StringContent content = new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await Http.PostAsync(CloudAccount.Url("ai.php"), content, token).ConfigureAwait(false);
        string raw = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        Reply? reply = null;
        // The body may not be JSON, for example an HTML error page, so a parse failure leaves
        // reply null and the status-code checks below decide the message.
        try { reply = JsonSerializer.Deserialize<Reply>(raw); } catch (JsonException) { /* HTML ответ сервера */ }
        // Success needs both a 2xx status and "ok": true; a 200 response with ok false falls
        // through to the error branches.
        if (response.IsSuccessStatusCode && reply is { Ok: true }) return reply;
        if (reply?.Message != null) throw new AiException(reply.Error ?? "server", reply.Message);
        int status = (int)response.StatusCode;
        string where = "HTTP " + status + ", " + stage;
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new AiException("not_found", "На сайте ещё нет сервера ИИ-анализа. Попробуйте позже.", where);
        // A 403 or 406 counts as a hosting block when the body names ModSecurity or "Not
        // Acceptable", or when it comes on "start", the request that carries the script text. A
        // 403 on "poll" with neither marker falls through to the generic error.
        if (status is 403 or 406 && (raw.Contains("ModSecurity", StringComparison.OrdinalIgnoreCase)
                                     || raw.Contains("Not Acceptable", StringComparison.OrdinalIgnoreCase) || stage == "start"))
            throw new AiException("host_blocked", "Хостинг отклонил запрос с текстом сценария (защита сайта). Напишите в поддержку ValvoLor.", where);
        // Gateway timeouts, including 524, get a message that suggests analysing one scene.
        if (status is 502 or 503 or 504 or 524)
            throw new AiException("server", "Сервер ИИ-анализа не дождался ответа ИИ. Попробуйте ещё раз — или разберите одну сцену.", where);
        throw new AiException("server", "Сервер ИИ-анализа не ответил. Попробуйте ещё раз.", where);
    }

    /// <summary>Сколько анализов использовано и какой ИИ подключён.</summary>
    public static async Task<AiUsage> UsageAsync(CancellationToken token = default)
    {
        Reply reply = await CallAsync(new Dictionary<string, object?> { ["action"] = "usage" }, token).ConfigureAwait(false);
        return new AiUsage(reply.Used, reply.Limit, reply.Left, reply.Ready, reply.Provider ?? "", reply.ProviderName ?? "ИИ", reply.Company ?? "", reply.Trains);
    }

    /// <summary>Интервал опроса задачи.</summary>
    public static TimeSpan PollEvery { get; set; } = TimeSpan.FromSeconds(3);
    /// <summary>Сколько всего приложение ждёт результата анализа.</summary>
    public static TimeSpan GiveUpAfter { get; set; } = TimeSpan.FromMinutes(6);

    /// <summary>Ставит анализ в очередь на сервере и опрашивает задачу, пока ИИ не ответит.</summary>
    public static async Task<AiResult> RunAsync(AiKind kind, string text, string language, string title, Action<int> onLeft, CancellationToken token = default)
    {
        Reply reply = await CallAsync(new Dictionary<string, object?>
        {
            ["action"] = "start", ["kind"] = Kind(kind), ["text"] = text, ["language"] = language, ["title"] = title,
        }, token).ConfigureAwait(false);
        // The remaining count is reported once, right after the job is accepted, and before any
        // polling.
        onLeft(reply.Left);
        string job = reply.Job ?? "";
        // The deadline is counted from the start reply. With the defaults of 3 seconds and 6
        // minutes, that gives roughly 120 polls at most.
        DateTime giveUp = DateTime.UtcNow + GiveUpAfter;
        // Status is checked before any delay, so a start reply that is already "done" returns at
        // once without polling.
        while (reply.Status != "done")
        {
            if (reply.Status == "failed")
                throw new AiException(reply.Error ?? "failed", reply.Message ?? "ИИ не смог разобрать текст. Попробуйте ещё раз.", reply.Detail);
            if (DateTime.UtcNow >= giveUp)
                throw new AiException("timeout", "ИИ слишком долго не отвечает. Попробуйте ещё раз — или разберите одну сцену.");
            // Cancelling the token ends the wait here by throwing, not by returning a result.
            await Task.Delay(PollEvery, token).ConfigureAwait(false);
            reply = await CallAsync(new Dictionary<string, object?> { ["action"] = "poll", ["job"] = job }, token).ConfigureAwait(false);
        }
        return Parse(kind, reply.Result);
    }

    /// <summary>
    /// Any kind other than Scene or Pitch is sent as "script".
    /// </summary>
    private static string Kind(AiKind kind) => kind switch { AiKind.Scene => "scene", AiKind.Pitch => "pitch", _ => "script" };

    /// <summary>Недостающие поля становятся пустыми; совсем пустой ответ считается ошибкой.</summary>
    public static AiResult Parse(AiKind kind, JsonElement json)
    {
        AiResult result = new() { Kind = kind };
        // Str returns the trimmed string, or "" when the property is missing or not a string. It
        // is only called after the object check below.
        string Str(string name) => json.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : "";
        // A missing result is a default JsonElement whose kind is Undefined, so it ends up here as
        // bad_answer.
        if (json.ValueKind != JsonValueKind.Object) throw new AiException("bad_answer", "ИИ прислал непонятный ответ. Попробуйте ещё раз.");

        result.Summary = Str("summary");
        result.Logline = Str("logline");
        result.Tagline = Str("tagline");
        result.Genre = Str("genre");
        result.Synopsis = Str("synopsis");
        // Cut is true only for a JSON true; "true" as a string or 1 gives false.
        result.Cut = json.TryGetProperty("cut", out JsonElement cut) && cut.ValueKind == JsonValueKind.True;
        if (json.TryGetProperty("strengths", out JsonElement strengths) && strengths.ValueKind == JsonValueKind.Array)
            result.Strengths = strengths.EnumerateArray().Where(s => s.ValueKind == JsonValueKind.String).Select(s => s.GetString()!.Trim()).Where(s => s.Length > 0).ToList();
        if (json.TryGetProperty("findings", out JsonElement findings) && findings.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in findings.EnumerateArray())
            {
                AiFinding? finding = null;
                // Each finding is deserialised on its own, so one malformed item is skipped
                // without losing the others.
                try { finding = JsonSerializer.Deserialize<AiFinding>(item); } catch (JsonException) { }
                if (finding == null || finding.Title.Trim().Length == 0) continue;
                // Номера сцен: без повторов и только положительные
                finding.Scenes = finding.Scenes.Distinct().Where(n => n > 0).ToList();
                result.Findings.Add(finding);
            }
            // Сначала high, затем medium, остальное в конце; внутри группы порядок сохраняется
            result.Findings = [.. result.Findings.OrderBy(f => Rank(f.Priority))];
        }
        // A pitch must have a logline. Other kinds must have at least one finding or a summary,
        // otherwise the reply is rejected.
        if (kind == AiKind.Pitch ? result.Logline.Length == 0 : result.Findings.Count == 0 && result.Summary.Length == 0)
            throw new AiException("bad_answer", "ИИ прислал пустой ответ. Попробуйте ещё раз.");
        return result;
    }

    /// <summary>
    /// Only the exact lowercase "high" and "medium" rank 0 and 1; "High", "low" or null all rank 2.
    /// </summary>
    internal static int Rank(string? p) => p is "high" ? 0 : p is "medium" ? 1 : 2;

    /// <summary>Ответ ai.php.</summary>
    private sealed class Reply
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("used")] public int Used { get; set; }
        [JsonPropertyName("limit")] public int Limit { get; set; }
        [JsonPropertyName("left")] public int Left { get; set; }
        [JsonPropertyName("ready")] public bool Ready { get; set; }
        [JsonPropertyName("provider")] public string? Provider { get; set; }
        [JsonPropertyName("providerName")] public string? ProviderName { get; set; }
        [JsonPropertyName("company")] public string? Company { get; set; }
        [JsonPropertyName("trains")] public bool Trains { get; set; }
        [JsonPropertyName("job")] public string? Job { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("detail")] public string? Detail { get; set; }
        /// <summary>
        /// Result stays a raw element because its shape depends on the analysis kind and is read by
        /// Parse.
        /// </summary>
        [JsonPropertyName("result")] public JsonElement Result { get; set; }
    }
}

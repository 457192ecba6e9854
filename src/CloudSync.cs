/*
 * Keeps whole scenario files on a server through one POST endpoint, where the action field picks
 * the operation. Each public method builds a small dictionary of action and arguments and passes
 * it to CallAsync. CallAsync adds the session and device id, posts the JSON, and turns any reply
 * that is not ok into a CloudException. The results are mapped into the Space, Head and Download
 * records or into the CloudFile and CloudVersion lists. Uploads read, gzip and base64-encode the
 * file, and downloads reverse those steps. LocalPath picks a free file name under Documents for
 * saving.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValvoLor;

// Облачное хранение. Сценарий живёт на сервере, а не только на диске.
//
// Файл уходит в облако целиком, сжатым gzip. Сервер его только хранит и отдаёт обратно байт в байт.
//
//   POST cloud.php
//     { "session": "...", "deviceId": "...", "action": "usage" | "list" | "head" | "put" | "get" | "versions" | "delete" }
public static class CloudDrive
{
    /// <summary>
    /// One client is shared by all calls, and its 60-second timeout covers each whole request,
    /// including large uploads. A timeout surfaces as a cancellation exception from PostAsync, not
    /// as a CloudException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Sent with put as the uploading device's name; the override wins when set.
    /// </summary>
    public static string DeviceName => DeviceNameOverride ?? Environment.MachineName;

    /// <summary>
    /// When set, this replaces Licensing.MachineId in every request body.
    /// </summary>
    public static string? DeviceIdOverride { get; set; }
    public static string? DeviceNameOverride { get; set; }

    /// <summary>
    /// Holds the fields of all actions in one type; each caller reads only its own subset, and the
    /// rest stay 0, false, null or empty.
    /// </summary>
    private sealed class Reply
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }

        [JsonPropertyName("used")] public long Used { get; set; }
        [JsonPropertyName("quota")] public long Quota { get; set; }
        [JsonPropertyName("count")] public int Count { get; set; }

        [JsonPropertyName("rev")] public int Rev { get; set; }
        [JsonPropertyName("title")] public string? Title { get; set; }
        [JsonPropertyName("ext")] public string? Ext { get; set; }
        [JsonPropertyName("deviceName")] public string? DeviceName { get; set; }
        [JsonPropertyName("here")] public bool Here { get; set; }
        [JsonPropertyName("updated")] public string? Updated { get; set; }

        [JsonPropertyName("files")] public List<CloudFile> Files { get; set; } = new();
        [JsonPropertyName("versions")] public List<CloudVersion> Versions { get; set; } = new();
        [JsonPropertyName("data")] public string? Data { get; set; }
    }

    /// <summary>
    /// Writes session and deviceId into the caller's dictionary, overwriting any same keys. Without
    /// a session it throws before any network traffic.
    /// </summary>
    private static async Task<Reply> CallAsync(Dictionary<string, object?> body, CancellationToken token)
    {
        var acc = Account.Current;
        if (acc == null || acc.Session.Length == 0)
            throw new CloudException("signed_out", "Войдите в аккаунт, чтобы пользоваться облаком.");

        body["session"] = acc.Session;
        body["deviceId"] = DeviceIdOverride ?? Licensing.MachineId;

        using var content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync(CloudAccount.Url("cloud.php"), content, token).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);

        // The body is parsed even on an HTTP error so that the server's own message can surface.
        // Text that is not valid JSON becomes null instead of an exception.
        Reply? reply;
        try { reply = JsonSerializer.Deserialize<Reply>(raw); }
        catch (JsonException) { reply = null; }

        // Success needs both a 2xx status and ok:true; a 2xx reply with ok:false or an unparsable
        // body falls through to the throws below.
        if (response.IsSuccessStatusCode && reply is { Ok: true })
            return reply;

        // The server's message is preferred, and its code falls back to "server" when error is
        // missing.
        if (reply?.Message is { } message)
            throw new CloudException(reply.Error ?? "server", message);

        // With no usable message, a 404 becomes not_ready and any other status becomes server with
        // the number, for example "HTTP 500".
        throw new CloudException(response.StatusCode == System.Net.HttpStatusCode.NotFound ? "not_ready" : "server",
            response.StatusCode == System.Net.HttpStatusCode.NotFound
                ? "На сайте ещё нет облака ValvoLor. Попробуйте позже."
                : $"Облако не ответило (HTTP {(int)response.StatusCode}). Попробуйте ещё раз.");
    }

    /// <summary>
    /// A string with no offset is read as UTC, normalised to UTC, then shown in local time. Null,
    /// empty or unparsable input gives null.
    /// </summary>
    private static DateTime? Time(string? iso) =>
        DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                          System.Globalization.DateTimeStyles.AdjustToUniversal |
                          System.Globalization.DateTimeStyles.AssumeUniversal, out var t)
            ? t.ToLocalTime() : null;

    // ------------------------------------------------------------------ действия над всем ящиком

    public static async Task<Space> UsageAsync(CancellationToken token)
    {
        var r = await CallAsync(new() { ["action"] = "usage" }, token).ConfigureAwait(false);
        return new Space(r.Used, r.Quota, r.Count);
    }

    public static async Task<(List<CloudFile> Files, Space Space)> ListAsync(CancellationToken token)
    {
        var r = await CallAsync(new() { ["action"] = "list" }, token).ConfigureAwait(false);
        // Only Utc-kind values are converted; values without an offset come back Unspecified and
        // are kept as is.
        foreach (var f in r.Files)
            f.Updated = f.Updated.Kind == DateTimeKind.Utc ? f.Updated.ToLocalTime() : f.Updated;
        return (r.Files, new Space(r.Used, r.Quota, r.Count));
    }

    // --------------------------------------------------------------- один проект и его версии

    // Узнать, надо ли подтягивать, не качая всё.
    public static async Task<Head> HeadAsync(string project, CancellationToken token = default)
    {
        // Returns revision, title, device and time without the file data, so a caller can compare
        // revisions cheaply.
        var r = await CallAsync(new() { ["action"] = "head", ["project"] = project }, token).ConfigureAwait(false);
        return new Head(r.Rev, r.Title ?? "", r.DeviceName ?? "", r.Here, Time(r.Updated));
    }

    public static async Task<(int Rev, Space Space)> PutAsync(string project, string title, string path, CancellationToken token = default)
    {
        // The whole file is held in memory twice, raw and packed, before the base64 string is
        // built.
        var original = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
        var packed   = Pack(original);
        var r = await CallAsync(new()
        {
            ["action"]     = "put",
            ["project"]    = project,
            ["title"]      = title,
            ["ext"]        = Path.GetExtension(path).ToLowerInvariant(),
            ["data"]       = Convert.ToBase64String(packed),
            ["deviceName"] = DeviceName
        }, token).ConfigureAwait(false);
        return (r.Rev, new Space(r.Used, r.Quota, r.Count));
    }

    public static async Task<Download> GetAsync(string project, int rev = 0, CancellationToken token = default)
    {
        // rev is passed through unchanged, with 0 as the default.
        var r = await CallAsync(new() { ["action"] = "get", ["project"] = project, ["rev"] = rev }, token).ConfigureAwait(false);

        byte[] original;
        // Bad base64 and a bad gzip stream both map to bad_data; other exceptions propagate.
        try { original = Unpack(Convert.FromBase64String(r.Data ?? "")); }
        catch (Exception ex) when (ex is FormatException or InvalidDataException)
        {
            throw new CloudException("bad_data", "Копия в облаке повреждена. Попробуйте другую версию.");
        }

        // A missing title or ext falls back to "Сценарий" and ".valvolor".
        return new Download(r.Rev, r.Title ?? "Сценарий", r.Ext ?? ".valvolor", r.DeviceName ?? "", Time(r.Updated), original);
    }

    public static async Task<List<CloudVersion>> VersionsAsync(string project, CancellationToken token = default)
    {
        var r = await CallAsync(new() { ["action"] = "versions", ["project"] = project }, token).ConfigureAwait(false);
        // Same conversion as in ListAsync: only Utc-kind times become local.
        foreach (var v in r.Versions)
            v.Updated = v.Updated.Kind == DateTimeKind.Utc ? v.Updated.ToLocalTime() : v.Updated;
        return r.Versions;
    }

    public static async Task<Space> DeleteAsync(string project, CancellationToken token)
    {
        // Returns the usage figures after the deletion.
        var r = await CallAsync(new() { ["action"] = "delete", ["project"] = project }, token).ConfigureAwait(false);
        return new Space(r.Used, r.Quota, r.Count);
    }

    // ------------------------------------------------------------------------------ сжатие

    public static byte[] Pack(byte[] file)
    {
        using var ms = new MemoryStream();
        // leaveOpen lets disposing the gzip stream write its trailer while ms stays usable.
        // ToArray must run after this block ends, or the trailer would be missing.
        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(file);
        return ms.ToArray();
    }

    public static byte[] Unpack(byte[] packed)
    {
        // Decompresses fully into memory; corrupt input throws InvalidDataException, which
        // GetAsync turns into bad_data.
        using var src = new System.IO.Compression.GZipStream(new MemoryStream(packed), System.IO.Compression.CompressionMode.Decompress);
        using var dst = new MemoryStream();
        src.CopyTo(dst);
        return dst.ToArray();
    }

    // ------------------------------------------------------------------------ локальный путь

    // В «Мои документы», в папку программы. Имя делаем из названия, при совпадении добавляем номер.
    public static string LocalPath(string title, string ext, string? suffix = null)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ValvoLor");
        // Runs on every call and does nothing when the folder already exists.
        Directory.CreateDirectory(dir);

        var invalid = Path.GetInvalidFileNameChars();
        // Invalid characters become '_', then edge spaces and trailing dots are removed. Where ':'
        // is invalid, "Act 1: Draft." becomes "Act 1_ Draft".
        var name = new string(title.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        if (name.Length == 0) name = "Сценарий";
        // The cut happens before the suffix is added, so the suffix is never truncated.
        if (name.Length > 80) name = name[..80];
        if (suffix != null) name = $"{name} ({suffix})";

        var path = Path.Combine(dir, name + ext);
        // If "Draft.valvolor" exists, the loop tries "Draft 2.valvolor", then "Draft 3.valvolor",
        // and so on. The path is only checked here, not created.
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(dir, $"{name} {n}{ext}");

        return path;
    }

    /// <summary>
    /// Built from the used, quota and count fields of any reply that reports them.
    /// </summary>
    public sealed record Space(long Used, long Quota, int Count);
    public sealed record Head(int Rev, string Title, string DeviceName, bool Here, DateTime? Updated);

    /// <summary>
    /// File holds the unpacked bytes, ready to write to disk.
    /// </summary>
    public sealed record Download(
        int Rev, string Title, string Ext, string DeviceName, DateTime? Updated, byte[] File);
}

// Проект в облаке (ответ list).
public sealed class CloudFile
{
    [JsonPropertyName("project")] public string Project { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("ext")] public string Ext { get; set; } = ".valvolor";
    [JsonPropertyName("rev")] public int Rev { get; set; }
    [JsonPropertyName("size")] public long Size { get; set; }
    /// <summary>
    /// ListAsync turns Utc-kind values into local time.
    /// </summary>
    [JsonPropertyName("updated")] public DateTime Updated { get; set; }
    [JsonPropertyName("deviceName")] public string DeviceName { get; set; } = "";
    [JsonPropertyName("here")] public bool Here { get; set; }
    [JsonPropertyName("versions")] public int Versions { get; set; }
}

// Одна сохранённая версия проекта (ответ versions).
public sealed class CloudVersion
{
    [JsonPropertyName("rev")] public int Rev { get; set; }
    [JsonPropertyName("size")] public long Size { get; set; }
    /// <summary>
    /// VersionsAsync turns Utc-kind values into local time.
    /// </summary>
    [JsonPropertyName("updated")] public DateTime Updated { get; set; }
    [JsonPropertyName("deviceName")] public string DeviceName { get; set; } = "";
}

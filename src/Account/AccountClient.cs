using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValvoLor;

/// Клиент аккаунта (<c>account.php</c>) — профиль создателя, сессии, заявка на PRO, удаление, аватарка.
public sealed class AccountException : Exception
{
    /// Машинный код для UI (not_found, offline, bad_image, …) — текст не сравнивают.
    public string Code { get; }

    public AccountException(string code, string message) : base(message) => Code = code;
}

/// <summary>Обрезка квадрата аватарки: центр (0…1), масштаб 1 (полный квадрат) … 8.</summary>
public readonly record struct AvatarCrop(double X, double Y, double Zoom)
{
    /// Из строки <c>x,y,zoom</c>; битая строка — <see cref="Centre"/>.
    public static AvatarCrop Parse(string? text)
    {
        var parts = (text ?? "").Split(',');
        if (parts.Length != 3) return Centre;
        // Single '&' runs all three parses; if any fails or gives NaN/Infinity, the crop falls
        // back to Centre.
        if (!(double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
              & double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
              & double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var zoom))
            || !double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(zoom))
            return Centre;
        // Out-of-range values are clamped, not rejected: "2,-1,20" becomes (1, 0, 8).
        return new AvatarCrop(Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1), Math.Clamp(zoom, 1, 8));
    }

    /// Строка <c>x,y,zoom</c> для сервера.
    public override string ToString()
        => string.Create(CultureInfo.InvariantCulture, $"{Math.Round(X, 4)},{Math.Round(Y, 4)},{Math.Round(Zoom, 3)}");

    /// Квадрат в пикселях: сторона и левый верхний угол. Ужат до габаритов — бывает ведь
    /// картинка в 1 пиксель шириной, и тогда окно обрезки выталкивает рамку за экран.
    public (double X, double Y, double Side) Square(double width, double height)
    {
        // Example: 200×100 with zoom 2 gives side 50. X=0.5 gives left 75, which is clamped to
        // 0…150.
        var side = Math.Min(width, height) / Zoom;
        // Math.Max keeps the clamp's upper bound at least 0, because Math.Clamp throws when max <
        // min.
        return (Math.Clamp(X * width - side / 2, 0, Math.Max(0, width - side)),
                Math.Clamp(Y * height - side / 2, 0, Math.Max(0, height - side)), side);
    }
    public static readonly AvatarCrop Centre = new(0.5, 0.5, 1);
}

/// Одна сессия из профиля (<c>sessions</c>).
public sealed class AccountSession
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("os")] public string Os { get; set; } = "";
    [JsonPropertyName("appVersion")] public string AppVersion { get; set; } = "";
    [JsonPropertyName("createdAt")] public DateTime? CreatedAt { get; set; }
    [JsonPropertyName("lastSeen")] public DateTime? LastSeen { get; set; }
    /// Это текущее устройство.
    [JsonPropertyName("current")] public bool Current { get; set; }
}

/// Одна отметка об оплате.
public sealed class AccountPayment
{
    [JsonPropertyName("amount")] public decimal Amount { get; set; }
    /// Валюта отметки (по умолчанию KZT).
    [JsonPropertyName("currency")] public string Currency { get; set; } = "KZT";
    [JsonPropertyName("date")] public DateTime? Date { get; set; }
    [JsonPropertyName("method")] public string Method { get; set; } = "";
    [JsonPropertyName("period")] public string Period { get; set; } = "";
}

/// Своя заявка создателя на PRO (ждёт ответа менеджера).
public sealed class ProRequestInfo
{
    [JsonPropertyName("period")] public string Period { get; set; } = "";
    [JsonPropertyName("contact")] public string Contact { get; set; } = "";
    [JsonPropertyName("createdAt")] public DateTime? CreatedAt { get; set; }
}

/// Профиль создателя с сайта. Аватарку отдельно (<see cref="AccountApi.AvatarGetAsync"/>) — она тяжеловесная.
public sealed class AccountProfileInfo
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("nameCustom")] public bool NameCustom { get; set; }
    [JsonPropertyName("providerName")] public string ProviderName { get; set; } = "";
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("provider")] public string Provider { get; set; } = "";
    [JsonPropertyName("plan")] public string Plan { get; set; } = "free";
    /// Промо (по умолчанию none).
    [JsonPropertyName("promo")] public string Promo { get; set; } = "none";
    [JsonPropertyName("avatar")] public int Avatar { get; set; }
    /// Обрезка аватарки (строка <c>x,y,zoom</c>).
    [JsonPropertyName("avatarCrop")] public string AvatarCrop { get; set; } = "";
    [JsonPropertyName("createdAt")] public DateTime? CreatedAt { get; set; }
    [JsonPropertyName("proUntil")] public DateTime? ProUntil { get; set; }
    [JsonPropertyName("sessions")] public List<AccountSession> Sessions { get; set; } = new();
    [JsonPropertyName("payments")] public List<AccountPayment> Payments { get; set; } = new();
    /// Анимированная ли (GIF) аватарка.
    [JsonPropertyName("avatarAnimated")] public bool AvatarAnimated { get; set; }
    [JsonPropertyName("request")] public ProRequestInfo? Request { get; set; }
    /// Тариф PRO.
    public bool IsPro => Plan == "pro";
}

/// HTTP-вызовы <c>account.php</c>. Ответ — JSON; не-JSON / ошибка → исключение.
public static class AccountApi
{
    /// <summary>
    /// One shared client for every call. The 60-second limit also covers avatar uploads.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Case-insensitive matching applies on top of the JsonPropertyName names.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// POST account.php с UTF-8 JSON-телом и сессией в теле (никаких заголовков-авторизации). Бросает
    /// <see cref="AccountException"/> по ошибке сервера: код HTTP-успеха при <c>ok=false</c> и HTTP-ошибка с телом.
    static async Task<JsonElement> CallAsync(Dictionary<string, object?> body, CancellationToken token)
    {
        var account = Account.Current;
        // Checked before any network call, so a signed-out user never reaches the server.
        if (account == null || account.Session.Length == 0)
            throw new AccountException("signed_out", "Войдите в аккаунт.");
        // These keys overwrite any "session" or "deviceId" the caller put in the body.
        body["session"] = account.Session;
        body["deviceId"] = Licensing.MachineId;
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        HttpResponseMessage response;
        try
        {
            response = await Http.PostAsync(CloudAccount.Url("account.php"), content, token).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            // Only connection-level failures become "offline". HTTP error statuses are handled
            // below.
            throw new AccountException("offline", "Нет связи с selvarel.kz. Проверьте интернет и попробуйте ещё раз.");
        }
        catch (TaskCanceledException) when (!token.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as TaskCanceledException. A cancellation the
            // caller asked for is not caught and propagates unchanged.
            throw new AccountException("offline", "selvarel.kz не ответил вовремя. Попробуйте ещё раз.");
        }
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
            JsonElement root = default; var parsed = false;
            // Clone detaches the element from the parsed document. Only an object counts as
            // parsed, because TryGetProperty throws on any other kind.
            try { root = JsonDocument.Parse(text).RootElement.Clone(); parsed = root.ValueKind == JsonValueKind.Object; }
            catch (JsonException) { }
            // Success needs a 2xx status and "ok" as literal JSON true; "ok":1 or "ok":"true"
            // falls through to the error paths.
            if (parsed && response.IsSuccessStatusCode && root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                return root;
            // A JSON "message" wins over the status code. The "error" value becomes Code, or
            // "server" if it is absent.
            if (parsed && root.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
                throw new AccountException(root.TryGetProperty("error", out var c) ? (c.GetString() ?? "server") : "server",
                                           msg.GetString()!);
            // Ответ вообще не от нашего сервера или сервер не разобрался.
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new AccountException("not_ready", "На сайте ещё нет страницы аккаунта ValvoLor 2.4. Попробуйте позже.");
            throw new AccountException("server", "Сервер аккаунтов не ответил (HTTP " + (int)response.StatusCode + "). Попробуйте ещё раз.");
        }
    }

    public static async Task<AccountProfileInfo> ProfileAsync(CancellationToken token)
    {
        var data = await CallAsync(new Dictionary<string, object?> { ["action"] = "profile" }, token).ConfigureAwait(false);
        // If deserialization yields null, an empty profile with defaults ("free", "none", empty
        // lists) is used instead.
        var info = Read(() => data.Deserialize<AccountProfileInfo>(Json)) ?? new AccountProfileInfo();
        // Only Utc-kind values are converted. System.Text.Json gives Utc kind for "Z" timestamps;
        // values without an offset stay Unspecified and are shown as is.
        foreach (var session in info.Sessions) { session.CreatedAt = Local(session.CreatedAt); session.LastSeen = Local(session.LastSeen); }
        foreach (var payment in info.Payments) payment.Date = Local(payment.Date);
        info.CreatedAt = Local(info.CreatedAt);
        if (info.Request != null) info.Request.CreatedAt = Local(info.Request.CreatedAt);
        return info;
    }

    /// Разбор ответа: любая ошибка разбора — «сервер ответил непонятно».
    static T Read<T>(Func<T> read)
    {
        try { return read(); }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or NotSupportedException)
        { throw new AccountException("server", "Сервер аккаунтов ответил непонятно. Обновите сайт или попробуйте позже."); }
    }

    static DateTime? Local(DateTime? t) => t is { Kind: DateTimeKind.Utc } utc ? utc.ToLocalTime() : t;

    /// Смена отображаемого имени; сервер <b>возвращает итог</b>. Ошибка — исключение с текстом для UI.
    public static async Task<string> RenameAsync(string name, CancellationToken token = default)
    {
        // The server may change the name further, so callers should display the returned value
        // rather than their input.
        var data = await CallAsync(new Dictionary<string, object?> { ["action"] = "rename", ["name"] = name.Trim() }, token).ConfigureAwait(false);
        // A missing "name" yields "" instead of an exception.
        return Read(() => data.TryGetProperty("name", out var n) ? (n.GetString() ?? "") : "");
    }

    /// Текущая серверная аватарка. Аватарки ещё нет → <see cref="AccountException"/>("no_avatar") — отдельный случай, не «ошибка».
    public static async Task<(byte[] Data, string Mime, AvatarCrop Crop, int Rev)> AvatarGetAsync(CancellationToken token)
    {
        var data = await CallAsync(new Dictionary<string, object?> { ["action"] = "avatar_get" }, token).ConfigureAwait(false);
        byte[] bytes;
        // Decoded outside Read, so a missing or broken "data" field reports "bad_image" rather
        // than "server". An empty string decodes to zero bytes.
        try { bytes = Convert.FromBase64String(data.GetProperty("data").GetString() ?? ""); }
        catch (Exception ex) when (ex is FormatException or KeyNotFoundException or InvalidOperationException)
        { throw new AccountException("bad_image", "Аватарка на сервере повреждена."); }
        return Read(() => (bytes, data.GetProperty("mime").GetString() ?? "", AvatarCrop.Parse(data.GetProperty("crop").GetString()),
                           data.GetProperty("rev").GetInt32()));
    }

    /// Загрузить / заменить аватарку. Возвращает новый номер ревизии. Формат/размер проверяет сервер
    /// (<see cref="AvatarFile"/> дублирует границы — чтобы до отправки не посылать заведомо лишние мегабайты).
    public static async Task<int> AvatarPutAsync(byte[] data, AvatarCrop crop, CancellationToken token)
    {
        // Base64 inflates the body by a third: a 4,194,304-byte GIF is sent as about 5.6 MB of
        // text.
        var response = await CallAsync(new Dictionary<string, object?>
        {
            ["action"] = "avatar_put",
            ["data"] = Convert.ToBase64String(data),
            ["crop"] = crop.ToString(),
        }, token).ConfigureAwait(false);
        return Read(() => response.GetProperty("rev").GetInt32());
    }

    /// Только обрезка, без перезаливки картинки (панорамирование/масштаб уже загруженной аватарки).
    public static async Task<int> AvatarCropAsync(AvatarCrop crop, CancellationToken token)
    {
        var data = await CallAsync(new Dictionary<string, object?>
        {
            ["action"] = "avatar_crop",
            ["crop"] = crop.ToString(),
        }, token).ConfigureAwait(false);
        return Read(() => data.GetProperty("rev").GetInt32());
    }

    /// Убрать аватарку.
    public static async Task AvatarDeleteAsync(CancellationToken token = default)
        => await CallAsync(new Dictionary<string, object?> { ["action"] = "avatar_delete" }, token).ConfigureAwait(false);

    /// Завершить другую сессию из профиля.
    public static async Task EndSessionAsync(int id, CancellationToken token = default)
        => await CallAsync(new Dictionary<string, object?> { ["action"] = "session_end", ["id"] = id }, token).ConfigureAwait(false);

    /// Завершить все сессии, кроме текущей. <returns>сколько закрыто</returns>
    public static async Task<int> EndOtherSessionsAsync(CancellationToken token)
    {
        var data = await CallAsync(new Dictionary<string, object?> { ["action"] = "sessions_end_others" }, token).ConfigureAwait(false);
        // A missing "ended" counts as 0 closed sessions.
        return Read(() => data.TryGetProperty("ended", out var n) ? n.GetInt32() : 0);
    }

    /// Сроки PRO для заявки.
    public static readonly string[] Periods = { "month", "year", "lifetime", "student" };

    /// Заявка на PRO: срок + контакт. comment — необязательно.
    public static async Task ProRequestAsync(string period, string contact, string comment, CancellationToken token)
        => await CallAsync(new Dictionary<string, object?>
        {
            ["action"] = "pro_request", ["period"] = period, ["contact"] = contact.Trim(), ["comment"] = comment.Trim(),
        }, token).ConfigureAwait(false);

    /// Отозвать свою заявку.
    public static async Task CancelProRequestAsync(CancellationToken token = default)
        => await CallAsync(new Dictionary<string, object?> { ["action"] = "pro_request_cancel" }, token).ConfigureAwait(false);

    /// Удалить аккаунт и все его данные (с подтверждением «delete»).
    public static async Task DeleteAccountAsync(CancellationToken token)
        => await CallAsync(new Dictionary<string, object?> { ["action"] = "delete", ["confirm"] = "delete" }, token).ConfigureAwait(false);
}

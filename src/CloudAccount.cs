using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ValvoLor;

/// <summary>
/// The cloud account. It registers a sign-in with the server and accepts the returned plan
/// token only when it was issued for this account and machine. It also keeps the promo
/// counters and signs out.
/// </summary>
public static class CloudAccount
{
    /// <summary>Root of the account service API.</summary>
    public const string Api = "https://accounts.example/api/";

    /// <summary>Overrides the API root when set.</summary>
    public static string? ApiOverride { get; set; }
    internal static string Url(string name) => (ApiOverride ?? Api) + name;

    /// <summary>
    /// Every request body starts from this. The deviceId sent here is the same machine id that
    /// Apply later requires in the token's Device claim.
    /// </summary>
    private static Dictionary<string, object?> Device() => new()
    {
        ["deviceId"] = Licensing.MachineId,
        ["platform"] = "windows",
        ["os"] = OsName(),
        ["appVersion"] = UpdateService.CurrentVersion.ToString(3),
    };

    /// <summary>Whether the last accepted reply marked the account as a promo member.</summary>
    public static bool PromoMember { get; private set; }

    /// <summary>
    /// Reads the promo counters from the status endpoint, with a 5 second budget. Failures
    /// are ignored.
    /// </summary>
    public static async Task FetchPromoAsync(CancellationToken token)
    {
        try
        {
            // The linked source lets the caller's token still cancel, while the 5 second cap ends
            // the wait on its own.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            using var response = await AuthService.Client.GetAsync(Url("status.php"), cts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return;
            var reply = JsonSerializer.Deserialize<CloudReply>(await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false));
            // The counters are taken only from a reply that reports accounts as enabled. Otherwise
            // the previous values stay.
            if (reply?.Accounts != true) return;
            // Negative counts are clamped to zero, so -1 in PromoLeft only ever means "not yet
            // known".
            if (reply.PromoTotal is { } total) PromoTotal = System.Math.Max(0, total);
            if (reply.PromoLeft is { } left) PromoLeft = System.Math.Max(0, left);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException or JsonException) { }
    }

    /// <summary>Promo places left, -1 until known.</summary>
    public static int PromoLeft { get; private set; } = -1;
    /// <summary>
    /// This stays 100 until a status reply carries promoTotal.
    /// </summary>
    public static int PromoTotal { get; private set; } = 100;

    internal static string OsName()
    {
        var v = Environment.OSVersion.Version;
        // Windows 11 still reports major version 10, so build 22000 is the dividing line. For
        // example, 10.0.22631 gives "Windows 11 (10.0.22631)".
        return (v.Major >= 10 && v.Build >= 22000 ? "Windows 11" : v.Major >= 10 ? "Windows 10" : "Windows")
               + $" ({v.Major}.{v.Minor}.{v.Build})";
    }

    private static async Task<(HttpStatusCode, CloudReply?)> PostAsync(string name, Dictionary<string, object?> body, CancellationToken token)
    {
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await AuthService.Client.PostAsync(Url(name), content, token).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        CloudReply? reply = null;
        // A body of 65536 characters or more, or malformed JSON, leaves reply null. Callers then
        // have only the status code.
        if (text.Length < 65536) try { reply = JsonSerializer.Deserialize<CloudReply>(text); } catch (JsonException) { }
        return (response.StatusCode, reply);
    }

    /// <summary>
    /// Takes over a server reply once its plan token proves to be issued for this account
    /// and machine. Otherwise nothing changes and the result is false.
    /// </summary>
    public static bool Apply(AccountInfo account, CloudReply reply)
    {
        var claims = Licensing.Read(reply.License, reply.Signature);
        // The subject must be provider and subject joined by a colon, e.g. "p" and "s" give "p:s",
        // and the device must be this machine. Nothing on the account is written before this check
        // passes.
        if (claims == null || claims.Subject != account.Provider + ":" + account.Subject || claims.Device != Licensing.MachineId) return false;
        account.License = reply.License ?? "";
        account.LicenseSignature = reply.Signature ?? "";
        // An empty session in the reply keeps the one already stored.
        if (!string.IsNullOrEmpty(reply.Session)) account.Session = reply.Session;
        if (!string.IsNullOrWhiteSpace(reply.Name)) account.Name = reply.Name.Trim();
        if (reply.Avatar is { } avatar) account.AvatarRev = avatar;
        // The email is only filled in when none is stored and is never overwritten.
        if (account.Email.Length == 0 && !string.IsNullOrWhiteSpace(reply.Email)) account.Email = reply.Email.Trim();
        // Any promo value other than "member", including a missing one, clears the flag.
        PromoMember = reply.Promo == "member";
        if (reply.PromoLeft is { } left) PromoLeft = System.Math.Max(0, left);
        return true;
    }

    /// <summary>Clock behind <see cref="Licensing"/>; a test hook points it at a fixed day.</summary>
    public static System.Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>The license this account holds is a current PRO grant on this machine.</summary>
    public static bool CachedPro(AccountInfo? account)
        => account != null && Licensing.GrantsPro(Licensing.Read(account.License, account.LicenseSignature), account, Licensing.MachineId, Clock());

    /// <summary>Until when the account's paid PRO lasts, or null when it grants none.</summary>
    public static DateTimeOffset? CachedProUntil(AccountInfo? account)
        => account == null ? null : Licensing.Read(account.License, account.LicenseSignature) is { } c ? Licensing.Until(c) : null;

    /// <summary>Settles the tier from the current account's stored license.</summary>
    public static void ApplyCachedPlan()
        => Usage.ApplyServerPlan(CachedPro(Account.Current));

    /// <summary>
    /// Records a completed identity provider sign-in on the server. Nothing returned is
    /// trusted until <see cref="Apply"/> has checked that the plan token was issued for this
    /// exact account and machine.
    /// </summary>
    public static async Task RegisterAsync(AccountInfo account, CancellationToken token)
    {
        if (account.IdToken.Length == 0) return;
        var body = Device();
        body["provider"] = account.Provider;
        body["idToken"] = account.IdToken;
        body["name"] = account.Name;
        var (status, reply) = await PostAsync("signin.php", body, token).ConfigureAwait(false);
        // The id token is cleared once the post returns, whatever the status. If the post throws,
        // it stays.
        account.IdToken = "";

        // Both silent returns leave the account without a session. Callers see no error.
        if (status == HttpStatusCode.ServiceUnavailable && reply?.Error == "not_configured") return;
        if (status == HttpStatusCode.NotFound) return;  // an endpoint not installed yet is not bad news
        if (status != HttpStatusCode.OK || reply == null || !reply.Ok)
            throw new InvalidDataException(reply?.Message ?? "Сервер аккаунтов ValvoLor не ответил. Попробуйте войти ещё раз чуть позже.");

        // A token that passes the check still counts as a failure when no session was ever stored.
        if (!Apply(account, reply) || account.Session.Length == 0)
            throw new InvalidDataException("Ответ сервера аккаунтов не прошёл проверку. Попробуйте ещё раз.");
    }

    /// <summary>
    /// Re-checks the plan on the server and keeps the new plan token once <see cref="Apply"/>
    /// accepts it. A session the server no longer knows signs the account out.
    /// </summary>
    public static async Task<CloudState> RefreshAsync(CancellationToken token)
    {
        var account = Account.Current;
        // With no account the tier falls back to free.
        if (account == null) { Usage.ApplyServerPlan(false); return CloudState.Unchanged; }
        if (account.Session.Length == 0) return CloudState.NeedsSignIn;
        var body = Device();
        body["session"] = account.Session;
        HttpStatusCode status; CloudReply? reply;
        // Only network errors and timeouts map to Offline. PostAsync already swallows JSON errors,
        // and any other exception propagates.
        try { (status, reply) = await PostAsync("plan.php", body, token).ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return CloudState.Offline; }
        // This is checked before the status code, so a signed_out error signs out whatever HTTP
        // status came with it.
        if (reply?.Error == "signed_out")
        {
            Account.SignOut();
            Usage.ApplyServerPlan(false);
            return CloudState.SignedOut;
        }
        if (status != HttpStatusCode.OK || reply == null || !reply.Ok) return CloudState.Offline;
        var wasPro = Usage.IsPro;
        // A rejected reply is not saved, but the tier is still recomputed from the stored license.
        if (Apply(account, reply)) Account.Save(account);
        Usage.ApplyServerPlan(CachedPro(account));
        // Updated means only that the PRO flag flipped, not that any other field changed.
        return Usage.IsPro != wasPro ? CloudState.Updated : CloudState.Unchanged;
    }

    public static async Task SignOutAsync(string session)
    {
        if (session.Length == 0) return;
        try
        {
            // This has its own 6 second budget and no caller token. The reply is discarded and
            // errors are swallowed.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            _ = await PostAsync("signout.php", new() { ["session"] = session }, cts.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException) { }
    }
}

/// <summary>An error reported by the account server, with its code.</summary>
public sealed class CloudException : Exception
{
    public string Code { get; }
    public CloudException(string code, string message) : base(message) => Code = code;
}

/// <summary>Reply of status.php, signin.php, plan.php and signout.php.</summary>
public sealed class CloudReply
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("accounts")] public bool Accounts { get; set; }
    [JsonPropertyName("promoTotal")] public int? PromoTotal { get; set; }
    [JsonPropertyName("promoLeft")] public int? PromoLeft { get; set; }
    [JsonPropertyName("promo")] public string? Promo { get; set; }
    [JsonPropertyName("license")] public string? License { get; set; }
    [JsonPropertyName("signature")] public string? Signature { get; set; }
    [JsonPropertyName("session")] public string? Session { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("avatar")] public int? Avatar { get; set; }
}

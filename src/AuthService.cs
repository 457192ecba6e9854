using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValvoLor;

/// <summary>
/// Sign-in in the system browser. The account server's sign-in page talks to Google or Apple
/// and sends the browser back to a loopback address with the provider's id token; the server
/// checks that token in <see cref="CloudAccount.RegisterAsync"/>.
/// </summary>
public static class AuthService
{
    /// <summary>Shared client of the account, room and social endpoints.</summary>
    public static readonly HttpClient Client = CreateClient();

    private static HttpClient CreateClient()
    {
        // This 30-second timeout applies to every request made through the shared client.
        HttpClient client = new() { Timeout = TimeSpan.FromSeconds(30) };
        // The header reads like "ValvoLor/1.2.3 (Windows)", using only three version components.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ValvoLor/" + UpdateService.CurrentVersion.ToString(3) + " (Windows)");
        return client;
    }

    /// <summary>URL-safe base64 without padding.</summary>
    public static string Base64Url(byte[] data) => System.Buffers.Text.Base64Url.EncodeToString(data);

    /// <summary>Reverse of <see cref="Base64Url"/>; bad input throws <see cref="FormatException"/>.</summary>
    public static byte[] FromBase64Url(string text) => System.Buffers.Text.Base64Url.DecodeFromChars(text);

    public static Task<AccountInfo> SignInWithGoogleAsync(CancellationToken token) => SignInAsync("google", token);
    public static Task<AccountInfo> SignInWithAppleAsync(CancellationToken token) => SignInAsync("apple", token);

    private static async Task<AccountInfo> SignInAsync(string provider, CancellationToken token)
    {
        // Binding to port 0 lets the OS pick a free loopback port. The probe is stopped so that
        // HttpListener can register the same port as its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var redirect = "http://127.0.0.1:" + port + "/";
        // 16 random bytes give a 22-character state. Only a callback that echoes it back is
        // accepted.
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));

        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();
        // Cancelled or closed: stop listening at once instead of holding the port.
        using var stop = token.Register(listener.Stop);
        Process.Start(new ProcessStartInfo(CloudAccount.Url("login.php") + "?provider=" + provider
            + "&redirect=" + Uri.EscapeDataString(redirect) + "&state=" + state) { UseShellExecute = true });

        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
            var query = context.Request.QueryString;
            // Other requests to the port, such as stray browser fetches, get a 404 and the loop
            // keeps waiting.
            if (query["state"] != state) { context.Response.StatusCode = 404; context.Response.Close(); continue; }

            var idToken = query["id_token"] ?? "";
            var page = Encoding.UTF8.GetBytes("<!doctype html><meta charset=\"utf-8\"><p>"
                + (idToken.Length > 0 ? "Вход выполнен. Вернитесь в ValvoLor." : "Вход не завершён. Вернитесь в ValvoLor.") + "</p>");
            context.Response.ContentType = "text/html; charset=utf-8";
            // The browser gets a page before any error is thrown, so the tab never hangs on a
            // failed sign-in.
            context.Response.Close(page, false);
            if (idToken.Length == 0)
                throw new InvalidOperationException(query["error_description"] ?? "Вход не завершён. Попробуйте ещё раз.");

            // The payload is only read here; the server verifies the signature.
            var parts = idToken.Split('.');
            byte[] payload;
            // A token without exactly three dot-separated parts is reported like bad base64.
            try { payload = parts.Length == 3 ? FromBase64Url(parts[1]) : throw new FormatException(); }
            catch (FormatException) { throw new InvalidDataException("Ответ входа повреждён. Попробуйте ещё раз."); }
            // Malformed JSON throws JsonException, and a missing "sub" throws
            // KeyNotFoundException. "email" and "name" are optional and default to "".
            using var claims = JsonDocument.Parse(payload);
            var root = claims.RootElement;
            return new AccountInfo
            {
                Provider = provider,
                Subject = root.GetProperty("sub").GetString() ?? "",
                Email = root.TryGetProperty("email", out var email) ? email.GetString() ?? "" : "",
                Name = root.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "",
                IdToken = idToken,
            };
        }
    }
}

/// <summary>Which sign-in providers the account server offers; unknown until <see cref="RefreshAsync"/> succeeds.</summary>
public static class AuthConfig
{
    public static bool GoogleEnabled { get; private set; }
    public static bool AppleEnabled { get; private set; }
    public static bool AnyEnabled => GoogleEnabled || AppleEnabled;

    /// <summary>Asks the status endpoint whether accounts are on; true when that changed.</summary>
    public static async Task<bool> RefreshAsync()
    {
        // The whole status check is capped at 10 seconds. A timeout or a non-success status throws
        // and leaves both flags unchanged.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var response = await AuthService.Client.GetAsync(CloudAccount.Url("status.php"), cts.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A missing reply or a missing or non-true "accounts" counts as off. Both providers always
        // follow this one value.
        var on = JsonSerializer.Deserialize<CloudReply>(await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false))?.Accounts == true;
        // Because both flags are always set together, comparing them to the reply value is enough
        // to detect a change.
        if (on == GoogleEnabled && on == AppleEnabled) return false;
        GoogleEnabled = AppleEnabled = on;
        return true;
    }
}

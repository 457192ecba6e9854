/*
 * Helpers for tests that talk to the stub server. The server address comes from VALVOLOR_STUBS,
 * with a loopback default. SignIn creates a test session and stores it through Account.Save, the
 * way a real sign-in is stored. Because the saved account is shared static state, the client calls
 * that follow act as whichever user was passed last to SignIn or As.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ValvoLor;

namespace ValvoLor.Tests;

// Тестовый сервер (stubs/): адрес из VALVOLOR_STUBS и вход тестового пользователя так же, как его сохраняет окно входа.
static class Stub
{
    public static readonly string Base = Environment.GetEnvironmentVariable("VALVOLOR_STUBS") ?? "http://127.0.0.1:5123/";
    static readonly HttpClient Http = new();

    public sealed record User(AccountInfo Account, int Id);

    /// Адрес, где никто не слушает: «нет связи».
    public static string Offline()
    {
        // Port 0 lets the system pick a free port. The listener is stopped at once, so the
        // returned URL points at a port with nothing listening.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/api/";
    }

    public static JsonElement Post(string route, object body) =>
        Http.PostAsJsonAsync(Base + "api/" + route, body).Result.Content.ReadFromJsonAsync<JsonElement>().Result;

    public static User SignIn(string name = "Анна", string? subject = null)
    {
        // Points the app's cloud client at the stub API, so the session made here is also used by
        // the client calls.
        CloudAccount.ApiOverride = Base + "api/";
        // A fresh random subject gives a new user each time unless the caller passes one.
        subject ??= Guid.NewGuid().ToString("N");
        var reply = Post("test/session", new { provider = "google", subject, name });
        var user = new User(new AccountInfo { Provider = "google", Subject = subject, Name = name, Session = reply.GetProperty("session").GetString()! },
                            reply.GetProperty("id").GetInt32());
        As(user);
        return user;
    }

    public static void As(User user) => Account.Save(user.Account);
}

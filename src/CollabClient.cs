/*
 * Sends every room action as a JSON POST to room.php through CallAsync, which adds the session and
 * action name to the body, parses the reply and turns failures into CollabException with a message
 * for the user. The public methods only build the body for each action. Their parameters include
 * the room, invite, a since cursor, held keys, items, scene, text data or a user number. LockAsync
 * is the only one that accepts a 409 reply as a result, so its caller can read who holds the
 * piece. Every call needs a signed-in account; without one CallAsync throws before sending
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ValvoLor;

/// <summary>
/// Работа с сервером соавторства room.php. Все действия идут POST-запросом с JSON на один адрес; при блокировке сцены сервер может ответить 409.
/// </summary>
public static class CollabClient
{
    /// <summary>Вызывает room.php, возвращает ответ, а при неудаче бросает исключение с сообщением для пользователя. При 409 и allowConflict возвращает тело ответа, потому что это не ошибка, а сведения о чужом удержании.</summary>
    internal static async Task<CollabReply> CallAsync(string action, Dictionary<string, object?> body, CancellationToken token, bool allowConflict = false)
    {
        AccountInfo? acct = Account.Current;
        // An empty session counts as signed out, so no request goes out and the caller gets the
        // signed_out code.
        if (acct == null || acct.Session.Length == 0)
        {
            throw new CollabException("signed_out", "Войдите в аккаунт, чтобы работать вместе.");
        }
        // These keys are written into the caller's dictionary itself and overwrite any entries
        // with the same names.
        body["session"] = acct.Session;
        body["action"] = action;
        using StringContent content = new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await AuthService.Client.PostAsync(CloudAccount.Url("room.php"), content, token).ConfigureAwait(false);
        // The body is read before the status is checked, because replies with errors can also
        // carry error and message fields.
        string text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        CollabReply? reply = null;
        // A body that is not valid JSON leaves reply null, and the check below then treats it as a
        // failure instead of letting JsonException escape.
        try { reply = JsonSerializer.Deserialize<CollabReply>(text); } catch (JsonException) { }

        // A 409 is returned only when its body parsed; a 409 with an unreadable body goes on to
        // the error path.
        if (response.StatusCode == HttpStatusCode.Conflict && allowConflict && reply != null)
        {
            return reply;  // конфликт здесь не ошибка: кусок уже держит другой участник
        }
        if (!response.IsSuccessStatusCode || reply == null || !reply.Ok)
        {
            // Code and message come from the reply when it has them. Otherwise the code is server
            // and the message depends on the status: 404 means the site has no room server yet,
            // and anything else gets the generic retry text. For example, a 200 reply with Ok
            // false and no fields gives server with the retry text.
            string error = reply?.Error ?? "server", msg = reply?.Message ?? (response.StatusCode == HttpStatusCode.NotFound ? "На сайте ещё нет сервера соавторства. Попробуйте позже." : "Сервер соавторства не ответил. Попробуйте ещё раз.");
            throw new CollabException(error, msg);
        }
        return reply;
    }

    /// <summary>
    /// An empty dictionary is enough: CallAsync itself adds session and action.
    /// </summary>
    public static Task<CollabReply> CreateAsync(CancellationToken t) => CallAsync("create", [], t);

    public static Task<CollabReply> JoinAsync(string room, string invite, CancellationToken t) =>
        CallAsync("join", new Dictionary<string, object?> { ["room"] = room, ["invite"] = invite }, t);

    /// <summary>
    /// The held keys are turned into a list so they are serialized as a JSON array.
    /// </summary>
    public static Task<CollabReply> PullAsync(string room, long since, IEnumerable<string> hold, CancellationToken t) =>
        CallAsync("pull", new Dictionary<string, object?> { ["room"] = room, ["since"] = since, ["hold"] = hold.ToList() }, t);

    public static Task<CollabReply> PushAsync(string room, IEnumerable<object> items, CancellationToken t) =>
        CallAsync("push", new Dictionary<string, object?> { ["room"] = room, ["items"] = items.ToList() }, t);

    public static Task<CollabReply> LockAsync(string room, string key, CancellationToken t) =>
        CallAsync("lock", new Dictionary<string, object?> { ["room"] = room, ["key"] = key }, t, allowConflict: true);

    public static Task<CollabReply> UnlockAsync(string room, string key, CancellationToken t) =>
        CallAsync("unlock", new Dictionary<string, object?> { ["room"] = room, ["key"] = key }, t);

    /// <summary>Создатель создаёт новое приглашение; комната и история остаются.</summary>
    public static Task<CollabReply> NewInviteAsync(string room, CancellationToken t) =>
        CallAsync("invite", new Dictionary<string, object?> { ["room"] = room }, t);

    /// <summary>Создатель удаляет участника из комнаты.</summary>
    public static Task<CollabReply> RemoveAsync(string room, int user, CancellationToken t) =>
        CallAsync("remove", new Dictionary<string, object?> { ["room"] = room, ["user"] = user }, t);

    public static Task<CollabReply> LeaveAsync(string room, CancellationToken t) =>
        CallAsync("leave", new Dictionary<string, object?> { ["room"] = room }, t);

    public static Task<CollabReply> TitleAsync(string room, string title, CancellationToken t) =>
        CallAsync("title", new Dictionary<string, object?> { ["room"] = room, ["title"] = title }, t);

    public static Task<CollabReply> ChatSendAsync(string room, string data, CancellationToken t) =>
        CallAsync("chat_send", new Dictionary<string, object?> { ["room"] = room, ["data"] = data }, t);

    public static Task<CollabReply> ChatPullAsync(string room, long since, CancellationToken t) =>
        CallAsync("chat_pull", new Dictionary<string, object?> { ["room"] = room, ["since"] = since }, t);

    public static Task<CollabReply> MarksPushAsync(string room, string scene, string data, CancellationToken t) =>
        CallAsync("marks_push", new Dictionary<string, object?> { ["room"] = room, ["scene"] = scene, ["data"] = data }, t);

    public static Task<CollabReply> MarksPullAsync(string room, long since, CancellationToken t) =>
        CallAsync("marks_pull", new Dictionary<string, object?> { ["room"] = room, ["since"] = since }, t);
}

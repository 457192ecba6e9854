/*
 * Exercises shared projects: the owner shares a project through CollabSession.ShareAsync, which
 * puts an invite code on project.Collab, and a second user joins with that code. Stub.SignIn and
 * Stub.As set which user the server sees, so each step first switches to the user who owns that
 * session. The tests cover scene locks, syncing, code rotation, member removal, marks, the
 * encrypted chat and the code and cipher helpers in CollabCrypto, along with the error codes they
 * raise.
 */
using ValvoLor;
using Xunit;

namespace ValvoLor.Tests;

// Задачи 26–30: общий проект, вступление по коду, совместная правка со сценой у одного автора, пометки, чат проекта
// (CollabSession, CollabClient, CollabCrypto, MarksSync, ChatPayload).
public class CollabTests
{
    /// <summary>
    /// Builds a two-scene project with a fresh ProjectId; other test classes reuse it, and the
    /// title lets successive uploads differ.
    /// </summary>
    internal static ProjectData Script(string title = "Пробный")
    {
        var project = new ProjectData { Title = title, ProjectId = Guid.NewGuid().ToString("N") };
        project.Scenes.Add(new SceneData { Title = "Кухня", Blocks = { BlockData.TextBlock(BlockKind.Heading, "ИНТ. КУХНЯ - ДЕНЬ"), BlockData.TextBlock(BlockKind.Action, "Анна варит кофе.") } });
        project.Scenes.Add(new SceneData { Title = "Двор", Blocks = { BlockData.TextBlock(BlockKind.Heading, "НАТ. ДВОР - ВЕЧЕР"), BlockData.TextBlock(BlockKind.Character, "БОРИС"), BlockData.TextBlock(BlockKind.Dialogue, "Кофе остыл.") } });
        return project;
    }

    /// <summary>
    /// Signs in the owner, shares a new project, then signs in a second user who joins with the
    /// code. editing gives the index of a scene the owner holds while sharing, which the other
    /// member then finds locked. The second user is still the signed-in one when this returns.
    /// </summary>
    private static async Task<(CollabSession Owner, CollabSession Writer, Stub.User Anna, Stub.User Boris)> SharedAsync(int? editing = null)
    {
        var anna = Stub.SignIn("Анна");
        var project = Script();
        var owner = await CollabSession.ShareAsync(project, editing is { } i ? project.Scenes[i].Id : null!, default);
        var code = project.Collab!.Code;   // код, который окно даёт скопировать
        var boris = Stub.SignIn("Борис");
        return (owner, await CollabSession.JoinAsync(code, default), anna, boris);
    }

    [Fact]
    public async Task CoAuthorsJoinByCodeAndSyncBothWaysWithOneWriterPerScene()
    {
        var (owner, writer, anna, boris) = await SharedAsync(editing: 0);
        string[] Titles(CollabSession s) => s.Project.Scenes.Select(x => x.Title).ToArray();
        Assert.Equal(Titles(owner), Titles(writer));
        Assert.Equal(("owner", "writer"), (owner.Link.Role, writer.Link.Role));
        string first = owner.Project.Scenes[0].Id, second = owner.Project.Scenes[1].Id;

        Assert.Equal("Анна", await writer.TryLockAsync(first));   // сцену правит автор: Борису только читать
        Assert.NotNull(writer.LockedByOther(first));
        // TryLockAsync gives null when the lock is won and the holder's name when another author
        // has the scene.
        Assert.Null(await writer.TryLockAsync(second));
        writer.Project.Scenes[1].Blocks.Add(BlockData.TextBlock(BlockKind.Dialogue, "Сварю ещё."));
        await writer.SyncAsync(default);
        await CollabClient.TitleAsync(writer.Link.RoomId, "Редактор", default);

        Stub.As(anna);
        // The owner's sync reports the second scene as changed and brings in both the added line
        // and the member title set by the co-author. That scene is now the co-author's, so the
        // owner's lock attempt returns that name.
        Assert.Contains(second, (await owner.SyncAsync(default)).ScenesChanged);
        Assert.Equal("Редактор", owner.Members.Single(m => !m.Me).Title);
        Assert.Equal("Сварю ещё.", ScreenplayRules.Text(owner.Project.Scenes[1].Blocks[^1]));
        Assert.Equal("Борис", await owner.TryLockAsync(second));
        owner.Project.Scenes[0].Title = "Кухня ночью";
        await owner.SyncAsync(default);

        Stub.As(boris);
        await writer.SyncAsync(default);
        Assert.Equal("Кухня ночью", writer.Project.Scenes[0].Title);
    }

    [Fact]
    public async Task TheOwnerRotatesTheCodeRemovesAMemberAndClosesTheRoomByLeaving()
    {
        var (owner, writer, anna, boris) = await SharedAsync();
        Assert.Equal("owner_only", (await Assert.ThrowsAsync<CollabException>(() => CollabClient.NewInviteAsync(writer.Link.RoomId, default))).Code);

        Stub.As(anna);
        var oldCode = owner.Link.Code;
        owner.Link.Invite = (await CollabClient.NewInviteAsync(owner.Link.RoomId, default)).Invite;   // как CollabRoomScope.IssueNewCode
        Assert.NotEqual(oldCode, owner.Link.Code);
        await CollabClient.RemoveAsync(owner.Link.RoomId, boris.Id, default);

        Stub.As(boris);
        // Once removed, the co-author can no longer sync, and the code from before rotation no
        // longer admits anyone.
        await Assert.ThrowsAsync<CollabException>(() => writer.SyncAsync(default));
        await Assert.ThrowsAsync<CollabException>(() => CollabSession.JoinAsync(oldCode, default));

        Stub.As(anna);
        await CollabClient.LeaveAsync(owner.Link.RoomId, default);
        await Assert.ThrowsAsync<CollabException>(() => owner.SyncAsync(default));
    }

    [Fact]
    public async Task MarksReachTheOtherAuthorAndTheirRemovalToo()
    {
        var (owner, writer, anna, boris) = await SharedAsync();
        var scene = owner.Project.Scenes[0].Id;
        var members = writer.Members.Select(m => m.Id).ToList();
        Stub.As(anna);
        MarksSync.Set(owner.Link, scene, anna.Id, [new MarkData { Id = "m1", Quote = "Анна варит кофе.", Note = "Смешнее?", Color = 2 }]);
        await MarksSync.PushAsync(owner.Link, scene, anna.Id, default);

        Stub.As(boris);
        // PullAsync returns the ids of the scenes whose marks changed among the listed members,
        // and each mark arrives with its author's id, note and colour.
        Assert.Equal([scene], await MarksSync.PullAsync(writer.Link, members, boris.Id, default));
        var (user, mark) = Assert.Single(MarksSync.All(writer.Link, scene));
        Assert.Equal((anna.Id, "Смешнее?", 2), (user, mark.Note, mark.Color));
        mark.Block = 3;   // the paragraphs before it were deleted since
        // Locate re-finds the mark by its quote once the stored block index no longer fits. Here
        // the quote sits in paragraph 1 of the two, starting after "Всё. " at character 5 with
        // length 16.
        Assert.Equal(new MarkAnchor.Place(1, 5, 16), MarkAnchor.Locate(["Ночь.", "Всё. Анна варит кофе."], mark));

        Stub.As(anna);
        // Pushing an empty list is how a removal reaches the other author: after the pull, no
        // marks remain for the scene.
        MarksSync.Set(owner.Link, scene, anna.Id, []);
        await MarksSync.PushAsync(owner.Link, scene, anna.Id, default);
        Stub.As(boris);
        await MarksSync.PullAsync(writer.Link, members, boris.Id, default);
        Assert.Empty(MarksSync.All(writer.Link, scene));
    }

    [Fact]
    public async Task ProjectChatIsReadOnlyWithTheRoomKeyAndKeepsTheSceneLink()
    {
        var (owner, writer, anna, _) = await SharedAsync();
        var scene = owner.Project.Scenes[1].Id;
        // ChatPayload.Seal encrypts the text and the scene id with the room key, and the message
        // is sent in that sealed form.
        await CollabClient.ChatSendAsync(writer.Link.RoomId, ChatPayload.Seal(writer.Link, "Глянь двор", scene), default);

        Stub.As(anna);
        var message = Assert.Single((await CollabClient.ChatPullAsync(owner.Link.RoomId, 0, default)).Messages);
        var payload = ChatPayload.Open(owner.Link, message.Data);
        Assert.Equal(("Глянь двор", scene), (payload!.Text, payload.Scene));
        // Pulling after the last seen message id returns nothing, so the id works as a read
        // cursor.
        Assert.Empty((await CollabClient.ChatPullAsync(owner.Link.RoomId, message.Id, default)).Messages);
        Assert.Null(ChatPayload.Open(new CollabLink { RoomId = owner.Link.RoomId, Key = CollabCrypto.NewKey() }, message.Data));
    }

    [Fact]
    public void APastedCodeMayBreakAcrossLinesButACutOneIsRefused()
    {
        var link = new CollabLink { RoomId = AuthService.Base64Url(new byte[16]), Invite = AuthService.Base64Url(new byte[16]), Key = CollabCrypto.NewKey() };
        var code = CollabCrypto.MakeCode(link);
        // ReadCode finds the code inside surrounding text and across a line break with
        // indentation. A code shortened by four characters, or one whose first five characters are
        // replaced, is refused as bad_code.
        Assert.Equal((link.RoomId, link.Invite, link.Key), CollabCrypto.ReadCode("Код: " + code[..20] + "\r\n " + code[20..]));
        Assert.Equal("bad_code", Assert.Throws<CollabException>(() => CollabCrypto.ReadCode(code[..^4])).Code);
        Assert.Equal("bad_code", Assert.Throws<CollabException>(() => CollabCrypto.ReadCode("SFJ2-" + code[5..])).Code);
    }

    [Fact]
    public void APieceOpensOnlyUnderItsOwnRoomAndKey()
    {
        var key = CollabCrypto.NewKey();
        // The room and the piece name are bound to the data, so decrypting under another piece
        // name fails with bad_key, and so does decrypting with another key.
        var data = CollabCrypto.Encrypt(key, "room", "scene:1", "{\"Title\":\"Кухня\"}");
        Assert.Equal("{\"Title\":\"Кухня\"}", CollabCrypto.Decrypt(key, "room", "scene:1", data));
        Assert.Equal("bad_key", Assert.Throws<CollabException>(() => CollabCrypto.Decrypt(key, "room", "scene:2", data)).Code);
        Assert.Equal("bad_key", Assert.Throws<CollabException>(() => CollabCrypto.Decrypt(CollabCrypto.NewKey(), "room", "scene:1", data)).Code);
    }
}

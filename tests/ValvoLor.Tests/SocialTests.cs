/*
 * End-to-end tests of the social features against the stub server. Users sign in through Stub and
 * switch with Stub.As, and each client call acts as the account saved last. The flow runs in
 * order: Boris publishes a public key, Anna adds him by his code, he accepts, and she sends a
 * message and a sealed room invite. Boris then reads the unread count, the message and the invite,
 * and opens the invite with his private key.
 */
using System.Text.Json;
using ValvoLor;
using Xunit;

namespace ValvoLor.Tests;

// Задача 31: друзья по коду, переписка, запечатанное приглашение в проект (SocialClient, SocialIdentity).
public class SocialTests
{
    [Fact]
    public async Task FriendsAddByCodeWriteToEachOtherAndSendASealedProjectInvite()
    {
        var anna = Stub.SignIn("Анна");
        var boris = Stub.SignIn("Борис");
        using var borisKey = SocialIdentity.CreateInMemory();
        // Without this published key, InviteFriendAsync refuses with "no_prekey", as the second
        // test shows.
        await SocialClient.PrekeyPutAsync(borisKey.PublicKey, default);
        var borisCode = (await SocialClient.OverviewAsync(default)).Code!;

        Stub.As(anna);
        await SocialClient.AddAsync("code", borisCode, default);
        Stub.As(boris);
        // Boris accepts the single pending request, which makes the two of them friends before any
        // message is sent.
        await SocialClient.AcceptAsync(Assert.Single((await SocialClient.OverviewAsync(default)).Incoming).Id, default);
        Stub.As(anna);
        await SocialClient.SendAsync(boris.Id, "Привет! Почитаешь?");
        var room = (await CollabClient.CreateAsync(default)).Room!;
        // The invite bytes are all zero, which is enough for the stub. The invite sent to Boris
        // carries the room, the invite and the key.
        var link = new CollabLink { RoomId = room, Invite = AuthService.Base64Url(new byte[16]), Key = CollabCrypto.NewKey() };
        await SocialClient.InviteFriendAsync(boris.Id, link, "Пробный", "Анна", default);

        Stub.As(boris);
        var overview = await SocialClient.OverviewAsync(default);
        var friend = Assert.Single(overview.Friends);
        // Anna's one message counts as unread for Boris.
        Assert.Equal((anna.Id, 1), (friend.Id, friend.Unread));   // значок непрочитанного
        var message = Assert.Single((await SocialClient.HistoryAsync(anna.Id, 0)).Messages);
        Assert.Equal(("Привет! Почитаешь?", false), (message.Body, message.Mine));
        var invite = Assert.Single(overview.Invites);
        // The blob opens only with Boris's private key and the same room id it was sealed for.
        var payload = JsonSerializer.Deserialize<InvitePayload>(borisKey.Open(invite.Room, invite.Blob)!)!;
        Assert.Equal((link.Code, "Пробный", "Анна"), (payload.Code, payload.Title, payload.From));
    }

    [Fact]
    public async Task AnInviteNeedsTheFriendsKeyAndOpensOnlyWithItAfterARestartAndForThatRoom()
    {
        var anna = Stub.SignIn("Анна");
        var boris = Stub.SignIn("Борис");
        var link = new CollabLink { RoomId = AuthService.Base64Url(new byte[16]), Invite = AuthService.Base64Url(new byte[16]), Key = CollabCrypto.NewKey() };
        Stub.As(anna);
        var noKey = await Assert.ThrowsAsync<CollabException>(() => SocialClient.InviteFriendAsync(boris.Id, link, "Пробный", "Анна", default));
        Assert.Equal("no_prekey", noKey.Code);

        var keyFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "social.key");
        using var friend = SocialIdentity.LoadOrCreate(keyFile);
        using var stranger = SocialIdentity.CreateInMemory();
        // The invite is sealed to the friend's public key and bound to "room-1".
        var blob = SocialIdentity.Seal(friend.PublicKey, "room-1", "секрет");
        using (var afterRestart = SocialIdentity.LoadOrCreate(keyFile))
            Assert.Equal("секрет", afterRestart.Open("room-1", blob));
        // A different key or a different room id gives null instead of throwing.
        Assert.Null(stranger.Open("room-1", blob));
        Assert.Null(friend.Open("room-2", blob));
    }
}

/*
 * Drives the account features against the server at Stub.Base: local sign-in without a licence
 * server, the free plan in Usage, sign-out, renaming, avatar upload and cache sync through
 * AvatarStore, and ending sessions. The tests change static settings shared by the whole program,
 * CloudAccount.ApiOverride and AvatarStore.FolderOverride, and set them back so that later tests
 * see the normal values.
 */
using ValvoLor;
using Xunit;

namespace ValvoLor.Tests;

// Задачи 32, 33: вход и выход, страница аккаунта — имя, аватарка, сеансы (CloudAccount, Account, AccountApi, AvatarStore).
public class AccountTests
{
    [Fact]
    public async Task SignInWithoutTheLicenceServerKeepsTheFreePlanAndSignOutForgetsTheAccount()
    {
        CloudAccount.ApiOverride = Stub.Base + "api/";
        var info = new AccountInfo { Provider = "google", Subject = Guid.NewGuid().ToString("N"), Name = "Анна", IdToken = "head.body.sig" };
        await CloudAccount.RegisterAsync(info, default);   // сервер лицензий не настроен: вход остаётся на этом компьютере
        // Without the licence server, both the ID token and the session come back empty, so the
        // account stays local to this computer.
        Assert.Equal(("", ""), (info.IdToken, info.Session));
        Account.Save(info);
        Usage.ApplyServerPlan(CloudAccount.CachedPro(info));
        Assert.True(Account.SignedIn);
        Assert.False(Usage.IsPro);

        Account.SignOut();   // как SignOutAccount в окне
        AvatarStore.Clear();
        Usage.ApplyServerPlan(false);
        Assert.Null(Account.Current);
        Assert.Equal("signed_out", (await Assert.ThrowsAsync<AccountException>(() => AccountApi.ProfileAsync(default))).Code);
    }

    [Fact]
    public async Task TheAccountPageRenamesAndUploadsAnAvatarThatAnotherComputerPicksUp()
    {
        var anna = Stub.SignIn("Анна");
        // A fresh temporary folder keeps the avatar cache empty and separate from the default one,
        // which the finally block restores.
        AvatarStore.FolderOverride = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // RenameAsync returns the name as stored: surrounding spaces are trimmed, and an empty
            // name falls back to the name given at sign-in.
            Assert.Equal("Аня", await AccountApi.RenameAsync(" Аня "));
            Assert.Equal("Анна", await AccountApi.RenameAsync(""));   // пустое имя: снова имя из Google
            byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
            var crop = new AvatarCrop(0.25, 0.75, 2);
            anna.Account.AvatarRev = await AccountApi.AvatarPutAsync(png, crop, default);
            Account.Save(anna.Account);
            var profile = await AccountApi.ProfileAsync(default);
            Assert.Equal((anna.Account.AvatarRev, "free", false), (profile.Avatar, profile.Plan, profile.IsPro));

            AvatarStore.Clear();   // другой компьютер: в кэше пусто
            // With the cache cleared, SyncAsync downloads the avatar again, and its bytes and crop
            // must match the upload exactly.
            Assert.True(await AvatarStore.SyncAsync(default));
            var cached = AvatarStore.For(anna.Account)!.Value;
            Assert.Equal(png, cached.Data);
            Assert.Equal(crop, cached.Crop);
            Assert.Null(AvatarStore.For(new AccountInfo { Provider = "google", Subject = "boris" }));

            await AccountApi.AvatarDeleteAsync();
            Assert.Equal("no_avatar", (await Assert.ThrowsAsync<AccountException>(() => AccountApi.AvatarGetAsync(default))).Code);
            // Raising the local revision makes the next sync pick up the deletion, after which
            // nothing is cached for this account.
            anna.Account.AvatarRev++;
            Assert.True(await AvatarStore.SyncAsync(default));
            Assert.Null(AvatarStore.For(anna.Account));
        }
        finally { AvatarStore.FolderOverride = null; }
    }

    [Fact]
    public async Task OneOrAllOtherSessionsCanBeEnded()
    {
        var subject = Guid.NewGuid().ToString("N");
        Stub.SignIn("Анна", subject);
        Stub.SignIn("Анна", subject);
        Stub.SignIn("Анна", subject);
        var sessions = (await AccountApi.ProfileAsync(default)).Sessions;
        Assert.Equal(3, sessions.Count);
        await AccountApi.EndSessionAsync(sessions.First(s => !s.Current).Id);
        // One other session was already ended by id, so ending the rest removes exactly one and
        // leaves only the current session.
        Assert.Equal(1, await AccountApi.EndOtherSessionsAsync(default));
        Assert.True(Assert.Single((await AccountApi.ProfileAsync(default)).Sessions).Current);
    }

    [Fact]
    public async Task AccountFailuresCarryTheCodesTheWindowActsOn()
    {
        Stub.SignIn();
        CloudAccount.ApiOverride = Stub.Offline();
        Assert.Equal("offline", (await Assert.ThrowsAsync<AccountException>(() => AccountApi.ProfileAsync(default))).Code);
        CloudAccount.ApiOverride = Stub.Base + "api/";
    }
}

/*
 * Tests the plan checks: CloudAccount.RefreshAsync against a stub server, which reports a
 * different CloudState for each session situation. Licences whose signature or claims do not match
 * are refused, and the free-tier limits are counted by Usage. The tests change static state
 * (Account, CloudAccount.ApiOverride, Usage clock and path). The last test restores Usage in
 * finally so later tests see the real clock.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ValvoLor;
using Xunit;

namespace ValvoLor.Tests;

// Задачи 32, 34: тариф и лицензия — перепроверка тарифа, отказ поддельной лицензии, лимиты бесплатного тарифа
// (CloudAccount.RefreshAsync/Apply, Licensing, Usage).
public class PlanTests
{
    [Fact]
    public async Task ThePlanRecheckStaysFreeAndTellsNoSessionOfflineAndAnEndedSessionApart()
    {
        var anna = Stub.SignIn();
        // Signed in but without a paid plan, the recheck reports Unchanged and leaves the plan
        // free.
        Assert.Equal(CloudState.Unchanged, await CloudAccount.RefreshAsync(default));
        Assert.False(Usage.IsPro);

        Account.Save(new AccountInfo { Provider = "google", Subject = "local" });   // вход без подтверждения сервером
        // An account with no server session makes the recheck ask for a new sign-in.
        Assert.Equal(CloudState.NeedsSignIn, await CloudAccount.RefreshAsync(default));

        Stub.As(anna);
        CloudAccount.ApiOverride = Stub.Offline();
        // An unreachable API gives Offline. The real stub address is restored before the next
        // step.
        Assert.Equal(CloudState.Offline, await CloudAccount.RefreshAsync(default));
        CloudAccount.ApiOverride = Stub.Base + "api/";

        await CloudAccount.SignOutAsync(anna.Account.Session);   // сеанс закрыт с другого места
        // A session closed elsewhere gives SignedOut and clears the current account.
        Assert.Equal(CloudState.SignedOut, await CloudAccount.RefreshAsync(default));
        Assert.Null(Account.Current);
    }

    /// <summary>
    /// Returns pro claims for this machine, issued now and valid for 30 days. `change` alters one
    /// field so each refusal case differs in a single claim.
    /// </summary>
    private static LicenseClaims Grant(Action<LicenseClaims>? change = null)
    {
        var now = DateTimeOffset.UtcNow;
        var claims = new LicenseClaims
        {
            Version = 1, Subject = "google:anna", Device = Licensing.MachineId, Plan = "pro",
            Issued = now.ToUnixTimeSeconds(), Expires = now.AddDays(30).ToUnixTimeSeconds(),
        };
        change?.Invoke(claims);
        return claims;
    }

    [Fact]
    public void AForgedOrMissingLicenceIsRefusedAndThePlanStaysFree()
    {
        var account = new AccountInfo { Provider = "google", Subject = "anna" };
        // The claims are genuine, but the signature is 256 random bytes. Apply must reject them.
        var forged = new CloudReply
        {
            Ok = true, Session = "s", License = AuthService.Base64Url(JsonSerializer.SerializeToUtf8Bytes(Grant())),
            Signature = AuthService.Base64Url(RandomNumberGenerator.GetBytes(256)),
        };
        Assert.False(CloudAccount.Apply(account, forged));
        Assert.False(CloudAccount.Apply(account, new CloudReply { Ok = true, Session = "s" }));
        // A refused reply stores neither the session nor the licence on the account.
        Assert.Equal(("", ""), (account.Session, account.License));

        (account.License, account.LicenseSignature) = (forged.License!, forged.Signature!);
        Account.Save(account);
        // Even when the forged licence is saved on disk, the cached plan is checked again and
        // grants nothing.
        CloudAccount.ApplyCachedPlan();
        Assert.Null(CloudAccount.CachedProUntil(account));
        Assert.False(Usage.IsPro);
    }

    [Fact]
    public void AGrantIsRefusedForAnotherAccountOrMachineAFreePlanOrOutsideItsTerm()
    {
        var account = new AccountInfo { Provider = "google", Subject = "anna" };
        var now = DateTimeOffset.UtcNow;
        // The six cases are: another subject, another device, a free plan, an expiry a minute ago,
        // an Until in the past, and an issue time three days ahead.
        Assert.All(new[]
        {
            Grant(c => c.Subject = "google:boris"), Grant(c => c.Device = "another-pc"), Grant(c => c.Plan = "free"),
            Grant(c => c.Expires = now.AddMinutes(-1).ToUnixTimeSeconds()), Grant(c => c.Until = now.AddDays(-1).ToString("o")),
            Grant(c => c.Issued = now.AddDays(3).ToUnixTimeSeconds()),   // часы отведены назад
        }, claims => Assert.False(Licensing.GrantsPro(claims, account, Licensing.MachineId, now)));
    }

    [Fact]
    public void TheFreePlanAllowsThreeLiveProjectsAndTenExportsAMonthAndAnEditedFileGivesNoPro()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Usage.OverridePath = Path.Combine(dir, "usage.json");
        Usage.Clock = () => new DateTime(2026, 3, 15);
        Usage.Reload();
        try
        {
            var paths = Enumerable.Range(0, 3).Select(i => Path.Combine(dir, i + ".valvolor")).ToList();
            foreach (var path in paths)
            {
                var id = Guid.NewGuid().ToString("N");
                Usage.RegisterProject(id);
                File.WriteAllText(path, "{}");
                Usage.AttachPath(id, path);
            }
            for (var i = 0; i < 10; i++) Usage.CountExport();
            Usage.Reload();   // счётчики переживают перезапуск
            // Three saved projects and ten exports use up both limits. Reload shows that the
            // counters were kept in usage.json.
            Assert.Equal((false, 0, false, 0), (Usage.CanCreateProject, Usage.ProjectsLeft, Usage.CanExport, Usage.ExportsLeft));
            // Exports reset on the first day of the following month.
            Assert.Equal(new DateTime(2026, 4, 1), Usage.NextReset);
            File.Delete(paths[0]);
            // Project slots count only files that still exist, so deleting one frees a slot.
            Assert.Equal(1, Usage.ProjectsLeft);   // удалённый файл освобождает место
            Usage.Clock = () => new DateTime(2026, 4, 1);
            // Moving the clock to the next month restores all ten exports without a Reload.
            Assert.Equal(10, Usage.ExportsLeft);

            // Changing the plan name in usage.json by hand does not turn on pro.
            File.WriteAllText(Usage.OverridePath, File.ReadAllText(Usage.OverridePath).Replace("\"Free\"", "\"Pro\""));
            Usage.Reload();
            Assert.False(Usage.IsPro);
        }
        finally
        {
            (Usage.OverridePath, Usage.Clock) = (null, () => DateTime.Now);
            Usage.Reload();
        }
    }
}

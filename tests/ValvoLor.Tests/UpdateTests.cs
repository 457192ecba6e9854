/*
 * Tests for the update check. One test reads the stub's feed and offers an update only when the
 * version is higher. Another checks that Parse rejects a feed without a version, an https link to
 * an ".exe" on the app's own host, or a 64-character checksum. The last verifies an installer's
 * SHA-256 and refuses downloads from any other host. ManifestOverride is static, so the feed test
 * restores it and the stub's version in a finally block.
 */
using System.Security.Cryptography;
using ValvoLor;
using Xunit;

namespace ValvoLor.Tests;

// Задача 39: проверка обновлений — лента, только более новая версия, только свой сайт, установщик по SHA-256 (UpdateService).
public class UpdateTests
{
    [Fact]
    public async Task TheCheckReadsTheFeedAndOffersOnlyAHigherVersion()
    {
        UpdateService.ManifestOverride = Stub.Base + "downloads/latest.json";
        try
        {
            // test/manifest sets the version the stub's feed will report next.
            Stub.Post("test/manifest", new { version = "99.1" });
            var manifest = await UpdateService.CheckAsync(default);
            Assert.Equal("99.1", manifest.Version);
            Assert.True(UpdateService.IsNewer(manifest));
            // The version of the running build is not newer than itself.
            Stub.Post("test/manifest", new { version = UpdateService.CurrentVersion.ToString(3) });
            Assert.False(UpdateService.IsNewer(await UpdateService.CheckAsync(default)));
        }
        finally
        {
            UpdateService.ManifestOverride = null;
            Stub.Post("test/manifest", new { version = "" });
        }
    }

    [Fact]
    public void AFeedIsRefusedWithoutAVersionAnOwnHttpsExeOrAChecksum()
    {
        string Feed(string version, string url, string sha) => $$"""{"version":"{{version}}","url":"{{url}}","sha256":"{{sha}}","notes":["", "Новое"]}""";
        var sha = new string('a', 64);
        // The version string may carry trailing text: "2.5 (демо)" parses as 2.5.0. Blank notes
        // are dropped.
        var good = UpdateService.Parse(Feed("2.5 (демо)", "https://valvolor.example/ValvoLor-2.5.exe", sha));
        Assert.Equal(["Новое"], good.Notes);
        Assert.True(UpdateService.TryParseVersion(good.Version, out var version) && version == new Version(2, 5, 0));
        foreach (var bad in new[]
        {
            Feed("", "https://valvolor.example/a.exe", sha), Feed("2.5", "http://valvolor.example/a.exe", sha),
            Feed("2.5", "https://valvolor.example.evil.test/a.exe", sha), Feed("2.5", "https://valvolor.example/a.zip", sha),
            Feed("2.5", "https://valvolor.example/a.exe", "abc"),
        })
            Assert.Throws<InvalidDataException>(() => UpdateService.Parse(bad));
    }

    [Fact]
    public async Task AnInstallerMustMatchItsChecksumAndComeFromTheOwnSite()
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, "MZ установщик"u8.ToArray());
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        // The checksum is computed in upper-case hex and passed in lower case, so the comparison
        // ignores case.
        Assert.True(await UpdateService.HashMatchesAsync(path, sha.ToLowerInvariant(), default));
        Assert.False(await UpdateService.HashMatchesAsync(path, new string('0', 64), default));
        // The checksum matches, but the stub address is not the app's own site, so the download is
        // refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.DownloadAsync(new UpdateManifest { Url = Stub.Base + "setup.exe", Sha256 = sha }, null, default));
    }
}

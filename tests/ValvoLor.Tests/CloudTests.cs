/*
 * Tests the cloud copy of a saved project through CloudDrive: HeadAsync reports the cloud
 * revision, PutAsync uploads the file and raises the revision by one, and GetAsync returns the
 * file bytes of the latest or a chosen version. ListAsync, VersionsAsync, DeleteAsync and
 * UsageAsync cover the listing, the history, deletion and used space. SavedProject writes each
 * project into a new temporary folder before it is uploaded.
 */
using ValvoLor;
using Xunit;

namespace ValvoLor.Tests;

// Задачи 24, 25: копия в облаке после сохранения, более новая копия с другого компьютера, список, версии, удаление (CloudDrive).
public class CloudTests
{
    private static string SavedProject(string title)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "script.valvolor");
        ProjectStorage.Save(path, CollabTests.Script(title));
        return path;
    }

    [Fact]
    public async Task TheCopyGoesUpAfterSaveAndANewerCopyFromAnotherComputerComesBackByteForByte()
    {
        Stub.SignIn();
        var id = Guid.NewGuid().ToString("N");
        var path = SavedProject("Пробный");
        // Revision 0 means no copy exists yet, so the first upload gets revision 1.
        Assert.Equal(0, (await CloudDrive.HeadAsync(id)).Rev);   // в облаке нет: окно отправляет копию
        Assert.Equal(1, (await CloudDrive.PutAsync(id, "Пробный", path)).Rev);
        Assert.True((await CloudDrive.HeadAsync(id)).Here);

        var laptop = SavedProject("С ноутбука");
        (CloudDrive.DeviceIdOverride, CloudDrive.DeviceNameOverride) = ("laptop", "Ноутбук");
        try { Assert.Equal(2, (await CloudDrive.PutAsync(id, "С ноутбука", laptop)).Rev); }
        finally { (CloudDrive.DeviceIdOverride, CloudDrive.DeviceNameOverride) = (null, null); }

        var head = await CloudDrive.HeadAsync(id);
        Assert.Equal((2, false, "Ноутбук"), (head.Rev, head.Here, head.DeviceName));
        Assert.NotNull(head.Updated);
        Assert.Equal(File.ReadAllBytes(laptop), (await CloudDrive.GetAsync(id)).File);
    }

    [Fact]
    public async Task TheCloudListsProjectsWithTheirSpaceOpensAnOlderVersionAndDeletes()
    {
        Stub.SignIn();
        var id = Guid.NewGuid().ToString("N");
        var path = SavedProject("Первый");
        var first = File.ReadAllBytes(path);
        await CloudDrive.PutAsync(id, "Первый", path);
        ProjectStorage.Save(path, CollabTests.Script("Второй"));
        await CloudDrive.PutAsync(id, "Второй", path);

        var (files, space) = await CloudDrive.ListAsync(default);
        var file = Assert.Single(files);
        // Two uploads of one project give a single entry at revision 2 with two versions, and the
        // used space is above zero but below the quota.
        Assert.Equal((id, "Второй", ".valvolor", 2, 2), (file.Project, file.Title, file.Ext, file.Rev, file.Versions));
        Assert.True(space.Count == 1 && space.Used > 0 && space.Quota > space.Used);
        Assert.Equal([2, 1], (await CloudDrive.VersionsAsync(id)).Select(v => v.Rev));
        Assert.Equal(first, (await CloudDrive.GetAsync(id, 1)).File);

        // Deleting the only project leaves zero files and zero bytes used, so the list comes back
        // empty.
        Assert.Equal((0, 0L), ((await CloudDrive.DeleteAsync(id, default)).Count, (await CloudDrive.UsageAsync(default)).Used));
        Assert.Empty((await CloudDrive.ListAsync(default)).Files);
    }

    [Fact]
    public async Task CloudFailuresCarryTheCodesTheWindowActsOn()
    {
        Account.SignOut();
        Assert.Equal("signed_out", (await Assert.ThrowsAsync<CloudException>(() => CloudDrive.UsageAsync(default))).Code);

        Stub.SignIn();
        CloudAccount.ApiOverride = Stub.Base + "missing/";   // на сайте ещё нет облака: 404 без ответа
        Assert.Equal("not_ready", (await Assert.ThrowsAsync<CloudException>(() => CloudDrive.UsageAsync(default))).Code);
        CloudAccount.ApiOverride = Stub.Base + "api/";
    }
}

/*
 * Tests password-protected projects in PrivateStorage and the Integrity self-check. A protected
 * file holds no readable script text and opens only with the exact password. A password change
 * keeps the earlier file as a backup still readable with the old password. A changed byte or an
 * empty password is refused.
 */
using ValvoLor;
using Xunit;

namespace ValvoLor.Tests;

// Задачи 40, 41, 42: защищённый проект (.valvolorx, PrivateStorage), разблокировка и открытие по паролю, проверка целостности (Integrity).
public class ProtectionTests
{
    private static string NewPath() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "тайна.valvolorx");

    [Fact]
    public void AProtectedProjectOpensOnlyWithItsPassword()
    {
        var path = NewPath();
        var json = ProjectStorage.Serialize(ExportTests.Sample());
        PrivateStorage.Save(path, json, "верный пароль");
        Assert.True(PrivateStorage.IsEncrypted(path));
        // The saved file does not contain the dialogue as readable text.
        Assert.DoesNotContain("Где все", File.ReadAllText(path));
        Assert.Equal("Где все?", ScreenplayRules.Text(ProjectStorage.Deserialize(PrivateStorage.Load(path, "верный пароль")).Scenes[0].Blocks[4]));
        // The password is case-sensitive.
        Assert.Throws<InvalidDataException>(() => PrivateStorage.Load(path, "Верный пароль"));
    }

    [Fact]
    public void ChangingThePasswordKeepsTheOldCopyUnderTheOldOneAndRemovingProtectionWritesPlainJson()
    {
        var path = NewPath();
        PrivateStorage.Save(path, "{\"v\":1}", "старый");
        PrivateStorage.Save(path, "{\"v\":2}", "новый");
        var backup = Assert.Single(ProjectStorage.Backups(path));
        // The backup still opens with the old password and gives the earlier content.
        Assert.Equal("{\"v\":1}", PrivateStorage.Load(backup, "старый"));
        Assert.Equal("{\"v\":2}", PrivateStorage.Load(path, "новый"));
        Assert.Throws<InvalidDataException>(() => PrivateStorage.Load(path, "старый"));

        var plain = Path.ChangeExtension(path, ".valvolor");
        ProjectStorage.Save(plain, ProjectStorage.Deserialize(ProjectStorage.Serialize(ExportTests.Sample())));
        Assert.False(PrivateStorage.IsEncrypted(plain));
        // A missing file reports not encrypted instead of throwing.
        Assert.False(PrivateStorage.IsEncrypted(plain + ".missing"));
        Assert.Throws<InvalidDataException>(() => PrivateStorage.Load(plain, "новый"));
    }

    [Fact]
    public void ATamperedFileOrAnEmptyPasswordIsRefused()
    {
        var path = NewPath();
        // An empty password is refused before any file is written.
        Assert.Throws<InvalidDataException>(() => PrivateStorage.Save(path, "{}", ""));
        Assert.False(File.Exists(path));
        PrivateStorage.Save(path, "{\"v\":1}", "пароль", keepHistory: false);
        var bytes = File.ReadAllBytes(path);
        // Flipping one bit of the last byte makes Load refuse the file.
        bytes[^1] ^= 1;
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => PrivateStorage.Load(path, "пароль"));
        // With keepHistory false, no backup directory is created.
        Assert.False(Directory.Exists(ProjectStorage.BackupDirectory(path)));
    }

    [Fact]
    public void TheIntegrityCheckIsReadBackAndNeverCriesWolfOffWindows()
    {
        if (OperatingSystem.IsWindows()) return; // на Windows проверка пишет якорь в HKCU: здесь не трогаем реестр машины
        var state = Integrity.Check();
        // Check stores its result, and State returns it afterwards.
        Assert.Equal(state, Integrity.State);
        // Off Windows the result is Unsigned, and no signature is reported.
        Assert.Equal(IntegrityState.Unsigned, state);
        Assert.False(Integrity.SignaturePresent);
    }
}

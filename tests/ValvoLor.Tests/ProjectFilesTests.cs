using ValvoLor;
using Xunit;

// Классы программы держат общее состояние (Account, CloudAccount.ApiOverride, Usage): тесты идут по одному.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValvoLor.Tests;

// Задачи 3, 4, 6: открыть, сохранить, версии проекта (ProjectStorage, как их вызывает окно).
public class ProjectFilesTests
{
    private static ProjectData Sample()
    {
        var project = new ProjectData { Title = "Пробный" };
        project.Scenes.Add(new SceneData { Title = "Сцена 1", Blocks = { BlockData.TextBlock(BlockKind.Heading, "ИНТ. КУХНЯ - ДЕНЬ"), BlockData.TextBlock(BlockKind.Action, "Анна варит кофе.") } });
        return project;
    }

    [Fact]
    public void SaveThenLoadKeepsTheScriptAndKeepsABackupOfThePreviousFile()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "script.valvolor");
        var project = Sample();
        ProjectStorage.Save(path, project);
        project.Title = "Второй";
        ProjectStorage.Save(path, project);

        var loaded = ProjectStorage.Load(path);
        Assert.Equal("Второй", loaded.Title);
        Assert.Equal("Анна варит кофе.", ScreenplayRules.Text(loaded.Scenes[0].Blocks[1]));
        Assert.Equal("Пробный", ProjectStorage.Load(Assert.Single(ProjectStorage.Backups(path))).Title);
    }

    [Fact]
    public void LoadRefusesAFileWithNoScenesOrAnUnknownVersion()
    {
        Assert.Throws<InvalidDataException>(() => ProjectStorage.Deserialize("{\"FormatVersion\":2,\"Scenes\":[]}"));
        Assert.Throws<InvalidDataException>(() => ProjectStorage.Deserialize("{\"FormatVersion\":9,\"Scenes\":[{}]}"));
    }
}

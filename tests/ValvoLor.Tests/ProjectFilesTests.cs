/*
 * Tests ProjectStorage saving, loading, repairing and versioning, the recovery envelope, and
 * ProjectHistory undo and redo. Saves go through AtomicWrite, which can keep the previous file in
 * a ".backups" directory next to the project file, and Backups lists those copies. Deserialize
 * both refuses files it cannot use and repairs bad values inside ones it can. Sample builds a
 * one-scene project with a heading and an action.
 */
using ValvoLor;
using Xunit;

// Классы программы держат общее состояние (Account, CloudAccount.ApiOverride, Usage): тесты идут по одному.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValvoLor.Tests;

// Задачи 2–7: создать, открыть, сохранить, версии и восстановление проекта (ProjectStorage, ProjectHistory, как их вызывает окно).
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
        // The second save moves the first file's content into a backup.
        ProjectStorage.Save(path, project);

        var loaded = ProjectStorage.Load(path);
        Assert.Equal("Второй", loaded.Title);
        Assert.Equal("Анна варит кофе.", ScreenplayRules.Text(loaded.Scenes[0].Blocks[1]));
        // The only backup still has the first title.
        Assert.Equal("Пробный", ProjectStorage.Load(Assert.Single(ProjectStorage.Backups(path))).Title);
    }

    [Fact]
    public void LoadRefusesAFileWithNoScenesOrAnUnknownVersion()
    {
        // A file with no scenes is refused, and so is an unknown FormatVersion.
        Assert.Throws<InvalidDataException>(() => ProjectStorage.Deserialize("{\"FormatVersion\":2,\"Scenes\":[]}"));
        Assert.Throws<InvalidDataException>(() => ProjectStorage.Deserialize("{\"FormatVersion\":9,\"Scenes\":[{}]}"));
        // A block Kind of 42 is not a defined value and is refused.
        Assert.Throws<InvalidDataException>(() => ProjectStorage.Deserialize("{\"Scenes\":[{\"Blocks\":[{\"Kind\":42}]}]}"));
    }

    [Fact]
    public void LoadRepairsDamagedValuesInsteadOfRefusingTheFile()
    {
        var p = ProjectStorage.Deserialize("""
            {"FormatVersion":1,"Title":" ","PaperSize":"Legal","Watermark":"Черновик\nне для показа","TitlePage":null,
             "Scenes":[{"Id":"a","Minutes":999,"Status":"?","CardColor":"Lime","RuntimeOverrideSeconds":99999,"Blocks":[{"Kind":"Dialogue","Runs":[{"Text":"Да","Bold":false}]}]},
                       {"Id":"a","Number":null,"Blocks":[]}]}
            """);
        // A blank title gets a default and an unknown paper size falls back to A4. A newline in
        // the watermark becomes a space, the version is raised to 2, and a null title page becomes
        // an empty one.
        Assert.Equal(("Новый сценарий", "A4", "Черновик не для показа", 2, ""), (p.Title, p.PaperSize, p.Watermark, p.FormatVersion, p.TitlePage.Author));
        // A duplicate scene Id is replaced, so the two Ids differ.
        Assert.NotEqual(p.Scenes[0].Id, p.Scenes[1].Id);
        // Minutes 999 is clamped to 240, and the runtime 99999 s to 14400 s (4 h). Unknown status
        // and colour get defaults, and Bold false is stored as null.
        Assert.Equal((240, "Черновик", "Default", 14400d, (bool?)null), (p.Scenes[0].Minutes, p.Scenes[0].Status, p.Scenes[0].CardColor, p.Scenes[0].RuntimeOverrideSeconds, p.Scenes[0].Blocks[0].Runs[0].Bold));
        // A missing number becomes "01", and an empty block list gets one Action block.
        Assert.Equal(("01", BlockKind.Action), (p.Scenes[1].Number, Assert.Single(p.Scenes[1].Blocks).Kind));
    }

    // Задача 2: новый сценарий по шаблону (как NewProjectForm.OnCreate собирает проект).
    [Fact]
    public void ATwelveSceneTemplateSpreadsItsScenesOverThreeActsAndKeepsTheCover()
    {
        var project = new ProjectData { Title = "Полный метр", PaperSize = "Letter", TitlePage = new TitlePageData { Enabled = true, Author = "Анна" } };
        for (var i = 0; i < 12; i++)
            project.Scenes.Add(new SceneData { Phase = StoryStructure.TemplateAct(i, 12), Blocks = { BlockData.TextBlock(BlockKind.Heading, "ИНТ. МЕСТО — ДЕНЬ") } });
        var loaded = ProjectStorage.Deserialize(ProjectStorage.Serialize(project));
        // TemplateAct spreads 12 scenes over acts 0, 1 and 2 as 3, 6 and 3. GroupBy keeps them in
        // first-seen order.
        Assert.Equal(new[] { 3, 6, 3 }, loaded.Scenes.GroupBy(s => s.Phase).Select(g => g.Count()));
        Assert.Equal(("Letter", true, "Анна"), (loaded.PaperSize, loaded.TitlePage.Enabled, loaded.TitlePage.Author));
        // A one-scene template puts its scene in act 0.
        Assert.Equal(0, StoryStructure.TemplateAct(0, 1));
    }

    // Задача 4: автосохранение пишет файл целиком и держит не больше 20 резервных копий; ручные версии не удаляются.
    [Fact]
    public void SavesKeepTwentyBackupsButNeverDropAManualVersion()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "script.valvolor");
        var project = Sample();
        ProjectStorage.Save(path, project);
        var manual = ProjectStorage.CreateManualVersion(path, project);
        for (var i = 0; i < 23; i++) ProjectStorage.AtomicWrite(path, ProjectStorage.Serialize(project), true);
        // Twenty-three backed-up writes leave 20 automatic copies plus the manual version, 21 in
        // all.
        Assert.Equal(21, ProjectStorage.Backups(path).Count);
        // The manual version is listed first.
        Assert.Equal(manual, ProjectStorage.Backups(path)[0]);
        // No temporary files are left next to the project file.
        Assert.Equal(new[] { "script.valvolor", "script.valvolor.backups" }, Directory.GetFileSystemEntries(Path.GetDirectoryName(path)!).Select(Path.GetFileName).Order());

        // With a one-hour interval, a write straight after the others adds no backup, and
        // HistoryDue then reports no copy due.
        ProjectStorage.AtomicWrite(path, ProjectStorage.Serialize(project), true, TimeSpan.FromHours(1));
        Assert.Equal(21, ProjectStorage.Backups(path).Count);
        Assert.False(ProjectStorage.HistoryDue(path, TimeSpan.FromHours(1)));
    }

    // Задача 6: отмена и возврат по снимкам проекта (ProjectHistory, как его ведёт окно), ручная версия.
    [Fact]
    public void UndoAndRedoWalkTheSnapshotsAndANewEditDropsTheRedoBranch()
    {
        var history = new ProjectHistory();
        history.Reset("A");
        history.Record("B");
        // Recording the same snapshot twice in a row stores it once, so the count is 3.
        history.Record("B");
        history.Record("C");
        Assert.Equal(3, history.Count);
        Assert.Equal("B", history.Undo());
        Assert.Equal("A", history.Undo());
        Assert.Null(history.Undo());
        Assert.Equal("B", history.Redo());
        // A new edit after Redo drops the redo branch.
        history.Record("D");
        Assert.False(history.CanRedo);
        Assert.Equal("B", history.Undo());

        for (var i = 0; i < 100; i++) history.Record("step " + i);
        // After a hundred records the history is capped at MaxSteps.
        Assert.Equal(ProjectHistory.MaxSteps, history.Count);
        string? oldest = null;
        for (var i = 0; i < ProjectHistory.MaxSteps - 1; i++) oldest = history.Undo();
        // Before the loop the history held A and B, and a hundred records make 102 entries. The
        // oldest kept is "step 40", so the assert implies MaxSteps is 60 (step 40 to step 99).
        Assert.Equal(("step 40", false), (oldest, history.CanUndo));
    }

    [Fact]
    public void AManualVersionOfAProtectedProjectIsRefused()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "script.valvolor");
        var project = Sample();
        project.PrivateModeEnabled = true;
        Assert.Throws<InvalidOperationException>(() => ProjectStorage.CreateManualVersion(path, project));
        // A path with no saved file is also refused.
        Assert.Throws<InvalidOperationException>(() => ProjectStorage.CreateManualVersion(path + "x", Sample()));
        // A refused manual version leaves no backup directory.
        Assert.False(Directory.Exists(ProjectStorage.BackupDirectory(path)));
    }

    // Задача 7: восстановление сеанса — конверт, который окно пишет через AtomicWrite (RecoveryJson) и читает в ReadRecovery.
    [Fact]
    public void ARecoverySnapshotBringsBackTheUnsavedProjectAndAHalfWrittenOneIsRefused()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Recovery", "last-session.valvolor");
        var state = ProjectStorage.Serialize(Sample());
        // AtomicWrite creates the missing Recovery directory. The envelope holds FilePath, SavedAt
        // and the project JSON.
        ProjectStorage.AtomicWrite(path, "{\"FilePath\":\"/нет/файла.valvolor\",\"SavedAt\":\"2025-01-02T03:04:05+00:00\",\"Project\":" + state + "}");
        var session = System.Text.Json.JsonSerializer.Deserialize<RecoverySession>(File.ReadAllText(path), ProjectStorage.Options)!;
        // The envelope is read with the storage Options and then validated like a normal project.
        ProjectStorage.Validate(session.Project);
        Assert.Equal(("/нет/файла.valvolor", 2025, "Анна варит кофе."), (session.FilePath, session.SavedAt.Year, ScreenplayRules.Text(session.Project.Scenes[0].Blocks[1])));
        // Half a project's JSON throws a JsonException, or a subclass of it.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => ProjectStorage.Deserialize(state[..(state.Length / 2)]));
    }
}

using ValvoLor;
using Xunit;

namespace ValvoLor.Tests;

// Задачи 1, 2, 4, 21, 22: бесплатные лимиты — 3 сценария и 10 экспортов в месяц (Usage, как его зовут EnsureCanCreateProject,
// RegisterNewProject, SaveProject → AttachPath, EnsureCanExport и CountExport). Файл счётчиков и часы — свои у каждого теста.
public class PlanLimitsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Usage is static, so each test points it at its own file and clock and reloads.
    /// </summary>
    public PlanLimitsTests()
    {
        Usage.OverridePath = Path.Combine(_dir, "usage.json");
        Usage.Clock = () => new DateTime(2025, 5, 20);
        Usage.Reload();
    }

    /// <summary>
    /// Restore the real path and clock so later tests and runs see normal state.
    /// </summary>
    public void Dispose()
    {
        Usage.OverridePath = null;
        Usage.Clock = () => DateTime.Now;
        Usage.Reload();
    }

    private string NewFile(string name)
    {
        var path = Path.Combine(_dir, name + ".valvolor");
        File.WriteAllText(path, "{}");
        return path;
    }

    // Общий путь «3 сценария, 10 экспортов, новый месяц, правка файла» — в PlanTests (задача 34); здесь ветви вокруг него.
    [Fact]
    public void OnlyDistinctSavedFilesCountTowardTheThreeProjects()
    {
        foreach (var id in new[] { "a", "unsaved", "c", "d" }) Usage.RegisterProject(id);
        Usage.AttachPath("a", NewFile("a"));
        Usage.AttachPath("c", NewFile("c"));
        // "d" names c's file through "./", which is the same file and is counted once.
        Usage.AttachPath("d", Path.Combine(_dir, ".", "c.valvolor"));
        // A path for an id that was never registered is not counted.
        Usage.AttachPath("unknown", NewFile("x"));
        Assert.Equal((2, true), (Usage.ActiveProjects, Usage.CanCreateProject));
        Usage.AttachPath("unsaved", NewFile("b"));
        // Attaching a file is what makes the third project count.
        Assert.Equal((3, false, true), (Usage.ActiveProjects, Usage.CanCreateProject, Usage.IsTracked("unsaved")));
    }

    [Fact]
    public void ExportsStayCountedWhenTheCalendarGoesBack()
    {
        for (var i = 0; i < 10; i++) Usage.CountExport();
        Usage.Clock = () => new DateTime(2025, 4, 30);
        Usage.Reload();
        // Moving the clock back keeps the May key and count, so it yields no fresh exports.
        Assert.Equal((false, "2025-05", 10), (Usage.CanExport, Usage.MonthKey, Usage.ExportsThisMonth));
    }
}

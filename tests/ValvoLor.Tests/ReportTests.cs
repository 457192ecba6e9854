/*
 * Tests for the statistics report, its CSV export, the per-day volume history and the workday log,
 * checking each against small hand-built projects. The workday tests feed minutes of the day to
 * WorkdayLog.Record and Note and then check Summarize, Save, Load and Days. The second workday
 * test points WorkdayLog.OverrideFolder at a temporary folder and restores it to null in a finally
 * block, because the folder is static and shared with the other tests.
 */
using ValvoLor;
using Xunit;
using K = ValvoLor.BlockKind;

namespace ValvoLor.Tests;

// Задача 19: статистика сценария и её CSV, история объёма по дням (ScriptStatistics, WriterAnalysis.Csv, ActivityHistory).
public class StatisticsTests
{
    [Fact]
    public void StatisticsCountRepliesSpeakersPlacesAndSceneIssues()
    {
        var p = Script.Project(
            Script.Scene("Утро", (K.Heading, "ИНТ. КУХНЯ — УТРО"), (K.Character, "АННА"), (K.Dialogue, "Доброе утро."), (K.Parenthetical, "(пауза)"),
                (K.Dialogue, "Кофе?"), (K.Character, "БОРЯ (ЗК)"), (K.Dialogue, "Да."), (K.Action, "Тишина."), (K.Dialogue, "Кто тут?")),
            Script.Scene("Вечер", (K.Heading, "НАТ. КУХНЯ"), (K.Character, "Анна"), (K.Dialogue, "Пока.")),
            Script.Scene("Пусто"));
        var s = ScriptStatistics.Build(p);
        // Dialogue words are 2+1+1+2+1 = 7. "Кто тут?" follows an action block, so it has no
        // speaker and counts as the one orphan rather than as a turn. That leaves four turns, and
        // the parenthetical between Anna's two lines does not end her cue.
        Assert.Equal((18, 7, 4, 1), (s.Words, s.DialogueWords, s.DialogueTurns, s.OrphanDialogues));
        // "БОРЯ (ЗК)" is counted as БОРЯ without the extension, and "Анна" in the second scene
        // joins "АННА". That gives Anna 3+1 = 4 words, two cues and two scenes.
        Assert.Equal(new[] { ("АННА", 4, 2, 2), ("БОРЯ", 1, 1, 1) }, s.Speakers.Select(x => (x.Name, x.Words, x.Cues, x.Scenes)));
        Assert.Equal(("КУХНЯ", 2), (s.Locations.Single().Name, s.Locations.Single().Scenes));
        Assert.Equal("Диалог без персонажа", Assert.Single(s.Scenes[0].Issues));
        // The "НАТ. КУХНЯ" heading has no time of day, so that scene reports the setting and a
        // single issue about it. The empty third scene reports four issues.
        Assert.Equal(("НАТ.", "Не указано время суток"), (s.Scenes[1].Setting, Assert.Single(s.Scenes[1].Issues)));
        Assert.Equal(4, s.Scenes[2].Issues.Count);
        // The statistics total must agree with the sum of the per-scene runtime rows.
        Assert.Equal(s.Seconds, RuntimeEstimate.Build(p).Sum(t => t.Seconds));
    }

    [Fact]
    public void TheCsvHasFourteenColumnsOnEveryRowAndQuotesTexts()
    {
        var p = Script.Project(Script.Scene("Кухня; \"ночь\"", (K.Heading, "ИНТ. КУХНЯ — НОЧЬ"), (K.Character, "АННА"), (K.Dialogue, "Да.")));
        p.Title = "Сон; явь";
        // Trailing line breaks are trimmed and both CRLF and LF are accepted, so the row count
        // does not depend on the platform newline.
        var rows = WriterAnalysis.Csv(p).TrimEnd().Split(["\r\n", "\n"], StringSplitOptions.None);
        Assert.Equal(1 + 1 + 1 + 1 + 1 + 4, rows.Length);
        foreach (var row in rows)
            Assert.Equal(13, System.Text.RegularExpressions.Regex.Replace(row, "\"(?:[^\"]|\"\")*\"", "").Count(c => c == ';'));
        Assert.StartsWith("Проект;\"Сон; явь\";5;1;1;", rows[1]);
        // The scene field carries its number prefix "01. ", and the quotes inside the title are
        // doubled within the quoted field.
        Assert.StartsWith("Сцена;\"01. Кухня; \"\"ночь\"\"\";5;1;1;", rows[2]);
    }

    [Fact]
    public void ActivityKeepsOnePointPerDayAndNothingForProtectedOrOtherFiles()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "script.valvolor");
        var p = Script.Project(Script.Scene("1", (K.Action, "раз два")));
        // Two records on the same day must merge into one point that keeps the later values: 2+1 =
        // 3 words in 2 scenes.
        ActivityHistory.Record(path, p);
        p.Scenes.Add(Script.Scene("2", (K.Action, "три")));
        ActivityHistory.Record(path, p);
        var point = Assert.Single(ActivityHistory.Read(path));
        Assert.Equal((DateOnly.FromDateTime(DateTime.Today), 3, 2), (point.Day, point.Words, point.Scenes));

        // With private mode on, recording under a new path leaves no history. A path that was
        // never recorded also reads as empty.
        p.PrivateModeEnabled = true;
        ActivityHistory.Record(path + ".copy.valvolor", p);
        Assert.Empty(ActivityHistory.Read(path + ".copy.valvolor"));
        Assert.Empty(ActivityHistory.Read(path + "x"));
    }
}

// Задача 20: отчёт о рабочем дне — минуты, перерывы, проекты, события, файлы по дням (WorkdayLog с OverrideFolder).
public class WorkdayTests
{
    [Fact]
    public void TheDaySummaryCountsActiveMinutesWordsBreaksAndProjects()
    {
        var day = new WorkDay { Date = "2025-03-04" };
        // Minute 540 is 09:00. The third argument marks the minute as active, the fourth is the
        // signed change in words, and the last is the project.
        WorkdayLog.Record(day, 540, true, 30, "Пьеса");
        WorkdayLog.Record(day, 541, true, 900, "Пьеса");
        WorkdayLog.Record(day, 541, false, 5, "Пьеса");
        WorkdayLog.Record(day, 560, true, -12, "Сериал");
        WorkdayLog.Record(day, 570, false, 0, "Сериал");
        // Minute 1440 lies past 23:59, and the summary below does not count it.
        WorkdayLog.Record(day, 1440, true, 1, "Пьеса");
        WorkdayLog.Note(day, 560, "save");
        WorkdayLog.Note(day, 561, "export");

        var s = WorkdayLog.Summarize(day);
        // Span is 560 − 540 + 1 = 21. Active minutes are 540, 541 and 560. Added is 30 + 5 = 35,
        // and the 900-word change does not reach it. BestHour 9 is the hour holding minutes
        // 540–599.
        Assert.Equal((540, 560, 21, 3, 35, 12, 9, 1, 1), (s.First, s.Last, s.Span, s.ActiveMinutes, s.Added, s.Removed, s.BestHour, s.Saves, s.Exports));
        // The break runs from 542, the minute after the last active minute 541, for 18 minutes up
        // to 559.
        Assert.Equal(new WorkBreak(542, 18), Assert.Single(s.Breaks));
        Assert.Equal(new[] { new WorkProject("Пьеса", 2, 35, 0), new WorkProject("Сериал", 1, 0, 12) }, s.Projects);
        // Slots are 15 minutes wide: 540–554 holds the Пьеса minutes and 555–569 holds minute 560.
        // Minute 570 is inactive with no change, so it opens no slot.
        Assert.Equal(new[] { new WorkSlot(540, 35, 0, 2), new WorkSlot(555, 0, 12, 1) }, s.Slots);
        Assert.Equal(("09:00", "—", "21 мин", "2 ч", "2 ч 5 мин"), (WorkdayLog.Clock(540), WorkdayLog.Clock(-1), WorkdayLog.Duration(21), WorkdayLog.Duration(120), WorkdayLog.Duration(125)));
        Assert.True(WorkdayLog.Summarize(new WorkDay { Date = "2025-03-05" }).IsEmpty);
    }

    [Fact]
    public void DaysAreSavedOnlyWhenSomethingHappenedAndADamagedFileReadsAsEmpty()
    {
        WorkdayLog.OverrideFolder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var day = new WorkDay { Date = "2025-03-04" };
            WorkdayLog.Record(day, 600, true, 10, "Пьеса");
            WorkdayLog.Record(day, 600, true, 5, "Пьеса");
            // The two records at minute 600 should be stored as one minute with Add 10 + 5 = 15.
            WorkdayLog.Save(day);
            // A day with nothing in it is not written to disk.
            WorkdayLog.Save(new WorkDay { Date = "2025-03-05" });
            File.WriteAllText(Path.Combine(WorkdayLog.Folder, "2025-03-06.json"), "{не json");

            // Days are listed newest first. A damaged file still appears, but it loads as an empty
            // day.
            Assert.Equal(new[] { new DateOnly(2025, 3, 6), new DateOnly(2025, 3, 4) }, WorkdayLog.Days());
            var loaded = WorkdayLog.Load(new DateOnly(2025, 3, 4));
            Assert.Equal((15, "Пьеса"), (Assert.Single(loaded.Minutes).Add, loaded.Projects.Single()));
            Assert.True(WorkdayLog.Summarize(WorkdayLog.Load(new DateOnly(2025, 3, 6))).IsEmpty);
        }
        finally { WorkdayLog.OverrideFolder = null; }
    }
}

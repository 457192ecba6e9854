/*
 * Tests for user settings, the recent-files list, clamping of the project timing tempo, and the
 * error log. All of them work on files under UserSettings.DataFolder. xUnit makes a new instance
 * for each test and calls Dispose after it, so the settings file and both log files are deleted
 * and no test sees another's output.
 */
using System.Text.Json;
using ValvoLor;
using Xunit;

namespace ValvoLor.Tests;

// Задачи 1, 36, 44: настройки и список недавних файлов (UserSettings), темп хронометража проекта, журнал ошибок (Diagnostics).
// Папка данных — LocalApplicationData (XDG_DATA_HOME в .ci/run).
public class SettingsTests : IDisposable
{
    /// <summary>
    /// The settings file as UserSettings stores it, so a test can corrupt it on purpose.
    /// </summary>
    private static string SettingsFile => Path.Combine(UserSettings.DataFolder, "settings_1_3_amaretti.json");

    public void Dispose()
    {
        foreach (var file in new[] { SettingsFile, Diagnostics.LogPath, Diagnostics.LogPath + ".old" })
            if (File.Exists(file)) File.Delete(file);
    }

    [Fact]
    public void SettingsAreSavedAndLoadedAndADamagedFileGivesDefaultsAndALogLine()
    {
        var settings = UserSettings.Load();
        Assert.Equal(("ru", 120, true), (settings.UiLanguage, settings.AutoSaveSeconds, settings.AutoSave));
        settings.DefaultAuthor = "Анна Ли";
        settings.DarkTheme = true;
        settings.CloudRevs["проект"] = 7;
        settings.Save();
        var loaded = UserSettings.Load();
        Assert.Equal(("Анна Ли", true, 7), (loaded.DefaultAuthor, loaded.DarkTheme, loaded.CloudRevs["проект"]));

        // A truncated JSON file must load as defaults rather than throw, and the JsonException is
        // written to the log.
        File.WriteAllText(SettingsFile, "{\"DefaultAuthor\": ");
        Assert.Equal("", UserSettings.Load().DefaultAuthor);
        Assert.Contains(nameof(JsonException), File.ReadAllText(Diagnostics.LogPath));
    }

    [Fact]
    public void RecentFilesPutTheLastOpenedFirstOnceAndKeepThirty()
    {
        var settings = new UserSettings();
        for (var i = 0; i < 35; i++) settings.Remember($"/сценарии/{i}.valvolor");
        // The path differs from an earlier entry only in case, so it replaces that entry and moves
        // to the front with its new casing. Thirty-five entries are cut to thirty.
        settings.Remember("/СЦЕНАРИИ/10.valvolor");
        Assert.Equal(30, settings.RecentFiles.Count);
        Assert.Equal(new[] { "/СЦЕНАРИИ/10.valvolor", "/сценарии/34.valvolor" }, settings.RecentFiles.Take(2));
        Assert.DoesNotContain("/сценарии/10.valvolor", settings.RecentFiles);
        // Remember also saves the settings, since a fresh Load already sees this file as the last
        // one.
        Assert.Equal("/СЦЕНАРИИ/10.valvolor", UserSettings.Load().LastFile);
    }

    [Fact]
    public void TheTimingTempoIsKeptInRangeWhenAProjectIsLoaded()
    {
        var p = Script.Project(Script.Scene("1"));
        p.Timing = new TimingPreferences { DialogueWordsPerMinute = 1000, ActionWordsPerMinute = 10, PausePerCueSeconds = 9 };
        var loaded = ProjectStorage.Deserialize(JsonSerializer.Serialize(p, ProjectStorage.Options));
        // Out-of-range tempos are clamped on load: 1000 becomes 300, 10 becomes 60 and 9 becomes
        // 5.
        Assert.Equal((300, 60, 5d), (loaded.Timing.DialogueWordsPerMinute, loaded.Timing.ActionWordsPerMinute, loaded.Timing.PausePerCueSeconds));
        p.Timing.PausePerCueSeconds = double.NaN;
        // FromCounts clamps the raw values as well: 300 words at 300 per minute plus 60 words at
        // 60 per minute give 120 s. The NaN pause gives 0.7 s for the single cue.
        Assert.Equal(60 * 2 + 0.7, RuntimeEstimate.FromCounts(300, 60, 1, p.Timing));
    }

    [Fact]
    public void TheErrorLogKeepsEachFaultAndMovesABigLogAside()
    {
        Directory.CreateDirectory(UserSettings.DataFolder);
        // A log just over 2 MiB is moved to ".old" before the new entry is written, so the fresh
        // log holds only that entry.
        File.WriteAllText(Diagnostics.LogPath, new string('x', 2 * 1024 * 1024 + 1));
        Diagnostics.Log(new InvalidDataException("диск отказал"));
        Assert.Contains("System.IO.InvalidDataException: диск отказал", File.ReadAllText(Diagnostics.LogPath));
        Assert.True(new FileInfo(Diagnostics.LogPath).Length < 4096);
        Assert.True(new FileInfo(Diagnostics.LogPath + ".old").Length > 2 * 1024 * 1024);
    }
}

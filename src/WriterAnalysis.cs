/*
 * Builds writer-facing statistics and a semicolon-separated export for a project, with both
 * drawing their counts from ScriptStatistics.Build. The summary totals runtime from the scenes'
 * Minutes. The export writes rows for the project, each scene, each speaker, each location and
 * four acts.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ValvoLor;

public sealed record SpeakerStats(string Name, int Words, int Cues, int Scenes);
public sealed record WriterStats(int Words, int Characters, int DialogueWords, int Minutes, IReadOnlyList<SpeakerStats> Speakers);

public static class WriterAnalysis
{
    /// <summary>
    /// Trims the cue, strips trailing '^' characters and then any trailing parenthesised groups,
    /// and upper-cases the rest. For example, "Anna (off) ^" becomes "Anna (off)", then "Anna",
    /// then "ANNA".
    /// </summary>
    public static string SpeakerName(string cue) =>
        Regex.Replace(cue.Trim().TrimEnd('^').Trim(), @"(?:\s*\([^)]*\)\s*)+$", "").Trim().ToUpperInvariant();

    public static WriterStats Analyze(ProjectData p)
    {
        var s = ScriptStatistics.Build(p);
        // Minutes comes from the project's scenes, not from the estimated seconds, so it can
        // differ from the runtime in the export.
        return new(s.Words, s.Characters, s.DialogueWords, p.Scenes.Sum(x => x.Minutes), s.Speakers);
    }

    public static string Csv(ProjectData p)
    {
        // Doubling embedded quotes and wrapping the field keeps semicolons in titles from
        // splitting columns.
        static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        // The invariant culture keeps the decimal point regardless of machine locale.
        static string N(double t) => t.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        // The header has 14 columns, so every row below must emit 13 separators to stay aligned.
        var b = new StringBuilder("Раздел;Название;Слов;Реплик;Сцен;Секунд;Хронометраж;Источник времени;Акт;Статус;Слов диалога;Локация;Время суток;Замечания\r\n");
        var s = ScriptStatistics.Build(p);
        b.AppendLine($"Проект;{Q(p.Title)};{s.Words};{s.DialogueTurns};{s.Scenes.Count};{N(s.Seconds)};{RuntimeEstimate.Clock(s.Seconds)};Оценка / заданное время;;;{s.DialogueWords};;;");
        // Phase is zero-based, so it is printed plus one.
        foreach (var scene in s.Scenes) b.AppendLine($"Сцена;{Q((scene.Number + ". " + scene.Title))};{scene.Words};{scene.Turns};1;{N(scene.Seconds)};{RuntimeEstimate.Clock(scene.Seconds)};{(scene.Manual ? "Ручное" : "По тексту")};{scene.Phase + 1};{Q(scene.Status)};{scene.DialogueWords};{Q(scene.Place)};{Q(scene.Time)};{Q(scene.Warning)}");
        // Speaker words fill both the word column and the dialogue-word column.
        foreach (var c in s.Speakers) b.AppendLine($"Персонаж;{Q(c.Name)};{c.Words};{c.Cues};{c.Scenes};;;;;;{c.Words};;;");
        foreach (var l in s.Locations) b.AppendLine($"Локация;{Q(l.Name)};;;{l.Scenes};{N(l.Seconds)};{RuntimeEstimate.Clock(l.Seconds)};;;;;{Q(l.Name)};;");
        // Only phases 0 to 3 get act totals, so scenes with other phases are left out of every act
        // row.
        for (int act = 0; act < 4; act++)
        {
            var scenes = s.Scenes.Where(x => x.Phase == act).ToArray();
            var seconds = scenes.Sum(x => x.Seconds);
            b.AppendLine($"Акт;{act+1};{scenes.Sum(x=>x.Words)};{scenes.Sum(x=>x.Turns)};{scenes.Length};{N(seconds)};{RuntimeEstimate.Clock(seconds)};;{act+1};;{scenes.Sum(x=>x.DialogueWords)};;;");
        }
        return b.ToString();
    }
}

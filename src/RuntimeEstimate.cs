/*
 * Estimates screen time for each scene from word counts. Estimate sums the words of dialogue
 * blocks separately from action and shot blocks, and counts each non-empty dialogue block as one
 * cue. FromCounts turns those totals into seconds. Build delegates to TimingCache. SceneIndexAt
 * maps a playback time back to a row, and Clock formats seconds for display.
 */
namespace ValvoLor;

/// <summary>
/// Параметры устойчивой расчётной длительности: диалог и действие читаются с разной скоростью,
/// каждая реплика/реакция добавляет паузу. Автоматическая копия не перезаписывает ручное время.
/// </summary>
public sealed class TimingPreferences
{
    public bool Automatic { get; set; } = true;
    public int DialogueWordsPerMinute { get; set; } = 140;
    public int ActionWordsPerMinute { get; set; } = 180;
    public double PausePerCueSeconds { get; set; } = 0.7;
}

public sealed record SceneTiming(string SceneId, double Start, double Seconds, double EstimatedSeconds,
    int DialogueWords, int ActionWords, bool Manual)
{ public double End => Start + Seconds; }

public static class RuntimeEstimate
{
    /// <summary>
    /// Both reading speeds are clamped, and a non-finite pause falls back to 0.7 s. For example,
    /// 140 dialogue words at 140 wpm plus one cue gives 60 + 0.7 = 60.7 s. With no words the result
    /// is 0 whatever the cue count.
    /// </summary>
    public static double FromCounts(int dialogue, int action, int cues, TimingPreferences settings) =>
        // NaN проходит любую границу.
        dialogue + action is 0 ? 0 : Math.Round(
            dialogue * 60.0 / Math.Clamp(settings.DialogueWordsPerMinute, 60, 300) +
            action * 60.0 / Math.Clamp(settings.ActionWordsPerMinute, 60, 360) +
            cues * (double.IsFinite(settings.PausePerCueSeconds)
                ? Math.Clamp(settings.PausePerCueSeconds, 0, 5) : .7), 1);

    public static double Estimate(SceneData scene, TimingPreferences settings)
    {
        int dialogue = 0, action = 0, cues = 0;
        foreach (var block in scene.Blocks)
        {
            if (block.Kind is not (BlockKind.Action or BlockKind.Dialogue or BlockKind.Shot)) continue;
            int words = ScreenplayRules.WordCount(ScreenplayRules.Text(block));
            if (block.Kind == BlockKind.Dialogue) { dialogue += words; if (words > 0) cues++; }
            else action += words;
        }
        return FromCounts(dialogue, action, cues, settings);
    }

    public static IReadOnlyList<SceneTiming> Build(ProjectData p) => new TimingCache().Build(p);

    /// <summary>
    /// Returns the first row whose End lies after the time. A zero-length row matches only its
    /// exact Start. Times past the last row return the last index, and an empty list returns 0.
    /// </summary>
    public static int SceneIndexAt(IReadOnlyList<SceneTiming> rows, double seconds)
    {
        for (int i = 0; i < rows.Count; i++)
            if (seconds < rows[i].End || rows[i].Seconds == 0 && seconds == rows[i].Start) return i;
        return Math.Max(0, rows.Count - 1);
    }

    public static string Clock(double seconds)
    {
        // Non-finite input is treated as 0 and negatives clamp to 0. For example, 125 gives
        // "02:05" and 3725 gives "01:02:05".
        int total = (int)Math.Clamp(Math.Round(double.IsFinite(seconds) ? seconds : 0),
            0, int.MaxValue);
        return total < 3600 ? $"{total / 60:00}:{total % 60:00}" :
            $"{total / 3600:00}:{total / 60 % 60:00}:{total % 60:00}";
    }
}

namespace ValvoLor;

/// <summary>
/// Инкрементальная сводка таймингов: пересчитывает слова только сцен, чьи
/// блоки изменились, а кумулятивное время начала собирает заново одним проходом.
/// </summary>
public sealed class TimingCache
{
    /// <summary>Подсчёт слов сцены для конкретного списка её блоков.</summary>
    private sealed record Entry(SceneData Scene, List<BlockData> Blocks, int Dialogue, int Action, int Cues);

    private readonly Dictionary<string, Entry> _entries = [];

    /// <summary>Число сцен, пересчитанных за всё время.</summary>
    public int CountedScenes { get; private set; }

    /// <summary>
    /// Сбрасывает кэш одной сцены или, без id, целиком.
    /// </summary>
    public void Invalidate(string id = null)
    {
        if (id == null) _entries.Clear();
        else _entries.Remove(id);
    }

    /// <summary>
    /// Строит тайминги всех сцен проекта по порядку.
    /// </summary>
    public IReadOnlyList<SceneTiming> Build(ProjectData p)
    {
        // Записи удалённых сцен убираются из кэша.
        HashSet<string> live = p.Scenes.Select(s => s.Id).ToHashSet();
        // ToArray snapshots the keys so that removal does not modify the dictionary while it is
        // being enumerated.
        foreach (string id in _entries.Keys.Where(id => !live.Contains(id)).ToArray())
        {
            _entries.Remove(id);
        }

        List<SceneTiming> result = new(p.Scenes.Count);
        double cursor = 0;
        foreach (SceneData s in p.Scenes)
        {
            // Reuse requires the same scene and block list references. Replacing either one forces
            // a recount, while edits inside the same list stay stale until Invalidate.
            if (!_entries.TryGetValue(s.Id, out Entry e) || e.Scene != s || e.Blocks != s.Blocks)
            {
                int dial = 0, act = 0, cue = 0;
                foreach (BlockData b in s.Blocks)
                {
                    if (b.Kind is BlockKind.Action or BlockKind.Dialogue or BlockKind.Shot)
                    {
                        int words = ScreenplayRules.WordCount(ScreenplayRules.Text(b));
                        // Only dialogue blocks with at least one word count as cues. Shot words
                        // are added to action.
                        if (b.Kind == BlockKind.Dialogue) { dial += words; if (words > 0) cue++; }
                        else act += words;
                    }
                }
                e = new Entry(s, s.Blocks, dial, act, cue);
                _entries[s.Id] = e;
                CountedScenes++;
            }
            double computed = RuntimeEstimate.FromCounts(e.Dialogue, e.Action, e.Cues, p.Timing);
            // A finite override wins, clamped to 1–14400 s, and NaN or infinity is ignored. Manual
            // mode uses Minutes clamped to 1–240, so 0 minutes gives 60 s.
            double duration = s.RuntimeOverrideSeconds is { } seconds && double.IsFinite(seconds)
                ? Math.Clamp(seconds, 1, 14400)
                : p.Timing.Automatic ? computed : Math.Clamp(s.Minutes, 1, 240) * 60;
            result.Add(new SceneTiming(
                s.Id, cursor, duration, computed, e.Dialogue, e.Action,
                s.RuntimeOverrideSeconds is { } m && double.IsFinite(m) || !p.Timing.Automatic));
            // Each start is the sum of earlier durations. For example, 90 s and 120 s put the
            // third scene at 210 s.
            cursor += duration;
        }
        return result;
    }
}

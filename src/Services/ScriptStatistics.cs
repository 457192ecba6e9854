/*
 * Computes screenplay statistics in one pass over every scene's blocks, and also builds a detached
 * copy of the project for background use. Build counts words and characters per scene and tracks
 * the active speaker from Character blocks. It groups consecutive dialogue paragraphs into turns
 * and records per-scene issues. It then merges each scene with its runtime timing and aggregates
 * speakers, locations and block-kind counts into the record. Seconds and MedianSeconds are derived
 * from the scene list after construction.
 */
namespace ValvoLor;

/// <summary>Статистика по готовому тексту.</summary>
public sealed record ScriptStatistics(int Words, int Characters, int CharactersWithoutSpaces, int BodyWords,
                                      int DialogueWords, int DialogueTurns, int OrphanDialogues,
                                      IReadOnlyList<SpeakerStats> Speakers, IReadOnlyList<SceneStatistic> Scenes,
                                      IReadOnlyList<LocationStatistic> Locations,
                                      IReadOnlyDictionary<BlockKind, int> Blocks)
{
    /// <summary>Длительность фильма: сумма по сценам.</summary>
    public double Seconds => Scenes.Sum(s => s.Seconds);

    /// <summary>
    /// Sorts scene durations and takes the middle one, or averages the two middle ones for an even
    /// count; durations 30, 60, 90 and 120 give (60 + 90) / 2 = 75, and no scenes give 0.
    /// </summary>
    public double MedianSeconds
    {
        get
        {
            var values = Scenes.Select(s => s.Seconds).Order().ToArray();
            return values.Length == 0 ? 0 : values.Length % 2 is 1
                ? values[values.Length / 2]
                : (values[values.Length / 2 - 1] + values[values.Length / 2]) / 2;
        }
    }

    /// <summary>Считает статистику проекта по сценам, персонажам и локациям.</summary>
    public static ScriptStatistics Build(ProjectData p, IReadOnlyList<SceneTiming>? timings = null)
    {
        // Without supplied timings, runtime is estimated from the same project.
        timings ??= RuntimeEstimate.Build(p);
        // ToDictionary throws if two timings share a SceneId.
        var byScene = timings.ToDictionary(t => t.SceneId);
        // Names are compared case-insensitively, so "ANNA" and "Anna" merge; the set holds scene
        // ids so repeated lines in one scene count that scene once.
        var speakers = new Dictionary<string, (int words, int turns, HashSet<string> scenes)>(StringComparer.OrdinalIgnoreCase);
        var scenes = new List<SceneStatistic>();
        // Every kind starts at zero, so kinds absent from the text still appear with a count.
        var blocks = Enum.GetValues<BlockKind>().ToDictionary(k => k, _ => 0);
        int words = 0, characters = 0, chars = 0, body = 0, dialogWords = 0, turns = 0, orphans = 0;
        foreach (var scene in p.Scenes)
        {
            int w = 0, c = 0, b = 0, d = 0, t = 0, o = 0, headings = 0;
            string speaker = "", heading = "";
            // True means the next non-empty dialogue paragraph starts a new turn.
            var pendingCue = true;
            foreach (var block in scene.Blocks)
            {
                var text = ScreenplayRules.Text(block);
                var n = ScreenplayRules.WordCount(text);
                w += n; c += text.Length; chars += text.Count(ch => !char.IsWhiteSpace(ch));
                if (!string.IsNullOrWhiteSpace(text)) blocks[block.Kind]++;
                // Only the first non-blank heading supplies place and time; later ones only raise
                // the heading count for the issue check.
                if (block.Kind == BlockKind.Heading && !string.IsNullOrWhiteSpace(text)) { headings++; if (heading.Length == 0) heading = text; }
                if (block.Kind is BlockKind.Action or BlockKind.Dialogue or BlockKind.Shot) b += n;
                if (block.Kind == BlockKind.Character)
                {
                    speaker = WriterAnalysis.SpeakerName(text);
                    pendingCue = true;
                }
                else if (block.Kind == BlockKind.Dialogue && n > 0)
                {
                    // Смысловой ответ может состоять из нескольких абзацев. Считаем его одной репликой.
                    var cue = pendingCue;
                    // A Character block followed by dialogue paragraphs of 3 and 2 words gives 5
                    // dialogue words and 1 turn.
                    d += n; if (cue) t++;
                    pendingCue = false;
                    // Dialogue with no active speaker is counted as orphaned and is attributed to
                    // nobody.
                    if (speaker.Length == 0) o++;
                    else
                    {
                        // The tuple is rebuilt and stored back, while the scene set object is
                        // reused across updates.
                        var (sw, st, set) = speakers.GetValueOrDefault(speaker, (0, 0, []));
                        set.Add(scene.Id);
                        speakers[speaker] = (sw + n, st + (cue ? 1 : 0), set);
                    }
                }
                else if (block.Kind is not (BlockKind.Parenthetical or BlockKind.Dialogue))
                {
                    // После любого другого блока имя персонажа больше не действует.
                    speaker = "";
                    // An empty dialogue paragraph or a parenthetical skips both branches, so the
                    // speaker and pending cue survive, and dialogue, parenthetical, dialogue stays
                    // one turn.
                    pendingCue = true;
                }
            }
            var (place, time, kind) = HeadingAssist.Parts(heading);
            // The slash test runs first so a mixed "ИНТ./НАТ." heading is not labelled as
            // interior; Russian and English prefixes map to the same labels.
            var kindLabel = kind.Contains('/') ? "ИНТ./НАТ."
                            : kind.StartsWith("ИНТ") || kind.StartsWith("INT") ? "ИНТ."
                            : kind.StartsWith("НАТ") || kind.StartsWith("EXT") ? "НАТ."
                            : "Не указано";
            var issues = new List<string>();
            if (b == 0) issues.Add("Нет действия или диалога");
            if (headings == 0) issues.Add("Нет заголовка сцены");
            if (headings > 1) issues.Add("Несколько заголовков");
            if (place.Length == 0) issues.Add("Не указана локация");
            if (time.Length == 0) issues.Add("Не указано время суток");
            if (o > 0) issues.Add("Диалог без персонажа");
            // A scene missing from timings gets 0 seconds and is not marked manual.
            var timing = byScene.GetValueOrDefault(scene.Id);
            scenes.Add(new SceneStatistic(scene.Id, scene.Number, scene.Title, scene.Phase, scene.Status,
                w, b, c, d, t, o, timing?.Seconds ?? 0d, timing?.Manual == true, place, time, kindLabel, issues));
            // Non-space characters were already added to the total inside the block loop, so they
            // are not summed here.
            words += w; characters += c; body += b; dialogWords += d; turns += t; orphans += o;
        }
        // Speakers are ordered by words descending, then name; locations skip scenes without a
        // place, group by exact place text, and sort by scene count, then name.
        return new ScriptStatistics(words, characters, chars, body, dialogWords, turns, orphans,
            speakers.Select(k => new SpeakerStats(k.Key, k.Value.words, k.Value.turns, k.Value.scenes.Count))
                    .OrderByDescending(s => s.Words).ThenBy(s => s.Name).ToArray(),
            scenes, scenes.Where(s => s.Place.Length > 0).GroupBy(s => s.Place)
                          .Select(g => new LocationStatistic(g.Key, g.Count(), g.Sum(s => s.Seconds)))
                          .OrderByDescending(l => l.Scenes).ThenBy(l => l.Name).ToArray(), blocks);
    }

    /// <summary>Копия текущего проекта для фонового расчета без обращений из другого потока.</summary>
    public static ProjectData Snapshot(ProjectData p) => new()
    {
        Title = p.Title, PaperSize = p.PaperSize, ScenePageBreaks = p.ScenePageBreaks,
        Timing = new TimingPreferences
        {
            Automatic = p.Timing.Automatic, DialogueWordsPerMinute = p.Timing.DialogueWordsPerMinute,
            ActionWordsPerMinute = p.Timing.ActionWordsPerMinute, PausePerCueSeconds = p.Timing.PausePerCueSeconds
        },
        Scenes = new(p.Scenes.Select(s => new SceneData
        {
            Id = s.Id, Number = s.Number, Title = s.Title, Status = s.Status, Phase = s.Phase,
            Minutes = s.Minutes, RuntimeOverrideSeconds = s.RuntimeOverrideSeconds,
            Blocks = s.Blocks.Select(b => new BlockData
            {
                Kind = b.Kind,
                Runs = b.Runs.Select(r => new RunData { Text = r.Text, Bold = r.Bold, Italic = r.Italic, Underline = r.Underline }).ToList()
            }).ToList()
        }))
    };
}

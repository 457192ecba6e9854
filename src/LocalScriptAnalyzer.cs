using ValvoLor;

namespace ValvoLor;

/// <summary>Итог разбора сценария: сводка, замечания и признак того, что разбор делал ИИ.</summary>
public sealed record AnalysisReport(QuickFacts Facts, IReadOnlyList<AnalysisFinding> Findings, bool ByAi);

/// <summary>Сводка без ИИ: объём, темп, доля диалогов; ActSeconds — секунды по актам (индекс = Phase).</summary>
public sealed record QuickFacts(int Scenes, double Seconds, int Words, double DialogueShare, int Speakers,
    int ScenesWithoutDialogue, string LongestSceneTitle, double LongestSceneSeconds, double[] ActSeconds);

/// <summary>Одно замечание локального разбора.</summary>
public sealed record AnalysisFinding(AnalysisTopic Topic, string Title, string Detail);

/// <summary>
/// Карточка сценария, собранная без обращения к ИИ.
///
/// Не оценивает качество текста — на это у модуля нет ни модели, ни словаря.
/// Зато точно считает объём и темп и подсвечивает три вещи, в которых
/// ошибаются чаще всего: долгий первый акт, слишком длинная сцена и перекос
/// между разговором и действием.
/// </summary>
public sealed class LocalScriptAnalyzer : IScriptAnalyzer
{
    public string Name => "ValvoLor (без ИИ)";
    public bool NeedsNetwork => false;

    public Task<AnalysisReport> AnalyzeAsync(ProjectData project, CancellationToken token)
        => Task.FromResult(Analyze(project));

    public static QuickFacts Facts(ProjectData p)
    {
        IReadOnlyList<SceneTiming> timings = RuntimeEstimate.Build(p);
        var seconds = timings.ToDictionary(t => t.SceneId, t => t.Seconds);

        int words = 0, dialogue = 0, noDialogue = 0;
        var cast = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var acts = new double[4];
        string longest = ""; double longestSeconds = 0;

        foreach (SceneData scene in p.Scenes)
        {
            bool any = false;
            foreach (BlockData b in scene.Blocks)
            {
                int w = ScreenplayRules.WordCount(ScreenplayRules.Text(b));
                words += w;
                if (b.Kind == BlockKind.Dialogue) { dialogue += w; if (w > 0) any = true; }
                if (b.Kind == BlockKind.Character)
                {
                    string name = WriterAnalysis.SpeakerName(ScreenplayRules.Text(b));
                    if (name.Length > 0) cast.Add(name);
                }
            }
            if (!any) noDialogue++;

            double s = seconds.TryGetValue(scene.Id, out double r) ? r : 0;
            acts[Math.Clamp(scene.Phase, 0, 3)] += s;
            if (s > longestSeconds) { longestSeconds = s; longest = scene.Title; }
        }

        return new QuickFacts(
            p.Scenes.Count, timings.Sum(t => t.Seconds), words,
            words == 0 ? 0 : (double)dialogue / words, cast.Count,
            noDialogue, longest, longestSeconds, acts);
    }

    public static AnalysisReport Analyze(ProjectData p)
    {
        QuickFacts f = Facts(p);
        var findings = new List<AnalysisFinding>();

        double actTotal = f.ActSeconds.Sum();
        if (actTotal > 0 && p.Scenes.Count >= 3)
        {
            double first = f.ActSeconds[0] / actTotal;
            double third = f.ActSeconds[2] / actTotal;
            if (first > 0.35)
                findings.Add(new AnalysisFinding(AnalysisTopic.Structure, "Длинный первый акт",
                    $"Акт I занимает {first:P0} времени — обычно около четверти."));
            if (third < 0.12 && f.ActSeconds[2] > 0)
                findings.Add(new AnalysisFinding(AnalysisTopic.Structure, "Короткий третий акт",
                    $"Акт III — {third:P0} времени. Финалу может не хватить места."));
            if (f.ActSeconds[2] == 0)
                findings.Add(new AnalysisFinding(AnalysisTopic.Structure, "Нет третьего акта",
                    "Ни одна сцена не отнесена к акту III."));
        }

        if (f.Scenes > 0 && f.LongestSceneSeconds > Math.Max(240, f.Seconds / f.Scenes * 3))
            findings.Add(new AnalysisFinding(AnalysisTopic.Pace, "Очень длинная сцена",
                $"«{f.LongestSceneTitle}» идёт {RuntimeEstimate.Clock(f.LongestSceneSeconds)} — "
                + "втрое дольше средней."));

        if (f.Words > 200 && f.DialogueShare > 0.75)
            findings.Add(new AnalysisFinding(AnalysisTopic.Dialogue, "Много разговоров",
                $"Диалоги — {f.DialogueShare:P0} текста. Проверьте, что действие тоже рассказывает историю."));
        if (f.Words > 200 && f.DialogueShare < 0.15)
            findings.Add(new AnalysisFinding(AnalysisTopic.Dialogue, "Почти без диалогов",
                $"Диалоги — {f.DialogueShare:P0} текста."));

        return new AnalysisReport(f, findings, false);
    }
}

namespace ValvoLor;

/// <summary>Распределение сцен и поворотов сюжетных шаблонов по трём актам.</summary>
public static class StoryStructure
{
    /// <summary>Сопоставить долю прохождения акту: меньше четверти — первый, меньше трёх четвертей — второй, остальное — третий.</summary>
    public static int ActAt(double fraction) =>
        fraction < 0.25 ? 0 : fraction < 0.75 ? 1 : 2;

    /// <summary>Распределить главные повороты шаблона равномерно по трём актам.</summary>
    public static int TemplateAct(int index, int count) =>
        count <= 1 ? 0 : ActAt((index + 0.5) / count);

    /// <summary>Назначить сценам акты по доле оценённого хронометража.
    /// Проекты с уже назначенными фазами и проекты короче трёх сцен остаются нетронутыми.</summary>
    public static bool AssignActs(ProjectData p)
    {
        if (p.Scenes.Count < 3 || p.Scenes.Any(s => s.Phase != 0))
        {
            return false;
        }
        // Every duration is at least one second, so a zero-length scene still counts and the total
        // is never zero.
        var seconds = RuntimeEstimate.Build(p).ToDictionary(t => t.SceneId, t => Math.Max(1.0, t.Seconds));
        double SecondsOf(SceneData s) => seconds.TryGetValue(s.Id, out double v) ? v : 1;
        double total = p.Scenes.Sum(SecondsOf);
        double acc = 0;
        foreach (SceneData s in p.Scenes)
        {
            double by = SecondsOf(s);
            // Each scene is placed by its midpoint. With durations 10, 20 and 10 (total 40), the
            // midpoints 5/40, 20/40 and 35/40 give acts 0, 1 and 2.
            s.Phase = ActAt((acc + by / 2) / total);
            acc += by;
        }
        return true;
    }
}

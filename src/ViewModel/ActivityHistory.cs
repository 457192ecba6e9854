// Ежедневная история объёма проекта (слова и сцены) для графика. В частном режиме история не пишется.

using System.IO;
using System.Text.Json;

namespace ValvoLor;

public static class ActivityHistory
{
    /// <summary>Файл истории в LocalAppData: имя — SHA-256 полного пути проекта.</summary>
    private static string PathFor(string projectPath)
    {
        // Upper-casing the full path maps differently cased spellings of one project to the same
        // history file.
        string normalized = Path.GetFullPath(projectPath).ToUpperInvariant();
        string alias = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalized)));
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValvoLor", "Activity", alias + ".json");
    }

    /// <summary>слепки по дням, по возрастанию, не больше года. Битый файл не блокирует открытие</summary>
    public static IReadOnlyList<ActivityPoint> Read(string projectPath)
    {
        if (string.IsNullOrWhiteSpace(projectPath) || !projectPath.EndsWith(".valvolor", StringComparison.OrdinalIgnoreCase)) return [];
        try
        {
            string path = PathFor(projectPath);
            // Files over 64 KB are treated as absent rather than parsed, so opening the project
            // still goes ahead.
            if (!File.Exists(path) || new FileInfo(path).Length > 65536) return [];
            return (JsonSerializer.Deserialize<List<ActivityPoint>>(File.ReadAllText(path)) ?? [])
                .Where(p => p.Words >= 0 && p.Scenes >= 0).OrderBy(p => p.Day).TakeLast(365).ToArray();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { return []; }
    }

    /// <summary>Одна точка в день: сегодняшний слепок заменяет прежний сегодняшний, хранится не больше 365 точек.</summary>
    /// <param name="project">проект, слова и сцены которого считаются</param>
    public static void Record(string projectPath, ProjectData project)
    {
        if (project.PrivateModeEnabled || !projectPath.EndsWith(".valvolor", StringComparison.OrdinalIgnoreCase)) return;
        int words = project.Scenes.Sum(scene => scene.Blocks.Sum(block => ScreenplayRules.WordCount(ScreenplayRules.Text(block))));
        // Today's point is removed before the new one is added, so several saves in one day keep
        // only the latest counts. After the add, TakeLast keeps the list at 365 points.
        List<ActivityPoint> points = Read(projectPath).Where(p => p.Day != DateOnly.FromDateTime(DateTime.Today)).ToList();
        points.Add(new ActivityPoint(DateOnly.FromDateTime(DateTime.Today), words, project.Scenes.Count));
        ProjectStorage.AtomicWrite(PathFor(projectPath), JsonSerializer.Serialize(points.TakeLast(365)), keepHistory: false);
    }
}

namespace ValvoLor;

/// <summary>Нейтральный титул автора в проекте.</summary>
public static class ProjectTitles
{
    public const int MaxLength = 40;

    /// <summary>Убирает переносы строк и лишние пробелы, обрезает до лимита.</summary>
    public static string Clean(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return "";
        // Newlines and tabs become spaces so the split below collapses them too.
        var flat = new string(title.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        var squashed = string.Join(' ', flat.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // A space left at the cut is trimmed, so results can fall below MaxLength.
        return squashed.Length > MaxLength ? squashed[..MaxLength].TrimEnd() : squashed;
    }

    /// <summary>Готовые варианты роли — подсказки в поле титула. Поле свободное: можно «Сценарист
    /// серии 3» или любой другой свой.</summary>
    public static readonly string[] Presets =
    [
        "Главный сценарист", "Сценарист", "Автор идеи", "Шоураннер",
        "Редактор сценария", "Диалоги", "Консультант", "Читатель",
    ];
}

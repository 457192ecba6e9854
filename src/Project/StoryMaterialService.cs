using System.Text;

namespace ValvoLor;

/// <summary>
/// Авторские сопроводительные материалы: логлайн, синопсис, тритмент,
/// поэпизодник, питч и авторское заявление. Хранятся в проекте.
/// </summary>
public sealed class StoryMaterials
{
    public string Logline { get; set; } = "";
    public string Synopsis { get; set; } = "";
    public string Treatment { get; set; } = "";
    public string Outline { get; set; } = "";
    public string Pitch { get; set; } = "";
    public string AuthorNote { get; set; } = "";

    /// <summary>Читает раздел по индексу (нумерация совпадает с заголовками).</summary>
    public string Get(int index) => index switch
    {
        0 => Logline, 1 => Synopsis, 2 => Treatment, 3 => Outline, 4 => Pitch, _ => AuthorNote,
    };

    /// <summary>Задаёт раздел по индексу (нумерация совпадает с заголовками).</summary>
    public void Set(int index, string text)
    {
        // Any index outside 0–4, including negative ones, writes AuthorNote. Get reads the same
        // way, so Set(7, x) followed by Get(9) returns x.
        switch (index)
        {
            case 0: Logline = text; break;
            case 1: Synopsis = text; break;
            case 2: Treatment = text; break;
            case 3: Outline = text; break;
            case 4: Pitch = text; break;
            default: AuthorNote = text; break;
        }
    }

    /// <summary>Заменяет пустые (null) значения пустыми строками.</summary>
    public void Normalize()
    {
        // Properties start as empty strings, but a null can still arrive through the setters.
        // After this call Get never returns null.
        Logline ??= ""; Synopsis ??= ""; Treatment ??= ""; Outline ??= ""; Pitch ??= ""; AuthorNote ??= "";
    }
}

/// <summary>
/// Заголовки, подсказки, шаблоны и экспорт авторских материалов.
/// </summary>
public static class StoryMaterialService
{
    /// <summary>Заголовки разделов в порядке документа.</summary>
    public static readonly string[] Titles =
        ["Логлайн", "Синопсис", "Тритмент", "Поэпизодник", "Питч", "Авторское заявление"];

    /// <summary>Подсказки к разделам.</summary>
    public static readonly string[] Hints =
    [
        "Кто герой, чего он добивается, что ему мешает и какова цена неудачи? Обычно 1–2 предложения.",
        "Расскажите историю целиком: начало, основные повороты, кульминация и финал.",
        "Разверните историю в прозе, передайте атмосферу, характеры и ключевые действия.",
        "Опишите последовательность эпизодов: событие, цель героя, конфликт и результат.",
        "Сформулируйте идею, жанр, аудиторию и то, чем история может заинтересовать зрителя.",
        "Почему вы хотите рассказать эту историю? Что для вас важно в её теме и исполнении?",
    ];

    /// <summary>Шаблоны для заполнения разделов.</summary>
    public static readonly string[] Templates =
    [
        "Когда [событие], [герой] должен [цель], но [препятствие], иначе [ставки].",
        "ЗАВЯЗКА\n\n[Герой и событие, меняющее его жизнь.]\n\nРАЗВИТИЕ\n\n[Действия героя, конфликт и поворотные точки.]\n\nКУЛЬМИНАЦИЯ И ФИНАЛ\n\n[Решающий выбор и его последствия.]",
        "МИР И ТОН\n\n[Место, время и атмосфера.]\n\nАКТ I\n\n[Знакомство и завязка.]\n\nАКТ II\n\n[Развитие конфликта.]\n\nАКТ III\n\n[Кульминация и развязка.]",
        "ЭПИЗОД 1\nМесто и время:\nЦель героя:\nСобытие и конфликт:\nРезультат:\n\nЭПИЗОД 2\nМесто и время:\nЦель героя:\nСобытие и конфликт:\nРезультат:",
        "ИДЕЯ\n\nЖАНР И ФОРМАТ\n\nАУДИТОРИЯ\n\nГЕРОЙ И КОНФЛИКТ\n\nОСОБЕННОСТЬ ИСТОРИИ",
        "ПОЧЕМУ ЭТА ИСТОРИЯ\n\nЛИЧНАЯ СВЯЗЬ С ТЕМОЙ\n\nАВТОРСКИЙ ВЗГЛЯД\n\nВИЗУАЛЬНЫЙ И ЗВУКОВОЙ ПОДХОД",
    ];

    /// <summary>
    /// Собирает текст экспорта. selected задаёт один раздел (экспорт по
    /// кнопке в разделе), иначе экспортируются все заполненные разделы.
    /// </summary>
    public static string Export(ProjectData p, int? selected, bool markdown)
    {
        StringBuilder sb = new();
        // Markdown puts the project title at level one and each section at level two. Plain text
        // omits the markers.
        sb.AppendLine((markdown ? "# " : "") + p.Title).AppendLine();
        // The loop runs over Titles, so it uses indices 0–5, and index 5 reaches AuthorNote
        // through the default branch. A selected value outside 0–5 produces only the project
        // title.
        for (int i = 0; i < Titles.Length; i++)
        {
            if (selected.HasValue && selected.Value != i) continue;
            string text = p.Materials.Get(i);
            // Blank sections are skipped only when exporting everything. An explicitly selected
            // section is written even if it is empty, heading included.
            if (!selected.HasValue && string.IsNullOrWhiteSpace(text)) continue;
            sb.AppendLine((markdown ? "## " : "") + Titles[i]).AppendLine().AppendLine(text).AppendLine();
        }
        return sb.ToString();
    }
}

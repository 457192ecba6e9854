/*
 * Defines the six mark colors, each with a light fill and a dark edge hex code, and the length
 * caps that mark creation applies to notes and quotes.
 */
namespace ValvoLor;

/// <summary>Палитра пометок — 6 цветов.</summary>
public static class MarkPalette
{
    public const int MaxNote = 300;
    public const int MaxQuote = 200;
    /// <summary>
    /// Out-of-range color numbers snap to the nearest end of the palette, so -3 becomes 0 and 9
    /// becomes 5.
    /// </summary>
    public static int Clamp(int color) => Math.Clamp(color, 0, Colors.Length - 1);

    /// <summary>Имя, светлый фон, кромка — hex.</summary>
    public static readonly (string Name, string Light, string Dark)[] Colors =
    [
        ("Жёлтый",   "#FFF2A8", "#E0B800"),
        ("Зелёный",  "#C9F2CF", "#2E9E4F"),
        ("Розовый",  "#FFD1E3", "#D9487F"),
        ("Голубой",  "#C7E4FF", "#2E86D6"),
        ("Оранжевый", "#FFDDB8", "#E07B1F"),
        ("Сиреневый", "#E2D4FF", "#7A57D1"),
    ];
}

/*
 * Holds fixed screenplay page geometry: font, line height and margins in points, converters from
 * points to 96-dpi pixels and to twips, and per-kind block indents, spacing and keep-with-next
 * flags.
 */
namespace ValvoLor;

public static class ScreenplayLayout
{
    public const string FontFamily = "Courier New";
    public const double FontPoints = 12;
    public const double LinePoints = 14;
    public const double LeftMarginPoints = 108;
    public const double OtherMarginPoints = 72;
    public static double Pixels(double points) => points * 96 / 72;
    /// <summary>
    /// Twentieths of a point, rounded to the nearest whole number, so 12 points gives 240.
    /// </summary>
    public static int Twips(double points) => (int)Math.Round(points * 20);
    public static Metrics For(BlockKind kind) => kind switch
    {
        BlockKind.Heading => new(0, 0, 12, 12, true),
        BlockKind.Character => new(144, 0, 12, 0, true),
        BlockKind.Dialogue => new(72, 108, 0, 12, false),
        BlockKind.Parenthetical => new(108, 126, 0, 0, true),
        BlockKind.Shot => new(0, 0, 0, 12, true),
        _ => new(0, 0, 0, 12, false)
    };
    public readonly record struct Metrics(int Left, int Right, int Before, int After, bool KeepNext);
}

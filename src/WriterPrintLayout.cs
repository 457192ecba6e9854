/*
 * Describes a laid-out printable document: pages of positioned lines built from styled text runs,
 * plus overall page dimensions.
 */
namespace ValvoLor;

public sealed record PrintRun(string Text, bool Bold, bool Italic, bool Underline);
public sealed record PrintLine(double X, double Y, IReadOnlyList<PrintRun> Runs, double Width);
public sealed class WriterPage
{
    public bool Cover { get; init; }
    public List<PrintLine> Lines { get; } = new();
}
public sealed record WriterLayout(double Width, double Height, IReadOnlyList<WriterPage> Pages);

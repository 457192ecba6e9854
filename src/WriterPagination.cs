/*
 * Lays a project out as fixed-pitch printed pages, in points with y growing down from the top
 * margin. Wrap breaks a block into lines of styled runs by treating each text element as an
 * equal-width cell, and Measure uses the same count for width. Layout places an optional centered
 * title page, then scene blocks, starting a new page when content would pass the bottom margin
 * unless the page is still empty.
 */
using System.Globalization;

namespace ValvoLor;

/// <summary>Постраничное представление сценария для печати.</summary>
public static class WriterPagination
{
    public const double Cell = 7.2, LineHeight = 14;
    private sealed record CellData(string Text, bool Bold, bool Italic, bool Underline);

    public static IReadOnlyList<IReadOnlyList<PrintRun>> Wrap(BlockData block, double width)
    {
        var per = Math.Max(1, (int)Math.Floor(width / Cell));
        var cells = new List<CellData>();
        bool defaultBold = block.Kind is BlockKind.Heading or BlockKind.Shot;
        foreach (var r in block.Runs)
        {
            // CRLF is replaced first because it would otherwise count as one text element; a tab
            // fills four cells.
            var it = StringInfo.GetTextElementEnumerator(r.Text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\t", "    "));
            while (it.MoveNext()) cells.Add(new CellData((string)it.Current!,
                r.Bold ?? defaultBold, r.Italic ?? false, r.Underline ?? false));
        }
        var lines = new List<IReadOnlyList<PrintRun>>();
        // Merges neighbouring cells of identical style into one run; an empty line still gets one
        // empty run.
        void Finish(IEnumerable<CellData> line)
        {
            var runs = new List<PrintRun>();
            foreach (var c in line)
            {
                if (runs.Count > 0 && runs[^1].Bold == c.Bold && runs[^1].Italic == c.Italic && runs[^1].Underline == c.Underline)
                    runs[^1] = runs[^1] with { Text = runs[^1].Text + c.Text };
                else runs.Add(new PrintRun(c.Text, c.Bold, c.Italic, c.Underline));
            }
            if (runs.Count == 0) runs.Add(new PrintRun("", defaultBold, false, false));
            lines.Add(runs);
        }
        int i = 0;
        while (i < cells.Count)
        {
            int j = i;
            while (j < cells.Count && j - i < per && cells[j].Text is not "\n") j++;
            // A full line breaks after its last whitespace cell, or cuts the word if there is
            // none. Example: 60 cells and a space at cell 55 give a first line of cells 0–55, and
            // the next starts at 56.
            if (j < cells.Count && cells[j].Text is not "\n")
            {
                int k = j;
                while (k > i && !string.IsNullOrWhiteSpace(cells[k - 1].Text)) k--;
                if (k > i) j = k;
            }
            Finish(cells.GetRange(i, j - i));
            i = j;
            // The newline cell is dropped; a trailing newline adds one empty line, and two in a
            // row leave an empty line between.
            if (i < cells.Count && cells[i].Text is "\n") { i++; if (i == cells.Count) Finish(Array.Empty<CellData>()); }
        }
        if (lines.Count == 0) Finish(Array.Empty<CellData>());
        return lines;
    }

    public static double Measure(IEnumerable<PrintRun> runs) => runs.Sum(r => StringInfo.ParseCombiningCharacters(r.Text).Length) * Cell;

    /// <summary>Размер страницы берётся по формату бумаги проекта.</summary>
    public static WriterLayout Layout(ProjectData project)
    {
        double width = project.PaperSize == "Letter" ? 612 : 595.2756;
        double height = project.PaperSize == "Letter" ? 792 : 841.8898;
        // Left margin 108 points, right 72.
        double content = width - 108 - 72;
        var pages = new List<WriterPage>();
        // The first body page is added after the cover, so the cover comes first.
        var page = new WriterPage(); double y = 72;
        void NewPage() { page = new WriterPage(); pages.Add(page); y = 72; }

        if (project.TitlePage.Enabled)
        {
            var cover = new WriterPage { Cover = true };
            var t = project.TitlePage;
            string[] fields =
            [
                project.Title.ToUpperInvariant(), t.Subtitle,
                t.Author.Length > 0 ? "Автор: " + t.Author : "", t.BasedOn, t.Draft
            ];
            var groups = fields.Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => Wrap(BlockData.TextBlock(s == fields[0] ? BlockKind.Heading : BlockKind.Action, s), content)).ToArray();
            double groupsHeight = groups.Sum(g => g.Count * LineHeight + 18);
            if (groupsHeight > height - 300) throw new InvalidOperationException("Титульная страница слишком длинная. Сократите её поля.");
            // Centered, raised 40 points, never above 142. Example: Letter with a one-line title
            // and author, 64 points of groups, gives (792−64)/2−40 = 324.
            double ty = Math.Max(142, (height - groupsHeight) / 2 - 40);
            foreach (var group in groups)
            {
                foreach (var line in group)
                {
                    double w = Measure(line);
                    cover.Lines.Add(new PrintLine((width - w) / 2, ty, line, w));
                    ty += LineHeight;
                }
                ty += 18;
            }
            var foot = Wrap(BlockData.TextBlock(BlockKind.Action, string.Join("\n\n", new[] { t.Contact, t.Copyright }.Where(s => s.Length > 0))), content);
            // The footer ends at the bottom margin and must stay 20 points below the centered
            // fields.
            double footY = height - 72 - foot.Count * LineHeight;
            if (footY < ty + 20) throw new InvalidOperationException("На титульной странице не хватает места для контактов.");
            foreach (var line in foot) { cover.Lines.Add(new PrintLine(108, footY, line, Measure(line))); footY += LineHeight; }
            pages.Add(cover);
        }

        pages.Add(page);
        for (int s = 0; s < project.Scenes.Count; s++)
        {
            if (project.ScenePageBreaks && s > 0 && page.Lines.Count > 0) NewPage();
            var blocks = project.Scenes[s].Blocks;
            for (int bi = 0; bi < blocks.Count; bi++)
            {
                var block = blocks[bi];
                var m = ScreenplayLayout.For(block.Kind);
                var wrapped = Wrap(block, content - m.Left - m.Right);
                double gap = page.Lines.Count == 0 ? 0 : m.Before;
                // Normally only the first two lines must fit; the rest may continue overleaf.
                double need = Math.Min(wrapped.Count, 2) * LineHeight + gap;
                if (m.KeepNext)
                {
                    // Keep-with-next blocks need their whole height plus the following blocks:
                    // further keep-next blocks in full, and the first ordinary block up to two
                    // lines, where the sum stops.
                    need = gap + wrapped.Count * LineHeight + m.After;
                    for (int nx = bi + 1; nx < blocks.Count; nx++)
                    {
                        var m2 = ScreenplayLayout.For(blocks[nx].Kind);
                        var w2 = Wrap(blocks[nx], content - m2.Left - m2.Right);
                        need += m2.Before + Math.Min(w2.Count, m2.KeepNext ? w2.Count : 2) * LineHeight;
                        if (!m2.KeepNext) break;
                        need += m2.After;
                    }
                }
                // A block that moves starts at the top margin without its Before gap.
                if (y + need > height - 72 && page.Lines.Count > 0) NewPage();
                else y += gap;
                foreach (var line in wrapped)
                {
                    if (y + LineHeight > height - 72 && page.Lines.Count > 0) NewPage();
                    double w = Measure(line);
                    double x = block.Kind == BlockKind.Transition ? width - 72 - w : 108 + m.Left;
                    page.Lines.Add(new PrintLine(x, y, line, w));
                    y += LineHeight;
                }
                y += m.After;
            }
        }
        return new WriterLayout(width, height, pages);
    }
}

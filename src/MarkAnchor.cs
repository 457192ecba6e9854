namespace ValvoLor;

/// <summary>Привязка пометок по цитате: пометка переживает правки вокруг неё — её находят по
/// тексту, а не только по сохранённой позиции.</summary>
public static class MarkAnchor
{
    /// <summary>Где пометка обнаружена при чтении документа — для подсветки и перехода.</summary>
    public readonly record struct Place(int Block, int Start, int Length);

    /// <summary>Цитата — первые 200 символов выделения.</summary>
    public static MarkData Create(IReadOnlyList<string> paragraphs,
        int block, int start, int length, int color, string note)
    {
        if (block < 0 || block >= paragraphs.Count) throw new ArgumentOutOfRangeException(nameof(block));
        var text = paragraphs[block];
        // Start is clamped before length so that the length clamp uses the final start. For
        // example, with a 10-char paragraph, start 12 and length 5 become 10 and 0, so Substring
        // cannot throw.
        start = Math.Clamp(start, 0, text.Length);
        length = Math.Clamp(length, 0, text.Length - start);
        var q = text.Substring(start, length);
        // Only the quote is cut to MaxQuote. Length keeps the full selection, and Locate reports
        // places with the quote's length.
        if (q.Length > MarkPalette.MaxQuote) q = q[..MarkPalette.MaxQuote];
        return new MarkData
        {
            Id = Guid.NewGuid().ToString("N")[..10],
            Color = MarkPalette.Clamp(color),
            Block = block, Start = start, Length = length, Quote = q,
            Note = (note ?? "").Trim() is { Length: > MarkPalette.MaxNote } n
                ? n[..MarkPalette.MaxNote] : (note ?? "").Trim(),
            At = DateTime.UtcNow,
        };
    }

    /// <summary>Сначала сохранённая позиция, затем ближайшее вхождение цитаты в том же блоке,
    /// затем в соседних блоках по мере удаления от исходного.</summary>
    public static Place? Locate(IReadOnlyList<string> paragraphs, MarkData mark)
    {
        var q = mark.Quote;
        // A mark with an empty quote is never located, even if its stored position is still valid.
        if (q.Length == 0) return null;
        if (mark.Block >= 0 && mark.Block < paragraphs.Count)
        {
            var t0 = paragraphs[mark.Block];
            if (mark.Start >= 0 && mark.Start + q.Length <= t0.Length
                && string.CompareOrdinal(t0, mark.Start, q, 0, q.Length) == 0)
                return new Place(mark.Block, mark.Start, q.Length);
            // The stored Start is a hint only: the nearest occurrence in the same paragraph wins,
            // not the first one.
            var near = Nearest(t0, q, mark.Start);
            if (near >= 0) return new Place(mark.Block, near, q.Length);
        }
        // The bound plus |Block| still reaches every paragraph when Block lies outside the list.
        // For example, Block 7 with 3 paragraphs needs d up to 7. At each distance the earlier
        // paragraph is tried before the later one.
        for (var d = 1; d < paragraphs.Count + Math.Abs(mark.Block); d++)
        {
            foreach (var b in new[] { mark.Block - d, mark.Block + d })
            {
                if (b < 0 || b >= paragraphs.Count) continue;
                // The original Start still serves as the anchor in other paragraphs.
                var near = Nearest(paragraphs[b], q, mark.Start);
                if (near >= 0) return new Place(b, near, q.Length);
            }
        }
        return null;
    }

    /// <summary>Ближайшее вхождение цитаты к around (по всему тексту).</summary>
    /// <returns>−1 — цитаты нет.</returns>
    private static int Nearest(string text, string quote, int around)
    {
        var best = -1;
        for (var i = 0; i <= text.Length - quote.Length; i++)
        {
            var at = text.IndexOf(quote, i, StringComparison.Ordinal);
            if (at < 0) break;
            // The strict "<" keeps the earlier occurrence when two are equally close.
            if (best < 0 || Math.Abs(at - around) < Math.Abs(best - around)) best = at;
            // After i++ the search resumes one char past the match start, so overlapping matches
            // count: "aa" in "aaa" is found at 0 and 1.
            i = at;
        }
        return best;
    }

    /// <param name="paragraphs">Абзацы документа.</param>
    /// <param name="marks">Пометки проекта.</param>
    /// <returns>Пометки с обнаруженными позициями; не обнаруженные — в конец.</returns>
    public static List<(MarkData Mark, Place? Place)> Resolve(
        IReadOnlyList<string> paragraphs, IEnumerable<MarkData> marks)
        => marks.Select(m => (m, Locate(paragraphs, m)))
            .OrderBy(x => x.Item2 is null ? 1 : 0)
            .ThenBy(x => x.Item2?.Block ?? 0).ThenBy(x => x.Item2?.Start ?? 0).ToList();
}

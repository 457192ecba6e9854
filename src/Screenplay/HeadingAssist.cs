/*
 * Parses and autocompletes screenplay scene headings in three stages: scene type, place, then time
 * of day. Suggest picks the stage from what has been typed: with no recognised type prefix it
 * offers types, with a dash after the place it offers times, and otherwise it offers places.
 * Places come from headings already in the project's scenes, read back through Parts, followed by
 * a fixed default list.
 */
using System.Text.RegularExpressions;

namespace ValvoLor;

public sealed record HeadingSuggestion(string Label, string Text, string Detail, string Stage);

/// <summary>Autocomplete for a scene heading: «ИНТ. | КВАРТИРА — |ДЕНЬ». Suggests completions for
/// the typed query and remembers places already used in the script.</summary>
public static class HeadingAssist
{
    public static readonly string[] Times =
        { "УТРО", "ДЕНЬ", "ВЕЧЕР", "НОЧЬ", "РАССВЕТ", "ЗАКАТ", "ПОЗЖЕ", "НЕПРЕРЫВНО" };

    /// <summary>
    /// Skips an optional leading scene number such as "12. " and requires whitespace after the
    /// type, so "ИНТ." with no following space does not match yet and still gets type suggestions.
    /// </summary>
    static readonly Regex Prefix = new(@"^(?:\d+[.\)]?\s+)?(ИНТ\.?\s*/\s*НАТ|НАТ\.?\s*/\s*ИНТ|ИНТ|НАТ|INT\.?\s*/\s*EXT|INT|EXT)\.?\s+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The leftmost whitespace-then-dash splits place from time, so any later dashes stay inside
    /// the time part.
    /// </summary>
    static readonly Regex Time = new(@"\s+(?:—|–|-)\s*(.*)$");

    public static bool IsHeading(string text) => Prefix.IsMatch(text.TrimStart());

    public static (string Place, string Time, string Lead) Parts(string text)
    {
        text = text.Trim();
        var match = Prefix.Match(text);
        if (!match.Success) return ("", "", "");
        var rest = text[match.Length..];
        var timed = Time.Match(rest);
        // Example: "12. инт. кухня — ночь" gives ("КУХНЯ", "НОЧЬ", "ИНТ"); the captured type
        // carries no trailing dot.
        return ((timed.Success ? rest[..timed.Index] : rest).Trim().ToUpperInvariant(),
            timed.Success ? timed.Groups[1].Value.Trim().ToUpperInvariant() : "",
            match.Groups[1].Value.ToUpperInvariant());
    }

    public static IReadOnlyList<HeadingSuggestion> Suggest(string text, ProjectData p)
    {
        var typed = text.TrimStart();
        var m = Prefix.Match(typed);
        if (!m.Success)
        {
            // Trailing dots are dropped before matching, so typing "инт." still narrows the list
            // to "ИНТ." and "ИНТ./НАТ.".
            var q = typed.ToUpperInvariant().Trim().TrimEnd('.');
            return new[] { ("ИНТ.", "Внутри помещения"), ("НАТ.", "Под открытым небом"), ("ИНТ./НАТ.", "Смешанная сцена"), ("INT.", "Interior"), ("EXT.", "Exterior") }
                .Where(x => q.Length == 0 || x.Item1.StartsWith(q))
                .Select(x => new HeadingSuggestion(x.Item1, x.Item1 + " ", x.Item2, "Тип сцены")).ToArray();
        }
        // Rebuilding the lead from the captured type upper-cases it and drops any scene number
        // from the suggested text.
        var lead = m.Groups[1].Value.ToUpperInvariant() + ". ";
        var rest = typed[m.Length..];
        var t = Time.Match(rest);
        if (t.Success)
        {
            var place = rest[..t.Index].Trim().ToUpperInvariant();
            var q = t.Groups[1].Value.Trim().ToUpperInvariant();
            if (place.Length == 0) return [];
            // A lead beginning with INT or EXT gets English times; every other lead gets the
            // Russian list.
            var times = lead.StartsWith("INT") || lead.StartsWith("EXT")
                ? (string[])["MORNING", "DAY", "EVENING", "NIGHT", "DAWN", "DUSK", "LATER", "CONTINUOUS"]
                : Times;
            return times.Where(x => q.Length == 0 || x.StartsWith(q))
                .Select(x => new HeadingSuggestion(x, lead + place + " — " + x, "Время действия", "Время суток")).ToArray();
        }

        var query = rest.Trim().ToUpperInvariant();
        var existing = p.Scenes.SelectMany(s => s.Blocks)
            .Where(b => b.Kind == BlockKind.Heading)
            .Select(b => Parts(ScreenplayRules.Text(b)).Place).Where(x => x.Length > 0 && x != "МЕСТО")
            .Concat(["КВАРТИРА", "УЛИЦА", "ОФИС", "КАФЕ", "МАШИНА", "ДОМ", "КОМНАТА", "ДВОР"])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(x => query.Length == 0 || x.StartsWith(query))
            .Take(8).ToList();
        var items = existing
            .Select(x => new HeadingSuggestion(x, lead + x + " — ", "Затем выберите время суток", "Локация"))
            .ToList();
        // The typed place is offered first as a new location unless it exactly equals one already
        // listed; both sides are upper-cased.
        if (query.Length > 0 && !existing.Contains(query))
            items.Insert(0, new HeadingSuggestion(query, lead + query + " — ", "Использовать эту локацию", "Локация"));
        return items;
    }
}

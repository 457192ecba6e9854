/*
 * Provides search and replace over a project's block text, a compressed undo history of serialized
 * states, and conversion to and from plain text and Final Draft XML. Search treats each block's
 * runs as one joined string. Replacements copy the project through a ProjectStorage serialize and
 * deserialize round trip, edit the copy with ReplaceRange, then move the edited blocks into the
 * live project. ProjectHistory keeps packed snapshots and a cursor; recording cuts off redo states
 * and trims the oldest. Both importers open a new scene at each heading and finish with
 * ProjectStorage.Validate.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace ValvoLor;

public static class ScriptSearch
{
    /// <summary>
    /// Escaping makes the query match literally. Whole-word mode adds lookarounds that reject a
    /// letter, digit or underscore directly on either side, so "cat" matches in "a cat." but not in
    /// "cats". The two-second timeout bounds each match call.
    /// </summary>
    public static Regex Matcher(string query, bool caseSensitive, bool wholeWord)
    {
        var pattern = Regex.Escape(query);
        if (wholeWord) pattern = @"(?<![\p{L}\p{N}_])" + pattern + @"(?![\p{L}\p{N}_])";
        return new Regex(pattern, RegexOptions.CultureInvariant |
            (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase), TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// A match may span several runs with different formatting, because the runs are joined first.
    /// Start and Length are offsets into that joined text. A null or empty query returns no hits,
    /// and collection stops once limit hits exist.
    /// </summary>
    public static IReadOnlyList<SearchHit> Find(ProjectData p, string query, bool caseSensitive = false, bool wholeWord = false, int limit = 1000)
    {
        if (string.IsNullOrEmpty(query)) return [];
        var rx = Matcher(query, caseSensitive, wholeWord);
        var result = new List<SearchHit>();
        foreach (var scene in p.Scenes)
            for (var i = 0; i < scene.Blocks.Count; i++)
            {
                var text = string.Concat(scene.Blocks[i].Runs.Select(r => r.Text));
                foreach (Match m in rx.Matches(text))
                {
                    // The snippet starts up to 20 characters before the match and is clipped at
                    // the end of the text. For example, a 4-character match at index 5 in a
                    // 100-character block gives Substring(0, 54). Newlines become spaces so the
                    // snippet stays on one line.
                    var before = Math.Max(0, m.Index - 20);
                    var len = Math.Min(text.Length - before, m.Length + 50);
                    result.Add(new SearchHit(scene.Id, scene.Title, i, m.Index, m.Length, text.Substring(before, len).Replace('\n', ' ')));
                    if (result.Count >= limit) return result;
                }
            }
        return result;
    }

    /// <summary>
    /// All edits happen on a round-tripped clone, so p is untouched if the size check or an edit
    /// throws. Every match is collected before any text changes.
    /// </summary>
    public static int ReplaceAll(ProjectData p, string query, string replacement, bool caseSensitive, bool wholeWord)
    {
        if (string.IsNullOrEmpty(query)) return 0;
        var clone = ProjectStorage.Deserialize(ProjectStorage.Serialize(p));
        var rx = Matcher(query, caseSensitive, wholeWord);
        var blocks = clone.Scenes.SelectMany(s => s.Blocks).Select(b => (Block: b, Matches: rx.Matches(string.Concat(b.Runs.Select(r => r.Text))).Cast<Match>().ToArray())).ToArray();
        // The projected size starts from the UTF-8 length of the exported plain text and adds each
        // match's byte difference. For example, three matches of "ab" replaced with "xyz" add 3
        // bytes.
        long expected = Encoding.UTF8.GetByteCount(ScriptExchange.Text(p));
        foreach (var (_, matches) in blocks)
            foreach (var m in matches)
                expected += Encoding.UTF8.GetByteCount(replacement) - Encoding.UTF8.GetByteCount(m.Value);
        if (expected > ProjectStorage.MaxBytes) throw new InvalidDataException("После замены проект превысит 80 МБ. Уменьшите текст замены.");
        var count = 0;
        foreach (var (block, matches) in blocks)
            foreach (var m in matches.Reverse())
            {
                ReplaceRange(block, m.Index, m.Length, replacement);
                count++;
            }
        // The result is discarded. The call only exercises serialization of the edited clone
        // before anything reaches p, so an exception here leaves p unchanged.
        ProjectStorage.Serialize(clone);
        // Copies whole block lists back by scene index, which relies on the clone having the same
        // scenes in the same order as p.
        for (var i = 0; i < p.Scenes.Count; i++) p.Scenes[i].Blocks = clone.Scenes[i].Blocks;
        return count;
    }

    /// <summary>
    /// The hit's scene is found by Id and its block by index. If either is gone, the method throws
    /// and asks for a new search. ReplaceRange throws if the stored range no longer fits the block
    /// text.
    /// </summary>
    public static void ReplaceOne(ProjectData p, SearchHit hit, string replacement)
    {
        var clone = ProjectStorage.Deserialize(ProjectStorage.Serialize(p));
        var scene = clone.Scenes.FirstOrDefault(s => s.Id == hit.SceneId);
        if (scene == null || hit.BlockIndex < 0 || hit.BlockIndex >= scene.Blocks.Count)
            throw new InvalidDataException("Совпадение больше не доступно. Повторите поиск.");
        var block = scene.Blocks[hit.BlockIndex];
        ReplaceRange(block, hit.Start, hit.Length, replacement);
        ProjectStorage.Serialize(clone);
        // Only the single edited block from the clone is placed into p, at the same index.
        p.Scenes.First(s => s.Id == hit.SceneId).Blocks[hit.BlockIndex] = block;
    }

    /// <summary>
    /// Rebuilds the run list. Each run keeps its text before start and after start+length, and runs
    /// entirely inside the range vanish. The replacement is inserted once, carrying the formatting
    /// of the run where start falls. For example, runs "Hello"(bold) and " world" with start 3,
    /// length 4 and "X" give "Hel", "X"(bold) and "orld".
    /// </summary>
    public static void ReplaceRange(BlockData block, int start, int length, string replacement)
    {
        static RunData Slice(RunData r, string text) => new() { Text = text, Bold = r.Bold, Italic = r.Italic, Underline = r.Underline };
        var total = block.Runs.Sum(r => r.Text.Length);
        // start equal to the total length is allowed when length is 0, which is an append at the
        // end.
        if (start < 0 || length < 0 || start + length > total) throw new ArgumentOutOfRangeException(nameof(start));
        var list = new List<RunData>();
        var offset = 0;
        var inserted = false;
        foreach (var run in block.Runs)
        {
            var end = offset + run.Text.Length;
            if (offset < start)
            {
                var keep = Math.Min(run.Text.Length, start - offset);
                if (keep > 0) list.Add(Slice(run, run.Text[..keep]));
            }
            // A run of zero length never satisfies this test, so insertion lands in the first
            // non-empty run that contains start.
            if (!inserted && start >= offset && start < end)
            {
                if (replacement.Length > 0) list.Add(Slice(run, replacement));
                inserted = true;
            }
            if (end > start + length)
            {
                var from = Math.Max(0, start + length - offset);
                if (from < run.Text.Length) list.Add(Slice(run, run.Text[from..]));
            }
            offset = end;
        }
        // This is reached when start equals the total length or there are no runs; the replacement
        // is then appended as an unformatted run.
        if (!inserted && replacement.Length > 0) list.Add(new RunData { Text = replacement });
        block.Runs = list;
    }
}

/// <summary>
/// Snapshots are stored deflate-compressed. _index is the cursor into _states, and _current caches
/// the unpacked string at the cursor so Record can detect an unchanged state without unpacking.
/// </summary>
public sealed class ProjectHistory
{
    public const int MaxSteps = 60;
    public const long MaxCompressedBytes = 6 * 1024 * 1024;
    private readonly List<byte[]> _states = [];
    private int _index = -1;
    private string? _current;
    /// <summary>
    /// Running total of packed lengths in _states, adjusted on every add and removal.
    /// </summary>
    private long _bytes;

    /// <summary>
    /// State 0 is the baseline, so undo stops there rather than at an empty history.
    /// </summary>
    public bool CanUndo => _index > 0;
    public bool CanRedo => _index + 1 < _states.Count;
    public int Count => _states.Count;
    public long CompressedBytes => _bytes;

    private static byte[] Pack(string state)
    {
        using var output = new MemoryStream();
        using (var deflate = new DeflateStream(output, CompressionLevel.Fastest, leaveOpen: true))
        using (var writer = new StreamWriter(deflate, new UTF8Encoding(false))) writer.Write(state);
        return output.ToArray();
    }

    private static string Unpack(byte[] data)
    {
        using var deflate = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress);
        using var reader = new StreamReader(deflate, new UTF8Encoding(false));
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Discards all history and makes state the sole baseline at cursor 0.
    /// </summary>
    public void Reset(string state)
    {
        _states.Clear();
        var packed = Pack(state);
        _states.Add(packed);
        _bytes = packed.Length;
        _index = 0;
        _current = state;
    }

    public void Record(string state)
    {
        // A state equal to the one at the cursor adds no step, so repeated saves without edits do
        // not fill the history.
        if (_index >= 0 && _current == state) return;
        // Recording after an undo drops every redo state beyond the cursor.
        while (_index + 1 < _states.Count) { _bytes -= _states[^1].Length; _states.RemoveAt(_states.Count - 1); }
        var packed = Pack(state);
        _states.Add(packed);
        _bytes += packed.Length;
        _index = _states.Count - 1;
        _current = state;
        // Trims the oldest states while there are more than 60 steps or more than 6 MiB packed,
        // but always keeps at least two, so one undo remains even when a single state is large.
        // _index moves down with each removal.
        while (_states.Count > 2 && (_states.Count > MaxSteps || _bytes > MaxCompressedBytes))
        {
            _bytes -= _states[0].Length;
            _states.RemoveAt(0);
            _index--;
        }
    }

    /// <summary>
    /// Moves the cursor, then unpacks and caches that snapshot. Returns null when there is nothing
    /// to move to.
    /// </summary>
    public string? Undo() => CanUndo ? _current = Unpack(_states[--_index]) : null;
    public string? Redo() => CanRedo ? _current = Unpack(_states[++_index]) : null;
}

public static class ScriptExchange
{
    private static readonly Regex Heading = new(@"^\s*(\d+[.\s]+)?(ИНТ\.?|НАТ\.?|INT\.?|EXT\.?)\s", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Blocks from all scenes are joined with a blank line (CRLF CRLF) between them; scene
    /// boundaries are not marked.
    /// </summary>
    public static string Text(ProjectData p) => string.Join("\r\n\r\n", p.Scenes.SelectMany(s => s.Blocks).Select(b => string.Concat(b.Runs.Select(r => r.Text))));

    /// <summary>
    /// Blocks before the first heading go into a scene with a default imported title. Text that
    /// yields no blocks gets one scene holding an empty Action block, so validation always sees at
    /// least one scene.
    /// </summary>
    public static ProjectData ImportText(string text, string title)
    {
        var p = new ProjectData { Title = title };
        SceneData? scene = null;
        foreach (var block in ScreenplayRules.Parse(text))
        {
            if (scene == null || block.Kind == BlockKind.Heading)
            {
                scene = new SceneData { Title = block.Kind == BlockKind.Heading ? ScreenplayRules.Text(block) : "Импортированная сцена" };
                p.Scenes.Add(scene);
            }
            scene.Blocks.Add(block);
        }
        if (p.Scenes.Count == 0) p.Scenes.Add(new SceneData { Blocks = [BlockData.TextBlock(BlockKind.Action, "")] });
        ProjectStorage.Validate(p);
        return p;
    }

    public static string FinalDraft(ProjectData p)
    {
        var content = new XElement("Content");
        foreach (var block in p.Scenes.SelectMany(s => s.Blocks))
        {
            // Kinds without a mapping, including Action, are written as "Action".
            var type = block.Kind switch
            {
                BlockKind.Heading => "Scene Heading",
                BlockKind.Character => "Character",
                BlockKind.Dialogue => "Dialogue",
                BlockKind.Parenthetical => "Parenthetical",
                BlockKind.Transition => "Transition",
                BlockKind.Shot => "Shot",
                _ => "Action"
            };
            var paragraph = new XElement("Paragraph", new XAttribute("Type", type));
            foreach (var r in block.Runs)
            {
                var text = new XElement("Text", r.Text);
                var styles = new List<string>();
                // Only an explicit true counts. Several flags join with '+', so bold italic gives
                // "Bold+Italic".
                if (r.Bold == true) styles.Add("Bold");
                if (r.Italic == true) styles.Add("Italic");
                if (r.Underline == true) styles.Add("Underline");
                if (styles.Count > 0) text.Add(new XAttribute("Style", string.Join('+', styles)));
                paragraph.Add(text);
            }
            content.Add(paragraph);
        }
        var root = new XElement("FinalDraft", new XAttribute("DocumentType", "Script"), new XAttribute("Template", "No"), new XAttribute("Version", "1"), content);
        // The title page is added after Content, one centered paragraph per cover line, only when
        // enabled.
        if (p.TitlePage.Enabled)
            root.Add(new XElement("TitlePage", new XElement("Content", ExportService.Cover(p).Select(t => new XElement("Paragraph", new XAttribute("Alignment", "Center"), new XElement("Text", t))))));
        return new XDocument(new XDeclaration("1.0", "UTF-8", "no"), root).ToString();
    }

    public static ProjectData ImportFinalDraft(string xml, string title)
    {
        // DTDs are prohibited, external resolution is off, and the document is capped at 80 Mi
        // characters before any parsing into XDocument.
        using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 80L * 1024 * 1024 });
        var doc = XDocument.Load(reader);
        if (doc.Root?.Name.LocalName != "FinalDraft") throw new InvalidDataException("Это не файл Final Draft.");
        var p = new ProjectData { Title = title };
        SceneData? scene = null;
        // A missing Content element yields no paragraphs, which ends in the no-paragraphs
        // exception below.
        foreach (var paragraph in doc.Root.Element("Content")?.Elements("Paragraph") ?? [])
        {
            // A missing or unknown Type becomes Action, which mirrors the export mapping.
            var kind = paragraph.Attribute("Type")?.Value switch
            {
                "Scene Heading" => BlockKind.Heading,
                "Character" => BlockKind.Character,
                "Dialogue" => BlockKind.Dialogue,
                "Parenthetical" => BlockKind.Parenthetical,
                "Transition" => BlockKind.Transition,
                "Shot" => BlockKind.Shot,
                _ => BlockKind.Action
            };
            var block = new BlockData { Kind = kind };
            foreach (var text in paragraph.Elements("Text"))
            {
                // Styles are matched by substring, so "Bold+Italic" sets both. Absent flags stay
                // null rather than false.
                var style = text.Attribute("Style")?.Value ?? "";
                block.Runs.Add(new RunData
                {
                    Text = text.Value,
                    Bold = style.Contains("Bold") ? true : null,
                    Italic = style.Contains("Italic") ? true : null,
                    Underline = style.Contains("Underline") ? true : null
                });
            }
            // Same scene-splitting rule as ImportText; a heading scene takes its joined run text
            // as its title.
            if (scene == null || kind == BlockKind.Heading)
            {
                scene = new SceneData { Title = kind == BlockKind.Heading ? string.Concat(block.Runs.Select(r => r.Text)) : "Импортированная сцена" };
                p.Scenes.Add(scene);
            }
            scene.Blocks.Add(block);
        }
        if (p.Scenes.Count == 0) throw new InvalidDataException("В файле нет абзацев сценария.");
        ProjectStorage.Validate(p);
        return p;
    }
}

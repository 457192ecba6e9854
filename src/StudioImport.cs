/*
 * Turns DOCX, ODT, FDX, Fountain, TXT and Markdown files into a project, and can also merge one
 * project's scenes into another. Read checks the file size and dispatches on the extension,
 * sending FDX and TXT to ScriptExchange. The DOCX, ODT, Fountain and Markdown readers each build a
 * flat list of blocks, falling back on Guess when the source gives no explicit kind. FromBlocks
 * then cuts that list into scenes at each heading and validates the result. Zip-based formats load
 * XML only through Entry, which caps archive size and prohibits DTDs. ParseEmphasis is shared by
 * the Fountain and Markdown readers.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.IO.Compression;

namespace ValvoLor;

/// <summary>Импорт DOCX/ODT/TXT в новый проект.</summary>
public static class StudioImport
{
    /// <summary>Приложить сцены импортированного документа к текущему проекту без потери структуры.</summary>
    public static ProjectData AppendScenes(ProjectData current, ProjectData incoming)
    {
        // Working copies are made by a serialize/deserialize round trip, and every later edit (new
        // ids, act raising, renumbering) is applied to these copies.
        ProjectData result = ProjectStorage.Deserialize(ProjectStorage.Serialize(current));
        ProjectData source = ProjectStorage.Deserialize(ProjectStorage.Serialize(incoming));
        // The 2000 limit counts the merged total. For example, 1500 existing scenes plus 600
        // incoming ones throws, even though each project alone is within the limit.
        if (result.Scenes.Count + source.Scenes.Count > 2000)
        {
            throw new InvalidDataException("В проекте может быть не более 2000 сцен.");
        }
        // This set holds the numbers already in use, compared without case. It is consulted only
        // when numbering is locked.
        var used = result.Scenes.Select(s => s.Number).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Renumbering continues after the largest numeric scene number, and non-numeric numbers
        // count as 0. With numbers 01, 07 and 3A, next is 7, so the first clash is renumbered 08.
        // An empty project starts from 0.
        int next = result.Scenes.Select(s => int.TryParse(s.Number, out int n) ? n : 0).DefaultIfEmpty(0).Max();
        // Each incoming scene is raised to at least the act of the last existing scene, so acts do
        // not step backwards at the join. Later acts in the incoming file are kept as they are.
        int phase = result.Scenes.Count > 0 ? result.Scenes[^1].Phase : 0;
        foreach (SceneData scene in source.Scenes)
        {
            // Fresh ids keep appended scenes distinct from existing ones, even when the same
            // document is appended twice.
            scene.Id = Guid.NewGuid().ToString("N");
            if (scene.Phase < phase)
            {
                scene.Phase = phase;
            }
            // With locked numbering, a duplicate number is replaced by the next counter value,
            // zero-padded to at least two digits. The loop skips values already taken and
            // registers the number it settles on.
            if (result.SceneNumbersLocked && !used.Add(scene.Number))
            {
                do
                {
                    scene.Number = (++next).ToString("00");
                }
                while (!used.Add(scene.Number));
            }
            result.Scenes.Add(scene);
        }
        // Characters are matched by name without case. An incoming character whose name already
        // exists is dropped rather than merged, and later duplicates within the incoming list are
        // dropped too.
        var names = result.Characters.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (CharacterData hero in source.Characters)
        {
            if (names.Add(hero.Name))
            {
                result.Characters.Add(hero);
            }
        }
        // The merged project is validated first. It is then rejected if its serialized UTF-8 size
        // exceeds the same limit that Read applies to files.
        ProjectStorage.Validate(result);
        return System.Text.Encoding.UTF8.GetByteCount(ProjectStorage.Serialize(result)) > ProjectStorage.MaxFileBytes
            ? throw new InvalidDataException("Проект превышает 80 МБ.")
            : result;
    }

    /// <summary>Прочитать документ любого поддерживаемого формата.</summary>
    public static ProjectData Read(string path)
    {
        // The size is checked before any content is read, so an oversized file is rejected without
        // being parsed.
        if (new FileInfo(path).Length > ProjectStorage.MaxFileBytes)
            throw new InvalidDataException("Файл превышает 80 МБ.");
        // The file name without extension becomes the title, unless a reader replaces it, as
        // ReadFountain does with a Title entry.
        string title = Path.GetFileNameWithoutExtension(path);
        // The extension is matched without case, so Script.DOCX goes to ReadDocx. Any other
        // extension throws.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".docx" => ReadDocx(path, title),
            ".odt" => ReadOdt(path, title),
            ".fdx" => ScriptExchange.ImportFinalDraft(File.ReadAllText(path), title),
            ".fountain" => ReadFountain(File.ReadAllText(path), title),
            ".txt" => ScriptExchange.ImportText(File.ReadAllText(path), title),
            ".md" => ReadMarkdown(File.ReadAllText(path), title),
            _ => throw new InvalidDataException("Поддерживаются DOCX, ODT, FDX, Fountain, TXT и Markdown.")
        };
    }

    /// <summary>
    /// These hold the WordprocessingML namespace and the OpenDocument office, text, style and
    /// formatting-property namespaces, used to address elements and attributes.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace O = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace T = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace S = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private static readonly XNamespace F = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    /// <summary>
    /// The archive-wide check runs on every call, before the entry is opened. More than 10000
    /// entries, or uncompressed lengths summing past the file limit, rejects the whole document. A
    /// missing entry throws with its name. DTDs are prohibited, no resolver is used and the
    /// character count is capped, which bounds the work of parsing one entry.
    /// </summary>
    private static XDocument Entry(ZipArchive zip, string name)
    {
        if (zip.Entries.Count > 10000 || zip.Entries.Sum(e => e.Length) > ProjectStorage.MaxFileBytes)
            throw new InvalidDataException("Распакованный документ превышает 80 МБ.");
        Stream s = (zip.GetEntry(name) ?? throw new InvalidDataException("Нет " + name)).Open();
        using (s)
        {
            using XmlReader r = XmlReader.Create(s, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                MaxCharactersInDocument = ProjectStorage.MaxFileBytes
            });
            return XDocument.Load(r);
        }
    }
    /// <summary>
    /// Each heading block starts a new scene titled with its text. Blocks before the first heading
    /// share one scene with a default title. An empty block list throws, so a document with no
    /// usable text fails the same way in every reader.
    /// </summary>
    private static ProjectData FromBlocks(List<BlockData> blocks, string title)
    {
        var project = new ProjectData { Title = title };
        SceneData? scene = null;
        foreach (BlockData block in blocks)
        {
            if (scene == null || block.Kind == BlockKind.Heading)
            {
                scene = new SceneData { Title = block.Kind == BlockKind.Heading ? ScreenplayRules.Text(block) : "Импортированная сцена" };
                project.Scenes.Add(scene);
            }
            scene.Blocks.Add(block);
        }
        if (project.Scenes.Count == 0)
            throw new InvalidDataException("В документе нет текста сценария.");
        ProjectStorage.Validate(project);
        return project;
    }
    /// <summary>
    /// Checks run in a fixed priority. First, a paragraph style naming a BlockKind or SceneHeading
    /// wins; it is compared without case after removing ValvoLor and spaces. Next come heading
    /// text, a fully parenthesized line, right alignment or one of two transition phrases, and the
    /// left indent. After that, the kind following a cue or parenthetical applies, then a short
    /// all-caps line. Anything else is action.
    /// </summary>
    private static BlockKind Guess(string text, BlockKind previous, string? style = null, int indent = 0, string? align = null)
    {
        if (!string.IsNullOrEmpty(style))
        {
            string normalized = style.Replace("ValvoLor", "").Replace(" ", "");
            // IsDefined rejects numeric style names. Enum.TryParse also accepts digits such as 7,
            // which map to no named kind.
            if (Enum.TryParse(normalized, true, out BlockKind kind) && Enum.IsDefined(kind))
            {
                return kind;
            }
            if (normalized.Equals("SceneHeading", StringComparison.OrdinalIgnoreCase))
            {
                return BlockKind.Heading;
            }
        }
        if (HeadingAssist.IsHeading(text))
        {
            return BlockKind.Heading;
        }
        if (text.StartsWith('(') && text.EndsWith(')'))
        {
            return BlockKind.Parenthetical;
        }
        if (align == "right" || text is "ЗАТЕМНЕНИЕ." or "CUT TO:")
        {
            return BlockKind.Transition;
        }
        // A left indent of 2700 or more is a cue, and 1300 to 2699 is dialogue, so left=1440 gives
        // Dialogue. ODT and Markdown pass no indent, so only the other rules apply to them.
        if (indent >= 2700)
        {
            return BlockKind.Character;
        }
        if (indent >= 1300)
        {
            return BlockKind.Dialogue;
        }
        if (previous is BlockKind.Character or BlockKind.Parenthetical)
        {
            return BlockKind.Dialogue;
        }
        // Short upper-case lines without a final period count as cues. NARRATOR (V.O.) becomes
        // Character, while FADE OUT. does not. A line with no letters, such as 123, falls through
        // to action.
        if (text.Length <= 60 && text.Any(char.IsLetter) && text == text.ToUpperInvariant()
            && !text.EndsWith('.'))
        {
            return BlockKind.Character;
        }
        return BlockKind.Action;
    }
    private static ProjectData ReadDocx(string path, string title)
    {
        using ZipArchive zip = ZipFile.OpenRead(path);
        XDocument doc = Entry(zip, "word/document.xml");
        var blocks = new List<BlockData>();
        BlockKind prev = BlockKind.Action;
        // Only direct paragraph children of body are read, so paragraphs nested in tables are
        // skipped.
        XElement[] paragraphs = doc.Descendants(W + "body").Elements(W + "p").ToArray();
        // This is the index of the first paragraph whose text is a scene heading, or -1 if there
        // is none.
        int metadata = Array.FindIndex(paragraphs,
            p => HeadingAssist.IsHeading(string.Concat(p.Descendants(W + "t").Select(t => t.Value))));
        // Абзацы до первой сцены относятся к титульному листу, если среди них есть разрыв страницы.
        bool hasCover = metadata > 0 && paragraphs.Take(metadata)
            .Any(n => n.Descendants(W + "br").Any(b => b.Attribute(W + "type")?.Value == "page"));
        for (int i = 0; i < paragraphs.Length; i++)
        {
            // With a cover page, everything before the first heading is dropped. Without one,
            // those paragraphs are classified normally and land in the default-titled first scene.
            if (hasCover && i < metadata)
            {
                continue;
            }
            XElement n = paragraphs[i];
            var runs = new List<RunData>();
            foreach (XElement r in n.Descendants(W + "r"))
            {
                // A run's text joins w:t text, tabs and non-page breaks in document order. Page
                // breaks and other run children add nothing, and runs that end up empty are not
                // kept.
                string text = string.Concat(r.Elements().Select(x => x.Name == W + "t" ? x.Value : x.Name == W + "tab" ? "\t" : x.Name == W + "br" && x.Attribute(W + "type")?.Value != "page" ? "\n" : ""));
                if (text.Length > 0)
                    runs.Add(new RunData { Text = text,
                        Bold = Emphasis("b"), Italic = Emphasis("i"), Underline = Emphasis("u") });
                // The result is null when the run lacks the property, leaving emphasis
                // unspecified. An element with no val, or any val other than 0, false, off or
                // none, counts as on, so <w:u w:val="none"/> gives false.
                bool? Emphasis(string key)
                {
                    XElement? e = r.Element(W + "rPr")?.Element(W + key);
                    string? value = e?.Attribute(W + "val")?.Value;
                    return e == null ? null : value is not ("0" or "false" or "off" or "none");
                }
            }
            string paraText = string.Concat(runs.Select(r => r.Text));
            // Blank paragraphs are skipped without updating prev, so a cue followed by an empty
            // line still makes the next paragraph dialogue.
            if (string.IsNullOrWhiteSpace(paraText)) { continue; }
            XElement? ind = n.Element(W + "pPr")?.Element(W + "ind");
            // A missing or non-numeric left indent leaves indent at 0.
            int.TryParse(ind?.Attribute(W + "left")?.Value, out int indent);
            BlockKind k = Guess(paraText, prev,
                n.Element(W + "pPr")?.Element(W + "pStyle")?.Attribute(W + "val")?.Value, indent,
                n.Element(W + "pPr")?.Element(W + "jc")?.Attribute(W + "val")?.Value);
            blocks.Add(new BlockData { Kind = k, Runs = runs });
            prev = k;
        }
        return FromBlocks(blocks, title);
    }
    private static ProjectData ReadOdt(string path, string title)
    {
        using ZipArchive zip = ZipFile.OpenRead(path);
        XDocument doc = Entry(zip, "content.xml");
        XDocument styles = Entry(zip, "styles.xml");
        // Styles from styles.xml and content.xml are merged by name. When a name appears in both,
        // Last() keeps the one from content.xml.
        Dictionary<string, XElement> named = styles.Descendants(S + "style")
            .Concat(doc.Descendants(S + "style"))
            .Where(e => e.Attribute(S + "name") != null)
            .GroupBy(e => e.Attribute(S + "name")!.Value)
            .ToDictionary(g => g.Key, g => g.Last());
        var blocks = new List<BlockData>();
        BlockKind prev = BlockKind.Action;
        // Only direct paragraph and heading children of office:text are read, so paragraphs inside
        // lists, tables or sections are skipped.
        foreach (XElement n in doc.Descendants(O + "text").Elements()
            .Where(e => e.Name == T + "p" || e.Name == T + "h"))
        {
            // The style is first resolved to its named ancestor, so automatic styles classify by
            // the style they derive from. Names starting with Cover mark title-page paragraphs,
            // which are dropped.
            string style = Style(n.Attribute(T + "style-name")?.Value ?? "");
            if (style.StartsWith("Cover"))
            {
                continue;
            }

            var runs = new List<RunData>();
            foreach (XNode node in n.Nodes())
            {
                AppendOdt(node, runs);
            }
            string text = string.Concat(runs.Select(r => r.Text));
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }
            // No indent or alignment is passed here, so classification relies on the style, the
            // text and the previous kind.
            BlockKind k = Guess(text, prev, style);
            blocks.Add(new BlockData { Kind = k, Runs = runs });
            prev = k;
        }
        return FromBlocks(blocks, title);
        // The walk follows parent-style-name only while the current style sits in
        // automatic-styles, and stops at the first style outside it. The seen set ends the walk on
        // a cycle, and an unknown name is returned unchanged.
        string Style(string name)
        {
            var seen = new HashSet<string>();
            while (seen.Add(name) && named.TryGetValue(name, out XElement? style)
                && style.Parent?.Name == O + "automatic-styles"
                && style.Attribute(S + "parent-style-name") is { } parent)
            {
                name = parent.Value;
            }
            return name;
        }
        // This walks the nodes depth-first, carrying bold, italic and underline down from
        // enclosing spans. A span's text-properties override only the attributes it sets.
        // Whitespace-only text containing a newline is dropped as layout. Line breaks and tabs
        // become \n and \t. A space element becomes repeated spaces, with its c count clamped to 1
        // through 10000; a missing or invalid count means 1.
        void AppendOdt(XNode node, List<RunData> runs, bool? bold = null, bool? italic = null, bool? underline = null)
        {
            if (node is XText t)
            {
                if (!(string.IsNullOrWhiteSpace(t.Value) && t.Value.Contains('\n')))
                    runs.Add(new RunData { Text = t.Value, Bold = bold, Italic = italic, Underline = underline });
                return;
            }
            if (node is not XElement e) return;
            string value = e.Name == T + "line-break" ? "\n" : e.Name == T + "tab" ? "\t"
                : e.Name == T + "s" ? new string(' ', Math.Clamp(int.TryParse(e.Attribute(T + "c")?.Value, out int c) ? c : 1, 1, 10000)) : "";
            if (value.Length > 0)
            {
                runs.Add(new RunData { Text = value, Bold = bold, Italic = italic, Underline = underline });
                return;
            }
            XAttribute? styleAttr = e.Attribute(T + "style-name");
            if (styleAttr != null && named.TryGetValue(styleAttr.Value, out XElement? style)
                && style.Element(S + "text-properties") is { } p)
            {
                if (p.Attribute(F + "font-weight") is { } b)
                    bold = b.Value == "bold";
                if (p.Attribute(F + "font-style") is { } i)
                    italic = i.Value == "italic";
                if (p.Attribute(S + "text-underline-style") is { } u)
                    underline = u.Value != "none";
            }
            foreach (XNode child in e.Nodes())
            {
                AppendOdt(child, runs, bold, italic, underline);
            }
        }
    }
    /// <summary>Fountain: титульный лист, абзацы через пустую строку, без комментариев, заметок и разделов.</summary>
    public static ProjectData ReadFountain(string source, string title)
    {
        // Line endings are normalized to \n and a leading byte-order mark is removed before any
        // splitting.
        string text = source.Replace("\r\n", "\n").Replace('\r', '\n').TrimStart('\uFEFF');
        // В начале документа записи «Название: значение» задают титульный лист.
        var titlePage = new TitlePageData();
        List<string> head = text.Split('\n').ToList();
        // The title block ends at the first blank line, or covers the whole text if there is none.
        // It is used only when one of its lines starts with Title:, compared without case.
        int split = head.FindIndex(string.IsNullOrWhiteSpace);
        if (split < 0)
        {
            split = head.Count;
        }
        if (head.Take(split).Any(l => l.StartsWith("Title:", StringComparison.OrdinalIgnoreCase)))
        {
            foreach (string row in head.Take(split))
            {
                int idx = row.IndexOf(':');
                if (idx < 0)
                {
                    continue;
                }
                // The key is the text before the first colon, trimmed and lower-cased, so "Draft
                // date: second" sets Draft. Values keep any further colons. Unknown keys and lines
                // without a colon are ignored.
                string key = row[..idx].Trim().ToLowerInvariant();
                string val = row[(idx + 1)..].Trim();
                switch (key)
                {
                    case "title": title = val; break;
                    case "credit": titlePage.Subtitle = val; break;
                    case "source": titlePage.BasedOn = val; break;
                    case "author" or "authors": titlePage.Author = val; break;
                    case "date" or "draft date": titlePage.Draft = val; break;
                    case "contact": titlePage.Contact = val; break;
                    case "copyright": titlePage.Copyright = val; break;
                }
            }
            titlePage.Enabled = true;
            // Only the text after the blank separator line is kept as the script body.
            text = string.Join('\n', head.Skip(split + 1));
        }
        text = Regex.Replace(text, @"/\*[\s\S]*?\*/", "");
        text = Regex.Replace(text, @"\[\[[\s\S]*?\]\]", "");
        text = string.Join('\n', text.Split('\n').Where(l => !l.TrimStart().StartsWith('#') && !l.TrimStart().StartsWith('=')));
        var blocks = new List<BlockData>();
        // Blank lines separate chunks, including lines that hold only whitespace.
        string[] chunks = Regex.Split(text.Trim(), @"\n\s*\n");
        foreach (string chunk in chunks)
        {
            if (string.IsNullOrWhiteSpace(chunk))
            {
                continue;
            }
            // A leading ! forces the chunk to action and removes the marker.
            if (chunk.StartsWith('!'))
            {
                blocks.Add(BlockData.TextBlock(BlockKind.Action, chunk[1..]));
                continue;
            }
            List<BlockData> parsed = [];
            foreach (BlockData b in ScreenplayRules.Parse(chunk))
            {
                // Consecutive action or dialogue blocks parsed from one chunk are joined with a
                // newline into the previous block's first run. For example, two dialogue lines
                // under one cue become a single dialogue block.
                bool sameKind = parsed.Count > 0 && b.Kind is BlockKind.Action or BlockKind.Dialogue;
                if (sameKind && parsed[^1].Kind == b.Kind)
                {
                    parsed[^1].Runs[0].Text += "\n" + ScreenplayRules.Text(b);
                }
                else
                {
                    parsed.Add(b);
                }
            }
            blocks.AddRange(parsed);
        }
        // Встроенная разметка Fountain задаёт курсив, полужирный и подчёркивание.
        foreach (BlockData block in blocks)
        {
            // Runs are rebuilt from each block's plain text, so any formatting the parser set is
            // replaced by what the emphasis marks say.
            block.Runs = ParseEmphasis(ScreenplayRules.Text(block));
        }
        ProjectData proj = FromBlocks(blocks, title);
        // The title page is attached after FromBlocks has validated the project. It stays disabled
        // when no Title entry was found.
        proj.TitlePage = titlePage;
        return proj;
    }
    // Курсив, полужирный и подчёркивание Fountain: * _ ** *** с рекурсией внутрь.
    private static List<RunData> ParseEmphasis(string text, int depth = 0)
    {
        // The backslash is removed before \, *, _ or #. This applies to plain text between matches
        // and to text at the depth limit.
        static string Unescape(string value) => Regex.Replace(value, @"\\([\\*_#])", "$1");
        var runs = new List<RunData>();
        int pos = 0;
        if (depth < 8)  // Лимит глубины: начиная с 8 текст читается без разметки.
        {
            // The longest opening mark is tried first, and the body runs to the nearest matching
            // unescaped mark. So ***x*** is bold italic, **x** is bold, *x* is italic and _x_ is
            // underlined. Bodies are parsed one level deeper, so _**x**_ ends up bold and
            // underlined.
            foreach (Match m in Regex.Matches(text, @"(?<!\\)(\*\*\*|\*\*|\*|_)(.+?)(?<!\\)\1", RegexOptions.Singleline))
            {
                if (m.Index > pos)
                {
                    runs.Add(new RunData { Text = Unescape(text[pos..m.Index]) });
                }
                string mark = m.Groups[1].Value;
                foreach (RunData inner in ParseEmphasis(m.Groups[2].Value, depth + 1))
                {
                    if (mark.Length >= 2 && mark[0] == '*')
                    {
                        inner.Bold = true;
                    }
                    if (mark is "*" or "***")
                    {
                        inner.Italic = true;
                    }
                    if (mark == "_")
                    {
                        inner.Underline = true;
                    }
                    runs.Add(inner);
                }
                pos = m.Index + m.Length;
            }
        }
        // This adds the trailing text after the last match unescaped. When nothing matched or the
        // depth limit was reached, that is the whole text.
        if (pos < text.Length)
        {
            runs.Add(new RunData { Text = Unescape(text[pos..]) });
        }
        // An empty string still yields one empty run, so callers always get at least one run.
        return runs.Count > 0 ? runs : [new RunData { Text = text }];
    }
    /// <summary>Markdown: заголовки, цитаты как реплики, *(ремарки)*, **выделенные** абзацы.</summary>
    private static ProjectData ReadMarkdown(string source, string title)
    {
        string text = source.Replace("\r\n", "\n").Replace('\r', '\n').TrimStart('\uFEFF');
        // Шапка документа до разделителя «---» пропускается.
        int rule = text.IndexOf("\n---\n", StringComparison.Ordinal);
        // The header is skipped only when the text starts with "# " and a line of exactly ---
        // exists. The cut goes past all five characters of the first \n---\n.
        if (text.StartsWith("# ") && rule >= 0)
        {
            text = text[(rule + 5)..];
        }
        var blocks = new List<BlockData>();
        foreach (string chunk in Regex.Split(text.Trim(), @"\n\s*\n"))
        {
            string t = chunk.Trim();
            if (t.Length == 0)
            {
                continue;
            }
            BlockKind k;
            // A marker of one to six # characters plus whitespace is stripped, and the rest
            // becomes a scene heading.
            if (Regex.IsMatch(t, @"^#{1,6}\s+"))
            {
                t = Regex.Replace(t, @"^#{1,6}\s+", "");
                k = BlockKind.Heading;
            }
            else if (t.StartsWith('>'))
            {
                // One quote marker with an optional space is removed from every line, so a
                // multi-line quote becomes one dialogue block.
                t = Regex.Replace(t, @"(?m)^>\s?", "");
                k = BlockKind.Dialogue;
            }
            else if (t.StartsWith("*(") && t.EndsWith(")*"))
            {
                // Only the outer stars are removed, so the parenthetical keeps its parentheses.
                t = t[1..^1];
                k = BlockKind.Parenthetical;
            }
            else if (t.Length >= 4 && t.StartsWith("**") && t.EndsWith("**"))
            {
                t = t[2..^2];
                // A fully bold paragraph is unwrapped and classified as if it followed action,
                // with no style or indent. A short upper-case name therefore becomes a character
                // cue.
                k = Guess(t, BlockKind.Action);
            }
            else
            {
                // A plain paragraph becomes a heading only when it reads as one; otherwise it is
                // action.
                k = HeadingAssist.IsHeading(t) ? BlockKind.Heading : BlockKind.Action;
            }
            List<RunData> parsed = ParseEmphasis(t);
            foreach (RunData r in parsed)
            {
                // Entities are decoded after emphasis parsing, so an encoded &#42; becomes a
                // literal star rather than an emphasis mark.
                r.Text = System.Net.WebUtility.HtmlDecode(r.Text);
            }
            blocks.Add(new BlockData { Kind = k, Runs = parsed });
        }
        return FromBlocks(blocks, title);
    }
}

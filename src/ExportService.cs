/*
 * Turns a ProjectData screenplay into export formats: plain text, Markdown, Fountain, HTML, RTF
 * and a DOCX package built in memory. Write picks the format from the lowercased file extension
 * after ProjectStorage.Validate, and passes PDF, ODT and FDX to other classes. Each exporter walks
 * scenes, then blocks, in order and maps BlockKind to that format's markup. Cover supplies the
 * shared title-page lines. RTF, HTML and DOCX take indents and spacing from ScreenplayLayout.For,
 * and DOCX assembles its XML through RunProperties, ParagraphProperties and Run.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace ValvoLor;

public static class ExportService
{
    /// <summary>
    /// Gets a block's text from ScreenplayRules.Text, with the run formatting discarded.
    /// </summary>
    static string T(BlockData b) => ScreenplayRules.Text(b);
    public static IEnumerable<string> Cover(ProjectData p) => new[] { p.Title, p.TitlePage.Subtitle, p.TitlePage.Author.Length > 0 ? "Автор: " + p.TitlePage.Author : "", p.TitlePage.BasedOn, p.TitlePage.Draft, p.TitlePage.Contact, p.TitlePage.Copyright }.Where(t => !string.IsNullOrWhiteSpace(t));
    /// <summary>
    /// Normalises CRLF and lone CR to LF, trims trailing spaces from each line, pads each line and
    /// rejoins with CRLF. For example, "a \nb" with 2 spaces gives "  a\r\n  b". Null input gives
    /// one line of padding only.
    /// </summary>
    static string IndentLines(string text, int spaces)
    {
        string pad = new(' ', spaces);
        return string.Join("\r\n", (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(line => pad + line.TrimEnd()));
    }
    /// <summary>
    /// Imitates screenplay layout in monospace text using fixed space indents per block kind, with
    /// form feeds as page breaks.
    /// </summary>
    public static string PlainText(ProjectData p)
    {
        var sb = new StringBuilder();
        if (p.TitlePage.Enabled)
        {
            var cover = Cover(p).ToList();
            // The first cover line is centred roughly at 20 spaces and uppercased. Later lines sit
            // at 16 spaces with a blank line before each.
            if (cover.Count > 0) sb.AppendLine(IndentLines(cover[0].ToUpperInvariant(), 20));
            foreach (var line in cover.Skip(1)) sb.AppendLine().AppendLine(IndentLines(line, 16));
            sb.Append("\f\r\n");
        }
        foreach (var s in p.Scenes)
        {
            foreach (var b in s.Blocks)
            {
                var t = T(b).TrimEnd();
                var x = b.Kind switch
                {
                    BlockKind.Heading => t.ToUpperInvariant(),
                    BlockKind.Character => IndentLines(t.ToUpperInvariant(), 26),
                    BlockKind.Dialogue => IndentLines(t, 12),
                    BlockKind.Parenthetical => IndentLines(t, 20),
                    BlockKind.Transition => IndentLines(t.ToUpperInvariant(), 46),
                    BlockKind.Shot => t.ToUpperInvariant(),
                    _ => t
                };
                sb.AppendLine(x);
                // Character cues and parentheticals get no blank line after them, so the dialogue
                // that follows sits directly beneath them.
                if (b.Kind is not BlockKind.Character and not BlockKind.Parenthetical) sb.AppendLine();
            }
            // A form feed is added after every scene, including the last. The last one is removed
            // by the TrimEnd below, because form feed counts as whitespace.
            if (p.ScenePageBreaks) sb.Append("\f\r\n");
        }
        // Trailing blank lines and breaks are collapsed so the file always ends with exactly one
        // CRLF.
        return sb.ToString().TrimEnd() + "\r\n";
    }
    public static string Markdown(ProjectData p)
    {
        // Backslash is escaped first so the backslashes added for * _ # are not doubled. Angle
        // brackets become entities so text cannot open HTML tags in the rendered Markdown.
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("*", "\\*").Replace("_", "\\_").Replace("#", "\\#").Replace("<", "&lt;").Replace(">", "&gt;");
        var sb = new StringBuilder();
        if (p.TitlePage.Enabled)
        {
            sb.AppendLine("# " + Escape(p.Title));
            // The title is already written as the level-1 heading, so it is skipped here. When
            // Title is blank the heading is empty and every cover line is printed.
            foreach (var x in Cover(p).Skip(string.IsNullOrWhiteSpace(p.Title) ? 0 : 1)) sb.AppendLine().AppendLine(Escape(x));
            // A horizontal rule separates the title block from the script.
            sb.AppendLine().AppendLine("---");
        }
        foreach (var b in p.Scenes.SelectMany(s => s.Blocks))
        {
            var t = Escape(T(b));
            sb.AppendLine().AppendLine(b.Kind switch
            {
                BlockKind.Heading => "## " + t.ToUpperInvariant(),
                BlockKind.Character => "**" + t.ToUpperInvariant() + "**",
                BlockKind.Parenthetical => "*" + t + "*",
                BlockKind.Dialogue => "> " + t.Replace("\n", "\n> "),
                BlockKind.Transition => "**" + t.ToUpperInvariant() + "**",
                BlockKind.Shot => "**" + t.ToUpperInvariant() + "**",
                _ => t
            });
        }
        return sb.ToString();
    }
    public static string Fountain(ProjectData p)
    {
        var sb = new StringBuilder();
        // Writes a "Key: value" title-page line only for non-empty values. CR is removed and later
        // lines are indented four spaces, so a multi-line value continues under the same key.
        void Field(string key, string value)
        {
            if (value.Length > 0) sb.AppendLine(key + ": " + EscapeEmphasis(value).Replace("\r", "").Replace("\n", "\n    "));
        }
        if (p.TitlePage.Enabled)
        {
            Field("Title", p.Title); Field("Credit", p.TitlePage.Subtitle); Field("Author", p.TitlePage.Author);
            Field("Source", p.TitlePage.BasedOn); Field("Draft date", p.TitlePage.Draft);
            Field("Contact", p.TitlePage.Contact); Field("Copyright", p.TitlePage.Copyright); sb.AppendLine();
        }
        foreach (var s in p.Scenes)
        {
            foreach (var b in s.Blocks)
            {
                // Emphasis nests with underline innermost, then italic, then bold. A bold italic
                // run "x" becomes "***x***". The text is escaped first so literal * and _ are not
                // read as markup.
                var rich = string.Concat(b.Runs.Select(r =>
                {
                    var st = EscapeEmphasis(r.Text);
                    if (r.Underline == true) st = "_" + st + "_";
                    if (r.Italic == true) st = "*" + st + "*";
                    if (r.Bold == true) st = "**" + st + "**";
                    return st;
                }));
                // A blank line separates elements, except before parentheticals and dialogue,
                // which must follow the character cue directly to be read as dialogue.
                if (b.Kind is not BlockKind.Parenthetical and not BlockKind.Dialogue) sb.AppendLine();
                // The forcing prefixes "." for heading, "@" for character, "!" for action or shot
                // and "> " for transition fix each element's type regardless of its capitalisation
                // or content.
                sb.AppendLine(b.Kind switch { BlockKind.Heading => "." + rich, BlockKind.Character => "@" + rich, BlockKind.Transition => "> " + rich, BlockKind.Action or BlockKind.Shot => "!" + rich, _ => rich });
            }
            // A scene ends with an extra blank line. The trailing run of these is trimmed at
            // return so the file ends with a single LF.
            sb.AppendLine();
        }
        return sb.ToString().TrimEnd() + "\n";
    }
    public static string Html(ProjectData p)
    {
        // Normalises newlines before encoding and turns each one into <br>, so every line break in
        // the text survives in HTML.
        static string E(string w) => WebUtility.HtmlEncode(w.Replace("\r\n", "\n").Replace('\r', '\n')).Replace("\n", "<br>");
        // Only the exact value "Letter" selects US Letter; any other value falls back to A4 sizes.
        string paper = p.PaperSize == "Letter" ? "letter" : "A4", width = p.PaperSize == "Letter" ? "216mm" : "210mm", height = p.PaperSize == "Letter" ? "279mm" : "297mm";
        // Literal CSS braces are doubled because this segment is an interpolated string. Page
        // margins are 1 inch, with 1.5 inches (38.1mm) on the left.
        var sb = new StringBuilder("<!doctype html><html lang=\"ru\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>").Append(E(p.Title)).Append("</title><style>@page{size:").Append(paper).Append($";margin:25.4mm 25.4mm 25.4mm 38.1mm}}*{{box-sizing:border-box}}html{{background:#e9edf2}}body{{color:#111;margin:0;font-family:'Courier New',Courier,monospace;font-size:12pt;line-height:14pt;background:#e9edf2}}.page{{background:#fff;width:{width};min-height:{height};margin:24px auto;padding:25.4mm 25.4mm 25.4mm 38.1mm;box-shadow:0 8px 28px rgba(0,0,0,.10)}}p{{white-space:pre-wrap;margin:0 0 12pt;overflow-wrap:anywhere}}.heading,.shot{{font-weight:bold;text-transform:uppercase;break-after:avoid}}.character{{text-transform:uppercase;break-after:avoid}}.parenthetical{{break-after:avoid}}.transition{{text-align:right;text-transform:uppercase}}.cover{{display:flex;flex-direction:column;align-items:center;justify-content:center;text-align:center;break-after:page}}.cover h1{{font:700 12pt 'Courier New',Courier,monospace;text-decoration:underline;text-transform:uppercase;margin:0 0 24pt}}.cover p{{margin:0 0 12pt}}.scene-break{{break-before:page}}@media print{{html,body{{background:#fff}}.page{{padding:0;margin:0;min-height:0;width:auto;box-shadow:none}}.cover{{height:235mm}}}}</style></head><body>");
        var css = new StringBuilder();
        // Builds one margin rule per block kind in CSS top-right-bottom-left order (Before, Right,
        // After, Left). The class name is the lowercased kind, matching the class written on each
        // paragraph below.
        foreach (BlockKind kind in Enum.GetValues<BlockKind>()) { var m = ScreenplayLayout.For(kind); css.Append('.').Append(kind.ToString().ToLowerInvariant()).Append("{margin:").Append(m.Before).Append("pt ").Append(m.Right).Append("pt ").Append(m.After).Append("pt ").Append(m.Left).Append("pt}"); }
        // The rules are spliced in before the closing style tag. At this point the builder
        // contains only the static head and the encoded title, so that tag occurs once.
        sb.Replace("</style>", css + "</style>");
        if (p.TitlePage.Enabled)
        {
            sb.Append("<section class=\"page cover\"><h1>").Append(E(p.Title)).Append("</h1>");
            foreach (var line in Cover(p).Skip(string.IsNullOrWhiteSpace(p.Title) ? 0 : 1)) sb.Append("<p>").Append(E(line)).Append("</p>"); sb.Append("</section>");
        }
        // The watermark is a fixed, rotated overlay that ignores pointer events, so it appears
        // over every printed page without blocking selection of the script.
        if (!string.IsNullOrWhiteSpace(p.Watermark)) sb.Append("<div aria-hidden=\"true\" style=\"position:fixed;inset:0;display:flex;align-items:center;justify-content:center;pointer-events:none;z-index:9;\"><div style=\"transform:rotate(-35deg);font:700 54px/1.1 'Courier New',monospace;color:rgba(120,120,120,.18);text-align:center;max-width:90vw;user-select:none\">").Append(E(p.Watermark)).Append("</div></div>");
        sb.Append("<main class=\"page\">"); int scene = 0;
        // scene advances only when ScenePageBreaks is set, because of the short-circuit. The first
        // scene gets no break class, and every later one starts on a new page.
        foreach (var s in p.Scenes) { sb.Append("<section").Append(p.ScenePageBreaks && scene++ > 0 ? " class=\"scene-break\"" : "").Append('>');
            // A null Bold or Italic leaves the CSS class default in place, such as bold headings,
            // while an explicit false writes "normal" to override it. Underline is written only
            // when true.
            foreach (var b in s.Blocks) { sb.Append("<p class=\"").Append(b.Kind.ToString().ToLowerInvariant()).Append("\">"); foreach (var r in b.Runs) { sb.Append("<span style=\""); if (r.Bold is not null) sb.Append("font-weight:").Append(r.Bold.Value ? "bold;" : "normal;"); if (r.Italic is not null) sb.Append("font-style:").Append(r.Italic.Value ? "italic;" : "normal;"); if (r.Underline == true) sb.Append("text-decoration:underline;"); sb.Append("\">").Append(E(r.Text)).Append("</span>"); } sb.Append("</p>"); }
            sb.Append("</section>"); }
        return sb.Append("</main></body></html>").ToString();
    }
    public static string Rtf(ProjectData p)
    {
        // Escapes RTF control characters and folds newlines to \line and tabs to \tab. Other
        // control characters are dropped.
        static string Escape(string u)
        {
            var c = new StringBuilder(); var t = u.Replace("\r\n", "\n").Replace('\r', '\n');
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                if (ch == '\\' || ch == '{' || ch == '}') c.Append('\\').Append(ch);
                else if (ch > 127) c.Append("\\u").Append((short)ch).Append('?');
                else if (ch == '\n') c.Append("\\line ");
                else if (ch == '\t') c.Append("\\tab ");
                else if (!char.IsControl(ch)) c.Append(ch);
            }
            return c.ToString();
        }
        // Declares a Cyrillic code page and charset for Courier New. \fs24 sets 12pt, because RTF
        // font size is in half-points.
        var sb = new StringBuilder(@"{\rtf1\ansi\ansicpg1251\deff0{\fonttbl{\f0\fmodern\fcharset204 Courier New;}}{\colortbl;\red0\green0\blue0;}\viewkind4\uc1\f0\fs24\cf1");
        // Paper sizes are in twips: 12240×15840 is 8.5×11 inches, and 11906×16838 is A4.
        sb.Append(p.PaperSize == "Letter" ? @"\paperw12240\paperh15840" : @"\paperw11906\paperh16838");
        // The left margin is 2160 twips (1.5 inches), and the others are 1440 (1 inch), matching
        // the HTML and DOCX exports.
        sb.Append(@"\margl2160\margr1440\margt1440\margb1440 ");
        if (p.TitlePage.Enabled)
        {
            int i = 0;
            // The first cover line is bold and underlined, with 3600 twips (2.5 inches) of space
            // above it to push it down the page. Later lines are centred plain text.
            foreach (var line in Cover(p)) { bool title = i++ == 0; sb.Append(title ? @"\pard\plain\qc\f0\cf1\sl280\slmult0\sb3600\sa480\b\ul\fs24 " : @"\pard\plain\qc\f0\cf1\sl280\slmult0\sb0\sa240\b0\ul0\fs24 ").Append(Escape(title ? line.ToUpperInvariant() : line)).Append(@"\par "); }
            sb.Append(@"\page ");
        }
        int scene = 0;
        foreach (var s in p.Scenes)
        {
            if (p.ScenePageBreaks && scene++ > 0) sb.Append(@"\page ");
            foreach (var b in s.Blocks)
            {
                var m = ScreenplayLayout.For(b.Kind);
                // \pard\plain resets paragraph and character formatting so nothing carries over
                // from the previous block. With \slmult0, a positive \sl value is an at-least line
                // height.
                sb.Append(@"\pard\plain\ql\f0\fs24\cf1\sl").Append(ScreenplayLayout.Twips(ScreenplayLayout.LinePoints)).Append(@"\slmult0\sb").Append(ScreenplayLayout.Twips(m.Before)).Append(@"\sa").Append(ScreenplayLayout.Twips(m.After)).Append(@"\li").Append(ScreenplayLayout.Twips(m.Left)).Append(@"\ri").Append(ScreenplayLayout.Twips(m.Right)).Append(' ');
                if (m.KeepNext) sb.Append(@"\keepn ");
                if (b.Kind == BlockKind.Transition) sb.Append(@"\qr ");
                foreach (var r in b.Runs)
                {
                    // A run with no explicit Bold falls back to bold for Character and Shot
                    // blocks. The ?? applies to the whole pattern test.
                    bool bold = r.Bold ?? b is { Kind: BlockKind.Character } or { Kind: BlockKind.Shot };
                    // Each run is wrapped in its own group, so its bold, italic and underline
                    // switches end with the run.
                    sb.Append("{").Append(bold ? @"\b " : @"\b0 ").Append(r.Italic == true ? @"\i " : @"\i0 ")
                        .Append(r.Underline == true ? @"\ul " : @"\ul0 ").Append(Escape(r.Text)).Append('}');
                }
                sb.Append(@"\par ");
            }
        }
        return sb.Append('}').ToString();
    }
    /// <summary>
    /// The WordprocessingML main namespace, used for every element and attribute in document.xml
    /// and styles.xml.
    /// </summary>
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    public static byte[] Docx(ProjectData p)
    {
        var body = new XElement(W + "body");
        if (p.TitlePage.Enabled)
        {
            int i = 0;
            foreach (var line in Cover(p))
            {
                bool title = i++ == 0; string txt = title ? line.ToUpperInvariant() : line;
                // The title paragraph starts from the Action layout, centred. Its spacing is then
                // overwritten to 3600 twips before and 480 after, matching the RTF cover.
                var open = ParagraphProperties(null, true); if (title) { var sp = open.Element(W + "spacing")!; sp.SetAttributeValue(W + "before", "3600"); sp.SetAttributeValue(W + "after", "480"); }
                body.Add(new XElement(W + "p", open, Run(txt, title, false, title)));
            }
            // An empty paragraph holding a page-break run ends the title page.
            body.Add(new XElement(W + "p", ParagraphProperties(null), new XElement(W + "r", RunProperties(), new XElement(W + "br", new XAttribute(W + "type", "page")))));
        }
        int scene = 0;
        foreach (var s in p.Scenes)
        {
            bool pageBreak = p.ScenePageBreaks && scene++ > 0;
            foreach (var b in s.Blocks)
            {
                var props = ParagraphProperties(b.Kind);
                // Only the first block of each later scene gets pageBreakBefore. It is inserted
                // after keepNext, or after pStyle, or first, so the pPr children stay in the order
                // the schema requires. A scene with no blocks emits no break.
                if (pageBreak) { var br = new XElement(W + "pageBreakBefore"); var keep = props.Element(W + "keepNext"); if (keep != null) keep.AddAfterSelf(br); else { var styleElement = props.Element(W + "pStyle"); if (styleElement != null) styleElement.AddAfterSelf(br); else props.AddFirst(br); } pageBreak = false; }
                var para = new XElement(W + "p", props); bool defaultBold = b.Kind is BlockKind.Character or BlockKind.Shot;
                // A block with no runs still gets one empty run, so the paragraph carries the
                // expected run formatting.
                if (b.Runs.Count == 0) para.Add(Run("", defaultBold));
                else foreach (var r in b.Runs) para.Add(Run(r.Text, r.Bold ?? defaultBold, r.Italic == true, r.Underline == true));
                body.Add(para);
            }
        }
        // sectPr must be the last child of body. Page size and margins use the same twips as the
        // RTF export, with half-inch header and footer distances.
        body.Add(new XElement(W + "sectPr", new XElement(W + "pgSz", new XAttribute(W + "w", p.PaperSize == "Letter" ? 12240 : 11906), new XAttribute(W + "h", p.PaperSize == "Letter" ? 15840 : 16838)),
            new XElement(W + "pgMar", new XAttribute(W + "top", 1440), new XAttribute(W + "bottom", 1440), new XAttribute(W + "left", 2160), new XAttribute(W + "right", 1440), new XAttribute(W + "header", 720), new XAttribute(W + "footer", 720), new XAttribute(W + "gutter", 0))));
        // The default Normal style sets zero spacing and an at-least line height of LinePoints.
        var styleDocument = new XElement(W + "style", new XAttribute(W + "type", "paragraph"), new XAttribute(W + "default", "1"), new XAttribute(W + "styleId", "Normal"), new XElement(W + "name", new XAttribute(W + "val", "Normal")), new XElement(W + "qFormat"), new XElement(W + "pPr", new XElement(W + "spacing", new XAttribute(W + "before", "0"), new XAttribute(W + "after", "0"), new XAttribute(W + "line", ScreenplayLayout.Twips(ScreenplayLayout.LinePoints)), new XAttribute(W + "lineRule", "atLeast"))), RunProperties());
        var styles = new XElement(W + "styles", new XElement(W + "docDefaults", new XElement(W + "rPrDefault", RunProperties()), new XElement(W + "pPrDefault", new XElement(W + "pPr", new XElement(W + "spacing", new XAttribute(W + "before", "0"), new XAttribute(W + "after", "0"), new XAttribute(W + "line", ScreenplayLayout.Twips(ScreenplayLayout.LinePoints)), new XAttribute(W + "lineRule", "atLeast"))))), styleDocument);
        // One empty style per block kind, named with the same ids ParagraphProperties writes into
        // pStyle. All real formatting is direct, in pPr and rPr.
        foreach (BlockKind kind in Enum.GetValues<BlockKind>()) styles.Add(new XElement(W + "style", new XAttribute(W + "type", "paragraph"), new XAttribute(W + "styleId", "ValvoLor" + kind), new XElement(W + "name", new XAttribute(W + "val", kind)), new XElement(W + "basedOn", new XAttribute(W + "val", "Normal"))));
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable. Disposing the archive writes the central
        // directory, so ToArray must run after this block closes.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            // These three parts are the minimum package wiring: content types, a root relationship
            // to document.xml, and a document relationship to styles.xml.
            WriteEntry(zip, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/><Override PartName=\"/word/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml\"/></Types>");
            WriteEntry(zip, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
            WriteEntry(zip, "word/_rels/document.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
            // Declaring the xmlns:w prefix makes LINQ to XML serialise names as w:..., not with
            // repeated default-namespace declarations.
            var doc = new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), new XElement(W + "background", new XAttribute(W + "color", "FFFFFF")), body);
            WriteEntry(zip, "word/document.xml", new XDocument(doc).ToString());
            WriteEntry(zip, "word/styles.xml", new XDocument(styles).ToString());
        }
        return ms.ToArray();
    }
    /// <summary>
    /// Validation runs before any format is chosen. The extension is compared lowercased, so
    /// ".DOCX" and ".docx" behave alike.
    /// </summary>
    public static void Write(string path, ProjectData p)
    {
        ProjectStorage.Validate(p);
        string ext = Path.GetExtension(path).ToLowerInvariant(); if (ext == ".pdf") { AtomicBytes(path, PdfExport.Create(p)); return; } if (ext == ".odt") { AtomicBytes(path, OdtExport.Create(p)); return; } if (ext == ".docx") { AtomicBytes(path, Docx(p)); return; }
        // The watermark is prepended only to text and Markdown. HTML embeds its own overlay, and
        // the other formats do not include it.
        string wm = string.IsNullOrWhiteSpace(p.Watermark) ? "" : p.Watermark.Trim();
        // An unrecognised extension throws InvalidDataException before anything is written.
        string text = ext switch { ".txt" => (wm.Length > 0 ? "[ " + wm + " ]" + Environment.NewLine + Environment.NewLine : "") + PlainText(p), ".md" => (wm.Length > 0 ? "> **" + wm + "**" + Environment.NewLine + Environment.NewLine : "") + Markdown(p), ".html" => Html(p), ".rtf" => Rtf(p), ".fountain" => Fountain(p), ".fdx" => ScriptExchange.FinalDraft(p), _ => throw new InvalidDataException("Неизвестный формат экспорта.") };
        // Text and Markdown are written with a UTF-8 byte order mark. Other text formats go
        // through ProjectStorage.AtomicWrite.
        if (ext is ".txt" or ".md") AtomicBytes(path, new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(text)).ToArray()); else ProjectStorage.AtomicWrite(path, text);
    }
    static void AtomicBytes(string path, byte[] data)
    {
        // The temp file sits beside the target with a random suffix, so the final move stays on
        // the same volume. CreateNew fails instead of overwriting an existing file.
        string target = Path.GetFullPath(path), tmp = target + "." + Guid.NewGuid().ToString("N") + ".tmp"; Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Flush(true) pushes data to disk before the overwriting move replaces the target. The
        // finally block removes the temp file if writing or moving failed.
        try { using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write)) { fs.Write(data); fs.Flush(true); } File.Move(tmp, target, true); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// Backslash is doubled first so the escapes added for * and _ are not escaped again.
    /// </summary>
    internal static string EscapeEmphasis(string s)=>s.Replace(@"\",@"\\").Replace("*",@"\*").Replace("_",@"\_");
    /// <summary>
    /// Font size is in half-points, so 24 is 12pt. Bold, italic and underline are always written as
    /// explicit on or off values, so a run never inherits them from a style. All four font slots
    /// use Courier New.
    /// </summary>
    internal static XElement RunProperties(bool bold=false,bool italic=false,bool underline=false,int size=24)=>new(W+"rPr",new XElement(W+"rFonts",new XAttribute(W+"ascii","Courier New"),new XAttribute(W+"hAnsi","Courier New"),new XAttribute(W+"eastAsia","Courier New"),new XAttribute(W+"cs","Courier New")),new XElement(W+"b",new XAttribute(W+"val",bold?"1":"0")),new XElement(W+"bCs",new XAttribute(W+"val",bold?"1":"0")),new XElement(W+"i",new XAttribute(W+"val",italic?"1":"0")),new XElement(W+"iCs",new XAttribute(W+"val",italic?"1":"0")),new XElement(W+"color",new XAttribute(W+"val","000000")),new XElement(W+"sz",new XAttribute(W+"val",size)),new XElement(W+"szCs",new XAttribute(W+"val",size)),new XElement(W+"u",new XAttribute(W+"val",underline?"single":"none")),new XElement(W+"lang",new XAttribute(W+"val","ru-RU")));
    /// <summary>
    /// A null kind uses the Action layout and writes no pStyle. center overrides alignment,
    /// transitions are right-aligned, and everything else is left-aligned. Widow control is
    /// switched off.
    /// </summary>
    internal static XElement ParagraphProperties(BlockKind? kind=null,bool center=false){var m=ScreenplayLayout.For(kind??BlockKind.Action);var e=new XElement(W+"pPr");if(kind!=null)e.Add(new XElement(W+"pStyle",new XAttribute(W+"val","ValvoLor"+kind))); if(m.KeepNext)e.Add(new XElement(W+"keepNext"));e.Add(new XElement(W+"widowControl",new XAttribute(W+"val","0")),new XElement(W+"snapToGrid",new XAttribute(W+"val","0")),new XElement(W+"spacing",new XAttribute(W+"before",ScreenplayLayout.Twips(m.Before)),new XAttribute(W+"after",ScreenplayLayout.Twips(m.After)),new XAttribute(W+"line",ScreenplayLayout.Twips(ScreenplayLayout.LinePoints)),new XAttribute(W+"lineRule","atLeast")),new XElement(W+"ind",new XAttribute(W+"left",ScreenplayLayout.Twips(m.Left)),new XAttribute(W+"right",ScreenplayLayout.Twips(m.Right)),new XAttribute(W+"firstLine","0")),new XElement(W+"contextualSpacing",new XAttribute(W+"val","0")),new XElement(W+"jc",new XAttribute(W+"val",center?"center":(kind==BlockKind.Transition?"right":"left"))));return e;}
    /// <summary>
    /// Keeps a whole text in one run, turning line breaks into w:br and tabs into w:tab. For
    /// example, "a\tb\nc" becomes t(a), tab, t(b), br, t(c). xml:space="preserve" keeps leading and
    /// trailing spaces.
    /// </summary>
    internal static XElement Run(string text,bool bold=false,bool italic=false,bool underline=false,int size=24){var r=new XElement(W+"r",RunProperties(bold,italic,underline,size));var lines=(text??"").Replace("\r\n","\n").Replace('\r','\n').Split('\n');for(int i=0;i<lines.Length;i++){if(i>0)r.Add(new XElement(W+"br"));var parts=lines[i].Split('\t');for(int j=0;j<parts.Length;j++){if(j>0)r.Add(new XElement(W+"tab"));r.Add(new XElement(W+"t",new XAttribute(XNamespace.Xml+"space","preserve"),parts[j]));}}return r;}
    /// <summary>
    /// Writes each entry as UTF-8 without a byte order mark. Disposing the writer closes the entry
    /// stream before the next entry is created.
    /// </summary>
    static void WriteEntry(ZipArchive z,string name,string text){using var w=new StreamWriter(z.CreateEntry(name,CompressionLevel.Optimal).Open(),new UTF8Encoding(false));w.Write(text);}
}

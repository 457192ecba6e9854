/*
 * Defines the data classes of a project (characters, writer comments, dialogue proposals,
 * relations, research items, world rules) and the ProjectData root that holds scenes and settings,
 * and exports a project as an OpenDocument text package. OdtExport.Create turns each BlockKind
 * into a named paragraph style and writes the optional cover lines. It then writes one paragraph
 * per block with one span per run and packs content.xml, styles.xml and a manifest into an
 * in-memory zip. Page size, cover and scene page breaks come from ProjectData settings; block
 * margins come from ScreenplayLayout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using static ValvoLor.OdtExport;

namespace ValvoLor;

public sealed class CharacterData
{
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public string Description { get; set; } = "";
}
/// <summary>
/// Each new instance gets its own Id (a GUID in "N" format, 32 hex digits without hyphens) and a
/// CreatedAt of the local time at construction; SceneId stays empty until set.
/// </summary>
public sealed class WriterCommentData
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string SceneId { get; set; } = "";
    public string Author { get; set; } = "Автор";
    public string Text { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public bool Resolved { get; set; }
}
/// <summary>
/// As with comments, each instance gets a fresh GUID Id on construction, and Votes starts at zero.
/// </summary>
public sealed class DialogueProposalData
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string SceneId { get; set; } = "";
    public string Author { get; set; } = "Автор";
    public string Original { get; set; } = "";
    public string Alternative { get; set; } = "";
    public int Votes { get; set; }
}
public sealed class CharacterRelationData
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Type { get; set; } = "Связь";
    public string FromSceneId { get; set; } = "";
    public string ToSceneId { get; set; } = "";
}
/// <summary>
/// EmbeddedData stays null unless bytes are assigned, so code reading it must handle a null array.
/// </summary>
public sealed class ResearchItemData
{
    public string Id { get; set; }=Guid.NewGuid().ToString("N");
    public string Title { get; set; }="";
    public string Type { get; set; }="Заметка";
    public string Reference { get; set; }="";
    public string Notes { get; set; }="";
    public string FileName { get; set; }="";
    public byte[]? EmbeddedData { get; set; }
}
public sealed class WorldRuleData
{
    public string Id { get; set; }=Guid.NewGuid().ToString("N");
    public string Rule { get; set; }="";
    public string ContradictionPhrase { get; set; }="";
}
/// <summary>
/// Every collection starts empty rather than null and every nested settings object is created on
/// construction, except Collab, which stays null, so a new project needs no null checks on those
/// members.
/// </summary>
public sealed class ProjectData
{
    public string Title { get; set; } = "Новый сценарий";
    public string Notes { get; set; } = "";
    public ObservableCollection<SceneData> Scenes { get; set; } = [];
    public List<CharacterData> Characters { get; set; } = [];
    public List<WriterCommentData> WriterComments { get; set; } = [];
    public List<DialogueProposalData> DialogueProposals { get; set; } = [];
    public List<CharacterRelationData> Relations { get; set; } = [];
    public List<ResearchItemData> ResearchVault { get; set; } = [];
    public List<WorldRuleData> WorldRules { get; set; } = [];
    public List<SceneData> DeletedScenes { get; set; } = [];
    public StoryMaterials Materials { get; set; } = new();
    public long BudgetLimitKzt { get; set; } = 20000000;
    public TimingPreferences Timing { get; set; } = new();
    public TitlePageData TitlePage { get; set; } = new();
    /// <summary>
    /// Only the exact string "Letter" selects US Letter in OdtExport; any other value, including
    /// "letter", gives A4.
    /// </summary>
    public string PaperSize { get; set; } = "A4"; // A4 или Letter
    public bool ScenePageBreaks { get; set; }
    public string RevisionColor { get; set; } = "Белая";
    public bool SceneNumbersLocked { get; set; }
    public bool PrivateModeEnabled { get; set; }
    public bool EditLocked { get; set; }
    public int FormatVersion { get; set; } = 2;
    public string ProjectId { get; set; } = "";
    public string Watermark { get; set; } = "";
    public List<AiResult> AiResults { get; set; } = [];
    public CollabLink? Collab { get; set; }
}

public static class OdtExport
{
    /// <summary>
    /// Namespaces of the OpenDocument office, text, style, XSL-FO-compatible and manifest
    /// vocabularies used to build the package XML.
    /// </summary>
    private static readonly XNamespace O = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace T = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace S = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private static readonly XNamespace F = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    private static readonly XNamespace M = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
    /// <summary>
    /// Formats with the invariant culture so decimals always use a dot: 1.5 becomes "1.5pt" even
    /// under a culture that writes 1,5.
    /// </summary>
    private static string Pt(double v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture) + "pt";
/// <summary>
/// Creates a root element in the office namespace that declares the office, text, style and fo
/// prefixes and sets office:version 1.2; Create uses it for both content.xml and styles.xml.
/// </summary>
internal static XElement Doc(string name, params object[] nodes)
        => new(O + name, new XAttribute(XNamespace.Xmlns + "office", O), new XAttribute(XNamespace.Xmlns + "text", T), new XAttribute(XNamespace.Xmlns + "style", S), new XAttribute(XNamespace.Xmlns + "fo", F), new XAttribute(O + "version", "1.2"), nodes);
    /// <summary>
    /// Converts plain text into paragraph content, turning line breaks, tabs and runs of spaces
    /// into explicit ODF elements instead of leaving them as raw whitespace.
    /// </summary>
    private static IEnumerable<object> TextNodes(string text)
    {
        // CRLF and lone CR become LF first, and the capturing group makes Regex.Split keep each
        // delimiter as its own piece: "a  b\tc" yields text a, text:s with c=2, text b, text:tab,
        // text c. Adjacent delimiters leave empty pieces, which become empty text nodes.
        foreach (var piece in Regex.Split(text.Replace("\r\n","\n").Replace('\r','\n'), "(\\n|\\t| +)"))
            if (piece=="\n") yield return new XElement(T+"line-break");
            else if (piece=="\t") yield return new XElement(T+"tab");
            else if (piece.Length>0 && piece.All(c=>c==' ')) yield return new XElement(T+"s",new XAttribute(T+"c",piece.Length));
            else yield return new XText(piece);
    }
    /// <summary>
    /// Builds the whole .odt package in memory and returns its bytes. Shared styles go to
    /// styles.xml, while per-run and page-break styles are collected as automatic styles in
    /// content.xml next to the body, so paragraphs and spans can refer to them by name.
    /// </summary>
    public static byte[] Create(ProjectData p)
    {
        var styles = new XElement(O + "styles");
        styles.Add(new XElement(S + "default-style", new XAttribute(S + "family", "paragraph"), new XElement(S + "text-properties", new XAttribute(S + "font-name", "Courier New"), new XAttribute(F + "font-family", "Courier New"), new XAttribute(F + "font-size", "12pt"))));
        // One paragraph style per BlockKind, named after the enum value, matches the
        // block.Kind.ToString() style name used below. Transition aligns to the end, Heading and
        // Shot are bold, and KeepNext maps to keep-with-next always.
        foreach (BlockKind kind in Enum.GetValues<BlockKind>())
        {
            var m = ScreenplayLayout.For(kind);
            styles.Add(new XElement(S + "style", new XAttribute(S + "name", kind), new XAttribute(S + "family", "paragraph"),
                new XElement(S + "paragraph-properties", new XAttribute(F + "margin-left", Pt(m.Left)), new XAttribute(F + "margin-right", Pt(m.Right)), new XAttribute(F + "margin-top", Pt(m.Before)), new XAttribute(F + "margin-bottom", Pt(m.After)), new XAttribute(F + "line-height", "14pt"), new XAttribute(F + "text-align", kind==BlockKind.Transition?"end":"start"), new XAttribute(F + "keep-with-next", m.KeepNext?"always":"auto")),
                new XElement(S + "text-properties", new XAttribute(F + "font-weight", kind is BlockKind.Heading or BlockKind.Shot ? "bold" : "normal"))));
        }
        styles.Add(new XElement(S + "style", new XAttribute(S + "name", "Cover"), new XAttribute(S + "family", "paragraph"), new XElement(S + "paragraph-properties", new XAttribute(F + "text-align", "center"), new XAttribute(F + "margin-bottom", "18pt"))));
        // CoverTitle inherits Cover's centering and bottom margin, then adds a 170pt top margin
        // and bold weight for the first cover line.
        styles.Add(new XElement(S + "style", new XAttribute(S + "name", "CoverTitle"), new XAttribute(S + "family", "paragraph"), new XAttribute(S + "parent-style-name", "Cover"), new XElement(S + "paragraph-properties", new XAttribute(F + "margin-top", "170pt")), new XElement(S + "text-properties", new XAttribute(F + "font-weight", "bold"))));
        var auto = new XElement(O + "automatic-styles");
        var text = new XElement(O + "text");
        // Both counters run across the whole document, so every generated automatic style name
        // (R0, R1, ... and Break0, Break1, ...) is unique.
        int runIndex = 0, breakIndex = 0;
        if (p.TitlePage.Enabled)
        {
            // Only the first line from ExportService.Cover gets CoverTitle; every later line uses
            // Cover.
            int coverIndex=0; foreach (var line in ExportService.Cover(p)) text.Add(new XElement(T+"p",new XAttribute(T+"style-name",coverIndex++==0?"CoverTitle":"Cover"),TextNodes(line)));
        }
            for (int si=0; si<p.Scenes.Count; si++) for (int bi=0;bi<p.Scenes[si].Blocks.Count;bi++)
            {
                var block=p.Scenes[si].Blocks[bi]; string styleName=block.Kind.ToString();
                // A page break goes before the first block of the first scene when a cover was
                // written, so the script starts on a new page. It also goes before the first block
                // of each later scene when ScenePageBreaks is set. A scene with no blocks writes
                // no paragraph and so gets no break.
                if (bi==0 && ((si==0 && p.TitlePage.Enabled) || (si>0 && p.ScenePageBreaks)))
                {
                    string breakName="Break"+breakIndex++;
                    // The break style inherits the block's kind style and only adds break-before
                    // page, so the paragraph keeps its usual margins and weight.
                    auto.Add(new XElement(S+"style",new XAttribute(S+"name",breakName),new XAttribute(S+"family","paragraph"),new XAttribute(S+"parent-style-name",styleName),new XElement(S+"paragraph-properties",new XAttribute(F+"break-before","page"))));
                    styleName=breakName;
                }
                var paragraph = new XElement(T + "p", new XAttribute(T + "style-name", styleName));
                foreach (var run in block.Runs)
                {
                    // Every run gets its own text style even when no property is set. A null Bold,
                    // Italic or Underline writes no attribute, so the paragraph style decides it,
                    // while false writes an explicit normal or none.
                    var name = "R" + runIndex++;
                    var ts = new XElement(S + "text-properties");
                    if (run.Bold.HasValue) ts.Add(new XAttribute(F + "font-weight", run.Bold.Value ? "bold" : "normal"));
                    if (run.Italic.HasValue) ts.Add(new XAttribute(F + "font-style", run.Italic.Value ? "italic" : "normal"));
                    if (run.Underline.HasValue) ts.Add(new XAttribute(S + "text-underline-style", run.Underline.Value ? "solid" : "none"));
                    auto.Add(new XElement(S + "style", new XAttribute(S + "name", name), new XAttribute(S + "family", "text"), ts));
                    paragraph.Add(new XElement(T + "span", new XAttribute(T + "style-name", name), TextNodes(run.Text)));
                }
                text.Add(paragraph);
            }
        var content = Doc("document-content", auto, new XElement(O + "body", text));
        // Page size is 210×297mm unless PaperSize is exactly "Letter", which gives 8.5×11in;
        // margins are 72pt except for a 108pt left margin, and the master page Standard uses this
        // layout.
        var documentStyles = Doc("document-styles", new XElement(O + "font-face-decls", new XElement(S + "font-face", new XAttribute(S + "name", "Courier New"), new XAttribute(XName.Get("font-family", "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0"), "Courier New"))), styles,
            new XElement(O + "automatic-styles", new XElement(S + "page-layout", new XAttribute(S + "name", "Page"), new XElement(S + "page-layout-properties", new XAttribute(F + "page-width", p.PaperSize == "Letter" ? "8.5in" : "210mm"), new XAttribute(F + "page-height", p.PaperSize == "Letter" ? "11in" : "297mm"), new XAttribute(F + "margin-top", "72pt"), new XAttribute(F + "margin-bottom", "72pt"), new XAttribute(F + "margin-left", "108pt"), new XAttribute(F + "margin-right", "72pt")))),
            new XElement(O + "master-styles", new XElement(S + "master-page", new XAttribute(S + "name", "Standard"), new XAttribute(S + "page-layout-name", "Page"))));
        // The manifest lists the package root with the ODF text media type plus the two XML parts
        // written below.
        var manifest = new XElement(M + "manifest", new XAttribute(XNamespace.Xmlns + "manifest", M), new XAttribute(M + "version", "1.2"), new[] { ("/", "application/vnd.oasis.opendocument.text"), ("content.xml", "text/xml"), ("styles.xml", "text/xml") }.Select(x => new XElement(M + "file-entry", new XAttribute(M + "full-path", x.Item1), new XAttribute(M + "media-type", x.Item2))));
        using var ms = new MemoryStream();
        // leaveOpen is true so the MemoryStream survives disposal of the archive. The archive must
        // be disposed before ToArray because the zip central directory is only written then.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            // The mimetype entry is written first and stored uncompressed, as ODF packaging
            // requires, so readers can identify the format from the package's leading bytes.
            Entry(zip, "mimetype", "application/vnd.oasis.opendocument.text", CompressionLevel.NoCompression);
            // content.xml is written without indentation so no whitespace is inserted between
            // spans and line-break elements inside paragraphs, where a reader would treat it as
            // text.
            Entry(zip, "content.xml", content.ToString(SaveOptions.DisableFormatting));
            Entry(zip, "styles.xml", documentStyles.ToString());
            Entry(zip, "META-INF/manifest.xml", manifest.ToString());
        }
        return ms.ToArray();
    }
    /// <summary>
    /// Writes one entry as UTF-8 without a byte-order mark, so the mimetype entry holds exactly the
    /// media type string; other entries default to Optimal compression.
    /// </summary>
    private static void Entry(ZipArchive zip, string name, string value, CompressionLevel level = CompressionLevel.Optimal)
    {
        using var s = zip.CreateEntry(name, level).Open();
        using var w = new StreamWriter(s, new UTF8Encoding(false));
        w.Write(value);
    }
}

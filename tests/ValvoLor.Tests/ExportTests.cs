/*
 * Tests that a sample two-scene project exports to every text, office and screenplay format and to
 * PDF, that preview and print lay it out in pages, and that exported or foreign files read back as
 * the same blocks. Sample() builds the project shared by ExportTests, ImportTests and
 * ProtectionTests, so changing its blocks moves indexes asserted in all three classes.
 * ExportService.Write chooses the writer by file extension and refuses one it does not know.
 * WriterPagination.Layout returns pages measured in points, and StudioImport turns files back into
 * ProjectData. Each test writes into its own fresh temporary directory.
 */
using System.IO.Compression;
using ValvoLor;
using Xunit;
using K = ValvoLor.BlockKind;

namespace ValvoLor.Tests;

// Задачи 5, 21, 22: экспорт во все форматы с пометкой, PDF, разбивка на страницы для просмотра и печати
// (ExportService.Write, PdfExport, WriterPagination.Layout — как их зовут ExportOne/ExportAll, предпросмотр и печать).
public class ExportTests
{
    /// <summary>
    /// Kitchen blocks are Heading, Action, Character, Parenthetical, Dialogue and Transition at
    /// indexes 0–5. Index 1 is created empty and then filled with runs. Import tests read the bold
    /// run at Blocks[1], and ProtectionTests reads the dialogue at Blocks[4].
    /// </summary>
    internal static ProjectData Sample()
    {
        var kitchen = Script.Scene("Кухня", (K.Heading, "ИНТ. КУХНЯ — ДЕНЬ"), (K.Action, ""), (K.Character, "АННА"), (K.Parenthetical, "(тихо)"),
            (K.Dialogue, "Где все?"), (K.Transition, "ЗАТЕМНЕНИЕ."));
        // The middle run is the only bold one, so the action has mixed formatting. Round-trip
        // tests expect exactly the run "варит" to come back bold.
        kitchen.Blocks[1].Runs = [new RunData { Text = "Анна " }, new RunData { Text = "варит", Bold = true }, new RunData { Text = " кофе." }];
        var p = Script.Project(kitchen, Script.Scene("Двор", (K.Heading, "НАТ. ДВОР — НОЧЬ"), (K.Action, "Темно.")));
        p.Title = "Кофе";
        // Because the title page is enabled, Layout puts a cover page before the scenes, and the
        // exporters write the author line.
        p.TitlePage = new TitlePageData { Enabled = true, Author = "Анна Ли", Contact = "anna@example.org" };
        return p;
    }

    [Fact]
    public void EveryFormatIsWrittenAndThePrintableOnesCarryTheWatermark()
    {
        // A fresh directory means the file count at the end covers only the writes made here.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var p = Sample();
        p.Watermark = "ЧЕРНОВИК";
        // There are eight extensions, and the final assert expects eight files. The refused .pages
        // write must therefore leave nothing behind.
        foreach (var ext in new[] { ".html", ".txt", ".docx", ".odt", ".rtf", ".fdx", ".fountain", ".md" })
            ExportService.Write(Path.Combine(dir, "Кофе" + ext), p);
        string Read(string ext) => File.ReadAllText(Path.Combine(dir, "Кофе" + ext));

        // The plain-text export starts with the UTF-8 byte order mark EF BB BF.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(Path.Combine(dir, "Кофе.txt"))[..3]);
        // The watermark leads each text format: as a bracketed first line in .txt, as a bold quote
        // in .md, and inside a div in .html.
        Assert.StartsWith("[ ЧЕРНОВИК ]", Read(".txt"));
        Assert.StartsWith("> **ЧЕРНОВИК**", Read(".md"));
        Assert.Contains("ЧЕРНОВИК</div>", Read(".html"));
        // An unformatted dialogue run is still wrapped in a span, and its style attribute is
        // empty.
        Assert.Contains("<p class=\"dialogue\"><span style=\"\">Где все?</span></p>", Read(".html"));
        Assert.StartsWith(@"{\rtf1", Read(".rtf"));
        Assert.Contains(@"\u1040?\u1053?\u1053?\u1040?", Read(".rtf"));
        // In Fountain the cue gets an @ prefix, and the parenthetical and dialogue follow on their
        // own lines. The lines are joined with the platform newline.
        Assert.Contains(string.Join(Environment.NewLine, "@АННА", "(тихо)", "Где все?"), Read(".fountain"));
        Assert.Equal("FinalDraft", System.Xml.Linq.XDocument.Parse(Read(".fdx")).Root!.Name.LocalName);
        using (var docx = ZipFile.OpenRead(Path.Combine(dir, "Кофе.docx"))) Assert.NotNull(docx.GetEntry("word/document.xml"));
        // OpenDocument requires the first zip entry to be "mimetype". Its length, 39, is the
        // length of "application/vnd.oasis.opendocument.text".
        using (var odt = ZipFile.OpenRead(Path.Combine(dir, "Кофе.odt")))
            Assert.Equal(("mimetype", 39L), (odt.Entries[0].FullName, odt.Entries[0].Length));

        // An unknown extension throws InvalidDataException and creates no file, which the count of
        // 8 confirms.
        Assert.Throws<InvalidDataException>(() => ExportService.Write(Path.Combine(dir, "Кофе.pages"), p));
        Assert.Equal(8, Directory.GetFiles(dir).Length);
    }

    [Fact]
    public void ThePdfHasOnePagePerLaidOutPage()
    {
        // PdfExport берёт шрифт из Assets/Fonts рядом с программой, иначе Courier New из Windows; здесь — Liberation Mono (.ci/run ставит fonts-liberation).
        var fonts = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");
        // PdfExport looks for fonts in Assets/Fonts under the test output directory. The four
        // Liberation Mono faces are copied there with overwrite. The copy needs those files at
        // that Linux path, or the test fails.
        Directory.CreateDirectory(fonts);
        foreach (var face in new[] { "Regular", "Bold", "Italic", "BoldItalic" })
            File.Copy($"/usr/share/fonts/truetype/liberation/LiberationMono-{face}.ttf", Path.Combine(fonts, $"LiberationMono-{face}.ttf"), true);
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Кофе.pdf");
        var p = Sample();
        p.Watermark = "ЧЕРНОВИК";
        // With scene page breaks on, the page count is 3: the cover, the kitchen scene and the
        // yard scene.
        p.ScenePageBreaks = true;
        ExportService.Write(path, p);
        Assert.StartsWith("%PDF-", File.ReadAllText(path)[..8]);
        using var pdf = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        // The PDF is opened in Import mode. The page count must match the layout, and the document
        // title comes from the project Title.
        Assert.Equal((3, "Кофе"), (pdf.PageCount, pdf.Info.Title));
    }

    [Fact]
    public void PagesKeepACueWithItsLineWrapWholeWordsAndStayInsideTheMargins()
    {
        // Forty repetitions of "словечко" make a line far longer than the dialogue width. Thirty
        // such exchanges therefore spill well past five pages.
        var line = string.Join(' ', Enumerable.Repeat("словечко", 40));
        var blocks = Enumerable.Range(0, 30).SelectMany(i => new[] { (K.Action, "Пауза " + i + "."), (K.Character, "АННА"), (K.Dialogue, line) }).ToArray();
        var p = Script.Project(Script.Scene("1", blocks));
        // Letter paper is 8.5 × 11 inches, which at 72 points per inch gives 612 × 792.
        p.PaperSize = "Letter";
        var layout = WriterPagination.Layout(p);
        Assert.Equal((612d, 792d), (layout.Width, layout.Height));
        Assert.True(layout.Pages.Count > 5);
        foreach (var page in layout.Pages)
        {
            // Top and bottom margins are 72 points. A line's Y must leave room for one LineHeight
            // above the bottom margin.
            Assert.All(page.Lines, l => Assert.InRange(l.Y, 72, 792 - 72 - WriterPagination.LineHeight));
            // Every line ends between the 108-point left margin and 540, which is 612 minus the
            // 72-point right margin.
            Assert.All(page.Lines, l => Assert.InRange(l.X + l.Width, 108, 612 - 72));
            // No page may end on a line at X 252 (108 + 144). By the test's name, that is where a
            // cue sits, so a cue is never left alone at a page foot.
            Assert.NotEqual(108 + 144, page.Lines[^1].X);
        }
        // The width is 612 − 180 − 72 − 108 = 252 points. Rejoining the runs must give back the
        // text with nothing lost or added. Every line but the last must end in "словечко ", so
        // breaks fall between whole words and the space stays on the earlier line.
        var wrapped = WriterPagination.Wrap(BlockData.TextBlock(K.Dialogue, line), 612 - 180 - 72 - 108);
        Assert.Equal(line, string.Concat(wrapped.Select(l => string.Concat(l.Select(r => r.Text)))));
        Assert.All(wrapped.Take(wrapped.Count - 1), l => Assert.EndsWith("словечко ", l[^1].Text));
    }

    // Задача 5: титульный лист и разрывы страниц между сценами.
    [Fact]
    public void TheCoverComesFirstEachSceneCanStartAPageAndAnOverlongCoverIsRefused()
    {
        var p = Sample();
        p.ScenePageBreaks = true;
        var layout = WriterPagination.Layout(p);
        // Only the first page is flagged as the cover.
        Assert.Equal(new[] { true, false, false }, layout.Pages.Select(x => x.Cover));
        // The cover's first run is the title in upper case. Sample sets no paper size, and the
        // width 595.2756 is 210 mm × 72 / 25.4, the A4 width.
        Assert.Equal(("КОФЕ", 595.2756), (layout.Pages[0].Lines[0].Runs[0].Text, layout.Width));
        // With page breaks on, the third page starts with the second scene's heading.
        Assert.Equal("НАТ. ДВОР — НОЧЬ", string.Concat(layout.Pages[2].Lines[0].Runs.Select(r => r.Text)));
        p.ScenePageBreaks = false;
        // Without scene breaks, both scenes fit on the one page after the cover.
        Assert.Equal(2, WriterPagination.Layout(p).Pages.Count);
        p.Title = "";
        // With an empty title, the Markdown and HTML exports still carry the author line.
        Assert.Contains("Автор: Анна Ли", ExportService.Markdown(p));
        Assert.Contains("<p>Автор: Анна Ли</p>", ExportService.Html(p));
        // A hundred repetitions cannot fit on a single cover page. Layout throws
        // InvalidOperationException instead of spreading the cover over several pages.
        p.TitlePage.Subtitle = string.Join(' ', Enumerable.Repeat("очень длинный подзаголовок", 100));
        Assert.Throws<InvalidOperationException>(() => WriterPagination.Layout(p));
    }
}

// Задача 23: импорт сценария (StudioImport.Read/AppendScenes/ReadFountain, ScriptExchange — как их зовёт окно импорта).
public class ImportTests
{
    /// <summary>
    /// Flattens every scene into (kind, plain text) pairs. Comparisons therefore ignore scene
    /// boundaries and run formatting.
    /// </summary>
    private static (K, string)[] Blocks(ProjectData p) => p.Scenes.SelectMany(s => s.Blocks).Select(b => (b.Kind, ScreenplayRules.Text(b))).ToArray();

    [Fact]
    public void ExportedScriptsImportBackWithTheirBlocksCoverAndBold()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var p = ExportTests.Sample();
        // Putting "#" into the yard action checks that each writer escapes it, so it comes back as
        // plain action text.
        p.Scenes[1].Blocks[1].Runs[0].Text = "Темно. Знак #.";
        var expected = Blocks(p);
        foreach (var ext in new[] { ".docx", ".odt", ".fdx", ".fountain", ".md" })
        {
            var path = Path.Combine(dir, "Кофе" + ext);
            ExportService.Write(path, p);
            var read = StudioImport.Read(path);
            Assert.Equal(expected, Blocks(read));
            // Imported scene titles are taken from the scene headings.
            Assert.Equal(new[] { "ИНТ. КУХНЯ — ДЕНЬ", "НАТ. ДВОР — НОЧЬ" }, read.Scenes.Select(s => s.Title));
            // Bold survives in every format except Markdown.
            if (ext != ".md") Assert.Equal("варит", read.Scenes[0].Blocks[1].Runs.Single(r => r.Bold == true).Text);
        }
        var odt = Path.Combine(dir, "Кофе.odt");
        using (var zip = ZipFile.Open(odt, ZipArchiveMode.Update))   // resaved by an office suite: named styles get a base style
        {
            var styles = zip.GetEntry("styles.xml")!;
            string xml; using (var reader = new StreamReader(styles.Open())) xml = reader.ReadToEnd();
            styles.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("styles.xml").Open());
            // Adds parent-style-name="Standard" to each paragraph style. Import must still
            // recognise blocks by their own style names. The entry is deleted and recreated to
            // replace its contents.
            writer.Write(xml.Replace("style:family=\"paragraph\">", "style:family=\"paragraph\" style:parent-style-name=\"Standard\">"));
        }
        Assert.Equal(expected, Blocks(StudioImport.Read(odt)));
        // Title and author survive the round trip through the Fountain title page.
        Assert.Equal(("Кофе", "Анна Ли"), (StudioImport.Read(Path.Combine(dir, "Кофе.fountain")).Title, StudioImport.Read(Path.Combine(dir, "Кофе.fountain")).TitlePage.Author));
        // The .txt export is written without a cover and must still read back as the same blocks.
        p.TitlePage.Enabled = false;
        ExportService.Write(Path.Combine(dir, "Кофе.txt"), p);
        Assert.Equal(expected, Blocks(StudioImport.Read(Path.Combine(dir, "Кофе.txt"))));
    }

    [Fact]
    public void FountainDropsNotesBoneyardAndSectionsAndReadsEmphasis()
    {
        var p = StudioImport.ReadFountain("Title: Сон\nAuthor: Я\n\n# Акт 1\n= синопсис\n\nINT. ДОМ - NIGHT\n\nОн *тихо* входит [[заметка]].\nСадится **_вдруг_**. \\*не курсив\\*\n\n/* вырезано\n\nсовсем */\n@Мама\nСпи.", "файл");
        Assert.Equal(("Сон", true, "Я"), (p.Title, p.TitlePage.Enabled, p.TitlePage.Author));
        // Removing the note keeps the space before it ("входит ."). Section, synopsis and boneyard
        // disappear. The escaped \* becomes a literal asterisk, and the "@" is stripped from the
        // name.
        Assert.Equal(new[] { (K.Heading, "INT. ДОМ - NIGHT"), (K.Action, "Он тихо входит .\nСадится вдруг. *не курсив*"), (K.Character, "Мама"), (K.Dialogue, "Спи.") }, Blocks(p));
        var runs = p.Scenes[0].Blocks[1].Runs;
        // Run 1 is the italic "тихо". Run 3 comes from **_вдруг_** and is both bold and
        // underlined.
        Assert.Equal((true, (bool?)true, (bool?)true), (runs[1].Italic == true && runs[1].Text == "тихо", runs[3].Bold, runs[3].Underline));
    }

    [Fact]
    public void AWordScriptFromAnotherProgramIsReadByIndentsAndItsCoverIsSkipped()
    {
        // Builds one Word paragraph with the given paragraph properties, optionally ending its run
        // with a page break.
        static string P(string text, string props = "", bool pageBreak = false) =>
            $"<w:p><w:pPr>{props}</w:pPr><w:r><w:t>{text}</w:t>{(pageBreak ? "<w:br w:type=\"page\"/>" : "")}</w:r></w:p>";
        // The centred paragraph ending in a page break is treated as a cover and skipped. A left
        // indent of 3600 twips (2.5 in) marks a character and 2160 twips (1.5 in) marks dialogue.
        // Right alignment marks a transition, and an unindented line after the heading is action.
        var xml = "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" +
            P("МОЙ ФИЛЬМ", "<w:jc w:val=\"center\"/>", pageBreak: true) + P("ИНТ. ЗАЛ — ДЕНЬ") + P("Свет гаснет.") + P("ОЛЯ", "<w:ind w:left=\"3600\"/>") +
            P("Кто здесь?", "<w:ind w:left=\"2160\"/>") + P("ПЕРЕХОД", "<w:jc w:val=\"right\"/>") + "</w:body></w:document>";
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "чужой.docx");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open())) writer.Write(xml);
        var p = StudioImport.Read(path);
        Assert.Equal(new[] { (K.Heading, "ИНТ. ЗАЛ — ДЕНЬ"), (K.Action, "Свет гаснет."), (K.Character, "ОЛЯ"), (K.Dialogue, "Кто здесь?"), (K.Transition, "ПЕРЕХОД") }, Blocks(p));
        // With no title in the file, the title is the file name without its extension.
        Assert.Equal("чужой", p.Title);
    }

    [Fact]
    public void AppendedScenesGetFreeLockedNumbersStayInLaterActsAndBringOnlyNewCharacters()
    {
        var current = Script.Project(Script.Scene("1"), Script.Scene("2"));
        current.SceneNumbersLocked = true;
        (current.Scenes[0].Number, current.Scenes[1].Number, current.Scenes[1].Phase) = ("01", "07", 1);
        current.Characters.Add(new CharacterData { Name = "Анна" });
        var incoming = Script.Project(Script.Scene("новая"), Script.Scene("ещё"));
        incoming.Characters.AddRange([new CharacterData { Name = "АННА" }, new CharacterData { Name = "Олег" }]);

        var result = StudioImport.AppendScenes(current, incoming);
        // Appended scenes continue from the highest locked number: 07 gives 08 and then 09.
        Assert.Equal(new[] { "01", "07", "08", "09" }, result.Scenes.Select(s => s.Number));
        // New scenes take the act of the current project's last scene.
        Assert.Equal(new[] { 0, 1, 1, 1 }, result.Scenes.Select(s => s.Phase));
        // "АННА" matches the existing "Анна" regardless of case, so only "Олег" is added.
        Assert.Equal(new[] { "Анна", "Олег" }, result.Characters.Select(c => c.Name));
        // Appended scenes get new Ids, not the incoming ones.
        Assert.DoesNotContain(result.Scenes[2].Id, incoming.Scenes.Select(s => s.Id));
        // AppendScenes returns a new project and leaves `current` with its two scenes.
        Assert.Equal(2, current.Scenes.Count);
    }

    [Fact]
    public void ImportRefusesUnknownFormatsForeignXmlAndDtds()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        void Write(string name, string text) => File.WriteAllText(Path.Combine(dir, name), text);
        Write("a.pages", "x");
        Write("b.fdx", "<html/>");
        // A DOCTYPE that declares an external entity makes the read throw XmlException rather than
        // return content.
        Write("c.fdx", "<!DOCTYPE FinalDraft [<!ENTITY x SYSTEM \"file:///etc/passwd\">]><FinalDraft><Content><Paragraph><Text>&x;</Text></Paragraph></Content></FinalDraft>");
        Write("d.fdx", "<FinalDraft><Content/></FinalDraft>");
        Assert.Throws<InvalidDataException>(() => StudioImport.Read(Path.Combine(dir, "a.pages")));
        Assert.Throws<InvalidDataException>(() => StudioImport.Read(Path.Combine(dir, "b.fdx")));
        Assert.Throws<System.Xml.XmlException>(() => StudioImport.Read(Path.Combine(dir, "c.fdx")));
        // A FinalDraft file with an empty Content element has no paragraphs and is refused.
        Assert.Throws<InvalidDataException>(() => StudioImport.Read(Path.Combine(dir, "d.fdx")));
    }
}

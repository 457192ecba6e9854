/*
 * Turns a project into PDF bytes: WriterPagination supplies the page size, pages and positioned
 * runs, and Create draws the runs in cached monospaced faces with page numbers and an optional
 * diagonal watermark. A resolver set once in PdfSharp's process-wide font settings supplies the
 * fonts, and a shared lock runs exports one at a time.
 */
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
namespace ValvoLor;
public static class PdfExport
{
    private static readonly object Gate=new();
    private sealed class WriterFontResolver:IFontResolver{
        /// <summary>
        /// Any family name maps to one face prefix; only the flags pick the suffix, so bold and
        /// italic together give -BoldItalic.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName,bool bold,bool italic){
            string face="LiberationMono";
            if(bold&&italic)face+="-BoldItalic";else if(bold)face+="-Bold";else if(italic)face+="-Italic";else face+="-Regular";
            return new FontResolverInfo(face);
        }
        /// <summary>
        /// Looks first for a .ttf named after the face in Assets/Fonts beside the app, then for the
        /// matching file in the Windows fonts folder, and throws if neither exists.
        /// </summary>
        public byte[] GetFont(string faceName){
            string local=Path.Combine(AppContext.BaseDirectory,"Assets","Fonts",faceName+".ttf");
            if(File.Exists(local))return File.ReadAllBytes(local);
            string file=faceName switch{"LiberationMono-BoldItalic"=>"courbi.ttf","LiberationMono-Bold"=>"courbd.ttf","LiberationMono-Italic"=>"couri.ttf",_=>"cour.ttf"};
            string path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"Fonts",file);
            if(!File.Exists(path))throw new FileNotFoundException("Не найден шрифт моноширинного PDF. Установите Courier New или добавьте собственные шрифты в Assets/Fonts.",path);
            return File.ReadAllBytes(path);
        }
    }
    // Авторская пометка — диагональная, серая и полупрозрачная.
    private static void Watermark(XGraphics g,string text,double width,double height){
        if(string.IsNullOrWhiteSpace(text))return;
        text=text.Trim();
        double diagonal=Math.Sqrt(width*width+height*height);
        // Sizes the text to span about 78% of the diagonal at 0.6 of the size per character,
        // clamped to 14–46 pt; a 612×792 page has a diagonal of about 1001, so ten characters give
        // 1001·0.78/6 ≈ 130, clamped to 46.
        double fitted=Math.Clamp(diagonal*0.78/(Math.Max(6,text.Length)*0.6),14,46);
        var font=new XFont("Liberation Mono",fitted,XFontStyleEx.Bold,new XPdfFontOptions(PdfFontEncoding.Unicode));
        var state=g.Save();
        // Rotating about the page centre by the diagonal's angle lays the text along it; the
        // oversized rectangle only gives Center a box whose middle is the page centre.
        g.RotateAtTransform(-Math.Atan2(height,width)*180/Math.PI,new XPoint(width/2,height/2));
        g.DrawString(text,font,new XSolidBrush(XColor.FromArgb(46,120,120,120)),new XRect(-diagonal,height/2-fitted,width+2*diagonal,fitted*2),XStringFormats.Center);
        // Restoring the saved state keeps the rotation from applying to the page content drawn
        // afterwards.
        g.Restore(state);
    }
    public static byte[] Create(ProjectData project)
    {lock(Gate){
        if(GlobalFontSettings.FontResolver==null)GlobalFontSettings.FontResolver=new WriterFontResolver();
        using var document=new PdfDocument();
        document.Info.Title=project.Title;document.Info.Author=project.TitlePage.Enabled?project.TitlePage.Author:"";document.Info.Creator="ValvoLor 3.1 Writer";
        var paginated=WriterPagination.Layout(project);
        int number=0;
        var fonts=new Dictionary<(bool,bool),XFont>();
        // Built once per bold/italic pair and reused.
        XFont Font(bool bold,bool italic){if(!fonts.TryGetValue((bold,italic),out var font)){font=new XFont("Liberation Mono",12,(bold?XFontStyleEx.Bold:XFontStyleEx.Regular)|(italic?XFontStyleEx.Italic:XFontStyleEx.Regular),new XPdfFontOptions(PdfFontEncoding.Unicode));fonts[(bold,italic)]=font;}return font;}
        foreach(var pageLayout in paginated.Pages)
        {
            var pdfPage=document.AddPage();
            pdfPage.Width=XUnit.FromPoint(paginated.Width);
            pdfPage.Height=XUnit.FromPoint(paginated.Height);
            using var g=XGraphics.FromPdfPage(pdfPage);
            // Cover pages are neither numbered nor counted, so the first other page shows 1.
            if(!pageLayout.Cover){number++;g.DrawString(number+".",Font(false,false),XBrushes.Black,new XRect(paginated.Width-110,36,38,20),XStringFormats.TopRight);}
            Watermark(g,project.Watermark,paginated.Width,paginated.Height);
            foreach(var line in pageLayout.Lines)
            {
                double x=line.X;
                foreach(var run in line.Runs)
                {
                    // Each run starts where the previous run's measured width ends, and an
                    // underline spans that same width.
                    double width=WriterPagination.Measure(new PrintRun[]{run});
                    if(run.Text.Length>0)
                        g.DrawString(run.Text,Font(run.Bold,run.Italic),XBrushes.Black,new XRect(x,line.Y,width+2,18),XStringFormats.TopLeft);
                    if(run.Underline)
                        g.DrawLine(XPens.Black,x,line.Y+12.5,x+width,line.Y+12.5);
                    x+=width;
                }
            }
        }
        using var stream=new MemoryStream();
        // Passing false leaves the stream open so ToArray can read it after saving.
        document.Save(stream,false);return stream.ToArray();
    }}
}

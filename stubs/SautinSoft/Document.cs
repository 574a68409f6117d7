// Stand-in for the commercial SautinSoft Document library, which no registry here serves.
// Written from this program's calls (src/Helper.cs, src/OfficeFidelity.cs): only the members
// they call. DocumentFormat.OpenXml reads a .docx into paragraphs of runs, PDFsharp lays them
// out on A4 pages or opens a .pdf for modification and saves it. The stand-in owns the one
// PDFsharp font resolver. PDF/A is marked with PDFsharp's SetPdfA, which identifies PDF/A-1
// whatever level was asked.
// There is no licensed mode: SetLicense keeps nothing and no key turns anything on.
using DocumentFormat.OpenXml.Packaging;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace SautinSoft.Document;

public enum PdfCompliance { None, PDF_A1a, PDF_A1b, PDF_A2a, PDF_A2b, PDF_A2u, PDF_A3a, PDF_A3b, PDF_A3u }

public class PdfSaveOptions
{
    public bool PreserveFormFields { get; set; } = true;
    public bool Compression { get; set; }
    public PdfCompliance Compliance { get; set; }
}

public class Paragraph
{
    public List<Run> Runs { get; } = new();
}

public class Run
{
    public string Text { get; set; } = "";
    public string FontName { get; set; } = "";
}

public class DocumentCore
{
    private const string FontFolder = "/usr/share/fonts";
    private const string DefaultFont = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    private PdfDocument? _pdf;

    static DocumentCore()
    {
        GlobalFontSettings.FontResolver ??= new FontResolver();
    }

    /// <summary>Font family to the family that stands in for it when the PDF is laid out.</summary>
    public static Dictionary<string, string> FontSubstitutes { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<Paragraph> Paragraphs { get; } = new();

    /// <summary>Keeps nothing: the stand-in has no licensed mode.</summary>
    public static void SetLicense(string license)
    {
    }

    /// <summary>A .docx into paragraphs of runs, a .pdf opened for modification; anything else throws.</summary>
    public static DocumentCore Load(string path)
    {
        var dc = new DocumentCore();
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".pdf":
                dc._pdf = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
                break;
            case ".docx":
                using (var docx = WordprocessingDocument.Open(path, false))
                {
                    var main = docx.MainDocumentPart!;
                    var defaultFont = main.StyleDefinitionsPart?.Styles?.DocDefaults?.RunPropertiesDefault?
                        .RunPropertiesBaseStyle?.RunFonts?.Ascii?.Value ?? "Calibri";
                    foreach (var p in main.Document!.Body!.Descendants<W.Paragraph>())
                    {
                        var paragraph = new Paragraph();
                        paragraph.Runs.AddRange(p.Descendants<W.Run>().Select(r => new Run
                        {
                            Text = string.Concat(r.Elements<W.Text>().Select(t => t.Text)),
                            FontName = r.RunProperties?.RunFonts?.Ascii?.Value ?? defaultFont,
                        }));
                        dc.Paragraphs.Add(paragraph);
                    }
                }
                break;
            default:
                throw new NotSupportedException("Cannot load " + Path.GetFileName(path) + ": only .docx and .pdf are read");
        }
        return dc;
    }

    public void Save(string path) => Save(path, new PdfSaveOptions());

    public void Save(string path, PdfSaveOptions options)
    {
        var pdf = _pdf ?? Layout();
        if (options.Compression)
        {
            // PDFsharp does not compress streams that it read: each one with no filter yet is zipped.
            foreach (var dict in pdf.Internals.GetAllObjects().OfType<PdfDictionary>())
            {
                if (dict.Stream != null && dict.Elements["/Filter"] == null)
                {
                    dict.Stream.Zip();
                }
            }
        }
        if (options.Compliance != PdfCompliance.None)
        {
            pdf.SetPdfA();
        }
        pdf.Save(path);
    }

    /// <summary>The runs in order, each in its own font, words wrapped at the margin, on A4 pages.</summary>
    private PdfDocument Layout()
    {
        const double margin = 72, size = 11, lineHeight = size * 1.4;
        var pdf = new PdfDocument();
        PdfPage page = null!;
        XGraphics gfx = null!;
        double x = margin, y = 0;

        void NewPage()
        {
            gfx?.Dispose();
            page = pdf.AddPage();
            page.Size = PageSize.A4;
            gfx = XGraphics.FromPdfPage(page);
            y = margin;
        }

        NewPage();
        foreach (var paragraph in Paragraphs)
        {
            foreach (var run in paragraph.Runs)
            {
                // The substitution is applied here, not in the resolver: PDFsharp caches what a family resolved to.
                var font = new XFont(FontSubstitutes.GetValueOrDefault(run.FontName, run.FontName), size);
                // Each word keeps the spaces after it, so the runs join as they were written.
                foreach (var word in System.Text.RegularExpressions.Regex.Split(run.Text, "(?<= )").Where(w => w != ""))
                {
                    var width = gfx.MeasureString(word, font).Width;
                    if (x > margin && x + width > page.Width.Point - margin)
                    {
                        x = margin;
                        y += lineHeight;
                    }
                    if (y + lineHeight > page.Height.Point - margin)
                    {
                        NewPage();
                    }
                    gfx.DrawString(word, font, XBrushes.Black, x, y, XStringFormats.TopLeft);
                    x += width;
                }
            }
            x = margin;
            y += lineHeight;
        }
        gfx.Dispose();
        return pdf;
    }

    /// <summary>The font file under /usr/share/fonts named after the family, else DejaVu Sans.</summary>
    private static string FontFile(string family) =>
        Directory.EnumerateFiles(FontFolder, family.Replace(" ", "") + ".ttf", SearchOption.AllDirectories).FirstOrDefault() ?? DefaultFont;

    private sealed class FontResolver : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new(FontFile(familyName));

        public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);
    }
}

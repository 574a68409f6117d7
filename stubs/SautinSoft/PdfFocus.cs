// Stand-in for the commercial SautinSoft PdfFocus library, which no registry here serves.
// Written from this program's calls (src/Helper.cs): only the members it calls. The work is
// handed on to served packages: PdfPig reads the PDF, its text and its embedded images,
// DocumentFormat.OpenXml writes DOCX and XLSX, PDFtoImage (PDFium) renders pages, SkiaSharp
// encodes PNG, SixLabors.ImageSharp writes the page images with their dpi.
// There is no licensed mode: SetLicense keeps nothing and no key turns anything on.
using System.Globalization;
using System.Net;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using PDFtoImage;
using SkiaSharp;
using UglyToad.PdfPig.Content;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace SautinSoft;

public class PdfFocus
{
    private byte[]? _pdf;

    /// <summary>The number of pages; 0 when the input can't be read as a PDF.</summary>
    public int PageCount { get; private set; }

    public CWordOptions WordOptions { get; } = new();
    public CExcelOptions ExcelOptions { get; } = new();
    public CHtmlOptions HtmlOptions { get; } = new();
    public CImageOptions ImageOptions { get; } = new();

    /// <summary>Keeps nothing: the stand-in has no licensed mode.</summary>
    public static void SetLicense(string license)
    {
    }

    public void OpenPdf(string path)
    {
        try
        {
            OpenPdf(File.ReadAllBytes(path));
        }
        catch (Exception)
        {
            _pdf = null;
            PageCount = 0;
        }
    }

    public void OpenPdf(byte[] bytes)
    {
        _pdf = bytes;
        try
        {
            using var doc = UglyToad.PdfPig.PdfDocument.Open(bytes);
            PageCount = doc.NumberOfPages;
        }
        catch (Exception)
        {
            PageCount = 0;
        }
    }

    /// <summary>Writes the text of every page, line by line. 0 when written, 3 when the content can't be read.</summary>
    public int ToText(string path)
    {
        var pages = ReadPages(false);
        if (pages == null)
        {
            return 3;
        }
        File.WriteAllLines(path, pages.SelectMany(p => p.Lines));
        return 0;
    }

    /// <summary>Writes one UTF-8 HTML page; with IncludeImageInHtml the images go in as data: URIs.</summary>
    public int ToHtml(string path)
    {
        var pages = ReadPages(HtmlOptions.IncludeImageInHtml);
        if (pages == null)
        {
            return 3;
        }
        var html = new StringBuilder("<!DOCTYPE html>\n<html>\n<head><meta charset=\"utf-8\"><title>")
            .Append(WebUtility.HtmlEncode(HtmlOptions.Title)).Append("</title></head>\n<body>\n");
        foreach (var page in pages)
        {
            html.Append("<div class=\"page\">\n");
            foreach (var line in page.Lines)
            {
                html.Append("<p>").Append(WebUtility.HtmlEncode(line)).Append("</p>\n");
            }
            foreach (var image in page.Images.OfType<SKBitmap>())
            {
                html.Append("<img src=\"data:image/png;base64,").Append(Convert.ToBase64String(Png(image))).Append("\">\n");
            }
            html.Append("</div>\n");
        }
        File.WriteAllText(path, html.Append("</body>\n</html>\n").ToString());
        return 0;
    }

    /// <summary>Writes a DOCX with one paragraph a text line, or an RTF file with the same lines.
    /// The layout options are kept; the stand-in lays out one way only.</summary>
    public int ToWord(string path)
    {
        var pages = ReadPages(false);
        if (pages == null)
        {
            return 3;
        }
        var lines = pages.SelectMany(p => p.Lines).ToList();
        if (WordOptions.Format == CWordOptions.eWordDocument.Rtf)
        {
            var rtf = new StringBuilder("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Helvetica;}}\n");
            foreach (var line in lines)
            {
                rtf.Append(RtfEscape(line)).Append("\\par\n");
            }
            File.WriteAllText(path, rtf.Append('}').ToString());
            return 0;
        }
        using var docx = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        docx.AddMainDocumentPart().Document = new W.Document(new W.Body(
            lines.Select(l => new W.Paragraph(new W.Run(new W.Text(l) { Space = SpaceProcessingModeValues.Preserve })))));
        return 0;
    }

    /// <summary>Writes an XLSX with one row a text line and one cell a word; a word that parses as a
    /// number under ExcelOptions.CultureInfo becomes a number cell.</summary>
    public int ToExcel(string path)
    {
        var pages = ReadPages(false);
        if (pages == null)
        {
            return 3;
        }
        using var xlsx = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var book = xlsx.AddWorkbookPart();
        book.Workbook = new Workbook();
        var sheet = book.AddNewPart<WorksheetPart>();
        sheet.Worksheet = new Worksheet(new SheetData(pages.SelectMany(p => p.Lines).Select(line =>
            new Row(line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(ExcelCell)))));
        book.Workbook.AppendChild(new Sheets(new Sheet { Id = book.GetIdOfPart(sheet), SheetId = 1, Name = "Sheet1" }));
        return 0;
    }

    /// <summary>Renders every page at ImageOptions.Dpi to folder/prefix + page number + extension.
    /// 0 when written, 3 when a page can't be rendered.</summary>
    public int ToImages(string folder, string prefix, out string[] files)
    {
        var ext = ImageOptions.ImageFormat switch
        {
            CImageOptions.ImageFormats.Jpeg => "jpg",
            CImageOptions.ImageFormats.Tiff => "tif",
            CImageOptions.ImageFormats.Bmp => "bmp",
            CImageOptions.ImageFormats.Gif => "gif",
            _ => "png",
        };
        var written = new List<string>();
        for (int i = 0; i < PageCount; i++)
        {
            using var bitmap = Render(i);
            if (bitmap == null)
            {
                files = written.ToArray();
                return 3;
            }
            var file = Path.Combine(folder, prefix + (i + 1) + "." + ext);
            SaveImage(bitmap, file);
            written.Add(file);
        }
        files = written.ToArray();
        return 0;
    }

    /// <summary>The page ImageOptions.PageIndex (0-based) at ImageOptions.Dpi; null when it can't be rendered.</summary>
    public SKBitmap? ToSKBitmap() => Render(ImageOptions.PageIndex);

    /// <summary>Every embedded raster image, with its 0-based page; Picture is null for one that can't be decoded.</summary>
    public List<PdfImage> ExtractImages()
    {
        var pages = ReadPages(true) ?? new List<PageContent>();
        return pages.SelectMany((page, index) => page.Images.Select(b => new PdfImage { Picture = b, PageNumber = index })).ToList();
    }

    private sealed record PageContent(List<string> Lines, List<SKBitmap?> Images);

    /// <summary>The text lines (and images) of every page; null when the content can't be read.</summary>
    private List<PageContent>? ReadPages(bool withImages)
    {
        try
        {
            using var doc = UglyToad.PdfPig.PdfDocument.Open(_pdf!);
            return doc.GetPages().Select(p => new PageContent(Lines(p),
                withImages ? p.GetImages().Select(Decode).ToList() : new List<SKBitmap?>())).ToList();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The page's words grouped into lines, top to bottom, each line left to right.</summary>
    private static List<string> Lines(UglyToad.PdfPig.Content.Page page)
    {
        var lines = new List<List<Word>>();
        foreach (var word in page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom))
        {
            var last = lines.LastOrDefault();
            if (last != null && Math.Abs(last[0].BoundingBox.Bottom - word.BoundingBox.Bottom) < Math.Max(word.BoundingBox.Height, 1) / 2)
            {
                last.Add(word);
            }
            else
            {
                lines.Add(new List<Word> { word });
            }
        }
        return lines.Select(l => string.Join(" ", l.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))).ToList();
    }

    private static SKBitmap? Decode(IPdfImage image) =>
        SKBitmap.Decode(image.TryGetPng(out var png) ? png : image.RawBytes.ToArray());

    private SKBitmap? Render(int page)
    {
        try
        {
            return Conversion.ToImage(_pdf!, page, options: new RenderOptions(Dpi: ImageOptions.Dpi,
                Grayscale: ImageOptions.ColorDepth == CImageOptions.eColorDepth.Grayscale));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void SaveImage(SKBitmap bitmap, string file)
    {
        // Skia encodes only PNG, JPEG and WebP and records no resolution: ImageSharp writes the dpi
        // the page was rendered at (GIF has no field for it) and picks its encoder from the extension.
        using var rgba = bitmap.Copy(SKColorType.Rgba8888);
        using var image = SixLabors.ImageSharp.Image.LoadPixelData<SixLabors.ImageSharp.PixelFormats.Rgba32>(rgba.GetPixelSpan(), rgba.Width, rgba.Height);
        image.Metadata.ResolutionUnits = SixLabors.ImageSharp.Metadata.PixelResolutionUnit.PixelsPerInch;
        image.Metadata.HorizontalResolution = image.Metadata.VerticalResolution = ImageOptions.Dpi;
        if (ImageOptions.ImageFormat == CImageOptions.ImageFormats.Jpeg)
        {
            SixLabors.ImageSharp.ImageExtensions.SaveAsJpeg(image, file, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder { Quality = 90 });
            return;
        }
        SixLabors.ImageSharp.ImageExtensions.Save(image, file);
    }

    private static byte[] Png(SKBitmap bitmap)
    {
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private Cell ExcelCell(string word) =>
        double.TryParse(word, NumberStyles.Number, ExcelOptions.CultureInfo, out var number)
            ? new Cell { CellValue = new CellValue(number), DataType = CellValues.Number }
            : new Cell(new InlineString(new Text(word))) { DataType = CellValues.InlineString };

    private static string RtfEscape(string line) => string.Concat(line.Select(c =>
        c is '\\' or '{' or '}' ? "\\" + c : c > 127 ? "\\u" + (short)c + "?" : c.ToString()));

    public class CWordOptions
    {
        public enum eWordDocument { Docx, Rtf }

        public enum eRenderMode { Flowing, Exact, Continuous }

        public eWordDocument Format { get; set; }
        public eRenderMode RenderMode { get; set; }
        public bool DetectTables { get; set; }
        public bool KeepCharScaleAndSpacing { get; set; }
        public bool ShowInvisibleText { get; set; }
    }

    public class CExcelOptions
    {
        public bool ConvertNonTabularDataToSpreadsheet { get; set; }
        public bool PreservePageLayout { get; set; }
        public CultureInfo CultureInfo { get; set; } = CultureInfo.InvariantCulture;
    }

    public class CHtmlOptions
    {
        public bool IncludeImageInHtml { get; set; }
        public string Title { get; set; } = "";
    }

    public class CImageOptions
    {
        public enum ImageFormats { Png, Jpeg, Tiff, Bmp, Gif }

        public enum eColorDepth { Color, Grayscale }

        public ImageFormats ImageFormat { get; set; }
        public eColorDepth ColorDepth { get; set; }
        public int Dpi { get; set; } = 96;
        public int PageIndex { get; set; }
    }

    public class PdfImage
    {
        public SKBitmap? Picture { get; set; }
        public int PageNumber { get; set; }
    }
}

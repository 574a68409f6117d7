/*
 * Runs each PDF conversion operation end to end through the Job helpers. A test builds a source
 * PDF with TextPdf or ImagePdf, then calls Run with an operation name and an anonymous options
 * object. It checks the returned frame with Finished or Error and opens the files written into Dir
 * with OpenXml, SkiaSharp, ImageSharp, PdfPig or PDFtoImage to verify their content. Output names
 * follow the source name, and when a file of that name already exists in Dir the new one gets a "
 * (1)" suffix, so the second of two runs on one source is read under that name.
 */
using DocumentFormat.OpenXml.Packaging;
using SkiaSharp;
using Xunit;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace QGDocument.Tests;

/// <summary>The operations that run through the PdfFocus stand-in.</summary>
public class PdfFocusTests : Job
{
    /// <summary>
    /// The option set pdftoword accepts in these tests; the failure test passes the same keys
    /// without mode to show that mode is required.
    /// </summary>
    private static readonly object WordOptions = new { mode = "flowing", detect_tables = "true", keep_char_scale_spacing = "true", show_invisible_text = "false" };

    /// <summary>
    /// Page one has two lines and page two has one line with &lt;, &gt; and &amp;, so the HTML and
    /// RTF checks can see how markup characters come out. The source is named doc.pdf, so the
    /// outputs are named doc.*.
    /// </summary>
    private string TwoPages() => TextPdf("doc.pdf", new[] { "Hello first page", "Total 1.234,5 euro" }, new[] { "Second <page> & more" });

    [Fact]
    public void PdfToTextWritesEveryPageLineByLine()
    {
        Finished(Run("pdftotext", TwoPages()).Frame);
        // Every line ends in \n with no page separator, so page two's line follows page one's
        // directly and the file ends with a newline.
        Assert.Equal("Hello first page\nTotal 1.234,5 euro\nSecond <page> & more\n", File.ReadAllText(Dir + "doc.txt"));
    }

    [Fact]
    public void PdfToHtmlEncodesTheTextAndEmbedsTheImages()
    {
        Finished(Run("pdftohtml", TwoPages()).Frame);
        var html = File.ReadAllText(Dir + "doc.html");
        Assert.Contains("<title>doc</title>", html);
        Assert.Contains("<p>Hello first page</p>", html);
        // HTML output escapes <, > and &, while the Word and RTF outputs below keep them literal.
        Assert.Contains("<p>Second &lt;page&gt; &amp; more</p>", html);

        Finished(Run("pdftohtml", ImagePdf("pics.pdf", SKColors.Red)).Frame);
        // Images are inlined as base64 PNG data URIs inside the HTML.
        Assert.Contains("<img src=\"data:image/png;base64,", File.ReadAllText(Dir + "pics.html"));
    }

    [Fact]
    public void PdfToWordWritesDocxAndRtf()
    {
        var source = TwoPages();
        Finished(Run("pdftoword", source, WordOptions).Frame);
        using (var docx = WordprocessingDocument.Open(Dir + "doc.docx", false))
        {
            var paragraphs = docx.MainDocumentPart!.Document!.Body!.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText);
            Assert.Equal(new[] { "Hello first page", "Total 1.234,5 euro", "Second <page> & more" }, paragraphs);
        }

        // This run flips every boolean option and picks exact mode with the rtf format; the same
        // source yields doc.rtf, with each line ending in the RTF paragraph mark \par.
        Finished(Run("pdftoword", source, new { word_format = "rtf", mode = "exact", detect_tables = "false", keep_char_scale_spacing = "false", show_invisible_text = "true" }).Frame);
        var rtf = File.ReadAllText(Dir + "doc.rtf");
        Assert.StartsWith("{\\rtf1", rtf);
        Assert.Contains("Hello first page\\par", rtf);
        Assert.Contains("Second <page> & more\\par", rtf);
    }

    [Fact]
    public void PdfToExcelReadsNumbersInTheHelpersCulture()
    {
        Finished(Run("pdftoexcel", TwoPages()).Frame);
        using var xlsx = SpreadsheetDocument.Open(Dir + "doc.xlsx", false);
        var rows = xlsx.WorkbookPart!.WorksheetParts.Single().Worksheet!.Descendants<S.Row>().ToList();
        Assert.Equal(3, rows.Count);
        // rows[1] is the second source line, whose first cell holds the word Total and whose
        // second cell holds the number. "1.234,5" becomes 1234.5 because the dot is read as
        // grouping and the comma as the decimal mark. The cell text is parsed with
        // InvariantCulture here.
        var number = rows[1].Elements<S.Cell>().ElementAt(1);
        Assert.Equal(S.CellValues.Number, number.DataType!.Value);
        Assert.Equal(1234.5, double.Parse(number.CellValue!.Text, System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal("Total", rows[1].Elements<S.Cell>().First().InnerText);
    }

    [Fact]
    public void UnreadableInputAndMissingOptionsAreReported()
    {
        File.WriteAllText(Dir + "fake.pdf", "not a pdf at all");
        // The file has a .pdf name but plain text content; it is checked with Finished and 1337
        // rather than through the exit-1 path used for the missing mode below.
        Finished(Run("pdftoword", Dir + "fake.pdf", WordOptions).Frame, 1337);

        var noMode = Run("pdftoword", TwoPages(), new { detect_tables = "true", keep_char_scale_spacing = "true", show_invisible_text = "true" });
        Assert.Equal(1, noMode.Exit);
        Assert.Contains("mode", Error(noMode.Frame));
    }

    [Theory]
    [InlineData("jpg", "jpg")]
    [InlineData("png", "png")]
    [InlineData("tiff", "tif")]
    [InlineData("bmp", "bmp")]
    [InlineData("gif", "gif")]
    public void PdfToImageWritesEachPageAtTheDpi(string format, string ext)
    {
        Finished(Run("pdftoimage", TwoPages(), new { target_format = format, dpi = 150 }).Frame);
        foreach (var page in new[] { 1, 2 })
        {
            using var image = SixLabors.ImageSharp.Image.Load(Dir + "doc" + page + "." + ext);
            // 1275 is 8.5 inches at 150 dpi (612 / 72 * 150), and the height 1650 is 11 inches
            // (792 / 72 * 150).
            Assert.Equal(1275, image.Width);
            Assert.InRange(image.Height, 1649, 1650); // PDFium's scale may round 1650 down.
            var metadata = image.Metadata;
            if (ext != "gif") // GIF has no resolution field.
            {
                // Some formats store the resolution in pixels per metre; multiplying by 0.0254
                // turns 5905.5 per metre into 150 per inch, within 0.1.
                Assert.Equal(150, metadata.ResolutionUnits == SixLabors.ImageSharp.Metadata.PixelResolutionUnit.PixelsPerMeter
                    ? metadata.HorizontalResolution * 0.0254 : metadata.HorizontalResolution, 0.1);
            }
        }
        // Two pages give exactly two files, so no doc3 may exist.
        Assert.False(File.Exists(Dir + "doc3." + ext));
    }

    [Fact]
    public void PdfToImageGreysKeepsEarlierFilesAndNeedsDpi()
    {
        var source = ImagePdf("pics.pdf", SKColors.Red);
        Finished(Run("pdftoimage", source, new { target_format = "png", dpi = 72 }).Frame);
        // Same source and format again: because pics1.png already exists, this grayscale run
        // writes pics (1)1.png and the colour file stays for comparison.
        Finished(Run("pdftoimage", source, new { target_format = "png", dpi = 72, color_depth = "grayscale" }).Frame);

        using (var colour = SKBitmap.Decode(Dir + "pics1.png"))
        {
            Assert.Equal(new SKColor(255, 0, 0), colour.GetPixel(200, 200));
        }
        using (var grey = SKBitmap.Decode(Dir + "pics (1)1.png"))
        {
            var pixel = grey.GetPixel(200, 200);
            // Equal channels mean grey, and a value below 200 shows the red became a dark grey
            // rather than white.
            Assert.True(pixel.Red == pixel.Green && pixel.Green == pixel.Blue && pixel.Red < 200, pixel.ToString());
        }

        var noDpi = Run("pdftoimage", source, new { target_format = "png" });
        Assert.Equal(1, noDpi.Exit);
        Assert.Contains("dpi", Error(noDpi.Frame));
    }

    [Fact]
    public void ExtractImagesWritesEachImageWithItsPage()
    {
        // Names are source_pPage_Index; the blue image on page 2 has index 2.
        Finished(Run("extractimages", ImagePdf("pics.pdf", SKColors.Red, SKColors.Blue)).Frame);
        using (var first = SKBitmap.Decode(Dir + "pics_p1_1.png"))
        {
            Assert.Equal(SKColors.Red, first.GetPixel(10, 10));
        }
        using (var second = SKBitmap.Decode(Dir + "pics_p2_2.png"))
        {
            Assert.Equal(SKColors.Blue, second.GetPixel(10, 10));
        }

        Assert.Contains("No embedded images", Error(Run("extractimages", TwoPages()).Frame));
    }

    [Fact]
    public void RedactBlacksOutTheRegionAndDropsTheTextUnderIt()
    {
        // Coordinates are fractions of the page size, and page is zero-based, so 0 is the first
        // page.
        var (_, stdout, frame) = Run("redact", TwoPages(), new { redactions = new[] { new { page = 0, x0 = 0.05, y0 = 0.05, x1 = 0.95, y1 = 0.15 } } });
        Finished(frame);
        // Progress is one JSON line per page; the first line reports page 1 of 2 in the redact
        // stage.
        Assert.StartsWith("{\"progress\":{\"current\":1,\"total\":2,\"stage\":\"redact\"}}\n", stdout);

        var output = Dir + "doc (1).pdf";
        using (var pdf = UglyToad.PdfPig.PdfDocument.Open(output))
        {
            // No text survives on page one, which now holds a single image, while page two keeps
            // its text.
            Assert.Equal("", pdf.GetPage(1).Text);
            Assert.Single(pdf.GetPage(1).GetImages());
            Assert.Equal("Second <page> & more", pdf.GetPage(2).Text);
        }
        using var page = PDFtoImage.Conversion.ToImage(File.ReadAllBytes(output), 0, options: new PDFtoImage.RenderOptions(Dpi: 72));
        // At 72 dpi one pixel is one point: y fractions 0.05 to 0.15 of 792 cover rows of about 40
        // to 119, so row 80 at mid-width 306 is black and row 400 is white.
        Assert.Equal(SKColors.Black, page.GetPixel(306, 80));
        Assert.Equal(SKColors.White, page.GetPixel(306, 400));

        // An empty redactions array is rejected with an error frame.
        Assert.Contains("at least one area", Error(Run("redact", TwoPages(), new { redactions = Array.Empty<object>() }).Frame));
    }

    [Fact]
    public void SearchablePdfHoldsTheRecognisedWords()
    {
        var source = TextPdf("scan.pdf", new[] { "Invoice number 4711" }, new[] { "Payment received" });
        // Pages are rendered and then recognised by the Tesseract binary at this path, which is
        // reported as the render and ocr progress stages.
        var (_, stdout, frame) = Run("searchablepdf", source, new { tesseract_path = "/usr/bin/tesseract" });
        Finished(frame);
        Assert.Contains("\"stage\":\"render\"", stdout);
        Assert.Contains("{\"progress\":{\"current\":2,\"total\":2,\"stage\":\"ocr\"}}", stdout);
        var text = PdfText(Dir + "scan-searchable.pdf");
        Assert.Contains("Invoice", text);
        Assert.Contains("Payment", text);
        using (var pdf = UglyToad.PdfPig.PdfDocument.Open(Dir + "scan-searchable.pdf"))
        {
            // Output pages keep the 612 by 792 point size rather than a size taken from the
            // rendered pixels.
            Assert.All(pdf.GetPages(), p => Assert.True(Math.Abs(p.Width - 612) < 1 && Math.Abs(p.Height - 792) < 1, p.Width + " x " + p.Height));
        }

        // A path with no binary ends in an error frame.
        Assert.Contains("Tesseract binary was not found", Error(Run("searchablepdf", source, new { tesseract_path = Dir + "none" }).Frame));
    }
}

/*
 * These helpers give each test its own temporary folder and run requests through Program.Main with
 * the console redirected. They also build the test inputs and read PDFs back. Run writes the
 * request JSON and calls Call, then parses the last stdout line as the final frame. Call swaps
 * stdin, stdout and stderr for the run and restores them afterwards. Console and environment state
 * are process-wide, which is why the assembly attribute turns off parallel tests.
 */
using System.Text;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QGDocument.Tests;

/// <summary>A temp folder per test, requests run through Program.Main, and the inputs the tests make.</summary>
public abstract class Job : IDisposable
{
    /// <summary>
    /// The trailing slash lets callers build paths as Dir + name.
    /// </summary>
    protected readonly string Dir = Directory.CreateTempSubdirectory("qg-test-").FullName + "/";

    public void Dispose() => Directory.Delete(Dir, true);

    /// <summary>Runs Program.Main with stdout and stderr captured; stdin is given when there are no args.</summary>
    protected static (int Exit, string Out, string Err) Call(string[] args, string stdin = "")
    {
        var (stdout, stderr, input) = (Console.Out, Console.Error, Console.In);
        var (o, e) = (new StringWriter(), new StringWriter());
        Console.SetOut(o);
        Console.SetError(e);
        Console.SetIn(new StringReader(stdin));
        try
        {
            // Tuple parts are evaluated left to right, so the writers are read only after Main
            // returns.
            return (Program.Main(args), o.ToString(), e.ToString());
        }
        finally
        {
            // Restored even when Main throws, so later tests don't write into a discarded writer.
            Console.SetOut(stdout);
            Console.SetError(stderr);
            Console.SetIn(input);
        }
    }

    /// <summary>Writes the request to a file, runs it, and returns the exit code, stdout and the final frame.</summary>
    protected (int Exit, string Out, JsonElement Frame) Run(string operation, string source, object? options = null)
    {
        var request = Dir + "request.json";
        // Property names become the JSON keys as written; with no options the request carries an
        // empty object.
        File.WriteAllText(request, JsonSerializer.Serialize(new { aSource = source, aTarget = Dir, aOperation = operation, aOptions = options ?? new { } }));
        var (exit, stdout, _) = Call(new[] { request });
        // Last() takes the text after the final '\n', so the final frame must end stdout without a
        // trailing newline. Clone keeps the element usable once the parsed document is gone.
        return (exit, stdout, JsonDocument.Parse(stdout.Split('\n').Last()).RootElement.Clone());
    }

    protected static void Finished(JsonElement frame, int result = 0)
    {
        // GetProperty is case-sensitive, so frames must use lower-case keys.
        Assert.Equal("finished", frame.GetProperty("state").GetString());
        Assert.Equal(result, frame.GetProperty("result").GetInt32());
    }

    protected static string Error(JsonElement frame)
    {
        Assert.Equal("error", frame.GetProperty("state").GetString());
        return frame.GetProperty("error").GetString()!;
    }

    /// <summary>A text PDF in plain PDF syntax, one page a string array, Helvetica, with a correct xref.</summary>
    protected string TextPdf(string name, params string[][] pages)
    {
        // Object 1 is the catalog; object 2 is held empty until the page numbers are known.
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "" };
        // Each page adds a page object and a content object, so the font comes last: for 2 pages,
        // pages 3 and 5, contents 4 and 6, font 7.
        var font = 3 + 2 * pages.Length;
        foreach (var lines in pages)
        {
            // Lines go between parentheses unescaped, 18 pt from (72, 720), each one 20 points
            // below the last.
            var content = "BT /F1 18 Tf 72 720 Td " + string.Concat(lines.Select(l => "(" + l + ") Tj 0 -20 Td ")) + "ET";
            // objects.Count is this page's index, so its number is Count + 1 and its content's is
            // Count + 2; the first page is 3 and its content 4.
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 {font} 0 R >> >> /Contents {objects.Count + 2} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => 3 + 2 * i + " 0 R"))}] /Count {pages.Length} >>";
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            // Character counts equal byte offsets because the file is written as ASCII.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        // Each entry is 20 bytes: a ten-digit offset, generation, "n", space and newline.
        offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllText(Dir + name, pdf.ToString(), Encoding.ASCII);
        return Dir + name;
    }

    /// <summary>A PDF with one 20x20 image of the given colour on each page, drawn by PDFsharp.</summary>
    protected string ImagePdf(string name, params SKColor[] colors)
    {
        using var doc = new PdfDocument();
        foreach (var color in colors)
        {
            using var bitmap = new SKBitmap(20, 20, SKColorType.Rgba8888, SKAlphaType.Opaque);
            bitmap.Erase(color);
            using var png = new MemoryStream(bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            using var gfx = XGraphics.FromPdfPage(doc.AddPage());
            // The 20x20 bitmap is scaled to 200x200 at (100, 100).
            gfx.DrawImage(XImage.FromStream(png), 100, 100, 200, 200);
        }
        doc.Save(Dir + name);
        return Dir + name;
    }

    /// <summary>A DOCX of the given paragraphs.</summary>
    protected string Docx(string name, params W.Paragraph[] paragraphs)
    {
        using (var doc = WordprocessingDocument.Create(Dir + name, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new W.Document(new W.Body(paragraphs));
        }
        return Dir + name;
    }

    protected static string PdfText(string path)
    {
        using var doc = UglyToad.PdfPig.PdfDocument.Open(path);
        return string.Join("\n", doc.GetPages().Select(p => p.Text));
    }
}

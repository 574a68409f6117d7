/*
 * Each test builds its input in the per-test folder, runs one operation through Run, checks the
 * final frame with Finished or Error, and reads back the written PDF with PdfPig. The Word tests
 * drive OfficeFidelity and the .docx loading and layout in Document.cs. The PDF tests check that
 * the saved file shrinks or gains the PDF/A marker.
 */
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace QGDocument.Tests;

/// <summary>The operations that run through the Document stand-in, and OfficeFidelity.</summary>
public class DocumentTests : Job
{
    /// <summary>
    /// The w:sym holds U+F0FC in Wingdings: PreprocessDocx turns it into a run, TranslateSymbolRuns
    /// takes its low byte 0xFC and WingdingsMarks maps that to ✓.
    /// </summary>
    private string Memo() => Docx("memo.docx",
        new W.Paragraph(new W.Run(new W.RunProperties(new W.RunFonts { Ascii = "Times New Roman" }), new W.Text("Serif paragraph"))),
        new W.Paragraph(new W.Run(new W.Text("Approved")), new W.Run(new W.SymbolChar { Font = "Wingdings", Char = "F0FC" })));

    /// <summary>
    /// The prefix matches the copies PreprocessDocx makes, so an unchanged count means the run left
    /// no copy behind.
    /// </summary>
    private static int TempCopies() => Directory.GetFiles(Path.GetTempPath(), "qg-fidelity-*").Length;

    [Fact]
    public void WordToPdfTranslatesSymbolsAndSubstitutesFonts()
    {
        var copies = TempCopies();
        Finished(Run("wordtopdf", Memo()).Frame);
        Assert.Equal(copies, TempCopies());

        using var pdf = UglyToad.PdfPig.PdfDocument.Open(Dir + "memo.pdf");
        var page = pdf.GetPage(1);
        Assert.Contains("Serif paragraph", page.Text);
        Assert.Contains("Approved✓", page.Text);
        // The first five letters found in "Serif" are the heading's S, e, r, i, f; Contains allows
        // for a prefix in the embedded font's name.
        Assert.All(page.Letters.Where(l => "Serif".Contains(l.Value)).Take(5), l => Assert.Contains("DejaVu Serif", l.FontName));
    }

    [Fact]
    public void WordToPdfWithoutFidelityLeavesTheSymbolOut()
    {
        // "0" turns Enabled off; the finally clears it so later tests, which run one at a time,
        // see the default.
        Environment.SetEnvironmentVariable("QG_OFFICE_FIDELITY", "0");
        try
        {
            Finished(Run("wordtopdf", Memo()).Frame);
        }
        finally
        {
            Environment.SetEnvironmentVariable("QG_OFFICE_FIDELITY", null);
        }
        var text = PdfText(Dir + "memo.pdf");
        Assert.Contains("Serif paragraph", text);
        Assert.Contains("Approved", text);
        // Left as w:sym, the mark is never read, because the loader joins only w:t text.
        Assert.DoesNotContain("✓", text);

        File.WriteAllText(Dir + "notes.txt", "plain text");
        Finished(Run("wordtopdf", Dir + "notes.txt").Frame, 1337);
    }

    [Fact]
    public void CompressPdfShrinksTheFileAndKeepsTheText()
    {
        var lines = Enumerable.Range(1, 30).Select(i => "Line " + i + " of a long uncompressed page").ToArray();
        // Two pages of the same 30 lines, written with no stream filter, so compression has room
        // to shrink them.
        var source = TextPdf("big.pdf", lines, lines);
        Finished(Run("compresspdf", source).Frame);

        Assert.True(new FileInfo(Dir + "big (1).pdf").Length < new FileInfo(source).Length);
        Assert.Equal(PdfText(source), PdfText(Dir + "big (1).pdf"));
    }

    [Fact]
    public void PdfToPdfAMarksTheFileAndNeedsTheLevel()
    {
        var source = TextPdf("doc.pdf", new[] { "Archive me" });
        Finished(Run("pdftopdfa", source, new { pdfa_validation = "pdfa1b" }).Frame);
        var output = File.ReadAllText(Dir + "doc (1).pdf");
        Assert.Contains("pdfaid:part", output);
        Assert.Contains("Archive me", PdfText(Dir + "doc (1).pdf"));

        // Without options the request carries an empty object, so the level is absent and the run
        // must end in an error frame with exit code 1.
        var missing = Run("pdftopdfa", source);
        Assert.Equal(1, missing.Exit);
        Assert.Contains("pdfa_validation", Error(missing.Frame));
    }
}

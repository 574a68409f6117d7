using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentCore = SautinSoft.Document.DocumentCore;

namespace QGDocument;

/// <summary>
/// Steps that bring a Word document closer to what Office shows before it is converted to PDF:
/// fonts that Linux lacks, and symbol characters (w:sym) in Symbol and Wingdings.
/// </summary>
internal static class OfficeFidelity
{
    /// <summary>Office families that Linux lacks, each to the DejaVu family of its kind.</summary>
    private static readonly Dictionary<string, string> Substitutes = new()
    {
        ["Calibri"] = "DejaVu Sans",
        ["Arial"] = "DejaVu Sans",
        ["Cambria"] = "DejaVu Serif",
        ["Times New Roman"] = "DejaVu Serif",
        ["Courier New"] = "DejaVu Sans Mono",
        ["Symbol"] = "DejaVu Sans",
        ["Wingdings"] = "DejaVu Sans",
    };

    /// <summary>Symbol's Latin letters stand for these Greek letters.</summary>
    private static readonly Dictionary<char, char> SymbolGreek =
        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz"
            .Zip("ΑΒΧΔΕΦΓΗΙϑΚΛΜΝΟΠΘΡΣΤΥςΩΞΨΖαβχδεφγηιϕκλμνοπθρστυϖωξψζ")
            .ToDictionary(p => p.First, p => p.Second);

    /// <summary>Wingdings' common marks: bullets, check, cross, box.</summary>
    private static readonly Dictionary<char, char> WingdingsMarks = new()
    {
        ['\u006C'] = '●', ['\u006E'] = '■', ['\u006F'] = '□', ['\u0071'] = '❑', ['\u0076'] = '❖',
        ['\u00A7'] = '▪', ['\u00D8'] = '➢', ['\u00FB'] = '✗', ['\u00FC'] = '✓', ['\u00FD'] = '☒', ['\u00FE'] = '☑',
    };

    /// <summary>On unless QG_OFFICE_FIDELITY is "0".</summary>
    public static bool Enabled => Environment.GetEnvironmentVariable("QG_OFFICE_FIDELITY") != "0";

    public static void EnsureFontSubstitution()
    {
        foreach (var (family, substitute) in Substitutes)
        {
            DocumentCore.FontSubstitutes.TryAdd(family, substitute);
        }
    }

    /// <summary>
    /// A .docx with w:sym elements, which a loader that reads w:t text never sees, is copied to a
    /// temporary file in which each becomes a run holding its character in its font; that copy's
    /// path is returned. Any other source is returned as it is.
    /// </summary>
    public static string PreprocessDocx(string source)
    {
        if (!source.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
        {
            return source;
        }
        using (var doc = WordprocessingDocument.Open(source, false))
        {
            if (doc.MainDocumentPart?.Document?.Body?.Descendants<SymbolChar>().Any() != true)
            {
                return source;
            }
        }

        var copy = Path.Combine(Path.GetTempPath(), "qg-fidelity-" + Guid.NewGuid().ToString("N") + ".docx");
        File.Copy(source, copy);
        using (var doc = WordprocessingDocument.Open(copy, true))
        {
            foreach (var sym in doc.MainDocumentPart!.Document!.Body!.Descendants<SymbolChar>().ToList())
            {
                var font = sym.Font?.Value ?? "Symbol";
                var character = (char)Convert.ToInt32(sym.Char!.Value!, 16);
                var run = new Run(new RunProperties(new RunFonts { Ascii = font, HighAnsi = font }), new Text(character.ToString()));
                if (sym.Parent is Run parent)
                {
                    parent.InsertAfterSelf(run);
                }
                else
                {
                    sym.InsertAfterSelf(run);
                }
                sym.Remove();
            }
        }
        return copy;
    }

    /// <summary>
    /// In runs set in Symbol or Wingdings, a character in U+F020–U+F0FF is taken as its low byte;
    /// Symbol's letters become Greek letters, Wingdings' common marks their Unicode characters, and
    /// the run's font becomes DejaVu Sans.
    /// </summary>
    public static void TranslateSymbolRuns(DocumentCore dc)
    {
        foreach (var run in dc.Paragraphs.SelectMany(p => p.Runs))
        {
            var map = string.Equals(run.FontName, "Symbol", StringComparison.OrdinalIgnoreCase) ? SymbolGreek
                : string.Equals(run.FontName, "Wingdings", StringComparison.OrdinalIgnoreCase) ? WingdingsMarks
                : null;
            if (map == null)
            {
                continue;
            }
            run.Text = new string(run.Text.Select(c =>
            {
                var low = c >= '\uF020' && c <= '\uF0FF' ? (char)(c & 0xFF) : c;
                return map.TryGetValue(low, out var mapped) ? mapped : low;
            }).ToArray());
            run.FontName = "DejaVu Sans";
        }
    }
}

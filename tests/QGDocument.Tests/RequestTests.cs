/*
 * Covers the request entry point, the licence flags, and the protect and unlock operations. Call
 * runs the program with arguments and optional stdin text and returns the exit code, stdout and
 * stderr, while Run builds a request for one operation and returns its exit code, stdout and
 * frame. The tests pin these exit codes: 0 with a finished frame, 1 for bad requests, missing
 * options or a failed licence check, and 2 with only a stderr message for an unknown operation.
 */
using System.Text.RegularExpressions;
using PdfSharp.Pdf.IO;
using Xunit;

namespace QGDocument.Tests;

/// <summary>The request itself, the licence flags, protect and unlock.</summary>
public class RequestTests : Job
{
    [Fact]
    public void RequestIsReadFromStdinWhenNoFileIsNamed()
    {
        var source = TextPdf("in.pdf", new[] { "From stdin" });
        // With no file argument, the JSON request is read from stdin; aTarget is the Dir folder
        // prefix and the output name comes from the source, giving in.txt.
        var (exit, stdout, _) = Call(Array.Empty<string>(), $"{{\"aSource\":\"{source}\",\"aTarget\":\"{Dir}\",\"aOperation\":\"pdftotext\"}}");

        Assert.Equal(0, exit);
        // A successful run prints exactly one finished frame with result 0 and nothing else.
        Assert.Equal("{\"result\":0,\"state\":\"finished\"}", stdout);
        Assert.Equal("From stdin\n", File.ReadAllText(Dir + "in.txt"));
    }

    [Fact]
    public void UnknownOperationExitsTwoWithoutJson()
    {
        File.WriteAllText(Dir + "r.json", "{\"aSource\":\"a.pdf\",\"aTarget\":\"/tmp/\",\"aOperation\":\"shred\"}");
        var (exit, stdout, stderr) = Call(new[] { Dir + "r.json" });

        // An unknown operation writes nothing to stdout, so a caller reading JSON gets no frame.
        Assert.Equal(2, exit);
        Assert.Equal("", stdout);
        Assert.Contains("unknown operation: shred", stderr);
    }

    [Fact]
    public void MissingKeysGiveTheErrorFrame()
    {
        File.WriteAllText(Dir + "r.json", "{\"aTarget\":\"/tmp/\",\"aOperation\":\"pdftotext\"}");
        var (exit, stdout, _) = Call(new[] { Dir + "r.json" });
        Assert.Equal(1, exit);
        // A missing aSource still yields a JSON error frame and exit 1.
        Assert.StartsWith("{\"error\":", stdout);
        Assert.EndsWith("\"state\":\"error\"}", stdout);

        var (protectExit, _, frame) = Run("protect", TextPdf("in.pdf", new[] { "x" }), new { user_password = "u" });
        Assert.Equal(1, protectExit);
        // protect requires owner_password, and the error names the missing key.
        Assert.Contains("owner_password", Error(frame));
    }

    [Fact]
    public void LicenseFingerprintPrintsTwoFingerprintsAndNoLicence()
    {
        var (exit, stdout, _) = Call(new[] { "--license-fingerprint" });

        Assert.Equal(0, exit);
        // Each line is a label followed by 12 lowercase hex digits.
        Assert.Matches(new Regex("^pdffocus=[0-9a-f]{12}\ndocument=[0-9a-f]{12}\n$"), stdout);
        Assert.DoesNotContain("PLACEHOLDER", stdout);
    }

    [Fact]
    public void LicenseCheckRefusesTheDevFallbacks()
    {
        var (exit, stdout, stderr) = Call(new[] { "--license-check" });

        Assert.Equal(1, exit);
        Assert.Matches(new Regex("^pdffocus=[0-9a-f]{12}\ndocument=[0-9a-f]{12}\n$"), stdout);
        // Both licences are dev fallbacks here, so the check prints the fingerprints, names each
        // fallback on stderr and exits 1.
        Assert.Contains("pdffocus: DEV FALLBACK", stderr);
        Assert.Contains("document: DEV FALLBACK", stderr);
        Assert.Contains("FAILED", stderr);
    }

    [Fact]
    public void ProtectNeedsTheUserPasswordAndSetsEncryptionAndPermissions()
    {
        var source = TextPdf("in.pdf", new[] { "Secret" });
        var (_, _, frame) = Run("protect", source, new { user_password = "open", owner_password = "boss", allow_printing = "false", allow_copying = "false" });
        Finished(frame);
        var output = Dir + "in (1).pdf";

        // Opening without a password fails, which shows the user password was applied.
        Assert.Throws<PdfReaderException>(() => PdfReader.Open(output, PdfDocumentOpenMode.Import));
        using (var user = PdfReader.Open(output, "open", PdfDocumentOpenMode.Import))
        {
            Assert.Equal(1, user.PageCount);
        }
        using (var owner = PdfReader.Open(output, "boss", PdfDocumentOpenMode.Modify))
        {
            var settings = owner.SecuritySettings;
            // Both print permissions follow allow_printing and extraction follows allow_copying;
            // modification was not set and stays allowed.
            Assert.False(settings.PermitPrint);
            Assert.False(settings.PermitFullQualityPrint);
            Assert.False(settings.PermitExtractContent);
            Assert.True(settings.PermitModifyDocument);
        }
        // /V 5 in the PDF encryption dictionary is the AES-256 scheme, which is used when no
        // encryption is named; aes128 below gives /V 4.
        Assert.Contains("/V 5", File.ReadAllText(output));

        // An empty user password with an owner password gives an encrypted file that opens without
        // a password. As the second output from in.pdf, it is named in (2).pdf.
        Finished(Run("protect", source, new { user_password = "", owner_password = "boss", encryption = "aes128" }).Frame);
        var aes128 = Dir + "in (2).pdf";
        Assert.Contains("/V 4", File.ReadAllText(aes128));
        using (var open = PdfReader.Open(aes128, PdfDocumentOpenMode.Import))
        {
            Assert.Equal(1, open.PageCount);
        }
    }

    [Fact]
    public void UnlockWithTheRightPasswordRemovesIt()
    {
        var source = TextPdf("in.pdf", new[] { "Locked text" });
        Finished(Run("protect", source, new { user_password = "pw", owner_password = "" }).Frame);

        var wrong = Run("unlock", Dir + "in (1).pdf", new { user_password = "nope" });
        Assert.Equal(1, wrong.Exit);
        // A wrong password gives exit 1 with this message.
        Assert.Contains("the password is missing or incorrect", Error(wrong.Frame));

        Finished(Run("unlock", Dir + "in (1).pdf", new { user_password = "pw" }).Frame);
        // The unlocked copy of in (1).pdf is named in (1) (1).pdf; it opens without a password and
        // keeps its text.
        using var unlocked = PdfReader.Open(Dir + "in (1) (1).pdf", PdfDocumentOpenMode.Import);
        Assert.Equal(1, unlocked.PageCount);
        Assert.Contains("Locked text", PdfText(Dir + "in (1) (1).pdf"));
    }
}

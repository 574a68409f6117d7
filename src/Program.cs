/*
 * Runs one command per process and reports through the exit code. The two license flags print
 * license fingerprints; the check flag also fails when either license is empty or a dev fallback.
 * Any other invocation reads a JSON request from a file or stdin, and its operation name selects
 * one Helper call. The integer result, or the exception message, goes to stdout as a single JSON
 * object. Exit codes are 0 for success, 1 for a failed license check or any exception, and 2 for
 * an unknown operation.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QGDocument;

public class Program
{
    public static int Main(string[] args)
    {
        // --license-fingerprint: print short, non-reversible fingerprints of the resolved
        // licenses for release-pipeline verification. Must NEVER print the raw license.
        if (args.Length > 0 && args[0] == "--license-fingerprint")
        {
            Console.WriteLine("pdffocus=" + Fingerprint(License.PdfFocus));
            Console.WriteLine("document=" + Fingerprint(License.Document));
            return 0;
        }

        // --license-check: a build-time gate that refuses to accept the dev fallback
        // licenses. If either fallback is still resolved, nothing was injected and the
        // build must fail.
        if (args.Length > 0 && args[0] == "--license-check")
        {
            // Each property read repeats the env-var and metadata lookup, so reading both once
            // keeps the failure tests and the printed fingerprints consistent.
            var pdffocus = License.PdfFocus;
            var document = License.Document;
            var failures = new System.Collections.Generic.List<string>();
            // Empty is tested first because IsDevFallback returns false for an empty string. The
            // else-if means each license adds at most one failure.
            if (string.IsNullOrEmpty(pdffocus))
            {
                failures.Add("pdffocus: EMPTY — no license resolved at all");
            }
            else if (License.IsDevFallback(pdffocus))
            {
                failures.Add("pdffocus: DEV FALLBACK — SautinSoft runs as TRIAL and stamps an evaluation header");
            }

            if (string.IsNullOrEmpty(document))
            {
                failures.Add("document: EMPTY — no license resolved at all");
            }
            else if (License.IsDevFallback(document))
            {
                failures.Add("document: DEV FALLBACK — SautinSoft runs as TRIAL and stamps an evaluation header");
            }

            // Fingerprints are printed whether or not the check fails, so a pipeline can compare
            // them against expected values.
            Console.WriteLine("pdffocus=" + Fingerprint(pdffocus));
            Console.WriteLine("document=" + Fingerprint(document));
            if (failures.Count > 0)
            {
                foreach (var f in failures)
                {
                    Console.Error.WriteLine("license-check: " + f);
                }

                Console.Error.WriteLine(
                    "license-check: FAILED — this build must not be released.");
                return 1;
            }

            Console.WriteLine("license-check: OK — both licenses are real");
            return 0;
        }

        try
        {
            // The first argument is taken as the request file path; with no arguments, the whole
            // of stdin is the request.
            var raw = args.Length > 0 ? File.ReadAllText(args[0]) : Console.In.ReadToEnd();
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // A missing property makes GetProperty throw, which reaches the catch and exits 1 with
            // a JSON error. A JSON null yields null here, and the null-forgiving operators below
            // pass it on unchanged.
            var aSource = root.GetProperty("aSource").GetString();
            var aTarget = root.GetProperty("aTarget").GetString();
            var aOperation = root.GetProperty("aOperation").GetString();
            var aOptions = new System.Collections.Generic.Dictionary<string, object?>();
            if (root.TryGetProperty("aOptions", out var opts) &&
                opts.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in opts.EnumerateObject())
                {
                    // String options keep their value; other kinds become their JSON text, so 300
                    // becomes "300" and a nested object becomes its raw JSON. For a repeated key,
                    // the last value wins through the indexer.
                    aOptions[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                        ? prop.Value.GetString()
                        : prop.Value.ToString();
                }
            }

            int result;
            // Matching is case-sensitive, and a null operation falls through to default.
            switch (aOperation)
            {
                case "pdftoword":
                    result = (int)Helper.PdfToWord(aSource!, aTarget!, aOptions);
                    break;
                case "pdftoexcel":
                    result = (int)Helper.PdfToExcel(aSource!, aTarget!, aOptions);
                    break;
                case "pdftotext":
                    result = (int)Helper.PdfToText(aSource!, aTarget!, aOptions);
                    break;
                case "pdftohtml":
                    result = (int)Helper.PdfToHtml(aSource!, aTarget!, aOptions);
                    break;
                case "extractimages":
                    result = (int)Helper.ExtractImages(aSource!, aTarget!, aOptions);
                    break;
                case "pdftoimage":
                    result = (int)Helper.PdfToImg(aSource!, aTarget!, aOptions);
                    break;
                case "wordtopdf":
                    result = (int)Helper.WordToPdf(aSource!, aTarget!, aOptions);
                    break;
                case "compresspdf":
                    result = (int)Helper.CompressPdf(aSource!, aTarget!, aOptions);
                    break;
                case "pdftopdfa":
                    result = (int)Helper.PDFtoPDFA(aSource!, aTarget!, aOptions);
                    break;
                case "protect":
                    result = (int)Helper.ProtectPDF(aSource!, aTarget!, aOptions);
                    break;
                case "unlock":
                    result = (int)Helper.UnlockPDF(aSource!, aTarget!, aOptions);
                    break;
                case "redact":
                    result = (int)Helper.RedactPDF(aSource!, aTarget!, aOptions);
                    break;
                case "searchablepdf":
                    result = (int)Helper.SearchablePdf(aSource!, aTarget!, aOptions);
                    break;
                default:
                    // An unknown operation writes nothing to stdout, only this stderr line.
                    Console.Error.WriteLine("unknown operation: " + aOperation);
                    return 2;
            }

            // Written without a trailing newline, this object is the command's final stdout
            // output.
            Console.Out.Write(JsonSerializer.Serialize(new ConvertResult
            {
                Result = result,
                State = "finished",
            }, QgJson.Default.ConvertResult));
            return 0;
        }
        catch (Exception ex)
        {
            // The full exception, including the stack trace, goes to stderr, while the stdout JSON
            // carries only the message.
            Console.Error.WriteLine(ex.ToString());
            Console.Out.Write(JsonSerializer.Serialize(new ConvertError
            {
                Error = ex.Message,
                State = "error",
            }, QgJson.Default.ConvertError));
            return 1;
        }
    }

    /// <summary>
    /// Returns the first 12 hex digits (48 bits) of the SHA-256 of the UTF-8 bytes, lowercased
    /// because ToHexString emits uppercase. Null or empty input returns "empty" instead of a hash.
    /// </summary>
    private static string Fingerprint(string? s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "empty";
        }

        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Substring(0, 12).ToLowerInvariant();
    }
}

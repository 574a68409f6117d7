using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Text.Json;

using SautinSoft;
using SautinSoft.Document;
using static SautinSoft.PdfFocus;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using SkiaSharp;


namespace QGDocument
{
    /// <summary>
    /// Entry points take a source path, a target folder prefix and the option map from the
    /// command-line tool. Each one writes a new file whose name comes from GetUniqueFilename, so
    /// existing output is never overwritten.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// The input could not be read as a document at all.  This is not an engine
        /// failure: no page with a valid size could be built from the file.
        /// </summary>
        private static int NoReadablePages()
        {
            // 1337 is this tool's own failure code. It is kept separate from PdfFocus result codes
            // so the caller can tell unreadable input apart from an engine failure.
            Console.Error.WriteLine("The PDF is malformed: no page could be read from it.");
            return 1337;
        }

        /// <summary>
        /// Reports the PdfFocus result code 3 (the engine could not render this
        /// document) as a message and passes every result code on unchanged.
        /// </summary>
        private static int Rendered(int result)
        {
            // Only code 3 gets a message. Every other code, including 0 for success, passes
            // through unchanged for the caller's result check.
            if (result == 3)
            {
                Console.Error.WriteLine("The engine could not render this PDF (PdfFocus result 3).");
            }
            return result;
        }

        #region Core functions
        private static readonly string PdfLicense = License.PdfFocus;
        private static readonly string DocLicense = License.Document;

        /// <summary>
        /// Takes a PDF file and converts it to a Word document
        /// </summary>
        /// <param name="source">Path to the source file</param>
        /// <param name="target">Path to the target (output) file</param>
        /// <param name="conversionOptions">Options parsed from the commandline tool</param>
        /// <returns></returns>
        public static object PdfToWord(string source, string target, IDictionary<string, object> conversionOptions)
        {
            var file = Path.GetFileNameWithoutExtension(source);
            // A missing, null or other "word_format" value falls back to DOCX. The comparison
            // ignores case, so "RTF" also selects RTF.
            var isRtf = conversionOptions.TryGetValue("word_format", out var wf) && wf != null && wf.ToString().ToLowerInvariant() == "rtf";
            var format = isRtf ? ".rtf" : ".docx";
            // target is joined by plain concatenation, not Path.Combine, so it must already end
            // with a directory separator. For example, "/out/" + "report" + ".docx" gives
            // "/out/report.docx".
            var outputFile = GetUniqueFilename(target + file + format);
            CWordOptions.eWordDocument wordFormat = isRtf ? CWordOptions.eWordDocument.Rtf : CWordOptions.eWordDocument.Docx;

            var pdfFocus = new PdfFocus();
            PdfFocus.SetLicense(PdfLicense);
            pdfFocus.OpenPdf(source);

            if (pdfFocus.PageCount > 0)
            {
                pdfFocus.WordOptions.Format = wordFormat;

                // Apply additional options from the commandline processor
                var mode = conversionOptions["mode"].ToString();
                if (mode == "flowing")
                {
                    pdfFocus.WordOptions.RenderMode = CWordOptions.eRenderMode.Flowing;
                }
                if (mode == "exact")
                {
                    pdfFocus.WordOptions.RenderMode = CWordOptions.eRenderMode.Exact;
                }
                // The option value really is spelled "continous". Callers send that spelling, so
                // correcting it here would stop the match.
                if (mode == "continous") // Mind the typo in the option value here!
                {
                    pdfFocus.WordOptions.RenderMode = CWordOptions.eRenderMode.Continuous;
                }
                // Only the exact lowercase string "false" disables the flag. Any other value, such
                // as "False" or "0", enables it. The key must exist, or the indexer throws.
                if (conversionOptions["detect_tables"].ToString() == "false")
                {
                    pdfFocus.WordOptions.DetectTables = false;
                }
                else
                {
                    pdfFocus.WordOptions.DetectTables = true;
                }
                if (conversionOptions["keep_char_scale_spacing"].ToString() == "false")
                {
                    pdfFocus.WordOptions.KeepCharScaleAndSpacing = false;
                }
                else
                {
                    pdfFocus.WordOptions.KeepCharScaleAndSpacing = true;
                }
                if (conversionOptions["show_invisible_text"].ToString() == "false")
                {
                    pdfFocus.WordOptions.ShowInvisibleText = false;
                }
                else
                {
                    pdfFocus.WordOptions.ShowInvisibleText = true;
                }
                return Rendered(pdfFocus.ToWord(outputFile));
            }

            // No page of the document could be read (malformed input)
            return NoReadablePages();
        }

        /// <summary>
        /// Takes a PDF file and converts it to an Excel spreadsheet
        /// </summary>
        /// <param name="source">Path to the source file</param>
        /// <param name="target">Path to the target (output) file</param>
        /// <param name="conversionOptions">Options parsed from the commandline tool</param>
        /// <returns></returns>
        public static object PdfToExcel(string source, string target, IDictionary<string, object> conversionOptions)
        {
            var file = Path.GetFileNameWithoutExtension(source);
            var outputFile = GetUniqueFilename(target + file + ".xlsx");

            var pdfFocus = new PdfFocus();
            PdfFocus.SetLicense(PdfLicense);
            pdfFocus.OpenPdf(source);

            if (pdfFocus.PageCount > 0)
            {
                // These options are to activate all non-tabular data
                pdfFocus.ExcelOptions.ConvertNonTabularDataToSpreadsheet = true;
                // Include all non-tabular data and images to the spreadsheet
                pdfFocus.ExcelOptions.PreservePageLayout = true;
                // Set a culture
                var culture = new System.Globalization.CultureInfo("en-US");
                // The number format copies the en-US culture but swaps the separators, so 1234.5
                // is read and written as "1.234,5". The two separators must stay different, or
                // numbers become ambiguous.
                culture.NumberFormat.NumberDecimalSeparator = ",";
                culture.NumberFormat.NumberGroupSeparator = ".";
                pdfFocus.ExcelOptions.CultureInfo = culture;

                return Rendered(pdfFocus.ToExcel(outputFile));
            }

            // No page of the document could be read (malformed input)
            return NoReadablePages();
        }

        /// <summary>
        /// Extracts text from a PDF file
        /// </summary>
        /// <param name="source">Path to the source file</param>
        /// <param name="target">Path to the target (output) file</param>
        /// <param name="conversionOptions">Options parsed from the commandline tool</param>
        /// <returns></returns>
        public static object PdfToText(string source, string target, IDictionary<string, object> conversionOptions)
        {
            var file = Path.GetFileNameWithoutExtension(source);
            // extracts text from all pages of the PDF file
            var outputFile = GetUniqueFilename(target + file + ".txt");

            var pdfFocus = new PdfFocus();
            PdfFocus.SetLicense(PdfLicense);
            pdfFocus.OpenPdf(source);

            // an unreadable document has nothing to extract;
            // fail loudly instead of writing an empty txt and claiming success
            if (pdfFocus.PageCount == 0)
            {
                return NoReadablePages();
            }

            var result = Rendered(pdfFocus.ToText(outputFile));
            // A zero result code alone is not taken as success. A missing or zero-byte file is
            // turned into an exception.
            if (result == 0 && (!File.Exists(outputFile) || new FileInfo(outputFile).Length == 0))
            {
                throw new InvalidOperationException("PDF to text produced no output for " + file);
            }
            return result;
        }

        /// <summary>
        /// Converts a PDF file to an HTML document
        /// </summary>
        /// <param name="source">Path to the source file</param>
        /// <param name="target">Path to the target (output) file</param>
        /// <param name="conversionOptions">Options parsed from the commandline tool</param>
        /// <returns></returns>
        public static object PdfToHtml(string source, string target, IDictionary<string, object> conversionOptions)
        {
            var file = Path.GetFileNameWithoutExtension(source);
            var outputFile = GetUniqueFilename(target + file + ".html");

            var pdfFocus = new PdfFocus();
            PdfFocus.SetLicense(PdfLicense);
            pdfFocus.OpenPdf(source);

            // an unreadable document has nothing to convert: fail
            // loudly instead of writing an (near-)empty HTML and claiming success
            if (pdfFocus.PageCount == 0)
            {
                return NoReadablePages();
            }

            // Images are embedded inside the HTML, so the one output file is self-contained. There
            // are no side files to place next to it.
            pdfFocus.HtmlOptions.IncludeImageInHtml = true;
            pdfFocus.HtmlOptions.Title = file;

            var result = Rendered(pdfFocus.ToHtml(outputFile));
            if (result == 0 && (!File.Exists(outputFile) || new FileInfo(outputFile).Length == 0))
            {
                throw new InvalidOperationException("PDF to HTML produced no output for " + file);
            }
            return result;
        }

        /// <summary>
        /// Extracts all raster images embedded in a PDF file
        /// </summary>
        /// <param name="source">Path to the source file</param>
        /// <param name="target">Path to the target (output) file</param>
        /// <param name="conversionOptions">Options parsed from the commandline tool</param>
        /// <returns></returns>
        public static object ExtractImages(string source, string target, IDictionary<string, object> conversionOptions)
        {
            var file = Path.GetFileNameWithoutExtension(source);

            var pdfFocus = new PdfFocus();
            PdfFocus.SetLicense(PdfLicense);
            pdfFocus.OpenPdf(source);

            if (pdfFocus.PageCount == 0)
            {
                return NoReadablePages(); // an unreadable document has nothing to extract
            }

            List<PdfFocus.PdfImage> images = pdfFocus.ExtractImages();
            // Both null and an empty list mean there is no image. That case throws rather than
            // returning a success code.
            if (images == null || images.Count == 0)
            {
                // A text-only PDF has legitimately nothing to extract:
                // fail loudly instead of looking like an empty success
                throw new InvalidOperationException("No embedded images found in " + file + " (a text-only PDF has none to extract)");
            }

            var written = 0;
            for (int i = 0; i < images.Count; i++)
            {
                PdfFocus.PdfImage picture = images[i];
                if (picture != null && picture.Picture != null)
                {
                    // The page number makes the target name independent of list order
                    var outputFile = GetUniqueFilename(target + file + "_p" + (picture.PageNumber + 1) + "_" + (i + 1) + ".png");
                    using (SKImage img = SKImage.FromBitmap(picture.Picture))
                    using (SKData imgEncoded = img.Encode(SKEncodedImageFormat.Png, 100))
                    using (Stream outputStream = File.OpenWrite(outputFile))
                    {
                        imgEncoded.SaveTo(outputStream);
                    }
                    written++;
                }
            }

            // Entries with a null picture are skipped. If every entry was skipped, the run fails
            // instead of reporting success with no files.
            if (written == 0)
            {
                throw new InvalidOperationException("Found " + images.Count + " image(s) in " + file + " but none could be decoded");
            }
            return 0; // the command-line 'result != 0' check needs a success value
        }

        /// <summary>
        /// Converts a PDF file to an image
        /// </summary>
        /// <param name="source">Path to the source file</param>
        /// <param name="target">Path to the target (output) file</param>
        /// <param name="conversionOptions">Options parsed from the commandline tool</param>
        /// <returns></returns>
        public static object PdfToImg(string source, string target, IDictionary<string, object> conversionOptions)
        {
            var file = Path.GetFileNameWithoutExtension(source);
            // extension of the page file names PdfFocus writes
            string imageExt;

            var pdfFocus = new PdfFocus();
            PdfFocus.SetLicense(PdfLicense);
            pdfFocus.OpenPdf(source);

            if (pdfFocus.PageCount > 0)
            {
                // Apply additional options from the commandline processor
                var target_format = conversionOptions["target_format"].ToString();
                // "dpi" must be present and a whole number, or int.Parse throws before anything is
                // rendered.
                var resolution = int.Parse(conversionOptions["dpi"].ToString());

                // A format other than these five leaves the PdfFocus default image format.
                // imageExt below still uses the raw option value for that case.
                if (target_format == "jpg")
                {
                    pdfFocus.ImageOptions.ImageFormat = CImageOptions.ImageFormats.Jpeg;
                }
                if (target_format == "png")
                {
                    pdfFocus.ImageOptions.ImageFormat = CImageOptions.ImageFormats.Png;
                }
                if (target_format == "tiff")
                {
                    pdfFocus.ImageOptions.ImageFormat = CImageOptions.ImageFormats.Tiff;
                }
                if (target_format == "bmp")
                {
                    pdfFocus.ImageOptions.ImageFormat = CImageOptions.ImageFormats.Bmp;
                }
                if (target_format == "gif")
                {
                    pdfFocus.ImageOptions.ImageFormat = CImageOptions.ImageFormats.Gif;
                }
                if (OptString(conversionOptions, "color_depth", "") == "grayscale")
                {
                    pdfFocus.ImageOptions.ColorDepth = CImageOptions.eColorDepth.Grayscale;
                }
                pdfFocus.ImageOptions.Dpi = resolution;

                // The "tiff" option maps to the "tif" extension on the page files. The collision
                // check must use that same extension to find existing files.
                imageExt = target_format == "tiff" ? "tif" : target_format;
                // output folder PdfFocus should write the rendered pages into
                var outputFolder = Path.TrimEndingDirectorySeparator(target);
                Func<string, bool> fileExists = prefix =>
                {
                    // Page files are assumed to be named prefix + page number + extension, for
                    // pages 1 to PageCount. A prefix is rejected if even one of those names
                    // already exists.
                    for (int i = 1; i <= pdfFocus.PageCount; i++)
                    {
                        if (File.Exists(target + prefix + i + "." + imageExt))
                        {
                            return true;
                        }
                    }
                    return false;
                };

                // Find a unique n for pageFilename that isnt collided with the filename of
                // any other file
                string pageFilename = file;
                int n = 1;
                // The prefix advances "name", "name (1)", "name (2)" and so on, until no page file
                // of this document would overwrite an existing file.
                while (fileExists(pageFilename))
                {
                    pageFilename = file + " (" + n + ")";
                    n++;
                }
                var result = Rendered(pdfFocus.ToImages(outputFolder, pageFilename, out string[] imageFileNames));

                // A document PdfFocus renders nothing from is a failure,
                // not a document with zero pages
                if (result == 0 && (imageFileNames == null || imageFileNames.Length == 0))
                {
                    throw new InvalidOperationException("PDF to image produced no files for target_format=" + target_format);
                }
                return result;
            }

            // No page of the document could be read (malformed input)
            return NoReadablePages();
        }

        #endregion

        #region Additional capabilities
        /// <summary>
        /// Converts a document into a PDF file
        /// </summary>
        /// <param name="source">Path to the source file</param>
        /// <param name="target">Path to the target (output) file</param>
        /// <param name="conversionOptions">Options parsed from the commandline tool</param>
        /// <returns></returns>
        public static object WordToPdf(string source, string target, IDictionary<string, object> conversionOptions)
        {
            var file = Path.GetFileNameWithoutExtension(source);
            var outputFile = GetUniqueFilename(target + file + ".pdf");

            DocumentCore.SetLicense(DocLicense);
            // The normalizing steps run only when OfficeFidelity is enabled. Otherwise the source
            // is loaded and saved as it is.
            var fidelity = OfficeFidelity.Enabled;
            var loadPath = source;
            try
            {
                if (fidelity)
                {
                    OfficeFidelity.EnsureFontSubstitution();
                    // loadPath may now point to a temporary copy. The finally block removes it
                    // only when it is a different string from source.
                    loadPath = OfficeFidelity.PreprocessDocx(source);
                }
                DocumentCore dc = DocumentCore.Load(loadPath);
                if (fidelity)
                {
                    OfficeFidelity.TranslateSymbolRuns(dc);
                    // With the fidelity steps on, form fields are not kept as fields in the PDF.
                    dc.Save(outputFile, new PdfSaveOptions { PreserveFormFields = false });
                }
                else
                {
                    dc.Save(outputFile);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0} Exception caught.", e);
                // Any failure in loading, preprocessing or saving becomes the shared error code
                // 1337. The exception is written to stderr.
                return 1337; // This is an error
            }
            finally
            {
                // never leak the internal normalized copy
                if (!ReferenceEquals(loadPath, source))
                {
                    try { File.Delete(loadPath); } catch { }
                }
            }

            return 0; // This means successful
        }

        /// <summary>
        /// Compresses file-size of a PDF file
        /// </summary>
        /// <param name="source">Path to the source file</param>
        /// <param name="target">Path to the target (output) file</param>
        /// <param name="conversionOptions">Options parsed from the commandline tool</param>
        /// <returns></returns>
        public static object CompressPdf(string source, string target, IDictionary<string, object> conversionOptions)
        {
            var file = Path.GetFileNameWithoutExtension(source);
            var outputFile = GetUniqueFilename(target + file + ".pdf");

            DocumentCore.SetLicense(DocLicense);

            try
            {
                DocumentCore dc = DocumentCore.Load(source);
                // PDF output from DocumentCore with compression switched on. The source is
                // reloaded and saved again, not edited in place.
                dc.Save(outputFile, new PdfSaveOptions()
                {
                    Compression = true,
                });
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0} Exception caught.", e);
                return 1337; // This is an error
            }

            return 0; // This means successful
        }

        /// <summary>
        /// Converts a PDF file to a PDF/A  standardized format
        /// </summary>
        /// <param name="source">Path to the source file</param>
        /// <param name="target">Path to the target (output) file</param>
        /// <param name="conversionOptions">Options parsed from the commandline tool</param>
        /// <returns></returns>
        public static object PDFtoPDFA(string source, string target, IDictionary<string, object> conversionOptions)
        {
            var file = Path.GetFileNameWithoutExtension(source);
            var outputFile = GetUniqueFilename(target + file + ".pdf");

            DocumentCore.SetLicense(DocLicense);

            // Apply additional options from the commandline processor
            var validation = conversionOptions["pdfa_validation"].ToString();

            try
            {
                DocumentCore dc = DocumentCore.Load(source);
                PdfCompliance compliance = PdfCompliance.None;
                if (validation == "pdfa1a")
                {
                    compliance = PdfCompliance.PDF_A1a;
                }
                if (validation == "pdfa1b")
                {
                    compliance = PdfCompliance.PDF_A1b;
                }
                if (validation == "pdfa2a")
                {
                    compliance = PdfCompliance.PDF_A2a;
                }
                if (validation == "pdfa2b")
                {
                    compliance = PdfCompliance.PDF_A2b;
                }
                if (validation == "pdfa2u")
                {
                    compliance = PdfCompliance.PDF_A2u;
                }
                if (validation == "pdfa3a")
                {
                    compliance = PdfCompliance.PDF_A3a;
                }
                if (validation == "pdfa3b")
                {
                    compliance = PdfCompliance.PDF_A3b;
                }
                if (validation == "pdfa3u")
                {
                    compliance = PdfCompliance.PDF_A3u;
                }

                PdfSaveOptions saveOptions = new PdfSaveOptions()
                {
                    Compliance = compliance,
                };
                dc.Save(outputFile, saveOptions);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0} Exception caught.", e);
                return 1337; // This is an error
            }

            return 0; // This means successful
        }

        /// <summary>
        /// Protects a PDF with an open-password, an owner password, permission flags and
        /// an encryption grade.  Options arrive from the host as "true"/"false" strings.
        /// </summary>
        public static object ProtectPDF(string source, string target, IDictionary<string, object> conversionOptions)
        {
            var file = Path.GetFileNameWithoutExtension(source);
            var outputFile = GetUniqueFilename(target + file + ".pdf");

            var pdfDocument = PdfReader.Open(source);
            PdfSecuritySettings securitySettings = pdfDocument.SecuritySettings;

            // User password = password to open the document; owner password defaults to it.
            // An empty user password keeps the file openable without one while the owner
            // password still guards the permissions.
            var userPassword = conversionOptions["user_password"].ToString();
            var ownerPassword = conversionOptions["owner_password"].ToString();
            // An empty user password is never set, so the file opens without a password. The owner
            // password then falls back to the empty user password as well.
            if (userPassword != "")
            {
                securitySettings.UserPassword = userPassword;
            }
            securitySettings.OwnerPassword = ownerPassword != "" ? ownerPassword : userPassword;

            // AES-128 when "aes128" is asked for explicitly, the V5 (AES-256) handler otherwise.
            var encryption = conversionOptions.TryGetValue("encryption", out var encOpt) && encOpt != null
                ? encOpt.ToString() : "";
            // Only "aes128" (case ignored) picks V4 with AES. Any other value, including a missing
            // one, picks V5.
            var encryptionLevel = string.Equals(encryption, "aes128", StringComparison.OrdinalIgnoreCase)
                ? PdfDefaultEncryption.V4UsingAES
                : PdfDefaultEncryption.V5;
            pdfDocument.SecurityHandler.SetEncryption(encryptionLevel);

            // Permissions: an omitted option allows the action.
            var allowPrinting = OptFlag(conversionOptions, "allow_printing", true);
            var allowCopying = OptFlag(conversionOptions, "allow_copying", true);
            var allowModification = OptFlag(conversionOptions, "allow_modification", true);

            securitySettings.PermitPrint = allowPrinting;
            // Full-quality printing can only be allowed when printing itself is allowed. For
            // example, allow_printing=false forces it to false whatever its own option says.
            securitySettings.PermitFullQualityPrint = allowPrinting && OptFlag(conversionOptions, "allow_high_quality_printing", true);
            securitySettings.PermitExtractContent = allowCopying;
            securitySettings.PermitModifyDocument = allowModification;
            // Annotations, form filling and assembly default to the modification setting when
            // their own option is omitted. An explicit option for any of them overrides that
            // default.
            securitySettings.PermitAnnotations = OptFlag(conversionOptions, "allow_annotations", allowModification);
            securitySettings.PermitFormsFill = OptFlag(conversionOptions, "allow_form_filling", allowModification);
            securitySettings.PermitAssembleDocument = OptFlag(conversionOptions, "allow_assembly", allowModification);

            pdfDocument.Save(outputFile);

            // a swallowed save must never be reported as success
            if (!File.Exists(outputFile) || new FileInfo(outputFile).Length == 0)
            {
                throw new InvalidOperationException("Protect produced no output for " + file);
            }
            return 0; // This means successful
        }

        /// <summary>
        /// Removes the given rectangular regions (normalized 0..1 coordinates per page,
        /// options key "redactions": JSON array of {page x0 y0 x1 y1}) by blacking the
        /// areas out in the rendered pages and rebuilding each redacted page as an image.
        ///
        /// PdfSharp can neither delete glyphs nor paint an opaque cover, so nothing of the
        /// original page survives in a redacted page's content stream.  The cost is text
        /// selectability on redacted pages.  Untouched pages are copied unchanged.
        /// </summary>
        public static object RedactPDF(string source, string target, IDictionary<string, object> conversionOptions)
        {
            var file = Path.GetFileNameWithoutExtension(source);
            var outputFile = GetUniqueFilename(target + file + ".pdf");

            // "redactions" must be a JSON array. A JSON value that is not an array, or an entry
            // missing a property, throws during parsing.
            var redactionsJson = OptString(conversionOptions, "redactions", "");
            if (redactionsJson == "")
            {
                throw new InvalidOperationException("Redact needs at least one area to remove");
            }

            // Regions per 0-based page index, the same numbering PdfFocus and every UI use.
            var regions = new Dictionary<int, List<double[]>>();
            using (JsonDocument redactionsDoc = JsonDocument.Parse(redactionsJson))
            {
                foreach (JsonElement spec in redactionsDoc.RootElement.EnumerateArray())
                {
                    var page = spec.GetProperty("page").GetInt32();
                    var x0 = spec.GetProperty("x0").GetDouble();
                    var y0 = spec.GetProperty("y0").GetDouble();
                    var x1 = spec.GetProperty("x1").GetDouble();
                    var y1 = spec.GetProperty("y1").GetDouble();
                    // Several entries for the same page add up in one list. Page indexes outside
                    // the document are collected here but never reach the page loop.
                    if (!regions.ContainsKey(page))
                    {
                        regions[page] = new List<double[]>();
                    }
                    // Corners are normalized to left, top, right, bottom, so the order in which
                    // they were given does not matter. For example, x0=0.8 and x1=0.2 are stored
                    // as 0.2 and 0.8.
                    regions[page].Add(new[] { Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1) });
                }
            }
            // An empty array "[]" passes the string check above but contains no region. It is
            // rejected here.
            if (regions.Count == 0)
            {
                throw new InvalidOperationException("Redact needs at least one area to remove");
            }

            // The whole file goes into memory first, so that both the renderer and the
            // PdfSharp reader work from the same bytes.
            var sourceBytes = File.ReadAllBytes(source);

            var pdfFocus = new PdfFocus();
            PdfFocus.SetLicense(PdfLicense);
            pdfFocus.OpenPdf(sourceBytes);
            if (pdfFocus.PageCount == 0)
            {
                throw new InvalidOperationException("Could not open " + file);
            }

            using (MemoryStream sourceStream = new MemoryStream(sourceBytes))
            {
                // Import mode is needed so pages from src can be added to the new document
                // unchanged.
                PdfDocument src = PdfReader.Open(sourceStream, PdfDocumentOpenMode.Import);
                PdfDocument output = new PdfDocument();
                var redactedPages = 0;

                for (int pageIndex = 0; pageIndex < src.PageCount; pageIndex++)
                {
                    if (!regions.TryGetValue(pageIndex, out List<double[]> pageRegions))
                    {
                        output.AddPage(src.Pages[pageIndex]);
                        continue;
                    }

                    Progress.Report(pageIndex + 1, src.PageCount, "redact");
                    // The page is rendered at 300 dpi. A Letter page of 8.5 inches therefore
                    // becomes 2550 px wide, and a region of 0.2 to 0.8 covers pixels 510 to 2040.
                    pdfFocus.ImageOptions.Dpi = 300;
                    pdfFocus.ImageOptions.PageIndex = pageIndex;
                    using (SKBitmap bitmap = pdfFocus.ToSKBitmap())
                    {
                        if (bitmap == null)
                        {
                            throw new InvalidOperationException("Could not render page " + (pageIndex + 1) + " for redaction");
                        }

                        using (SKCanvas canvas = new SKCanvas(bitmap))
                        using (SKPaint blackout = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill })
                        {
                            foreach (double[] region in pageRegions)
                            {
                                // Normalized coordinates are scaled by the bitmap size, not by the
                                // PDF points. This keeps the boxes correct at any dpi.
                                canvas.DrawRect(
                                    new SKRect((float)(region[0] * bitmap.Width), (float)(region[1] * bitmap.Height),
                                               (float)(region[2] * bitmap.Width), (float)(region[3] * bitmap.Height)),
                                    blackout);
                            }
                            canvas.Flush();
                        }

                        // The covered glyphs never reach the encoder.
                        using (SKImage image = SKImage.FromBitmap(bitmap))
                        using (SKData encoded = image.Encode(SKEncodedImageFormat.Png, 100))
                        {
                            byte[] pagePng = encoded.ToArray();
                            PdfPage newPage = output.AddPage();
                            // The image page keeps the original page size, and the image is
                            // stretched over the whole page.
                            newPage.Width = src.Pages[pageIndex].Width;
                            newPage.Height = src.Pages[pageIndex].Height;
                            using (XGraphics gfx = XGraphics.FromPdfPage(newPage))
                            using (MemoryStream imageStream = new MemoryStream(pagePng))
                            {
                                XImage xImage = XImage.FromStream(imageStream);
                                gfx.DrawImage(xImage, 0, 0, newPage.Width.Point, newPage.Height.Point);
                            }
                        }
                        redactedPages++;
                    }
                }

                output.Save(outputFile);
            }

            // a swallowed save must never be reported as success
            if (!File.Exists(outputFile) || new FileInfo(outputFile).Length == 0)
            {
                throw new InvalidOperationException("Redact produced no output for " + file);
            }
            return 0; // This means successful
        }

        /// <summary>
        /// Decrypts a PDF with its current password (options key "user_password") and
        /// saves it without any encryption.  A missing password is tried as the empty one.
        /// </summary>
        public static object UnlockPDF(string source, string target, IDictionary<string, object> conversionOptions)
        {
            var file = Path.GetFileNameWithoutExtension(source);
            var outputFile = GetUniqueFilename(target + file + ".pdf");

            string password = conversionOptions.TryGetValue("user_password", out var pw) && pw != null ? pw.ToString() : "";

            PdfDocument pdfDocument;
            try
            {
                // Modify mode opens the document for writing, so it can be saved again without
                // encryption. A wrong or missing password shows up as PdfReaderException.
                pdfDocument = PdfReader.Open(source, password, PdfDocumentOpenMode.Modify);
            }
            catch (PdfReaderException e)
            {
                throw new InvalidOperationException("Could not open " + file + ": the password is missing or incorrect (" + e.Message + ")");
            }

            // Encryption is switched off and the passwords are reset before saving, so the saved
            // file opens without any password.
            pdfDocument.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
            pdfDocument.Save(outputFile);

            // a swallowed save must never be reported as success
            if (!File.Exists(outputFile) || new FileInfo(outputFile).Length == 0)
            {
                throw new InvalidOperationException("Unlock produced no output for " + file);
            }
            return 0; // This means successful
        }

        /// <summary>
        /// Adds an invisible text layer to a scanned PDF by OCR (options key
        /// "tesseract_path": absolute path to the Tesseract binary; "ocr_language":
        /// the recognition language, default eng; "tessdata_path": where the trained
        /// data for that language lives).
        ///
        /// Pipeline: PdfFocus renders each page to a PNG, Tesseract turns those pages
        /// into a searchable PDF (its "pdf" output mode), and that PDF is what gets saved.
        /// </summary>
        public static object SearchablePdf(string source, string target, IDictionary<string, object> conversionOptions)
        {
            var file = Path.GetFileNameWithoutExtension(source);

            var tesseractPath = conversionOptions.TryGetValue("tesseract_path", out var tp) && tp != null ? tp.ToString() : "";
            // The binary is checked before any rendering or temporary folder, so a missing OCR
            // setup fails fast.
            if (tesseractPath == "" || !File.Exists(tesseractPath))
            {
                throw new InvalidOperationException("OCR is not available: the Tesseract binary was not found at '" + tesseractPath + "'");
            }
            var language = conversionOptions.TryGetValue("ocr_language", out var lg) && lg != null && lg.ToString() != "" ? lg.ToString() : "eng";

            var pdfFocus = new PdfFocus();
            PdfFocus.SetLicense(PdfLicense);
            pdfFocus.OpenPdf(source);

            if (pdfFocus.PageCount == 0)
            {
                return NoReadablePages();
            }

            // 300 dpi PNG pages for the recognition.
            pdfFocus.ImageOptions.ImageFormat = CImageOptions.ImageFormats.Png;
            pdfFocus.ImageOptions.Dpi = 300;

            // A fresh GUID-named folder keeps parallel runs apart. It is always deleted in the
            // finally block, whether or not the OCR succeeded.
            var workDir = Path.Combine(Path.GetTempPath(), "qg-ocr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDir);
            try
            {
                Progress.Report(0, pdfFocus.PageCount, "render");
                // A non-zero code, a null list and an empty list are all treated as failures to
                // rasterize.
                if (pdfFocus.ToImages(workDir, "page", out string[] pages) != 0 || pages == null || pages.Length == 0)
                {
                    throw new InvalidOperationException("Could not rasterise " + file + " for OCR");
                }
                // Tesseract reads the page list from a text file.  Ordered by page number:
                // the renderer's own listing order is not part of its contract.
                Array.Sort(pages, (a, b) => PageIndexOf(a).CompareTo(PageIndexOf(b)));
                Progress.Report(pages.Length, pages.Length, "render");
                var imageList = Path.Combine(workDir, "images.txt");
                // One path per line, in page order. Tesseract processes the pages in this order.
                File.WriteAllLines(imageList, pages);

                var searchableBase = Path.Combine(workDir, "ocr");
                // Tesseract adds ".pdf" itself to the output base, which is why the result is
                // looked for as "ocr.pdf".
                RunTesseract(tesseractPath, imageList, searchableBase, language, conversionOptions, pages.Length);

                var searchablePdf = searchableBase + ".pdf";
                if (!File.Exists(searchablePdf) || new FileInfo(searchablePdf).Length == 0)
                {
                    throw new InvalidOperationException("OCR produced no output for " + file);
                }

                // The output name gets the "-searchable" suffix. It is resolved only after the OCR
                // succeeded, so a failed run takes no name.
                var outputFile = GetUniqueFilename(target + file + "-searchable.pdf");
                File.Copy(searchablePdf, outputFile);
                return 0;
            }
            finally
            {
                try { Directory.Delete(workDir, true); } catch (Exception) { }
            }
        }

        /// <summary>
        /// One rendered page reported by Tesseract ("Page 3" on its stderr); -1 when
        /// the line is something else.
        /// </summary>
        private static int TesseractPageOf(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return -1;
            }
            // Only lines that begin with "Page" followed by digits count, with leading spaces
            // allowed. For example, "Page 3" gives 3, while "Pages" or "page 3" give -1.
            var match = Regex.Match(line, @"^\s*Page\s+(\d+)");
            return match.Success && int.TryParse(match.Groups[1].Value, out int n) ? n : -1;
        }

        /// <summary>
        /// The 1-based page a PdfFocus image file belongs to, taken from its trailing
        /// digits (page_01.png, image-028.png, ...).
        /// </summary>
        private static int PageIndexOf(string path)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            var end = name.Length;
            while (end > 0 && char.IsDigit(name[end - 1])) end--;
            // A name without trailing digits gives an empty string. That fails to parse and yields
            // 0, so such files sort first.
            return int.TryParse(name.Substring(end), out int n) ? n : 0;
        }

        private static void RunTesseract(string exe, string image, string outBase, string language, IDictionary<string, object> options, int pageCount)
        {
            var psi = new ProcessStartInfo(exe);
            // ArgumentList passes each argument separately, so paths containing spaces need no
            // quoting.
            psi.ArgumentList.Add(image);
            psi.ArgumentList.Add(outBase);
            psi.ArgumentList.Add("-l");
            psi.ArgumentList.Add(language);
            psi.ArgumentList.Add("pdf");
            if (options.TryGetValue("tessdata_path", out var tdp) && tdp != null && tdp.ToString() != "")
            {
                // TESSDATA_PREFIX is set only for the child process. It tells Tesseract where to
                // find the language data.
                psi.Environment["TESSDATA_PREFIX"] = tdp.ToString();
            }
            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = true;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;

            using (var process = Process.Start(psi))
            {
                // Tesseract reports one "Page N" line per rendered page on stderr, so the
                // running OCR itself can say how far it got.
                var stderr = new System.Text.StringBuilder();
                string errorLine;
                // stderr is read to its end before WaitForExit. This keeps Tesseract from blocking
                // on a full pipe, and it drives the progress reports as the pages finish.
                while ((errorLine = process.StandardError.ReadLine()) != null)
                {
                    stderr.AppendLine(errorLine);
                    int page = TesseractPageOf(errorLine);
                    if (page >= 0)
                    {
                        // The page number from Tesseract is passed on as page + 1.
                        Progress.Report(page + 1, pageCount, "ocr");
                    }
                }
                var error = stderr.ToString();
                process.WaitForExit();
                // A non-zero exit is reported together with all of stderr, so the Tesseract
                // diagnostics reach the user.
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("Tesseract failed on " + Path.GetFileName(image) + ": " + error.Trim());
                }
            }
        }
        /// <summary>
        /// An additional string option; empty or missing values fall back.
        /// </summary>
        private static string OptString(IDictionary<string, object> options, string key, string fallback)
        {
            if (options == null || !options.TryGetValue(key, out var value) || value == null)
            {
                return fallback;
            }
            var text = value.ToString();
            // An empty string counts as missing, so "" also returns the fallback.
            return string.IsNullOrEmpty(text) ? fallback : text;
        }

        /// <summary>
        /// Reads an additional "true"/"false" string option from the host; anything else
        /// (or a missing key) yields the fallback.
        /// </summary>
        private static bool OptFlag(IDictionary<string, object> options, string key, bool fallback)
        {
            if (options == null || !options.TryGetValue(key, out var value) || value == null)
            {
                return fallback;
            }
            string text = value.ToString();
            if (string.IsNullOrEmpty(text))
            {
                return fallback;
            }
            // Only "false" (case ignored) gives false. Every other non-empty text, such as "no" or
            // "0", gives true.
            return !string.Equals(text, "false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This function takes a fullpath of the file and ensures the name is unique
        /// https://stackoverflow.com/a/21734908/12263238
        /// </summary>
        /// <param name="fullPath">Full path of the file e.g. /home/user/someFile.png</param>
        /// <returns>Filepath which doesnt exist within the directory</returns>
        public static string GetUniqueFilename(string fullPath)
        {
            // A relative path is resolved against the current directory, so the returned path is
            // always absolute.
            if (!Path.IsPathRooted(fullPath))
                fullPath = Path.GetFullPath(fullPath);

            // Only proceed if the file already exists - otherwise the name is unique
            if (File.Exists(fullPath))
            {
                // Extract file name
                string filename = Path.GetFileName(fullPath);

                // Extract the directory name e.g. /home/user/
                /* the filename is at the end */
                string location = fullPath.Substring(0, fullPath.Length - filename.Length);

                // Extract file name/extension
                string name = Path.GetFileNameWithoutExtension(fullPath);
                // Only the last extension is split off. For example, "a.tar.gz" becomes "a.tar
                // (1).gz".
                string ext = Path.GetExtension(fullPath);

                // Loop until we have a unique filename
                int n = 1;
                do
                {
                    // Create new filename
                    fullPath = Path.Combine(location, String.Format("{0} ({1}){2}", name, n++, ext));
                }
                while (File.Exists(fullPath)); // Check if this file exists
            }

            return fullPath;
        }
        #endregion
    }
}

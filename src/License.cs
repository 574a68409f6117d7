using System;
using System.Reflection;
using System.Text;

namespace QGDocument;

/// <summary>
/// SautinSoft license resolution. Reading order is:
///   1. SAUTINSOFT_PDFFOCUS_LICENSE / SAUTINSOFT_DOCUMENT_LICENSE   (env var)
///   2. PdfFocusLicenseObf / DocumentLicenseObf                      (obfuscated assembly metadata)
///   3. PdfFocusFallback / DocumentFallback                          (dev fallback, below)
/// Encoding for (2): base64(bytes ^ SaltBytes). This is reversible obfuscation, NOT
/// encryption — it only defeats trivial metadata-reading scanners.
/// </summary>
internal static class License
{
    /// <summary>
    /// Dev fallbacks — NOT real licences. Used only when the env var and the obfuscated
    /// assembly metadata are both unset or unusable; SautinSoft runs them as TRIAL.
    /// </summary>
    public const string PdfFocusFallback = "PDFFOCUS_LICENSE_PLACEHOLDER";
    /// <summary>
    /// IsDevFallback matches either constant, so swapping the two between products would still be
    /// caught by the check.
    /// </summary>
    public const string DocumentFallback = "DOCUMENT_LICENSE_PLACEHOLDER";

    /// <summary>
    /// Reversibility salt.
    /// </summary>
    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");

    /// <summary>
    /// Resolve the PdfFocus license: SAUTINSOFT_PDFFOCUS_LICENSE env var, then the
    /// PdfFocusLicenseObf obfuscated build metadata, then the dev fallback.
    /// </summary>
    public static string PdfFocus => Resolve("SAUTINSOFT_PDFFOCUS_LICENSE", "PdfFocusLicenseObf", PdfFocusFallback);

    /// <summary>
    /// SautinSoft Document license. Same resolution order as <see cref="PdfFocus"/>.
    /// </summary>
    public static string Document => Resolve("SAUTINSOFT_DOCUMENT_LICENSE", "DocumentLicenseObf", DocumentFallback);

    /// <summary>
    /// True when the resolved licence is one of the dev fallbacks rather than a real
    /// injected licence — used by the build-time license check (see Program.cs
    /// `--license-check`).
    /// </summary>
    public static bool IsDevFallback(string license) =>
        license == PdfFocusFallback || license == DocumentFallback;

    /// <summary>
    /// Common resolver.
    /// 1. Process env var.
    /// 2. Obfuscated assembly metadata `metadataKey` — base64-decoded then XOR-unwrapped.
    ///    Encoding: base64(licence_bytes ^ SaltBytes).
    /// 3. Dev fallback.
    /// </summary>
    private static string Resolve(string envVar, string metadataKey, string fallback)
    {
        // An environment variable takes priority over anything built into the assembly, so a
        // licence can be overridden without rebuilding. An empty variable counts as unset.
        var env = Environment.GetEnvironmentVariable(envVar);
        if (!string.IsNullOrEmpty(env))
        {
            return env;
        }

        var asm = Assembly.GetExecutingAssembly();
        // Only the first matching key that decodes to non-empty text is used. A later attribute
        // with the same key is consulted only if an earlier one fails to decode.
        foreach (var m in asm.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (m.Key == metadataKey && !string.IsNullOrEmpty(m.Value))
            {
                var deob = Deobfuscate(m.Value!);
                if (!string.IsNullOrEmpty(deob))
                {
                    return deob;
                }

                // Deobfuscation failed (malformed base64 or empty output).
                // Fall through silently — the dev fallback below will cover it.
            }
        }

        // The fallback is returned rather than null, so callers always receive a non-empty string
        // as long as the constants are non-empty.
        return fallback;
    }

    /// <summary>
    /// Decode base64 + XOR with Salt. Pure symmetric — same transform
    /// encodes and decodes.
    /// </summary>
    private static string Deobfuscate(string b64)
    {
        try
        {
            // Malformed base64 throws FormatException here. The catch turns that into "", which
            // Resolve treats as a failed decode.
            var data = Convert.FromBase64String(b64);
            for (int i = 0; i < data.Length; i++)
            {
                // The salt repeats cyclically: byte i is XORed with Salt[i mod length]. For
                // example, with a 16-byte salt, byte 17 uses salt byte 1. Applying the transform
                // twice restores the input.
                data[i] ^= Salt[i % Salt.Length];
            }

            // Invalid UTF-8 after unwrapping does not throw; it yields replacement characters, so
            // a wrong salt gives a non-empty but unusable licence.
            return Encoding.UTF8.GetString(data);
        }
        catch
        {
            return "";
        }
    }
}

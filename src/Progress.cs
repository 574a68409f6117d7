using System;
using System.Text.Json;

namespace QGDocument;

/// <summary>
/// Per-page progress reporting as NDJSON frames on stdout.
/// </summary>
internal static class Progress
{
    /// <summary>Reports page <paramref name="current"/> of <paramref name="total"/> as an NDJSON
    /// progress frame on stdout. Must never throw — a hiccup writing a frame must not abort the run.</summary>
    public static void Report(int current, int total, string stage)
    {
        try
        {
            var frame = new ProgressFrame
            {
                Progress = new ProgressBody { Current = current, Total = total, Stage = stage },
            };
            Console.Out.Write(JsonSerializer.Serialize(frame, QgJson.Default.ProgressFrame));
            // Write a bare LF rather than WriteLine so every NDJSON frame ends the same way on
            // every platform.
            Console.Out.Write('\n');
            // Flush each frame so the reading process sees progress while a page-long operation is
            // still running.
            Console.Out.Flush();
        }
        catch (Exception)
        {
        }
    }
}

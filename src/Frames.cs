namespace QGDocument;

/// <summary>The final frame of a finished run: the operation's result code.</summary>
internal sealed class ConvertResult
{
    public int Result { get; set; }
    public string State { get; set; } = "";
}

/// <summary>The final frame of a failed run: the exception's message.</summary>
internal sealed class ConvertError
{
    public string Error { get; set; } = "";
    public string State { get; set; } = "";
}

/// <summary>One NDJSON progress frame.</summary>
internal sealed class ProgressFrame
{
    public ProgressBody Progress { get; set; } = new();
}

internal sealed class ProgressBody
{
    public int Current { get; set; }
    public int Total { get; set; }
    public string Stage { get; set; } = "";
}

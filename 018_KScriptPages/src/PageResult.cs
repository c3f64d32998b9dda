namespace KScript.Pages;

/// <summary>What a request is answered with: the status, the content type, the body (text, raw bytes, or a file to stream), and the headers and cookies to send.</summary>
public sealed class PageResult
{
    public int Status { get; set; } = 200;
    public string ContentType { get; set; } = "text/html; charset=utf-8";
    public string Body { get; set; } = string.Empty;
    /// <summary>Raw bytes sent instead of <see cref="Body"/> when set.</summary>
    public byte[]? BodyBytes { get; set; }
    /// <summary>A file on disk streamed instead of a body.</summary>
    public string? FilePath { get; set; }
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Set-Cookie values, one per cookie.</summary>
    public List<string> Cookies { get; } = new();
}

/// <summary>Thrown while a page renders to end the render and answer with <see cref="Result"/> instead.</summary>
public sealed class PageResponseSignal(PageResult result) : Exception("The page answered early.")
{
    public PageResult Result { get; } = result;
}

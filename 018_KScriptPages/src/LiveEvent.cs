namespace KScript.Pages;

/// <summary>One live post from the browser: the block it is for, the signed state the block last rendered with, the handler to run with its signed arguments, and the values bound form controls sent.</summary>
public sealed class LiveEvent
{
    /// <summary>The id of the live block the post is for.</summary>
    public string BlockId { get; set; } = string.Empty;
    /// <summary>The enclosing live blocks, outermost first: each block's id and its signed state.</summary>
    public List<(string, string)> Parents { get; set; } = new();
    /// <summary>The block's state, once its proof is verified.</summary>
    public Dictionary<string, object?> State { get; set; } = new(StringComparer.Ordinal);
    /// <summary>The signed state the block last rendered with.</summary>
    public string? StateToken { get; set; }
    /// <summary>The index of the handler to run; -1 for none (only bindings), -2 for a component becoming live.</summary>
    public int Handler { get; set; } = -1;
    /// <summary>The handler's arguments, once verified.</summary>
    public Dictionary<string, object?> Args { get; set; } = new(StringComparer.Ordinal);
    /// <summary>The signed arguments of the handler.</summary>
    public string? ArgsToken { get; set; }
    /// <summary>The values of bound form controls, by binding name.</summary>
    public Dictionary<string, object?> Binds { get; set; } = new(StringComparer.Ordinal);
    /// <summary>The browser event's own fields ($event in a handler).</summary>
    public Dictionary<string, object?> Event { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Files uploaded with the post, by input name.</summary>
    public Dictionary<string, object?>? Files { get; set; }
    /// <summary>The block's new HTML, once rendered.</summary>
    public string? Output { get; set; }
}

/// <summary>The live post no longer fits the page: its proof, block or session is gone. The browser gets 409 and reloads.</summary>
public sealed class LiveExpiredException : Exception
{
    public LiveExpiredException() : base("This page has changed since it was opened. Reload the page to continue.") { }
}

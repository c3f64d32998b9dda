using KScript.Language.Analysis;

namespace KScript.Language.Agents;

/// <summary>
/// One symbol an agent might want: a fn, type, model, enum or constant, with everything readable
/// off its declaration (signature, doc comment and doc tags) and the calls it makes.
/// </summary>
public sealed class AgentSymbol
{
    /// <summary>
    /// One of "fn", "type", "model", "enum" or "const", as SymbolsOf assigns it. Index counts "fn"
    /// apart from the rest.
    /// </summary>
    public string Kind = null!;
    public string Name = null!;
    public string Signature = null!;
    public string? Summary;
    public string? Example;
    public bool Deprecated;
    public IReadOnlyList<string> Prefer = Array.Empty<string>();
    public IReadOnlyList<string> Avoid = Array.Empty<string>();
    public IReadOnlyList<string> Pitfalls = Array.Empty<string>();
    public IReadOnlyList<string> Calls = Array.Empty<string>();

    /// <summary>The calls' defining files (relative to the project) with their fn names, for linking.</summary>
    public (string File, string Name)[] CallTargets = Array.Empty<(string, string)>();
    /// <summary>
    /// Errors the fn lets escape; always empty for anything but a fn.
    /// </summary>
    public IReadOnlyList<string> Throws = Array.Empty<string>();

    /// <summary>The callers within the project, as the index will say them (@name).</summary>
    public List<string> CalledBy = new();
    public string File = null!;
    /// <summary>
    /// One-based line of the declaration.
    /// </summary>
    public int Line;
}

/// <summary>
/// A project's generated-documentation picture: its packages, its code and its scripts.
/// </summary>
public sealed class AgentProject
{
    public string Root = null!;
    public string Name = null!;
    /// <summary>
    /// Always "xml" or "kscript"; Read maps everything else to "kscript".
    /// </summary>
    public string Format = null!;

    /// <summary>Whether the project's scripts are written as XML.</summary>
    public bool IsXml => Format == "xml";

    /// <summary>The packages to document, KScript.Core first and the rest in name order.</summary>
    public List<string> Packages = [];

    public List<AgentSymbol> Symbols = [];
    public List<string> Scripts = [];
    /// <summary>
    /// Counts of test files and pages; their paths are not kept.
    /// </summary>
    public int Tests;
    public int Pages;
    public string? Main;

    /// <summary>'kscript routes' as text, when the project declares any.</summary>
    public string? Routes;

    /// <summary>Human-curated markdown the generated output must keep, in order.</summary>
    public IReadOnlyList<string> Markdown = Array.Empty<string>();
}

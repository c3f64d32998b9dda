namespace KScript.Language.Agents
{
/// <summary>
/// The project that was indexed.
/// </summary>
public sealed class AgentProject
{
    /// <summary>The directory the project was found at.</summary>
    public string Root { get; init; }
    public string Name { get; init; }
    /// <summary>The declared packages; KScript.Core by default.</summary>
    public IReadOnlyList<string> Packages { get; init; } = new[] { "KScript.Core" };
    public int Tests { get; init; }
    public int Pages { get; init; }
    /// <summary>The language markup uses - `xml` for an XML project.</summary>
    public string Format { get; init; } = "kscript";
    /// <summary>
    /// Ordinal and case-sensitive: only the exact value `xml` counts.
    /// </summary>
    public bool IsXml => Format == "xml";
    /// <summary>The routes the project answers.</summary>
    public string Routes { get; init; }
    /// <summary>The entry script the project sets.</summary>
    public string Main { get; init; }
    /// <summary>
    /// Collections default to empty instead of null.
    /// </summary>
    public IReadOnlyList<AgentSymbol> Symbols { get; init; } = Array.Empty<AgentSymbol>();
    public IReadOnlyList<string> Scripts { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Markdown { get; init; } = Array.Empty<string>();
}
}

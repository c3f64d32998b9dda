namespace KScript.Language.Agents
{
/// <summary>
/// One symbol the language documents, flattened to the fields an agent needs.
/// </summary>
public sealed class AgentSymbol
{
    public string Kind { get; init; }
    public string Name { get; init; }
    public string Signature { get; init; }
    public string Summary { get; init; }
    public string Example { get; init; }
    public bool Deprecated { get; init; }
    /// <summary>
    /// These lists default to empty, so callers need not check for null unless one is set to null.
    /// </summary>
    public IReadOnlyList<string> Prefer { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Avoid { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Pitfalls { get; init; } = Array.Empty<string>();
    /// <summary>What this code calls.</summary>
    public IReadOnlyList<string> Calls { get; init; } = Array.Empty<string>();
    /// <summary>Callee name paired with the literal the callee was given.</summary>
    internal IReadOnlyList<(string Callee, string Literal)> CallTargets { get; init; } = Array.Empty<(string, string)>();
    /// <summary>Who calls this.</summary>
    public List<string> CalledBy { get; } = new();
    /// <summary>Exception names this function throws or propagates.</summary>
    public IReadOnlyList<string> Throws { get; init; } = Array.Empty<string>();
    /// <summary>Where the symbol is defined.</summary>
    public string File { get; init; }
    public int Line { get; init; }
}
}

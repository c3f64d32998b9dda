namespace KScript.Metadata;

/// <summary>Notes for an agent writing KScript with a workflow or function -- when to use it, what to pass, and the mistakes people make.</summary>
public sealed class AgentNotes
{
    /// <summary>
    /// Every note is optional; one left out stays null, not empty.
    /// </summary>
    public AgentNotes(string? llm = null, string? prefer = null, string? avoid = null, string? pitfall = null)
    {
        Llm = llm;
        Prefer = prefer;
        Avoid = avoid;
        Pitfall = pitfall;
    }

    /// <summary>When an agent should reach for it, and the one thing to remember.</summary>
    public string? Llm { get; }

    public string? Prefer { get; }
    public string? Avoid { get; }
    public string? Pitfall { get; }
}

namespace KScript.Syntax;

/// <summary>
/// A parameter declaration: a name, an optional type and default, their offsets
/// inside the declaration source, and optional OR-group membership.
/// <see cref="Optional"/> marks a &gt;=1 OR-group member: syntactically optional,
/// exactly one of the group must be given.
/// </summary>
public sealed class ParameterEntry
{
    public string Name { get; internal set; } = null!;
    /// <summary>
    /// This offset and the others are relative to the declaration source. Length measures that
    /// whole source, not this entry.
    /// </summary>
    public int NameStart { get; internal set; }
    public string? Type { get; internal set; }

    /// <summary>Offset of the type segment inside the declaration source; negative if unknown.</summary>
    public int TypeStart { get; internal set; } = -1;

    /// <summary>
    /// Null when no default is written; DefaultStart then stays -1.
    /// </summary>
    public string? Default { get; internal set; }

    /// <summary>Offset of the default segment inside the declaration source; negative if not declared.</summary>
    public int DefaultStart { get; internal set; } = -1;

    /// <summary>
    /// Optional does not let the argument be dropped freely: exactly one member of its OR-group
    /// must still receive one.
    /// </summary>
    public bool Optional { get; internal set; }

    /// <summary>Start offset of the declaration (the name segment) inside the declaration source.</summary>
    public int Start { get; internal set; }

    /// <summary>Length of the declaration source the offsets were measured on.</summary>
    public int Length { get; internal set; }

    /// <summary>OR-group id: ≥0 when this parameter is one member of a group (exactly one member must receive an argument at a call).</summary>
    public int Group { get; internal set; } = -1;

    /// <summary>Member of an OR-group.</summary>
    public bool InGroup => Group >= 0;

    /// <summary>OR-group membership makes every member syntactically optional.</summary>
    public bool GroupOptional { get; internal set; }

    /// <summary>Documentation-only flag: all members of the OR-group share the same type constraint.</summary>
    public bool GroupSharesType { get; internal set; }
}

/// <summary>
/// A structural problem in a parameter declaration; positioned so the grammar-level
/// analyzer can report it.
/// </summary>
/// <param name="Start">Offset of the offending part within the parameter declaration.</param>
public sealed record ParameterProblem(int Start, int Length, string Message);

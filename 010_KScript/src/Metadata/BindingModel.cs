namespace KScript.Metadata;

/// <summary>One way a call's parameter can be filled in.</summary>
public sealed record BindingSlot(
    string Name,
    bool Required,
    bool Variadic = false,
    IReadOnlyCollection<string>? Values = null,
    string? RawText = null)
{
    /// <summary>Where a value must be named.</summary>
    public bool NamedOnly { get; init; }

    /// <summary>Where a value may only go by position.</summary>
    public bool PositionalOnly { get; init; }

    /// <summary>True when the parameter may be given as one of a fixed set of words.</summary>
    public bool IsEnum => Values is { Count: > 0 };

    /// <summary>The caller's word where it is one this parameter takes; null otherwise.</summary>
    public string? Match(string word) => IsEnum
        ? Values!.FirstOrDefault(v => string.Equals(v, word.Trim(), StringComparison.OrdinalIgnoreCase))
        : RawText is not null && (RawText == "handle" || !word.StartsWith('@')) ? word : null;

    /// <summary>
    /// A parameter in a group is never required and may only be named; optional or variadic ones
    /// are not required either. An empty value list becomes null, so IsEnum stays false.
    /// </summary>
    public static BindingSlot From(ParameterInfo p) => new(p.Name, !p.Optional && !p.Variadic && !p.InGroup, p.Variadic, p.Values.Count > 0 ? p.Values : null, p.RawText)
    {
        NamedOnly = p.InGroup,
        PositionalOnly = p.PositionalOnly,
    };
}

/// <summary>What the caller wrote for one argument.</summary>
public readonly record struct ArgumentShape(
    ArgumentForm Form,
    string? Name = null,
    string? Word = null,
    bool Negated = false,
    bool AfterNamed = false)
{
    /// <summary>True when a bare word was written.</summary>
    public bool IsBare => Word is not null;
}

/// <summary>How one written argument relates to one slot, at one point of the walk.</summary>
public sealed record ArgumentBinding(int Argument, int Slot, int Position, BindingRole Role, string? Text = null);

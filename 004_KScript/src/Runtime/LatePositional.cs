using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// A positional argument written after a named one, carried as a value of its own
/// rather than parsed away, so the error can say what to do about it.
/// </summary>
public sealed class LatePositional
{
    /// <summary>
    /// Value may be null; it's kept as written for the error.
    /// </summary>
    public LatePositional(object? value) => Value = value;

    public object? Value { get; }
}

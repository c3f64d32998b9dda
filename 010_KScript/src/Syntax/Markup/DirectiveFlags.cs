using KScript.Syntax.Text;

namespace KScript.Syntax.Markup;

/// <summary>
/// The spelling of an option that's a yes/no one.
/// </summary>
/// <remarks>
/// A flag is a name on its own - written, it means true, and a <c>not</c>
/// in front means false. Everything else about one is a value, so a
/// directive's check, completions and hover can fold any other spelling of
/// it - <c>output: true</c> included.
/// </remarks>
public static class DirectiveFlags
{
    /// <summary>The flag a bool option is intended to be written as.</summary>
    // Against LiteralNode.Value, not the token nor the span.
    public static string? Spelling(ArgumentNode? argument)
    {
        // Only a named argument that isn't already a flag and holds a bool literal counts. "true"
        // gives the name, and anything else gives the name after not, so output: false gives "not
        // output".
        return argument is { Flag: false, Name: { } } && argument.Value is LiteralNode { Kind: LiteralKind.Bool } literal
            ? literal.Value == "true" ? argument.Name : "not " + argument.Name
            : null;
    }

    /// <summary>
    /// The diagnostic for writing one in its old form.
    /// </summary>
    public static string Message(ArgumentNode argument)
    {
        // Spelling has to answer for this argument, or the suggestion reads as empty.
        return $"'{argument.Name}' is a yes/no option, so write it as a flag: {Spelling(argument)}. A flag on its own means true, and not in front means false.";
    }

    /// <summary>
    /// What says an option that isn't a yes/no one needs a value.
    /// </summary>
    public static string NotAFlag(string name, string example)
    {
        // ("width", "width: 80") gives "width isn't a yes/no option, so it needs a value: width:
        // 80."
        return name + " isn't a yes/no option, so it needs a value: " + example + ".";
    }

    /// <summary>
    /// An option's shape from its description tables: its name, and the
    /// form it's written in.
    /// </summary>
    /// <remarks>
    /// The last place the description writes <c>name: </c> starts the
    /// example, which runs up to an <c>" is "</c> or <c>", or "</c>, without
    /// a single closing full stop.
    /// </remarks>
    public static string Example(string name, string description)
    {
        // The last mention is taken, so any earlier one in the description is passed over.
        var end = description.LastIndexOf(name + ": ", StringComparison.Ordinal);

        if (end < 0)
        {
            return name + ": …";
        }

        var example = description[end..];
        // An " is " ends the example before an ", or " is looked for, wherever each one falls.
        var delimiter = example.IndexOf(" is ", StringComparison.Ordinal);

        if (delimiter < 0)
        {
            delimiter = example.IndexOf(", or ", StringComparison.Ordinal);
        }

        example = delimiter < 0 ? example : example[..delimiter];

        // One closing full stop is dropped, but a run of two or more is kept whole: "width: 80."
        // gives "width: 80".
        return example.EndsWith('.') && !example.EndsWith("..", StringComparison.Ordinal)
            ? example[..^1]
            : example;
    }

    /// <summary>The range a flag diagnostic underlines - its name and value.</summary>
    public static TextSpan Span(ArgumentNode argument)
    {
        // Value must be set.
        return TextSpan.FromBounds(argument.NameSpan.Start, argument.Value.Span.End);
    }
}

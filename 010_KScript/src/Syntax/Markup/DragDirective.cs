using KScript.Syntax.Text;

namespace KScript.Syntax.Markup;

/// <summary>
/// The @drag(...) directive that makes an element draggable, like @focus and @key.
/// By default the element itself is dragged. A copy goes instead, leaving the
/// element where it is and dragging a ghost onto an @on-drop target.
///
/// Read checks every @drag(...) and reports a mistake where it is written: an
/// option @drag has no place for, a flag where a value is needed, an option
/// given twice, or value: and ghost: without copy.
/// </summary>
public static class DragDirective
{
    /// <summary>The attribute's name, as written: `@drag(...)`.</summary>
    public const string Attribute = "drag";

    /// <summary>One of the options @drag(...) takes.</summary>
    /// <param name="Type">string, bool, number or any: what it is set to.</param>
    /// <param name="Description">What it does, in one bare sentence.</param>
    public sealed record Option(string Name, string Type, string Description)
    {
        /// <summary>How the option is written: front, or scroll: for one that takes a value.</summary>
        public string Written => Type == "bool" ? Name : Name + ":";
    }

    /// <summary>
    /// The options @drag(...) takes: the element drags itself, optionally in
    /// front of the other draggable elements; a copy drags a ghost instead,
    /// leaving the element where it is, and carries what an @on-drop target reads.
    /// </summary>
    public static IReadOnlyList<Option> Options { get; } =
    [
        new("front", "bool", "Raise the element above the other @drag elements in its positioned parent. $event.z is the z-index it got."),
        new("scroll", "string", "The scrolling container (a CSS selector) that scrolls when the pointer nears its edges. Defaults to the nearest one."),
        new("skip", "string", "Presses on these (a CSS selector) belong to them, not to dragging. Fields, buttons, links and labels are always skipped."),
        new("threshold", "number", "How far, in pixels, the pointer moves before a press becomes a drag. Defaults to 4, so a click stays a click."),
        new("copy", "bool", "Drag a ghost copy instead of the element, to drop on an @on-drop target."),
        new("value", "any", "With copy: the value an @on-drop handler reads as $event.drag_value."),
        new("ghost", "string", "With copy: the classes of the ghost that follows the pointer. Defaults to the element's own."),
    ];

    /// <summary>The option with the given name, or null; a flag is matched the same way as a value.</summary>
    public static Option? Get(string name) => Options.FirstOrDefault(o => o.Name == name);

    /// <summary>What @drag(...) says: the options it was given and what is wrong with it.</summary>
    public sealed class Reading
    {
        /// <summary>What was written, next to the option each is for, in the order written.</summary>
        public List<(Option Option, ArgumentNode Node)> Values { get; } = [];

        /// <summary>What is wrong with it, each with the span it is about.</summary>
        public List<(TextSpan Span, string Message)> Problems { get; } = [];
    }

    /// <summary>Reads @drag(...)'s written options.</summary>
    public static Reading Read(string text)
    {
        // Null, empty or blank text gives a reading with no options and no problems.
        var reading = new Reading();
        if (string.IsNullOrWhiteSpace(text)) return reading;

        // Parse errors are reported before any option is judged. A shorthand error is reworded to
        // show @drag's own form, and other messages pass through as the parser wrote them.
        var result = ExpressionParser.ParseNamedArguments(text);
        foreach (var e in result.Errors)
            reading.Problems.Add((e.Span, e.Message.StartsWith("Expected a shorthand", StringComparison.Ordinal)
                ? "@drag takes named options and flags, such as @drag(front) or @drag(copy, value: $color)."
                : e.Message));
        // Any parse error ends the reading here, so options from a list that failed to parse are
        // never checked or reported.
        if (result.Errors.Count > 0) return reading;

        foreach (var argument in result.Nodes.OfType<ArgumentNode>())
        {
            // Names match exactly, case included, so Front is reported as an unknown option.
            var option = Get(argument.Name);
            // Checks run in order: unknown name, then flag misuse, then repeat. Only the first
            // written use of an option reaches Values; a later one is reported where its name is
            // written.
            if (option == null)
                reading.Problems.Add((argument.NameSpan, $"@drag has no {argument.Name}: option. It takes {string.Join(", ", Options.Select(o => o.Written))}."));
            else if (argument.Flag && option.Type != "bool")
                reading.Problems.Add((argument.Span, DirectiveFlags.NotAFlag(option.Name, option.Name + ": " + (option.Name == "scroll" ? "'.board'" : option.Name == "skip" ? "'.handle'" : option.Name == "threshold" ? "8" : option.Name == "ghost" ? "'card ghost'" : "$color"))));
            else if (reading.Values.Any(v => v.Option == option))
                reading.Problems.Add((argument.NameSpan, option.Name + ": is given twice."));
            else reading.Values.Add((option, argument));
        }

        // Copy is looked for after the whole list is read, so its place does not matter:
        // @drag(value: $c, copy) is accepted.
        var copying = reading.Values.Any(v => v.Option.Name == "copy");
        // Only accepted values are checked here, so value: written twice without copy gives one
        // twice report and one copy report.
        foreach (var (option, argument) in reading.Values)
            if (option.Name is "value" or "ghost" && !copying)
                reading.Problems.Add((argument.NameSpan, option.Name + ": goes with copy, which drags a ghost copy onto an @on-drop target."));

        return reading;
    }
}

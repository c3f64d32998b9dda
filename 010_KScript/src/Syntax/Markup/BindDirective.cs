using KScript.Metadata;
using KScript.Syntax.Text;

namespace KScript.Syntax.Markup;

/// <summary><para>@bind's directive block: the field it is bound to, and how it travels (`@bind($name, on: blur)`).</para></summary>
public static class BindDirective
{
    /// <summary><para>One option @bind accepts: its name, what it says, and what it takes.</para></summary>
    /// <param name="Name">The option's name as written.</param>
    /// <param name="Description">What the option does.</param>
    /// <param name="Choices">Null when it takes a free value (debounce: 300); otherwise the values it may take, the first one the default.</param>
    /// <param name="Flag">A yes/no option, written on its own (trim); everything else takes a value (on: blur, debounce: 300).</param>
    public sealed record Option(string Name, string Description, IReadOnlyList<string>? Choices, bool Flag = false)
    {
        /// <summary><para>What to write for it: the name alone for a flag, the name and `:` for one that takes a value.</para></summary>
        public string Written => Flag ? Name : Name + ":";
    }

    /// <summary><para>@bind and its options, in the order they are written.</para></summary>
    public static IReadOnlyList<Option> Options { get; } =
    [
        new Option("on", "When the value is sent: input (as you type, the default for text), change, blur (when focus leaves) or action (with the next action).", ["input", "change", "blur", "action"]),
        new Option("debounce", "Sends the value once typing has stopped for this long: debounce: 300ms.", null),
        new Option("as",  "Reads the value as this type before it reaches the field, and refuses one that isn't: as: int.",
            BasicTypes.Names(type => type.Bindable).ToArray()),
        new Option("trim", "Trims spaces from both ends on the way in: trim.", null, true),
    ];

    /// <summary><para>The directive block, read: each option the text gives and the value it gives it.</para></summary>
    public sealed class Reading
    {
        /// <summary><para>Where the field's name is written.</para></summary>
        public TextSpan PathSpan { get; internal set; }

        /// <summary><para>Where a field name written without its leading $ sits; null when it was written as $name.</para></summary>
        public TextSpan? OldPathSpan { get; internal set; }

        /// <summary><para>The field's name, without the $.</para></summary>
        public string Path { get; internal set; } = "";

        /// <summary><para>Every option it knows, in the order written.</para></summary>
        public List<ArgumentNode> Options { get; } = [];

        /// <summary><para>Problems specific to an option - one it does not know, one written twice, a flag given a value.</para></summary>
        public List<(TextSpan Span, string Message)> Problems { get; } = [];

        /// <summary><para>The value an option gives it, or null when it is not there.</para></summary>
        public ExprNode? Get(string name) =>
            Options.FirstOrDefault(o => o.Name == name)?.Value;

        /// <summary><para>The name an option gives it when it is a name or text written plainly (on: blur, as: int) - the form each option takes.</para></summary>
        public string? Word(string name) => Get(name) switch
        {
            IdentifierNode id => id.Name,
            LiteralNode { Kind: LiteralKind.String, Template: null } lit => lit.Value,
            _ => null,
        };

        /// <summary><para>Whether trim is given as true.</para></summary>
        public bool Trim => Get("trim") is LiteralNode { Kind: LiteralKind.Bool, Value: "true" };
    }

    /// <summary><para>Reads what the directive block says.</para></summary>
    /// <param name="text">The directive's text: "$name, on: blur", or just "$name".</param>
    public static Reading Read(string text)
    {
        var b = new Reading();
        // A null block reads as empty text, giving an empty Path and no options.
        text = text ?? "";
        var comma = TopLevelComma(text);        // where the field ends, at a comma a value does not own - a block of one option leaves none
        var start = 0;
        var end = comma < 0 ? text.Length : comma;
        while (start < end && char.IsWhiteSpace(text[start])) start++;
        while (end > start && char.IsWhiteSpace(text[end - 1])) end--;

        // A quoted field name loses its quotes before the $ is looked for.
        var pathStart = start;
        var pathEnd = end;
        // Quotes come off only when the same mark closes what it opens and there are at least two
        // characters, so a lone quote stays part of the name.
        if (pathEnd - pathStart >= 2 && (text[pathStart] == '"' || text[pathStart] == '\'') && text[pathEnd - 1] == text[pathStart])
        {
            pathStart++;
            pathEnd--;
        }

        // pathStart equals start only when no quotes came off, so a quoted "$count" still falls to
        // the branch below and is reported.
        if (pathStart < pathEnd && text[pathStart] == '$' && pathStart == start)
            pathStart++;        // the field's name, written as it should be: $name

        // A name without its leading $, or with the $ inside quotes, is still read, with a problem that says how to write it.
        else if (pathStart < pathEnd)
        {
            b.OldPathSpan = TextSpan.FromBounds(start, end);    // the whole of it, $ and all, so the fix-it and the span cover one piece
            // The suggested form drops any $ already written: both count and "$count" suggest
            // @bind($count).
            b.Problems.Add((TextSpan.FromBounds(start, end), "@bind names its field with $: @bind($" + text[pathStart..pathEnd].TrimStart('$') + ")."));
            // Stepping past a quoted $ keeps Path the bare name, whichever way it was written.
            if (text[pathStart] == '$') pathStart++;
        }

        // Only the name itself, without quotes or $. For "$count", on: blur the span is 2..7 and
        // Path is count.
        b.PathSpan = TextSpan.FromBounds(pathStart, pathEnd);
        b.Path = text[pathStart..pathEnd];
        // No comma outside quotes and brackets means the block holds no options.
        if (comma < 0) return b;

        // The options are parsed as text of their own, so every span they carry counts from zero
        // and must be moved by comma + 1.
        var options = ExpressionParser.ParseNamedArguments(text[(comma + 1)..]);
        foreach (var error in options.Errors)
            b.Problems.Add((new TextSpan(comma + 1 + error.Span.Start, error.Span.Length), "@bind takes the field, then options such as on: blur or trim."));
        // Only named arguments are checked here; unnamed ones are passed over.
        foreach (var option in options.Nodes.OfType<ArgumentNode>().Where(a => a.Name != null))
        {
            // Shifted first, so every span kept in Problems and Options points into the whole
            // block.
            Shift(option, comma + 1);
            // The checks run in this order, and each failure drops the option: an unknown name,
            // then a value option written alone, then a repeat. The first of two stays the one Get
            // finds.
            var description = Options.FirstOrDefault(o => o.Name == option.Name);
            if (description is null) { b.Problems.Add((option.NameSpan, $"@bind has no '{option.Name}:' option. It takes {string.Join(", ", Options.Select(o => o.Written))}.")); continue; }
            if (option.Flag && !description.Flag) { b.Problems.Add((option.Span, DirectiveFlags.NotAFlag(option.Name, Example(description)))); continue; }
            if (b.Options.Any(o => o.Name == option.Name)) { b.Problems.Add((option.NameSpan, option.Name + ": is given twice.")); continue; }
            b.Options.Add(option);
            // Refused here, where both halves read the block, so the compiler and AppScript can't disagree about what a @bind takes.
            var word = b.Word(option.Name);
            // Word reads b.Options, which is why the option is added above before its value is
            // checked.
            if (description.Choices is { } choices
                && (word is null || !choices.Contains(word)))
                b.Problems.Add((option.Value.Span, $"{option.Name}: takes {string.Join(", ", choices.Take(choices.Count - 1))} or {choices[^1]}."));
            // Only a bool literal passes. Trim then reads true only from the literal true.
            if (option.Name == "trim" && option.Value is not LiteralNode { Kind: LiteralKind.Bool })
                b.Problems.Add((option.Value.Span, "trim is a yes/no option: write trim on its own, or not trim."));
        }

        return b;
    }

    /// <summary>
    /// An option with choices shows its first one, the default, so on gives "on: input".
    /// </summary>
    static string Example(Option option) =>
        option.Choices == null ? DirectiveFlags.Example(option.Name, option.Description) : $"{option.Name}: {option.Choices[0]}";

    /// <summary>
    /// Returns the first comma outside quotes and brackets, or -1. In $list[0, 1], on: blur it is
    /// the comma after ]. All three bracket kinds share one depth count.
    /// </summary>
    static int TopLevelComma(string text)
    {
        var depth = 0;
        var quote = '\0';
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // Inside quotes nothing counts until the same mark closes them.
            if (quote != '\0') { if (ch == quote) quote = '\0'; continue; }
            if (ch == '"' || ch == '\'') { quote = ch; continue; }
            if (ch is '(' or '[' or '{') { depth++; continue; }
            if (ch is ')' or ']' or '}') { depth--; continue; }
            if (ch == ',' && depth == 0) return i;
        }
        return -1;
    }

    /// <summary>
    /// Moves the node, every non-null descendant and each argument's NameSpan by the same amount,
    /// so nested spans stay inside their parent.
    /// </summary>
    static void Shift(ExprNode node, int by)
    {
        node.Span = new TextSpan(node.Span.Start + by, node.Span.Length);
        if (node is ArgumentNode a) a.NameSpan = new TextSpan(a.NameSpan.Start + by, a.NameSpan.Length);
        foreach (var child in node.Children.Where(c => c != null))
            Shift(child!, by);
    }
}

using KScript.Syntax.Text;

namespace KScript.Syntax.Markup;

/// <summary>
/// The structural attributes that turn an element into a control flow block:
/// @if="expr" shows an element only when an expression is true, and
/// @each="$list, as: item, at: i" repeats it for every item of a list.
///
/// Like @focus and @key they live in an attribute, not markup. This is the
/// one place that reads the @each value, so a mistake is reported where it is
/// written and the binder has nothing to guess at.
/// </summary>
public static class ElementDirectives
{
    /// <summary>The attribute that hides an element when its expression is false: `@if="expr"`.</summary>
    public const string If = "if";

    /// <summary>The attribute that repeats an element for every item of a list: `@each="$list, as: item"`.</summary>
    public const string Each = "each";

    /// <summary>
    /// What @each="..." says: the list, and where each item and its position
    /// are named.
    /// </summary>
    /// <example>
    /// @each="$tasks, as: task, at: position"
    /// 
    /// reads as the list `$tasks`, the item name `task` and the position name `position`.
    /// </example>
    public sealed class EachReading
    {
        /// <summary>The expression the list comes from.</summary>
        public TextSpan List { get; internal set; }

        /// <summary>Where the item is named: `as: task`. Null when nothing is, or when it is written wrongly.</summary>
        public TextSpan? As { get; internal set; }

        /// <summary>Where its position is named: `at: position`, which is optional.</summary>
        public TextSpan? At { get; internal set; }

        /// <summary>What is wrong with it, each with the span it is about.</summary>
        public List<(TextSpan Span, string Message)> Problems { get; } = [];
    }

    /// <summary>
    /// Reads an @each="..." value: the list, and where each item and its optional
    /// position are named.
    ///
    /// It splits on the commas that stand at the top level, and not inside
    /// brackets or a string, so a nested call or a string's comma cannot end a
    /// part early; the list in front is an expression, which the binder reads whole.
    /// </summary>
    public static EachReading ReadEach(string? text)
    {
        var reading = new EachReading();
        // Null reads as empty. Split still returns one empty part, so parts[0] always exists.
        text ??= string.Empty;

        var parts = Split(text);
        // The first part is always the list, even when it is written like as: x.
        var (listStart, listEnd) = Trim(text, parts[0]);
        reading.List = TextSpan.FromBounds(listStart, listEnd);
        // An empty list is reported over the whole value, for example ", as: task".
        if (listEnd == listStart)
            reading.Problems.Add((new TextSpan(0, text.Length), "@each needs a list and a name for each item, such as @each($tasks, as: task)."));

        // Every part after the first must be as: or at:. A part with no colon gets an empty key
        // and lands in the first check.
        foreach (var part in parts.Skip(1))
        {
            var (start, end) = Trim(text, part);
            // Only the first colon separates key from name, so as: a:b has the name a:b, which
            // fails the name check.
            var at = text.IndexOf(':', start, end - start);
            var key = at < 0 ? string.Empty : text[start..at].Trim();
            // With no colon, the name is the empty span at the part's end.
            var (valueStart, valueEnd) = at < 0 ? (end, end) : Trim(text, (at + 1, end));
            var written = text[valueStart..valueEnd].TrimStart('$');
            // A leading $ is allowed and left out of the name's span, so as: $task names task.
            if (written.Length > 0 && text[valueStart] == '$') valueStart++;
            var value = TextSpan.FromBounds(valueStart, valueEnd);

            if (key != "as" && key != "at")
                reading.Problems.Add((TextSpan.FromBounds(start, end), "@each takes the list, then as: for each item's name and at: for its position, such as @each($tasks, as: task, at: i)."));
            else if (written.Length == 0 || !written.All(Lexer.IsIdentChar) || !Lexer.IsIdentStart(written[0]))
                reading.Problems.Add((TextSpan.FromBounds(start, end), $"{key}: takes a name, such as {key}: {(key == "as" ? "task" : "i")}."));
            else if ((key == "as" ? reading.As : reading.At) != null)
                reading.Problems.Add((TextSpan.FromBounds(start, end), key + ": is given twice."));
            else if (key == "as")
                reading.As = value;
            else
                reading.At = value;
        }

        // The missing-as report is skipped when the list is empty, so an empty value gets a single
        // report.
        if (reading.As == null && listEnd > listStart)
            reading.Problems.Add((TextSpan.FromBounds(listStart, listEnd), "@each needs as: with a name for each item, such as @each($tasks, as: task)."));

        return reading;
    }

    /// <summary>Splits an @each value on the commas that stand at the top level, and not inside brackets or a string.</summary>
    private static List<(int Start, int End)> Split(string text)
    {
        var parts = new List<(int Start, int End)>();
        var depth = 0;
        var start = 0;
        var quote = '\0';
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quote != '\0')
            {
                if (c == quote) quote = '\0';
            }
            else if (c is '"' or '\'')
            {
                // Inside a string, brackets and commas count for nothing until the same quote
                // character returns. The other quote character does not close it.
                quote = c;
            }
            else if (c is '(' or '[' or '{')
            {
                depth++;
            }
            else if (c is ')' or ']' or '}')
            {
                depth--;
            }
            else if (c == ',' && depth == 0)
            {
                // The comma itself belongs to neither part: "a, b" gives (0,1) and (2,4).
                parts.Add((start, i));
                start = i + 1;
            }
        }
        // The last part is always added, so n top-level commas give n+1 parts, and "" gives one
        // empty part.
        parts.Add((start, text.Length));
        return parts;
    }

    /// <summary>The part trimmed of white space at both ends.</summary>
    private static (int Start, int End) Trim(string text, (int Start, int End) part)
    {
        var (start, end) = part;
        while (start < end && char.IsWhiteSpace(text[start]))
            start++;
        while (end > start && char.IsWhiteSpace(text[end - 1]))
            end--;
        return (start, end);
    }

    /// <summary>
    /// A piece of an attribute's decoded value, with its positions mapped back
    /// onto the file's own characters.
    /// </summary>
    private static DecodedText Slice(DecodedText text, TextSpan span)
    {
        // Positions get one entry more than the characters, so the slice's end maps too. A span at
        // 3 of length 5 maps positions 3 through 8.
        return new DecodedText(
            text.Value.Substring(span.Start, span.Length),
            Enumerable.Range(span.Start, span.Length + 1).Select(text.ToSource).ToArray());
    }

    /// <summary>
    /// Rewrites @if="expr" and @each="..." into wrapping <if>/<for> elements,
    /// innermost elements first. On an element carrying both, the repeat is the
    /// outer wrapper, so @if is tested for each item. The written name and value
    /// are reused as the wrapper's spans, which keeps diagnostics pointing at what
    /// the author actually wrote.
    /// </summary>
    public static void Wrap(List<MarkupNode> nodes, MarkupElement parent, Action<TextSpan, string> report)
    {
        for (var i = 0; i < nodes.Count; i++)
        {
            if (nodes[i] is not MarkupElement element) continue;
            // Children are wrapped first, so directives nested inside are rewritten before this
            // element gets its own wrappers.
            Wrap(element.Children, element, report);

            MarkupNode node = element;
            // Only a directive with a value is rewritten. A bare @if or @each stays on the element
            // as it is.
            var test = element.Attributes.FirstOrDefault(a => a.Name == If && a.IsDirective && a.Value != null);
            var each = element.Attributes.FirstOrDefault(a => a.Name == Each && a.IsDirective && a.Value != null);
            if (test == null && each == null) continue;

            if (test != null)
            {
                // The attribute is taken off the element so it is not rewritten again or kept as
                // an ordinary attribute.
                element.Attributes.Remove(test);
                var wrapper = Wrapper(If, element, test);
                wrapper.Attributes.Add(Attribute(wrapper, "test", test.Value!, test.Span, test.NameSpan));
                node = Adopt(wrapper, node);
            }

            // The repeat wraps whatever node already holds, including an @if wrapper, which puts
            // it outermost.
            if (each != null)
            {
                element.Attributes.Remove(each);
                var wrapper = Wrapper("for", element, each);
                var reading = ReadEach(each.Value!.Value);
                // Problem spans are in decoded positions and are mapped back to source positions
                // before they are reported.
                foreach (var (span, message) in reading.Problems)
                    report(each.Value!.ToSource(span), message);
                // With no valid as:, the wrapper gets no item attribute. That problem was already
                // reported above.
                if (reading.As is { } item)
                    wrapper.Attributes.Add(Attribute(wrapper, ElementDirectives.Each, Slice(each.Value!, item), each.Span, each.NameSpan));
                // The list attribute is always added, even when empty, so the wrapper keeps the
                // list's place in the value.
                wrapper.Attributes.Add(Attribute(wrapper, "in", Slice(each.Value!, reading.List), each.Span, each.NameSpan));
                if (reading.At is { } index)
                    wrapper.Attributes.Add(Attribute(wrapper, "at", Slice(each.Value!, index), each.Span, each.NameSpan));
                node = Adopt(wrapper, node);
            }

            // The outermost wrapper takes the element's slot in the parent; the element's own
            // parent was set to its wrapper by Adopt.
            node.Parent = parent;
            nodes[i] = node;
        }
    }

    /// <summary>
    /// The wrapper spans the whole element, but its name and start tag are the directive's, so
    /// diagnostics on the wrapper point at the attribute.
    /// </summary>
    private static MarkupElement Wrapper(string name, MarkupElement element, MarkupAttribute directive) =>
        new()
        {
            Name = name,
            NameSpan = directive.NameSpan,
            Span = element.Span,
            StartTagSpan = directive.Span,
            StartTagClosed = true,
            ContentSpan = element.Span,
            IsDirectiveWrapper = true,
        };

    private static MarkupElement Adopt(MarkupElement wrapper, MarkupNode child)
    {
        child.Parent = wrapper;
        wrapper.Children.Add(child);
        return wrapper;
    }

    private static MarkupAttribute Attribute(MarkupElement owner, string name, DecodedText value, TextSpan span, TextSpan nameSpan) =>
        new()
        {
            Name = name,
            NameSpan = nameSpan,
            Span = span,
            Value = value,
            Quote = '"',
            Owner = owner,
        };
}

/*
 * Reads one `@name(...)` live directive out of markup text into a record of its lowercased name,
 * name span, value span, quote character, end offset and error message. TryRead returns false only
 * when the text is not a directive known to LiveAttributes.ArgumentFor or lacks an opening '('.
 * Past that point it always returns true and reports problems through Error, so the caller can
 * still use the spans. The argument kind decides the reading: expressions and statements are
 * scanned as Lexer tokens with parenthesis depth, and other kinds are read as a quoted value, an
 * empty argument or a bare word.
 */
using KScript.Syntax.Text;

namespace KScript.Syntax.Markup;

public readonly record struct LiveAttributeDirective(
    string Name, TextSpan NameSpan, TextSpan? Value, char Quote, int End, string Error)
{
    /// <summary>
    /// Error text for an expression or statement argument that closes with nothing inside; null
    /// means an empty argument is accepted.
    /// </summary>
    private static string EmptyMessage(string name) => name switch
    {
        "class-if" => "@class needs classes and conditions, such as @class(done: $todo.done).",
        // @live-disable accepts an empty argument.
        "live-disable" => null,
        "bind" => "@bind needs the field it binds, such as @bind($draft).",
        "show" => "@show needs a condition, such as @show($open).",
        "pending" => "@pending needs a class, such as @pending('saving') or @pending('crumple', for: 'delete').",
        _ => "@" + name + " needs a handler."
    };

    /// <summary>
    /// Read an `@name(value)` directive at `start` (which must hold '@').
    /// </summary>
    public static bool TryRead(string text, int start, out LiveAttributeDirective directive)
    {
        directive = default;
        if (start >= text.Length || text[start] != '@')
            return false;
        int p = start + 1;
        while (p < text.Length && (Lexer.IsIdentChar(text[p]) || text[p] == '-'))
            p++;
        // `@class` is stored as "class-if", so Name never reads "class" and the messages map it
        // back for display.
        string name = text[(start + 1)..p].ToLowerInvariant();
        if (name == "class")
            name = "class-if";
        var arg = KScript.Pages.LiveAttributes.ArgumentFor(name);
        if (arg is null)
            return false;
        // The span includes the '@' as well as the name.
        var nameSpan = TextSpan.FromBounds(start, p);
        p = SkipSpace(text, p);
        if (p == text.Length || text[p] != '(')
            return false;
        // The value span starts right after '(' even when whitespace follows, while p skips that
        // whitespace; a ')' found exactly at p therefore marks an empty argument.
        int valueStart = p + 1;
        p = SkipSpace(text, valueStart);
        // A `$` reference after @bind, or `while` after @live-disable, is read
        // as statements.
        if ((name == "bind" && p < text.Length && text[p] == '$') ||
            (name == "live-disable" && text.AsSpan(p).StartsWith("while", StringComparison.Ordinal)))
            arg = KScript.Pages.LiveDirectiveArgument.Statements;
        if (arg == KScript.Pages.LiveDirectiveArgument.Statements ||
            arg == KScript.Pages.LiveDirectiveArgument.OptionalExpression)
        {
            // A KScript expression or statements: read it as tokens, so a `(`, `"`
            // or `>` belonging to an inner expression can never be taken for the
            // close of the attribute.
            var lex = new Lexer(text, valueStart);
            // Depth starts at 1 for the opening '('. In `@show(f(x))` the inner '(' raises it to
            // 2, the first ')' drops it to 1, and the second ')' reaches 0 and ends the directive.
            int depth = 1;
            int limit = text.Length;
            Token tk = lex.Next();
            while (tk.Kind != TokenKind.EndOfInput)
            {
                int s = tk.Span.Start;
                // Limit records where an unterminated directive stops: the first '>' or a closing
                // tag. Math.Min keeps an earlier '>' in front of a later '</'.
                if (tk.Is("<") && text.AsSpan(s).StartsWith("</", StringComparison.Ordinal)) {
                    // The enclosing element closed without completing the directive.
                    limit = Math.Min(s, limit);
                    break;
                }
                if (tk.Is(">") && limit == text.Length)
                    limit = s; // the first '>' may close the tag
                if (tk.Is("("))
                    depth++;
                if (tk.Is(")") && --depth == 0)
                {
                    if (s == p && arg == KScript.Pages.LiveDirectiveArgument.OptionalExpression)
                    {
                        // An empty optional expression carries no value.
                        directive = new LiveAttributeDirective(
                            name, nameSpan, null, '\0', tk.Span.End, null);
                        return true;
                    }
                    directive = new LiveAttributeDirective(
                        name, nameSpan, TextSpan.FromBounds(valueStart, s), '\0', tk.Span.End,
                        s == p ? EmptyMessage(name) : null);
                    return true;
                }
                tk = lex.Next();
            }
            // With no matching ')', the value and End stop at the limit, so scanning resumes at
            // the tag bracket; with no bracket at all, they run to the end of the text.
            directive = new LiveAttributeDirective(
                name, nameSpan, TextSpan.FromBounds(valueStart, limit), '\0', limit,
                "@" + (name == "class-if" ? "class" : name) + " is missing its closing ')'.");
            return true;
        }
        if (p < text.Length && text[p] == ')')
        {
            // For a Text kind, empty parentheses give a zero-length value at p plus an error.
            // Other kinds get a null value and no error. End is past the ')'.
            directive = new LiveAttributeDirective(
                name, nameSpan, arg != KScript.Pages.LiveDirectiveArgument.Text ? null : new TextSpan(p, 0),
                '\0', p + 1, arg != KScript.Pages.LiveDirectiveArgument.Text ? null : "@" + name + " needs a quoted value.");
            return true;
        }
        if (p < text.Length && (text[p] is '"' or '\''))
        {
            char quote = text[p++];
            int vs = p;
            // When no closing quote exists, after becomes the text length and the complete case
            // below is skipped.
            int close = text.IndexOf(quote, vs);
            int after = close < 0 ? text.Length : SkipSpace(text, close + 1);
            if (after < text.Length && text[after] == ')')
            {
                // The argument is complete: check its value.
                string error = arg == KScript.Pages.LiveDirectiveArgument.Flag
                    ? "@" + name + " takes no arguments."
                    : name == "live-action" && text.AsSpan(vs, close - vs).Trim().IsEmpty
                        ? "@live-action needs a nonempty action name."
                        : null;
                directive = new LiveAttributeDirective(
                    name, nameSpan, TextSpan.FromBounds(vs, close), quote, after + 1, error);
                return true;
            }
            // Stop the value at a line break or tag bracket before the closing
            // quote, so a broken directive cannot swallow the rest of the tag.
            int end = close < 0 ? text.Length : close;
            while (p < end && text[p] is not ('\n' or '\r' or '<' or '>'))
                p++;
            // If p stopped before the quote, the quote is missing and End is p. Otherwise only the
            // ')' is missing and End is just past the quote. For example, `@live-action('save' >`
            // reaches the quote, so the error names ')'.
            bool missingQuote = p != close;
            directive = new LiveAttributeDirective(
                name, nameSpan, TextSpan.FromBounds(vs, p), quote, missingQuote ? p : p + 1,
                missingQuote
                    ? $"@{name} is missing its closing {quote}."
                    : "@" + name + " is missing its closing ')'.");
            return true;
        }
        // A bare unquoted word always yields an error, since these kinds take a quoted value or
        // nothing. A trailing ')' is consumed so that End falls past it.
        int vp = p;
        while (p < text.Length && !char.IsWhiteSpace(text[p]) && text[p] is not (')' or '<' or '>'))
            p++;
        var span = TextSpan.FromBounds(vp, p);
        if (p < text.Length && text[p] == ')')
            p++;
        directive = new LiveAttributeDirective(
            name, nameSpan, span, '\0', p,
            arg == KScript.Pages.LiveDirectiveArgument.Flag ? "@" + name + " takes no arguments."
            : name == "live-action" ? "Expected a quoted action name, e.g. @live-action('save')."
            : "@" + name + " needs a quoted value.");
        return true;
    }

    /// <summary>
    /// Returns pos unchanged when it is at the end of the text or on a non-whitespace character.
    /// </summary>
    private static int SkipSpace(string text, int pos)
    {
        while (pos < text.Length && char.IsWhiteSpace(text[pos]))
            pos++;
        return pos;
    }
}

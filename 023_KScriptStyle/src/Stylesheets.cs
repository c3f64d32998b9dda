using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Runtime.Dependencies;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Style;

/// <summary>Turns KScript embedded in stylesheets (<c>.ks.css</c>, <c>.ks.scss</c>, <c>.ks.sass</c>) into stylesheets again.</summary>
public static class Stylesheets
{
    // the content kind of each KScript tag known to the packages a stylesheet gets
    private static readonly Lazy<Dictionary<string, ContentKind>> Contents = new(() =>
        DefaultPackages.Prepend("KScript.Core")
            .Select(name => PackageRegistry.Default.Get(name))
            .Where(p => p is not null)
            .SelectMany(p => p.Elements.Values)
            .GroupBy(e => e.Name)
            .ToDictionary(g => g.Key, g => g.First().Info.Content));

    /// <summary>
    /// Keys are weak, so cached pieces go away with their text. Each table is locked because
    /// several threads can read the same text.
    /// </summary>
    private static readonly ConditionalWeakTable<DecodedText, Dictionary<int, DecodedText>> Pieces = new();
    /// <summary>The extensions the handlers register for, the longest first.</summary>
    public static readonly string[] Extensions = [".ks.css", ".ks.scss", ".ks.sass"];
    /// <summary>The packages a stylesheet gets.</summary>
    public static readonly string[] DefaultPackages = ["KScript.Style", "KScript.IO"];
    /// <summary>Whether <paramref name="path"/> is a stylesheet.</summary>
    public static bool IsStylesheet(string path) =>
        path is not null && Extensions.Any(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase));

    /// <summary>Where the output of <paramref name="path"/> goes.</summary>
    /// <exception cref="KScriptException"><paramref name="path"/> isn't a stylesheet.</exception>
    public static string OutputPath(string path)
    {
        var extension = Extensions.FirstOrDefault(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase))
            ?? throw new KScriptException($"'{Path.GetFileName(path)}' isn't a stylesheet: its name should end in .ks.css, .ks.scss or .ks.sass.", "Argument");
        // The ".ks" is dropped, so "site.ks.scss" becomes "site.scss".
        return path[..^extension.Length] + extension[3..];
    }

    /// <summary>Compiles the stylesheet at <paramref name="path"/>.</summary>
    /// <param name="vars">The values the scripts read from <c>Vars</c>.</param>
    /// <param name="setup">Something to do to the host before the scripts are run.</param>
    public static string Compile(string path, Dictionary<string, object> vars = null, Action<KScriptHost> setup = null)
    {
        var file = Path.GetFullPath(path);
        return CompileText(DependencyTrace.ReadText(file), file, vars, setup);
    }

    /// <summary>Compiles a stylesheet given as its contents and the <paramref name="path"/> it comes from, used to
    /// resolve relative imports.</summary>
    public static string CompileText(string source, string path, Dictionary<string, object> vars = null,
        Action<KScriptHost> setup = null)
    {
        // Output uses invariant formatting and "\n" line breaks on every platform.
        var result = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\n" };
        // Script output goes to result through CaptureOutput. The host's own writer discards it.
        var host = new KScriptHost(TextWriter.Null, Console.Error);
        if (path is not null)
            host.WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(path));
        setup?.Invoke(host);
        // Without vars, scripts see an empty dictionary.
        host.Items["KScript.Style.Vars"] = vars ?? [];
        var options = new InterpreterOptions { Timeout = TimeSpan.FromSeconds(30) };
        options.DefaultPackages.AddRange(DefaultPackages);
        using (host.CaptureOutput(result))
            new Interpreter(host, options: options).RunText(ToScript(source), path);
        return result.ToString();
    }

    /// <summary>The KScript markup that represents a stylesheet: its text is markup text, and the KScript embedded in
    /// it is re-read as markup.</summary>
    /// <remarks>
    /// The text goes in <c>&lt;css_text&gt;</c> elements, escaped. A tag inside a quoted string or a <c>/* */</c>
    /// comment of the stylesheet is kept as text.
    /// </remarks>
    public static string ToScript(string source)
    {
        // After this, line tests only need to look for '\n'.
        source = (source ?? string.Empty).Replace("\r\n", "\n");
        var script = new StringBuilder("<kscript>");
        var text = new StringBuilder();
        // whether each open KScript tag is a body or markup; text directly inside a body isn't markup text
        var open = new Stack<bool>();
        // Text is wrapped at top level or when the innermost open tag takes markup.
        bool Wrap() => open.Count == 0 || open.Peek();
        char quote = '\0', slash = '\0';
        int line = -1;
        for (var i = 0; i < source.Length;)
        {
            // A '<' starts a tag only outside a string and a comment. line holds the index of the
            // '*' opening a comment, or -1 when outside one.
            var tag = source[i] == '<' && quote == 0 && line < 0 ? TagEnd(source, i) : -1;
            if (tag < 0)
            {
                var c = source[i];
                if (Wrap())
                {
                    if (line >= 0)
                    {
                        if (c == '/' && source[i - 1] == '*' && i - 1 > line)
                            line = -1;
                    }
                    else if (quote != 0)
                    {
                        // The character after a backslash is skipped, so an escaped quote doesn't
                        // end the string. A line break ends an unclosed string, so one stray quote
                        // can't hide the tags after it.
                        if (slash != 0)
                            slash = '\0';
                        else if (c == '\\')
                            slash = '\\';
                        else if (c == quote || c == '\n')
                            quote = '\0';
                    }
                    else if (c == '"' || c == '\'')
                        quote = c;
                    else if (c == '*' && i > 0 && source[i - 1] == '/')
                        line = i;
                }

                text.Append(c);
                i++;
                continue;
            }

            // a line that's only a KScript tag keeps its indentation and line break outside the text
            var lineStart = LastLineBreak(text) + 1;
            var before = text.ToString(lineStart, text.Length - lineStart).All(c => c == ' ' || c == '\t');
            var after = tag;
            while (after < source.Length && source[after] is ' ' or '\t')
                after++;
            var alone = after >= source.Length || source[after] == '\n';
            var indentation = string.Empty;
            if (before && alone)
            {
                indentation = text.ToString(lineStart, text.Length - lineStart);
                text.Length = lineStart;
            }
            Flush(script, text, Wrap());
            var tagText = source[i..tag];
            // Track runs after Flush, so the text before a tag is wrapped by the enclosing state,
            // not the tag's own.
            Track(tagText, open);
            script.Append(indentation).Append(tagText);
            if (before && alone)
            {
                // Without a trailing line break, at the end of the source, end stays at after.
                var end = after < source.Length ? after + 1 : after;      // the line break goes with the line
                // Only spaces, tabs and the line break follow the tag, so they need no escaping.
                script.Append(source, tag, end - tag);
                i = end;
            }
            else
            {
                // When the tag shares its line with text, that text goes on through the scanner.
                i = tag;
            }
        }
        Flush(script, text, Wrap());
        return script.Append("</kscript>").ToString();
    }

    /// <summary>The index of the <c>\n</c> at the end of the line the builder ends on, or -1.</summary>
    private static int LastLineBreak(StringBuilder sb)
    {
        for (var i = sb.Length - 1; i >= 0; i--)
            if (sb[i] == '\n')
                return i;
        return -1;
    }

    private static void Flush(StringBuilder sb, StringBuilder text, bool wrap)
    {
        if (text.Length == 0)
            return;
        if (wrap)
            sb.Append("<css_text>");
        var raw = text.ToString();
        for (var i = 0; i < raw.Length; i++)
            sb.Append(raw[i] switch { '&' => "&amp;", '<' => "&lt;", '>' => "&gt;", var c => c.ToString() });
        if (wrap)
            sb.Append("</css_text>");
        text.Clear();
    }

    /// <summary>Tracks KScript tags, which decides whether the text between the tags is markup text.</summary>
    private static void Track(string tag, Stack<bool> open)
    {
        // Comments and self-closing tags don't change the nesting.
        if (tag.StartsWith("<!--", StringComparison.Ordinal) || tag.EndsWith("/>", StringComparison.Ordinal))
            return;
        if (tag.StartsWith("</", StringComparison.Ordinal))
        {
            // A closing tag pops the innermost open tag. When nothing is open it's ignored.
            if (open.Count > 0)
                open.Pop();
            return;
        }

        var name = new string(tag.Skip(1).TakeWhile(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_').ToArray());
        // an unknown tag, or a known non-body one, is still a markup element
        open.Push(!Contents.Value.TryGetValue(name, out var content) || content is ContentKind.Markup or ContentKind.LineBlock);
    }

    /// <summary>The end of the KScript tag starting at <paramref name="start"/>, or -1.</summary>
    private static int TagEnd(string s, int start)
    {
        // A comment runs to "-->". Without one it returns -1 and the '<' stays text.
        if (string.CompareOrdinal(s, start, "<!--", 0, 4) == 0)
        {
            var end = s.IndexOf("-->", start + 4, StringComparison.Ordinal);
            return end < 0 ? -1 : end + 3;
        }

        var i = start + 1;
        if (i < s.Length && s[i] == '/')
            i++;
        // A '<' not followed by a letter, as in "a < 3", isn't a tag.
        if (i >= s.Length || !char.IsLetter(s[i]))
            return -1;
        var quote = '\0';
        // A '>' inside a quoted attribute doesn't end the tag.
        for (; i < s.Length; i++)
        {
            var c = s[i];
            if (quote != 0)
            {
                if (c == quote)
                    quote = '\0';
            }
            else if (c == '"' || c == '\'')
                quote = c;
            else if (c == '>')
                return i + 1;
        }
        return -1;
    }

    /// <summary>The text kind of <paramref name="text"/>, with the expressions in its body compiled and evaluated.</summary>
    /// <remarks>
    /// The expressions are compiled with their positions in <paramref name="text"/>, so an error points to where the
    /// expression is, not to the beginning of the stylesheet. A <c>#{</c> is a literal <c>{</c>.
    /// </remarks>
    internal static string Interpolate(DecodedText text, Interpreter interpreter, Scope scope, Module module)
    {
        var value = text.Value;
        if (!value.Contains('{'))
            return value;
        var result = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            // A '{' after '#' is copied with the '#', so "#{…}" stays as written. A '{' that
            // starts no expression, such as a rule block, is copied too.
            if (value[i] != '{' || i > 0 && value[i - 1] == '#' || !StartsExpression(value, i + 1, out var start))
            {
                result.Append(value[i]);
                continue;
            }

            // '{', '(' and '[' nest, so "{@f({a:1})}" closes at the last '}'. Quoted text is
            // skipped, with no escapes.
            var end = Closing(value, start);
            if (end < 0)
                throw new KScriptException($"The {'{'} at line {LineOf(text, module, i)} isn't closed.", "Syntax");
            // Pieces are cached per text and start, so each evaluation of the same text reuses one
            // DecodedText.
            var piece = Piece(text, start, end);
            var inner = Format(interpreter.EvaluateText(piece, scope, module));
            // Each later line of a multi-line value gets the leading whitespace of the current
            // output line. After "\n  color: " the indentation is two spaces.
            if (inner.Contains('\n'))
                inner = inner.Replace("\n", "\n" + Indentation(result));
            result.Append(inner);
            // The loop's i++ then steps past the '}'.
            i = end;
        }
        return result.ToString();
    }

    /// <summary>The indentation of the line the builder ends on, so a multi-line interpolation keeps the margin.</summary>
    private static string Indentation(StringBuilder sb)
    {
        var start = LastLineBreak(sb) + 1;
        var end = start;
        while (end < sb.Length && sb[end] is ' ' or '\t')
            end++;
        return sb.ToString(start, end - start);
    }

    /// <summary>The one-based line in the module's source of the character at <paramref name="index"/>.</summary>
    private static int LineOf(DecodedText text, Module module, int index) =>
        module.Source.GetPosition(text.ToSource(index)).Line + 1;

    /// <summary>Whether <paramref name="i"/> starts an expression the interpolation should compile: a variable or a
    /// call, optionally with a <c>!</c> before it.</summary>
    private static bool StartsExpression(string s, int i, out int start)
    {
        // A '!' right after the brace marks a raw fill, as in a template, and is left out of the piece. A '!' after
        // a space is a 'not' and stays in it.
        if (i < s.Length && s[i] == '!') i++;
        while (i < s.Length && s[i] is ' ' or '\t')
            i++;
        start = i;
        if (i < s.Length && s[i] == '!') i++;
        if (i >= s.Length)
            return false;
        if (s[i] == '$')
            return i + 1 < s.Length && (char.IsLetter(s[i + 1]) || s[i + 1] == '_');
        if (s[i] != '@')
            return false;
        var j = i + 1;
        while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '.'))
            j++;
        // An '@' name must be followed at once by '(', so "{ @media x }" stays text.
        return j > i + 1 && j < s.Length && s[j] == '(';
    }

    /// <summary>The <c>}</c> closing the interpolation opened before <paramref name="i"/>, skipping strings and
    /// the brackets around the expression, or -1.</summary>
    private static int Closing(string s, int i)
    {
        var depth = 0;
        var quote = '\0';
        for (; i < s.Length; i++)
        {
            var c = s[i];
            if (quote != 0)
            {
                if (c == quote)
                    quote = '\0';
            }
            else if (c is '"' or '\'')
                quote = c;
            else if (c is '(' or '[' or '{')
                depth++;
            else if (c is ')' or ']')
                depth--;
            else if (c == '}')
            {
                if (depth == 0)
                    return i;
                depth--;
            }
        }
        return -1;
    }

    private static DecodedText Piece(DecodedText text, int start, int end)
    {
        var table = Pieces.GetOrCreateValue(text);
        lock (table)
        {
            if (!table.TryGetValue(start, out var piece))
            {
                // There is one source position per character of the piece, plus one for the
                // closing '}'.
                var positions = Enumerable.Range(start, end - start + 1).Select(i => text.ToSource(i)).ToArray();
                piece = new DecodedText(text.Value[start..end], positions);
                table[start] = piece;
            }
            return piece;
        }
    }

    /// <summary>The value's text form: its string value, or a list joined by spaces the way an expression with more
    /// than one value is joined.</summary>
    internal static string Format(object value) => value switch
    {
        null => string.Empty,
        List<object> items => string.Join(" ", items.Select(Format)),
        _ => Values.ToStr(value),
    };
}

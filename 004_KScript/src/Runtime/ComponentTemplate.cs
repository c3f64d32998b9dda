using System.Runtime.CompilerServices;
using System.Text;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

/// <summary>
/// A parsed component - its markup, checked once, with the scope and module it was
/// declared in.
/// </summary>
public sealed class ComponentTemplate
{
    /// <summary>
    /// The markup is parsed only to surface its first error. Html keeps the block's raw value.
    /// </summary>
    internal ComponentTemplate(StringBlock block, Scope scope, Module module, DecodedText origin)
    {
        // The body's markup is parsed once here, so a syntax error in it is reported at the
        // source position it was written at.

        if (MarkupParser.ParsePageFragment(module.Source, origin, TextSpan.FromBounds(block.ContentStart, block.ContentEnd))
            .Diagnostics.FirstOrDefault(d => d.Severity == DiagnosticSeverity.Error) is { } error)
        {
            // Positions are zero-based, so one is added to report a 1-based line and column.
            var at = module.Source.GetPosition(error.Span.Start);
            throw new KScriptException((Wording)error.Message, "Syntax")
            {
                File = module.Path, Line = at.Line + 1, Column = at.Character + 1
            };
        }

        Html = block.Value;
        Scope = scope;
        Module = module;
        // ToSource maps the decoded offset back to the source, so FirstLine matches the file.
        FirstLine = module.Source.GetPosition(origin.ToSource(block.ContentStart)).Line + 1;
    }

    public string Html { get; }
    public Scope Scope { get; }
    public Module Module { get; }

    /// <summary>The line the component's markup starts on - a line of Html, parsed from here, reads and reports as that source's own.</summary>
    public int FirstLine { get; }
}

/// <summary>
/// A component's source block - its text, read once, and for a LaTeX one the {}
/// placeholders in it - filled per use against the scope it was declared in.
/// </summary>
public sealed class ComponentSource
{
    // A block's text, and for LaTeX its {} placeholders with their expressions - read once per origin.
    private static readonly ConditionalWeakTable<DecodedText, Tuple<DecodedText, List<(int Open, int Close, DecodedText Expression)>>> Read = new();

    private ComponentSource(StringBlock block, Scope scope, Module module, DecodedText origin)
    {
        Latex = StringBlock.ValueType(block.Tag) == "latex";

        (content, values) = Read.GetValue(origin, o =>
        {
            // The cache is keyed by origin. Its text and placeholders live as long as that origin
            // does.
            var text = ComponentScript.BlockText(block, o);
            // An HTML block has no placeholder list, so values is null.
            return Tuple.Create(text, Latex ? ComponentScript.LatexValues(text).ToList() : null);
        });

        this.scope = scope;
        this.module = module;
    }

    /// <summary>The component's source block as a fillable source, or null when it has none or it has an error.</summary>
    internal static ComponentSource? From(MarkupElement function, DecodedText origin, Scope scope, Module module)
    {
        var block = ComponentScript.SourceBlock(function, origin);
        if (block is null || block.Error is not null) return null;
        return new ComponentSource(block, scope, module, origin);
    }

    private readonly DecodedText content; // as it reads in the source - {} isn't a placeholder in LaTeX

    // Each {} within a LaTeX block - where it opens and closes, and its expression.
    private readonly List<(int Open, int Close, DecodedText Expression)>? values;

    private readonly Scope scope;
    private readonly Module module;

    /// <summary>Whether this block is a LaTeX component - only its {}s' values get escaped, not the markup next to them.</summary>
    public bool Latex { get; }

    /// <summary>
    /// The markup's text, with each placeholder's value - a LaTeX one escaped - inserted where each one is.
    /// </summary>
    public string Fill(Interpreter interpreter, Func<string, string> escape)
    {
        // An HTML block is interpolated as is.

        if (!Latex)
            return interpreter.Interpolate(content, scope, module, false, null, Values.ToStr, TextLiterals.Stop);

        // A LaTeX placeholder's value is escaped, where the markup's next to it isn't; an escaping
        // replaces a character with several, so the text ahead of each one's copied through as is.

        var text = content.Value;
        // The extra 16 characters leave room for escapes that lengthen the text.
        var built = new StringBuilder(text.Length + 16);
        var at = 0;

        // Placeholders must come in order and not overlap. Otherwise the count passed to Append
        // turns negative.
        foreach (var (open, close, expression) in values!)
        {
            // Each segment runs through the opening brace, and the value then replaces the
            // expression text. For "\textbf{name}", open is 7 and close is 12: "\textbf{" is
            // copied, then the escaped value.
            built.Append(text, at, open + 1 - at).Append(escape(Values.ToStr(interpreter.EvaluateText(expression, scope, module))));
            // at points at the closing brace, so it is copied with the next segment.
            at = close;
        }

        // The tail after the last placeholder includes its closing brace.
        return built.Append(text, at, text.Length - at).ToString();
    }
}

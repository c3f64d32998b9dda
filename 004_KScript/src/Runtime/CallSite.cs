using System.Text.Json;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

/// <summary>
/// A call as the syntax tree saw it: the expression node, its arguments, and the context the interpreter was in. Reached through
/// <see cref="CallContext.Site"/>, so a native may read unevaluated spans before deciding what, or whether, to evaluate.
/// </summary>
public sealed class CallSite
{
    /// <summary>Creates the view of one call.</summary>
    public CallSite(ExprNode node, IReadOnlyList<ArgumentNode> arguments, EvalContext source)
    {
        Node = node;
        Arguments = arguments;
        Source = source;
    }

    /// <summary>The expression this call is.</summary>
    public ExprNode Node { get; }

    /// <summary>All of the call's arguments, named ones included.</summary>
    public IReadOnlyList<ArgumentNode> Arguments { get; }

    /// <summary>The evaluation context at the call site, for a native that evaluates an argument itself.</summary>
    public EvalContext Source { get; }

    /// <summary>The expression written at a positional index, skipping named arguments; null when it was not written.</summary>
    public ExprNode? Argument(int index)
    {
        var positional = 0;
        foreach (var arg in Arguments)
        {
            // Named arguments take no positional slot, so in f(a, x: b, c) index 1 is c.
            if (arg.Name != null) continue;
            if (positional++ == index) return arg.Value;
        }
        return null;
    }

    /// <summary>The verbatim source text of an expression from this call, or null when that cannot be known — the call did not
    /// come from a source file, or the node reaches past its end (a node built outside a parse).</summary>
    public string? TextOf(ExprNode node)
    {
        var text = Source.Origin?.Value;
        // Testing End keeps Substring from throwing on a span past the text, and a null node also
        // yields null instead of an exception.
        if (text == null || node == null || node.Span.End > text.Length) return null;

        // Trim drops any surrounding whitespace the span takes in.
        return text.Substring(node.Span.Start, node.Span.Length).Trim();
    }
}

/*
 * Decides whether an error handler can decline, meaning it falls through or returns a value that
 * might be null. The handler is either a markup catch clause or a catch expression's fallback. The
 * constructor indexes return-value regions and gathers trusted non-null parameters. Paths folds a
 * clause body into exit flags, and NonNull judges each returned expression. Results for markup
 * clauses are cached per element.
 */
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

internal sealed class HandlerRecovery
{
    private readonly ILookup<MarkupElement, ExpressionRegion> returns;
    private readonly Dictionary<MarkupElement, bool> cache = [];
    /// <summary>
    /// Parameters that NonNull treats as never null: those declared with a non-null type that have
    /// no write reference besides their declaration.
    /// </summary>
    private readonly HashSet<Symbol> nonNullParameters = [];

    internal HandlerRecovery(DocumentAnalysis analysis)
    {
        returns = analysis.Regions.Where(r => r.Element?.Name == "return" && r.Attribute?.Name == "value").ToLookup(r => r.Element!);
        var parameters = analysis.Symbols.Where(s => s.Kind == SymbolKind.Parameter && s.DeclaringElement is not null).ToLookup(s => (s.DeclaringElement!, s.Name));
        var written = analysis.References.Where(r => r.IsWrite && !r.IsDeclaration).Select(r => r.Symbol).ToHashSet();
        foreach (var function in analysis.Symbols.Where(s => s.Kind == SymbolKind.Function && s.DeclaringElement is not null))
        foreach (var p in function.Parameters.Where(p => IsNonNullType(p.Type)))
        foreach (var s in parameters[(function.DeclaringElement!, p.Name)])
        if (!written.Contains(s)) nonNullParameters.Add(s);
    }

    /// <summary>
    /// True for any non-optional list, and for any non-optional non-list type unless it is named
    /// any or null.
    /// </summary>
    private static bool IsNonNullType(string type) { var r = TypeRef.Parse(type); return r is { Optional: false, ListDepth: <= 0 } and { Name: not ("any" or "null") } || r is { Optional: false, ListDepth: > 0 }; }
    /// <summary>
    /// The as attribute, trimmed and stripped of a leading $, names the error variable, with err as
    /// the default. Any surviving Next or Null flag means the handler may decline.
    /// </summary>
    internal bool MayDecline(MarkupElement clause) => cache.TryGetValue(clause, out var known) ? known : cache[clause] = Paths(clause.ChildElements, clause.GetAttributeValue("as")?.Trim().TrimStart('$') ?? "err") != 0;
    internal bool MayDecline(CatchExpressionNode clause, ExpressionRegion region) => !NonNull(clause.Fallback, clause.Binding, region);

    private Exit Paths(IEnumerable<MarkupElement> body, string binding)
    {
        var items = body.ToArray();
        var result = Exit.Next;
        for (var i = 0; i < items.Length && result.HasFlag(Exit.Next); i++)
        {
            var e = items[i];
            var step = Exit.Next;
            switch (e.Name)
            {
                case "return":
                    var v = returns[e].FirstOrDefault();
                    step = NonNull(v?.Parse?.Root, binding, v!) ? Exit.Handled : Exit.Null;
                    break;
                case "throw" or "exit":
                    step = Exit.Handled;
                    break;
                case "if":
                    step = Paths(e.ChildElements, binding);
                    while (i + 1 < items.Length && items[i + 1].Name == "elif") step |= Paths(items[++i].ChildElements, binding);
                    step |= i + 1 < items.Length && items[i + 1].Name == "else" ? Paths(items[++i].ChildElements, binding) : Exit.Next;
                    break;
                case "match":
                    step = e.ChildElements.Any(c => c.Name == "default") ? Exit.Handled : Exit.Next;
                    foreach (var path in e.ChildElements) step |= Paths(path.ChildElements, binding);
                    break;
                case "while" or "for":
                    // The loop may run zero times, so Next stays set, and only the Null flag from
                    // its body survives.
                    step |= Paths(e.ChildElements, binding) & Exit.Null;
                    break;
                case "try":
                    step = Paths(e.ChildElements.Where(c => c.Name is not ("catch" or "finally")), binding);
                    foreach (var clause in e.ChildElements.Where(c => c.Name == "catch")) step |= Paths(clause.ChildElements, binding);
                    foreach (var final in e.ChildElements.Where(c => c.Name == "finally"))
                    {
                        var f = Paths(final.ChildElements, binding);
                        // A finally that can complete keeps the earlier exits and adds its own
                        // Null flag. One that cannot complete replaces them with its own exit.
                        step = f.HasFlag(Exit.Next) ? step | f & Exit.Null : f;
                    }
                    break;
            }
            // Null flags accumulate across items while Next is taken from this step only. An if
            // holding return null with no else gives Null|Next, and a following throw then leaves
            // Null, so MayDecline returns true.
            result = result & Exit.Null | step;
        }
        return result;
    }

    private bool NonNull(ExprNode? value, string binding, ExpressionRegion region) => value switch
    {
        LiteralNode literal => literal.Kind != KScript.Syntax.LiteralKind.Null,
        MapNode or ListNode or RangeNode or LambdaNode or UnaryNode => true,
        VariableNode v => v.Name == binding || v.Name == "this" || nonNullParameters.Contains(region.Scope.Lookup(v.Name, region.Source.ToSource(v.Span.Start), false)),
        MemberNode { Target: VariableNode v, Name: "message" or "type" } => v.Name == binding,
        ConditionalNode c => NonNull(c.WhenTrue, binding, region) && NonNull(c.WhenFalse, binding, region),
        BinaryNode { Operator: "??" } b => NonNull(b.Left, binding, region) || NonNull(b.Right, binding, region),
        BinaryNode => true, CastNode c => IsNonNullType(c.TypeName), CommandCallNode { ArgumentList: null } => true,
        MatchNode m => m.Arms.Any(static a => a.Patterns.Count == 0 && a.Guard is null) && m.Arms.All(a => NonNull(a.Result, binding, region)),
        _ => false
    };

    [Flags]
    private enum Exit
    {
        /// <summary>
        /// Handled is zero, so a body whose every path throws, exits or returns non-null yields no
        /// flags.
        /// </summary>
        Handled =  0, Next = 1, Null = 2
    }
}

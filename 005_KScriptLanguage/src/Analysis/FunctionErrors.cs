/*
 * Computes, for each function declared with `fn` in the analysed document, the error type names
 * that can leave it, and warns about top-level script statements that can let errors out. The
 * constructor gathers per-element facts once: the error parent chain, the catch handlers of
 * declared types including inherited ones, calls resolved to function symbols, and throw
 * expressions with the catch expressions around them. Infer then walks each function's markup
 * through Visit and stores the sorted result on the symbol, repeating until a pass leaves the size
 * of every function's set unchanged. Visit reads callees' EscapingErrors, so each extra pass
 * carries errors one step further along a call chain. CheckBoundary runs last on the settled sets
 * and adds the KS5016 warning.
 */
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>
/// Infers which error values each function or handler can let escape it.
///
/// Two sources are combined to a fixed point. A <c>@throws</c> declaration on an
/// <c>fn</c> is written by the script author and is added to what the function can raise.
/// Everything else is taken from <c>throw</c> elements, throw expressions and calls to
/// other functions. Top-level statements of a script that can let an error escape are
/// reported.
/// </summary>
internal sealed class FunctionErrors
{
    /// <summary>
    /// Resolved function calls per markup element: the callee symbol, the span of the reference,
    /// and the error types of the catch expressions enclosing the call inside the expression.
    /// </summary>
    private readonly System.Linq.ILookup<MarkupElement, (Symbol Symbol, TextSpan Span, IReadOnlyList<string> Handlers)> calls;
    /// <summary>
    /// Maps an error type name to its parent name, ignoring case; imported entries come first, so a
    /// local `error` element with the same name replaces them.
    /// </summary>
    private readonly Dictionary<string, string> parents;
    /// <summary>
    /// Parsed root of the `value` attribute of each `throw` element, read by Visit to work out what
    /// that element throws.
    /// </summary>
    private readonly Dictionary<MarkupElement, ExprNode> thrown = new();
    private readonly System.Linq.ILookup<MarkupElement, ValueThrow> valueThrows;
    private readonly HandlerRecovery recovery;
    /// <summary>
    /// Catch handlers per declared type element: its own `catch` children first, then those of its
    /// bases.
    /// </summary>
    private readonly Dictionary<MarkupElement, MarkupElement[]> typeHandlers = new();
    private readonly Dictionary<Symbol, string[]> documented = new();

    private FunctionErrors(DocumentAnalysis analysis, IReadOnlyDictionary<string, string> importedParents)
    {
        parents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in importedParents)
            parents[pair.Key] = pair.Value;
        recovery = new HandlerRecovery(analysis);
        // A declared error with no `extends` attribute gets "Error" as its parent.
        foreach (var element in analysis.Markup.DescendantElements().Where(e => e.Name == "error"))
        {
            string? name = element.GetAttributeValue("name");
            if (name is not null)
                parents[name] = element.GetAttributeValue("extends") ?? "Error";
        }

        // Ordinal name lookup of declared types; when two types share a name, TypeHandlers follows
        // only the first.
        ILookup<string, MarkupElement> types = analysis.DeclaredTypes.Keys
            .Where(e => e.GetAttributeValue("name") is not null)
            .ToLookup(e => e.GetAttributeValue("name")!, StringComparer.Ordinal);
        // A type inherits its bases' handlers. Keyed by element rather than name so
        // two types sharing a mistyped base name cannot recurse into each other.
        foreach (MarkupElement type in analysis.DeclaredTypes.Keys)
            typeHandlers[type] = TypeHandlers(type, types, []).ToArray();
        // Keyed by the end offset of the reference, so a call found in an expression can be
        // matched to its symbol by where its name ends.
        var called = analysis.References
            .Where(r => !r.IsDeclaration && r.Symbol.Kind == SymbolKind.Function)
            .ToLookup(r => r.Span.End);
        var calls = new List<(MarkupElement, Symbol, TextSpan, IReadOnlyList<string>)>();
        var direct = new List<(MarkupElement Element, ValueThrow Value)>();
        foreach (ExpressionRegion region in analysis.Regions)
        {
            if (region.Element is null)
                continue;
            // Only the `value` attribute of a `throw` element is recorded; its other expression
            // regions are still scanned below like any other region.
            if (region.Element.Name == "throw" && region.Attribute?.Name == "value")
                thrown[region.Element] = region.Parse?.Root!;
            // A region holds either a parsed expression or a template whose interpolated segments
            // each carry a node; with neither, nothing is scanned.
            foreach (ExprNode root in region.Parse?.Nodes
                ?? region.Template?.Expressions.Select(segment => segment.Node) ?? [])
            {
                foreach (var invocation in InvocationNames(root, region, []))
                {
                    // The invocation's name span is relative to the region text and is mapped to
                    // document offsets before it is compared with reference ends.
                    TextSpan source = region.Source.ToSource(invocation.NameSpan);
                    foreach (SymbolReference reference in called[source.End])
                        calls.Add((region.Element, reference.Symbol, reference.Span, invocation.Handlers));
                }
                foreach (ValueThrow value in ThrowsIn(root, region, [], null))
                    direct.Add((region.Element, value));
            }
        }
        // A `call` element names its function as plain attribute text, so its calls carry no
        // catch-expression handlers.
        foreach (MarkupElement call in analysis.Markup.DescendantElements().Where(e => e.Name == "call"))
        {
            DecodedText? fn = call.GetAttribute("fn")?.Value;
            if (fn is null)
                continue;
            // Offset within the attribute of the end of the name with trailing whitespace removed,
            // mapped to the document; e.g. a value "load  " gives offset 4 before mapping.
            int end = fn.ToSource(fn.Value.TrimEnd().Length);
            foreach (SymbolReference reference in called[end])
                calls.Add((call, reference.Symbol, reference.Span, []));
        }
        this.calls = calls.ToLookup(call => call.Item1, call => (call.Item2, call.Item3, call.Item4));
        valueThrows = direct.ToLookup(t => t.Element, t => t.Value);
    }

    /// <summary>
    /// Yields each throw expression under the node with the catch-expression error types that guard
    /// it; lambda bodies are skipped since they do not run where they are written.
    /// </summary>
    private IEnumerable<ValueThrow> ThrowsIn(
        ExprNode? node, ExpressionRegion region, IReadOnlyList<string> handlers, CatchExpressionNode? within)
    {
        if (node is null || node is LambdaNode)
            yield break;
        if (node is CatchExpressionNode attempt)
        {
            // A catch expression that may decline to recover adds no handler; otherwise its error
            // type, or "Error" when it names none, guards the protected part.
            IReadOnlyList<string> protectedHandlers = recovery.MayDecline(attempt, region)
                ? handlers
                : [.. handlers, attempt.ErrorType ?? "Error"];
            foreach (ValueThrow value in ThrowsIn(attempt.Protected, region, protectedHandlers, within))
                yield return value;
            // The fallback is guarded only by the outer handlers and records this catch expression
            // as `within`, so a rethrow there can be traced to the protected calls.
            foreach (ValueThrow value in ThrowsIn(attempt.Fallback, region, handlers, attempt))
                yield return value;
            yield break;
        }
        // Children of a throw node are still walked, so a throw nested in its payload is reported
        // too.
        if (node is ThrowNode thrown)
            yield return new ValueThrow(thrown, handlers, within, region);
        foreach (ExprNode child in node.Children)
            foreach (ValueThrow value in ThrowsIn(child, region, handlers, within))
                yield return value;
    }

    /// <summary>
    /// Works out the error names one throw expression raises: an explicit type, then a call to a
    /// known error constructor, then a rethrow, and "Error" as the last resort.
    /// </summary>
    private IEnumerable<string> ThrownTypes(
        MarkupElement element, ValueThrow value, IReadOnlyCollection<string> caught, string? binding)
    {
        ThrowNode node = value.Node;
        if (node.ErrorType is not null)
            return new[] { node.ErrorType };
        if (node.Value is CallNode { Callee: IdentifierNode constructor }
            && (parents.ContainsKey(constructor.Name) || ErrorTypes.BuiltIn.ContainsKey(constructor.Name)))
            return new[] { constructor.Name };

        bool barePayload = node.Value is null && node.Message is null;
        CatchExpressionNode? attempt = value.Within;
        // A bare throw, or a throw of the catch expression's bound variable, inside a fallback
        // rethrows what the protected part let through.
        if (attempt is not null && (barePayload
            || (node.Value is VariableNode payload && payload.Name == attempt.Binding)))
        {
            TextSpan protectedSpan = value.Region.Source.ToSource(attempt.Protected.Span);
            // Only calls whose start lies within the protected span count, filtered to the errors
            // the catch expression's type matches; throw expressions inside the protected part are
            // not included here.
            return calls[element]
                .Where(call => protectedSpan.Contains(call.Span.Start))
                .SelectMany(call => call.Symbol.EscapingErrors)
                .Where(error => attempt.ErrorType is null || Matches(error, attempt.ErrorType))
                .ToArray();
        }
        // Outside a fallback, a bare throw or a throw of the enclosing catch element's binding
        // rethrows what that handler caught.
        if ((node.Value is VariableNode variable && variable.Name == binding || barePayload) && caught.Count > 0)
            return caught;
        return ["Error"];
    }

    private static IEnumerable<MarkupElement> TypeHandlers(
        MarkupElement owner, ILookup<string, MarkupElement> types,
        HashSet<MarkupElement> seen)
    {
        // The seen set stops cyclic bases; a type reached twice through different bases
        // contributes its handlers only once.
        if (!seen.Add(owner))
            yield break;
        foreach (MarkupElement handler in owner.ChildElements.Where(e => e.Name == "catch"))
            yield return handler;
        foreach (string base_ in Analyzer.WithNames(owner))
        {
            MarkupElement? parent = types[base_].FirstOrDefault();
            if (parent is not null)
                foreach (MarkupElement handler in TypeHandlers(parent, types, seen))
                    yield return handler;
        }
    }

    /// <summary>
    /// Yields the name span of each call in the expression with the catch-expression error types
    /// guarding it, following the same handler rules and lambda skipping as ThrowsIn.
    /// </summary>
    private IEnumerable<(TextSpan NameSpan, IReadOnlyList<string> Handlers)> InvocationNames(
        ExprNode? node, ExpressionRegion region, IReadOnlyList<string> handlers)
    {
        if (node is null || node is LambdaNode)
            yield break;
        if (node is CatchExpressionNode attempt)
        {
            IReadOnlyList<string> protectedHandlers = recovery.MayDecline(attempt, region)
                ? handlers
                : [.. handlers, attempt.ErrorType ?? "Error"];
            foreach (var invocation in InvocationNames(attempt.Protected, region, protectedHandlers))
                yield return invocation;
            foreach (var invocation in InvocationNames(attempt.Fallback, region, handlers))
                yield return invocation;
            yield break;
        }
        if (node is CommandCallNode command)
        {
            // A command name with no argument list is not taken as an invocation.
            if (command.ArgumentList is not null)
                yield return (command.NameSpan, handlers);
        }
        else if (node is MethodCallNode method)
            yield return (method.NameSpan, handlers);
        else if (node is CallNode call)
            yield return (call.Callee.Span, handlers);
        foreach (ExprNode child in node.Children)
            foreach (var invocation in InvocationNames(child, region, handlers))
                yield return invocation;
    }

    internal static void Infer(DocumentAnalysis analysis, IReadOnlyDictionary<string, string> importedParents)
    {
        // Only functions declared by an `fn` element in this document are inferred; imported
        // functions keep the errors they already carry.
        Symbol[] functions = analysis.Symbols
            .Where(s => s.Kind == SymbolKind.Function && s.SourcePath is null
                && s.DeclaringElement?.Name == "fn")
            .ToArray();
        // Nothing can escape without a throw element, a throw expression, a `@throws` note or a
        // referenced symbol that already has errors, so the whole analysis is skipped.
        if (!analysis.Markup.DescendantElements().Any(e => e.Name == "throw")
            && !analysis.Regions.Any(ThrowsValue)
            && !functions.Any(fn => fn.Description?.Contains("@throws", StringComparison.Ordinal) == true)
            && !analysis.References.Any(r => r.Symbol.EscapingErrors.Count > 0))
            return;
        var inference = new FunctionErrors(analysis, importedParents);
        foreach (Symbol fn in functions)
            inference.documented[fn] = [.. fn.Doc?.Throws.Select(t => t.Item1).Distinct(StringComparer.OrdinalIgnoreCase) ?? []];

        bool changed;
        do
        {
            changed = false;
            foreach (Symbol fn in functions)
            {
                MarkupElement statement = fn.DeclaringElement!;
                // Visit applies the function's own `catch` children; the type's handlers below
                // then act on what is left.
                HashSet<string> escaping = inference.Visit(statement, [], null);
                // A function declared inside a type is also covered by that type's
                // catch handlers, including the ones inherited from its bases.
                if (statement.Parent is not null
                    && inference.typeHandlers.TryGetValue(statement.Parent, out MarkupElement[]? catches))
                    inference.Handle(escaping, catches, declaration: true);
                escaping.UnionWith(inference.documented[fn]);
                // A change is detected by set size only, so a pass that swaps names without
                // changing the count ends the loop.
                if (escaping.Count != fn.EscapingErrors.Count)
                {
                    fn.EscapingErrors = escaping.OrderBy(name => name, StringComparer.Ordinal).ToArray();
                    changed = true;
                }
            }
        } while (changed);

        // Only script documents run top-level statements, so only they get boundary warnings.
        if (analysis.Kind != DocumentKind.Script)
            return;
        foreach (MarkupElement kscript in analysis.Markup.RootElements.Where(e => e.Name == "kscript"))
        foreach (MarkupElement statement in kscript.ChildElements.Where(e => !Deferred(e)))
            inference.CheckBoundary(analysis, statement);
    }

    /// <summary>
    /// Unlike ThrowsIn, this also looks inside lambdas, so a throw found only in a lambda still
    /// prevents the early return in Infer.
    /// </summary>
    private static bool ThrowsValue(ExpressionRegion region) =>
        (region.Parse?.Nodes ?? region.Template?.Expressions.Select(segment => segment.Node)
                ?? Array.Empty<ExprNode>())
            .Any(static root => root?.DescendantsAndSelf().Any(node => node is ThrowNode) == true);

    /// <summary>
    /// Elements whose bodies do not run where they appear; Visit does not descend into them and
    /// CheckBoundary does not check them.
    /// </summary>
    private static bool Deferred(MarkupElement element) => element.Name is
        "fn" or "on" or "type" or "enum" or "test" or "model" or "error" or "event"
        or "extend" or "Routes" or "job" or "describe" or "before_each" or "after_each"
        or "KScript.Routes" or "Migration";

    private void CheckBoundary(DocumentAnalysis analysis, MarkupElement statement)
    {
        HashSet<string> escaping = Visit(statement, [], null);
        if (escaping.Count == 0)
            return;
        // A statement that already holds an error diagnostic, or a KS5011, at a position strictly
        // inside its span gets no extra warning.
        if (analysis.Diagnostics.Any(d =>
                (d.Severity == DiagnosticSeverity.Error || d.Code == "KS5011")
                && statement.Span.ContainsStrict(d.Span.Start)))
            return;
        (Symbol Symbol, TextSpan Span, IReadOnlyList<string> Handlers)[] sources = calls[statement]
            .Where(call => Unhandled(call.Symbol, call.Handlers).Any(escaping.Contains))
            .Take(2)
            .ToArray();
        // With exactly one responsible call the warning points at it; otherwise at the statement's
        // name, or the whole statement when the name is empty.
        TextSpan span = sources.Length == 1 ? sources[0].Span : statement.NameSpan;
        if (span.Length == 0)
            span = statement.Span;
        string names = string.Join(", ", escaping.OrderBy(name => name, StringComparer.Ordinal));
        analysis.Diagnostics.Add(new Diagnostic(span, DiagnosticSeverity.Warning,
            "KS5016",
            "This statement can let " + names + " escape the script. Handle the error with a matching catch.",
            null));
    }

    /// <summary>
    /// Returns the error names that can leave the element: its calls and throws, its arm blocks and
    /// non-deferred children, minus what its own catches handle. `caught` and `binding` describe
    /// the enclosing catch handler for rethrows.
    /// </summary>
    private HashSet<string> Visit(MarkupElement element, IReadOnlyCollection<string> caught, string? binding)
    {
        var escaping = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var call in calls[element])
            escaping.UnionWith(Unhandled(call.Symbol, call.Handlers));
        foreach (ValueThrow value in valueThrows[element])
        {
            // Record each matching type as its own name; collapsing them to a common
            // ancestor would hide which concrete error a later fallback can still let escape.
            escaping.UnionWith(ThrownTypes(element, value, caught, binding)
                .Where(error => !value.Handlers.Any(handler => Matches(error, handler))));
        }
        // Errors inside an expectation of an error are what the test expects, so nothing escapes
        // and the children are not walked.
        if (element.Name == "expect_error" || (element.Name == "expect" && element.GetAttribute("throws") is not null))
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (element.Name == "throw")
        {
            string? type = element.GetAttributeValue("type");
            ExprNode? value = thrown.GetValueOrDefault(element);
            if (type is not null)
                escaping.Add(type.Trim());
            else if (value is MapNode map && map.Entries.LastOrDefault(e => e.Key == "type")?.Value is LiteralNode { Kind: LiteralKind.String, Template: null } type2)
                escaping.Add(type2.Value);
            else if (value is CallNode { Callee: IdentifierNode constructor }
                     && (parents.ContainsKey(constructor.Name) || ErrorTypes.BuiltIn.ContainsKey(constructor.Name)))
                escaping.Add(constructor.Name);
            else if (caught.Count > 0 && (value is VariableNode variable && variable.Name == binding
                    || (value is null && !element.Children.OfType<MarkupText>().Any(t => !t.IsWhitespace))))
                escaping.UnionWith(caught);
            else
                escaping.Add("Error");
        }
        // Catch and finally children are taken up below, once the statement's own
        // errors are known; deferred declarations run elsewhere and are skipped.
        foreach (MarkupElement branch in element.FunctionBlocks.Where(b => b.IsArmBlock))
            escaping.UnionWith(Visit(branch, caught, binding));
        foreach (MarkupElement child in element.ChildElements)
        {
            if (Deferred(child))
                continue;
            string name = child.Name;
            if (name is "catch" or "finally")
                continue;
            escaping.UnionWith(Visit(child, caught, binding));
        }
        string n = element.Name;
        if (n is "try" or "fn")
        {
            // The catches of a `try` or `fn` see only the errors gathered so far; finally blocks
            // are visited after, so their errors pass no catch.
            Handle(escaping, element.ChildElements.Where(c => c.Name == "catch"), declaration: element.Name == "fn");
            foreach (MarkupElement finalizer in element.ChildElements.Where(c => c.Name == "finally"))
                escaping.UnionWith(Visit(finalizer, caught, binding));
        }
        return escaping;
    }

    /// <summary>
    /// Removes the errors the handlers catch and adds back what their bodies raise. Example: errors
    /// {NotFound, Timeout} and a handler of type NotFound whose body rethrows `err` leaves
    /// {Timeout} during the loop, then adds NotFound back from the body.
    /// </summary>
    private void Handle(HashSet<string> errors, IEnumerable<MarkupElement> handlers, bool declaration = false)
    {
        if (errors.Count == 0)
            return;
        var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (MarkupElement handler in handlers)
        {
            string? type = handler.GetAttributeValue("type");
            // A handler without a type catches every error; a type value may name several error
            // types.
            string[]? types = type is null ? null : CorePackage.ErrorNames(type).ToArray();
            var matched = errors.Where(error => types is null || types.Any(t => Matches(error, t))).ToArray();
            if (matched.Length == 0)
                continue;
            // A handler guarded by `when` may not apply, so its matched errors stay in the set for
            // later handlers and for the result; an unguarded handler removes them, so later
            // handlers never see them.
            if (handler.GetAttribute("when") is null)
                errors.ExceptWith(matched);
            // The bound name defaults to "err", with surrounding whitespace and a leading `$`
            // removed so it compares with variable names in the body.
            string binding = handler.GetAttributeValue("as")?.Trim().TrimStart('$') ?? "err";
            handled.UnionWith(Visit(handler, matched, binding));
            // On a declaration, a handler that may decline to recover lets its matched errors
            // through as well.
            if (declaration && recovery.MayDecline(handler))
                handled.UnionWith(matched);
        }
        // Errors from handler bodies are added only after all handlers are checked, so one
        // handler's body is never caught by a sibling handler.
        errors.UnionWith(handled);
    }

    /// <summary>
    /// Errors the callee can raise that no catch expression around the call matches.
    /// </summary>
    private IEnumerable<string> Unhandled(Symbol callee, IReadOnlyList<string> handlers) =>
        callee.EscapingErrors.Where(error => !handlers.Any(handler => Matches(error, handler)));

    // Walks the error's parent chain; the seen set stops a cyclic chain. A built-in
    // error type answers the match through its own ancestry.
    private bool Matches(string name, string handler)
    {
        // Example: with NotFound extending IoError, Matches("NotFound", "IoError") compares
        // NotFound, then steps to IoError and matches; a name with no recorded parent steps to
        // "Error".
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (name is not null && seen.Add(name))
        {
            if (handler.Equals(name, StringComparison.OrdinalIgnoreCase))
                return true;
            if (KScript.Runtime.ErrorTypes.BuiltIn.TryGetValue(name, out KScript.Runtime.ErrorType? type))
                return type.IsA(handler);
            name = parents.GetValueOrDefault(name, "Error")!;
        }
        return false;
    }

    /// <summary>
    /// Handlers are the error types of the catch expressions guarding the throw; Within is the
    /// catch expression whose fallback contains it, if any.
    /// </summary>
    private sealed record ValueThrow(ThrowNode Node, IReadOnlyList<string> Handlers, CatchExpressionNode? Within, ExpressionRegion Region);
}

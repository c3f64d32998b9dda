using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Pages;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>
/// Checks one document: resolves the packages its elements come from, resolves
/// references to user symbols, walks every KScript expression against the typed
/// catalog, and checks the document's own markup.
/// </summary>
public sealed partial class Analyzer
{
    bool ChecksImports => result.Kind == DocumentKind.Script;
    bool IsCode => !inComponentHtml && result.Markup.Syntax is SourceSyntax.Code;
    string FnHint(string name) => IsCode ? "fn " + name + "() { }" : "<fn name=\"" + name + "\">";

    void CheckMadeAlone(MethodCallNode call, TypeShape receiver, ExpressionRegion region)
    {
        // Only a type whose `ahead` field is a neighbour is checked.
        if (!receiver.Fields.TryGetValue("ahead", out FieldInfo ahead) || !IsNeighbour(ahead))
            return;
        // The called method's declaring element must be one that the neighbour rules mention.
        var neighbourCall = receiver.Methods.TryGetValue(call.Name, out Symbol m) ? m?.DeclaringElement : null;
        if (neighbourCall is null || !Neighbours.Mentions(neighbourCall)) return;

        // Follow $daily = Daily(): the reference is established by how the
        // variable's value was made.
        ExprNode origin = call.Target;
        // Only a variable is followed; if no earlier assignment exists, origin becomes null and
        // nothing is reported.
        if (origin is VariableNode made && region.Scope?.Lookup(made.Name, region.Source.ToSource(made.Span).Start) is { } m2
            && m2.Kind == SymbolKind.Variable)
            origin = LastAssignment(m2, region.Source.ToSource(made.Span).Start).Node;
        // Warns only when the value was made by calling the type's own name directly.
        if (origin is not CallNode { Callee: IdentifierNode { Name: var fn } } || fn != receiver.Name)
            return;
        // A nullable declaration such as "Daily?" is named as "Daily".
        var file = ahead.DeclaredType.TrimEnd('?');
        Report(region.Source.ToSource(call.NameSpan), DiagnosticSeverity.Warning, "KS5005",
            Neighbours.MadeAlone(call.Name, receiver.Name, file, Neighbours.FirstRead(neighbourCall)));
    }

    internal static bool OffersField(FieldInfo field, TypeShape self)
        => !IsNeighbour(field) || (self is not null && self.Fields.TryGetValue(field.Name, out var own) && own.DeclaredType == field.DeclaredType);

    void CheckMaybeNull(ExprNode target, string access, ExpressionRegion region)
    {
        if (region?.Parse?.Root == null || target == null) return;
        var source = NullSource(target, region, 0);
        if (source == null) return;
        var text = region.Source.Value;
        // The whitespace-free spelling is what guards are matched against; an empty one means the
        // span couldn't be read, and nothing is reported.
        var written = Squeeze(text, target.Span);
        if (written.Length == 0 || GuardedWithin(region.Parse.Root, target, written, text)) return;
        if (GuardedByStatements(region.Element, written)) return;
        // Only the ends are trimmed, so the message shows the text as written.
        var spelt = text.Substring(target.Span.Start, target.Span.Length).Trim();
        // Only a variable or member read can be tested again in place; any other expression is
        // suggested to be stored first.
        var how = target is VariableNode or MemberNode ? "Check it first (if " + spelt + " != null), or give a default with ??."
            : "Keep it in a variable and check that first, or give a default with ??.";
        Report(region.Source.ToSource(target.Span), DiagnosticSeverity.Information, "KS5018",
            $"{spelt} may be null ({source}), and {access} on null stops the script. {how}");
    }

    /// <summary>
    /// Whether a method takes null as its receiver by design, so calling it on
    /// a value that may be null is fine.
    /// </summary>
    bool TakesNull(string method)
    {
        // Built once on first use and cached; names compare case-sensitively.
        nullReceiverMethods ??= new HashSet<string>(catalog.Methods
            .Where(m => m.ReceiverType == "any").Select(m => m.Name), StringComparer.Ordinal);
        return nullReceiverMethods.Contains(method);
    }

    string NullSource(ExprNode node, ExpressionRegion region, int depth)
    {
        // Bounds how many variable-to-assignment hops are followed (depths 0 to 4); past that the
        // value is treated as not null and nothing is reported.
        if (depth > 4) return null;
        switch (node)
        {
            case CommandCallNode call:
                var source = region.Source.ToSource(call.Span.Start);
                var symbol = region.Scope?.Lookup(call.Name, source);
                var returns = symbol?.Kind == SymbolKind.Function ? symbol.DeclaringElement?.GetAttributeValue("returns")?.Trim() : null;
                // Only a user function whose returns attribute ends in '?' counts, e.g.
                // returns="Person?" gives "@find() returns Person?".
                return returns != null && returns.EndsWith('?') ? "@" + call.Name + "() returns " + returns : null;
            case MemberNode { NullSafe: true }:
                return null; // x?.y guards its own target
            case MemberNode member when member.Name.Length > 0:
                var owner = Infer(member.Target, region);
                // Fields of a table type, non-nullable fields and collection fields are never
                // reported.
                if (owner.Table != null || !owner.Fields.TryGetValue(member.Name, out var field)
                    || !field.MayBeNull || IsCollection(field.ValueType ?? string.Empty)) return null;
                // A field given a real value where the variable was made is not null.
                if (member.Target is VariableNode reading && GivenWhenMade(reading, member.Name, region)) return null;
                // An owner with no name is shown as "its type".
                return $"{owner.Name ?? "its type"}.{member.Name} is {field.ValueType}";
            case VariableNode variable:
                return VariableNullSource(variable, region, depth);
        }
        return null;
    }

    static bool IsCollection(string type)
    {
        // The nullable mark is ignored, so "list?" and "map(string, int)?" count as collections.
        var value = type.Trim().TrimEnd('?').Trim();
        return value.EndsWith("[]", StringComparison.Ordinal) || value == "list" || value == "map" || value == "set"
            || value.StartsWith("set(", StringComparison.Ordinal) || value.StartsWith("map(", StringComparison.Ordinal) || value.StartsWith("list(", StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether the variable's value was made with <paramref name="field"/> given
    /// a real value: <c>$subject = Person(name: "Ada", date: "1815")</c>. Checked
    /// only for a direct read of the field, where the construction site is known;
    /// anything else stays checked by hand.
    /// </summary>
    bool GivenWhenMade(VariableNode variable, string field, ExpressionRegion region)
    {
        var source = region.Source.ToSource(variable.Span.Start);
        if (region.Scope?.Lookup(variable.Name, source) is not { } symbol) return false;
        var (value, _) = LastAssignment(symbol, source);
        var arguments = value switch
        {
            CallNode call => call.Arguments,
            CommandCallNode command => command.Arguments,
            _ => Enumerable.Empty<ArgumentNode>()
        };
        // The first argument naming the field decides; positional arguments never count.
        foreach (var argument in arguments)
        {
            if (argument.Name == field)
                return !(argument.Value is LiteralNode { Kind: LiteralKind.Null });
            // An unnamed map argument supplies fields through its keys.
            if (argument.Name == null && argument.Value is MapNode structure
                && structure.Entries.FirstOrDefault(e => e.Key == field) is { } entry)
                return !(entry.Value is LiteralNode { Kind: LiteralKind.Null });
        }
        return false;
    }

    string VariableNullSource(VariableNode variable, ExpressionRegion region, int depth)
    {
        var source = region.Source.ToSource(variable.Span.Start);
        if (region.Scope?.Lookup(variable.Name, source) is not { Kind: SymbolKind.Variable or SymbolKind.Parameter } symbol)
            return null;
        // A parameter's type comes from its parameter declaration, not DeclaredType.
        var declared = symbol.Kind == SymbolKind.Parameter ? symbol.ParameterType : symbol.DeclaredType;
        // An assignment found earlier in the file takes precedence over the declared type.
        var (assigned, where) = LastAssignment(symbol, source);
        if (assigned != null)
        {
            if (assigned is LiteralNode { Kind: LiteralKind.Null }) return null;
            // The assigned expression is checked in the region where it was written.
            return NullSource(assigned, where, depth + 1);
        }
        // Reports from the declaration only when its type ends in '?', e.g. "$name is declared
        // string?".
        if (declared == null || !declared.Trim().EndsWith('?')) return null;
        return "$" + variable.Name + " is declared " + declared.Trim();
    }

    /// <summary>
    /// The value <paramref name="symbol"/> holds at <paramref name="before"/>: the
    /// nearest assignment earlier in the file, whether a <c>let</c>/<c>set</c>
    /// element or a plain assignment.
    /// </summary>
    (ExprNode Node, ExpressionRegion Region) LastAssignment(Symbol symbol, int before)
    {
        (ExprNode Node, ExpressionRegion Region) last = default;
        // Starts below any offset, so the first earlier assignment always wins over none.
        var lastAt = -1;
        foreach (var assigned in result.Regions)
        {
            if (assigned.Parse?.Root == null || assigned.Scope == null) continue;
            if (assigned.Element?.Name is "let" or "set" && assigned.Attribute?.Name == "value"
                && assigned.Element.GetAttributeValue("name")?.Trim().TrimStart('$') == symbol.Name)
            {
                var at = assigned.Element.Span.Start;
                // Scope is checked at the element's end, so a same-named variable in an inner
                // scope isn't taken for this one.
                if (at < before && at > lastAt && SameSymbol(assigned, symbol, assigned.Element.Span.End))
                { lastAt = at; last = (assigned.Parse.Root, assigned); }
                // A let/set value region isn't scanned for plain assignments inside it.
                continue;
            }
            foreach (var node in Descendants(assigned.Parse.Root).OfType<AssignmentNode>())
                if (node.Name == symbol.Name && node.Target is VariableNode or IdentifierNode && node.Operator == "=")
                {
                    // Converted to a file offset to compare with before and with let/set elements.
                    var at = assigned.Source.ToSource(node.Span.Start);
                    // A strict comparison: of two assignments at the same offset, the one found
                    // first stays.
                    if (at >= before || at <= lastAt
                        || !SameSymbol(assigned, symbol, assigned.Source.ToSource(node.Span.End))) continue;
                    lastAt = at; last = (node.Value, assigned);
                }
        }
        // With no earlier assignment this is (null, null).
        return last;
    }

    /// <summary>
    /// Whether <paramref name="symbol"/> is what the name refers to at
    /// <paramref name="offset"/> — the nearest declaration must be this
    /// symbol, not an outer one with the same name.
    /// </summary>
    static bool SameSymbol(ExpressionRegion region, Symbol symbol, int offset)
        => ReferenceEquals(region.Scope.Innermost(offset).Lookup(symbol.Name, offset), symbol)
        || ReferenceEquals(region.Scope.Lookup(symbol.Name, offset), symbol);

    static IEnumerable<ExprNode> Descendants(ExprNode node)
    {
        if (node is null) yield break;
        // Pre-order: the node comes before its children.
        yield return node;
        foreach (var child in node.Children)
            foreach (var child2 in Descendants(child))
                yield return child2;
    }

    /// <summary>The text of <paramref name="span"/> without whitespace, so spellings compare regardless of spacing.</summary>
    static string Squeeze(string text, TextSpan span)
    {
        // A span reaching past the text can't be read; it compares as nothing.
        if (span.End > text.Length) return string.Empty;
        return new string(text.Substring(span.Start, span.Length).Where(c => !char.IsWhiteSpace(c)).ToArray());
    }

    /// <summary>
    /// Whether a guard's test proves <paramref name="written"/> isn't null when
    /// the test is <paramref name="whenTrue"/>. Only comparisons with null,
    /// truthiness tests and their negations and combinations count.
    /// </summary>
    static bool Guards(ExprNode test, string written, bool whenTrue, string text)
    {
        switch (test)
        {
            case BinaryNode { Operator: "!=" or "!==" or "==" or "===" } check:
                // Null may be on either side: `null != $x` and `$x != null` both count.
                var subject = check.Right is LiteralNode { Kind: LiteralKind.Null } ? check.Left
                    : check.Left is LiteralNode { Kind: LiteralKind.Null } ? check.Right : null;
                return subject != null && Squeeze(text, subject.Span) == written
                    && ((check.Operator is "!=" or "!==") ? whenTrue : !whenTrue);
            case BinaryNode { Operator: "&&" or "and" } both:
                // A true && means both sides held, so either side can carry the guard.
                return whenTrue && (Guards(both.Left, written, true, text) || Guards(both.Right, written, true, text));
            case BinaryNode { Operator: "||" or "or" } either:
                // A false || means both sides failed, so either side's falseness can carry the
                // guard.
                return !whenTrue && (Guards(either.Left, written, false, text) || Guards(either.Right, written, false, text));
            case BinaryNode { Operator: "is" } check:
                // A true type test means the value isn't null.
                return whenTrue && Squeeze(text, check.Left.Span) == written;
            case UnaryNode { Operator: "!" or "not" } negation:
                return Guards(negation.Operand, written, !whenTrue, text);
            // Never taken as a truthiness test of the value.
            case CastNode or LambdaNode:
                return false;
            default:
                // `$region.cinema` on its own is true exactly when it has a value.
                return whenTrue && Squeeze(text, test.Span) == written;
        }
    }

    /// <summary>
    /// Whether <paramref name="target"/> is reached only where a test has
    /// established it isn't null — the classic <c>if (x) { x.y }</c> and
    /// <c>x &amp;&amp; x.y</c>. Reaching the member can only happen when the
    /// left operand was truthy, and a truthy object isn't null.
    /// </summary>
    static bool GuardedWithin(ExprNode node, ExprNode target, string written, string text)
    {
        // The target itself is never its own guard, and only nodes that contain it are searched.
        if (node == null || node == target || !node.Span.Contains(target.Span.Start)) return false;
        switch (node)
        {
            // The right operand of && runs only when the left was truthy, the right of || only
            // when the left was falsy, and each ternary branch only under its own outcome of the
            // condition.
            case BinaryNode { Operator: "&&" or "and" } both when both.Right.Span.Contains(target.Span.Start)
                && Guards(both.Left, written, true, text):
            case BinaryNode { Operator: "||" or "or" } either when either.Right.Span.Contains(target.Span.Start)
                && Guards(either.Left, written, false, text):
            case ConditionalNode ternary when ternary.WhenTrue != null
                && ternary.WhenTrue.Span.Contains(target.Span.Start) && Guards(ternary.Condition, written, true, text):
            case ConditionalNode { WhenFalse: not null } otherwise when otherwise.WhenFalse.Span.Contains(target.Span.Start)
                && Guards(otherwise.Condition, written, false, text):
                return true;
        }
        foreach (var child in node.Children)
            if (child != null && GuardedWithin(child, target, written, text)) return true;
        return false;
    }

    bool GuardedByStatements(MarkupElement element, string written)
    {
        for (MarkupElement node = element; node?.Parent != null; node = node.Parent)
        {
            var parent = node.Parent;
            // Only a guard in body the element is *inside* protects it -- the
            // condition in the element's own attribute is evaluated before it
            // runs, so `if (x.y > 0)` guards nothing.
            if (parent.Name is var controls1 && (controls1 == "if" || controls1 == "elif" || controls1 == "while")
                && TestGuards(parent, written, whenTrue: true)) return true;
            // `elif`/`else` run only when an earlier test was false.
            if (parent.Name is var controls2 && (controls2 == "elif" || controls2 == "else")
                && EarlierTests(parent).Any(t => TestGuards(t, written, whenTrue: false))) return true;
            // After an earlier `if` with no elif/else whose body always leaves, the code that
            // follows runs only when that test was false.
            foreach (var earlier in SiblingsBefore(node))
            {
                if (earlier.Name != "if" || !ExitsAlways(earlier) || HasElse(earlier)) continue;
                if (TestGuards(earlier, written, whenTrue: false)) return true;
            }
            // A guard outside this function proves nothing about a call inside
            // it — the function may be reached by other callers, or the value
            // may have changed since the check ran.
            if (parent.Name is var scope && scope is "fn" or "method" or "construct" || parent.GetAttribute("params") != null)
                return false;
        }
        return false;
    }

    bool TestGuards(MarkupElement statement, string written, bool whenTrue)
    {
        // A statement without a parsed test guards nothing.
        var region = result.Regions.FirstOrDefault(r => r.Element == statement && r.Attribute?.Name == "test");
        return region?.Parse?.Root is { } root && Guards(root, written, whenTrue, region.Source.Value);
    }

    static IEnumerable<MarkupElement> EarlierTests(MarkupElement branch)
    {
        // Walks back through the elif chain and stops at its `if`; anything else in between ends
        // it.
        for (var e = PreviousElement(branch); e != null && e.Name is "if" or "elif"; e = PreviousElement(e))
        {
            yield return e;
            if (e.Name == "if") yield break;
        }
    }

    static IEnumerable<MarkupElement> SiblingsBefore(MarkupElement e)
    {
        foreach (var sibling in e.Parent?.Children ?? [])
        {
            if (sibling == e) break;
            // Text and other non-element children are skipped.
            if (sibling is MarkupElement before) yield return before;
        }
    }

    static bool HasElse(MarkupElement statement) => NextElement(statement)?.Name is "elif" or "else";

    /// <summary>Whether the element's body ends in a statement that leaves it.</summary>
    static bool ExitsAlways(MarkupElement body)
        => body.Children.OfType<MarkupElement>().LastOrDefault()?.Name is "return" or "throw" or "break" or "continue" or "exit";

    /// <summary>
    /// Whether the region is in one of the record's own methods — a <c>fn</c>
    /// or <c>construct</c> of the element that declares the field — and not in
    /// a handler or binding attribute.
    /// </summary>
    bool InOwnMethod(Symbol field, ExpressionRegion region)
    {
        // Only in code files.
        if (!IsCodeFile || field is null || !field.IsField || field.DeclaringElement is null || region is null)
            return false;
        // The region must lie in the document's own markup.
        if ((region.Parse is null && region.Template is null) || result.MarkupAt(region.SourceSpan.Start) != result.Markup)
            return false;
        var attribute = region.Attribute;
        // Handler and binding attributes aren't method bodies even inside a record.
        if (attribute is not null && (HandlerShorthands.WindowNames.Contains(attribute.Name)
            || attribute.Name == "bind" || attribute.Name.StartsWith("on_", StringComparison.Ordinal)))
            return false;
        for (var element = region.Element; element != null; element = element.Parent)
        {
            if (element.Name is not ("fn" or "construct")) continue;
            // A fn's owner is its parent element; a fn or construct inside a construct belongs to
            // the element around that construct.
            var owner = element.Name == "fn" ? element.Parent : element;
            if (owner?.Name == "construct") owner = owner.Parent;
            // The innermost fn or construct decides; outer ones are not consulted.
            return owner == field.DeclaringElement;
        }
        return false;
    }

    /// <summary>The nearest ancestor that isn't a pass-through element.</summary>
    static MarkupElement OwningParent(MarkupElement e)
    {
        var parent = e.Parent;
        // Pass-through names are compared without any prefix.
        while (parent != null && PassThrough.Contains(ElementInfo.BareName(parent.Name)))
            parent = parent.Parent;
        return parent;
    }

    // Inside a loop whose item may hold a field of the same name, `.name`
    // would read the item's; the record's own is spelt out then.
    string OwnFieldSpelling(string name, int at)
        => !LoopItemsAt(at).Any(item => Holds(item.Shape, name) is not false) ? "." + name : "$this." + name;

    void CheckOwnFieldRead(VariableNode v, Symbol field, ExpressionRegion region)
    {
        if (!InOwnMethod(field, region)) return;
        var span = region.Source.ToSource(v.Span);
        var suggestion = OwnFieldSpelling(v.Name, span.Start);
        Report(span, DiagnosticSeverity.Warning, "KS6012",
            "Write " + suggestion + " for the record's own field: $" + v.Name + " isn't used inside its methods.",
            new QuickFix("Change to " + suggestion, new TextChange(span, suggestion)));
    }

    void CheckOwnFieldWrite(string name, TextSpan nameSpan, Symbol field, ExpressionRegion region)
    {
        if (!InOwnMethod(field, region)) return;
        var suggestion = OwnFieldSpelling(name, nameSpan.Start);
        Report(nameSpan, DiagnosticSeverity.Warning, "KS6012",
            "Write " + suggestion + " = ... to set the record's own field.",
            new QuickFix("Change to " + suggestion, new TextChange(nameSpan, suggestion)));
    }

    /// <summary>
    /// In a record's method, suggests the record's own spelling for
    /// <c>this.name</c>.
    /// </summary>
    void CheckThisMember(MemberNode member, ExpressionRegion region, Scope scope)
    {
        if (!IsCodeFile
            || member.Target is not IdentifierNode { Name: "this" } thisWords
            || region.Parse is null
            || region.Source.Value is var text && thisWords.Span.Start < text.Length && text[thisWords.Span.Start] == '.'
            || scope.Lookup("this", region.Source.ToSource(thisWords.Span.Start)) is null)
            return;
        // The whole `this.name` is replaced, e.g. `this.title` becomes `.title`.
        var span = region.Source.ToSource(TextSpan.FromBounds(thisWords.Span.Start, member.NameSpan.End));
        var suggestion = OwnFieldSpelling(member.Name, span.Start);
        Report(span, DiagnosticSeverity.Warning, "KS6012",
            "Write " + suggestion + " for the record's own field.",
            new QuickFix("Change to " + suggestion, new TextChange(span, suggestion)));
    }

    void ImportPackage(string package, bool aliased = false)
    {
        foreach (var p in catalog.WithRequired(package))
        {
            importedPackages.Add(p);
            // An alias hides the package's own commands; the packages it
            // requires still come in unqualified.
            if (!aliased || p != package)
                unqualifiedCommandPackages.Add(p);
        }
    }

    void ResolvePackages(Scope root)
    {
        // The core package always provides the native nodes available in every document.
        ImportPackage("KScript.Core");
        result.UnqualifiedCommandPackages = unqualifiedCommandPackages;
        // Only a script has to import what it uses; pages and other documents get the
        // default packages plus their own imports.
        if (!ChecksImports)
        {
            // Non-script documents get the default packages without having to import them.
            foreach (var name in PageElementNames.DefaultPackages)
                ImportPackage(name);
            foreach (var element in result.Markup.DescendantElements())
                if (element.Name == "import")
                    if (element.GetAttribute("package") is { Value: not null } pkg)
                    {
                        HoistPackageImport(element, pkg, root);
                        pageImports.Add(catalog.FindPackage(pkg.ValueText.Trim()) ?? string.Empty);
                    }
            // The list holds the packages imported up to this point.
            result.ImportedPackages = new List<string>(importedPackages);
            return;
        }
        var isTestFile = TestSettings.IsTestFileName(result.Path);
        // A test file also gets the test package.
        if (isTestFile) ImportPackage("KScript.Test");
        foreach (var name in ProjectPackages(isTestFile))
        {
            var package = catalog.FindPackage(name);
            if (package is not null) ImportPackage(package);
        }
        foreach (var element in result.Markup.DescendantElements())
        {
            // A prefixed element name brings in the package the element comes from.
            if (element.Name.StartsWith("KScript.", StringComparison.Ordinal))
            {
                // Drops the 8-character "KScript." prefix, so "KScript.Chart" is looked up as
                // "Chart".
                if (catalog.GetElement(element.Name[8..]) is { Package: { } package })
                    ImportPackage(package);
            }
            else if (element.Name == "import" && element.GetAttribute("package") is { Value: not null } pkg)
            {
                // A script's import element is hoisted but not added to pageImports.
                HoistPackageImport(element, pkg, root);
            }
        }
        result.ImportedPackages = new List<string>(importedPackages);
    }

}

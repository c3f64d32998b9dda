using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    // type names declared in this file are PascalCase, their fields and all
    // other names snake_case; each name is reported once where it is declared
    void CheckNamingStyle()
    {
        // Keyed by declaration place and name, so a symbol listed twice, or a field, is reported
        // once. Types and fields share the set.
        var reported = new System.Collections.Generic.HashSet<(int, string)>();
        foreach (var symbol in result.Symbols.ToList())
        {
            // Symbols with a source path come from other files.
            if (symbol.SourcePath is not null) continue;
            if (symbol.Kind is SymbolKind.Import or SymbolKind.BuiltIn or SymbolKind.FrontMatter
                || string.IsNullOrEmpty(symbol.Name) || !Nameable.IsMatch(symbol.Name)) continue;
            if (!reported.Add((symbol.DeclarationSpan.Start, symbol.Name))) continue;
            // With no name to underline at the declaration there is nothing to report.
            var written = WrittenName(symbol.DeclarationSpan, symbol.Name);
            if (written is null) continue;
            var element = symbol.DeclaringElement?.Name;
            // Type symbols are judged by PascalCase only and never go on to the snake_case check
            // below.
            if (TypeInference.IsTypeSymbol(symbol) && element is "type" or "model" or "enum" or "error" or "job" or "event")
            {
                if (!PascalCase.IsMatch(symbol.Name))
                {
                    var what = element == "error" ? "error type" : element;
                    ReportName(written.Value,
                        $"Name the {what} {ToPascalCase(symbol.Name)}: types, models, enums, error types and jobs are PascalCase.", null);
                }
                // Fields are checked even when the type's own name is fine. A field without a
                // written name at its declaration is skipped.
                foreach (var field in symbol.Shape?.Instance?.Fields.Values.ToList() ?? new System.Collections.Generic.List<FieldInfo>())
                {
                    if (field.Declaration is not { } declared || WrittenName(declared, field.Name) is not { } at) continue;
                    if (Nameable.IsMatch(field.Name) && !SnakeCase.IsMatch(field.Name) && reported.Add((at.Start, field.Name)))
                    {
                        ReportName(at, $"Name the field {ToSnakeCase(field.Name)}: fields are snake_case.", null);
                    }
                }
                continue;
            }
            if (SnakeCase.IsMatch(symbol.Name) || symbol.Name == "_") continue;
            var kind = symbol.Kind switch
            {
                SymbolKind.Function => "function",
                SymbolKind.Parameter => "parameter",
                SymbolKind.Constant => "constant",
                _ => "variable",
            };
            var snake = ToSnakeCase(symbol.Name);
            // Only variables get a rename fix, because RenameInFile returns null for other kinds.
            ReportName(written.Value,
                $"Name the {kind} {snake}: variables, functions, parameters and fields are snake_case.", RenameInFile(symbol, snake));
        }
    }

    void ReportName(TextSpan span, string message, System.Collections.Generic.IReadOnlyList<QuickFix>? fixes)
    {
        Report(span, DiagnosticSeverity.Information, "KS6013", message, fixes);
    }

    // the name where it stands in the span, with nothing but a $ before it and
    // no more of a longer name after it
    TextSpan? WrittenName(TextSpan span, string name)
    {
        // An empty span, or one past the end of the source, has no name to find.
        if (span.Length == 0 || span.End > source.Length) return null;
        var text = source.Text.Substring(span.Start, span.Length);
        var at = text.IndexOf(name, System.StringComparison.Ordinal);
        // Only whitespace and a $ may come before the name, so "$total = 0" finds total.
        if (at < 0 || text.Substring(0, at).Trim().TrimStart('$').Length > 0) return null;
        var end = at + name.Length;
        // A following identifier character or hyphen means this is part of a longer name, as with
        // total in "total-count".
        if (end < text.Length && (Lexer.IsIdentChar(text[end]) || text[end] == '-')) return null;
        return new TextSpan(span.Start + at, name.Length);
    }

    // renames a variable at its declaration and every reference in this file,
    // unless the new name is taken, is a keyword, or a reference can't be found
    System.Collections.Generic.IReadOnlyList<QuickFix>? RenameInFile(Symbol symbol, string name)
    {
        // The new name must be snake_case, unused by any symbol in the result, and not a keyword.
        if (symbol.Kind is not (SymbolKind.Variable or SymbolKind.LoopVariable) || !SnakeCase.IsMatch(name)
            || result.Symbols.Any(s => s.Name == name)
            || name is "true" or "false" or "null" or "and" or "or" or "not" or "in" or "is") return null;
        var changes = new System.Collections.Generic.List<TextChange>();
        // The same variable declared more than once in this file is renamed everywhere together.
        foreach (var same in result.Symbols.Where(s => s.Name == symbol.Name && s.Kind == symbol.Kind && s.SourcePath is null))
        {
            foreach (var reference in result.ReferencesTo(same))
            {
                // One reference that can't be located drops the whole fix, so no rename is left
                // half done.
                if (WrittenName(reference.Span, symbol.Name) is not { } at) return null;
                // Same-named symbols can share references, so each place is changed once.
                if (!changes.Any(c => c.Span.Start == at.Start)) changes.Add(new TextChange(at, name));
            }
        }
        return changes.Count == 0 ? null
            : new[] { new QuickFix($"Rename to {name}", changes.OrderBy(c => c.Span.Start).ToArray()) };
    }

    // the name written in snake_case
    internal static string ToSnakeCase(string name) => NameCase.Snake(name);

    // the name written in PascalCase
    internal static string ToPascalCase(string name) => NameCase.Pascal(name);

    // copies the ahead and behind fields to a shape that doesn't have them
    static void CopyNeighbours(TypeShape from, TypeShape to)
    {
        foreach (var n in new[] { "ahead", "behind" })
        {
            // Fields the target already has are kept.
            if (from.Fields.TryGetValue(n, out var f) && !to.Fields.ContainsKey(n)) to.Fields[n] = f;
        }
    }

    // a type with methods or a factory gets generated ahead and behind fields,
    // typed as the furthest base up its chain that is itself a refinement
    void AddNeighbours(MarkupElement e, TypeShape shape)
    {
        // An ahead field already present, declared or added, leaves both fields as they are.
        if (shape.Fields.ContainsKey("ahead")) return;
        if (shape.Methods.Count == 0 && e.GetAttribute("factory") is null) return;
        var line = shape;
        var source = shape.Name;
        var seen = new System.Collections.Generic.HashSet<MarkupElement> { e };
        // The walk follows the first base named. It stops at an unknown base, a cycle, an
        // undeclared base or one that is not a refinement. For C : B : A, where only B has a
        // refinement base, the fields are typed B?.
        for (var element = e; WithNames(element).FirstOrDefault() is { } written;)
        {
            var baseElement = TypeElementNamed(TypeInference.WithoutTypeArguments(written));
            if (baseElement is null || !seen.Add(baseElement) || !result.DeclaredTypes.TryGetValue(baseElement, out var bs)
                || bs.RefinementBase is null) break;
            line = bs;
            source = bs.Name;
            element = baseElement;
        }
        foreach (var n in new[] { "ahead", "behind" })
        {
            // Marked generated and nullable so IsNeighbour can tell them from declared fields.
            shape.Fields[n] = new FieldInfo(n, line, null, Runtime.Neighbours.Description(n), $"{source}?", true) { MayBeNull = true, Generated = true };
        }
    }

    // the generated ahead or behind field, not one a declaration wrote
    internal static bool IsNeighbour(FieldInfo field) => field.Generated && field.Symbol is null
        && Runtime.Neighbours.IsName(field.Name) && field.Description == Runtime.Neighbours.Description(field.Name);

    // a read of a generated ahead or behind field is reported unless the type
    // the read stands in has the same field; returns whether the member was one
    private bool CheckNeighbour(TypeShape target, MemberNode member, ExpressionRegion region, Scope scope)
    {
        // False tells the caller this is some other member.
        if (!target.Fields.TryGetValue(member.Name, out var field) || !IsNeighbour(field)) return false;
        var at = region.Source.ToSource(member.NameSpan.Start);
        var thisShape = ThisAt(scope, at);
        // Inside a type whose own field of this name has the same type, the read is allowed.
        if (thisShape is not null && thisShape.Fields.TryGetValue(member.Name, out var own)
            && own.DeclaredType == field.DeclaredType) return true;
        var of = field.DeclaredType.TrimEnd('?');
        Report(region.Source.ToSource(member.NameSpan), DiagnosticSeverity.Warning, "KS5010",
            Runtime.Neighbours.NotRead(of, member.Name), null);
        // True even when reported, so the member is not checked again as an ordinary field.
        return true;
    }
}

using System.Collections.Concurrent;
using System.Text.Json;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    /// <summary>Reads an import path and reports the public members its source declares.</summary>
    private Dictionary<string, ImportedName>? ImportedTypes(string path)
    {
        if (importCache.TryGetValue(path, out Dictionary<string, ImportedName>? cached)) return cached;
        string? source = files.ReadText(path);
        if (source is null) return null;
        string? fingerprint = NativesFingerprint(path);
        // Remembered members are reused only when the file's fingerprint is unchanged and the very
        // same catalog instance is in use, since another catalog could resolve the members
        // differently.
        if (fingerprint is not null && NativeExports.TryGetValue(path, out var remembered)
            && remembered.Fingerprint == fingerprint && ReferenceEquals(remembered.Catalog, catalog))
        {
            importCache[path] = remembered.Members;
            return remembered.Members;
        }

        analysingImports ??= new HashSet<string>(StringComparer.Ordinal);
        bool topLevel = analysingImports.Count == 0;
        // The outermost import starts a per-run cache that nested imports share, so a file
        // imported twice within one run is analysed once. The finally block drops it.
        if (topLevel)
            nestedImportCache = new Dictionary<string, Dictionary<string, ImportedName>>(StringComparer.Ordinal);
        else if (nestedImportCache is not null && nestedImportCache.TryGetValue(path, out var shared))
        {
            importCache[path] = shared;
            return shared;
        }

        // A path already on the in-progress set means a cycle. The caller gets null rather than
        // recursing.
        if (!analysingImports.Add(path)) return null; // A cycle of imports has no member list yet.
        try
        {
            var imported = AnalyzeFile(source, path, files, catalog);
            var members = new Dictionary<string, ImportedName>(StringComparer.Ordinal);
            // Only the root scope and the scopes that exactly cover a root element's content are
            // exported. Anything declared deeper stays private to the imported file.
            var callableScopes = new HashSet<Scope>(imported.RootScope.Children.Where(c => imported.Markup.RootElements
                .Any(r => r.ContentSpan.Equals(c.Span)))) { imported.RootScope };
            // A null SourcePath keeps this to the file's own declarations, so its own imports are
            // not re-exported.
            foreach (var symbol in imported.Symbols.Where(s => s.SourcePath is null && s.DeclaringElement is not null))
            {
                if (symbol.Kind == SymbolKind.Function && callableScopes.Any(scope => scope.Symbols.Any(r => ReferenceEquals(r.Symbol, symbol))))
                    // Declare the named parameter types so a call from the importing file is checked like an
                    // ordinary function, not rejected as taking no arguments.
                    members.TryAdd(symbol.Name, new ImportedName(SymbolKind.Function, symbol.ReturnShape,
                        symbol.EscapingErrors,
                        symbol.Parameters.Where(p => p.Type is not null)
                            .Select(p => (p.Name, Type: imported.RootScope.Lookup(
                                TypeText.ItemOf(p.Type!) ?? TypeText.WithoutOptional(p.Type!).Trim(), int.MaxValue)))
                            .Where(p => p.Type is not null && TypeInference.IsTypeSymbol(p.Type!))
                            .GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First().Type, StringComparer.Ordinal)));
                else if (symbol.Kind is SymbolKind.Constant or SymbolKind.Variable
                         && callableScopes.Any(scope => scope.Symbols.Any(r => ReferenceEquals(r.Symbol, symbol))))
                    members.TryAdd(symbol.Name, new ImportedName(symbol.Kind, symbol.Shape));
            }

            importCache[path] = members;
            // Only an outermost analysis is remembered across calls. A nested one can have seen an
            // import still in progress as null, so its list may be incomplete outside this run.
            if (fingerprint is not null && topLevel) NativeExports[path] = (fingerprint, catalog, members);
            if (nestedImportCache is not null) nestedImportCache[path] = members;
            return members;
        }
        finally
        {
            // This runs even when analysis throws, so a failed import is not later taken for a
            // cycle.
            analysingImports.Remove(path);
            if (topLevel) nestedImportCache = null;
        }
    }

    /// <summary>Records what a KScript <c>fn</c> method returns: the type of its <c>value</c>, of each
    /// bare <c>&lt;return&gt;</c> in it, or of every <c>return</c> of a fenced body.</summary>
    private void RecordReturnShape(MarkupElement fn, IReadOnlyList<TypeShape>? typeFallbacks = null)
    {
        var symbol = result.Symbols.FirstOrDefault(s => s.Kind == SymbolKind.Function
            && ReferenceEquals(s.DeclaringElement, fn) && s.SourcePath is null);
        if (symbol is null) return;
        string? declared = fn.GetAttributeValue("returns")?.Trim();
        // `typeFallbacks` is the list an ancestor that handles its own returns just filled in: then this
        // declaration's own returns, too, are already paired with that ancestor's declared type.
        var shapes = typeFallbacks is null ? [] : typeFallbacks.ToList();
        foreach (var region in result.Regions)
        {
            if (region.Attribute?.Name != "value") continue;
            var expr = region.Parse?.Root;
            if (expr is null || !(ReferenceEquals(region.Element, fn)
                || (region.Element.Name == "return" && (region.Element.Ancestors().FirstOrDefault(
                    a => IsKScriptElementName(a, "fn")) == fn)))) continue; // A return of a nested function belongs to it.
            var shape = Infer(expr, region);
            if (declared == "Component" && shape.Type is not ("any" or "Component"))
                Report(region.SourceSpan, DiagnosticSeverity.Warning, "KS3006", "Returning a Component requires a fenced HTML block or a function that returns one.");
            if (declared == "ComponentStyle" && shape.Type is not ("any" or "ComponentStyle"))
                Report(region.SourceSpan, DiagnosticSeverity.Warning, "KS3006", "Returning a ComponentStyle requires a CSS or KScript CSS fence (css or ks.css).");
            // With fallbacks the enclosing function has already checked these returns against its
            // own type, so they are not reported twice.
            if (declared is not null and not ("Component" or "ComponentStyle") && typeFallbacks is null)
            {
                var notSaidFor = "(the function returns " + declared + ")";
                // The record check runs only when plain assignment raises no problem. At most one
                // message is given per return.
                var problem = AssignProblem(shape, declared) ?? RecordProblem(shape, declared, region.SourceSpan.Start);
                if (problem is not null)
                    Report(region.SourceSpan, DiagnosticSeverity.Warning, "KS5005",
                        $"This function returns {declared}, but {problem}.", TextFixes(expr, shape, declared, region));
                else
                    CheckTypedLiteral(expr, declared, region.Source, null, 0, notSaidFor);
                // A plain string literal is recorded against the declared type, so its content can
                // be checked as that type.
                if (expr is LiteralNode { Kind: LiteralKind.String, Template: null } returned)
                    result.ExpectedTypes.Add(new ExpectedType(region.Source.ToSource(returned.Span), declared, null, null));
            }

            shapes.Add(shape);
        }

        // A declared return type that nothing ever gives: every call gets null.
        if (typeFallbacks is null && declared is not null && declared.Length > 0
            && !declared.EndsWith("?", StringComparison.Ordinal)
            && declared is not ("any" or "null" or "Component" or "ComponentStyle")
            && fn.GetAttributeValue("value") is null && fn.GetAttributeValue("signature") is null
            && !BlockFunctions.GivesValue(fn))
            Report(symbol.DeclarationSpan, DiagnosticSeverity.Warning, "KS5005",
                $"{symbol.Name}() says it returns {declared}, but it never returns a value, so every call gets null. Return one: return ..., or write {declared}? if it may give nothing.");
        var returnShape = declared is "Component" or "ComponentStyle"
            ? new TypeShape(declared)
            : declared is not null ? TypeNamed(declared, fn.Span.Start) : null;
        // A declared type that TypeNamed cannot resolve falls back to the unified returns, just
        // like no declaration.
        returnShape ??= Unify(shapes);
        // A vaguer result never replaces a specific shape already recorded. For example, a symbol
        // holding number keeps it when this pass yields any, unless an ancestor supplied the
        // returns.
        if (typeFallbacks is not null || returnShape.Type != "any" || symbol.ReturnShape.Type == "any") symbol.ReturnShape = returnShape;
    }

    /// The types several return paths of a function unify into (what a call of it is taken for), or
    /// `any` when none has established one: either no return gives one, or the returns are different,
    /// so the function is not generic.
    internal static TypeShape Unify(IEnumerable<TypeShape?> shapes)
    {
        var known = shapes.Where(s => s is not null && !s.IsVague).Cast<TypeShape>().ToList();
        if (known.Count == 0)
            return shapes.Any(s => s?.Type == "null") ? new TypeShape("null") : TypeShape.Unknown;
        var first = known[0];
        // Different base types give any. For example, number and string returns make the call's
        // type unknown.
        if (known.Any(s => s.Type != first.Type)) return TypeShape.Unknown;
        if (first.RefinementBase is not null)
        {
            // Refinements under different names unify to what their chains share.
            if (!known.All(s => s.Name == first.Name)) return CommonRefinement(known);
            return first;
        }

        // Map returns merge their fields, and the first return to name a field fixes its type. For
        // example, {a: number} and {a: string, b: bool} give {a: number, b: bool}.
        if (first.Type != "map" || known.Count == 1) return first;
        var fields = new TypeShape("map");
        foreach (var shape in known)
            foreach (var field in shape.Fields) fields.Fields.TryAdd(field.Key, field.Value);
        return fields;
    }

    /// <summary>The refinement-base shape a set of returns all having refinements of it (names that
    /// differ as well) unify into: whatever the bases agree on, minus anything one of them has in its
    /// own words. Not something of its own: what the shared ancestor does still, just not what each
    /// refinement does.</summary>
    private static TypeShape CommonRefinement(List<TypeShape> known)
    {
        var common = known[0].RefinementBase;
        // Each one refines the one below it: the closest ancestor they all have is what they agree on.
        while (common?.RefinementBase is not null
               && !known.All(s => Ancestors(s).Any(a => a.Name == common.Name)))
            common = common.RefinementBase;
        // These are method names present somewhere in every return's chain, whether on the
        // refinement itself or an ancestor.
        var agreed = known.Select(s => Ancestors(s).SelectMany(a => a.Methods.Keys).ToList())
            .Aggregate((set, next) => set.Intersect(next, StringComparer.Ordinal).ToList())
            .Distinct(StringComparer.Ordinal).ToList();
        // When the common ancestor already has every agreed method, it is the answer as it stands.
        if (common is null || agreed.All(n => Ancestors(common).Any(a => a.Methods.ContainsKey(n))))
            return common ?? TypeShape.Unknown;
        var shape = new TypeShape(known[0].Type) { Declared = known[0].Declared, Element = known[0].Element, RefinementBase = common };
        foreach (var name in agreed)
            shape.Methods[name] = Ancestors(known[0]).Select(a => a.Methods.TryGetValue(name, out var m) ? m : null).First(m => m is not null)!;
        return shape;
    }

    /// A refinement's shape first: then the shape of what it is built on, up to where the builtin takes over.
    private static IEnumerable<TypeShape> Ancestors(TypeShape shape)
    {
        // The shape itself comes first, then each base in turn.
        for (var ancestor = (TypeShape?)shape; ancestor is not null; ancestor = ancestor.RefinementBase)
            yield return ancestor;
    }

    /// Widens what a written location holds by what is assigned to it. Nothing earlier holds the
    /// assigned shape or a shape it narrows: when what the location holds already applies to the
    /// assigned shape, it is the more relevant witness, since a shape cannot narrow the universal
    /// builtin. Vague shapes leave witnesses alone either way, and builtins can be neither redeclared
    /// nor redefined.
    private static void Widen(Symbol? symbol, TypeShape? assigned)
    {
        // Functions, imports and builtins are never widened, and a vague assignment leaves the
        // witness as it is.
        if (symbol is null || assigned is null || assigned.IsVague
            || symbol.Kind is SymbolKind.Function or SymbolKind.Import or SymbolKind.BuiltIn) return;
        if (symbol.HoldsSeveralTypes) return; // already loose: anything it holds fits
        if (symbol.Shape.IsVague) { symbol.Shape = assigned; return; }
        // Only Unknown-kind symbols turn loose on a second type. A constant keeps its first shape,
        // and a same-type assignment changes nothing.
        if (symbol.Shape.Type != assigned.Type && symbol.Kind is SymbolKind.Variable)
        {
            // holds several different types along the way; nothing effective tells what it is,
            // so it is taken as whatever comes its way
            symbol.HoldsSeveralTypes = true;
            symbol.Shape = TypeShape.Unknown;
        }
    }

    /// A literal imported as an object or array is taken as the json shape, so a reference to a field or
    /// an element of it type-checks against what the literal declares.
    private static bool IsLiteralJson(MarkupElement e, MarkupText text)
    {
        if (e.GetAttributeValue("format")?.Trim() != "json") return false;
        var trimmed = text.Value.Trim();
        // Scalars such as a bare number or string are not taken as json shapes, even when they
        // parse.
        if (trimmed.Length == 0 || trimmed[0] is not ('{' or '[')) return false;
        try { using (JsonDocument.Parse(trimmed)) return true; }
        catch (JsonException) { return false; }
    }

    /// The shape a parameter is taken to have: its declared type if it has one, otherwise whatever its
    /// literal default is, otherwise nothing at all.
    private TypeShape ParameterShape(FunctionParameter p, int offset)
    {
        // A declared type wins over the default. An unresolvable type gives Unknown, not the
        // default's type.
        if (p.Type is not null) return TypeNamed(p.Type, offset) ?? TypeShape.Unknown;
        if (p.Default is null) return TypeShape.Unknown;
        var def = KScript.Syntax.ExpressionParser.ParseExpression(p.Default).Root;
        return def switch
        {
            LiteralNode l => l.Kind switch
            {
                LiteralKind.Number => new TypeShape("number"),
                LiteralKind.String => new TypeShape(StringBlock.ValueType(l.FenceTag)),
                LiteralKind.Bool => new TypeShape("bool"),
                _ => TypeShape.Unknown,
            },
            ListNode => new TypeShape("list"),
            MapNode => new TypeShape("map"),
            LambdaNode => new TypeShape("fn"),
            _ => TypeShape.Unknown,
        };
    }

    private void NoteMemberUse(Symbol import, string member)
    {
        // Only imported symbols carry a SourcePath, and an empty member name is never recorded.
        if (import.SourcePath is not null && !string.IsNullOrEmpty(member))
            result.ExternalUses.Add((import.SourcePath, member));
    }

    private Symbol? ReferenceMember(Symbol import, string member, TextSpan memberSpan)
    {
        NoteMemberUse(import, member);
        // The use is noted before the lookup, so a member the import does not declare still counts
        // as used there.
        if (string.IsNullOrEmpty(member) || !import.Members.TryGetValue(member, out var target)) return null;
        result.References.Add(new SymbolReference(target, memberSpan, false, false));
        return target;
    }

    /// Resource declarations use actions as member names rather than values in a scope. Mark each referenced resource and action so
    /// importing it through an attribute keeps the declaration and its methods live.
    private void NoteResourceUses(MarkupElement e, ElementInfo info, Scope scope)
    {
        if (info.Role != ElementRole.Resource || e.GetAttribute("to")?.Value is not { } target) return;
        var targetSpan = TrimmedSpan(target);
        var symbol = scope.Lookup(target.Value.Trim(), targetSpan.Start);
        if (symbol is not { Kind: SymbolKind.Import }) return;
        result.References.Add(new SymbolReference(symbol, targetSpan, false, false));
        var only = ActionNames(e.GetAttributeValue("only"));
        var except = ActionNames(e.GetAttributeValue("except"));
        // An empty only-list means every action, and except removes from that. For example,
        // except="delete" alone keeps every action but delete.
        foreach (var action in ResourceActions.Where(a => (only.Count == 0 || only.Contains(a)) && !except.Contains(a)))
            NoteMemberUse(symbol, action);
    }

    private static HashSet<string> ActionNames(string? list) => new(NameList.Names(list), StringComparer.Ordinal);

    /// <summary>Reports the symbols nothing reads. Something reads a symbol by referencing it somewhere
    /// other than its declaration, needing it (<c>&lt;return&gt;</c> without a <c>value</c>), or mentioning
    /// its name inside a text block; a declaration that names one of several declarations of a variable
    /// counts as a reference of all of them. Declarations named with a leading underscore are exempt.</summary>
    /// <param name="projectWide">The whole project was analysed, so a symbol not used here may be used by a file that includes this one.</param>
    private void CheckUnused(bool projectWide)
    {
        // Both lookups are built before any check below, since IsRead and SameDeclaration depend
        // on them.
        uses = result.References.Where(r => !r.IsDeclaration).ToLookup(r => r.Symbol);
        declarations = result.Symbols.Where(s => s.DeclarationSpan.Length > 0).ToLookup(s => (s.Name, s.DeclarationSpan));
        // Recorded before the checks below: the imports type-check calls made there walk declarations.
        foreach (var r in result.References)
        {
            // Only constants and functions count toward another file's exports. A use within the
            // declaring file is left out.
            if (r.IsDeclaration || r.Symbol.Kind is not (SymbolKind.Constant or SymbolKind.Function)) continue;
            var externalFile = r.Symbol.MethodLocation?.Path ?? r.Symbol.SourcePath;
            // A file's own definitions may satisfy its imports' expectations; every other use of an export settles what it accepts.
            if (externalFile is not null && externalFile != result.Path)
                result.ExternalUses.Add((externalFile, r.Symbol.ProjectUseName));
        }
        // Project usage is computed at most once, and only when a check first asks for it.
        ProjectUses? project = null;
        CheckEntryFunction();
        // Project-wide only: in a single file a function nothing in that file calls may have callers in another,
        // so checking it would be a guess. The same goes for non-call uses (bound to a dependency, exported).
        var calledNowhere = projectWide ? CheckUnusedFunctions(() => project ??= ProjectUsage.Find(result.Path, source.Text, files, catalog)) : [];
        CheckUnusedVariables(projectWide, () => project ??= ProjectUsage.Find(result.Path, source.Text, files, catalog));
        CheckUnusedParameters(calledNowhere, projectWide ? () => project ??= ProjectUsage.Find(result.Path, source.Text, files, catalog) : null);
        CheckUnusedImports();
    }

    /// Whether a written symbol is read anywhere in this file: something reads it by referencing
    /// it somewhere other than its declaration, needing it, or mentioning its name in a text block.
    private bool IsRead(Symbol symbol) => SameDeclaration(symbol)
        .Any(s => boundVariables.Contains(s) || mentionedInText.Contains(s)
                  || uses[s].Any(r => !r.IsWrite
                                      && (s.Kind != SymbolKind.Function
                                          || !s.DeclaringElement!.Span.Contains(r.Span.Start))));

    /// Every symbol declared under the same name at the same place: several declarations of one variable.
    private IEnumerable<Symbol> SameDeclaration(Symbol symbol) => symbol.DeclarationSpan.Length == 0
        ? [symbol]
        : declarations[(symbol.Name, symbol.DeclarationSpan)];

    /// Whether a symbol's name opts the symbol out of the unused check.
    private static bool Ignored(Symbol symbol) => symbol.Name.StartsWith("_", StringComparison.Ordinal);

    /// <summary>Whether this method is the one a derived type's member replaces: that is never meant to be
    /// called through the base name, so it counts as used. Only within one refinement chain.</summary>
    private bool ReplacesCalledMethod(Symbol fn)
    {
        // Only a fn placed directly inside a type element can be replaced by a derived type.
        if (fn.DeclaringElement?.Parent is not { } type || !IsKScriptElementName(type, "type")) return false;
        foreach (var derived in RefinementChain(type).Skip(1))
        {
            if (derived.ChildElements.FirstOrDefault(c => IsKScriptElementName(c, "fn")
                && c.GetAttributeValue("name")?.Trim() == fn.Name) is not { } replaced) continue;
            var member = result.Symbols.FirstOrDefault(s => s.Kind == SymbolKind.Function && ReferenceEquals(s.DeclaringElement, replaced));
            // The first derived type that replaces it decides. A missing member symbol counts as
            // used, and a read further down the chain is followed recursively.
            return member is null || IsRead(member) || ReplacesCalledMethod(member);
        }
        return false;
    }
}

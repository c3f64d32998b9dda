using System.IO;
using KScript.Data;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using ExprNode = KScript.Syntax.ExprNode;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    /// <summary>Drops reports that only repeat, or follow from, another report of the same mistake.</summary>
    void OneReportPerMistake()
    {
        // A string that never ends (KS1001) also makes the words at its start unknown (KS3005); only the
        // first report is kept.
        var unreadable = result.Diagnostics.Where(d => d.Code == "KS1001").Select(d => d.Span.Start).ToHashSet();
        // Matching is by start position only; the KS3005 may be longer or shorter than the KS1001.
        result.Diagnostics.RemoveAll(d => d.Code == "KS3005" && unreadable.Contains(d.Span.Start));

        // A misplaced statement (KS3007) is not reported again as unknown at the same spot.
        var misplaced = result.Diagnostics.Where(d => d.Code == "KS3007").Select(d => d.Span.Start).ToHashSet();
        result.Diagnostics.RemoveAll(d => d.Code == "KS3005" && misplaced.Contains(d.Span.Start));

        // A zero-length KS3005 marks where something is missing; a wider KS3005 that ends before it on the
        // same line reports the same mistake.
        var placed = result.Diagnostics.Where(d => d.Code == "KS3005" && d.Span.Length == 0).Select(d => d.Span.Start).ToList();
        // A wider KS3005 is dropped when some zero-length KS3005 starts at or after its end with
        // no newline in between. For example, a wide span ending at 10 and a marker at 15, with no
        // '\n' in text 10..14, drop the wide one. A marker at exactly its end searches zero
        // characters and also drops it. The markers themselves are never removed here.
        result.Diagnostics.RemoveAll(d => d.Code == "KS3005" && d.Span.Length > 0
            && placed.Any(at => at >= d.Span.End && source.Text.IndexOf('\n', d.Span.End, Math.Max(0, Math.Min(at, source.Text.Length) - d.Span.End)) < 0));

        // A syntax error on exactly the span of another error is dropped: the other report is the actual problem.
        var specific = result.Diagnostics
            .Where(d => d.Severity == DiagnosticSeverity.Error && !IsSyntaxCode(d.Code))
            .Select(d => (d.Span.Start, d.Span.Length)).ToHashSet();
        // The match is on both start and length, so a syntax error that only overlaps another
        // error stays.
        result.Diagnostics.RemoveAll(d => IsSyntaxCode(d.Code) && specific.Contains((d.Span.Start, d.Span.Length)));

        // With a broken import, names are only unknown because of it; the import's own report stays.
        if (brokenImport)
            result.Diagnostics.RemoveAll(d => d.Code != "KS4001" && IsUnknownName(d));

        // This runs after the duplicate removals above, so a syntax error already dropped as a
        // repeat no longer suppresses the hints.
        if (result.Diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error && IsSyntaxCode(d.Code)))
        {
            // Unnecessary-code hints are not reported next to a syntax error.
            result.Diagnostics.RemoveAll(d => DiagnosticCodes.IsUnnecessary(d.Code));
        }
        else if (result.Diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error && d.Code != "KS4001" && IsUnknownName(d)))
        {
            result.Diagnostics.RemoveAll(d => d.Code == "KS6005");
        }
    }

    /// <summary>
    /// KS3006 counts as an unknown name only for the "Unknown type '" message; other KS3006
    /// reports, such as the money rates problems, never trigger the removals above.
    /// </summary>
    static bool IsUnknownName(Diagnostic d) => d.Code is "KS4001" or "KS4005" or "KS5001"
        || d.Code == "KS3006" && d.Message.StartsWith("Unknown type '", StringComparison.Ordinal);
    /// <summary>
    /// A null code is never a syntax code; syntax codes are exactly those starting with "KS2".
    /// </summary>
    static bool IsSyntaxCode(string code) => code != null && code.StartsWith("KS2", StringComparison.Ordinal);

    /// <summary>Who declared the field or method reached this way, when it is private and thus visible only
    /// to its own declaration. Methods are traced back to the element that holds their declaration.</summary>
    internal static string PrivateOwner(TypeShape receiver, string name, bool method)
    {
        // The instance shape is used when there is one; a null receiver has no private owner.
        var type = receiver?.Instance ?? receiver;
        if (type == null) return null;
        if (!method)
            return type.Fields.TryGetValue(name, out var field) ? field.PrivateTo : null;
        if (!type.Methods.TryGetValue(name, out var symbol) || !TypeBody.IsPrivate(symbol.DeclaringElement)) return null;
        // The owner is the trimmed name of the element holding the declaration; it is null when
        // that element is missing or unnamed.
        return symbol.DeclaringElement.Parent?.GetAttributeValue("name")?.Trim();
    }

    /// <summary>Reports a private member reached from outside the type or model that declares it.</summary>
    void CheckPrivate(TypeShape receiver, string name, bool method, TextSpan span, ExpressionRegion region)
    {
        var owner = PrivateOwner(receiver, name, method);
        if (owner == null) return;
        foreach (var enclosing in Enclosing(region.Element))
        {
            if (enclosing.Name is not ("type" or "model")) continue;
            // Access is allowed when an enclosing type or model declares the same private member
            // with the same owner name.
            if (result.DeclaredTypes.TryGetValue(enclosing, out var declared) && PrivateOwner(declared, name, method) == owner)
                return;
        }
        Report(span, DiagnosticSeverity.Error, "KS5010", TypeBody.PrivateMessage(name, owner));
    }

    /// <summary>An expression sits in its own document and in the component whose event this file supplies.</summary>
    IEnumerable<MarkupElement> Enclosing(MarkupElement start)
    {
        for (var e = start; e != null; e = e.Parent) yield return e;
        // After its own document's ancestors, the walk continues through the component's
        // ancestors; without a component owner, only the first chain is walked.
        for (var e = componentHtmlOwner; e != null; e = e.Parent) yield return e;
    }

    static IEnumerable<string> SemanticTypeNames => NativeTypes.Names;

    /// <summary>
    /// "port" is native but not treated as a text root.
    /// </summary>
    static bool IsTextRoot(string root) => root == "string" || NativeTypes.IsNative(root) && root != "port";

    internal static List<string> WithNames(MarkupElement type)
    {
        var with = type.GetAttributeValue("with");
        if (type.Name is "model" or "KScript.model")
            return !ModelComposition.TryReadBases(with, out var bases, out _)
                ? new List<string>()
                : bases.Select(b => b.Name).ToList();
        return Shapes.TypeNames(with);
    }

    /// <summary>Money types given rates must give them as a literal map, on the item type of a list.</summary>
    void CheckMoneyRates(string text, TextSpan span)
    {
        // This cheap text test skips parsing for every type without rate arguments.
        if (!text.Contains('(') || !text.Contains("rates", StringComparison.Ordinal)) return;
        var root = TypeBase(text);
        if (root != "money" && !(TypeElementNamed(root) is { } alias && RefinedRoot(alias) == "money")) return;
        var reference = TypeRef.Parse(text);
        // An unparseable reference gets the general rates message.
        var problem = reference == null ? "money rates need a literal map of currency codes to positive numbers, such as rates: { EUR: 0.8 }." : null;
        // The walk goes down the ArgBase chain and stops at the first problem.
        for (; reference != null && problem == null; reference = reference.ArgBase)
            if (reference.Args != null && reference.Args.TryGetValue("rates", out var rates))
                problem = reference.ArgBase.ListDepth > 0 ? "Give rates to the money item type before [], as in money(rates: { EUR: 0.8 })[]."
                    : MoneyType.RatesProblem(rates);
        if (problem != null) Report(span, DiagnosticSeverity.Error, "KS3006", problem);
    }

    MarkupElement TypeElementNamed(string name) => name == null ? null : TypeElementIn(result.Markup, name) ?? ImportedTypeElement(name);
    MarkupElement TypeElementIn(MarkupDocument doc, string name) =>
        doc.DescendantElements().FirstOrDefault(e => IsTypeElement(e) && e.GetAttributeValue("name")?.Trim().TrimStart('$') == name);

    /// <summary>A type declared in an imported file, including nested declarations there.</summary>
    MarkupElement ImportedTypeElement(string name) =>
        ImportedDocuments().Select(doc => TypeElementIn(doc, name)).FirstOrDefault(found => found != null);

    IEnumerable<MarkupDocument> ImportedDocuments()
    {
        // Unreadable files are cached as null too, so they are not read again on later calls.
        importedMarkup ??= new Dictionary<string, MarkupDocument>(StringComparer.Ordinal);
        // Files are parsed lazily as the caller enumerates. A caller that stops at the first
        // match, like ImportedTypeElement, leaves later files unparsed.
        foreach (var path in result.Symbols.Where(s => s.SourcePath != null).Select(s => s.SourcePath).Distinct().ToList())
        {
            if (!importedMarkup.TryGetValue(path, out var doc))
            {
                var text = files.ReadText(path);
                doc = text == null ? null : MarkupParser.Parse(new SourceText(text), MarkupParser.KindFromPath(path), path);
                importedMarkup[path] = doc;
            }
            if (doc != null) yield return doc;
        }
    }

    /// <summary>A data type declared inside a component becomes a name of its own; importing the file
    /// brings in only what the file declares directly.</summary>
    string NestedElsewhere(string name)
    {
        var declaration = ImportedDocuments().SelectMany(doc => doc.DescendantElements())
            .FirstOrDefault(e => ComponentScript.IsNestedDeclaration(e) && e.GetAttributeValue("name")?.Trim() == name);
        // The empty string lets the result be appended to a message unconditionally.
        return declaration == null ? string.Empty : $" {name} is declared inside the component "
            + $"{declaration.Parent.GetAttributeValue("name")?.Trim()}, so only that file can use it. "
            + "To share it, move it to its own file and import that.";
    }

    /// <summary>Moves the declaration into a file of its own and imports it where it is used. Only offered
    /// when this file is code.</summary>
    QuickFix[] NestedElsewhereFix(string name)
    {
        // Only files already parsed into importedMarkup by ImportedDocuments are searched; before
        // any such call there is nothing to move.
        if (result.Path == null || !IsCode || importedMarkup == null) return null;
        foreach (var (path, doc) in importedMarkup)
        {
            var declaration = doc?.DescendantElements().FirstOrDefault(e => ComponentScript.IsNestedDeclaration(e) && e.GetAttributeValue("name")?.Trim() == name);
            if (declaration == null) continue;
            var text = files.ReadText(path);
            if (text == null) continue;
            var target = MoveTarget(declaration, path);
            // An existing target file means no fix is offered at all, so nothing is overwritten.
            if (target == null || files.FileExists(target)) return null;
            var fix = DeclarationMove.Fix($"Move {name} to {ProjectRelative(target)}", path, new SourceText(text), doc, declaration, target,
                false, new[] { DeclarationMove.ImportChange(result.Markup, DeclarationMove.Relative(Path.GetDirectoryName(Path.GetFullPath(result.Path)), target)) }.OfType<TextChange>());
            return fix == null ? null : new[] { fix };
        }
        return null;
    }

    string MoveTarget(MarkupElement declaration, string from)
    {
        // A leading '$' is not part of the file name.
        var name = declaration.GetAttributeValue("name")?.Trim().TrimStart('$');
        var project = ProjectFor(out var root);
        if (root == null || string.IsNullOrEmpty(name)) return null;
        var inside = DeclarationMove.Folder(declaration);
        // Path.GetExtension would give only ".xml" for "form.ks.xml", so the double extension is
        // kept whole.
        var extension = from.EndsWith(".ks.xml", StringComparison.OrdinalIgnoreCase) ? ".ks.xml" : Path.GetExtension(from);
        // Separators are trimmed because Path.Combine drops the root when its second part starts
        // with a separator.
        return Path.GetFullPath(Path.Combine(root, (project?.PathFor(inside) ?? inside).Trim('/', '\\'),
            KebabName(name) + extension));
    }

    void ReferenceImportedType(string text, TextSpan span)
    {
        var name = TypeText.Bare(TypeInference.WithoutTypeArguments(text ?? string.Empty));
        var symbol = result.Symbols.FirstOrDefault(s => s.SourcePath != null && s.Kind == SymbolKind.Constant && s.Name == name);
        if (symbol != null) result.References.Add(new SymbolReference(symbol, span));
    }

    bool IsTypeElement(MarkupElement e) =>
        IsKScriptElementName(e, "type") && catalog.GetElement("type")?.Role == ElementRole.Type
        || IsModelElement(e) || IsEventElement(e);

    bool IsEventElement(MarkupElement e) =>
        IsKScriptElementName(e, "event") && catalog.GetElement("event")?.Role == ElementRole.Event;

    IEnumerable<(Symbol, string, RegexValue)> VisibleLiteralPatterns(Scope scope, int offset) => LiteralPatternsAt(scope, offset).Candidates;

    /// <summary>The literal patterns of the module, narrowed to those not shadowed at this offset.</summary>
    LiteralVocabulary LiteralPatternsAt(Scope scope, int offset)
    {
        // Built once per analyzer. It holds only root symbols named like their shape that the root
        // scope itself resolves to.
        moduleLiteralPatterns ??= new LiteralVocabulary(result.RootScope.VisibleAt(0, false)
            .Where(s => s.Shape.LiteralPattern != null && s.Name == s.Shape.Name && ReferenceEquals(result.RootScope.Lookup(s.Name, 0, false), s))
            .Select(s => (s, s.Name, s.Shape.LiteralPattern)).ToArray());
        var candidates = moduleLiteralPatterns.Candidates;
        // When no candidate is shadowed here, the shared module vocabulary and its word cache are
        // reused.
        if (candidates.All(c => ReferenceEquals(scope.Lookup(c.Item2, offset, false), c.Item1))) return moduleLiteralPatterns;
        var visible = candidates.Where(c => ReferenceEquals(scope.Lookup(c.Item2, offset, false), c.Item1)).ToArray();
        // The key is the visible names in candidate order, so every offset with the same visible
        // set shares one vocabulary and its word cache.
        var key = string.Join(" ", visible.Select(c => c.Item2));
        if (!shadowedLiteralPatterns.TryGetValue(key, out var vocabulary))
            shadowedLiteralPatterns[key] = vocabulary = new LiteralVocabulary(visible);
        return vocabulary;
    }

    /// <summary>Whether a word names nothing else that could be meant: no keyword, symbol, imported command or error type.</summary>
    bool IsUnboundLiteralWord(string word, Scope scope, int offset)
    {
        // "_" never becomes a pattern literal.
        if (word == "_" || Lexer.Keywords.Contains(word) || scope.Lookup(word, offset, false) != null) return false;
        var command = catalog.GetCommand(word);
        // A command blocks the word only when its package is imported.
        if (command != null && importedPackages.Contains(command.Package)) return false;
        if (importedErrors.ContainsKey(word)) return false;
        // A built-in error entry blocks the word only when its name matches the word exactly.
        return !ErrorTypes.BuiltIn.TryGetValue(word, out var error) || error.Name != word;
    }

    bool TryPatternLiteral(IdentifierNode id, ExpressionRegion region, Scope scope = null, bool record = true) =>
        CheckMoneyLiteral(id, region, scope, record) || !partsOfUnfitWords.Contains(id) && TryPatternLiteral(id, id.Name, region, scope, record);

    /// <summary>A word written in several pieces; when it fits no pattern, none of its pieces are tried alone.</summary>
    bool TryCompoundPatternLiteral(ExprNode node, ExpressionRegion region, Scope scope)
    {
        var span = region.Source.ToSource(node.Span);
        if (LiteralPatternsAt(scope, span.Start).Candidates.Length == 0) return false;
        var word = PatternLiterals.WordOf(node, region.Source.Value, name => IsUnboundLiteralWord(name, scope, span.Start));
        if (word == null) return false;
        if (TryPatternLiteral(node, word, region, scope, true)) return true;
        // These pieces are then skipped by the identifier overload, so an unfit compound word
        // never matches piecewise.
        partsOfUnfitWords.UnionWith(node.DescendantsAndSelf().OfType<IdentifierNode>());
        return false;
    }

    bool TryPatternLiteral(ExprNode node, string word, ExpressionRegion region, Scope scope, bool record)
    {
        var span = region.Source.ToSource(node.Span);
        scope ??= result.ScopeAt(span.Start);
        if (!IsUnboundLiteralWord(word, scope, span.Start)) return false;
        var vocabulary = LiteralPatternsAt(scope, span.Start);
        if (vocabulary.Candidates.Length == 0) return false;
        // Results are cached per word, failures included, so each word is resolved once per
        // vocabulary.
        if (!vocabulary.Words.TryGetValue(word, out var found))
        {
            try
            {
                var resolved = PatternLiterals.Resolve(word, vocabulary.Candidates);
                found = (resolved, resolved == null ? null : PatternLiteralProblem(resolved, word, scope, span.Start));
            }
            catch (KScriptException e)
            {
                // The exception's message becomes the cached problem; it is not rethrown.
                found = (null, e.Message);
            }
            vocabulary.Words.Add(word, found);
        }
        var (type, problem) = found;
        if (problem != null && record)
            Report(span, DiagnosticSeverity.Error, "KS5012", problem, type != null ? null
                : new[] { new QuickFix("Quote as '" + word + "'", new[] { new TextChange(span, "'" + word + "'") }) });
        // A problem without a type still counts as handled, so the word is not treated as anything
        // else.
        if (type == null) return problem != null;
        if (record)
        {
            // Single identifiers are keyed by start offset; compound words are keyed by their
            // whole span.
            if (node is IdentifierNode) result.PatternLiteralTypes[span.Start] = type;
            else result.PatternLiteralWords[span] = type;
            result.References.Add(new SymbolReference(type, span) { IsPatternLiteral = true });
        }
        return true;
    }

    string PatternLiteralProblem(Symbol type, string word, Scope scope, int offset)
    {
        var root = type.Shape.Instance?.Type;
        if (root == null || root == "string")
            return RefinementProblem(type.Name, word, "string", type.Shape.LiteralRules.Select(rule => (rule, (object)word)));
        return LiteralProblem(word, type.Name, scope, offset);
    }

    bool IsModelElement(MarkupElement e) =>
        IsKScriptElementName(e, "model") && catalog.GetElement("model")?.Role == ElementRole.Model;

    static string BuiltInTypeName(string name)
    {
        var native = NativeTypes.IsNative(name);
        // Native names keep their case; other built-in names are lowercased.
        return native ? name : name.ToLowerInvariant();
    }

    static bool IsBuiltInTypeName(string name) => KType.IsBuiltInName(name);

    /// <summary>The built-in a type is built from through its <c>with</c> chain.</summary>
    string RefinedRoot(MarkupElement type, int depth = 0)
    {
        var with = WithNames(type);
        // The depth cap ends cyclic with chains; several bases give no single root.
        if (with.Count != 1 || depth > 32) return null;
        var name = TypeInference.WithoutTypeArguments(with[0]);
        if (TypeText.IsList(name)) return "list";
        if (IsBuiltInTypeName(name)) return BuiltInTypeName(name);
        // Enum names are treated as refining string.
        if (IsEnumName(name)) return "string";
        var parent = TypeElementNamed(name);
        // A type naming itself as its base stops here.
        return parent == null || parent == type ? null : RefinedRoot(parent, depth + 1);
    }

    bool IsEnumName(string name) =>
        result.RootScope.Lookup(name, int.MaxValue, false)?.EnumValues != null
        || result.Markup.DescendantElements().Any(e => IsKScriptElementName(e, "enum") && e.GetAttributeValue("name")?.Trim() == name);

    List<MarkupElement> RefinementChain(MarkupElement type)
    {
        var chain = new List<MarkupElement>();
        // The chain starts with the type itself and ends at 32 entries or at the first repeated
        // element.
        for (var current = type; current != null && chain.Count < 32 && !chain.Contains(current);)
        {
            chain.Add(current);
            var with = WithNames(current);
            current = with.Count == 1 ? TypeElementNamed(TypeInference.WithoutTypeArguments(with[0])) : null;
        }
        return chain;
    }
}

using System.Collections.Concurrent;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

public sealed class DocumentAnalysis
{
    // Whole-program bookkeeping computed once per project rather than once per document.
    internal ConcurrentDictionary<string, object?> ProjectScans { get; } = new(StringComparer.Ordinal);

    // A nested component's gaps (and definitions) analyse against its own document
    // rather than whichever the page lent it.
    internal List<(TextSpan Span, MarkupDocument Markup)> ComponentMarkup { get; } = new();

    public List<Diagnostic> Diagnostics { get; } = new();
    public List<CodeAction> Actions { get; } = new();
    public List<Symbol> Symbols { get; } = new();
    public List<SymbolReference> References { get; } = new();
    public List<ExpressionRegion> Regions { get; } = new();

    internal HashSet<TextSpan> BareQuotedReferences { get; } = new();
    internal HashSet<TextSpan> OneOfSpans { get; } = new();
    public List<DocumentLink> Links { get; } = new();

    internal List<NamedColumn> NamedColumns { get; } = new();

    // Value types a gap must take, from the declarations a gap handed them.
    internal List<ExpectedType> ExpectedTypes { get; } = new();

    internal Dictionary<LambdaNode, TypeShape> DotShapes { get; } = new();

    internal Dictionary<int, DotSlot> DotSlots { get; } = new();

    // The symbol a reserved word stands for. Go to definition, hover and rename all follow it.
    internal List<(TextSpan Span, string Shape, Symbol EnumSymbol)> DotTargets { get; } = new();
    internal List<MarkupElement> StatementElements { get; } = new();
    internal List<(string Arm, TextSpan Span)> BuiltInErrors { get; } = new();

    // Symbols declared in another document: where their declaration lives.
    public Dictionary<Symbol, ExternalLocation> ExternalDeclarations { get; } = new();

    // Where each model's fields are declared, so go-to-definition lands on the line that holds them.
    internal Dictionary<MarkupElement, FieldInfo[]> ModelFieldsAtDeclaration { get; } = new();
    internal Dictionary<(string Path, string Name), MarkupElement> ImportedTypeElements { get; } = new();

    internal Dictionary<MarkupElement, TypeShape> RowRecords { get; } = new();

    internal Dictionary<MarkupElement, TypeShape> DeclaredTypes { get; } = new();

    /// <summary>
    /// Defaults to an empty sequence so callers can enumerate without a null check.
    /// </summary>
    internal Func<string, IEnumerable<string>> FactoryCandidates { get; set; } = _ => Enumerable.Empty<string>();

    public Dictionary<(Symbol Type, string Member), ExternalLocation> ExternalMembers { get; } = new();

    internal Dictionary<int, Symbol> PatternLiteralTypes { get; } = new();

    internal Dictionary<TextSpan, TextSpan> MoneyLiterals { get; } = new();
    internal Dictionary<TextSpan, Symbol> PatternLiteralWords { get; } = new();

    // attach extensions, by the type named their first parameter
    public Dictionary<string, Dictionary<string, Symbol>> ExtensionMethods { get; } = new(StringComparer.Ordinal);

    // type member uses by package
    public HashSet<(string PackageId, string Name)> ExternalUses { get; } = new();

    /// <summary>
    /// Both lists start as KScript.Core alone until analysis replaces them.
    /// </summary>
    public IReadOnlyList<string> ImportedPackages { get; internal set; } = new[] { "KScript.Core" };
    internal IReadOnlyCollection<string> UnqualifiedCommandPackages { get; set; } = new[] { "KScript.Core" };

    public Dictionary<string, TextSpan> Inputs { get; } = new(StringComparer.Ordinal);

    internal DocumentAnalysis(SourceText source, string? path, DocumentKind kind, MarkupDocument markup)
    {
        Source = source;
        Path = path;
        Kind = kind;
        Markup = markup;
    }

    public SourceText Source { get; }
    internal Func<string, TypeShape?>? JsonFileShape { get; set; }
    public string? Path { get; }
    public DocumentKind Kind { get; }

    // True when this analysis resolved names against other files on disk that
    // have no open document of their own.
    internal bool ReadsDisk { get; set; }
    public MarkupDocument Markup { get; }

    // The component document a position is written in: a nested component's gap
    // analyses against its own fragment and inputs, not the page's.
    internal MarkupDocument MarkupAt(int offset)
    {
        // The first listed component span holding the offset wins; with none, the default tuple's
        // Markup is null and the page's own document is used.
        return ComponentMarkup.FirstOrDefault(m => m.Span.Contains(offset)).Markup ?? Markup;
    }
    public bool IsStrict { get; internal set; }

    // The innermost closed value type a gap at this position must get.
    internal ExpectedType? ExpectedTypeAt(int offset)
        => ExpectedTypes.Where(e => e.Span.Start <= offset && offset <= e.Span.End).OrderBy(e => e.Span.Length).FirstOrDefault();

    // The column list a statement's `uses ... as` left open at this position.
    internal NamedColumn? NamedColumnAt(int offset)
        => NamedColumns.FirstOrDefault(c => c.Span.Start <= offset && offset <= c.Span.End);

    // The built-in error placed at this position, if one is.
    internal (string Arm, TextSpan Span)? BuiltInErrorAt(int offset)
    {
        // A miss yields the default tuple, whose null Arm becomes a null result below; both span
        // ends count as inside.
        var e = BuiltInErrors.FirstOrDefault(e => e.Span.Start <= offset && offset <= e.Span.End);
        return e.Arm is null ? null : e;
    }

    // The type markup element that declared this symbol: its own declaration, or
    // the file an `import` pulled it through.
    internal MarkupElement? TypeElement(Symbol? symbol)
    {
        var local = symbol?.DeclaringElement;
        // Only a declaring element named `type` counts locally; otherwise the import table is
        // keyed by the symbol's source path and name.
        return local is { Name: "type" } ? local
            : symbol?.SourcePath is { } path && ImportedTypeElements.TryGetValue((path, symbol.Name), out var imported) ? imported : null;
    }

    internal TypeShape? UsersRecord { get; set; }

    // The fields a model option may name: `key` only those the model declares itself.
    internal IEnumerable<FieldInfo> ModelOptionFields(MarkupElement? model, string option)
    {
        // An unknown or unrecorded model gives no fields rather than failing.
        if (model is null || !ModelFieldsAtDeclaration.TryGetValue(model, out var fields))
            return Array.Empty<FieldInfo>();
        return option == "key" ? fields.Where(f => f.Declaration.HasValue) : fields;
    }

    /// <summary>
    /// Null until analysis sets it; ScopeAt and VisibleFunctions fail if called before then.
    /// </summary>
    public Scope RootScope { get; internal set; } = null!;

    // The keys a receiver's extensions are registered under: a named map first, then its type.
    private static IEnumerable<string> ExtensionReceivers(TypeShape? receiver)
    {
        if (receiver is null) yield break;
        // A named map's own extensions are tried before those of the plain map type, so they
        // shadow them.
        if (receiver.Name is not null && receiver.Type == "map") yield return receiver.Name;
        yield return receiver.Type;
    }

    public Symbol? ExtensionMethod(TypeShape? receiver, string name)
    {
        foreach (var key in ExtensionReceivers(receiver))
        {
            if (ExtensionMethods.TryGetValue(key, out var methods) && methods.TryGetValue(name, out var method))
                return method;
        }
        return null;
    }

    // A refinement's own method wins; otherwise an extension, the declared method, then the type's scope.
    internal Symbol? DeclaredMethod(TypeShape receiver, string name)
    {
        receiver.Methods.TryGetValue(name, out var declared);
        // Only refinements let a declared method win; on any other shape an extension of the same
        // name hides the declared one.
        if (declared is not null && receiver.RefinementBase is not null) return declared;
        return ExtensionMethod(receiver, name) ?? declared ?? TypeInference.ScopeOf(receiver, name);
    }

    /// <summary>
    /// When a named map and its type both register a name, only the first, the named map's, is
    /// kept.
    /// </summary>
    public IEnumerable<Symbol> ExtensionMethodsFor(TypeShape? receiver)
        => ExtensionReceivers(receiver)
            .SelectMany(r => ExtensionMethods.TryGetValue(r, out var methods) ? methods.Values : Enumerable.Empty<Symbol>())
            .GroupBy(m => m.Name, StringComparer.Ordinal)
            .Select(g => g.First());

    public bool IsPartial { get; internal set; }

    public ExpressionRegion? RegionAt(int offset)
        => InnermostRegion(r => r.SourceSpan.Contains(offset), offset);

    /// <summary>
    /// Regions whose element has a function block covering the offset are skipped, and the shortest
    /// remaining span counts as innermost.
    /// </summary>
    public ExpressionRegion? InnermostRegion(Func<ExpressionRegion, bool> holds, int offset)
        => Regions.Where(r => holds(r) && !InFunctionBlock(r, offset)).OrderBy(r => r.SourceSpan.Length).FirstOrDefault();

    private static bool InFunctionBlock(ExpressionRegion region, int offset)
    {
        var element = region.Element;
        if (element is null) return false;
        return element.FunctionBlocks.Any(b => b.ContentSpan.Start <= offset && offset <= b.ContentSpan.End);
    }

    // The reference at a position: one whose name starts right after a `$`, `@` or `$.`
    // sigil here first, else the innermost covering it.
    public SymbolReference? ReferenceAt(int offset)
    {
        // Offsets outside the text skip the sigil check and go straight to the span search.
        if (offset >= 0 && offset < Source.Length)
        {
            var text = Source.Text;
            // Example: with `$.total` at offset 10, a cursor on `$` (10) or on `.` (11) both move
            // nameStart to 12, where the name begins.
            var nameStart = text[offset] is '$' or '@' ? offset + 1 : offset;
            if (nameStart < text.Length && text[nameStart] == '.' && nameStart > 0 && text[nameStart - 1] == '$')
                nameStart++;
            // Only a moved start means the cursor sat on a sigil; a reference starting exactly at
            // the name then beats any wider covering one.
            if (nameStart != offset)
            {
                var atName = References.FirstOrDefault(r => r.Span.Start == nameStart);
                if (atName is not null) return atName;
            }
        }
        return References.Where(r => r.Span.Contains(offset)).OrderBy(r => r.Span.Length).FirstOrDefault();
    }

    public IEnumerable<SymbolReference> ReferencesTo(Symbol symbol)
        => References.Where(r => ReferenceEquals(r.Symbol, symbol));

    /// <summary>References to a symbol of the project, which another file's analysis holds as its own
    /// symbol: the same kind under the same project name.</summary>
    public IEnumerable<SymbolReference> ProjectReferencesTo(Symbol symbol)
        => References.Where(r => ReferenceEquals(r.Symbol, symbol)
            || r.Symbol.Kind == symbol.Kind && r.Symbol.ProjectUseName == symbol.ProjectUseName);

    public Scope ScopeAt(int offset) => RootScope.Innermost(offset);

    internal IEnumerable<Symbol> VisibleFunctions(int offset)
        => ScopeAt(offset).VisibleAt(offset, true).Where(s => s.Kind == SymbolKind.Function);

    /// <summary>
    /// The first link in list order containing the offset wins; overlapping links are not ranked by
    /// size.
    /// </summary>
    public DocumentLink? LinkAt(int offset) => Links.FirstOrDefault(l => l.Span.Contains(offset));

    public IEnumerable<Diagnostic> Errors => Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error);
}

public sealed class CodeAction(TextSpan span, QuickFix fix)
{
    public TextSpan Span { get; } = span;
    public QuickFix Fix { get; } = fix;
}

// The slot a reserved word stands for: the words its body can bind, the enum it
// switches over, and the record it reads.
internal sealed record DotSlot(
    System.Collections.Generic.IReadOnlyList<string> Words, Symbol? Enum,
    TypeShape? Owner = null, bool Item = false, System.Collections.Generic.IReadOnlyList<TypeShape>? Others = null);

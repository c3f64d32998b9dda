using KScript.Language.Catalog;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>
/// One named field of a map shape, with its shape and where it was declared.
/// </summary>
public sealed class FieldInfo
{
    public FieldInfo(string name, TypeShape shape, TextSpan? declaration = null, string? description = null,
        string? declaredType = null, bool optional = false)
    {
        Name = name;
        Shape = shape;
        Declaration = declaration;
        Description = description;
        DeclaredType = declaredType;
        Optional = optional;
    }
    public string Name { get; }
    public TypeShape Shape { get; }
    public TextSpan? Declaration { get; }
    public string? Description { get; }

    /// <summary>The code declaration (not the catalog value type) when the field is known —
    /// like <see cref="Symbol.DeclaredType"/>.</summary>
    internal string? DeclaredType { get; }
    /// <summary>
    /// This is private, so it only shows up through ValueType.
    /// </summary>
    private bool Optional { get; }
    /// <summary>The field must be present.</summary>
    internal bool Required { get; init; }
    /// <summary>The field may hold <c>null</c> at runtime.</summary>
    internal bool MayBeNull { get; init; }
    public bool OwnState { get; init; }
    /// <summary>The field's declaration is generated source text, not this document's.</summary>
    internal bool Generated { get; init; }
    internal Symbol? Symbol { get; set; }
    public string? PrivateTo { get; init; }

    /// <summary>The declared type as written, else the one inferred from the shape; an
    /// optional field gets a trailing <c>?</c> unless it already has one.</summary>
    internal string? ValueType =>
        (DeclaredType ?? InferredType(Shape)) is { } inferred && Optional && !inferred.EndsWith('?') ? inferred + "?" : DeclaredType ?? InferredType(Shape);

    /// <summary>
    /// Vague shapes give null. A list of number gives `number[]`, a list with a vague element gives
    /// `list`, and a named shape gives its Name.
    /// </summary>
    private static string? InferredType(TypeShape? shape) =>
        shape is { IsVague: false }
            ? shape.Type == "list" && InferredType(shape.Element) is { } item ? item + "[]" : shape.Name ?? shape.Type
            : null;
}

public sealed class Symbol
{
    public string Name { get; internal set; }
    public SymbolKind Kind { get; internal set; }
    public TextSpan DeclarationSpan { get; internal set; }
    public MarkupElement? DeclaringElement { get; internal set; }
    /// <summary>Where the method was declared, when it came from an element of its own.</summary>
    internal ExternalLocation? MethodLocation { get; init; }

    /// <summary>The name a project calls this by: a field is qualified by its table
    /// (<c>table.field</c>), a located method by its owner (<c>owner-&gt;name</c>); anything
    /// else returns its plain name.</summary>
    internal string ProjectUseName => Kind is SymbolKind.Field
        ? FieldOf + "." + Name
        : MethodLocation is null ? Name : DeclaringElement!.Parent!.GetAttributeValue("name") + "->" + Name;

    /// <summary>The table a field belongs to, when the table is statically known.</summary>
    internal string? FieldOf { get; init; }
    /// <summary>A field's declared type as written (<c>slug</c>, <c>string?</c>).</summary>
    internal string? FieldTypeText { get; init; }

    /// <summary>The name's reading for hover lines; <c>null</c> falls back to the literal
    /// <c>kind name</c>.</summary>
    internal string? Noun { get; init; }

    /// <summary>The verbatim text of a constant whose value can't be held as its text —
    /// null, booleans, numbers.</summary>
    internal string? RawText { get; init; }

    /// <summary>A record field, or a method's parameter slot.</summary>
    public bool IsField { get; init; }

    /// <summary>The symbol's type was never declared — it gets its type from its uses.</summary>
    public bool TypeFromCalls { get; internal set; }

    public bool HoldsSeveralTypes { get; internal set; }

    internal string? DocumentationWithErrors(bool includeParams = true, DocLinker? link = null)
    {
        // A parseable doc comment takes precedence. Otherwise the description is followed by the
        // throws section, separated by a blank line.
        if (Doc is { } doc) return doc.ToMarkdown(includeParams, EscapingErrors, link);
        var throws = DocComment.ThrowsMarkdown(null, EscapingErrors, link);
        if (throws.Length == 0) return Description;
        return string.IsNullOrEmpty(Description) ? throws : Description + "\n\n" + throws;
    }

    public string? Description { get; internal set; }

    internal static string DeclarationDescription(string? description, string code) =>
        (description is null ? "" : description + "\n\n") + MarkdownFence.Wrap("kscript", code);

    /// <summary>
    /// The description is parsed again on every access.
    /// </summary>
    public DocComment? Doc => DocComment.Parse(Description);

    /// <summary>
    /// A parameter in an optional group is not required, even without a default.
    /// </summary>
    public int RequiredParameterCount => Parameters.Count(p => !p.HasDefault && !p.InGroup);

    /// <summary>
    /// In the positional form a parameter is optional when it has a default or belongs to a group.
    /// </summary>
    internal KScript.Metadata.Signature PositionalSignature => new(Parameters
        .Select(p => new KScript.Metadata.ParameterInfo(p.Name, p.HasDefault || p.InGroup, false, null, p.Type, null)
        {
            Group = p.Group,
            GroupOptional = p.GroupOptional,
        })
        .ToArray());

    public List<string>? EnumValues { get; internal set; }
    public string? ConstantText { get; internal set; }
    public string? SourcePath { get; internal set; }
    public Symbol? Alias { get; internal set; }
    public string? Package { get; internal set; }
    public bool IsConst => Kind == SymbolKind.Constant;
    internal bool IsTypeDeclaration { get; set; }
    /// <summary>
    /// Built-ins and aliased symbols are never renamed.
    /// </summary>
    public bool CanRename => Kind != SymbolKind.BuiltIn && Alias is null;
    public string? ExtensionOf { get; internal set; }
    public string? DeclaredType { get; internal set; }
    internal string? ParameterType { get; set; }

    /// <summary>The type or model a method belongs to: its extension target, else the
    /// enclosing <c>type</c>/<c>model</c> element's name.</summary>
    private string? MethodOwner =>
        ExtensionOf ?? (DeclaringElement?.Parent?.Name is "type" or "model"
            ? DeclaringElement!.Parent!.GetAttributeValue("name")
            : null);

    public string Signature => Kind != SymbolKind.Function
        ? Alias is null ? "$" + Name : Alias.Name + "." + Name
        : $"{(MethodOwner is not null ? MethodOwner + "->" : Alias is not null ? "@" + Alias.Name + "." : "@")}{Name}({FunctionParameter.Labels(Parameters)})";

    /// <summary>
    /// A return of `any` is omitted, whether it is the vague root or written out.
    /// </summary>
    public string TypedSignature =>
        Kind == SymbolKind.Function && ReturnShape.Type != "any" ? Signature + ": " + ReturnShape.Display() : Signature;

    public override string ToString() => $"{Kind} {Name}";

    /// <summary>
    /// These default to the shared frozen Unknown, so assign a new shape rather than mutating this
    /// one.
    /// </summary>
    public TypeShape Shape { get; internal set; } = TypeShape.Unknown;
    public TypeShape ReturnShape { get; internal set; } = TypeShape.Unknown;
    internal IReadOnlyList<string> EscapingErrors { get; set; } = Array.Empty<string>();
    public List<FunctionParameter> Parameters { get; } = [];
    public IDictionary<string, Symbol> Members { get; } = new Dictionary<string, Symbol>(StringComparer.Ordinal);
}

public sealed class FunctionParameter
{
    public string Name { get; internal set; }
    public string? Type { get; internal set; }
    public string? Default { get; internal set; }
    public bool HasDefault => Default is not null;
    public TextSpan Span { get; internal set; }
    /// <summary>The symbol the parameter's type label resolves to, when it resolves.</summary>
    internal Symbol? TypeSymbol { get; set; }
    /// <summary>A slot's source text, <c>x: float = 3.14</c> — so a hover shows the default.</summary>
    public string Label => Name + (Type is null ? "" : ": " + Type) + (HasDefault ? " = " + Default : "");
    /// <summary>The optional group this belongs to (<c>-1</c> = required prefix).</summary>
    public int Group { get; internal set; } = -1;
    public bool GroupOptional { get; internal set; }
    public bool InGroup => Group >= 0;

    public static string Labels(IReadOnlyList<FunctionParameter> parameters) =>
        ParameterList.Label(parameters, p => p.Group, p => p.GroupOptional, p => p.Name, p => p.Type, p => p.Label);
}

/// <summary>One reference site with its symbol resolved — the data behind rename and find-references.</summary>
public sealed class SymbolReference
{
    public SymbolReference(Symbol symbol, TextSpan span, bool isDeclaration = false, bool isWrite = false)
    {
        Symbol = symbol;
        Span = span;
        IsDeclaration = isDeclaration;
        IsWrite = isWrite;
    }

    public Symbol Symbol { get; }
    public TextSpan Span { get; }
    public bool IsDeclaration { get; }
    public bool IsWrite { get; }
    /// <summary>The reference is a match inside a pattern literal.</summary>
    public bool IsPatternLiteral { get; init; }
    /// <summary>The reference sits in a doc comment.</summary>
    public bool InDocComment { get; init; }
}

/// <summary>
/// One lexical region of declarations. Constructing a scope adds it to its parent's children.
/// </summary>
public sealed class Scope
{
    public Scope(Scope? parent, TextSpan span)
    {
        Parent = parent;
        Span = span;
        parent?.Children.Add(this);
    }

    public Scope? Parent { get; }
    public TextSpan Span { get; }
    /// <summary>A type scope: lookups that ask for methods see this shape's methods too.</summary>
    internal TypeShape? Normalizing { get; init; }

    /// <summary>
    /// The symbol is visible at offsets at or after visibleFrom.
    /// </summary>
    public void Declare(Symbol symbol, int visibleFrom) => Symbols.Add((symbol, visibleFrom));

    public Symbol? Lookup(string name, int offset, bool includeMethods = false)
    {
        for (var scope = this; scope is not null; scope = scope.Parent)
        {
            // A type scope's methods are checked before that scope's own symbols, so a method
            // hides a same-named local there.
            if (includeMethods && scope.Normalizing is { } cls
                && cls.Methods.TryGetValue(name, out var method))
                return method;
            // The search runs from the newest entry backwards, so a later redeclaration in the
            // same scope wins once it is visible.
            for (var i = scope.Symbols.Count - 1; i >= 0; i--)
            {
                var (symbol, visibleFrom) = scope.Symbols[i];
                if (symbol.Name == name && visibleFrom <= offset)
                    return symbol;
            }
        }
        // A derived type name has no declaration; the root scope's derived symbols hold it.
        if (name is not null && DerivedTypes.IsDerivedName(name))
        {
            var root = this;
            while (root.Parent is not null) root = root.Parent;
            return root.Derived?.Lookup(name, offset);
        }
        return null;
    }

    /// <summary>Like <see cref="Lookup"/> (shadowing included) but variables only: functions
    /// and imports are skipped.</summary>
    public Symbol? LookupVariable(string name, int offset)
    {
        for (var scope = this; scope is not null; scope = scope.Parent)
        {
            for (var i = scope.Symbols.Count - 1; i >= 0; i--)
            {
                var (symbol, visibleFrom) = scope.Symbols[i];
                if (symbol.Name == name && visibleFrom <= offset
                    && symbol.Kind is not (SymbolKind.Function or SymbolKind.Import))
                    return symbol;
            }
        }
        return null;
    }

    /// <summary>The derived type symbols, set on the root scope.</summary>
    internal DerivedTypeSymbols? Derived { get; set; }
    public List<Scope> Children { get; } = [];
    public List<(Symbol Symbol, int VisibleFrom)> Symbols { get; } = [];

    public IEnumerable<Symbol> VisibleAt(int offset, bool includeMethods = false)
    {
        // Duplicates are keyed by kind and name. An inner symbol hides an outer one of the same
        // kind, while different kinds sharing a name are both listed.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var scope = this; scope is not null; scope = scope.Parent)
        {
            if (includeMethods && scope.Normalizing is { } cls)
                foreach (var method in cls.Methods.Values)
                    if (seen.Add(method.Kind + ":" + method.Name)) yield return method;
            for (var i = scope.Symbols.Count - 1; i >= 0; i--)
            {
                var (symbol, visibleFrom) = scope.Symbols[i];
                if (visibleFrom <= offset && seen.Add(symbol.Kind + ":" + symbol.Name)) yield return symbol;
            }
        }
    }

    public Scope Innermost(int offset)
    {
        var best = this;
        foreach (var child in Children)
        {
            if (!child.Span.Contains(offset)) continue;
            var deeper = child.Innermost(offset);
            // The first containing child always replaces this scope. After that, only a strictly
            // shorter innermost span wins, so ties keep the earlier child.
            if (!ReferenceEquals(best, this) && deeper.Span.Length >= best.Span.Length) continue;
            best = deeper;
        }
        return best;
    }
}

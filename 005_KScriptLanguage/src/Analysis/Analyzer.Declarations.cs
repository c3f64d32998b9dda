using System.Globalization;
using System.Text.RegularExpressions;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>The declarations, route checks and small readings the analysis passes share.</summary>
public sealed partial class Analyzer
{
    /// <summary>The type names the language declares itself.</summary>
    static IEnumerable<string> BuiltInTypes => KType.Declarable;

    /// <summary>Declares the document's types, models and events before anything is walked, so a use
    /// before the declaration finds them. The first declaration of a name wins.</summary>
    private void HoistTypes(Scope root)
    {
        foreach (MarkupElement type in result.Markup.DescendantElements().Where(IsTypeElement))
        {
            MarkupAttribute? name = type.GetAttribute("name");
            string? typeName = name?.ValueText?.Trim().TrimStart('$');
            if (name?.Value is null || !IsNameToken(typeName) || result.DeclaredTypes.ContainsKey(type)) continue;
            if (root.Symbols.Any(r => r.Symbol.IsTypeDeclaration && r.Symbol.Name == typeName && r.Symbol.SourcePath is null))
            {
                Report(TrimmedSpan(name.Value), DiagnosticSeverity.Error, "KS4004", $"A type named '{typeName}' is already declared.");
                continue;
            }
            // A type made from one built-in holds that value; a type made from others is left open:
            // what it takes from them is added below.
            var refined = RefinedRoot(type);
            var instance = new TypeShape("map")
            {
                Name = typeName, RefinementBase = refined is null ? null : TypeNamed(refined, 0),
                Kind = IsModelElement(type) ? "record" : null,
                Closed = WithNames(type).Count == 0 && type.GetAttribute("extends") is null,
            };
            FillFields(type, instance);
            if (IsModelElement(type) && !IsModelMixin(type)) FillModelFields(type, instance);
            // A model's options may name the fields it declares itself, before relations and bases add theirs.
            if (IsModelElement(type)) result.ModelFieldsAtDeclaration[type] = [.. instance.Fields.Values];
            if (IsModelElement(type)) FillRelations(type, instance);
            result.DeclaredTypes[type] = instance;
            var symbol = NewVariable(typeName!, TrimmedSpan(name.Value), type, SymbolKind.Constant,
                new TypeShape("type") { Name = typeName, Kind = IsModelElement(type) ? "model" : null, Instance = instance });
            symbol.Description = type.GetAttributeValue("description") ?? type.Documentation;
            root.Declare(symbol, 0);
        }

        // Every type declared, each takes the fields of the types it is made from that it does not
        // declare itself. A base another file or a package declares gives the shape worked out
        // there, its relations to models this file may not import included.
        foreach (var (type, instance) in result.DeclaredTypes.ToList())
            foreach (var parent in WithNames(type).Select(n => TypeElementNamed(TypeInference.WithoutTypeArguments(n))))
                if (parent is not null && (result.DeclaredTypes.TryGetValue(parent, out var inherited)
                    || (inherited = root.Lookup(TypeElementName(parent), type.Span.Start, false)?.Shape.Instance) is not null))
                {
                    foreach (var field in inherited.Fields)
                        instance.Fields.TryAdd(field.Key, field.Value);
                    // A model's relations are methods as well.
                    if (IsModelElement(type))
                        foreach (var method in inherited.Methods)
                            instance.Methods.TryAdd(method.Key, method.Value);
                }
    }

    /// <summary>Elements that declare a type by name.</summary>
    private bool KnownTypeElement(MarkupElement e) => IsTypeElement(e) || IsKScriptElementName(e, "enum") || IsKScriptElementName(e, "error");

    private static string? TypeElementName(MarkupElement e) => e.GetAttributeValue("name")?.Trim().TrimStart('$');

    /// <summary>A written name that can stand as an identifier.</summary>
    private static bool IsNameToken(string? name) => name is not null && TypeVariants.IsTypeName(name);

    /// <summary>Whether a model's <c>with</c> chain comes back to where it started.</summary>
    private bool IsCircular(MarkupElement type, HashSet<MarkupElement> seen)
    {
        if (!seen.Add(type)) return true;
        foreach (MarkupElement? parent in WithNames(type).Select(TypeElementNamed))
            if (parent is not null && IsCircular(parent, seen)) return true;
        seen.Remove(type);
        return false;
    }

    /// <summary>Whether an imported name is read anywhere but at its import.</summary>
    private bool IsImportUsed(Symbol symbol) => uses is not null && uses[symbol].Any(r => !r.IsDeclaration);

    /// <summary>Whether a <c>fn</c> is the handler a route of this document names in its <c>to</c>.</summary>
    private bool IsRouteHandler(MarkupElement? fn)
    {
        string? name = fn?.GetAttributeValue("name")?.Trim().TrimStart('@');
        return !string.IsNullOrEmpty(name) && result.Markup.DescendantElements()
            .Any(route => IsRouteCall(route) && route.GetAttributeValue("to")?.Trim().TrimStart('@') == name);
    }

    /// <summary>The fields the request carries inside a matched route.</summary>
    private static IEnumerable<ValueFieldInfo> RequestContextFields() => KScript.Http.RouteRequestFields.Matched;

    /// <summary>The shape of a route handler's <c>request</c> parameter: the request with its matched-route fields.</summary>
    private TypeShape MatchedRequestParameter(bool declared)
    {
        var shape = new TypeShape("request") { Declared = declared };
        foreach (ValueFieldInfo field in catalog.FieldsOf("request").Values.Concat(RequestContextFields()))
            shape.Fields[field.Name] = new FieldInfo(field.Name, TypeNamed(field.Type, 0) ?? TypeShape.Unknown, null, field.Description, field.Type);
        return shape;
    }

    /// <summary>A shape of the type with the given fields.</summary>
    private TypeShape ShapeWithFields(string type, IEnumerable<ValueFieldInfo> fields)
    {
        var shape = new TypeShape(type);
        foreach (ValueFieldInfo field in fields)
            shape.Fields[field.Name] = new FieldInfo(field.Name, TypeNamed(field.Type, 0) ?? TypeShape.Unknown, null, field.Description, field.Type);
        return shape;
    }

    /// <summary>A route's body sees the request and its path parameters.</summary>
    private void DeclareRequestVariables(MarkupElement route, Scope inner)
    {
        int start = route.ContentSpan.Start;
        if (inner.Lookup("request", start) is null)
            inner.Declare(BuiltIn("request", RequestContextFields()), start);
        foreach (string parameter in RouteParameters(route.GetAttributeValue("path")))
        {
            var symbol = new Symbol { Name = parameter, Kind = SymbolKind.BuiltIn, Shape = new TypeShape("string"),
                Description = $"The {parameter} part of the route's path." };
            result.Symbols.Add(symbol);
            inner.Declare(symbol, start);
        }
    }

    /// <summary>The names of a route path's {name}, {name?} and {name*} parameters.</summary>
    private static IEnumerable<string> RouteParameters(string? path) =>
        Regex.Matches(path ?? string.Empty, @"\{([A-Za-z_]\w*)[?*]?\}").Select(m => m.Groups[1].Value);

    /// <summary>Every rule of a route's <c>where</c> names one of its path parameters.</summary>
    private void CheckRouteWhere(MarkupElement route, MarkupAttribute where)
    {
        var parameters = RouteParameters(route.GetAttributeValue("path")).ToList();
        foreach (Match rule in Regex.Matches(where.ValueText, @"([A-Za-z_]\w*)\s*:"))
        {
            string name = rule.Groups[1].Value;
            if (parameters.Contains(name)) continue;
            // Only names before a colon at the top level are rules; a colon inside a pattern is skipped.
            if (where.ValueText.LastIndexOf('(', rule.Index) > where.ValueText.LastIndexOf(')', rule.Index)) continue;
            var span = where.Value!.ToSource(new TextSpan(rule.Groups[1].Index, name.Length));
            Report(span, DiagnosticSeverity.Error, "KS5007", parameters.Count == 0
                ? $"The path has no parameters, so where has nothing called '{name}'."
                : $"The path has no parameter '{name}'. Its parameters are: {string.Join(", ", parameters)}.",
                SuggestFix(span, name, parameters, n => n));
        }
    }

    /// <summary>A route's <c>to</c> names the function that answers it.</summary>
    private void CheckRouteTarget(MarkupElement route, MarkupAttribute to, Scope scope) => ReferenceFunctionByName(to.Value, scope);

    /// <summary>A model's relations from its own fields: a field typed by a list of models is counted
    /// (the third item), a field typed by one model holds that record's key (the fourth).</summary>
    private IEnumerable<(string Name, MarkupElement Element, bool List, bool HoldsKey)> OwnModelRelations(MarkupElement model)
    {
        foreach (var (name, type, _) in ModelFieldTypes(model))
        {
            string written = TypeText.WithoutOptional(type ?? string.Empty).Trim();
            bool list = written.EndsWith("[]", StringComparison.Ordinal);
            MarkupElement? target = TypeElementNamed(list ? written[..^2].Trim() : written);
            if (target is not null && IsModelElement(target))
                yield return (name, target, list, !list);
        }
    }

    /// <summary>A choice in the plain form its root type holds: a number for a numeric root, true or
    /// false for a bool, and text for anything else.</summary>
    private static object PlainAs(string root, object value) => root switch
    {
        "number" or "int" or "float" when value is string text
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) => number,
        "bool" when value is string text && bool.TryParse(text, out bool flag) => flag,
        _ => value,
    };

    /// <summary>A pattern test that gives up (and passes) rather than run away on a hard input.</summary>
    private static bool SafeMatch(RegexValue pattern, string text)
    {
        try { return pattern.Regex.IsMatch(text); }
        catch (RegexMatchTimeoutException) { return true; }
    }

    /// <summary>A statement written in a type's body, which the type turns into a method.</summary>
    private bool StatementIntoFunction(MarkupElement child) =>
        !IsKScriptElementName(child, "field") && catalog.GetElement(child.Name)?.Content is ContentKind.Statements;

    /// <summary>An element that declares the file strict.</summary>
    private static bool StrictnessDeclaration(MarkupElement e) => e.Name == "strict";

    /// <summary>Elements that declare a name at the top of a file.</summary>
    private bool IsDeclarationElement(MarkupElement e) => KnownTypeElement(e) || IsKScriptElementName(e, "fn")
        || IsKScriptElementName(e, "const") || IsKScriptElementName(e, "let") || IsKScriptElementName(e, "import");

    /// <summary>Two literal patterns of one file that claim the same word can't both be meant.</summary>
    private void CheckDuplicateLiteralPatterns()
    {
        var patterns = result.RootScope.VisibleAt(0, false)
            .Where(s => s.Shape.LiteralPattern != null && s.SourcePath is null && s.Name == s.Shape.Name).ToList();
        for (int i = 0; i < patterns.Count; i++)
            for (int j = 0; j < i; j++)
                if (patterns[i].Shape.LiteralPattern!.Regex.ToString() == patterns[j].Shape.LiteralPattern!.Regex.ToString())
                    Report(patterns[i].DeclarationSpan, DiagnosticSeverity.Warning, "KS4004",
                        $"{patterns[i].Name} matches the same words as {patterns[j].Name}, so a word can't tell them apart.");
    }

    /// <summary>Whether a field holds a value shaped like the given one: the same type, and the same declared type where there is one.</summary>
    internal static bool SameStructure(TypeShape self, FieldInfo field) => field.Shape.Type == self.Type && field.Shape.Name == self.Name;

    /// <summary>The function a route's <c>to</c> names, when it is one this document can see.</summary>
    internal static Symbol? RouteFunction(MarkupElement? route, MarkupAttribute? to, Scope scope)
    {
        string? name = to?.ValueText?.Trim().TrimStart('@');
        if (route is null || string.IsNullOrEmpty(name)) return null;
        return scope.Lookup(name, int.MaxValue, true) is { Kind: SymbolKind.Function } fn ? fn : null;
    }
}

using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Pages;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>The analysis of one document: what it declares that another document could use,
/// and everything that is wrong with it.</summary>
public sealed partial class Analyzer
{
    /// <summary>What a page template means by name: the props its caller passes, and what its
    /// companion script supplies. These all arrive as variables that nothing in the template
    /// declares, so the analysis has to hear them from the declarations and the companion.</summary>
    private void DeclareTemplateContract(Scope root)
    {
        void AddValue(string name, TypeShape shape, string description)
        {
            var value = new Symbol { Name = name, Kind = SymbolKind.BuiltIn,
                Shape = shape, Description = description };
            result.Symbols.Add(value);
            root.Declare(value, 0);
        }

        // Native documents take no template contract: no declared props, no props or data, and
        // nothing from a companion script.
        if (Kind == DocumentKind.Script) return;

        var props = new HashSet<string>(StringComparer.Ordinal);
        foreach (var declaration in TemplateContracts.Declarations(result.Markup))
        {
            var nameAttribute = declaration.GetAttribute("name");
            var name = nameAttribute?.ValueText;
            if (!TemplateContract.IsPropName(name))
            {
                // A declaration with no name attribute has no span to point at, so it is skipped
                // without a report. Only a name that is written but invalid is reported.
                if (nameAttribute is not null)
                    Report(nameAttribute.Span, DiagnosticSeverity.Error, "KS3006",
                        "Write a prop name such as title or page-title.");
                continue;
            }

            // Duplicates are found by variable name rather than by written name, so two spellings
            // that map to the same variable count as one prop declared twice.
            var variable = TemplateContract.VariableName(name!);
            if (!props.Add(variable))
            {
                Report(nameAttribute!.Span, DiagnosticSeverity.Error, "KS4004",
                    $"The prop '{name}' is declared more than once.");
                continue;
            }
            DeclareImplicit(root, variable, TypeShape.Unknown, $"The '{name}' prop supplied by the caller.",
                declaration);
        }

        // Declared props are already in scope at this point. The props and data values and the
        // companion's exports exist only when a companion file is found.
        var template = TemplateContracts.CompanionFile(files, result.Path);
        if (template is null) return;

        AddValue("props", new TypeShape("map"), "The props supplied to this component.");
        AddValue("data", TypeShape.Unknown, "The result of this component's load function.");

        // A companion whose function exports can't be read is treated as exporting none.
        // Unreadable constant exports end the contract below.
        var exports = ReadExports(template) ?? new();
        foreach (var export in exports)
        {
            var function = new Symbol
            {
                Name = export.Key, Kind = SymbolKind.Function, SourcePath = template,
                Description = export.Value.Documentation ?? "A function from this component's companion script.",
            };
            function.Parameters.AddRange(export.Value.Params);
            result.Symbols.Add(function);
            // This records where the function is defined in the companion, so its location is
            // known even though the symbol is declared here.
            result.ExternalDeclarations[function] = export.Value.Location;
            root.Declare(function, 0);
        }
        var constantExports = ReadConstantExports(template);
        if (constantExports is null) return;
        // Constants are declared in the root scope but, unlike functions, are not added to
        // result.Symbols.
        foreach (var export in constantExports)
            root.Declare(ImportedConstant(export.Key, default, null, template,
                Path.GetFileName(template), export.Value), 0);
    }

    /// <summary>
    /// For example, "12" and "3.5" match, while ".5", "-1" and "1e3" do not.
    /// </summary>
    private static readonly Regex PlainNumber = new(
        @"^\d+(?:\.\d+)?$", RegexOptions.CultureInvariant);

    private static readonly HashSet<string> TemplateRawTextElements = new(StringComparer.OrdinalIgnoreCase)
        { "title", "textarea" };

    private static readonly Regex LambdaStart = new(@"\bfn\s*\(", RegexOptions.Compiled);

    /// <summary>Whether the text is {null} and nothing else. Only those are minted as null:
    /// a string that happens to spell the word still has to be said in the language.</summary>
    private static bool IsNullTemplateValue(string? text)
    {
        // For example, " { null } " is null, but "null" and "{}" are not. The length check keeps
        // [1..^1] in range.
        var trimmed = text?.Trim();
        return trimmed is { Length: >= 2 } && trimmed[0] == '{' && trimmed[^1] == '}'
            && (trimmed[1..^1]).Trim() == "null";
    }

    /// <summary>An onLoad attribute is compiler plumbing, not whatever the author typed. It
    /// must be one function we can call back with the model's result: a bare name, or a
    /// lambda with exactly one parameter.</summary>
    private void CheckLoadCallback(MarkupElement component, MarkupAttribute attribute, Scope scope)
    {
        // Plain text has no expression, and a value split into several segments is not one
        // function. Both are rejected, as are literals and lambdas with zero or several
        // parameters. A bare name passes.
        var template = TemplateParser.Parse(attribute.ValueText, false);
        var invalid = attribute.Value is null || template.Segments.Count != 1
            || template.Segments[0].Expression is null
            || template.Segments[0].Node is LiteralNode or LambdaNode { Parameters.Count: not 1 };
        if (invalid)
        {
            Report(attribute.Span, DiagnosticSeverity.Error, "KS3006",
                "onLoad needs a function with one parameter, such as {fn(data) => @note_loaded($data)}.");
            return;
        }
        // Only a valid callback is analyzed, so a rejected one produces the single KS3006 error
        // and nothing after it.
        AnalyzeTemplate(attribute.Value!, scope, component, attribute);
    }

    /// <summary>What a caller hands a page template has to be what the template means by that
    /// name: declared, and not something the template owns as its own state; provided when the
    /// template requires it, and not as {null}.</summary>
    private void CheckTemplateInputs(MarkupElement caller, string? template)
    {
        if (template is null) return;
        // Keyed by variable name with TryAdd, so when two attributes map to one variable, the
        // first one wins.
        var passed = new Dictionary<string, MarkupAttribute>(StringComparer.Ordinal);
        foreach (var attribute in caller.Attributes)
            passed.TryAdd(TemplateContract.VariableName(attribute.Name), attribute);

        // A prop is what the caller passes in; state is what the component drives itself.
        foreach (var name in TemplateContracts.OwnState(files, template))
            if (passed.TryGetValue(name, out var display))
                Report(display.NameSpan, DiagnosticSeverity.Error, "KS5007",
                    $"'{display.Name}' is the component's own state and can't be passed in. Its construct block lists what it takes.");
        // Only script components advertise their props.
        if (ScriptFiles.IsScript(template))
        {
            var props = TemplateContracts.Read(files, template).Select(p => p.Name).Distinct().ToList();
            var state = TemplateContracts.OwnState(files, template).ToHashSet(StringComparer.Ordinal);
            foreach (var attribute in caller.Attributes)
            {
                var wanted = TemplateContract.VariableName(attribute.Name);
                // live-id and load callbacks are compiler attributes, not props, so they are never
                // checked against the declared props.
                if (attribute.Name == "live-id" || TemplateContract.IsLoadCallback(attribute.Name)
                        || state.Contains(wanted)
                        || props.Any(p => TemplateContract.VariableName(p) == wanted))
                    continue;
                // Where the name is a misspelling of one, the fix is the rename itself.
                var suggestion = Spelling.Closest(attribute.Name, props);
                // A quick fix is offered only when there is a close spelling. Otherwise the
                // message lists the props, or says there are none.
                Report(attribute.NameSpan, DiagnosticSeverity.Error,
                    "KS5007",
                    $"<{caller.Name}> has no prop '{attribute.Name}'.{
                        (suggestion is not null ? " Did you mean " + suggestion + "?"
                            : props.Count > 0 ? " Its props are: " + string.Join(", ", props) + "."
                            : " It takes no props.")}",
                    suggestion is null ? null
                        : [new QuickFix($"Change to {suggestion}", [new TextChange(attribute.NameSpan, suggestion)])]);
            }
        }

        // This runs for every component, not only script ones. A missing prop is reported at the
        // caller's name, and one passed as {null} is reported at its attribute.
        foreach (var required in TemplateContracts.Read(files, template).Distinct())
            if (required.Required)
                // A required prop passed as {null} counts as not passed at all.
                if (!passed.TryGetValue(TemplateContract.VariableName(required.Name), out var given)
                        || IsNullTemplateValue(given.ValueText))
                    Report(given?.Span ?? caller.NameSpan, DiagnosticSeverity.Error,
                        "KS3005",
                        $"Pass the required '{required.Name}' prop to {Path.GetFileName(template)}.");
    }

    /// <summary>A $name.path read or a {…} expression in template text.</summary>
    private static readonly Regex TemplatePart = new(
        @"\$([A-Za-z_]\w*(?:\.[A-Za-z_]\w*)*)|\{\s*([^{}]+?)\s*\}",
        RegexOptions.Compiled);

    /// <summary>An element name written in angle brackets, opening or closing.</summary>
    private static readonly Regex ElementInAngles = new(
        @"(?<![\w<])</?([A-Za-z][\w.-]*)\s*/?>", RegexOptions.Compiled);

    private static readonly string[] BaseJobMembers = ["job", "fields"];

    /// <summary>The flags a shape element can carry.</summary>
    internal static readonly string[] ShapeFlags =
        ["square", "rectangle", "line", "circle", "rotated", "repeated"];

    /// <summary>A shape maker's plain-argument names when its overload isn't known: a
    /// built-in {Shape} or {Rectangle} takes of, size, radius or distance attributes.</summary>
    private static readonly string[] BuiltInShapeArguments = ["of", "size", "radius", "distance"];

    /// <summary>A template's single value, when that is all it holds: a writer overload
    /// takes its rows or model from one of these reads and nothing else.</summary>
    private static readonly Regex LoneOperand = new(
        @"^[ \t]?(\$?[A-Za-z_]\w*|\d+(?:\.\d+)?)[ \t]*$",
        RegexOptions.CultureInvariant);

    /// <summary>The steps that declare a column.</summary>
    private static readonly HashSet<string> ColumnSteps = new(StringComparer.Ordinal)
        { "Field", "AddField", "ChangeField" };

    private static readonly Regex SqlVariable = new(@"\$([A-Za-z_][A-Za-z0-9_]*)");

    internal static readonly string[] BaseErrorFields =
        ["type", "message", "line", "column", "file", "status", "cause"];

    private bool IsListener(MarkupElement x) => IsKScriptElementName(x, "listener");
    /// <summary>
    /// The name alone is not enough; the catalog must also classify the policy element as a policy.
    /// </summary>
    private bool IsPolicy(MarkupElement x) => IsKScriptElementName(x, "policy")
        && catalog.GetElement("policy")?.Role == ElementRole.Policy;

    private bool IsRouteCall(MarkupElement element)
        => catalog.GetElement(ElementInfo.BareName(element.Name))?.IsRouting == true;

    private bool IsFunctionWithoutSignature(MarkupElement element)
        => IsKScriptElementName(element, "fn") && element.GetAttribute("signature") is null;

    /// <summary>
    /// For example, "Invoice2" matches but "invoiceLine" does not.
    /// </summary>
    private static readonly Regex PascalCase = new("^[A-Z][A-Za-z0-9]*$",
        RegexOptions.Compiled);

    /// <summary>
    /// A hyphen is allowed after the first character, as in "page-title".
    /// </summary>
    private static readonly Regex Nameable = new("^[A-Za-z_][A-Za-z0-9_-]*$",
        RegexOptions.Compiled);

    /// <summary>
    /// For example, "__private_name" and "page_2" match, but "Foo" and "a__b" do not, since every
    /// underscore after the first letter needs a letter or digit after it.
    /// </summary>
    private static readonly Regex SnakeCase = new("^_*[a-z][a-z0-9]*(_[a-z0-9]+)*$",
        RegexOptions.Compiled);

    private static readonly HashSet<string> PassThrough = new(StringComparer.OrdinalIgnoreCase)
        { "for", "if", "elseif", "else", "while" };

    private static readonly HashSet<string> UnchangedValues = new(StringComparer.Ordinal)
        { "string", "number", "bool", "date", "list", "map" };

    private TypeShape TypeOf((string Name, string TypeName, bool Variadic) parameter) => TypeNamed(parameter.TypeName, 0);

    /// <summary>
    /// A nested fn is skipped, because its returns belong to it. A return without a value attribute
    /// is not yielded; the search goes into its children instead.
    /// </summary>
    internal static IEnumerable<MarkupElement> Statements(MarkupElement element)
        => element.ChildElements.SelectMany(child => child.Name == "fn" ? []
            : child.Name == "return" && child.GetAttribute("value") is not null
                ? new[] { child }
                // A built-in block ({import}, {let}, {switch}) is not a function: a return
                // inside its case bodies still belongs to this function.
                : Statements(child));

    /// <summary>Strict analysis is what the compiler holds a build to.</summary>
    internal static readonly IReadOnlySet<string> StrictCodes = new HashSet<string>(new[]
    {
        "KS5003", "KS5005", "KS5010", "KS5012", "KS5018", "KS6007", "KS5020",
    }, StringComparer.Ordinal);

    private static readonly HashSet<string> ExitElements = new(StringComparer.Ordinal)
        { "return", "break", "continue", "throw", "exit" };

    private sealed class ConfigKey
    {
        public Dictionary<string, ConfigKey>? Keys;
        public string? Type;
        public bool Open;
    }

    private sealed class DeclaredError
    {
        public MarkupElement Element = null!;
        public Symbol Symbol = null!;
        public string? Parent;
        public TypeShape Own = new TypeShape("map");
        public HashSet<string> Required = new(StringComparer.Ordinal);
    }

    private sealed class DeclaredJob
    {
        public MarkupElement Element = null!;
        public Symbol Symbol = null!;
        public HashSet<string> Required = new(StringComparer.Ordinal);
    }

    private sealed record MemberStub(string Name, string Params, string Comment);

    internal readonly partial record struct ParameterSlot(
        string Name,
        bool Required,
        bool Variadic,
        bool Flag = false,
        IReadOnlyList<string>? Values = null,
        string? TypeName = null,
        IReadOnlyList<string>? ItemValues = null,
        string? RawText = null,
        string? Type = null,
        bool AcceptsModel = false,
        bool OptionalNativeCallback = false,
        bool ScriptParameter = false,
        TypeArgumentConstraint TypeConstraint = default,
        Signature? FunctionSignature = null,
        bool NonEmptyText = false,
        int Group = -1,
        bool GroupOptional = false,
        bool PositionalOnly = false,
        bool UsesResult = false)
    {
        /// <summary>
        /// Enum values are passed on only for enum slots, and a slot in a group can be bound only
        /// by name.
        /// </summary>
        public BindingSlot Plan
            => new BindingSlot(Name, Required, Variadic, IsEnum ? Values : null, RawText)
                { NamedOnly = InGroup, PositionalOnly = PositionalOnly };

        public bool InGroup => Group >= 0;

        public bool IsEnum => Values is { Count: > 0 };

        public bool IsEnumList => ItemValues is { Count: > 0 };

        /// <summary>
        /// For an enum, the word is trimmed and compared ignoring case, and the declared spelling
        /// is returned. Otherwise there is no match when RawText is null, or when the word starts
        /// with @ and RawText is not "handle". Any other word is returned untrimmed.
        /// </summary>
        public string? Match(string word)
        {
            if (IsEnum)
                return Values!.FirstOrDefault(v => string.Equals(v, word.Trim(), StringComparison.OrdinalIgnoreCase));
            if (RawText is null || RawText != "handle" && word.StartsWith('@'))
                return null;
            return word;
        }

        /// <summary>
        /// This returns null for a slot without item values, even when the slot has Values of its
        /// own.
        /// </summary>
        public string? MatchItem(string word)
        {
            if (!IsEnumList)
                return null;
            return ItemValues!.FirstOrDefault(v => string.Equals(v, word.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>A native component's exports change only when that file does, so they are
    /// cached by path and file time.</summary>
    private static readonly ConcurrentDictionary<string,
        (string Fingerprint, LanguageCatalog Catalog, Dictionary<string, ImportedName> Members)> NativeExports = new(StringComparer.Ordinal);

    private static readonly string[] ResourceActions = ["index", "store", "show", "update", "destroy"];
}

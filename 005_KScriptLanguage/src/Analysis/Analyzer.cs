/*
 * Checks script values against the types and values the code expects, and walks markup attributes
 * to analyse the script inside them. AssignProblem, RecordProblem and TextFixes turn a mismatch
 * between an inferred TypeShape and an expected type name into a message or a quick fix.
 * CheckEqualityKinds runs CheckComparedChoice first and then looks for number-versus-text
 * comparisons. AnalyzeAttributes sends each attribute to AnalyzeAttribute, which either hands
 * embedded component HTML or source blocks to their own analysers or switches on the attribute
 * kind. Findings go into the shared result, and the inComponentHtml and componentHtmlOwner flags
 * are set only for the length of a nested walk and cleared in finally blocks.
 */
using System.Globalization;
using KScript.Documents.Text;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    private TypeShape? closedConfig;

    private const string DurationType = "duration";

    private string? handlerShorthand;
    private readonly LanguageCatalog catalog;
    private readonly IFileSystem files;
    private readonly DocumentAnalysis result;
    private readonly SourceText source;
    private readonly string directory;
    private bool inComponentHtml;

    private string? entryFunctionName;

    private TypeShape? methodReceiver;

    private TypeInference types;
    private bool projectExtensionFile;

    private string? siteRoot;

    private bool brokenImport;

    /// <summary>
    /// Each thread gets its own set, and it stays null on a thread until something assigns it
    /// there.
    /// </summary>
    [ThreadStatic]
    private static HashSet<string>? analysingImports;

    /// <summary>
    /// Per-thread, like analysingImports, so analyses running on different threads never share this
    /// cache.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<string, Dictionary<string, ImportedName>>? nestedImportCache;

    private ILookup<Symbol, SymbolReference>? uses;

    private ILookup<(string Url, TextSpan Span), Symbol>? declarations;

    private TypeShape? usersRecord;

    private bool usersRecordRead;

    private HashSet<string>? declaredEnums;

    private (string Name, TextSpan Span, int Start) argumentCall;

    private HashSet<string>? nullReceiverMethods;

    internal const string OwnFieldFixTitle = "Change to .";

    internal const string OwnFieldInLoopFixTitle = "Change to $this.";

    private HashSet<string>? middlewareGroups;

    private Dictionary<string, HashSet<string>>? policies;

    private MarkupElement? componentHtmlOwner;

    private Dictionary<string, MarkupDocument>? importedMarkup;

    private LiteralVocabulary? moduleLiteralPatterns;

    private bool? inHandlerFolder;

    private HashSet<string> routeHandlerNames;

    private string routeFilePrefix;

    private const int MaxPasses = 5;

    /// <summary>
    /// Gives a message only when both sides are clearly different plain kinds. An unknown, "any" or
    /// null actual value gives null, and so does a value with no descriptor. For example, a number
    /// given where "string" is expected gives "this value is a number, not text".
    /// </summary>
    internal static string? AssignProblem(TypeShape? actual, string expected)
    {
        if (actual is null || expected is null || actual.Type is null or "any")
        {
            return null;
        }

        var want = TypeText.WithoutOptional(expected).Trim();

        // A null value is accepted here for every expected type.
        if (actual.Type == "null")
        {
            return null;
        }

        string? descriptor;

        switch (actual.Type)
        {
            case "list":
                descriptor = "a list";
                break;
            case "map":
                // A map with an Instance or a Name gets no descriptor, so named records and
                // instances are never reported by this method.
                descriptor = actual.Instance is null && actual.Name is null ? "a map" : null;
                break;
            case "string":
                // Strings that carry an Enum or Spelling get no descriptor, so they never produce
                // a message here.
                descriptor = actual.Enum is null && actual.Spelling is null ? "text" : null;
                break;
            case "number":
                descriptor = "a number";
                break;
            case "bool":
                descriptor = "true or false";
                break;
            default:
                descriptor = null;
                break;
        }

        if (descriptor is null)
        {
            return null;
        }

        if (TypeText.IsList(want))
        {
            // When a list is expected, only strings, numbers, bools and plain maps are reported; a
            // list given for a list passes.
            return actual.Type is "string" or "number" or "bool" or "map" ? $"this value is {descriptor}, not a list" : null;
        }

        // Numbers are not checked against "int" or "float" here, so a number given for "int" gives
        // null. A case matches only when both the wanted name and the actual type fit.
        var problem = want switch
        {
            "string" when actual.Type is "list" or "map" or "number" or "bool" => $"this value is {descriptor}, not text",
            "int" or "float" or "number" when actual.Type is "list" or "map" or "bool" => $"this value is {descriptor}, not a number",
            "bool" when actual.Type is "list" or "map" => $"this value is {descriptor}, not true or false",
            _ => null,
        };

        return problem;
    }

    /// <summary>
    /// Reports a named record given where another declared record is expected, listing the required
    /// fields it lacks. For example, a User with only name, checked against a Person requiring name
    /// and email, gives "this value is a User, which has no email field".
    /// </summary>
    private string? RecordProblem(TypeShape? actual, string? expected, int offset)
    {
        if (actual?.Name == null || actual.Fields.Count == 0 || expected == null)
        {
            return null;
        }

        var want = TypeText.WithoutOptional(expected).Trim();

        // Stops when the expected type is a list, names no declared record with fields at this
        // offset, or is the same record as the value.
        if (TypeText.IsList(want) || TypeNamed(want, offset) is not { Name: { } name, Fields.Count: > 0 } declared || name == actual.Name)
        {
            return null;
        }

        var missing = declared.Fields.Values.Where(f => f.Required && !actual.Fields.ContainsKey(f.Name)).Select(f => f.Name).ToList();

        return missing.Count == 0
            ? null
            : $"this value is a {actual.Name}, which has no {string.Join(", ", missing)} field{(missing.Count == 1 ? string.Empty : "s")}";
    }

    /// <summary>
    /// Offers a fix only when a number or bool is given where exactly "string" is expected, with
    /// any optional marker removed first by WithoutOptional.
    /// </summary>
    internal static QuickFix[]? TextFixes(ExprNode? value, TypeShape? actual, string expected, ExpressionRegion region)
    {
        if (value is null || actual?.Type is not ("number" or "bool") || expected is null || TypeText.WithoutOptional(expected).Trim() != "string")
        {
            return null;
        }

        var span = region.Source.ToSource(value.Span);
        var source = region.Source.Value;
        // This is the expression as the user typed it, trimmed, and it becomes the text of the
        // fix.
        var written = source.Substring(value.Span.Start, value.Span.Length).Trim();

        // A plain number or true/false is quoted rather than wrapped.
        if (value is LiteralNode { Kind: LiteralKind.Number or LiteralKind.Bool } || value is UnaryNode
            {
                Operator: "-" or "+",
                Operand: LiteralNode { Kind: LiteralKind.Number }
            })
        {
            // Text containing a quote or a line break can't simply be quoted, so it falls through
            // to the ->to_string() fix. For example, 42 becomes '42' and -3 becomes '-3'.
            if (!written.Contains('\'') && !written.Contains('\n'))
            {
                return [new QuickFix("Write '" + written + "'", [new TextChange(span, "'" + written + "'")])];
            }
        }

        // Compound expressions are wrapped so the call applies to the whole value. For example, a
        // + 1 becomes (a + 1)->to_string().
        var needsParentheses = value is BinaryNode or UnaryNode or ConditionalNode or PipeNode;

        var inserted = (needsParentheses ? "(" + written + ")" : written) + "->to_string()";

        return [new QuickFix("Add ->to_string()", [new TextChange(span, inserted)])];
    }

    /// <summary>
    /// If ClaimDot handles either side against the other side's inferred type, nothing more is
    /// checked.
    /// </summary>
    private void CheckComparedChoice(BinaryNode compare, ExpressionRegion region)
    {
        if (ClaimDot(compare.Right, Infer(compare.Left, region), region) || ClaimDot(compare.Left, Infer(compare.Right, region), region))
        {
            return;
        }

        // Takes whichever side is a plain string literal with no template parts, with the right
        // side tried first, and pairs it with the other side.
        var (written, literal) = compare.Right is LiteralNode { Kind: LiteralKind.String, Template: null } right
                ? (compare.Left, right)
                : compare.Left is LiteralNode { Kind: LiteralKind.String, Template: null } left
                    ? (compare.Right, left)
                    : (null, null);

        // Returns when neither side is a plain string literal or when both sides are literals.
        if (written is not (not null and not LiteralNode))
        {
            return;
        }

        var shape = Infer(written, region);
        var values = shape?.ValueChoices;

        if (values is not { Count: > 0 })
        {
            return;
        }

        var span = region.Source.ToSource(literal.Span);

        // The literal's span is recorded with the allowed values even when the comparison is
        // valid.
        result.ExpectedTypes.Add(new ExpectedType(span, shape!.Display(), values, shape));

        // An empty literal is never reported.
        if (literal.Value.Length == 0 || values.Contains(literal.Value, StringComparer.Ordinal))
        {
            return;
        }

        var choice = region.Source.Value.Substring(written.Span.Start, written.Span.Length).Trim();
        var closest = Spelling.Closest(literal.Value, values);
        // With status choices open and closed, status == 'opne' says always false and offers
        // 'open'. Any operator other than == or === says always true.
        var always = compare.Operator is "==" or "===" ? "false" : "true";

        Report(
            span,
            DiagnosticSeverity.Error,
            "KS5012",
            $"'{literal.Value}' isn't one of {choice}'s values, so this is always {always}. Use one of: {string.Join(", ", values)}.{(closest == null ? string.Empty : " Did you mean " + closest + "?")}",
            closest == null ? null : [new QuickFix("Change to " + closest, [new TextChange(span, "'" + closest + "'")])]);
    }

    private void CheckEqualityKinds(BinaryNode compare, ExpressionRegion region)
    {
        CheckComparedChoice(compare, region);

        // From here on only == and != are checked; the choice check above ran for the operator
        // regardless.
        if (compare.Operator is not ("==" or "!="))
        {
            return;
        }

        var (written, literal) = compare.Right is LiteralNode { Kind: LiteralKind.String, Template: null } right
            ? (compare.Left, right)
            : compare.Left is LiteralNode { Kind: LiteralKind.String, Template: null } left
                ? (compare.Right, left)
                : (null, null);

        // Only a declared number without value choices is checked, compared with a plain string
        // literal.
        if (written is not (not null and not LiteralNode) || Infer(written, region) is not { Type: "number" } shape || !shape.Declared || shape.ValueChoices != null)
        {
            return;
        }

        var value = region.Source.Value.Substring(written.Span.Start, written.Span.Length).Trim();

        // Uses NumberStyles.Float with the invariant culture, so '1e3' and '-2.5' count as numeric
        // but '1,000' does not.
        var isNumeric = double.TryParse(literal.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        var equal = compare.Operator == "==";

        Report(
            region.Source.ToSource(literal.Span),
            DiagnosticSeverity.Warning,
            "KS5005",
            isNumeric
                ? $"{value} is a number, so compare it with {literal.Value.Trim()}, not the text '{literal.Value}'."
                : $"{value} is a number and '{literal.Value}' is text, so this is always {(equal ? "false" : "true")}.");
    }

    private void AnalyzeAttributes(
        MarkupElement e,
        ElementInfo info,
        Scope scope,
        string? skip = null,
        string? skipToo = null,
        string? skipAlso = null)
    {
        foreach (var attr in e.Attributes)
        {
            // Attributes with no value, and up to three named attributes, are skipped.
            if (attr.Value == null || attr.Name == skip || attr.Name == skipToo || attr.Name == skipAlso)
                continue;

            var a = info.GetAttribute(attr.Name);

            if (a == null)
            {
                // An attribute the element doesn't declare is analysed as a template only if the
                // element accepts extra attributes. Otherwise it is left alone here.
                if (info.AllowsExtraAttributes)
                {
                    AnalyzeTemplate(attr.Value, scope, e, attr);
                }
                continue;
            }

            AnalyzeAttribute(e, attr, a, scope);
        }
    }

    private void AnalyzeAttribute(MarkupElement e, MarkupAttribute attr, AttributeInfo a, Scope scope)
    {
        // The argument form is checked for every attribute before any early return below.
        CheckArgumentForm(e, attr, a);

        if (attr.Name == "description" && attr.NameSpan.IsEmpty)
        {
            return;
        }

        if (attr.Name == "value" && e.Name is "fn" or "return")
        {
            // The owner is the fn element itself, or, for return, its nearest fn ancestor.
            var owner = e.Name == "fn" ? e : e.Ancestors().FirstOrDefault(parent => parent.Name == "fn");

            if (ComponentScript.HtmlBlock(owner, attr.Value) is { Error: null } html)
            {
                // Set for the length of the HTML walk only; finally clears it even if analysis
                // throws.
                componentHtmlOwner = owner.Parent;

                try
                {
                    AnalyzeComponentHtml(html, attr.Value, scope);
                }
                finally
                {
                    componentHtmlOwner = null;
                }

                return;
            }

            // A valid style block gets no script analysis.
            if (ComponentScript.StyleBlock(owner, attr.Value) is { Error: null })
            {
                return;
            }

            if (ComponentScript.SourceBlock(owner, attr.Value) is { Error: null } block)
            {
                AnalyzeComponentSource(block, attr, scope);

                return;
            }
        }

        switch (a.Kind)
        {
            case AttributeKind.Code:
                {
                    var region = AnalyzeExpressionRegion(attr.Value, RegionKind.Expression, scope, e, attr);

                    // Reports when the value is written as a map literal, or infers to any type
                    // other than "any" or a map with no Kind.
                    if (a.RequiresDeclaredRecord && region.Parse?.Root is { } rootNode && Infer(rootNode, region) is var inferred && (rootNode is MapNode || inferred.Type != "any" && (inferred.Type != "map" || inferred.Kind != null)))
                    {
                        Report(TrimmedSpan(attr.Value), DiagnosticSeverity.Error, "KS5005", $"'{attr.Name}' requires a value of a declared record type.");
                    }

                    break;
                }

            case AttributeKind.ExpressionList:
                AnalyzeExpressionRegion(attr.Value, RegionKind.ExpressionList, scope, e, attr);
                break;

            case AttributeKind.Template:
                AnalyzeTemplate(attr.Value, scope, e, attr, true);
                break;

            case AttributeKind.String:
                // Braces are analysed as a template only when the attribute isn't marked Literal.
                if (attr.ValueText.Contains('{') && !a.Literal)
                {
                    AnalyzeTemplate(attr.Value, scope, e, attr);
                }
                break;

            case AttributeKind.VariableReference:
                // For bind, only the path part read by BindDirective is looked up. The found
                // variable is recorded as bound only for bind.
                if (ReferenceVariableByName(attr.Name == "bind" ? Slice(attr.Value, BindDirective.Read(attr.Value.Value).PathSpan) : attr.Value, scope, true, true) is { } bound && attr.Name == "bind")
                {
                    boundVariables.Add(bound);
                }

                break;

            case AttributeKind.FunctionReference:
                ReferenceFunctionByName(attr.Value, scope);
                break;

            case AttributeKind.FunctionList:
                // Names on an import element are not checked as functions here.
                if (e.Name != "import")
                    foreach (var (name, span) in SplitNames(attr.Value))
                    {
                        // When the attribute has options, text after a colon is dropped, so
                        // "throttle:60" is checked as "throttle". A colon at position 0 leaves the
                        // name whole.
                        var bare = a.Options.Count > 0 ? name.IndexOf(':') : -1;
                        var clean = bare > 0 ? name[..bare].TrimEnd() : name;

                        if (a.Options.Contains(clean))
                            continue;

                        if (a.Options.Count > 0 && MiddlewareGroups().Contains(clean))
                            continue;

                        var reference = new TextSpan(span.Start, clean.Length);

                        // A name is reported as unknown middleware only when options exist, it has
                        // no dot, and it is neither a command nor a function visible in scope.
                        // Dotted names go on to ReferenceFunction.
                        if (a.Options.Count > 0 && !clean.Contains('.') && catalog.GetCommand(clean) == null
                            && scope.Lookup(clean, int.MaxValue, true)?.Kind != SymbolKind.Function)
                        {
                            var functions = result.VisibleFunctions(reference.Start).Select(s => s.Name);
                            // Suggestions come from the built-in options, the middleware groups
                            // and the functions visible at this point, with duplicates removed.
                            var candidates = a.Options.Concat(MiddlewareGroups()).Concat(functions).Distinct().ToList();
                            var closest = Spelling.Closest(clean, candidates);

                            Report(
                                reference,
                                DiagnosticSeverity.Error,
                                "KS4005",
                                $"No middleware named '{clean}'.{(closest is null ? " Use a built-in (" + string.Join(", ", a.Options) + "), a group, or a function taking ($request, $next)." : " Did you mean " + closest + "?")}",
                                SuggestFix(reference, clean, candidates, n => n));

                            continue;
                        }

                        ReferenceFunction(clean, reference, scope, a.FunctionSignature);
                    }

                break;

            case AttributeKind.Path:
                CheckPath(attr.ValueText.Trim(), TrimmedSpan(attr.Value), e.Name);
                break;

            case AttributeKind.DeclareVariable:
                CheckIdentifier(attr.Value);
                break;

            case AttributeKind.TypeName:
                CheckTypeAttribute(attr);
                break;

            case AttributeKind.ErrorType:
                CheckErrorTypeAttribute(e, attr, scope);
                break;

            case AttributeKind.Statements:
                var bodyScope = new Scope(scope, attr.Span);
                // Statements get their own scope holding the event symbol, declared from the start
                // of the attribute.
                bodyScope.Declare(EventSymbol(e, attr.Name), attr.Span.Start);
                AnalyzeStatements(attr.Value, e, attr, bodyScope, false, true);
                break;
        }
    }

    private void AnalyzeFor(MarkupElement e, Scope outer, Scope body)
    {
        catalog.GetElement("for");

        // The coordinates are scoped to the loop body, because that's where they exist.

        var itemShape = TypeShape.Unknown;
        var collectionShape = TypeShape.Unknown;

        // Both shapes stay Unknown unless the in attribute is present and parses.
        if (e.GetAttribute("in") is { Value: not null } inAttr)
        {
            var expression = AnalyzeExpressionRegion(inAttr.Value!, RegionKind.Expression, outer, e, inAttr);

            if (expression.Parse.Root is { } root)
            {
                collectionShape = Infer(root, expression);

                // Lists and sets give their element shape; any other collection asks NativeItems,
                // and falls back to Unknown.
                var concrete = collectionShape.Type is "list" or "set"
                    ? collectionShape.Element ?? TypeShape.Unknown
                    : TypeInference.NativeItems(collectionShape) ?? TypeShape.Unknown;

                itemShape = concrete;

                // Only native types whose Iterates is null are reported, and the loop is still
                // analysed.
                if (NativeTypes.Get(collectionShape.Type) is { Iterates: null } native)
                {
                    Report(expression.Source.ToSource(expression.Parse.Root.Span), DiagnosticSeverity.Warning, "KS5005", $"<for> can't loop over {native.WithArticle}: {native.Name} values can't be walked.");
                }
            }
        }

        if (e.GetAttribute("each") is { Value: not null } eachAttr)
        {
            var names = SplitNames(eachAttr.Value).ToList();

            // More than two names is an error, but every name is still declared below.
            if (names.Count > 2)
            {
                Report(TrimmedSpan(eachAttr.Value), DiagnosticSeverity.Error, "KS3006", $"each takes one name, or two (key, value) for maps.");
            }

            for (var index = 0; index < names.Count; index++)
            {
                // With two names the first is the key: a number for lists and sets, otherwise
                // text. The second is Unknown. With one name it gets the item shape, so each="k,
                // v" over a map gives k as text.
                var shape = names.Count == 2
                    ? index == 0
                        ? new TypeShape(collectionShape.Type is "list" or "set" ? "number" : "string")
                        : TypeShape.Unknown
                    : itemShape;

                var name = NewVariable(names[index].Name, names[index].Span, e, SymbolKind.LoopVariable, shape);

                body.Declare(name, e.ContentSpan.Start);

                // Only the last name is recorded as the loop item, and only for scripts with one
                // or two names.
                if (index == names.Count - 1 && names.Count <= 2 && Kind == DocumentKind.Script)
                {
                    loopItems[e] = (e.ContentSpan, name);
                }
            }
        }

        DeclareFromAttribute(e, "at", body, e.ContentSpan.Start, SymbolKind.LoopVariable, new TypeShape("number"));

        // When the body scope is the outer scope, no loop symbol is declared, so it never leaks
        // into the enclosing scope.
        if (ReferenceEquals(body, outer))
        {
            return;
        }

        var loop = new TypeShape("map");
        loop.Fields["index"] = new FieldInfo("index", new TypeShape("number"), null, "The zero-based index of this iteration.");
        loop.Fields["first"] = new FieldInfo("first", new TypeShape("bool"), null, "Whether this is the first iteration.");

        // last and count are offered only in Script documents; index and first are offered in
        // every kind.
        if (Kind == DocumentKind.Script)
        {
            loop.Fields["last"] = new FieldInfo("last", new TypeShape("bool"), null, "Whether this is the last iteration.");
            loop.Fields["count"] = new FieldInfo("count", new TypeShape("number"), null, "The number of items in the loop.");
        }

        var loopSymbol = new Symbol
        {
            Name = "loop",
            Kind = SymbolKind.LoopVariable,
            Shape = loop,
            Description = "The current loop iteration.",
            DeclaringElement = e,
        };

        result.Symbols.Add(loopSymbol);
        body.Declare(loopSymbol, e.ContentSpan.Start);
    }

    private void AnalyzeComponentHtml(StringBlock block, DecodedText value, Scope outer)
    {
        // Block offsets are in decoded text and are mapped back to source offsets for the recorded
        // span.
        var span = TextSpan.FromBounds(value.ToSource(block.ContentStart), value.ToSource(block.ContentEnd));
        var document = MarkupParser.ParsePageFragment(source, value, TextSpan.FromBounds(block.ContentStart, block.ContentEnd));
        result.ComponentMarkup.Add((span, document));
        result.Diagnostics.AddRange(document.Diagnostics);

        var body = new Scope(outer, span);

        // A request symbol is declared only when no request is already visible at the block start.
        if (outer.Lookup("request", span.Start, false) == null)
        {
            body.Declare(BuiltIn("request", RequestContextFields()), span.Start);
        }

        // Cleared in finally so a failure while walking doesn't leave later markup treated as
        // component HTML.
        inComponentHtml = true;

        try
        {
            WalkChildren(document.Children, body, true);
        }
        finally
        {
            inComponentHtml = false;
        }
    }

    private void AnalyzeComponentSource(StringBlock block, MarkupAttribute attribute, Scope scope)
    {
        var value = ComponentScript.BlockText(block, attribute.Value);

        // Blocks that aren't LaTeX are analysed as templates with no text literals.
        if (StringBlock.ValueType(block.Tag) != "latex")
        {
            AnalyzeTemplate(value, scope, attribute.Owner, attribute, false, TextLiterals.None);
            return;
        }

        // A copy of the decoded text whose characters are overwritten in place, so positions stay
        // aligned with the value.
        var regions = value.Value.ToCharArray();

        foreach (var (open, close, expr) in ComponentScript.LatexValues(value))
        {
            AnalyzeExpressionRegion(expr, RegionKind.Expression, scope, attribute.Owner, attribute);

            // LaTeX keeps unescaped braces meaningful - blank them out so validation doesn't see them as broken script-tag nesting.

            for (var i = open + 1; i < close; i++)
            {
                // Only the characters between the braces are replaced, so the braces themselves
                // stay and the length doesn't change.
                regions[i] = 'x';
            }
        }

        // Only what's left after every {} element is overwritten with x.

        foreach (var (position, length, message) in LatexBlocks.Problems(new string(regions)))
        {
            // The end is the source position of the last character plus one. For a problem at
            // position 4 with length 3, the span runs from ToSource(4) to ToSource(6) + 1.
            Report(TextSpan.FromBounds(value.ToSource(position), value.ToSource(position + length - 1) + 1), DiagnosticSeverity.Error, "KS3006", message);
        }
    }
}

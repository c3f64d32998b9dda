/*
 * Checks written against the analyzer's scopes and symbols: it walks recorded test bodies so that
 * `before_each` declarations reach nested bodies, and it validates calls that use a type as a
 * constructor (argument counts, field access, required and unknown fields). It also reports old
 * spellings and builds their quick fixes as text edits on the source string. RunToFixedPoint
 * reruns whole analyses, feeding each fresh run the return and parameter shapes collected by the
 * previous one until they stop changing. ApplyKnownTypes then copies those shapes, and the shapes
 * of imported names, onto the root scope's symbols.
 */
using System.Text;
using System.Text.RegularExpressions;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    /// <summary>
    /// Walks the bodies recorded by `describe`. `before_each` bodies go first, outermost first,
    /// and what they declare is declared again in every body nested beside them.
    /// </summary>
    private void WalkTestBodies()
    {
        // The field is read and cleared in one step, so it must hold a list (not null) when this
        // is called.
        var bodies = testBodies;
        testBodies = null;

        if (bodies.Count == 0)
        {
            return;
        }

        Dictionary<Scope, List<Symbol>> setUp = new Dictionary<Scope, List<Symbol>>();

        // before_each bodies sort by depth, so the shallowest runs first; every other body gets
        // int.MaxValue and comes after all of them. OrderBy is stable, so bodies with equal keys
        // keep their recorded order. For example, before_each bodies at depths 2 and 4 run in that
        // order, then the `it` bodies.
        foreach (var (element, scope, model) in bodies.OrderBy(entry => entry.Item1.Name == "before_each" ? entry.Item1.Ancestors().Count() : int.MaxValue))
        {
            // Parents are pushed from nearest to root, and a Stack enumerates in pop order, so the
            // loop below visits the outermost scope first.
            Stack<Scope> enclosing = new Stack<Scope>();

            for (Scope parent = scope.Parent; parent != null; parent = parent.Parent)
            {
                enclosing.Push(parent);
            }

            foreach (Scope outer in enclosing)
            {
                // setUp is keyed by the scope a before_each sits in, so every body under that
                // scope inherits its symbols. They are declared at the body's own start so they
                // are visible from its first line.
                if (setUp.TryGetValue(outer, out List<Symbol> symbols))
                {
                    foreach (Symbol symbol in symbols)
                    {
                        scope.Declare(symbol, scope.Span.Start);
                    }
                }
            }

            // The inherited symbols are already counted here, so only what this body declares
            // itself is collected below; outer setup is not copied into the inner list.
            int declaredBefore = scope.Symbols.Count;
            WalkChildren(element.Children, scope, model);

            if (element.Name == "before_each" && scope.Symbols.Count > declaredBefore)
            {
                if (!setUp.TryGetValue(scope.Parent, out List<Symbol> added))
                {
                    setUp[scope.Parent] = added = new List<Symbol>();
                }

                added.AddRange(scope.Symbols.Skip(declaredBefore).Select(binding => binding.Symbol));
            }
        }
    }

    private bool IsTypeSymbol(Symbol symbol) => symbol != null && (TypeInference.IsTypeSymbol(symbol) || symbol.IsTypeDeclaration);

    /// <summary>
    /// Returns true and records a reference only when the name resolves, at its position in the
    /// source, to a type symbol.
    /// </summary>
    private bool ReferenceDeclaredType(IdentifierNode node, ExpressionRegion region, Scope scope)
    {
        // The identifier's span is mapped through the region's source so that the lookup and the
        // reference use source positions.
        TextSpan span = region.Source.ToSource(node.Span);
        Symbol symbol = scope.Lookup(node.Name, span.Start, false);

        if (!IsTypeSymbol(symbol))
        {
            return false;
        }

        result.References.Add(new SymbolReference(symbol, span, false, false));
        return true;
    }

    private void CheckTypeIsBare(Symbol symbol, TextSpan nameSpan)
    {
        // The Start == 0 check keeps the look-behind at Start - 1 inside the text.
        if (symbol?.IsTypeDeclaration != true || nameSpan.Start == 0 || source.Text[nameSpan.Start - 1] != '$')
        {
            return;
        }

        // The warning covers the '$' plus the name, and the quick fix deletes only the one '$'
        // character.
        TextSpan span = TextSpan.FromBounds(nameSpan.Start - 1, nameSpan.End);
        Report(
            span,
            DiagnosticSeverity.Warning,
            "KS6014",
            OldSpellings.TypeIsBare(symbol.Name),
            new[] { new QuickFix("Write " + symbol.Name, new[] { new TextChange(new TextSpan(span.Start, 1), string.Empty) }) });
    }

    /// <summary>
    /// False means the callee is not a constructible type (not a type, or an error or job type), so
    /// the caller treats the call some other way. True means the call was handled, even when errors
    /// were reported.
    /// </summary>
    private bool AnalyzeTypeCall(CallNode call, IdentifierNode id, ExpressionRegion region, Scope scope, bool piped)
    {
        TextSpan nameSpan = region.Source.ToSource(id.Span);
        Symbol type = scope.Lookup(id.Name, nameSpan.Start, false);

        if (!IsTypeSymbol(type) || type.Shape.Type == "error_type" || type.Shape.Type == "job_type")
        {
            return false;
        }

        result.References.Add(new SymbolReference(type, nameSpan, false, false));

        // A piped value counts as one positional argument, so `$x | Point()` has positional == 1.
        int positional = call.Arguments.Count(a => a.Name == null) + (piped ? 1 : 0);
        bool named = call.Arguments.Any(a => a.Name != null);
        TypeShape instance = type.Shape.Type == "type" ? type.Shape.Instance : null;
        // Only a map instance with no refinement base counts as a record with named fields.
        bool isRecord = instance?.Type == "map" && instance.RefinementBase == null;

        // This rejects two or more positionals, a positional mixed with names, and, for a
        // non-record type that has no SourcePath, any count other than exactly one. For example,
        // Point(1, 2) and a zero-argument call to such a type both land here. Returning early
        // skips every argument check.
        if (positional > 1 || positional == 1 && named || !isRecord && type.SourcePath == null && positional != 1)
        {
            Report(
                region.Source.ToSource(call.Span),
                DiagnosticSeverity.Error,
                "KS5004",
                isRecord
                    ? $"{id.Name}() takes the data to check ({id.Name}($data)) or its fields by name ({id.Name}(field: value))."
                    : id.Name + "() takes one value to check: " + id.Name + "($value).",
                null);
            return true;
        }

        foreach (ArgumentNode argument in call.Arguments)
        {
            // A positional argument is checked against the type itself; a named one switches to
            // its field's value type below.
            string expected = type.Name;

            if (argument.Name != null)
            {
                // A name with no matching field is skipped here. The closed-record check near the
                // end reports it.
                if (instance == null || !instance.Fields.TryGetValue(argument.Name, out FieldInfo field))
                {
                    continue;
                }

                if (field.PrivateTo != null)
                {
                    Report(
                        region.Source.ToSource(argument.NameSpan),
                        DiagnosticSeverity.Error,
                        "KS5007",
                        $"'{argument.Name}' is private to {field.PrivateTo} and can't be passed in.",
                        null);
                    continue;
                }

                if (field.OwnState)
                {
                    Report(
                        region.Source.ToSource(argument.NameSpan),
                        DiagnosticSeverity.Error,
                        "KS5007",
                        $"'{argument.Name}' is {id.Name}'s own state and can't be passed in. construct takes: {string.Join(", ", instance.Fields.Values.Where(f => !f.OwnState).Select(f => f.Name))}.",
                        null);
                    continue;
                }

                // ValueType may be null, and then the value checks below are skipped for this
                // argument.
                expected = field.ValueType;

                // Inside an expectation of a Shape error, a mismatched literal is the point of the
                // test, so it is not checked.
                if (expected != null && !ExpectsShapeError(region.Element))
                {
                    CheckTypedLiteral(argument.Value, expected, region.Source, scope, nameSpan.Start, null);
                }
            }

            if (expected != null)
            {
                // Removing the argument from pendingBare marks the bare word as handled here,
                // checked as a literal of the expected raw-text kind.
                if (argument.Value is IdentifierNode bare && pendingBare.Contains(argument) && RawTextKindOf(expected, scope, nameSpan.Start) != null)
                {
                    pendingBare.Remove(argument);
                    CheckLiteralFits(bare.Name, expected, region.Source.ToSource(bare.Span), scope, nameSpan.Start, false, null);
                }

                ClaimRawListItems(argument, expected, region, scope, nameSpan.Start);
            }
        }

        // Missing fields are reported only for named-only calls to a plain "type" whose instance
        // has no Table. Own-state, private and generated fields are never counted as missing.
        if (isRecord && named && positional == 0 && instance.Table == null && type.Shape.Type == "type")
        {
            List<string> missing = instance.Fields.Values
                .Where(f => f.Required && !f.OwnState && f.PrivateTo == null && !f.Generated && call.Arguments.All(a => a.Name != f.Name))
                .Select(f => f.Name)
                .ToList();

            if (missing.Count > 0)
            {
                // For example, missing a, b and c gives "a, b and c"; a single missing field is
                // named alone.
                string names = missing.Count == 1
                    ? missing[0]
                    : string.Join(", ", missing.Take(missing.Count - 1)) + " and " + missing[missing.Count - 1];

                Report(
                    nameSpan,
                    DiagnosticSeverity.Error,
                    "KS5004",
                    $"{id.Name}() needs {names}: {(missing.Count == 1 ? "it has" : "they have")} no default and {(missing.Count == 1 ? "isn't" : "aren't")} optional. Give {(missing.Count == 1 ? "it" : "them")} here ({missing[0]}: ...), or give the field a default or a ? ({missing[0]}?: ...).",
                    null);
            }
        }

        // Only closed records with at least one field reject unknown names. The message suggests
        // the closest spelling, or lists every field when none is close.
        if (isRecord && instance.Closed && instance.Fields.Count > 0)
        {
            foreach (ArgumentNode unknown in call.Arguments.Where(a => a.Name != null && !instance.Fields.ContainsKey(a.Name)))
            {
                TextSpan span = region.Source.ToSource(unknown.NameSpan);
                string closest = Spelling.Closest(unknown.Name, instance.Fields.Keys);

                Report(
                    span,
                    DiagnosticSeverity.Error,
                    "KS5007",
                    id.Name + " has no field '" + unknown.Name + "'." + (closest != null
                        ? " Did you mean " + closest + "?"
                        : " Its fields are: " + string.Join(", ", instance.Fields.Keys) + "."),
                    SuggestFix(span, unknown.Name, instance.Fields.Keys, n => n));
            }
        }

        return true;
    }

    /// <summary>True when the element sits inside an expectation of a Shape error.</summary>
    private static bool ExpectsShapeError(MarkupElement element)
    {
        // Walks from the element up through every ancestor. An expect_error with no type attribute
        // stands for "Error", so it matches when Shape IsA Error.
        for (; element != null; element = element.Parent)
        {
            string expected = element.Name switch
            {
                "expect" => element.GetAttributeValue("throws"),
                "expect_error" => element.GetAttributeValue("type") ?? "Error",
                _ => null,
            };

            if (expected != null && ErrorTypes.BuiltIn["Shape"].IsA(expected.Trim()))
            {
                return true;
            }
        }

        return false;
    }

    private bool CheckRetiredConstructor(MethodCallNode call, TypeShape receiver, ExpressionRegion region)
    {
        // ->from is retired only on plain types; ->new is retired on both plain types and error
        // types.
        bool fromData = call.Name == "from" && receiver.Type == "type";

        if (!fromData && !(call.Name == "new" && (receiver.Type == "error_type" || receiver.Type == "type")))
        {
            return false;
        }

        string typeName = receiver.Name ?? "Name";
        // This span runs from the end of the target to the end of the method name, so deleting it
        // turns `Point->new(x: 1)` into `Point(x: 1)`. The fix is offered only when the call has
        // an argument list.
        TextSpan arrow = TextSpan.FromBounds(region.Source.ToSource(call.Target.Span).End, region.Source.ToSource(call.NameSpan).End);

        Report(
            region.Source.ToSource(call.NameSpan),
            DiagnosticSeverity.Error,
            "KS5003",
            $"->{call.Name}() is gone: call the type to make a value of it, {typeName}({(fromData ? "$data" : "...")}).",
            call.ArgumentList == null
                ? null
                : new[] { new QuickFix("Write " + typeName + "(...)", new[] { new TextChange(arrow, string.Empty) }) });
        return true;
    }

    private void CheckOptionalIsOnName(string name, TextSpan nameSpan, string type, TextSpan typeSpan)
    {
        // A type that is only "?" is left alone because of the length check.
        if (!type.EndsWith('?') || type.Length < 2)
        {
            return;
        }

        string bareName = name.TrimEnd('?').TrimEnd();
        // The deletion starts after the trimmed type, so it removes the '?' and any spaces before
        // it. For example, `age: int?` becomes `age?: int`, and the '?' is added to the name only
        // if it lacks one.
        string bareType = type.Substring(0, type.Length - 1).TrimEnd();
        List<TextChange> changes = new List<TextChange>
        {
            new TextChange(TextSpan.FromBounds(typeSpan.Start + bareType.Length, typeSpan.End), string.Empty),
        };

        if (!name.EndsWith('?'))
        {
            changes.Add(new TextChange(new TextSpan(nameSpan.End, 0), "?"));
        }

        Report(
            typeSpan,
            DiagnosticSeverity.Warning,
            "KS6014",
            OldSpellings.OptionalIsOnName(name, type, IsCodeFile),
            new[] { new QuickFix("Write " + bareName + "?: " + bareType, changes.ToArray()) });
    }

    private void CheckOptionsAreInBrackets(MarkupElement e)
    {
        // Applies only to model elements in code files whose content is not empty.
        if (!IsCodeFile || !IsModelElement(e) || e.ContentSpan.Length == 0)
        {
            return;
        }

        string text = source.Text;
        (List<MarkupAttribute> options, List<string> written) = OldSpellings.ModelOptionLines(e, text, name => AttributeOf(e, name));

        if (options.Count == 0)
        {
            return;
        }

        // One list of edits is built for all options. Every option's warning shares the same
        // combined quick fix, so applying it moves them all together.
        List<TextChange> changes = new List<TextChange>();
        bool ownLines = true;
        int previous = e.ContentSpan.Start;

        foreach (MarkupAttribute option in options)
        {
            int start = option.NameSpan.Start;
            int end = option.Span.End;

            // The deletion also takes trailing spaces, one optional ';', and the spaces after
            // that.
            while (end < text.Length && (text[end] == '\t' || text[end] == ' '))
            {
                end++;
            }

            if (end < text.Length && text[end] == ';')
            {
                end++;

                while (end < text.Length && (text[end] == '\t' || text[end] == ' '))
                {
                    end++;
                }
            }

            int lineStart = start;

            while (lineStart > 0 && (text[lineStart - 1] == '\t' || text[lineStart - 1] == ' '))
            {
                lineStart--;
            }

            // An option counts as filling its line when only spaces or tabs come before it and a
            // line break or the end of text follows. Then its indentation and line break are
            // deleted too, leaving no empty line.
            bool wholeLine = (lineStart == 0 || text[lineStart - 1] == '\n')
                && (end >= text.Length || text[end] == '\n' || text[end] == '\r');

            if (wholeLine)
            {
                start = lineStart;

                if (end < text.Length && text[end] == '\r')
                {
                    end++;
                }

                if (end < text.Length && text[end] == '\n')
                {
                    end++;
                }
            }

            // ownLines stays true only while every option fills its line and nothing but
            // whitespace separates it from the content start or from the previous option.
            ownLines = ownLines && wholeLine && string.IsNullOrWhiteSpace(text.Substring(previous, start - previous));
            previous = end;
            changes.Add(new TextChange(TextSpan.FromBounds(start, end), string.Empty));
        }

        if (ownLines)
        {
            // When all options filled their own lines, any blank lines after the last one (holding
            // only spaces, tabs or '\r') are folded into its deletion.
            int blankEnd = previous;

            while (true)
            {
                int next = blankEnd;

                while (next < text.Length && (text[next] == '\t' || text[next] == '\r' || text[next] == ' '))
                {
                    next++;
                }

                if (next >= text.Length || text[next] != '\n')
                {
                    break;
                }

                blankEnd = next + 1;
            }

            if (blankEnd > previous)
            {
                TextChange last = changes[changes.Count - 1];
                changes[changes.Count - 1] = new TextChange(TextSpan.FromBounds(last.Span.Start, blankEnd), string.Empty);
            }
        }

        MarkupAttribute nameAttribute = e.GetAttribute("name");
        int afterName = nameAttribute == null ? -1 : nameAttribute.Span.End;

        // Without a name attribute that ends before the content, no edit is possible, and nothing
        // is reported at all.
        if (afterName < 0 || afterName >= e.ContentSpan.Start)
        {
            return;
        }

        string joined = string.Join(", ", written);

        // Options go inside existing brackets right after the name. The insertion point steps back
        // over whitespace before ')', and the separator depends on what is there: `()` gets none,
        // `(a,)` gets a space, and `(a)` gets ", ", giving `(a, x: 1)`.
        if (afterName < text.Length && text[afterName] == '(')
        {
            int close = MatchingParen(text, afterName, e.ContentSpan.Start);

            // Unbalanced or mismatched brackets give up without reporting.
            if (close < 0)
            {
                return;
            }

            bool empty = text.Substring(afterName + 1, close - afterName - 1).Trim().Length == 0;
            int insertAt = close;

            while (insertAt > afterName + 1 && char.IsWhiteSpace(text[insertAt - 1]))
            {
                insertAt--;
            }

            bool trailingComma = insertAt > afterName + 1 && text[insertAt - 1] == ',';
            changes.Add(new TextChange(new TextSpan(insertAt, 0), (empty ? string.Empty : trailingComma ? " " : ", ") + joined));
        }
        else
        {
            changes.Add(new TextChange(new TextSpan(afterName, 0), "(" + joined + ")"));
        }

        foreach (MarkupAttribute option in options)
        {
            Report(
                TextSpan.FromBounds(option.NameSpan.Start, option.Span.End),
                DiagnosticSeverity.Warning,
                "KS6014",
                OldSpellings.ModelOptionsInBrackets(nameAttribute.ValueText.Trim(), written),
                new[] { new QuickFix("Move the options into the brackets", changes.ToArray()) });
        }
    }

    private AttributeInfo AttributeOf(MarkupElement e, string name) => catalog.GetElement(e.Name)?.GetAttribute(name);

    /// <summary>
    /// The index of the ')' that closes the bracket at `open`, looking no further than `limit`;
    /// -1 when there is none or a different bracket closes it. Quoted text is skipped.
    /// </summary>
    private static int MatchingParen(string text, int open, int limit)
    {
        // All three bracket kinds share one depth count, so `(a[1])` returns the index of the
        // final ')' while `(a]` returns -1.
        int depth = 0;

        for (int i = open; i < limit && i < text.Length; i++)
        {
            char c = text[i];

            if (c == '"' || c == '\'')
            {
                // Inside double quotes a backslash skips the next character. Single quotes have no
                // escapes. After the loop, i sits on the closing quote, which the for step then
                // passes.
                int j = i + 1;

                while (j < text.Length && text[j] != c)
                {
                    j += c == '"' && text[j] == '\\' ? 2 : 1;
                }

                i = j;
            }
            else if (c == '(' || c == '[' || c == '{')
            {
                depth++;
            }
            else if (c == ')' || c == ']' || c == '}')
            {
                depth--;

                if (depth == 0)
                {
                    return c == ')' ? i : -1;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// The native files of the project, each name followed by its text, as one string; null when
    /// `path` is not one of them or when it imports anything.
    /// </summary>
    private string NativesFingerprint(string path)
    {
        List<string> natives = ProjectNativeFiles();
        bool inside = natives.Contains(path, StringComparer.Ordinal);
        if (!inside || ImportsAnything(path))
        {
            return null;
        }
        StringBuilder builder = new StringBuilder();

        foreach (string file in natives)
        {
            // The '\0' separators keep a file name from running into its text and one file from
            // running into the next.
            builder.Append(file).Append('\0').Append(files.ReadText(file)).Append('\0');
        }

        return builder.ToString();
    }

    /// <summary>True when the file has imports.</summary>
    private bool ImportsAnything(string path)
    {
        string text = files.ReadText(path);
        // Matches `import` or `<import` at the start of any line after optional whitespace. A file
        // that can't be read counts as having no imports.
        return text != null && Regex.IsMatch(text, @"(^|\n)\s*(import\b|<import\b)");
    }

    private static Analyzer RunToFixedPoint(Func<Analyzer> create)
    {
        // There are at most five runs in all: the first, then up to four reruns. Each rerun is a
        // fresh analyzer seeded with the previous run's results and its import cache.
        Analyzer analyzer = create();
        analyzer.Run();

        for (int round = 1; round < 5; round++)
        {
            var returns = analyzer.CollectReturnShapes();
            var parameters = analyzer.CollectParameterShapes();

            // Stops when the shapes collected match the ones the run was given. An empty set of
            // return shapes counts as settled.
            if ((returns.Count == 0 || SameReturns(returns, analyzer.knownReturns))
                && SameParameters(parameters, analyzer.knownParameters)
                && SameErrorFields(analyzer.builtInErrorFields, analyzer.knownBuiltInErrorFields))
            {
                break;
            }

            Analyzer next = create();
            next.knownReturns = returns;
            next.knownParameters = parameters;
            next.knownBuiltInErrorFields = analyzer.builtInErrorFields;
            next.importCache = analyzer.importCache;
            next.Run();
            analyzer = next;
        }

        return analyzer;
    }

    private static bool SameReturns(
        IReadOnlyDictionary<int, TypeShape> a,
        IReadOnlyDictionary<int, TypeShape> b
    ) => a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out TypeShape other) && other.Display() == kv.Value.Display());

    /// <summary>
    /// Functions declared in this file are keyed by their element's start offset, because each
    /// rerun builds new symbols and the offset is what stays the same across runs. Functions that
    /// return "any" are left out, and a repeated offset keeps its first symbol.
    /// </summary>
    private Dictionary<int, TypeShape> CollectReturnShapes()
    {
        return result.Symbols
            .Where(s => s.Kind == SymbolKind.Function
                && s.SourcePath == null
                && s.DeclaringElement != null
                && s.ReturnShape.Type != "any")
            .GroupBy(s => s.DeclaringElement.Span.Start)
            .ToDictionary(g => g.Key, g => g.First().ReturnShape);
    }

    private void ApplyKnownTypes(Scope root)
    {
        // Members of import symbols are visited along with the root's own symbols, so imported
        // names get their shapes too.
        IEnumerable<Symbol> imports = root.Symbols
            .Select(r => r.Symbol)
            .Where(s => s.Kind == SymbolKind.Import)
            .SelectMany(s => s.Members.Values);

        foreach (Symbol symbol in root.Symbols.Select(r => r.Symbol).Concat(imports).ToList())
        {
            // Local functions take the return shape found in the previous run, if any.
            if (symbol.SourcePath == null)
            {
                if (symbol.Kind == SymbolKind.Function
                    && symbol.DeclaringElement != null
                    && knownReturns.TryGetValue(symbol.DeclaringElement.Span.Start, out TypeShape shape))
                {
                    symbol.ReturnShape = shape;
                }

                continue;
            }

            Dictionary<string, ImportedName> names = ImportedTypes(symbol.SourcePath);

            if (names == null || !names.TryGetValue(symbol.Name, out ImportedName imported))
            {
                continue;
            }

            // Imported functions take their return shape, escaping errors, and a type constraint
            // for each parameter whose name is listed. Other symbols take the imported shape only
            // while theirs is still "any", and a function matched with a non-function is left
            // alone.
            if (symbol.Kind == SymbolKind.Function && imported.Kind == SymbolKind.Function)
            {
                symbol.ReturnShape = imported.Shape;
                symbol.EscapingErrors = imported.Errors;

                foreach (FunctionParameter parameter in symbol.Parameters)
                {
                    if (imported.ParameterTypes?.TryGetValue(parameter.Name, out Symbol constraint) ?? false)
                    {
                        parameter.TypeSymbol = constraint;
                    }
                }
            }
            else if (symbol.Kind != SymbolKind.Function && imported.Kind != SymbolKind.Function && symbol.Shape.Type == "any")
            {
                symbol.Shape = imported.Shape;
            }
        }
    }
}

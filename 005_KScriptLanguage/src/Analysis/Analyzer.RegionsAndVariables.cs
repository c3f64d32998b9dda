/*
 * Checks the expression parts of a markup document and resolves the variables they name.
 * AnalyzeExpressionRegion and AnalyzeTemplate parse attribute values and element text into
 * ExpressionRegion records (added to result.Regions by NewRegion). They report syntax errors
 * against real source spans and hand each parsed node to AnalyzeExpr. Declarations pass
 * CheckIdentifier and then NewVariable, which records the symbol together with a declaring,
 * writing reference. Reads and writes go through ReferenceVariable, which falls back in turn to
 * component inputs, a missing package, constant import fixes and a spelling suggestion. Other
 * checks catch habits from other languages and text pasted into SQL, and SpeakCode rewrites the
 * diagnostics already collected, so it only affects reports made before it runs.
 */
using System.Text.RegularExpressions;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>
/// Parses every expression in a markup document, builds the scopes and the symbol
/// table, records every reference, and reports what it finds.
/// </summary>
public sealed partial class Analyzer
{
    /// <summary>
    /// Reports a developer who started typing a word KScript spells differently.
    /// </summary>
    private bool ReportHabit(MarkupElement e)
    {
        string text = source.Text;
        // The habit is looked for only on the rest of the element's own line: rest runs from the
        // end of the name to the next newline, or to the end of the text.
        int lineEnd = text.IndexOf('\n', e.NameSpan.End);
        lineEnd = lineEnd < 0 ? text.Length : lineEnd;

        string rest = text.Substring(e.NameSpan.End, lineEnd - e.NameSpan.End);
        string after = rest.TrimStart();
        // start is the source offset of the first non-space character after the name. For "i ++"
        // with the name ending at 1, rest is " ++", after is "++" and start is 2.
        int start = e.NameSpan.End + (rest.Length - after.Length);

        string name = e.Name;

        // i++ and i--.
        if (after.StartsWith("++", StringComparison.Ordinal) || after.StartsWith("--", StringComparison.Ordinal))
        {
            string arrow = after[0] == '+' ? "+=" : "-=";
            // The span runs from the name through the two operator characters, so "i++" is
            // replaced as a whole by "$i += 1".
            ReportHabit(e, lineEnd, TextSpan.FromBounds(e.NameSpan.Start, start + 2),
                $"KScript has no {after[..2]}. Write ${name} {arrow} 1.",
                new QuickFix($"Change to ${name} {arrow} 1", new TextChange(TextSpan.FromBounds(e.NameSpan.Start, start + 2), $"${name} {arrow} 1")));
            return true;
        }

        // Print words are left to the echo branch below, so "print == x" is reported as a print
        // and not as a comparison.
        if (after.StartsWith("==", StringComparison.Ordinal) && !PrintWords.Contains(name))
        {
            // === and == read as =.
            int op = after.StartsWith("===", StringComparison.Ordinal) ? 3 : 2;

            // The fix makes two edits: it inserts $ before the name and replaces the operator with
            // a single =. For example, "x === 1" becomes "$x = 1".
            ReportHabit(e, lineEnd, TextSpan.FromBounds(e.NameSpan.Start, start + op),
                $"This compares {name} and does nothing with the answer. To give ${name} a value, write ${name} = ...; to test it, write if ${name} == ... {{ }}.",
                new QuickFix($"Change {after[..op]} to =",
                    new TextChange(new TextSpan(e.NameSpan.Start, 0), "$"),
                    new TextChange(new TextSpan(start, op), "=")));
            return true;
        }

        // Spelling.Closest also catches near misses of print, println and printf, not just the
        // listed print words.
        if (PrintWords.Contains(name) || Spelling.Closest(name, ["print", "println", "printf"]) is not null)
        {
            var changes = new List<TextChange> { new(e.NameSpan, "echo") };
            string close = rest.TrimEnd();

            if (after.StartsWith("(", StringComparison.Ordinal) && close.EndsWith(")", StringComparison.Ordinal))
            {
                // Round brackets wrap an expression and mean nothing to echo: a
                // space after the word, none at the end.
                changes.Add(new TextChange(TextSpan.FromBounds(e.NameSpan.End, start + 1), " "));
                // close is rest with its end trimmed, and it starts at the end of the name, so its
                // last character sits at NameSpan.End + close.Length - 1. For "print('Hi')" the
                // result is "echo 'Hi'".
                changes.Add(new TextChange(new TextSpan(e.NameSpan.End + close.Length - 1, 1), string.Empty));
            }

            ReportHabit(e, lineEnd, e.NameSpan,
                $"KScript prints with echo, not {name}: echo 'Hello'.",
                new QuickFix("Change to echo", changes.ToArray()));
            return true;
        }

        if (ForeignKeywords.TryGetValue(name, out var keyword))
        {
            // Item1 is the KScript word that is written in its place, and Item2 is an example
            // shown after the colon.
            ReportHabit(e, lineEnd, e.NameSpan,
                $"KScript writes {keyword.Item1}, not {name}: {keyword.Item2}",
                new QuickFix("Change to " + keyword.Item1, new TextChange(e.NameSpan, keyword.Item1)));
            return true;
        }

        // None of the habits matched, so nothing was reported or removed.
        return false;
    }

    private void ReportHabit(MarkupElement e, int lineEnd, TextSpan span, string message, QuickFix fix)
    {
        // The habit is what the developer most plainly meant, so the error the
        // parser would make of the line goes.
        result.Diagnostics.RemoveAll(d =>
            (d.Code == "KS1001" || d.Code == "KS1004")
            && d.Span.Start >= e.Span.Start
            && d.Span.Start <= lineEnd);

        // All habits share the code KS3001 and carry exactly one fix.
        Report(span, DiagnosticSeverity.Error, "KS3001", message, [fix]);
    }

    /// <summary>Whether an expression's right-hand side joins pieces of text with +.</summary>
    private static bool JoinsText(ExprNode node)
    {
        // Returns true when a + chain has a string literal on either side at any depth of nested
        // +. For example, $a + 'x' is true and $a + $b is false. Only + nodes are searched, so a
        // string inside any other operator is not found.
        if (node is not BinaryNode { Operator: "+" } join)
        {
            return false;
        }
        return join.Left is LiteralNode { Kind: LiteralKind.String }
            || join.Right is LiteralNode { Kind: LiteralKind.String }
            || JoinsText(join.Left) || JoinsText(join.Right);
    }

    /// <summary>
    /// Reports text written between single quotes that fills values in itself.
    /// </summary>
    private void CheckTextIsNotATemplate(LiteralNode literal, ExpressionRegion region, Scope scope)
    {
        // Only non-empty string literals that contain a $ and are not listed in argumentTexts are
        // checked.
        if (argumentTexts.Contains(literal)
            || literal.Kind != LiteralKind.String
            || string.IsNullOrEmpty(literal.Value)
            || literal.Value.IndexOf('$') < 0)
        {
            return;
        }

        TextSpan span = region.Source.ToSource(literal.Span);

        // Looking at the source character confirms that this literal was written between single
        // quotes and not double ones.
        if (span.Length < 2 || span.End > source.Length || source.Text[span.Start] != '\'')
        {
            return;
        }

        // Only names that already exist as part of the document: an ordinary $ in prose
        // has no declaration and stays silent.
        List<string> names = [];

        foreach (Match part in TemplatePart.Matches(literal.Value))
        {
            // Group 1 holds a plain name; otherwise the leading $identifier of group 2 is used.
            // Only the part before the first dot counts, so "$user.name" yields "user".
            string name = (part.Groups[1].Success
                ? part.Groups[1].Value
                : Regex.Match(part.Groups[2].Value, @"^\$([A-Za-z_]\w*)").Groups[1].Value).Split('.')[0];

            if (name.Length == 0)
            {
                continue;
            }

            // The lookup is made at the literal's own start, so a name declared only later in the
            // document does not count.
            Symbol? symbol = scope.Lookup(name, span.Start);

            if (symbol is not null)
            {
                names.Add(name);
                // The symbol is recorded as mentioned in text even though the text does not fill
                // it in.
                mentionedInText.Add(symbol);
            }
        }

        if (names.Count == 0)
        {
            return;
        }

        // Swapping the quote marks is only safe when nothing else in the text is quoted.
        string? swap = span.Length == literal.Value.Length + 2
            ? IsCode
                ? literal.Value.Contains('"') || literal.Value.Contains('\\') ? null : CodeSpellings.Normalize($"\"{literal.Value}\"")
                : JoinedText(literal.Value)
            : null;

        string advice = IsCode
            ? swap is not null ? $" Use double quotes to fill it in: {swap}." : " Use double quotes to fill it in."
            : swap is not null ? $" Join the parts instead: {swap}." : " Join the parts with + instead.";

        // The message names only the first name found, and a fix is offered only when a rewrite
        // was built.
        Report(span, DiagnosticSeverity.Warning, "KS2005",
            $"${names[0]} is not filled in here: single quotes keep text as written.{advice}",
            swap is null ? null : [new QuickFix($"Change to {swap}", new TextChange(span, swap))]);
    }

    /// <summary>
    /// Reports a function that is printed rather than called: a fn's body runs to
    /// the end, so a |> call after it belongs to the body instead of running it.
    /// </summary>
    private void CheckFunctionIsCalled(ExprNode node, ExpressionRegion region)
    {
        // Only unnamed fn expressions are checked; a lambda with a DotName is skipped.
        if (node is not LambdaNode lambda || lambda.DotName is not null)
        {
            return;
        }

        TextSpan span = region.Source.ToSource(lambda.Span);

        // printer binds to the argument list, not to the call. For "fn($x) => $x * 2 |> call(3)",
        // received covers "fn($x) => $x * 2", given is "(3)", and the fix replaces the whole
        // lambda with "(fn($x) => $x * 2)->call(3)".
        if (lambda.Body is PipeNode { Right: CallNode { Callee: IdentifierNode { Name: "call" }, ArgumentList: { Closed: true } printer } } printed)
        {
            string received = source[TextSpan.FromBounds(span.Start, region.Source.ToSource(printed.Left.Span).End)];
            string given = source[region.Source.ToSource(printer.Span)];
            string wanted = $"({received})->call{given}";

            Report(span, DiagnosticSeverity.Warning, "KS2006",
                $"This prints the fn's own code, because nothing calls it: a fn's body runs to the end, so |> call{given} is part of the body. Write {wanted}.",
                [new QuickFix($"Change to {wanted}", new TextChange(span, wanted))]);
            return;
        }

        // Without a trailing |> call(...) there is no call to move, so the warning carries no fix.
        Report(span, DiagnosticSeverity.Warning, "KS2006",
            "This prints the fn's own code, because nothing calls it. To print what it returns, call it: (fn(...) => ...)->call(...).");
    }

    /// <summary>
    /// Reports text that reaches an SQL function already pasted into a string.
    /// A join with + is reported as well: the value is pasted in just the same.
    /// </summary>
    private void CheckSqlTextIsNotFilledIn(IReadOnlyList<ArgumentNode> args, ExpressionRegion region)
    {
        // Only the first positional argument is checked. The three cases are tried in order and
        // each returns, so a call gets at most one of these warnings. This first case covers a
        // variable that was given double-quoted text.
        if (args.Count > 0 && args[0].Name is null
            && args[0].Value is VariableNode variable && filledTexts.Contains(variable.Name))
        {
            TextSpan span = region.Source.ToSource(variable.Span);

            Report(span, DiagnosticSeverity.Warning, "KS2005",
                $"${variable.Name} was given text in double quotes, so its values are already pasted into the SQL and are not sent as parameters. " +
                $"Give ${variable.Name} its text in single quotes, or write the text inside the call.");
            return;
        }

        if (args.Count > 0 && args[0].Name is null
            && args[0].Value is VariableNode joined && joinedTexts.Contains(joined.Name))
        {
            Report(region.Source.ToSource(joined.Span), DiagnosticSeverity.Warning, "KS2005",
                $"${joined.Name} was built by joining text with +, so its values are pasted into the SQL and are not sent as parameters: anyone who controls a value can change the query. " +
                $"Write the SQL inside the call with each value in {{ }}: @sql(\"select * from users where email = {{${"email"}}}\").");
            return;
        }

        // This last case is a + join written straight into the call.
        if (args.Count > 0 && args[0].Name is null && JoinsText(args[0].Value))
        {
            Report(region.Source.ToSource(args[0].Value.Span), DiagnosticSeverity.Warning, "KS2005",
                "This SQL is joined with +, so its values are pasted in and are not sent as parameters: anyone who controls a value can change the query. " +
                "Write the SQL as one text with each value in { }: @sql(\"select * from users where email = {$email}\").");
        }
    }

    /// <summary>Rewrites single-quoted text that fills its values in itself as parts joined with +.</summary>
    private static string? JoinedText(string value)
    {
        // A single quote or backslash in the value makes the rewrite impossible, and null means no
        // fix is offered.
        if (value.Contains('\'') || value.Contains('\\'))
        {
            // An escape reads one way inside single quotes and another outside them.
            return null;
        }

        var parts = new List<string>();
        int last = 0;

        // last is the end of the previous match. The text between matches becomes a single-quoted
        // piece, so no characters are dropped or repeated.
        foreach (Match part in TemplatePart.Matches(value))
        {
            if (part.Index > last)
            {
                parts.Add("'" + value[last..part.Index] + "'");
            }

            if (part.Groups[1].Success)
            {
                parts.Add("$" + part.Groups[1].Value);
            }
            else
            {
                string inner = part.Groups[2].Value;
                // A $name chain, optionally followed by ->method(...) calls without nested
                // brackets, stays bare; anything else is wrapped in parentheses. For example,
                // "$user.name->upper()" stays as it is, while "$a + 1" becomes "($a + 1)".
                parts.Add(Regex.IsMatch(inner, @"^\$[\w.]+(->\w+\([^()]*\))*$") ? inner : $"({inner})");
            }

            last = part.Index + part.Length;
        }

        if (last < value.Length)
        {
            parts.Add("'" + value[last..] + "'");
        }

        // For example, "Hi $name!" becomes 'Hi ' + $name + '!', if TemplatePart matches $name as a
        // plain name.
        return string.Join(" + ", parts);
    }

    /// <summary>
    /// Rewrites the syntax words inside a KScript script's diagnostic messages in
    /// KScript's own syntax.
    /// </summary>
    private void SpeakCode()
    {
        if (!IsCode)
        {
            return;
        }

        for (int i = 0; i < result.Diagnostics.Count; i++)
        {
            Diagnostic d = result.Diagnostics[i];

            // The two fixed phrases are swapped for script-style advice, matched by exact ordinal
            // text.
            string message = d.Message
                .Replace("assign with <let>, <set> or <do>.", "assign on a line of its own: $x = 1.", StringComparison.Ordinal)
                .Replace("Assign with <set> or <do>.", "Assign on a line of its own: $x += 1.", StringComparison.Ordinal);

            // An <element> in angle brackets loses its brackets only when the catalog knows that
            // element; any other text in angles is kept.
            message = ElementInAngles.Replace(message, m => catalog.GetElement(m.Groups[1].Value) is not null ? m.Groups[1].Value : m.Value);

            // Only changed messages are rebuilt. The new Diagnostic keeps the span, severity, code
            // and fixes and replaces only the text.
            if (!ReferenceEquals(message, d.Message) && message != d.Message)
            {
                result.Diagnostics[i] = new Diagnostic(d.Span, d.Severity, d.Code, message, d.Fixes);
            }
        }
    }

    private ExpressionRegion NewRegion(RegionKind kind, DecodedText text, MarkupElement? element, MarkupAttribute? attribute, Scope scope, ParseResult? parse = null, Template? template = null)
    {
        ExpressionRegion region = new ExpressionRegion
        {
            Kind = kind,
            Source = text,
            Element = element,
            Attribute = attribute,
            Scope = scope,
            Parse = parse,
            Template = template
        };

        // Each region is added to result.Regions as it is created, so the list follows the order
        // in which regions were analysed.
        result.Regions.Add(region);
        return region;
    }

    private ExpressionRegion AnalyzeExpressionRegion(DecodedText text, RegionKind kind, Scope scope, MarkupElement? element = null, MarkupAttribute? attribute = null)
    {
        ParseResult parse;

        // Blank text gives an empty parse. Only a single-expression region reports it, and it uses
        // the element's name span when there is no attribute. This assumes an element is always
        // passed when attribute is null.
        if (string.IsNullOrWhiteSpace(text.Value))
        {
            parse = new ParseResult(text.Value, [], []);

            if (kind == RegionKind.Expression)
            {
                TextSpan missingSpan = attribute?.Span ?? element!.NameSpan;
                string missingMessage = attribute is null
                    ? $"<{element!.Name}> needs a value."
                    : $"'{attribute.Name}' needs an expression.";

                Report(missingSpan, DiagnosticSeverity.Error, "KS2001", missingMessage);
            }
        }
        else
        {
            parse = kind == RegionKind.ExpressionList
                ? ExpressionParser.ParseExpressionList(text.Value)
                : ExpressionParser.ParseExpression(text.Value);
        }

        ExpressionRegion region = NewRegion(kind, text, element, attribute, scope, parse);

        // Syntax errors are reported before the nodes are analysed, so they come ahead of any
        // diagnostics from AnalyzeExpr.
        ReportSyntaxErrors(region, parse.Errors);

        foreach (ExprNode expression in parse.Nodes)
        {
            AnalyzeExpr(expression, region, scope, ExprContext.Value);

            // The printed-fn check runs only for the value attribute of an echo.
            if (element?.Name == "echo" && attribute?.Name == "value")
            {
                CheckFunctionIsCalled(expression, region);
            }
        }

        return region;
    }

    /// <summary>
    /// Analyses a text that can hold expressions between { } : an echo's text, or an
    /// attribute value.
    /// </summary>
    private void AnalyzeTemplate(DecodedText text, Scope scope, MarkupElement? element, MarkupAttribute? attribute, bool allowBare = false, TextLiterals literals = TextLiterals.None)
    {
        // When every part is literal, there is nothing to parse or report.
        if (literals == TextLiterals.All)
        {
            return;
        }

        if (attribute is null && element?.Name == "echo" && IsCodeFile)
        {
            CheckPlainTextQuotes(element.ContentSpan);
        }

        // The text is skipped when it has no {, unless bare references are allowed and it has a $
        // or @. With allowBare, "Hi $name" is parsed; without it, the same text returns here.
        if (text.Value.IndexOf('{') < 0 && (!allowBare || (text.Value.IndexOf('$') < 0 && text.Value.IndexOf('@') < 0)))
        {
            return;
        }

        Template template = TemplateParser.Parse(text.Value, allowBare, literals);

        // No region is created for a template without expressions.
        if (!template.Expressions.Any())
        {
            return;
        }

        ExpressionRegion region = NewRegion(RegionKind.Template, text, element, attribute, scope, template: template);

        // For element text, quoting is judged from the first source character of the content; for
        // an attribute, from its quote character.
        bool quoted = attribute is null
            ? element?.ContentSpan is { Start: var contentStart } && contentStart < source.Length && source.Text[contentStart] == '"'
            : attribute.Quote == '"';

        foreach (TemplateSegment segment in template.Expressions)
        {
            if (quoted)
            {
                CheckQuotedInterpolation(region, segment, true);
            }

            ReportSyntaxErrors(region, segment.Expression.Errors);

            if (segment.Node is not null)
            {
                AnalyzeExpr(segment.Node, region, scope, ExprContext.Value);

                // The printed-fn check runs only for element text, not for attribute values.
                if (attribute is null)
                {
                    CheckFunctionIsCalled(segment.Node, region);
                }
            }
        }
    }

    /// <summary>
    /// Reports a value filled into a double-quoted text without { } around it, once per span.
    /// </summary>
    private void CheckQuotedInterpolation(ExpressionRegion region, TemplateSegment segment, bool report = false)
    {
        // Only XML-syntax documents are checked, and only reference segments that parsed
        // successfully.
        if (result.Markup.Syntax != SourceSyntax.Xml
            || segment.Kind != TemplateSegmentKind.Reference
            || !segment.Expression.Success)
        {
            return;
        }

        TextSpan span = region.Source.ToSource(segment.Span);

        // The span is added to the set even when report is false. A later call for the same span
        // then stays silent, so each span is reported at most once.
        if (!result.BareQuotedReferences.Add(span) || !report)
        {
            return;
        }

        Report(span, DiagnosticSeverity.Error, "KS6019",
            "Wrap an interpolated value in { } inside a double-quoted string.",
            [new QuickFix("Wrap in interpolation braces", new TextChange(span, "{ " + source[span] + " }"))]);
    }

    /// <summary>Reports syntax errors found in an expression, against the span where each error belongs.</summary>
    private void ReportSyntaxErrors(ExpressionRegion region, IEnumerable<SyntaxError> errors)
    {
        foreach (SyntaxError error in errors)
        {
            TextSpan span = region.Source.ToSource(error.Span);

            // An empty span could not be shown. For example, an empty error at 10 in a region
            // starting at 5 becomes (9, 1). At the region's start it takes the next character
            // instead, or zero characters at the end of the source.
            if (span.Length == 0)
            {
                // An error recovered as an empty span (a missing operand) has to point at real text.
                span = span.Start > region.SourceSpan.Start
                    ? new TextSpan(span.Start - 1, 1)
                    : new TextSpan(span.Start, Math.Min(1, source.Length - span.Start));
            }

            // The parser's fix is used only when the source text under the span equals the decoded
            // text. If decoding changed the characters (for example, an entity), the edit would
            // land on the wrong text, so no fix is given.
            QuickFix[]? fixes = error.RemovesText
                ? [new QuickFix("Remove the comma", new TextChange(span, string.Empty))]
                : error.Fix is not null
                    && span.End <= source.Length
                    && region.Source.Value.Length >= error.Span.End
                    && source[span] == region.Source.Value.Substring(error.Span.Start, error.Span.Length)
                    ? [new QuickFix(error.Fix.Title, new TextChange(span, error.Fix.Text))]
                    : null;
            Report(span, DiagnosticSeverity.Error, error.Code, error.Words, fixes);
        }
    }

    private Symbol NewVariable(string name, TextSpan span, MarkupElement? element, SymbolKind kind, TypeShape? shape)
    {
        // IsTypeDeclaration is true only for constants declared by a type, model, enum, error, job
        // or event element.
        Symbol symbol = new()
        {
            Name = name,
            Kind = kind,
            DeclarationSpan = span,
            DeclaringElement = element,
            Shape = shape ?? TypeShape.Unknown,
            IsTypeDeclaration = kind == SymbolKind.Constant
                && element?.Name is "type" or "model" or "enum" or "error" or "job" or "event"
        };

        result.Symbols.Add(symbol);
        // The declaration counts as a write reference at the name's own span.
        result.References.Add(new SymbolReference(symbol, span, isDeclaration: true, isWrite: true));

        return symbol;
    }

    /// <summary>Reads and checks a name attribute, adding it to the scope. Returns null when the element lacks one.</summary>
    private Symbol? DeclareFromAttribute(MarkupElement e, string attribute, Scope scope, int visibleFrom, SymbolKind kind, TypeShape? shape)
    {
        MarkupAttribute? value = e.GetAttribute(attribute);

        // Null is returned when the attribute is missing, blank or not a valid name, so callers
        // must handle a missing symbol.
        if (value?.Value is null || string.IsNullOrWhiteSpace(value.ValueText))
        {
            return null;
        }

        if (!CheckIdentifier(value.Value))
        {
            return null;
        }

        string name = value.ValueText.Trim().TrimStart('$');
        TextSpan nameSpan = TrimmedSpan(value.Value);

        if (value.ValueText.Trim().StartsWith("$", StringComparison.Ordinal))
        {
            // A leading $ is left out of the span, so renames and reports cover only the name.
            nameSpan = TextSpan.FromBounds(nameSpan.Start + 1, nameSpan.End);
        }

        // Only this scope's own symbols are searched, and functions and built-ins are ignored.
        // Redeclaring a constant is reported, but the new symbol is still declared.
        Symbol? existing = scope.Symbols.Select(s => s.Item1).LastOrDefault(s => s.Name == name && s.Kind != SymbolKind.Function && s.Kind != SymbolKind.BuiltIn);

        if (existing?.Kind == SymbolKind.Constant)
        {
            Report(nameSpan, DiagnosticSeverity.Error, "KS4003", $"${name} is a constant and is already declared.");
        }

        Symbol symbol = NewVariable(name, nameSpan, e, kind, shape);
        // visibleFrom sets the offset from which lookups can see the new symbol.
        scope.Declare(symbol, visibleFrom);

        return symbol;
    }

    /// <summary>Checks an attribute that names a new variable: it is written, not read.</summary>
    private bool CheckIdentifier(DecodedText? value)
    {
        if (value is null)
        {
            return false;
        }

        // Every leading $ is removed before checking. The checks run in order: empty, then
        // characters, then keyword. Each failure reports KS3006 at the trimmed span and returns
        // false.
        string name = value.Value.Trim().TrimStart('$');

        if (name.Length == 0)
        {
            Report(TrimmedSpan(value), DiagnosticSeverity.Error, "KS3006", "A name is needed here.");
            return false;
        }

        if (!Lexer.IsIdentStart(name[0]) || !name.All(Lexer.IsIdentChar))
        {
            Report(TrimmedSpan(value), DiagnosticSeverity.Error, "KS3006", $"'{name}' isn't a valid name. Use letters, digits and _, starting with a letter.");
            return false;
        }

        if (Lexer.Keywords.Contains(name))
        {
            Report(TrimmedSpan(value), DiagnosticSeverity.Error, "KS3006", $"'{name}' is a keyword and can't be used as a name.");
            return false;
        }

        return true;
    }

    /// <summary>A reference to a variable, named by its value attribute.</summary>
    private Symbol? ReferenceVariableByName(DecodedText? value, Scope scope, bool isWrite, bool mustBeMutable)
    {
        if (value is null || !CheckIdentifier(value))
        {
            return null;
        }

        TextSpan span = TrimmedSpan(value);
        string name = value.Value.Trim();

        if (name.StartsWith("$", StringComparison.Ordinal))
        {
            // Only one leading $ is removed here, and the span and the lookup offset both move
            // past it.
            name = name[1..];
            span = TextSpan.FromBounds(span.Start + 1, span.End);
        }

        return ReferenceVariable(name, span, scope, isWrite, mustBeMutable, span.Start);
    }

    /// <summary>A reference to a variable, found by its name so it can be reported at any span.</summary>
    private Symbol? ReferenceVariable(string name, TextSpan span, Scope scope, bool write, bool readThroughAnchoredBlocks, int offset)
    {
        // The sixth argument acts as the mutability requirement for the checks below.
        bool isWrite = write, mustBeMutable = readThroughAnchoredBlocks;
        Symbol? symbol = scope.LookupVariable(name, offset);

        if (symbol is not null)
        {
            // The reference is recorded even when the write is then reported as not allowed.
            result.References.Add(new SymbolReference(symbol, span, isDeclaration: false, isWrite: isWrite));

            if (mustBeMutable && symbol.IsConst)
            {
                Report(span, DiagnosticSeverity.Error, "KS4003", $"${name} is const, so it can't be changed.");
            }
            else if (mustBeMutable && symbol.Kind is SymbolKind.BuiltIn or SymbolKind.FrontMatter)
            {
                Report(span, DiagnosticSeverity.Error, "KS4003", $"${name} is provided by KScript and can't be changed. Declare your own with <let>.");
            }

            return symbol;
        }

        // A component's attributes are inputs, not names declared in its own file.
        if (result.IsPartial && result.Kind != DocumentKind.Page && !isWrite)
        {
            if (!result.Inputs.ContainsKey(name))
            {
                result.Inputs[name] = span;
            }

            if (!IsComponentPage)
            {
                return null;
            }

            // The input is declared in the root scope from offset 0, so later reads find it and do
            // not reach this branch again. For example, $user_id is described as the user-id
            // attribute.
            Symbol input = new()
            {
                Name = name,
                Kind = SymbolKind.Parameter,
                Shape = TypeShape.Unknown,
                Description = $"Passed to this component as the {name.Replace('_', '-')} attribute."
            };

            result.RootScope.Declare(input, 0);
            result.References.Add(new SymbolReference(input, span, isDeclaration: false, isWrite: false));

            return input;
        }

        // A variable nobody declared but some package provides needs that package's <use>.
        string? package = catalog.PackageOfVariable(name);

        // A read of a variable from a package that has not been imported reports the needed <use>
        // instead of an undefined name.
        if (!isWrite && ChecksImports && package is not null && !importedPackages.Contains(package))
        {
            RequirePackage(package, span, "$" + name, false);

            return null;
        }

        // Suggestions come only from names visible at this offset in the innermost scope,
        // excluding functions and imports.
        IReadOnlyList<string> terms = [.. scope.Innermost(offset).VisibleAt(offset)
            .Where(s => s.Kind is not (SymbolKind.Function or SymbolKind.Import))
            .Select(s => s.Name)];
        string? spelling = Spelling.Closest(name, terms);
        string message;

        // Fixes that import a constant declared elsewhere are preferred over a spelling
        // suggestion, and they apply only to reads.
        if (!isWrite && ImportConstantFixes(name, span) is { Count: > 0 } fixes)
        {
            Report(span, DiagnosticSeverity.Error, "KS4001", $"${name} is not defined here." + ConstantDeclaredElsewhere(name), fixes);
            return null;
        }

        message = isWrite
            ? IsCode
                ? $"${name} is not defined, so it can't be updated. Give it a starting value first: ${name} = ..."
                : $"${name} is not defined. Declare it first with <let name=\"{name}\" ... />."
            : $"${name} is not defined." + (spelling is not null ? $" Did you mean ${spelling}?" : string.Empty);

        // Writes report KS4002 and reads KS4001. The spelling fix replaces the span, which does
        // not include the $, with the suggested name only.
        Report(span, DiagnosticSeverity.Error, isWrite ? "KS4002" : "KS4001", message,
            spelling is not null ? [new QuickFix("Change to $" + spelling, new TextChange(span, spelling))] : null);

        return null;
    }

    /// <summary>A reference to a @function, named by its value attribute.</summary>
    private void ReferenceFunctionByName(DecodedText? value, Scope scope)
    {
        if (value is null || string.IsNullOrWhiteSpace(value.Value))
        {
            return;
        }

        // A leading @ is removed from the name and from the span, the same way a $ is handled for
        // variables.
        string name = value.Value.Trim().TrimStart('@');
        TextSpan span = TrimmedSpan(value);

        if (value.Value.Trim().StartsWith("@", StringComparison.Ordinal))
        {
            span = TextSpan.FromBounds(span.Start + 1, span.End);
        }

        ReferenceFunction(name, span, scope, null);
    }

    private void ReportIfDeprecated(Symbol fn, TextSpan span)
    {
        // An empty deprecation text gives the bare warning; any other text is added after it.
        if (fn.Doc?.Deprecated is { } notForReason)
        {
            Report(span, DiagnosticSeverity.Warning, "KS4008", $"@{fn.Name} is deprecated.{(notForReason.Length > 0 ? " " + notForReason : string.Empty)}");
        }
    }
}

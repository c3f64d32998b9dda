/*
 * Walks a parsed expression tree and reports warnings and errors about it, adding references,
 * symbols and expected types to the shared `result` as it goes. `AnalyzeExpr` picks the first
 * matching case of one pattern switch on the node's type, its operator and guard methods, so case
 * order is significant. Most cases analyse their operands by calling `AnalyzeExpr` again before
 * running the checks that belong to that node. The method-call case swaps the `methodReceiver`
 * field around its checks, and the catch and match cases open child scopes so the names they bind
 * stay out of the outer scope. `CheckMatchArmChoices` checks the string arms of a match against
 * the values its subject may take.
 */
using System.Globalization;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Grammar;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using Wording = KScript.Syntax.Wording;
using DiagnosticSeverity = KScript.Syntax.DiagnosticSeverity;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    /// <summary>
    /// Analyses one expression node in the given scope; only the bare-identifier case passes the
    /// caller's `context` on, and every recursive call passes `ExprContext.Value`.
    /// </summary>
    private void AnalyzeExpr(ExprNode? node, ExpressionRegion region, Scope scope, ExprContext context = ExprContext.Value)
    {
        // The first matching case wins, so a guarded case must stay above the plain case for the
        // same node type (division by zero above arithmetic, handle equality above plain equality)
        // or it would never be reached.
        switch (node)
        {
            // A missing or error node gets no further analysis or diagnostics.
            case null or ErrorNode: return;
            // The guard is evaluated for every identifier or binary node that reaches it; a true
            // result ends analysis of the node here.
            case IdentifierNode or BinaryNode when CheckMoneyLiteral(node, region, scope, true): return;
            // An identifier the money check did not take is analysed as a bare word, with the
            // caller's context.
            case IdentifierNode id: AnalyzeBareIdentifier(id, region, scope, context, true); return;
            // A true result from `TryCompoundPatternLiteral` ends analysis of the binary or member
            // node here.
            case BinaryNode or MemberNode when TryCompoundPatternLiteral(node, region, scope): return;

            // The divisor's underscores are removed before an invariant-culture parse, so "0_0"
            // becomes "00" and parses to 0 and triggers the warning, as does "0.0"; a divisor that
            // doesn't parse never matches this case.
            case BinaryNode { Operator: "%%" or "~/" or "%" or "/", Right: LiteralNode { Kind: LiteralKind.Number } divisor } division
                when double.TryParse(divisor.Value.Replace("_", string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out var amount)
                     && amount == 0 && !ForTheError(region):
            {
                // Only the left side is analysed, because the right side is the literal zero.
                AnalyzeExpr(division.Left, region, scope, ExprContext.Value);
                // The message quotes the whole division as written, while the warning is placed on
                // the divisor alone.
                var shown = region.Source.Value.Substring(division.Span.Start, division.Span.Length);
                Report(region.Source.ToSource(divisor.Span), DiagnosticSeverity.Warning, "KS5005", $"Division by zero in '{shown}'.");
                return;
            }

            case BinaryNode { Operator: "." } dotted when DottedNumbers(dotted):
            {
                var written = region.Source.Value.Substring(dotted.Span.Start, dotted.Span.Length);
                // The quick fix replaces the span with the same text in single quotes, so text
                // written as 1.2.3 becomes '1.2.3'.
                Report(region.Source.ToSource(dotted.Span), DiagnosticSeverity.Warning, "KS2001", Interpreter.DottedNumberMessage(written),
                    [new QuickFix("Quote as '" + written + "'", new TextChange(region.Source.ToSource(dotted.Span), "'" + written + "'"))]);
                return;
            }

            case BinaryNode { Operator: "==" or "!=" or "===" or "!==" } equality
                when HandleSide(equality.Left, equality.Right, region, scope) is { } handle:
                AnalyzeExpr(ReferenceEquals(handle, equality.Right) ? equality.Left : equality.Right, region, scope, ExprContext.Value);
                CheckLiteralFits("@" + handle.Name, "handle", region.Source.ToSource(handle.Span), null, 0, false, null);
                return;

            case BinaryNode { Operator: "==" or "!=" or "===" or "!==" } equality:
                AnalyzeExpr(equality.Left, region, scope, ExprContext.Value);
                AnalyzeExpr(equality.Right, region, scope, ExprContext.Value);
                // Both operands are analysed before `CheckEqualityKinds` compares them.
                CheckEqualityKinds(equality, region);
                return;

            // When the arithmetic holds unquoted words, only that report is made and the operands
            // get no further analysis.
            case BinaryNode arithmetic when OperatorTable.IsArithmetic(arithmetic.Operator) && UnquotedWords(arithmetic, region, scope) is { } words:
                ReportUnquotedText(arithmetic, words, region);
                return;

            case BinaryNode arithmetic when OperatorTable.IsArithmetic(arithmetic.Operator):
                AnalyzeExpr(arithmetic.Left, region, scope, ExprContext.Value);
                AnalyzeExpr(arithmetic.Right, region, scope, ExprContext.Value);
                // Operands are analysed first, then the arithmetic and wrap-around checks run on
                // the whole node.
                CheckArithmetic(arithmetic, region);
                CheckWrapAround(arithmetic, region);
                return;

            case BinaryNode { Operator: "<" or "<=" or ">" or ">=" } ordering:
                AnalyzeExpr(ordering.Left, region, scope, ExprContext.Value);
                AnalyzeExpr(ordering.Right, region, scope, ExprContext.Value);
                CheckNativeOrdering(ordering, region);
                return;

            case LiteralNode { Template: not null } literal:
                // Only interpolated parts that have a node are visited, which is why `part.Node!`
                // below can't be null.
                foreach (var part in literal.Template.Expressions.Where(p => p.Node is not null))
                {
                    // The quoting check on an interpolated part applies only to string literals,
                    // not other literal kinds with a template.
                    if (literal.Kind == LiteralKind.String)
                        CheckQuotedInterpolation(region, part, false);
                    AnalyzeExpr(part.Node, region, scope, ExprContext.Value);
                    CheckFunctionIsCalled(part.Node!, region);
                }
                return;
            case LiteralNode text:
                if (text.FenceTag is null)
                    CheckTextIsNotATemplate(text, region, scope);
                // `Csv.Problem` returns the problem text and sets the line it found it on;
                // `FenceLine` turns that line into a location inside the literal's span.
                if (StringBlock.ValueType(text.FenceTag) == "csv" && Csv.Problem(text.Value, out var problemLine) is { } csvProblem)
                {
                    var at = FenceLine(region.Source.ToSource(text.Span), problemLine);
                    Report(at, DiagnosticSeverity.Warning, "KS5005", $"This ```csv block isn't csv: {csvProblem}.");
                }
                // The plain-quote check runs only for unfenced string literals outside Template
                // regions.
                if (text.Kind == LiteralKind.String && text.FenceTag is null && region.Kind != RegionKind.Template)
                    CheckPlainTextQuotes(region.Source.ToSource(text.Span));
                return;

            // A cast reads as the value it converts.
            case CastNode cast:
            {
                // Lookups for the cast use the offset where the converted value starts.
                var before = region.Source.ToSource(cast.Value.Span.Start);
                // `name` is set only when the value is an unbound identifier word and the target
                // type resolves both as a raw text kind and as a named type; such a word is not
                // analysed as an expression but checked below as literal text.
                var name = cast.Value is IdentifierNode castWord && IsUnboundLiteralWord(castWord.Name, scope, before)
                    && RawTextKindOf(cast.TypeName, scope, before) is not null && TypeNamed(cast.TypeName, before) is not null
                        ? castWord.Name : null;
                if (name is null)
                    AnalyzeExpr(cast.Value, region, scope, ExprContext.Value);

                if (cast.TypeName.Length > 0)
                {
                    // A type name with parentheses must parse as a `TypeRef`; if it doesn't, the
                    // warning is made and the rest of the type check is skipped.
                    if (cast.TypeName.Contains('(') && TypeRef.Parse(cast.TypeName) is null)
                    {
                        Report(region.Source.ToSource(cast.TypeSpan), DiagnosticSeverity.Warning, "KS3006", $"'{cast.TypeName}' isn't a valid cast type. Type options take literal values.");
                        return;
                    }

                    // The span starts at the type name and is as long as
                    // `TypeBase(cast.TypeName)`, so it underlines only that leading part.
                    var nameSpan = region.Source.ToSource(new TextSpan(cast.TypeSpan.Start, TypeBase(cast.TypeName).Length));
                    // Literal-fit checks run only when `CheckTypeText` accepts the type text.
                    if (CheckTypeText(cast.TypeName, nameSpan, nameSpan.Start, scope))
                    {
                        if (name is not null)
                            CheckLiteralFits(name, cast.TypeName, region.Source.ToSource(cast.Value.Span), scope, before, false, null);
                        else
                            CheckTypedLiteral(cast.Value, cast.TypeName, region.Source, scope, nameSpan.Start);
                    }
                }
                return;
            }

            case VariableNode v:
            {
                var span = VariableNameSpan(v, region);
                // The variable is resolved at the start of its name's span, so only declarations
                // visible at that point count.
                var symbol = ReferenceVariable(v.Name, span, scope, false, false, span.Start);
                CheckTypeIsBare(symbol, span);
                CheckOwnFieldRead(v, symbol, region);
                return;
            }

            case CommandCallNode call:
                AnalyzeCommand(call, region, scope);
                FlushBare(call.Arguments, region, scope);
                return;

            case MethodCallNode method:
                AnalyzeExpr(method.Target, region, scope, ExprContext.Value);

                // The type of the value being acted on.
                var receiver = Infer(method.Target, region);
                // The receiver type is inferred once and shared by the argument, method, null,
                // private and SQL checks below.
                NoteListItemArguments(method, receiver, region);
                AnalyzeArguments(method.Arguments, region, scope, LambdaParameterShapes(method.Name, receiver, method.Arguments, region));
                // A retired constructor call gets only its bare arguments flushed; the early
                // return happens before `methodReceiver` is swapped, so nothing needs restoring.
                if (CheckRetiredConstructor(method, receiver, region))
                {
                    FlushBare(method.Arguments, region, scope);
                    return;
                }

                // `methodReceiver` is shared state; it holds this call's receiver during the
                // checks below and is restored afterwards, so an enclosing call gets its own
                // receiver back.
                var taken = methodReceiver;
                methodReceiver = receiver;
                // The argument count is -1 when there is no argument list, which tells a call
                // written without parentheses apart from one with zero arguments.
                CheckMethod(method.Name, region.Source.ToSource(method.NameSpan), receiver, method.ArgumentList is null ? -1 : method.Arguments.Count, false, method.Arguments, region: region);
                if (!TakesNull(method.Name))
                    CheckMaybeNull(method.Target, "->" + method.Name + "()", region);

                CheckMadeAlone(method, receiver, region);
                methodReceiver = taken;

                CheckShapesCall(method, receiver, region);
                CheckMaskForRegex(method, receiver, region);
                NoteConversionPackages(method, receiver);

                // This runs only when the fn's arity is known and every argument is positional;
                // with arity 2 and three arguments, the warning lands on `Arguments[2]`, the first
                // extra one.
                if (method.Name == "call" && receiver.Type == "fn" && receiver.Arity >= 0 && method.Arguments.All(a => a.Name is null) && method.Arguments.Count > receiver.Arity)
                    Report(region.Source.ToSource(method.Arguments[receiver.Arity].Value.Span), DiagnosticSeverity.Warning, "KS5004", Lambda.TooManyArguments("This fn", receiver.Arity, method.Arguments.Count));
                CheckPrivate(receiver, method.Name, true, region.Source.ToSource(method.NameSpan), region);

                // SQL text and values are checked only for `sql` called on a value inferred as
                // `database`.
                if (method.Name == "sql" && receiver.Type == "database")
                {
                    CheckSqlTextIsNotFilledIn(method.Arguments, region);
                    ReferenceSqlValues(method.Arguments, region, scope);
                }

                FlushBare(method.Arguments, region, scope);
                ForgetBareWordsOfRetiredCall(region.Source.ToSource(method.NameSpan), method.Arguments, region);
                return;

            case CallNode call:
                NoteMaskSymbols(call, region);
                AnalyzeCall(call, region, scope);
                FlushBare(call.Arguments, region, scope);
                return;

            // A member access on an identifier that resolves to an import symbol is handled here,
            // without analysing the target as an expression.
            case MemberNode { Target: IdentifierNode { } target } member
                when scope.Lookup(target.Name, region.Source.ToSource(target.Span.Start)) is { Kind: SymbolKind.Import } import:
            {
                result.References.Add(new SymbolReference(import, region.Source.ToSource(target.Span)));
                var nameSpan = region.Source.ToSource(member.NameSpan);
                // Warns only when `ReferenceMember` finds nothing, the import's shape lists
                // fields, the member name isn't empty and that name isn't among the fields; the
                // fix suggests a close field name.
                if (ReferenceMember(import, member.Name, nameSpan) is null && import.Shape.Fields.Count > 0 && member.Name.Length > 0 && !import.Shape.Fields.ContainsKey(member.Name))
                    Report(nameSpan, DiagnosticSeverity.Warning, "KS4005", $"The import '{target.Name}' has no '{member.Name}'.", SuggestFix(nameSpan, member.Name, import.Shape.Fields.Keys, n => n));
                return;
            }

            case MemberNode member:
                AnalyzeExpr(member.Target, region, scope, ExprContext.Value);
                CheckThisMember(member, region, scope);
                // `CheckField` runs only when `CheckNeighbour` returns false.
                if (!CheckNeighbour(Infer(member.Target, region), member, region, scope))
                    CheckField(member, region);
                // A null-safe access, or one with an empty member name, is not checked for a
                // possibly null target.
                if (!member.NullSafe && member.Name.Length > 0)
                    CheckMaybeNull(member.Target, "." + member.Name, region);
                CheckPrivate(Infer(member.Target, region), member.Name, false, region.Source.ToSource(member.NameSpan), region);
                return;

            case IndexNode index:
                AnalyzeExpr(index.Target, region, scope, ExprContext.Value);
                AnalyzeExpr(index.Index, region, scope, ExprContext.Value);
                // Target and index are analysed before the indexing itself is checked.
                CheckIndexable(index, region);
                return;

            case PipeNode pipe:
                AnalyzeExpr(pipe.Left, region, scope, ExprContext.Value);
                AnalyzePipeTarget(pipe, region, scope);
                return;

            case ThrowNode thr:
                if (thr.ErrorType is not null)
                    CheckErrorTypeName(thr.ErrorType, region.Source.ToSource(thr.ErrorTypeSpan), scope);
                if (thr.Message is not null)
                {
                    // The message's start offset is recorded in `plainQuoteReports` before the
                    // message is analysed.
                    plainQuoteReports.Add(region.Source.ToSource(thr.Message.Span).Start);
                    AnalyzeExpr(thr.Message, region, scope, ExprContext.Value);
                }
                if (thr.Value is not null)
                    AnalyzeExpr(thr.Value, region, scope, ExprContext.Value);
                return;
            // The protected expression is analysed in the outer scope; only the fallback sees the
            // error binding.
            case CatchExpressionNode catchExpr:
                AnalyzeExpr(catchExpr.Protected, region, scope, ExprContext.Value);
                if (catchExpr.ErrorType is { } catchType)
                {
                    var catchTypeSpan = region.Source.ToSource(catchExpr.ErrorTypeSpan);
                    // An error type that `ReferenceErrorType` rejects is reported as an error, not
                    // a warning.
                    if (!ReferenceErrorType(catchType, catchTypeSpan, scope))
                        Report(catchTypeSpan, DiagnosticSeverity.Error, "KS5011", $"Unknown error type '{catchType}'.");
                }

                if (catchExpr.Fallback is not null)
                {
                    var fallbackSpan = region.Source.ToSource(catchExpr.Fallback.Span);
                    var catchScope = new Scope(scope, fallbackSpan);
                    // With no binding text, the binding gets a zero-length span at the fallback's
                    // start.
                    var bindingSpan = catchExpr.BindingSpan.Length > 0 ? region.Source.ToSource(catchExpr.BindingSpan) : new TextSpan(fallbackSpan.Start, 0);
                    // The binding takes the instance shape of the looked-up error type, or
                    // `ErrorShape()` when the lookup or its instance gives null.
                    var errorType = scope.Lookup(catchExpr.ErrorType ?? string.Empty, fallbackSpan.Start)?.Shape.Instance ?? ErrorShape();
                    catchScope.Declare(NewVariable(catchExpr.Binding, bindingSpan, region.Element, SymbolKind.BuiltIn, errorType), fallbackSpan.Start);
                    AnalyzeExpr(catchExpr.Fallback, region, catchScope, ExprContext.Value);
                }
                return;

            case LambdaNode { DotName: not null } dots:
                AnalyzeDot(dots, region, scope);
                return;

            // A lambda that `NormalizerInput` recognises is analysed with that input as its one
            // parameter shape, and must take exactly one parameter; the message depends on whether
            // the region is a `factory` attribute, a `value` element, or something else.
            case LambdaNode body when NormalizerInput(body, region) is { } input:
                AnalyzeLambda(body, region, scope, [input]);
                if (body.Parameters.Count != 1)
                    Report(region.Source.ToSource(body.Span), DiagnosticSeverity.Warning, "KS5004",
                        region.Attribute?.Name == "factory"
                            ? "A factory takes one parameter, the value being made: factory(label) => try each $label |> NumberEntry, MultiplierEntry."
                        : region.Element?.Name == "value"
                            ? "A value: callback takes exactly one parameter, the checked value."
                            : "A normalize callback takes exactly one parameter.");
                return;

            case TryEachNode each:
                AnalyzeExpr(each.Subject, region, scope, ExprContext.Value);
                foreach (var tried in each.Items) AnalyzeExpr(tried, region, scope, ExprContext.Value);
                if (each.Fallback is not null) AnalyzeExpr(each.Fallback, region, scope, ExprContext.Value);
                return;

            case LambdaNode lambda:
                AnalyzeLambda(lambda, region, scope);
                return;

            // For a unary minus over a power, only the power is analysed, then
            // `CheckMinusBeforePower` checks the combination.
            case UnaryNode { Operator: "-", Operand: BinaryNode { Operator: "**" } power } unary:
                AnalyzeExpr(power, region, scope, ExprContext.Value);
                CheckMinusBeforePower(unary, power, region);
                return;

            case RangeNode range:
                // Null range parts, such as an open end, are skipped.
                foreach (var part in range.Children.Where(c => c is not null))
                    AnalyzeExpr(part, region, scope, ExprContext.Value);
                return;

            case ChainNode chain:
                foreach (var operand in chain.Operands) AnalyzeExpr(operand, region, scope, ExprContext.Value);
                // Each comparison link is checked once all operands have been analysed.
                foreach (var link in chain.Links) CheckNativeOrdering(link, region);
                return;

            case MatchNode match:
                // The subject is analysed in the outer scope, where `it` is not visible.
                AnalyzeExpr(match.Subject, region, scope, ExprContext.Value);
                var matchSpan = region.Source.ToSource(match.Span);
                // `it` is declared in a scope covering the whole match and added to
                // `result.Symbols`.
                var matchScope = new Scope(scope, matchSpan);
                var itSymbol = new Symbol { Name = "it", Kind = SymbolKind.BuiltIn, Description = "The value being matched." };
                result.Symbols.Add(itSymbol);
                matchScope.Declare(itSymbol, matchSpan.Start);
                foreach (var child in match.Children)
                {
                    // The subject is skipped here so it isn't analysed a second time, now with
                    // `it` in scope.
                    if (!ReferenceEquals(child, match.Subject))
                        AnalyzeExpr(child, region, matchScope, ExprContext.Value);
                }
                CheckMatchArmChoices(match, region);
                return;

            case FunctionBlockNode block:
                AnalyzeFunctionBlock(block, region, scope);
                return;

            // Any other node is handled by analysing each of its children as a value.
            default:
                foreach (var child in node.Children)
                    AnalyzeExpr(child, region, scope, ExprContext.Value);
                return;
        }
    }
    /// <summary>
    /// Checks a match only when the subject's inferred type lists value choices; pointer lambdas
    /// among the patterns are claimed for that receiver first.
    /// </summary>
    private void CheckMatchArmChoices(MatchNode match, ExpressionRegion region)
    {
        var receiver = match.Subject is null ? null : Infer(match.Subject, region);
        if (receiver?.ValueChoices is not { Count: > 0 } choices) return;
        foreach (var pointer in match.Arms.SelectMany(arm => arm.Patterns).OfType<LambdaNode>())
            ClaimDot(pointer, receiver, region);
        // A non-null receiver means the subject exists, so the `!` holds; the trimmed subject text
        // names it in the message.
        var shown = region.Source.Value[match.Subject!.Span.Start..match.Subject.Span.End].Trim();
        foreach (var arm in match.Arms.SelectMany(a => a.Patterns).OfType<LiteralNode>().Where(l => l.Kind == LiteralKind.String && l.Template is null))
        {
            var span = region.Source.ToSource(arm.Span);
            // The expected type is recorded for every plain string arm, including arms that match.
            result.ExpectedTypes.Add(new ExpectedType(span, receiver.Display(), choices, receiver));
            // The comparison is ordinal, so with choices ["open", "closed"] an arm 'Open' doesn't
            // match and is reported.
            if (choices.Contains(arm.Value, StringComparer.Ordinal)) continue;
            var near = Spelling.Closest(arm.Value, choices);
            Report(span, DiagnosticSeverity.Warning, "KS5012",
                $"'{arm.Value}' isn't one of {shown}'s values, so this arm never matches. Use one of: {string.Join(", ", choices)}." +
                (near is null ? string.Empty : " Did you mean " + near + "?"),
                near is null ? null : [new QuickFix("Change to " + near, new TextChange(span, "'" + near + "'"))]);
        }
    }

    /// <summary>
    /// True only for two or more parameters when `Picks` equals the count or is -1; for example,
    /// Picks -1 with 3 parameters gives true, and any receiver with 1 parameter gives false.
    /// </summary>
    private static bool FillsPicks(TypeShape receiver, int parameters)
        => parameters >= 2 && (receiver.Picks == parameters || receiver.Picks == -1);
}

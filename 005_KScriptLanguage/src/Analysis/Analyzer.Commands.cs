/*
 * Checks command and call expressions: @-commands, plain calls, alias-qualified calls, pipe
 * targets, lambdas and fn blocks. Each callee is resolved against scoped functions, imports and
 * the built-in catalog, and the analyzer records references and reports diagnostics, some with
 * quick fixes. AnalyzeCommand and AnalyzeCall are the main entry points, and AnalyzePipeTarget
 * forwards piped forms to them. Built-in commands reached directly, through an alias or through a
 * member call all end in AnalyzeBuiltInCommand. A pipe is passed down as an extra leading-argument
 * count plus the left expression, whose inferred shape feeds argument inference and lambda
 * parameter shapes.
 */
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

using static Wording;

public sealed partial class Analyzer
{
    /// <summary>
    /// Records a variable reference for each SqlVariable match inside the brace groups of the first
    /// argument. Nothing happens unless that argument is positional and a string literal.
    /// </summary>
    void ReferenceSqlValues(IReadOnlyList<ArgumentNode> args, ExpressionRegion region, Scope scope)
    {
        // A named first argument, or any value that is not a string literal, is skipped, because
        // its text is not known here.
        if (args.Count is 0 || args[0].Name is not null || args[0].Value is not LiteralNode { Kind: LiteralKind.String } sql) return;

        string content = sql.Value;
        int braces = 0;
        int group = 0;
        // Braces is the nesting depth. Only a group opened at depth 0 is scanned, and it is
        // scanned as a whole when its matching close brace brings the depth back to 0. For
        // example, "a{x{y}z}" scans "x{y}z" once.
        for (int i = 0; i < content.Length; i++)
        {
            // The doubled-brace escape counts only outside a group. Inside one, every '{' simply
            // deepens the nesting.
            if (content[i] is '{' && braces is 0 && i + 1 < content.Length && content[i + 1] is '{')
            {
                // {{ outputs a literal brace: consume both characters and do not start a binding
                // region. Keeping the second brace would push binding spans at every later marker.
                i++;
            }
            else if (content[i] is '{' && braces++ is 0)
            {
                // The post-increment compares the old depth, so only the outermost '{' marks where
                // the group text starts.
                group = i + 1;
            }
            else if (content[i] is '}' && braces > 0 && --braces is 0)
            {
                // A stray '}' at depth 0 is ignored because of the braces > 0 guard, so the depth
                // never goes negative.
                foreach (System.Text.RegularExpressions.Match match in SqlVariable.Matches(content[group..i]))
                {
                    // Every match is reported at the span of the whole literal, not at the match's
                    // own position inside it.
                    TextSpan span = region.Source.ToSource(sql.Span);
                    ReferenceVariable(match.Groups[1].Value, span, scope, false, false, span.Start);
                }
            }
        }
    }

    TypeShape NormalizerInput(ExprNode node, ExpressionRegion region)
    {
        // A command nested inside a larger expression never gets the implicit input.
        if (!ReferenceEquals(node, region.Parse?.Root)) return null;

        // a value attribute on a <normalize> or <value> element checks against the type its parent declares
        if (region.Attribute?.Name is "value" && region.Element?.Parent is { } owner &&
            (IsKScriptElementName(region.Element, "normalize") || region.Element.Name is "value") &&
            result.DeclaredTypes.TryGetValue(owner, out TypeShape shaped)) return shaped.CheckedShape ?? shaped.RefinementBase;

        // The factory case reads the declared type of the attribute's own element, while the value
        // case above reads it from the parent element.
        if (!(region.Attribute?.Name is "factory") || region.Element is null ||
            !result.DeclaredTypes.TryGetValue(region.Element, out TypeShape scaled)) return null;
        return scaled.CheckedShape ?? scaled.RefinementBase;
    }

    void AnalyzeCommand(
        CommandCallNode commandCall,
        ExpressionRegion region,
        Scope scope,
        int piped = 0,
        ExprNode pipedValue = null)
    {
        AnalyzeArguments(commandCall.Arguments, region, scope, null);

        TextSpan nameSpan = region.Source.ToSource(commandCall.NameSpan);
        // Rename drops the first character of the written name. Quick fixes replace only this
        // part, which is why their replacement text has no @.
        TextSpan rename = TextSpan.FromBounds(nameSpan.Start + 1, nameSpan.End);
        // Only a command written without an argument list can receive the implicit normalizer
        // input.
        TypeShape normalizerInput = commandCall.ArgumentList is null ? NormalizerInput(commandCall, region) : null;
        // Count -1 means a bare reference with nothing piped, and arity checks are skipped.
        // Examples: `$x |> @f(a, b)` gives 2 + 1 = 3, and a bare `@f` in a normalize value
        // attribute gives 1.
        int count = normalizerInput is not null ? 1 : commandCall.ArgumentList is null && piped is 0 ? -1 : commandCall.Arguments.Count + piped;

        // Functions are looked up before the catalog, so a function in scope hides a built-in
        // command with the same name.
        Symbol symbol = scope.Lookup(commandCall.Name, rename.Start, true);
        if (symbol is { Kind: SymbolKind.Function })
        {
            result.References.Add(new SymbolReference(symbol, rename));
            ReportIfDeprecated(symbol, rename);
            if (piped is 0) CheckGenericCall(symbol, commandCall, region);

            // A true result from CheckNamedArguments skips the plain count check, matching how
            // AnalyzeBuiltInCommand uses it.
            if (count >= 0 && (symbol.SourcePath is null || symbol.Parameters.Count is not 0 || result.ExternalDeclarations.ContainsKey(symbol)) &&
                !CheckNamedArguments($"@{symbol.Name}()", commandCall.Arguments, piped, SlotsOf(symbol, scope), region, nameSpan)) CheckFunctionArgumentCount(symbol, count, nameSpan);

            // inferring the argument shapes checks the bounds of each literal argument against the
            // parameter's refinement — even when the call is otherwise not an exact match.
            if (count >= 0) NoteCallArguments(symbol, commandCall.Arguments, normalizerInput ?? (pipedValue is null ? null : Infer(pipedValue, region)), region);
            return;
        }

        // A dot at index 0 does not count as an alias form, so only a name with text before the
        // dot is split.
        int dot = commandCall.Name.IndexOf('.');
        if (dot > 0)
        {
            AnalyzeAliasCommand(commandCall, dot, rename, scope, region, normalizerInput, count, piped, pipedValue);
            return;
        }

        // RequirePackage runs before the command is analyzed, so a command from an unimported
        // package is reported even when its arguments are fine.
        CallableInfo command = catalog.GetCommand(commandCall.Name);
        if (command is not null)
        {
            RequirePackage(command.Package, nameSpan, $"@{command.Name}()");
            AnalyzeBuiltInCommand(command, commandCall.Name, commandCall.Arguments, count, piped, pipedValue, region, scope, rename, nameSpan);
            return;
        }

        // Retired commands get KS5002 with the catalog's replacement text instead of the generic
        // unknown-command error.
        RetiredInfo retired = catalog.GetRetiredCommand(commandCall.Name);
        if (retired is not null)
        {
            Report(nameSpan, DiagnosticSeverity.Error, "KS5002", $"@{commandCall.Name} was removed in KScript 2. {Prose(retired.Replacement)}");
            return;
        }

        if (ForeignCommandMessage(commandCall.Name) is { } foreign)
        {
            Report(nameSpan, DiagnosticSeverity.Error, "KS5001", foreign);
            return;
        }

        // Spelling candidates mix catalog command names with functions visible at the name's
        // position. A suggestion comes with a quick fix, and without one the message points to
        // declaring a function.
        IEnumerable<string> spellingCandidates = catalog.Commands.Select(static x => x.Name).Concat(result.VisibleFunctions(rename.Start).Select(static s => s.Name));
        string replacement = Spelling.Closest(commandCall.Name, spellingCandidates);
        Report(
            nameSpan,
            DiagnosticSeverity.Error,
            "KS5001",
            $"Unknown command @{commandCall.Name}." + (replacement is not null ? $" Did you mean @{replacement}?" : $" Declare it with {FnHint(commandCall.Name)}."),
            replacement is null ? null : [new QuickFix("Change to @" + replacement, new TextChange(rename, replacement))]);
    }

    /// <summary>
    /// Callers pass the name span without its leading character as nameSpan, and the full written
    /// name as callSpan.
    /// </summary>
    void AnalyzeBuiltInCommand(
        CallableInfo command,
        string writtenName,
        IReadOnlyList<ArgumentNode> arguments,
        int count,
        int piped,
        ExprNode pipedValue,
        ExpressionRegion region,
        Scope scope,
        TextSpan nameSpan,
        TextSpan callSpan)
    {
        // A planned command is reported, but analysis continues so that its arguments are still
        // checked.
        if (command.Planned)
        {
            Report(nameSpan, DiagnosticSeverity.Error, "KS5006", Prose($"@{writtenName}() is planned but not built yet, so it can't run."));
        }

        // A bare reference (count < 0) passes null arguments, so the deprecation check sees no
        // call arguments.
        ReportDeprecatedCall(command, "@" + writtenName, nameSpan, count >= 0 ? arguments : null, piped, region);

        if (command.KeepsBareWords) KeepBareWords(arguments);
        if (TakesUserFields(command)) CheckUserFields(command, arguments, region);
        if (DataTables.IsDb(command)) CheckDbTable(arguments, region);
        if (command.Role is CallableRole.Sql)
        {
            CheckSqlTextIsNotFilledIn(arguments, region);
            ReferenceSqlValues(arguments, region, scope);
        }

        // The checks above run even for a bare reference. Everything below needs a real call with
        // a known argument count.
        if (count < 0) return;

        if (command.Name is "view" && command.Package is "KScript.Http") CheckViewName(arguments, region, callSpan);
        if (command.Name is "env") NoteEnvNames(arguments, region, callSpan);
        if (command.Role is CallableRole.Inject) CheckInject(arguments, region, callSpan);
        if (command.Role is CallableRole.Ability) CheckAbility(arguments, region);

        // Only the first parameter of the first signature is used to decide whether a piped value
        // must be non-empty text.
        if (pipedValue is not null && command.Signatures.FirstOrDefault()?.Parameters.FirstOrDefault() is { } first && first.IsNonEmptyText)
        {
            CheckNonEmptyText(pipedValue, new ParameterSlot(first.Name, Required: true, Variadic: false), region);
        }

        // When the named-argument check returns true, the signature arity check is skipped.
        if (CheckNamedArguments($"@{writtenName}()", arguments, piped, SlotsOf([command], true), region, callSpan)) return;

        // Count must fall inside some signature's inclusive range. With signatures 1..2 and 4..4,
        // a count of 3 is reported, and the message says the piped value was counted when piped >
        // 0.
        if (!command.Signatures.Any(s => count >= s.MinArgs && count <= s.MaxArgs))
        {
            Report(
                callSpan,
                DiagnosticSeverity.Error,
                "KS5004",
                $"@{writtenName} doesn't take {count} argument{(count is 1 ? "" : "s")}{(piped > 0 ? " (including the piped value)" : "")}. Use {string.Join(" or ", command.Labels)}.");
        }
    }

    /// <summary>
    /// Resolves alias.member commands. NameSpan here excludes the leading character, so the spans
    /// below are measured from the start of the alias.
    /// </summary>
    void AnalyzeAliasCommand(
        CommandCallNode commandCall,
        int dot,
        TextSpan nameSpan,
        Scope scope,
        ExpressionRegion region,
        TypeShape normalizerInput,
        int count,
        int piped,
        ExprNode pipedValue)
    {
        // The split uses the first dot only. For "db.run.x", alias is "db" and member is "run.x".
        string alias = commandCall.Name[..dot];
        string member = commandCall.Name[(dot + 1)..];
        // The second argument is a length, so the span covers exactly the alias's characters.
        TextSpan aliasSpan = new(nameSpan.Start, dot);
        TextSpan memberSpan = TextSpan.FromBounds(nameSpan.Start + dot + 1, nameSpan.End);

        Symbol symbol = scope.Lookup(alias, aliasSpan.Start, false);
        if (symbol?.Kind is not SymbolKind.Import)
        {
            Report(
                aliasSpan,
                DiagnosticSeverity.Error,
                "KS4005",
                $"Nothing is imported as '{alias}'. Import it with " + (IsCode ? $"import KScript.Name as {alias} or import \"...\" as {alias}." : $"<import package=\"...\" as=\"{alias}\" /> or <import path=\"...\" as=\"{alias}\" />."),
                SuggestFix(aliasSpan, alias, result.Symbols.Where(static s => s.Kind is SymbolKind.Import).Select(static s => s.Name), static n => n));
            return;
        }

        result.References.Add(new SymbolReference(symbol, aliasSpan));

        // Steps back one character to take in the leading character, giving the span of the full
        // written call.
        TextSpan callSpan = TextSpan.FromBounds(nameSpan.Start - 1, nameSpan.End);
        // A catalog command counts only when it belongs to the same package the alias imports.
        // Otherwise the member is looked up as an export.
        if (symbol.Package is not null && catalog.GetCommand(member) is { } builtIn && builtIn.Package == symbol.Package)
        {
            usedPackages.Add(symbol.Package);
            AnalyzeBuiltInCommand(builtIn, commandCall.Name, commandCall.Arguments, count, piped, pipedValue, region, scope, memberSpan, callSpan);
            return;
        }

        // a .kscript module (or any script import): alias.member() is its exported function
        Symbol exported = ReferenceMember(symbol, member, memberSpan);
        if (exported is { Kind: SymbolKind.Function } f)
        {
            ReportIfDeprecated(f, memberSpan);
            if (count >= 0)
            {
                NoteCallArguments(f, commandCall.Arguments, normalizerInput ?? (pipedValue is null ? null : Infer(pipedValue, region)), region);
                if (!CheckNamedArguments($"@{symbol.Name}.{f.Name}()", commandCall.Arguments, piped, SlotsOf(f, scope), region, callSpan)) CheckFunctionArgumentCount(f, count, callSpan);
            }
            return;
        }

        // An import whose shape lists no fields reports nothing, so an unknown member passes
        // silently there.
        if (symbol.Shape.Fields.Count > 0 && !symbol.Shape.Fields.ContainsKey(member))
        {
            Report(memberSpan, DiagnosticSeverity.Error, "KS4005", $"The import '{alias}' has no '{member}'.", SuggestFix(memberSpan, member, symbol.Shape.Fields.Keys, static n => n));
        }
    }

    /// <summary>
    /// Analyzes ordinary parenthesized calls. A piped value counts as one extra leading argument,
    /// and its inferred shape stands in for the receiver.
    /// </summary>
    void AnalyzeCall(CallNode call, ExpressionRegion region, Scope scope, ExprNode pipedValue = null)
    {
        // a piped call takes the shape of the value on the left of the pipe
        bool isPipe = pipedValue is not null;
        TypeShape caught = isPipe ? Infer(pipedValue, region) : null;
        // a lambda argument gets its parameters' shapes from the value piped into the call
        AnalyzeArguments(call.Arguments, region, scope, isPipe && caught is not null && call.Callee is IdentifierNode staged ? LambdaParameterShapes(staged.Name, caught, null, null) : null);

        if (call.Callee is IdentifierNode identifier)
        {
            TextSpan calleeSpan = region.Source.ToSource(identifier.Span);
            // This masked callee is left completely unanalyzed.
            if (identifier.Name is "same" && maskAnySpans.Contains(calleeSpan)) return;
            Symbol function = scope.Lookup(identifier.Name, calleeSpan.Start, true);
            // A piped call falls back from a function to a type call, and then to a method checked
            // against the piped shape, with the argument count excluding the piped value.
            if (isPipe)
            {
                if (function is { Kind: SymbolKind.Function } f)
                {
                    result.References.Add(new SymbolReference(f, calleeSpan));
                    ReportIfDeprecated(f, calleeSpan);
                    // Count adds 1 for the piped value. For `$x |> f(a)`, the function is checked
                    // for 2 arguments.
                    if (!CheckNamedArguments("@" + f.Name + "()", call.Arguments, piped: 1, SlotsOf(f, scope), region, region.Source.ToSource(call.Span))) CheckFunctionArgumentCount(f, call.Arguments.Count + 1, region.Source.ToSource(call.Span));
                    NoteCallArguments(f, call.Arguments, caught ?? TypeShape.Unknown, region);
                    return;
                }

                // AnalyzeTypeCall returns true when it has handled the call, and the same
                // convention holds for the error and job handlers below.
                if (AnalyzeTypeCall(call, identifier, region, scope, piped: true)) return;
                CheckMethod(identifier.Name, calleeSpan, caught ?? TypeShape.Unknown, call.Arguments.Count, true, call.Arguments, region);
                return;
            }

            // Error, job and type calls are tried before the missing-@ diagnostics, so those forms
            // never get a missing-@ error.
            if (AnalyzeErrorCall(call, identifier, region, scope)) return;
            if (AnalyzeJobCall(call, identifier, region, scope)) return;
            if (AnalyzeTypeCall(call, identifier, region, scope, piped: false)) return;

            if (function is { Kind: SymbolKind.Function } g)
            {
                result.References.Add(new SymbolReference(g, calleeSpan));
                // The quick fix is a zero-length insertion of "@" at the callee's start, so the
                // name itself stays unchanged.
                Report(
                    calleeSpan,
                    DiagnosticSeverity.Error,
                    "KS5001",
                    $"Call functions with @: @{identifier.Name}(...).",
                    [new QuickFix("Change to @" + identifier.Name, new TextChange(new TextSpan(calleeSpan.Start, 0), "@"))]);
            }
            else if (identifier.Name is "uuid")
            {
                // Uuid gets its own message because it is neither a command call nor a function
                // here.
                Report(calleeSpan, DiagnosticSeverity.Error, "KS5001", "Use 'value as uuid' to validate text as a UUID. Use @uuid() to generate a UUID.");
            }
            else if (!char.IsUpper(identifier.Name[0]) && catalog.GetCommand(identifier.Name) is not null)
            {
                // Capitalized names skip this branch, so they fall through to the type-oriented
                // messages below.
                Report(calleeSpan, DiagnosticSeverity.Error, "KS5001", $"Commands start with @: @{identifier.Name}(...).", [new QuickFix("Change to @" + identifier.Name, new TextChange(new TextSpan(calleeSpan.Start, 0), "@"))]);
            }
            else if (catalog.GetMethods(identifier.Name, "any").Any())
            {
                // Methods registered for "any" are reported as methods, and the message shows both
                // the arrow form and the pipe form.
                Report(
                    calleeSpan,
                    DiagnosticSeverity.Error,
                    "KS5003",
                    $"{identifier.Name}() is a method: call it on a value ($x->{identifier.Name}()) or pipe into it ($x |> {identifier.Name}()).");
            }
            else
            {
                // Fix priority: a nested-type fix first, then import fixes for capitalized names
                // only. Lowercase unknown names get no quick fix.
                Report(
                    calleeSpan,
                    DiagnosticSeverity.Error,
                    "KS5001",
                    NestedElsewhere(identifier.Name) is { Length: > 0 } nested
                        ? "No type named " + identifier.Name + $" is declared or imported here." + nested
                        : $"Unknown function '{identifier.Name}'. Declare it with {FnHint(identifier.Name)}.",
                    NestedElsewhereFix(identifier.Name) ??
                    (char.IsUpper(identifier.Name[0]) ? ImportTypeFixes(identifier.Name, calleeSpan) : null));
            }

            return;
        }

        // Only a member access on a plain identifier can be an import alias. Other receivers are
        // analyzed as values.
        if (call.Callee is MemberNode { Target: IdentifierNode alias } memberAccess)
        {
            TextSpan aliasSpan = region.Source.ToSource(alias.Span);
            Symbol symbol = scope.Lookup(alias.Name, aliasSpan.Start, false);
            if (symbol is { Kind: SymbolKind.Import })
            {
                result.References.Add(new SymbolReference(symbol, aliasSpan));
                if (symbol.Package is not null && catalog.GetCommand(memberAccess.Name) is { } builtIn && builtIn.Package == symbol.Package)
                {
                    usedPackages.Add(symbol.Package);
                    int piped = isPipe ? 1 : 0;
                    // The written name is rebuilt as alias.member so that diagnostics show what
                    // the user typed.
                    AnalyzeBuiltInCommand(builtIn, alias.Name + "." + memberAccess.Name, call.Arguments, call.Arguments.Count + piped, piped, pipedValue, region, scope, region.Source.ToSource(memberAccess.NameSpan), region.Source.ToSource(call.Span));
                    return;
                }

                Symbol exported = ReferenceMember(symbol, memberAccess.Name, region.Source.ToSource(memberAccess.NameSpan));
                if (exported is { Kind: SymbolKind.Function } exportedFn)
                {
                    ReportIfDeprecated(exportedFn, region.Source.ToSource(memberAccess.NameSpan));
                    int piped = isPipe ? 1 : 0;
                    // As with @ calls, a true result from CheckNamedArguments skips the count
                    // check, and the piped value adds one to the count.
                    if (!CheckNamedArguments(alias.Name + "." + exportedFn.Name + "()", call.Arguments, piped, SlotsOf(exportedFn, scope), region, region.Source.ToSource(call.Span))) CheckFunctionArgumentCount(exportedFn, call.Arguments.Count + piped, region.Source.ToSource(call.Span));
                    return;
                }

                if (symbol.Shape.Fields.Count > 0 && !symbol.Shape.Fields.ContainsKey(memberAccess.Name))
                {
                    TextSpan memberSpan = region.Source.ToSource(memberAccess.NameSpan);
                    Report(memberSpan, DiagnosticSeverity.Error, "KS4005", $"The import '{alias.Name}' has no function '{memberAccess.Name}'.", SuggestFix(memberSpan, memberAccess.Name, symbol.Shape.Fields.Keys, static n => n));
                }

                return;
            }

            // A non-import receiver goes through ordinary member analysis, and this path returns
            // without calling CheckCallable.
            AnalyzeExpr(memberAccess, region, scope, ExprContext.Value);
            return;
        }

        // Any other callee, such as an index or a nested call, is analyzed as a value and then
        // checked for being callable.
        AnalyzeExpr(call.Callee, region, scope, ExprContext.Value);
        CheckCallable(call, region);
    }

    /// <summary>
    /// Dispatches on the right side of a pipe. The left side is passed along as the piped value and
    /// is not analyzed again here.
    /// </summary>
    void AnalyzePipeTarget(PipeNode pipe, ExpressionRegion region, Scope scope)
    {
        switch (pipe.Right)
        {
            case CallNode call:
                // FlushBare runs after the call is analyzed, so bare words are settled once the
                // call's handling is done.
                AnalyzeCall(call, region, scope, pipedValue: pipe.Left);
                FlushBare(call.Arguments, region, scope);
                break;
            case CommandCallNode command:
                AnalyzeCommand(command, region, scope, piped: 1, pipedValue: pipe.Left);
                FlushBare(command.Arguments, region, scope);
                break;
            case LambdaNode lambda:
                // |> x => <value> orders a lambda too — its single parameter takes the value
                AnalyzeLambda(lambda, region, scope, [Infer(pipe.Left, region)]);
                // The body is analyzed before this check, so a lambda with the wrong arity still
                // gets its body diagnostics.
                if (lambda.Parameters.Count != 1) Report(region.Source.ToSource(lambda.Span), DiagnosticSeverity.Error, "KS5004", "A lambda that is piped into takes exactly one parameter.");
                break;
            case VariableNode or MethodCallNode or MemberNode or IndexNode:
                AnalyzeExpr(pipe.Right, region, scope, ExprContext.Value);
                break;
            case IdentifierNode bare:
                TextSpan piped = region.Source.ToSource(bare.Span);
                // The quick fix inserts "()" with a zero-length edit at the end of the identifier.
                Report(
                    piped,
                    DiagnosticSeverity.Error,
                    "KS2001",
                    $"Add parentheses to call it: |> {bare.Name}().",
                    [new QuickFix("Change to " + bare.Name + "()", new TextChange(new TextSpan(region.Source.ToSource(bare.Span.End), 0), "()"))]);
                break;
            // An ErrorNode adds no further diagnostic here.
            case ErrorNode:
                break;
            default:
                Report(region.Source.ToSource(pipe.Right.Span), DiagnosticSeverity.Error, "KS2001", "A pipe needs a method, function, command or lambda on its right, as in |> upper() or |> convert(from: json).");
                break;
        }
    }

    // whether the first non-blank character after the node closes a bracket
    static bool InBrackets(ExprNode node, ExpressionRegion region)
    {
        string text = region.Source.Value;
        // The node span is used directly as an index into the region text. Example: for "f(a )"
        // with node "a", the space is skipped and ')' gives true; reaching the end of the text
        // gives false.
        int i = node.Span.End;
        while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
        return i < text.Length && text[i] is ')';
    }

    /// <summary>
    /// Collects the named instance method from every symbol whose shape is a type with instance
    /// members. Distinct uses the default equality of Symbol to drop repeats.
    /// </summary>
    List<Symbol> TypeMethodsNamed(string name) => result.Symbols
        .Where(static symbol => symbol.Shape?.Type == "type" && symbol.Shape.Instance is not null).Select(symbol => symbol.Shape.Instance.Methods.TryGetValue(name, out Symbol method) ? method : null)
        .Where(static method => method is not null).Distinct().ToList();

    void AnalyzeLambda(LambdaNode lambda, ExpressionRegion region, Scope scope, TypeShape[] parameterShapes = null)
    {
        TextSpan span = region.Source.ToSource(lambda.Span);
        // The lambda gets its own scope nested in the outer one, so its parameters are not visible
        // after the lambda.
        Scope lambdaScope = new(scope, span);
        List<Symbol> declared = [];
        // The list is registered before it is filled, so lambdaParameters sees every parameter
        // added below through the same list.
        lambdaParameters.Add(declared);
        for (int i = 0; i < lambda.Parameters.Count; i++)
        {
            ParameterNode parameter = lambda.Parameters[i];
            TextSpan parameterSpan = region.Source.ToSource(parameter.Span);
            // A leading '$' is cut from the symbol's span, so references and renames cover only
            // the name. The length guard prevents indexing past the text.
            if (region.Source.Value.Length > parameter.Span.Start && region.Source.Value[parameter.Span.Start] is '$') parameterSpan = TextSpan.FromBounds(parameterSpan.Start + 1, parameterSpan.End);

            // the shape the callee supplies to this parameter (a lambda argument's parameters get
            // their shapes from what the call is filtering — Unknown when none was passed; an
            // explicit id:integer/item:text annotation is declared the same way a fn parameter is
            TypeShape supplied = parameterShapes is not null && i < parameterShapes.Length ? parameterShapes[i] : TypeShape.Unknown;
            // An explicit annotation replaces any shape supplied by the call or the pipe.
            if (parameter.Type is not null)
            {
                TextSpan typeSpan = region.Source.ToSource(parameter.TypeSpan);
                CheckTypeText(parameter.Type, typeSpan, typeSpan.Start, scope);
                supplied = ParameterShape(new FunctionParameter { Name = parameter.Name, Type = parameter.Type }, typeSpan.Start);
            }
            Symbol symbol = NewVariable(parameter.Name, parameterSpan, region.Element, SymbolKind.Parameter, supplied);
            symbol.ParameterType = parameter.Type;
            // Parameters are declared at the lambda's start, not at their own positions, so all of
            // them are visible across the whole lambda.
            lambdaScope.Declare(symbol, span.Start);
            declared.Add(symbol);
        }

        // A block body is analyzed as statements through the markup tree, and an expression body
        // as a single value.
        if (lambda.Body is FunctionBlockNode functionBlock)
        {
            AnalyzeFunctionBlock(functionBlock, region, lambdaScope);
        }
        else
        {
            AnalyzeExpr(lambda.Body, region, lambdaScope, ExprContext.Value);
        }
    }

    void AnalyzeFunctionBlock(FunctionBlockNode block, ExpressionRegion region, Scope parameters)
    {
        TextSpan span = region.Source.ToSource(block.Span);
        // A block has statements to walk only when the markup has a function-block element
        // starting at the block's position.
        MarkupElement bodyOwner = result.Markup.FunctionBlockAt(span.Start);

        if (bodyOwner is null)
        {
            // The error spans a single character at the block's start.
            Report(
                new TextSpan(span.Start, 1),
                DiagnosticSeverity.Error,
                "KS2001",
                "A fn block { } holds statements, so it works in .kscript files. Here, write fn(n) => value, or declare a <fn> and pass it as @name.");
            return;
        }

        // The body scope nests inside the parameter scope, so statements in the block can see the
        // lambda's parameters.
        WalkChildren(bodyOwner.Children, new Scope(parameters, bodyOwner.ContentSpan), false);
    }
}

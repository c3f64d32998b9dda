using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
namespace KScript.Runtime;
public sealed partial class Interpreter
{
    /// <summary>
    /// A single name a statement can take as a literal: it's free — no variable,
    /// command, alias, keyword, or error type.
    /// </summary>
    private static bool CanBeLiteral(string word, Scope scope, Module module) =>
        scope is not null && word != "_" &&
        !Lexer.Keywords.Contains(word) && !scope.Has(word) &&
        module?.Commands.ContainsKey(word) != true &&
        module?.Variables.ContainsKey(word) != true &&
        module?.Aliases.ContainsKey(word) != true &&
        ErrorTypes.FindExact(word, null) is null;
    /// <summary>
    /// Whether a node, written as a raw word, is a compound one — a subtraction,
    /// a sum, a division, a dotted word or a member access — that holds a name or
    /// is dotted. The answer is kept on the node.
    /// </summary>
    internal static bool MayBeCompound(ExprNode node)
    {
        // The answer is cached on the node, so the walk below runs at most once per node.
        if (node.Memo == Compound) return true;
        if (node.Memo == NotCompound) return false;
        var shapes = node is BinaryNode { Operator: "-" or "+" or "/" or "." } ||
             (node is MemberNode { NullSafe: false });
        // A compound needs a name somewhere in it or a dotted shape. `1-2` has no name and is not
        // compound.
        var compound = shapes && IsRawWord(node, "word", null, null, false) &&
            (node is BinaryNode { Operator: "." } ||
             node.DescendantsAndSelf().OfType<IdentifierNode>().Any());
        // The result is stored either way, so a false answer is cached too.
        node.Memo = compound ? Compound : NotCompound;
        return compound;
    }

    /// <summary>
    /// The value a word would convert to under the scope's pattern types, to be
    /// produced later; one that fails with an unknown name when the word has no
    /// such literal, or null when the node isn't such a word.
    /// </summary>
    private Func<object> CompoundLiteral(ExprNode node, Scope scope, EvalContext ctx)
    {
        // Without pattern types no word can have a literal, so WordOf is skipped.
        if (!scope.PatternTypes().Any) return null;
        var word = PatternLiterals.WordOf(node, ctx.Origin?.Value, name => CanBeLiteral(name, scope, ctx.Module));
        if (word is null) return null;
        // The conversion runs only when the returned function is called, not here.
        if (InferredLiteral(word, scope, ctx.Module) is { } literal) return () => literal.Convert(this);
        // Otherwise the first name in it is unknown: say how variables and commands
        // are written.
        return node.DescendantsAndSelf().OfType<IdentifierNode>().FirstOrDefault() is { } first
            ? () => throw Fail(first, ctx,
                $"Unknown name '{first.Name}'. Variables start with $ ($" + first.Name +
                ") and commands with @ (@" + first.Name + "(...)).", "Name")
            : null;
    }

    /// <summary>How the scope's pattern types would convert a free word, or null.</summary>
    internal static PatternLiteral InferredLiteral(string word, Scope scope, Module module) =>
        CanBeLiteral(word, scope, module) ? scope.PatternTypes().Resolve(word) : null;

    /// <summary>Evaluates the argument expressions of a call.</summary>
    internal (List<object> Positional, Dictionary<string, object> Named) EvaluateArguments(
        IReadOnlyList<ArgumentNode> arguments, Scope scope, EvalContext ctx, string callName = null)
    {
        // There is at most one positional per argument, so this capacity is never exceeded.
        var positional = new List<object>(arguments.Count);
        Dictionary<string, object> named = null;
        foreach (var argument in arguments)
        {
            // The order matters. Dot-name lambdas come first, then text as written, then bare
            // words and bare lists, and only then plain evaluation. This means a bare word is
            // never evaluated and an unknown name in it doesn't fail.
            var value = argument.Value is LambdaNode { DotName: not null } baseAccess
                ? new DotMember(new Lambda(baseAccess, scope, ctx, SourceOf(baseAccess, ctx)), this, scope, ctx)
                : TextAsWritten(argument.Value, callName) ?? (
                BareWordOf(argument.Value, scope, ctx, named is not null && argument.Name is null) is { } bare ? bare :
                BareListOf(argument.Value, scope, ctx) is { } barelist ? barelist :
                Evaluate(argument.Value, scope, ctx));
            if (argument.Name is not null)
            {
                named ??= new Dictionary<string, object>(StringComparer.Ordinal);
                // Names are compared ordinally, so `a` and `A` are distinct. A repeated name fails
                // at its second use.
                if (!named.TryAdd(argument.Name, value))
                    throw Fail(argument, ctx, $"'{argument.Name}' is given twice.", "Argument");
            }
            // Once there are named arguments, a positional that isn't a bare word
            // is held back as a late positional; a bare word is taken as it is.
            else if (named is not null && value is not BareWord)
                positional.Add(new LatePositional(value));
            else
                positional.Add(value);
        }
        // named stays null when no argument has a name.
        return (positional, named);
    }

    /// <summary>The items of a list literal as one list, with its bare names kept as
    /// bare words and the rest evaluated; null when none of them is a bare word.</summary>
    private BareList BareListOf(ExprNode node, Scope scope, EvalContext ctx)
    {
        // This is a cheap check before any work. Lists with no bare name are evaluated normally by
        // the caller.
        if (node is not ListNode list || !list.Items.Any(i => i is IdentifierNode)) return null;
        var words = list.Items.Select(i => i is IdentifierNode ? BareWordOf(i, scope, ctx, false) : null).ToList();
        // Every name may still be rejected, for example declared types or aliases. In that case
        // the list is evaluated as usual.
        if (words.All(w => w is null)) return null;
        // Items keep their order. Bare words already computed are reused, so no item is examined
        // twice.
        return new BareList(list.Items.Select((item, n) => words[n] ?? Evaluate(item, scope, ctx)).ToList());
    }

    /// <summary>The bare word an argument is written as, or null if it should be
    /// evaluated as usual.</summary>
    private BareWord BareWordOf(ExprNode node, Scope scope, EvalContext ctx, bool afterNamed)
    {
        // A number with a money unit stuck to it is one bare word when written as a
        // bare name that names nothing else; otherwise it's evaluated.
        if (MoneyLiterals.TryRead(node, out var amount, out _) && CanBeLiteral(amount, scope, ctx.Module))
            return node is IdentifierNode
                ? new BareWord(amount, false, afterNamed) { IsIdentifier = true, IsMoney = true }
                : null;
        // An amount on a member whose receiver is a free name is evaluated as usual.
        if (node is MemberNode money && MoneyLiterals.AmountReceiverName(money) is { } told &&
            CanBeLiteral(told, scope, ctx.Module))
            return null;
        // A bare @name that resolves to no command is the handle word itself.
        if (node is CommandCallNode { ArgumentList: null } reference && !CanResolve(reference, scope, ctx))
            return new BareWord("@" + reference.Name, false, afterNamed);
        // A raw compound whose names are all unknown is taken as it was written.
        if (node is BinaryNode && ctx.Origin is not null &&
            IsRawWord(node, "word", scope, ctx.Module, false) &&
            node.DescendantsAndSelf().OfType<IdentifierNode>()
                .All(i => !scope.TryGet(i.Name, out _)) &&
            node.Span is { Start: >= 0 and var start } &&
            start + node.Span.Length <= ctx.Origin.Value.Length)
            return new BareWord(ctx.Origin.Value.Substring(start, node.Span.Length).Trim(), false, afterNamed)
            {
                IsCompound = PatternLiterals.WordOf(node, ctx.Origin.Value, name => CanBeLiteral(name, scope, ctx.Module)) is not null,
            };
        // A dotted word is kept as written, unless it names a member of an enum type.
        if (node is MemberNode dotted && dotted.DottedName is { } path && !IsEnumMember(dotted, scope, ctx.Module))
            return new BareWord(path, false, afterNamed);
        // `not` with a name after it — `write(not Fs)` — is the word's negation,
        // 'not Fs', not a use of the name's value.
        var notName = false;
        // The node is replaced by its operand so the identifier check below handles it, with
        // notName relaxing the type checks.
        if (node is UnaryNode { Operator: "not", Operand: IdentifierNode named })
            (node, notName) = (named, true);
        // A bare name that is no alias is a word, unless it names a declared type or
        // an error type; under `not` only the alias matters.
        if (node is IdentifierNode { Name: not "_" and var name }
            && ctx.Module?.Aliases.ContainsKey(name) != true
            && (notName || !scope.TryGet(name, out var held) || held is not IDeclaredType)
            && (notName || ErrorTypes.FindExact(name, null) is null))
            return new BareWord(name, notName, afterNamed) { IsIdentifier = !notName };
        return null;
    }

    /// <summary>Whether a `Type.Member` word names a member of an enum type: one held
    /// in scope under a name that isn't an import alias, or one an aliased import
    /// holds.</summary>
    private static bool IsEnumMember(MemberNode member, Scope scope, Module module) =>
        (member.Target is IdentifierNode { Name: var first }
         && module?.TryGetAlias(first, out _) != true && scope.TryGet(first, out var held)
            ? held
         : member.Target is MemberNode { Target: IdentifierNode prefix, Name: var member2 }
         && module?.TryGetAlias(prefix.Name, out var import) == true && import.TryGet(member2, out held)
            ? held
         : null) is EnumType enumType && enumType.ContainsKey(member.Name);

    /// <summary>
    /// Any KScriptException from resolving counts as "not a command". Success or failure is the
    /// only answer.
    /// </summary>
    private bool CanResolve(CommandCallNode reference, Scope scope, EvalContext ctx)
    {
        try { ResolveCallable(reference.Name, scope, ctx, reference); return true; }
        catch (KScriptException) { return false; }
    }

    /// <summary>What a loop iterates over: the range a type builds from the bounds,
    /// or else a run of numbers.</summary>
    internal object LoopRange(RangeNode range, object from, object to, object by, EvalContext ctx)
    {
        // A range a native type builds from its bounds
        try { if (NativeTypeRegistry.TryRange(from, to, by, range.Inclusive, out var shaped)) return shaped; }
        catch (KScriptException exception) when (exception.Line == 0) { throw Fail(range, ctx, exception.Words, exception.Type); }
        var start = Values.ToNumber(from, "The start of a range");
        var end = Values.ToNumber(to, "The end of a range");
        // Without a step the range counts toward its end. For example, 5..1 steps by -1, giving 5,
        // 4, 3, 2, 1 when inclusive.
        var step = by is not null ? Values.ToNumber(by, "The step of a range") : end >= start ? 1 : -1;
        if (step == 0) throw Fail(range, ctx, "A range can't have a step of 0.", "Argument");
        double count = NumberRange.CountOf(start, end, step, range.Inclusive);
        // A NaN count or one beyond int.MaxValue can't be held in the int count below.
        if (double.IsNaN(count) || count > int.MaxValue) throw Fail(range, ctx, "The range is too large for a loop (more than 2 billion numbers).", "Limit");
        // The count is cut to an int, and a count below 0 gives an empty range.
        return new NumberRange(start, step, (int)Math.Max(0, count));
    }

    /// <summary>The message for a dotted number written without quotes, such as 3.1.4.</summary>
    internal static string DottedNumberMessage(string written) =>
        $"{written} isn't a number. Without quotes it works only where the type reads text, such as an ip or a semver; anywhere else, put it in quotes: '{written}'.";

    private object EvaluateRange(RangeNode range, Scope scope, EvalContext ctx)
    {
        var from = Evaluate(range.Start, scope, ctx);
        var to = Evaluate(range.End, scope, ctx);
        var by = range.Step is not null ? Evaluate(range.Step, scope, ctx) : null;
        // A native type gets the first chance to build the range. An error of its own with no line
        // is raised again at the range node, keeping its words and type.
        try { if (NativeTypeRegistry.TryRange(from, to, by, range.Inclusive, out var shaped)) return shaped; }
        catch (KScriptException exception) when (exception.Line == 0) { throw Fail(range, ctx, exception.Words, exception.Type); }
        var start = Values.ToNumber(from, "The start of a range");
        var end = Values.ToNumber(to, "The end of a range");
        var step = by is not null ? Values.ToNumber(by, "The step of a range") : end >= start ? 1 : -1;
        if (step == 0) throw Fail(range, ctx, "A range can't have a step of 0.", "Argument");
        var result = new List<object>();
        double count = NumberRange.CountOf(start, end, step, range.Inclusive);
        // Unlike LoopRange, every number is stored in a list, so the limit here is 10 million
        // rather than int.MaxValue.
        if (double.IsNaN(count) || count > 10_000_000) throw Fail(range, ctx, "The range is too large (more than 10 million numbers).", "Limit");
        // Each item is computed from its index rather than by repeated adding, so rounding doesn't
        // build up. For example, with start 0 and step 0.1, item 3 is 0 + 3 * 0.1.
        for (int i = 0; i < count; i++) result.Add(start + i * step);
        return result;
    }

    private object EvaluateBinary(BinaryNode bin, Scope scope, EvalContext ctx)
    {
        // `and` and `or` short-circuit: the right operand runs only when the left one
        // doesn't settle it, so `fileExists(...) and fileSize(...) > 0` doesn't fail
        // on a file that isn't there
        switch (bin.Operator)
        {
            // The result is always true or false, never one of the operand values.
            case "and": return Values.Truthy(Evaluate(bin.Left, scope, ctx)) && Values.Truthy(Evaluate(bin.Right, scope, ctx));
            case "or": return Values.Truthy(Evaluate(bin.Left, scope, ctx)) || Values.Truthy(Evaluate(bin.Right, scope, ctx));
            case "??":
                // With a variable or member on the left, an undefined name or a null along the
                // path counts as null, so `$missing ?? 1` gives 1 instead of failing.
                if (bin.Left is VariableNode or MemberNode)
                    return EvaluateOrNull(bin.Left, scope, ctx) ?? Evaluate(bin.Right, scope, ctx);
                // Any other left operand is evaluated normally, and its errors propagate. Only a
                // null result falls through to the right operand.
                var left = Evaluate(bin.Left, scope, ctx);
                return left is not null ? left : Evaluate(bin.Right, scope, ctx);
            case ".":
                // A dotted number like 1.2.3 isn't a number: report it as written.
                var written = ctx.Origin is { } origin && bin.Span.Start >= 0 && bin.Span.End <= origin.Value.Length
                    ? origin.Value.Substring(bin.Span.Start, bin.Span.Length)
                    : "It";
                throw Fail(bin, ctx, DottedNumberMessage(written), "Syntax");
        }
        // == and != also work with handle names from import(), like @linux.
        // Anywhere an expression is needed they're taken for an unknown command,
        // so only here on the left or right of the comparison.
        if (bin.Operator is "==" or "!=" or "===" or "!==")
        {
            // The right side is checked first. When it is an unresolved bare @name, the left is
            // evaluated as usual and the left side is never tested as a handle.
            if (bin.Right is CommandCallNode rightHandle && rightHandle.ArgumentList is null && !CanResolve(rightHandle, scope, ctx))
                return HandleCompare(bin, Evaluate(bin.Left, scope, ctx), rightHandle, ctx);
            if (bin.Left is CommandCallNode leftHandle && leftHandle.ArgumentList is null && !CanResolve(leftHandle, scope, ctx))
                return HandleCompare(bin, Evaluate(bin.Right, scope, ctx), leftHandle, ctx);
        }
        // For all other operators both sides are always evaluated, left first.
        var lhs = Evaluate(bin.Left, scope, ctx);
        var rhs = Evaluate(bin.Right, scope, ctx);
        return Binary(bin.Operator, lhs, rhs, bin, ctx);
    }

    /// <summary>Rejects a member named like a private definition from outside the
    /// type it was written in.</summary>
    internal void GuardPrivate(object target, string name, bool method, Scope scope, ExprNode node, EvalContext ctx)
    {
        // A private member is reachable only while `this` in scope is a record whose type is the
        // owner or derives from it. With no `this`, access always fails.
        if (target is Record record && record.Type.PrivateOwner(name, method) is { } owner &&
            (!scope.TryGet("this", out var self) || !(self is Record here && here.Type.IsA(owner))))
            throw Fail(node, ctx, TypeBody.PrivateMessage(name, owner.Name), "Context");
    }

    /// <summary>Evaluates an access for ?., ?[], and ??: null when something along
    /// the way is null, or when a variable or member isn't there.</summary>
    private object EvaluateOrNull(ExprNode node, Scope scope, EvalContext ctx)
    {
        var called = node;
        for (; called is MemberNode or IndexNode; called = called is MemberNode m ? m.Target : ((IndexNode)called).Target) { }
        // When the chain starts at a call, only the member lookups along it may turn into null. An
        // unknown-name error raised inside the called code still propagates instead of becoming
        // null.
        if (called is CommandCallNode or CallNode or MethodCallNode)
        {
            if (node is MemberNode access)
            {
                var target = EvaluateOrNull(access.Target, scope, ctx);
                if (target is null) return null;
                GuardPrivate(target, access.Name, false, scope, access, ctx);
                // Only a "Name" error becomes null here. A private-member or any other error still
                // fails.
                try { return GetMember(target, access.Name, access, ctx); } catch (KScriptException exception) when (exception.Type == "Name") { return null; }
            }
            if (node is IndexNode index)
            {
                var target = EvaluateOrNull(index.Target, scope, ctx);
                // The index expression runs only when the target isn't null, and indexing errors
                // are not turned into null.
                return target is null ? null : GetIndex(target, Evaluate(index.Index, scope, ctx), index, ctx);
            }
            return Evaluate(node, scope, ctx);
        }
        // If the chain doesn't start at a call, a "Name" or "Null" error anywhere turns into null,
        // but only when the whole node is a variable or member access.
        try { return Evaluate(node, scope, ctx); }
        catch (KScriptException exception) when ((exception.Type == "Name" || exception.Type == "Null") && node is VariableNode or MemberNode) { return null; }
    }

    /// <summary>Compares a bare @word with the other side of the comparison, which
    /// must be a handle name.</summary>
    private object HandleCompare(BinaryNode bin, object other, CommandCallNode word, EvalContext ctx)
    {
        // A bare @name is only a handle when the other side unwraps to a HandleName. Anything else
        // is reported as an unknown command.
        if (Values.Unwrap(other) is not HandleName) throw Fail(word, ctx, $"Unknown command @{word.Name}(). An @name without a function is a handle only next to a handle, such as $user.handle == @{word.Name}.", "Name");
        object handle; string message;
        // A failed conversion to a handle reports the converter's own message as a Type error.
        if (!SemanticTypes.TryConvert("handle", "@" + word.Name, out handle, out message)) throw Fail(word, ctx, message, "Type");
        return Binary(bin.Operator, other, handle, bin, ctx);
    }
}

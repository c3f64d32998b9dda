/*
 * Evaluates binary operators, member reads, indexing, compound assignment and callable lookup for
 * script values. Binary unwraps both operands and tries a fast path for two plain numbers. It then
 * lets registered native types overload the operator, and finally falls through a typed switch
 * covering equality, comparison, membership, joining, set and date arithmetic and the division
 * family. GetMember and GetIndex dispatch on the unwrapped target's runtime type, and errors
 * raised by records, imports and neighbour guards are rethrown through Fail at the expression
 * node. Combine maps assignment operators onto set and list helpers or onto Binary, and
 * ResolveCallable resolves dotted import names before deferring to ResolveUndotted.
 */
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Runtime;

public sealed partial class Interpreter
{
    /// <summary>
    /// Produces the value of `a op b`, throwing a located KScriptException through Fail for type
    /// mismatches, limits, division by zero and unknown operators.
    /// </summary>
    internal object Binary(
        string op,
        object? a,
        object? b,
        ExprNode node,
        EvalContext ctx)
    {
        a = Values.Unwrap(a);
        b = Values.Unwrap(b);
        // PlainNumbers returns null whenever it declines: the result reaches
        // WholeNumbers.SafeLimit, the divisor is zero, or the operator isn't one it handles.
        // Example: 3 + 4 returns boxed 7 here, while 5 / 0 falls through so the "/" arm below
        // raises DivisionByZero with a location.
        if (a is double left && b is double right && PlainNumbers(op, left, right) is { } pure) return pure;
        // Only operators listed in NativeOperators.BinaryOperators are offered to native types;
        // the registry receives the host and the current module's directory, which is null when
        // there is no module.
        if (NativeOperators.BinaryOperators.Contains(op))
        {
            try
            {
                if (NativeTypeRegistry.TryBinary(op, a, b, Host, ctx.Module?.Directory, out var overload))
                    return overload;
            }
            catch (KScriptException error) when (error.Line == 0)
            {
                throw Fail(node, ctx, error.Words, error.Type);
            }
            // With no overload, a mismatch the registry recognises becomes a "Type" error here
            // instead of reaching the generic arithmetic below.
            if (NativeTypeRegistry.BinaryProblem(op, a, b) is { } mismatch)
                throw Fail(node, ctx, (Wording)mismatch, "Type");
        }

        // Guarded arms are tried top to bottom, so for "+" exact whole-number addition wins over
        // double addition, and lists, sets and maps are handled before the string arm, which turns
        // any other value into text. Joined lengths are summed as long so two large counts can't
        // wrap before the limit check. Text repetition checks `c * s.Length` first; a NaN or sub-1
        // count gives empty text, and a fractional count is truncated, so "ab" * 2.7 gives "abab".
        // "in" on a map turns the left side into text, and a null right side gives false.
        return op switch
        {
            "==" => Values.LooseEquals(a, b),
            "!=" => !Values.LooseEquals(a, b),
            "===" => Values.StrictEquals(a, b),
            "!==" => !Values.StrictEquals(a, b),
            "<" => Values.CompareRelation(a, b, "<") < 0,
            "<=" => Values.CompareRelation(a, b, "<=") <= 0,
            ">" => Values.CompareRelation(a, b, ">") > 0,
            ">=" => Values.CompareRelation(a, b, ">=") >= 0,
            "in" => b switch
            {
                List<object?> list => list.Any(x => Values.LooseEquals(x, a)),
                SetValue set => set.Contains(a),
                Dictionary<string, object?> map => map.ContainsKey(Values.ToStr(a)),
                string text => text.Contains(Values.ToStr(a), StringComparison.Ordinal),
                null => false,
                _ => throw Fail(node, ctx,
                    (Wording)$"'in' needs a list, set, map or text on the right, but got {Values.Describe(b)}{Where(node, ctx)}.", "Type")
            },
            "+" when WholeNumbers.TryExact("+", a, b, out var exact) => exact!,
            "+" when a is double x && b is double y => x + y,
            "+" when a is List<object?> x && b is List<object?> y =>
                (long)x.Count + y.Count > MaxJoinedItems ? throw Fail(node, ctx,
                    $"Joining these lists would make one of more than {MaxJoinedItems} items{Where(node, ctx)}.", "Limit")
                    : x.Concat(y).ToList(),
            "+" when a is SetValue x =>
                SetValue.ItemsOf(b) is { } added ? x.AddAll(added)
                : throw Fail(node, ctx,
                    (Wording)(SetValue.OperatorNeedsItems("+") + " Got " + Values.Describe(b) + Where(node, ctx) + "."),
                    "Type"),
            "+" when b is SetValue && a is List<object?> => throw Fail(node, ctx,
                $"A list can't add a set with '+'. Make the left side a set first: ($list as set) + $set{Where(node, ctx)}.", "Type"),
            "+" when a is Dictionary<string, object?> x && b is Dictionary<string, object?> y =>
                y.Aggregate(new Dictionary<string, object?>(x), (merged, pair) =>
                {
                    // Pairs from the right map are written over a copy of the left, so {a:1} +
                    // {a:2, b:3} yields {a:2, b:3} and neither operand changes.
                    merged[pair.Key] = pair.Value;
                    return merged;
                }),
            "+" when a is string || b is string =>
                ((long)Values.ToStr(a).Length + Values.ToStr(b).Length) > MaxRepeatedLength
                    ? throw Fail(node, ctx,
                        $"Joining this text would make it longer than {MaxRepeatedLength} characters{Where(node, ctx)}.", "Limit")
                    : string.Concat(Values.ToStr(a), Values.ToStr(b)),
            "+" when a is DateTime && b is not string => throw Fail(node, ctx, (Wording)DateMove(b), "Type"),
            "+" => WholeNumbers.Apply("+", a, b, $"'+'{Where(node, ctx)}")!,
            "-" when a is DateTime x && b is DateTime y => DurationType.Of(CorePackage.Elapsed(y, x).TotalSeconds),
            "-" when a is DateTime => throw Fail(node, ctx, (Wording)DateMove(b), "Type"),
            "-" when a is SetValue x =>
                SetValue.ItemsOf(b) is { } removed ? x.RemoveAll(removed)
                : throw Fail(node, ctx,
                    (Wording)(SetValue.OperatorNeedsItems("-") + " Got " + Values.Describe(b) + Where(node, ctx) + "."),
                    "Type"),
            "-" => WholeNumbers.Apply("-", a, b, $"'-'{Where(node, ctx)}")!,
            "*" when a is string s && b is double c =>
                c * s.Length > MaxRepeatedLength ? throw Fail(node, ctx,
                    (Wording)$"Repeating the text {Values.FormatNumber(c)} times would make it too long.", "Limit")
                : double.IsNaN(c) || c < 1 ? string.Empty
                : string.Concat(Enumerable.Repeat(s, (int)c)),
            "*" => WholeNumbers.Apply("*", a, b, $"'*'{Where(node, ctx)}")!,
            "/" => Values.ToNumber(b, $"'/'{Where(node, ctx)}") == 0
                ? throw DivisionByZero(node, ctx, Where(node, ctx))
                : WholeNumbers.Apply("/", a, b, $"'/'{Where(node, ctx)}")!,
            "%" => Values.ToNumber(b, $"'%'{Where(node, ctx)}") == 0
                ? throw DivisionByZero(node, ctx, Where(node, ctx))
                : WholeNumbers.Apply("%", a, b, $"'%'{Where(node, ctx)}")!,
            "%%" => Values.ToNumber(b, $"'%%'{Where(node, ctx)}") == 0
                ? throw DivisionByZero(node, ctx, Where(node, ctx))
                : WholeNumbers.Apply("%%", a, b, $"'%%'{Where(node, ctx)}")!,
            "~/" => Values.ToNumber(b, $"'~/'{Where(node, ctx)}") == 0
                ? throw DivisionByZero(node, ctx, Where(node, ctx))
                : WholeNumbers.Apply("~/", a, b, $"'~/'{Where(node, ctx)}")!,
            "**" => WholeNumbers.Apply("**", a, b, $"'**'{Where(node, ctx)}")!,
            _ => throw Fail(node, ctx, $"Unknown operator '{op}'.", "Syntax")
        };
    }

    /// <summary>The lean core of the ordinary operators between ordinary numbers.</summary>
    internal static object? PlainNumbers(string op, double x, double y) => op switch
    {
        "+" => Math.Abs(x + y) >= WholeNumbers.SafeLimit ? null : Boxes.Of(x + y),
        "-" => Math.Abs(x - y) >= WholeNumbers.SafeLimit ? null : Boxes.Of(x - y),
        "*" => Math.Abs(x * y) >= WholeNumbers.SafeLimit ? null : Boxes.Of(x * y),
        "<" => Boxes.Of(x.CompareTo(y) < 0),
        "<=" => Boxes.Of(x.CompareTo(y) <= 0),
        ">" => Boxes.Of(x.CompareTo(y) > 0),
        ">=" => Boxes.Of(x.CompareTo(y) >= 0),
        "==" => Boxes.Of(x == y),
        "!=" => Boxes.Of(x != y),
        "/" => y == 0 ? null : Boxes.Of(x / y),
        "%" => y == 0 ? null : Boxes.Of(x % y),
        "%%" => y == 0 ? null : Boxes.Of(x % y is 0 || (x % y < 0) == (y < 0) ? x % y : x % y + y),
        "~/" => y == 0 ? null : Boxes.Of(Math.Floor(x / y)),
        _ => null
    };

    /// <summary>
    /// Host-facing read with no expression node: a null target fails at once with a "Null" error,
    /// and any other target goes through the full lookup with a fresh context for the given module.
    /// </summary>
    internal object? GetMember(
        object? target,
        string name,
        Module? module)
        => target is null
            ? throw new KScriptException((Wording)$"Can't read .{name} of null.", "Null", null)
            : GetMember(target, name, null, new EvalContext(module, null));

    /// <summary>Keeps a cell from another script out of a script it was never opened in.</summary>
    internal void GuardNeighbour(
        RefinedValue value,
        MemberNode member,
        Scope scope,
        EvalContext ctx)
    {
        // A refusal from Neighbours.Guard is re-raised at the member node so the message carries a
        // script location.
        try { Neighbours.Guard(value, member.Name, scope); }
        catch (KScriptException error) { throw Fail(member, ctx, error.Words, error.Type); }
    }

    /// <summary>
    /// Resolves `target.name` in a fixed order: neighbour wrappers, records, maps, imports, native
    /// objects, then registered fields. Lookups that find nothing end in a "Name" error that says
    /// whether the name is a method instead.
    /// </summary>
    internal object? GetMember(
        object? target,
        string name,
        ExprNode? node,
        EvalContext ctx)
    {
        // A neighbour script's value keeps its own script's visibility. Decide
        // that from the wrapper itself, before any plain-object code can strip it.
        if (target is RefinedValue neighbour && Neighbours.IsName(name))
        {
            // With no node the original exception propagates unchanged, since there is no location
            // to attach.
            try { return Neighbours.Read(neighbour, name); }
            catch (KScriptException error) when (node is not null)
            {
                throw Fail(node, ctx, error.Words, error.Type);
            }
        }

        // Unwrapping happens only after the neighbour check, so everything below sees the bare
        // value.
        target = Values.Unwrap(target);
        var fieldCall = false;
        switch (target)
        {
            case Record record:
                try
                {
                    // A record type whose tag is an IRecordKind gets first say over the member;
                    // otherwise the record's own Get answers.
                    return record.Type.Tag is IRecordKind kind
                        && kind.TryGetMember(this, record, name, out var member)
                        ? member
                        : record.Get(name);
                }
                catch (KScriptException error)
                {
                    throw Fail(node!, ctx, error.Words, error.Type);
                }

            case Dictionary<string, object?> map:
                // A missing map key reads as null, not as an error, unlike records and imports.
                return map.TryGetValue(name, out var item) ? item : null;

            case List<object?>:
                // Lists and text have no direct members; the flag only lets .count and .length get
                // a pointed message below.
                fieldCall = true;
                break;

            case string:
                fieldCall = true;
                break;

            case ImportNamespace ns:
                if (ns.TryGet(name, out var exported))
                {
                    // An imported command is itself callable: it gets stored
                    // in a variable, handed to a command argument, and called
                    // with ->fn(). The host delegate is wrapped lazily, and
                    // only when it is the thing being read.
                    if (exported is CommandDefinition command)
                        return new NativeFunction(command.Name, call => command.Invoke(call));
                    // A constant is evaluated on each read against the calling module rather than
                    // returned as its definition.
                    if (exported is VariableDefinition constant)
                        return constant.Value(this, ctx.Module);
                    return exported;
                }
                // The message adds the closest exported name when Spelling finds one.
                throw Fail(node!, ctx, (Wording)(ns.Display + " has no '" + name + "'." + Suggest(name, ns.Names)), "Name");

            case IKObject kObject when kObject.TryGetMember(name, out var native):
                return native;
        }

        // The pattern binds as `fieldCall && (name is "count" or "length")`, so other names on
        // lists and text continue to the field lookup.
        if ((fieldCall && name is "count" or "length"))
        {
            throw Fail(node!, ctx, $".{name} isn't a field of {Values.Describe(target)}. The number of {(target is string ? "characters" : "items")} is ->count().", "Name");
        }

        // Fields registered for the target's type are computed by their handler, which receives
        // the interpreter.
        if (TryFindField(target, name, ctx.Module, out var field))
            return field.Handler(target, this);
        // Methods with receiver "any" don't produce this hint, since they fall to the generic "no
        // field" error below.
        if (TryFindMethod(target, name, ctx.Module, out var method)
            && method.Receiver != "any")
        {
            throw Fail(node!, ctx, (Wording)$"{name} is a method of {Values.Describe(target)}, not a field. Call it with ->{name}().", "Name");
        }
        throw Fail(node!, ctx, (Wording)(Values.Describe(target) + " has no field '" + name + "'." + (target is string or double
                                         ? " To call a method, write ->" + name + "()."
                                         : string.Empty)), "Name");
    }

    /// <summary>
    /// Returns null for an index out of range instead of failing; only a null or unindexable target
    /// raises an error.
    /// </summary>
    internal object? GetIndex(
        object? target,
        object? key,
        ExprNode node,
        EvalContext ctx)
    {
        target = Values.Unwrap(target);
        key = Values.Unwrap(key);
        switch (target)
        {
            case null:
                throw Fail(node, ctx, $"Can't index into null{Where(node, ctx)}.", "Null");

            case List<object?> list:
            {
                var i = Values.ToInt(key, "A list index");
                // Negative indices count from the end: in a 3-item list, -1 becomes 2, while -4
                // becomes -1 and returns null.
                if (i < 0) i += list.Count;
                return i < 0 || i >= list.Count ? null : list[i];
            }

            case Dictionary<string, object?> map:
                // The key is turned into text first, so a number key reads the same entry as its
                // text form.
                return map.TryGetValue(Values.ToStr(key), out var v) ? v : null;

            case string text:
            {
                // An index that lands on either half of a surrogate pair
                // returns the whole pair instead of one unpaired half.
                var index = Values.ToInt(key, "A text index");
                // Example: in a two-unit emoji at positions 0 and 1, index 1 is a low surrogate
                // after a high one, so Substring(0, 2) returns the whole character.
                if (index < 0) index += text.Length;
                if (index < 0 || index >= text.Length) return null;
                if (char.IsLowSurrogate(text[index]) && index > 0 && char.IsHighSurrogate(text[index - 1]))
                    return text.Substring(index - 1, 2);
                return char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1])
                    ? text.Substring(index, 2) : text[index].ToString();
            }

            // Native objects answer indexing with their own members first, using the key as text.
            case IKObject obj when obj.TryGetMember(Values.ToStr(key), out var member):
                return member;

            // Registered fields are reachable by index only when the key is already a string.
            case IKObject when key is string name && TryFindField(target!, name, ctx.Module, out var field):
                return field.Handler(target!, this);
        }

        throw Fail(node, ctx, $"Can't index into {Values.Describe(target)}.", "Type");
    }

    /// <summary>
    /// Returns a scope in which `$this` is the object that really owns the first member of an
    /// implicit-this assignment path, so the write lands there.
    /// </summary>
    internal Scope DotAssignmentScope(ExprNode target, Scope scope)
    {
        var node = target;
        string? member = null;
        while (node is MemberNode or IndexNode)
        {
            // The loop overwrites this on each MemberNode, so it ends as the name nearest the
            // root: for this.a.b it holds "a".
            if (node is MemberNode named) member = named.Name;
            node = node is MemberNode readIt ? readIt.Target : ((IndexNode)node).Target;
        }
        // A concrete path proves the lexical-shadow case: the value itself is
        // still $this data, but an internal variable with the same name outranks
        // it. `$this` spelled on its own stays an ordinary name read elsewhere.
        if (node is not IdentifierNode { Name: "this" } shadowed || shadowed.Span.Length != 0
            || member is null)
        {
            return scope;
        }
        // When no owner is found for the member, the innermost loop item is used; if neither
        // exists the scope is returned unchanged.
        if (!DotMembers.Owner(this, scope, member, out var owning)
            && !DotMembers.InnermostLoopItem(scope, out owning)) return scope;
        // Reuses the scope when `this` already refers to the owner, so no child scope is created.
        if (scope.TryGet("this", out var current) && current == owning) return scope;
        var wrapped = scope.Child();
        wrapped.Declare("this", owning, false);
        return wrapped;
    }

    /// <summary>
    /// Keeps a declaration's type in a value stored in its variable. Names
    /// with no declared type pass straight through untouched.
    /// </summary>
    internal object? KeepDeclaredType(string name, object? value, Scope scope, Module? module)
    {
        var shape = scope.DeclaredType(name);
        // The label "$" + name is what Shapes.Convert uses to describe the value if conversion
        // fails.
        return shape is null ? value : Shapes.Convert(this, value, shape, "$" + name, scope, module);
    }

    /// <summary>
    /// Keeps a loop declaration's <c>list&lt;X&gt;</c> by the item it puts into the
    /// variable on each pass. A declaration with no item type is left alone.
    /// </summary>
    internal object? KeepItemType(string name, object? value, Scope scope, Module? module)
    {
        var shape = scope.DeclaredType(name);
        // The optional marker and surrounding spaces are stripped before asking for the item type,
        // so an optional list declaration still types its items.
        if (shape is null || TypeText.ItemOf(TypeText.WithoutOptional(shape).Trim()) is not { } item)
            return value;
        return Shapes.Convert(this, value, item, "An item of $" + name, scope, module);
    }

    internal void Assign(
        AssignmentNode node,
        Scope scope,
        EvalContext ctx,
        bool declare)
    {
        // The right side is fully evaluated before AssignValue performs any write.
        var value = Evaluate(node.Value, scope, ctx);

        AssignValue(node, value, scope, ctx, declare);
    }

    /// <summary>The name and the path of what an assignment writes, for a guide.</summary>
    internal string ReadSourceOf(ExprNode node, EvalContext ctx)
    {
        // Walks down to the root of the path; "$" is prefixed only when that root is a bare
        // identifier.
        var origin = node;
        while (origin is MemberNode or IndexNode)
            origin = origin is MemberNode named ? named.Target : ((IndexNode)origin).Target;
        return (origin is IdentifierNode ? "$" : string.Empty) + SourceOf(node, ctx);
    }

    /// <summary>
    /// The place an assignment would actually write: <paramref name="node"/> with
    /// its root name turned into a variable read. The node itself is returned
    /// when nothing differs, so the common case allocates nothing.
    /// </summary>
    internal static ExprNode AssignedThrough(ExprNode node)
    {
        switch (node)
        {
            // The root name becomes a variable read with the same name and span.
            case IdentifierNode variable:
                return new VariableNode { Name = variable.Name, Span = variable.Span };

            case MemberNode member:
            {
                // Recursion rebuilds a node only when its target changed, copying every other
                // property, so unchanged paths come back as the same instances.
                var target = AssignedThrough(member.Target);
                return ReferenceEquals(target, member.Target) ? node : new MemberNode
                {
                    Target = target,
                    Name = member.Name,
                    NameSpan = member.NameSpan,
                    NullSafe = member.NullSafe,
                    Span = member.Span
                };
            }

            case IndexNode index:
            {
                var target = AssignedThrough(index.Target);
                return ReferenceEquals(target, index.Target) ? node : new IndexNode { Target = target, Index = index.Index, Span = index.Span };
            }

            default:
                return node;
        }
    }

    internal void SetKey(
        Dictionary<string, object?> map,
        string key,
        object? value,
        ExprNode node,
        EvalContext ctx)
    {
        // Record derives from the map type, so this test splits plain maps, written directly, from
        // records, whose Set may convert or refuse the value.
        if (map is not Record record)
        {
            map[key] = value;

            return;
        }

        // A refusal from the record is re-raised at the assignment node with its own wording and
        // type.
        try { record.Set(this, key, value); }
        catch (KScriptException error) { throw Fail(node, ctx, error.Words, error.Type); }
    }

    internal static double Mod(double value, double divisor)
    {
        // % is truncated, so a negative result keeps the sign of its first
        // operand. %% takes the divisor's sign, which is what script expects
        // when wrapping negatives into a range. Kept free of every failure
        // path so the common case stays small enough to inline; a zero
        // divisor is the caller's concern.
        var remainder = value % divisor;
        // Example: Mod(-7, 3) has remainder -1, whose sign differs from 3, so it returns -1 + 3 =
        // 2; Mod(7, -3) gives 1 - 3 = -2; Mod(-6, 3) stays 0.
        return remainder == 0 || (remainder < 0) == (divisor < 0)
            ? remainder
            : remainder + divisor;
    }

    /// <summary>
    /// Computes the new value for an assignment operator from the current value; the caller stores
    /// it. The special cases are checked in order before the general lookup.
    /// </summary>
    internal object? Combine(
        object? current,
        string op,
        object? value,
        ExprNode? node,
        EvalContext ctx)
    {
        switch (op)
        {
            case "??=":
                // The new value is used only when the current one is null.
                return current ?? value;
            case "=":
                return value;

            // A list plus a single non-list item appends it to a new list: [1, 2] += 3 gives [1,
            // 2, 3]. A list on the right falls to Binary and joins.
            case "+=" when Values.Unwrap(current) is List<object?> list
                && Values.Unwrap(value) is not List<object?>:
                return list.Append(value).ToList();

            // Subtracting one plain value removes just that item; a value SetValue.ItemsOf accepts
            // falls through to the operator table and Binary's set arm.
            case "-=" when Values.Unwrap(current) is SetValue set
                && SetValue.ItemsOf(value) is null:
                return set.Remove(value);

            case "+=" when Values.Unwrap(current) is SetValue set
                && SetValue.ItemsOf(value) is { } added:
                return set.AddAll(added);

            // A value that isn't a collection of items is added to the set as a single member.
            case "+=" when Values.Unwrap(current) is SetValue set:
                return set.Add(value);

            case "+=":
                return Binary("+", current, value, node!, ctx);
        }

        // Every other compound operator is mapped to the binary operator it applies and evaluated
        // through Binary; an operator missing from the table is a "Syntax" error.
        var apply = KScript.Syntax.Grammar.OperatorTable.Find(op)?.Applies;
        return apply is not null
            ? Binary(apply, current, value, node!, ctx)
            : throw Fail(node!, ctx, $"Unknown assignment operator '{op}'.", "Syntax");
    }

    /// <summary>
    /// Public entry with no node and a default context, so errors raised here carry no script
    /// location.
    /// </summary>
    public object? Combine(object? current, string op, object? value)
        => Combine(current, op, value, null, default);

    private static string Suggest(string name, IEnumerable<string> names)
    {
        // Returns empty text when no name is close enough, so callers can append it
        // unconditionally.
        var match = Spelling.Closest(name, names);
        return match is null ? string.Empty : " Did you mean " + match + "?";
    }

    /// <summary>
    /// Reads a name the way a command call hands one over, without calling it
    /// or touching <c>$this</c>.
    /// </summary>
    internal object? ResolveCallable(
        string name,
        Scope scope,
        EvalContext ctx,
        ExprNode node)
    {
        var module = ctx.Module;

        // A dotted name whose head is an import is that module's exported
        // name, good anywhere a single one is. It has to match how the call
        // itself is checked first, or the call would look for the command as
        // a local member.
        var separator = name.IndexOf('.');
        // The split is at the first dot, and a leading dot is not treated as an alias: "m.run"
        // gives alias "m" and name "run", while "a.b.c" gives alias "a" and name "b.c".
        if (separator > 0)
        {
            var alias = name[..separator];
            var exported = name[(separator + 1)..];
            // With no module there are no aliases, so the error offers the import syntax instead
            // of a suggestion.
            if (module is null || !module.Aliases.TryGetValue(alias, out var imported))
            {
                var closestImport = module is null ? null
                    : Spelling.Closest(alias, module.Aliases.Keys);
                throw Fail(node, ctx,
                    (Wording)$"@{name}: nothing is imported as '{alias}'."
                        + (closestImport is null
                            ? (Wording)(" Import it with <import package=\"...\" as=\"" + alias + "\" /> or <import path=\"...\" as=\"" + alias + "\" />.")
                            : (Wording)(" Did you mean " + closestImport + "?")),
                    "Name");
            }

            // The export must exist on the imported namespace; the error suggests the closest
            // exported name when there is one.
            if (!imported.TryGet(exported, out var target))
                throw Fail(node, ctx,
                    (Wording)(imported.Display + " has no command '" + exported + "'." + Suggest(exported, imported.Names)),
                    "Name");

            // A constant read the way a host function takes it: read, then
            // pass the value rather than the definition.
            return target is VariableDefinition read
                ? read.Value(this, module)
                : target;
        }

        // Names without a dot, or starting with one, resolve through the undotted path.
        return ResolveUndotted(name, scope, ctx, node);
    }
}

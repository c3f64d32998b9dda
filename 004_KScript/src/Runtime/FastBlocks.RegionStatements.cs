using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

// Control flow for fast regions, separate from how expressions compile.
internal sealed partial class FastBlocks
{
    private Action<Env> Assignment(AssignmentNode node, EvalContext ctx, Lex lex, bool declare, bool declareNew)
    {
        var i = it;
        var value = Compile(node.Value, ctx, lex);
        var target = node.Target;
        var name = node.Name;
        var op = node.Operator;
        // The single-character operator for a compound assignment, for example "-=" gives "-".
        // Plain "=" is one character long and gets null. `??=` is excluded and always goes through
        // Combine.
        var binary = op.Length == 2 && op[1] == '=' && op[0] != '?' ? op[..1] : null;
        var plain = target is VariableNode or IdentifierNode;
        // Only a plain "=" to a bare name may create a missing variable. A compound operator on an
        // undeclared name is refused instead.
        var mayDeclare = declareNew && op == "=" && plain;

        // Inside a region a bare name is resolved through its compiled slots rather than the
        // scope.
        if (plain && lex != null) return RegionAssignment(node, ctx, lex, value, declare, mayDeclare, binary);

        if (plain)
            return env =>
            {
                var scope = env.Scope;
                // $let and $loop-at declare where they're spoken.
                var declares = declare || (mayDeclare && !scope.Has(name));
                var v = value(env);
                if (declares)
                {
                    try { scope.Declare(name, v, false); }
                    catch (KScriptException e) when (!e.Offset.HasValue && !e.HasLocation)
                    {
                        e.Offset = ctx.ToSource(Interpreter.PointAt(target,
                            null, ctx.Origin?.Value));
                        e.OffsetModule = ctx.Module;
                        throw;
                    }
                    return;
                }
                if (op == "=")
                {
                    if (!scope.TryAssignPlain(name, v)) i.AssignValue(node, v, scope, ctx, false);
                    return;
                }
                // Keep it in the slot.
                if (scope.TryGet(name, out var current))
                {
                    // Two doubles try the cheap arithmetic first. PlainNumbers giving null means
                    // it doesn't handle the case, and Combine does.
                    var mixed = binary != null && current is double d && v is double e2
                        ? Interpreter.PlainNumbers(binary, d, e2) ?? i.Combine(current, op, v, node, ctx)
                        : i.Combine(current, op, v, node, ctx);
                    // If the slot refuses the value, AssignValue is called with the right-hand
                    // value and the node, and it words the failure.
                    if (scope.TryAssignPlain(name, mixed)) return;
                }
                i.AssignValue(node, v, scope, ctx, false);
            };

        var root = Root(target);
        if (target is IndexNode or MemberNode
            && root is VariableNode or IdentifierNode
               // Inside a call, `this` lives in the constant scope.
               && (root is not IdentifierNode { Name: "this" } || root.Span.Length != 0))
        {
            var index = target as IndexNode;
            var container = Compile(Interpreter.AssignedThrough(index?.Target ?? ((MemberNode)target).Target), ctx, lex);
            var key = index != null ? Compile(index.Index, ctx, lex) : null;
            // A name the region holds in a slot.
            var local = lex != null && lex.Candidates(name).Length != 0;
            // Item types are with-scope state and thus unknowable from the module:
            // a compiled element can run under a $with'd variable.
            var typedItems = !local
                && index is { Target: VariableNode or IdentifierNode } ? name : null;
            return env => AssignThrough(env, value(env), node, target, container, key,
                local, typedItems, ctx, lex);
        }

        // Any other target shape can't be held in slots, so the whole region falls back.
        if (lex != null) lex.Region.Refused = true;
        return env => i.AssignValue(node, value(env), env.Scope, ctx, declare);
    }

    // Lists in loops are the hot path: assign(items[i], n) one item at a time.
    private void AssignThrough(Env env, object v, AssignmentNode node, ExprNode target,
        Expr container, Expr key, bool local, string typedItems, EvalContext ctx, Lex lex)
    {
        // A const goes through the interpreter, which words the refusal.
        if (!local && env.Scope.IsConst(node.Name))
        {
            // The interpreter sees a scope built from the region's slots, so it can tell where the
            // const is.
            it.AssignValue(node, v, Materialize(env, lex), ctx, false);
            return;
        }
        try
        {
            var current = Values.Unwrap(container(env));
            if (key == null)
            {
                SetMember(node, (MemberNode)target, current, v, env.Scope, ctx);
                return;
            }
            var k = key(env);
            // The commonest statement in a loop: one item, overwritten.
            if (current is List<object> fast && k is double idx && node.Operator == "=" && typedItems == null)
            {
                // A fractional index such as 2.5 casts to 2 and fails the equality check. A
                // negative or out-of-range index also goes to SetIndex, which wraps, appends or
                // reports it.
                var at = (int)idx;
                if (at == idx && at >= 0 && at < fast.Count) { fast[at] = v; return; }
            }
            SetIndex(node, (IndexNode)target, current, k, v, env.Scope, ctx, typedItems);
        }
        catch (KScriptException e) when (!e.Offset.HasValue && !e.HasLocation)
        {
            e.Offset = ctx.ToSource(Interpreter.PointAt(node, e, ctx.Origin?.Value));
            e.OffsetModule = ctx.Module;
            throw;
        }
    }

    // A name some scope in the region declares is a slot; reaching its scope
    // costs a few levels and so does everything that reads it. The name still
    // has to mean what it says: a const is whatever is nearest, and only a
    // global assignment changes it. A name no scope declares is a variable
    // this region doesn't own.
    private Action<Env> RegionAssignment(AssignmentNode node, EvalContext ctx,
        Lex lex, Expr value, bool declare, bool mayDeclare, string binary)
    {
        var name = node.Name;
        var op = node.Operator;
        var candidates = lex.Candidates(name);
        // -1 when the region's own scope holds no slot for the name.
        var own = lex.Slots.TryGetValue(name, out var o) ? o : -1;

        // $let declares; nothing was said here before it.
        if (declare) return env => env.Slots[own].O = value(env);

        // The nearest slot that holds the name; otherwise the scope outside.
        return env =>
        {
            var v = value(env);
            var slots = env.Slots;
            foreach (var c in candidates)
            {
                var current = slots[c].Value;
                // Unset marks a slot whose scope hasn't bound the name in this run, so the search
                // moves outward.
                if (current == Unset) continue;
                slots[c].O = op == "=" ? v : Combined(current, v, binary, node, ctx);
                return;
            }
            AssignOutside(env, v, node, ctx, lex, mayDeclare, own, binary);
        };
    }

    private object Combined(object current, object v, string binary,
        AssignmentNode node, EvalContext ctx) =>
        binary != null && current is double d && v is double e
            ? Interpreter.PlainNumbers(binary, d, e) ?? it.Combine(current, node.Operator, v, node, ctx)
            : it.Combine(current, node.Operator, v, node, ctx);

    private void AssignOutside(Env env, object v, AssignmentNode node, EvalContext ctx,
        Lex lex, bool mayDeclare, int own, string binary)
    {
        var name = node.Name;
        var scope = env.Scope;
        // The name is missing outside and the region owns a slot for it, so the declaration lands
        // in the slot rather than in the scope.
        if (mayDeclare && own >= 0 && !scope.Has(name)) { env.Slots[own].O = v; return; }
        if (node.Operator == "=")
        {
            if (!scope.TryAssignPlain(name, v))
                it.AssignValue(node, v, Materialize(env, lex), ctx, false);
            return;
        }
        if (scope.TryGet(name, out var current))
        {
            var mixed = Combined(current, v, binary, node, ctx);
            // A const and a missing name are the same failure to update, and
            // AssignValue is the one that words both.
            if (scope.TryAssignPlain(name, mixed)) return;
        }
        it.AssignValue(node, v, Materialize(env, lex), ctx, false);
    }

    // True when it may declare here and the caller holds the slot; otherwise
    // the assignment goes to the scope outside.
    private bool AssignOutsideOrDeclare(Env env, object v, AssignmentNode node,
        EvalContext ctx, Lex lex, bool mayDeclare, string binary)
    {
        // With mayDeclare and the name missing outside, the caller declares. Otherwise
        // AssignOutside is passed false and -1, so it never declares.
        if (mayDeclare && !env.Scope.Has(node.Name)) return true;
        AssignOutside(env, v, node, ctx, lex, false, -1, binary);
        return false;
    }

    // The node at the bottom of a chain of members and indexes.
    private static ExprNode Root(ExprNode node)
    {
        while (node is MemberNode or IndexNode)
            node = node is MemberNode m ? m.Target : ((IndexNode)node).Target;
        return node;
    }

    // Assigning into a map or list that lives somewhere outside the element:
    // the list a $while appends to, the set a loop fills.
    internal void SetIndex(AssignmentNode node, IndexNode index, object container,
        object key, object value, Scope scope, EvalContext ctx, string typedItems)
    {
        key = Values.Unwrap(key);
        switch (container)
        {
            case List<object> list:
            {
                // Integral doubles strictly inside the int range cast exactly. Everything else
                // goes through ToInt, which words a bad index.
                var at = key is double dd && dd == Math.Floor(dd) && dd > int.MinValue && dd < int.MaxValue
                    ? (int)dd : Values.ToInt(key, "A list index");
                // A negative index counts from the end, so -1 on 3 items is 2. -4 on 3 items stays
                // negative and fails below.
                if (at < 0) at += list.Count;
                // One past the end appends, nothing else is allowed to.
                if (at == list.Count && node.Operator == "=")
                {
                    list.Add(typedItems is null ? value : it.KeepItemType(typedItems, value, scope, ctx.Module));
                    return;
                }
                if (at < 0 || at >= list.Count)
                    throw it.Fail(index, ctx,
                        $"Index {Values.ToStr(key)} is outside the list (it has {list.Count} items).", "Index");
                if (node.Operator != "=")
                {
                    var op = node.Operator;
                    var current = list[at];
                    value = current is double dc && value is double dv
                        && op.Length == 2 && op[1] == '=' && op[0] != '?'
                        && Interpreter.PlainNumbers(op[..1], dc, dv) is { } fast
                            ? fast
                            : it.Combine(list[at], op, value, node, ctx);
                }
                list[at] = typedItems is null ? value : it.KeepItemType(typedItems, value, scope, ctx.Module);
                return;
            }
            case Dictionary<string, object> map:
            {
                var field = Values.ToStr(key);
                it.GuardPrivate(map, field, false, scope, index, ctx);
                if (node.Operator != "=")
                {
                    // A missing key combines with null.
                    value = it.Combine(map.TryGetValue(field, out var c) ? c : null, node.Operator, value, node, ctx);
                }
                it.SetKey(map, field, value, index, ctx);
                return;
            }
            default:
                throw it.Fail(index, ctx,
                    $"Only list items and map keys can be set, but {it.ReadSourceOf(index.Target, ctx)} is {Values.Describe(container)}.", "Type");
        }
    }

    internal void SetMember(AssignmentNode node, MemberNode member, object container,
        object value, Scope scope, EvalContext ctx)
    {
        if (container is not Dictionary<string, object> map)
            throw it.Fail(member, ctx,
                $"Only map fields can be set, but {it.ReadSourceOf(member.Target, ctx)} is {Values.Describe(container)}.", "Type");
        it.GuardPrivate(map, member.Name, false, scope, member, ctx);
        if (node.Operator != "=")
            value = it.Combine(map.TryGetValue(member.Name, out var c) ? c : null, node.Operator, value, node, ctx);
        it.SetKey(map, member.Name, value, member, ctx);
    }

    private Statement LetOrSet(MarkupElement e, ElementDefinition def, Lex lex, bool declare)
    {
        // Only what reads without the element running itself. A class-typed
        // value goes through Interpreter and its checks, $const has meanings
        // this doesn't have, and op={...} needs the object's stand-in scope.
        if (e.GetAttribute("name") is null) return Statements(e, lex, declare, false);
        // Returning null leaves the element uncompiled here.
        if (e.GetAttribute("type") is not null || e.GetAttribute("const") is not null) return null;

        var name = new ElementRun(it, module, e, def, null, null).VariableName("name", true);
        var op = e.GetAttribute("op")?.ValueText?.Trim();
        if (op != null && op.Contains('{')) return null;

        var hasValue = e.GetAttribute("value") is not null;
        Expr value;
        if (hasValue) value = Attribute(e, "value", lex);
        else
        {
            var content = it.ContentOf(module, e);
            value = content is null || content.Value.Trim().Length == 0
                ? env => null : Text(content, lex);
        }
        var update = op != null && op != "=";
        // `??=` combines through the generic path.
        var binary = update && op!.Length == 2 && op[1] == '=' && op[0] != '?' ? op[..1] : null;
        var interpreter = this.it;
        // Without a lex there are no candidates, and every assignment goes to the scope.
        var candidates = lex?.Candidates(name) ?? Array.Empty<int>();
        var own = lex != null && lex.Slots.TryGetValue(name, out var o) ? o : -1;
        return (env, chain) =>
        {
            var v = value(env);
            // In the region's own scope at no cost: it is the name's scope.
            if (declare && own >= 0) { env.Slots[own].O = v; return null; }

            var slots = env.Slots;
            foreach (var c in candidates)
            {
                var current = slots[c].Value;
                if (current == Unset) continue;
                if (update) v = binary != null && current is double d && v is double d2 && Interpreter.PlainNumbers(binary, d, d2) is { } fast
                    ? fast
                    : interpreter.Combine(current, op!, v);
                slots[c].O = v;
                return null;
            }
            var inner = env.Scope;
            // op="+=" on a name nothing declared is the same refusal whether the
            // value is known up front or computed, and whichever overload
            // declared it. Decide the name before computing the combination.
            if (update)
            {
                if (!inner.TryGet(name, out var held))
                    throw Run(e, Materialize(env, lex), chain).Error($"${name} is not defined, so op=\"{op}\" can't update it.", "name", "Name");
                v = binary != null && held is double d && v is double d2 && Interpreter.PlainNumbers(binary, d, d2) is { } fast
                    ? fast
                    : interpreter.Combine(held, op!, v);
            }
            // A plain assign that succeeds skips the declared-type check. Only a failed one
            // converts through KeepDeclaredType before Assign.
            if (!declare && inner.TryAssignPlain(name, v)) return null;
            if (!declare)
            {
                try { v = interpreter.KeepDeclaredType(name, v, inner, module); }
                // A value that doesn't fit the declared type is blamed on the value attribute.
                catch (KScriptException ex) when (hasValue && !update) { throw Run(e, inner, chain).At(ex, "value"); }
            }
            // Assignment around a $while or a top-level loop lands somewhere enclosing,
            // not on this region's compiled scopes.
            try
            {
                // Reached by a $let that has no slot of its own in the region.
                if (declare) inner.Declare(name, v, false, null);
                else (lex == null ? inner : Materialize(env, lex)).Assign(name, v);
            }
            catch (KScriptException ex) { throw Run(e, inner, chain).At(ex, "name"); }
            return null;
        };
    }

    // `test` in source order: an error in a condition is reported where it is.
    private Statement If(MarkupElement e, Lex lex)
    {
        var test = Attribute(e, "test", lex);
        if (test is null) return null;
        var body = Body(e, lex);
        return (env, _) =>
        {
            var truthy = Values.Truthy(test(env));
            // The statement's return value is the chain for a following $elif or $else, so a
            // body's signal is passed on through Pending instead.
            if (truthy && body(env) is { } signal) Interpreter.Pending = signal;
            return truthy;
        };
    }

    private Statement Elif(MarkupElement e, Lex lex)
    {
        var test = Attribute(e, "test", lex);
        if (test is null) return null;
        var body = Body(e, lex);
        // An $elif the preceding statement's closure didn't see has to fail
        // exactly as the interpreter makes it fail.
        var misplaced = Interpreted(e, lex);
        return (env, chain) =>
        {
            // A null chain means no $if or $elif came right before this element.
            if (chain is null) return misplaced(env, chain);
            // A branch already taken returns true again, so every later $elif and the $else in the
            // same chain are skipped.
            if (chain.Value) return true;
            var truthy = Values.Truthy(test(env));
            if (truthy && body(env) is { } signal) Interpreter.Pending = signal;
            return truthy;
        };
    }

    private Statement Else(MarkupElement e, Lex lex)
    {
        var body = Body(e, lex);
        var misplaced = Interpreted(e, lex);
        return (env, chain) =>
        {
            if (chain is null) return misplaced(env, chain);
            // Only an explicit false runs the body. The null returned here ends the chain, so a
            // further $elif or $else after this one takes its misplaced path.
            if (chain == false && body(env) is { } signal) Interpreter.Pending = signal;
            return null;
        };
    }

    private Statement While(MarkupElement e, Lex lex)
    {
        var test = Attribute(e, "test", lex);
        if (test is null) return null;
        var body = Body(e, lex);
        var it = this.it;
        return (env, _) =>
        {
            while (true)
            {
                // Counted once per pass, including the pass whose test ends the loop.
                it.Step();
                if (!Values.Truthy(test(env))) break;
                ControlSignal signal;
                try { signal = body(env); }
                catch (BreakSignal) { break; }
                catch (ContinueSignal) { continue; }
                // Break and continue can arrive as thrown signals or as returned ones, and both
                // forms are handled. Any other signal is left in Pending and ends the loop.
                if (signal is BreakSignal) break;
                if (signal is ContinueSignal || signal is null) continue;
                Interpreter.Pending = signal;
                break;
            }
            return null;
        };
    }

    private Statement For(MarkupElement e, ElementDefinition def, Lex lex)
    {
        // Without both attributes the interpreter words the complaint.
        if (e.GetAttribute("each") is null || e.GetAttribute("in") is null) return null;
        var source = LoopSource(e, lex);
        // Resolved once, not per iteration.
        CorePackage.LoopNaming naming;
        try { naming = CorePackage.ForNames(new ElementRun(it, module, e, def, null, null)); }
        // A reserved name makes ForLoop itself refuse; compiled, the refusal is
        // deferred to the statement, where it belongs. Nothing else differs.
        catch (KScriptException) { naming = null; }
        if (lex == null)
        {
            var body = ScopeBody(e);
            var declareLoop = ReadsLoop(e);
            return (env, chain) =>
            {
                var run = new ElementRun(it, module, e, def, env.Scope, chain);
                return naming == null
                    ? CorePackage.ForLoop(run, () => source(env), body, declareLoop)
                    : CorePackage.ForLoop(run, naming, () => source(env), body, declareLoop);
            };
        }

        // The loop owns one scope; its `for at` variable and its `loop` item are slots
        // of the region, rebound before each iteration. No child scopes, and
        // every reference inside resolves to the slot it compiled to.
        var inner = lex.Child(e) ?? throw new InvalidOperationException("A loop the region didn't see.");
        // The body compiles against the loop's own lex, so its names resolve to the loop's slots.
        var statements = e.Children.OfType<MarkupElement>().Select(child => CompileStatement(child, inner)).ToArray();
        var own = inner.Own;
        var names = e.GetAttribute("each").ValueText!.Split(',')
            .Select(n => n.Trim().TrimStart('$')).Where(n => n.Length > 0).ToArray();
        var first = names.Length != 0 ? inner.Slots[names[0]] : -1;
        var second = names.Length > 1 ? inner.Slots[names[1]] : -1;
        var atName = e.GetAttribute("at")?.ValueText?.Trim().TrimStart('$');
        var atSlot = !string.IsNullOrEmpty(atName) && inner.Slots.TryGetValue(atName, out var a) ? a : -1;
        var loopSlot = inner.Slots.TryGetValue("loop", out var ls) ? ls : -1;
        var itemSlot = inner.Slots.TryGetValue(" loop item", out var items) ? items : -1;
        // The enclosing loops' item slots, so that an item can refer back to
        // the one it is nested in.
        var outerItems = lex.Candidates(" loop item");
        var interpreter = this.it;
        return (env, chain) =>
        {
            object[] pairKeys = null;
            var rowWidth = names.Length;
            // When the names resolved, the source is evaluated once here and the same value is
            // handed to ForItems, so the `in` expression never runs twice per loop.
            var items2 = naming != null ? source(env) : null;
            IReadOnlyList<object> rowItems;
            // Only an exact List<object> is copied to an array up front, so the body can add to or
            // overwrite that list without changing how many times the loop runs. In that case
            // rowWidth stays the number of names and pairKeys stays null, so each="i, x" over [a,
            // b] binds i=0, x=a and then i=1, x=b.
            if (items2?.GetType() == typeof(List<object>))
                rowItems = ((List<object>)items2).ToArray();
            else
                (rowItems, pairKeys, rowWidth) = CorePackage.ForItems(
                    new ElementRun(interpreter, module, e, def, Materialize(env, lex), chain), naming != null ? () => items2 : () => source(env));
            var frame = env.Slots;
            for (var index = 0; index < rowItems.Count; index++)
            {
                Reset(frame, own);
                // In source order: a key or index, then an item or a value.
                if (rowWidth == 2)
                {
                    // Keys exist only for key/value sources. Otherwise the first name gets the
                    // position as a double.
                    frame[first].O = pairKeys != null ? pairKeys[index] : Boxes.Of(index);
                    frame[second].O = rowItems[index];
                }
                else frame[first].O = rowItems[index];
                if (atSlot >= 0) frame[atSlot].O = Boxes.Of(index);
                if (itemSlot >= 0)
                {
                    object enclosing = null;
                    // The nearest enclosing loop item: a slot of the region, or
                    // else what the scope holds.
                    foreach (var slot in outerItems.Select(c => frame[c].Value).Where(o => o != Unset))
                        { enclosing = slot; break; }
                    // No enclosing item in a region slot, so the one held by the scope is used, if
                    // any.
                    enclosing ??= env.Scope.TryGet(" loop item", out var outer) ? outer : null;
                    frame[itemSlot].O = new DotMembers.LoopItem(rowItems[index], enclosing as DotMembers.LoopItem);
                }
                // A fresh map each pass. With 3 items, pass 2 has index 2, first false, last true
                // and count 3.
                if (loopSlot >= 0) frame[loopSlot].O = new Dictionary<string, object>
                {
                    ["index"] = (double)index,
                    ["first"] = index == 0,
                    ["last"] = index == rowItems.Count - 1,
                    ["count"] = (double)rowItems.Count
                };
                ControlSignal signal;
                try { signal = RunStatements(statements, env); }
                catch (BreakSignal) { break; }
                catch (ContinueSignal) { continue; }
                if (signal is BreakSignal) break;
                if (signal is ContinueSignal or null) continue;
                // Return or throw: unwinds out of the loop unchanged.
                Interpreter.Pending = signal;
                break;
            }
            // The result feeds the chain, so an $else after the loop runs only when there were no
            // items.
            return rowItems.Count > 0;
        };
    }

    // The `in` expression of a loop. A range with both ends compiles its parts;
    // anything else is the attribute's expression.
    private Expr LoopSource(MarkupElement e, Lex lex)
    {
        var attribute = e.GetAttribute("in");
        var parse = attribute.Value != null
            ? it.GetParse(module, attribute.Value, Interpreter.ParseMode.Expression, false).Root
            : null;
        // An open-ended range such as `1..` has a null end. It isn't split here and compiles as a
        // whole expression.
        var range = parse is RangeNode r && r.Start != null && r.End != null ? r : null;
        if (range == null) return Attribute(e, "in", lex);
        var ctx = new EvalContext(module, attribute.Value);
        var from = Compile(range.Start, ctx, lex);
        var to = Compile(range.End, ctx, lex);
        var by = range.Step != null ? Compile(range.Step, ctx, lex) : null;
        var interpreter = this.it;
        // Evaluated in source order: start, then end, then step.
        return env => interpreter.LoopRange(range, from(env), to(env), by?.Invoke(env), ctx);
    }

    private Statement Return(MarkupElement e, Lex lex)
    {
        if (!PlainReturn(e)) return null;
        CorePackage.PlainReturns.AddOrUpdate(e, null);
        // A $return with no value returns null.
        var value = Attribute(e, "value", lex) ?? (_ => null);
        return (env, _) =>
        {
            Interpreter.Pending = new ReturnSignal(value(env));
            return null;
        };
    }

    private Expr Compile(ExprNode node, EvalContext ctx, Lex lex)
    {
        // A lambda stores captured slots and outlives the region that owns them;
        // a region with one that isn't known to be safe is refused.
        if (lex != null && node is LambdaNode && !lex.Region.SafeLambdas.Contains(node))
            lex.Region.Refused = true;

        Expr fast;
        try { fast = CompileCore(node, ctx, lex); }
        // An expression that can't be compiled is not an error. Every one falls
        // back to the tree walk, which is complete.
        catch (Exception) { fast = null; }
        var it = this.it;
        if (fast is null)
        {
            // A fallback lambda runs without the lex. An enclosing scope can hand it a
            // name this region owns; reading the isolated frame would read the wrong value.
            if (lex != null && UnsafeLambda(node, lex))
                lex.Region.Refused = true;
            return lex is null
                ? env => it.Evaluate(node, env.Scope, ctx)
                : env => it.Evaluate(node, Materialize(env, lex), ctx);
        }
        return fast;
    }

    /// <summary>
    /// Control signals are never given a position. Other exceptions get one only when Wrap turns
    /// them into a script error.
    /// </summary>
    private static bool NeedsPlace(Exception ex) => ex switch
    {
        KScriptException k => !k.Offset.HasValue && !k.HasLocation,
        ControlSignal => false,
        _ => Interpreter.Wrap(ex) is not null
    };

    // An exception that gets no offset points at where the element begins.
    // Say where it went wrong.
    private static Exception Place(Exception ex, ExprNode node, EvalContext ctx)
    {
        if (ex is KScriptException k)
        {
            k.Offset = ctx.ToSource(Interpreter.PointAt(node, k, ctx.Origin?.Value));
            k.OffsetModule = ctx.Module;
            return k;
        }
        var x = Interpreter.Wrap(ex);
        x.Offset = ctx.ToSource(Interpreter.PointAt(node, null, ctx.Origin?.Value));
        x.OffsetModule = ctx.Module;
        return x;
    }

    // A variable the region holds no slot for is read from the scope. A value
    // with a declared type is an answer about the declaration and not about
    // the value, so it goes through Evaluate.
    private Expr OuterVariable(VariableNode v, EvalContext ctx, Lex lex)
    {
        var it = this.it;
        var name = string.Intern(v.Name);
        return env =>
            env.Scope.TryGet(name, out var value) && (value is double || value is not IDeclaredType)
                ? value
                : it.Evaluate(v, Materialize(env, lex), ctx);
    }
}

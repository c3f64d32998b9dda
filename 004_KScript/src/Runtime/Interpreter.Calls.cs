using System.Text;
using System.Collections.Concurrent;
using System.Security;
using System.Security.Cryptography;
using KScript.Syntax;
using KScript.Syntax.Markup;
using MarkupElement = KScript.Syntax.Markup.MarkupElement;
using System.Reflection;
using KScript.Runtime.Timing;


namespace KScript.Runtime;


public sealed partial class Interpreter
{
    internal object ResolveUndotted(string name, Scope scope, EvalContext ctx, ExprNode node)
    {
        var module = ctx.Module;
        // A value in scope — including a function passed as an argument — is what the
        // user meant; scope wins over every package of the same name.
        if (scope.TryGet(name, out var scoped, true) && (scoped is UserFunction || Values.Unwrap(scoped) is ICallable)) return scoped;
        // A module's own command is checked right after scope, before any retired-name or package
        // message can fire.
        if (module != null && module.Commands.TryGetValue(name, out var userCmd)) return userCmd;
        // A retired name is well known — name the replacement instead of guessing spellings.
        if (Retired.Commands.TryGetValue(name, out var retired))
            throw Fail(node, ctx, $"@{name}() was removed in KScript 2. {Wording.Prose(retired.Replacement)}", "Retired");
        // Aliased packages are checked before the general package search, so a package already
        // imported under an alias gets the alias hint instead of an import hint.
        var aliasedLib = module?.Aliases.FirstOrDefault(pair => pair.Value.Package?.Commands.ContainsKey(name) == true).Key;
        if (aliasedLib != null)
            throw Fail(node, ctx, $"Call @{aliasedLib}.{name}() through its package alias, or add {ImportHint(module!, module!.Aliases[aliasedLib].Package!.Name)}.", "Import");
        var library = Packages.FindCommand(name, module?.Packages).FirstOrDefault();
        // Only command kinds belong here: functions stay wired into the interpreter, so
        // listing (say) uuid() as "unknown" after an import would suggest it's broken.
        if (library != null)
            throw Fail(node, ctx, $"@{name}() is part of {library.Name}. Add {ImportHint(module!, library.Name)} at the top of the script.", "Import");
        // This is reached only after every lookup above has missed, so a scope value or command
        // named same still wins.
        if (name == "same")
            return SameSymbol.Plain; // "X same Y", verb form of `is exactly/partly`
        if (ForeignHabits.UnknownCommand(name) is { } foreignHabit)
            throw Fail(node, ctx, foreignHabit, "Name");
        // Suggestions draw on module commands and callable scope values only.
        var known = (module?.Commands.Keys ?? Enumerable.Empty<string>())
            .Concat(scope.Names().Where(n => scope.TryGet(n, out var v) && Values.Unwrap(v) is ICallable));
        throw Fail(node, ctx, $"Unknown command @{name}()." + Suggest(name, known).Replace("Did you mean ", "Did you mean @"), "Name");
    }

    internal object CallCommand(string name, List<object> args, Dictionary<string, object>? named, Scope scope,
        EvalContext ctx, ExprNode node, CallSite? site = null)
        => CallResolved(ResolveCallable(name, scope, ctx, node), name, args, named, scope, ctx, node, site);

    internal object CallResolved(object target, string name, List<object> args, Dictionary<string, object>? named, Scope scope,
        EvalContext ctx, ExprNode node, CallSite? site = null)
    {
        switch (Values.Unwrap(target))
        {
            case CommandDefinition command:
                return InvokeCommand(command, new CallContext(this, command.Name, args, named, scope, ctx.Module) { Site = site });
            // "(x, y) => x + y" is a call the host makes directly on the lambda. Extra
            // arguments are a mistake ("one(2)" after this reads obviously), and silently
            // ignoring them hid the lost parameter.
            case Lambda lambda when (named == null || named.Count == 0) && args.Count > lambda.Parameters.Count
                && !args.Any(a => a is BareWord or BareList or LatePositional):
                throw new KScriptException(Lambda.TooManyArguments(name, lambda.Parameters.Count, args.Count),
                    "Argument").AtArgument(null, lambda.Parameters.Count); // the count is the whole story
            case ICallable callable:
                return Call(callable, args, named, scope, ctx.Module);
            default:
                throw Fail(node, ctx, $"{name} is {Values.Describe(target)}, not a function.", "Type");
        }
    }

    internal object InvokeCommand(CommandDefinition command, CallContext call)
    {
        // A package dispatch (timespan_between's next()) re-enters the binder as a fresh context,
        // which would discard where the argument was written and name the whole statement;
        // carrying the original site through keeps the marker on the real argument.
        var site = call.Site;
        // Bind returns a fresh context, so the site taken above is put back on it.
        call = ArgumentBinder.Bind(command.Info, call);
        call.Site = site;
        CallableInfoCheck(command.Info, call);
        // Leave runs in finally, so the timing is closed even when the handler throws.
        var t = Timings.Recorder?.EnterCall(TimingKind.Command, command, TimingNames.Command);
        try
        {
            return command.Handler(call);
        }
        finally
        {
            t?.Leave();
        }
    }

    private static void CallableInfoCheck(KScript.Metadata.CallableInfo info, CallContext call)
    {
        // Skipped slots don't count and named arguments do. For example, three positional
        // arguments with one skipped plus one named gives 3.
        if (call.Args.Count - call.Skipped.Count + call.Named.Count < info.MinArgs)
        {
            // A default is supplied before the handler runs, so declaring one is enough: the
            // parameter is not missing once it has one.
            throw new KScriptException(
                $"{call.Display} needs {(info.MinArgs == info.MaxArgs ? "" : "at least ")}{info.MinArgs} argument{(info.MinArgs == 1 ? "" : "s")}: {info.Labels.First()}.",
                "Argument");
        }
        // The upper bound counts positional arguments only; named ones are not part of it.
        if (call.Args.Count > info.MaxArgs)
            throw new KScriptException(
                $"{call.Display} takes at most {info.MaxArgs} argument{(info.MaxArgs == 1 ? "" : "s")}: {info.Labels.First()}.",
                "Argument");
    }


    // Evaluates a call.  "pipedValue" is the value a \"|>\" pipeline put in first
    // position (and which is expected to have no other value).

    private object EvaluateCall(CallNode call, object pipedValue, Scope scope, EvalContext ctx)
    {
        var (args, named) = EvaluateArguments(call.Arguments, scope, ctx, (call.Callee as IdentifierNode)?.Name);
        bool piped = pipedValue != NotPiped;
        if (piped)
            args.Insert(0, pipedValue);

        switch (call.Callee)
        {
            case IdentifierNode { Name: var name }:
                // A value on hand is what the user means by it, so it wins — a scope function, a
                // value extension (only in a pipeline), a type declared in THIS file under a
                // built-in's name, or a lambda passed down as an argument.
                if (scope.TryGet(name, out var scopedFunction) && Values.Unwrap(scopedFunction) is ICallable direct)
                    return Call(direct, args, named, scope, ctx.Module);
                // A record name is also its constructor (uuid => uuid(...)) - unless scope
                // gave the name to something else, which wins. A refinement is callable too,
                // once: direct() turns the value away when it doesn't fit.
                if (scopedFunction is RecordType or RefinedType or EnumType) return Construct(scopedFunction, args, named, scope, ctx);
                // An error constructor by name: not in the interpreter's tables, not in a
                // package. AsStructuredError relies on these carrying their type.
                if (!piped && ErrorTypes.FindExact(name, scope) is { } builtinError)
                    try { return builtinError.Create(this, args, named).ToValue(); }
                    catch (KScriptException e) { throw Fail(call, ctx, e.Words, e.Type); } // arg 1 is the value name, not X's value
                // uuid is validation: generating demands a seed the file can never supply.
                if (!piped && name == "uuid")
                    throw Fail(call, ctx, "Use 'value as uuid' to validate text as a UUID. Use @uuid() to generate a UUID.", "Argument");

                // An instance method declared in THIS file wins over a package's method of the
                // same name and over package commands. A project extension (see below) loses:
                // the type's own methods are part of what its values are.
                var baseTarget = pipedValue;

                // A pipeline hands the raw value over and tries each routine: refined_value |>
                // validate_uuid resolves against the base text, and a refinement's own
                // method wins over a base type's value extension of the same name (int | even
                // is the refinement's concern). f(...) is the opposite contract:
                // x as refined("...") | f(...) means a refinement that folks didn't declare
                // f, not the underlying text's method — the error line calls out "a
                // different type's when" for exactly that. (Non-refined receiver: a value
                // extension, then a declared type's method }
                if (piped && pipedValue is RefinedValue refined)
                {
                    // The refinement's own method binds the receiver itself, so the piped value is
                    // dropped from the arguments.
                    if (refined.Type.TryFindMethod(name, out var onType, out var onElement))
                        return Call(BindRefinedMethod(refined, onType, onElement), args.Skip(1).ToList(), named, scope, ctx.Module);
                    // From here on, lookups see the underlying value. baseTarget still holds the
                    // refined one, and that is what a found method receives.
                    pipedValue = refined.Value;
                }

                // An extension method: karma-side, receiver unchanged, core names can't be
                // overridden so resolution is direct. Restricted to pipeline calls for now
                // (see Extensions.PipelineOnly).
                // A project extension before the base type's own value extensions — but after
                // the declared type just above, which keeps its name — so an in-scope method of
                // the same name wins over the base type's.

                if (piped && Extensions.TryFind(pipedValue!, name, ctx.Module, out var extension))
                    return Extensions.Call(this, extension, pipedValue, args.Skip(1).ToList(), named, scope, ctx.Module);

                // The method is found on the unwrapped value but invoked on baseTarget, the value
                // as it was piped.
                if (piped && TryFindMethod(pipedValue!, name, ctx.Module, out var method))
                    return InvokeMethodDefinition(method, baseTarget, args.Skip(1).ToList(), named, scope, ctx);

                // A value from a host package carries its own methods, after everything above:
                // scope, in-file methods and extension methods all win over it. Only the
                // receiver itself is given — difftime.days: is one number of days, and looking
                // its neighbours up would also fail as the wrong shape.
                if (piped && pipedValue is IKObject op && op.TryCallMethod(ArgumentBinder.Plain(new CallContext(
                        this, name, args.Skip(1).ToList(), named, scope, ctx.Module, true)), name, out var ownMethod))
                    return ownMethod;

                // A piped call gets no site, because its first argument was never written inside
                // the call's parentheses.
                if (ctx.Module != null && ctx.Module.Commands.TryGetValue(name, out var userCommand))
                    return InvokeCommand(userCommand, new CallContext(this, userCommand.Name, args, named, scope, ctx.Module)
                        { Site = piped ? null : new CallSite(call, call.Arguments, ctx) });

                // Nothing matched the piped value, so this is a method call on it, with the value
                // removed from the arguments.
                if (piped)
                    return InvokeMethod(pipedValue!, name, args.Skip(1).ToList(), named, scope, ctx, call);

                return CallCommand(name, args, named, scope, ctx, call.Callee, new CallSite(call, call.Arguments, ctx));
            // Applies only when the left name is a known alias in this module. Any other member
            // expression falls to the default case and is evaluated as a value.
            case MemberNode { Target: IdentifierNode alias } member when ctx.Module != null && ctx.Module.Aliases.ContainsKey(alias.Name):
                // api.pick_random(...) — package command under its alias.
                return CallCommand(alias.Name + "." + member.Name, args, named, scope, ctx, call.Callee, new CallSite(call, call.Arguments, ctx));
            default:
                // Everything else is an expression denoting a function:
                // counters[$metric](), configure()(), (options.formatter)($v).
                var callee = Evaluate(call.Callee, scope, ctx);
                return CallResolved(callee, SourceOf(call.Callee, ctx), args, named, scope, ctx, call.Callee);
        }
    }

    // Tries each type in turn on the subject; the first that fits wins.



    private object EvaluateTryEach(TryEachNode node, Scope scope, EvalContext ctx)
    {
        var subject = Evaluate(node.Subject, scope, ctx);
        var tried = new List<string>();
        foreach (var item in node.Items)
        {
            var type = Values.Unwrap(Evaluate(item, scope, ctx));
            // The name is recorded before the attempt, so the final error lists every type that
            // was tried, including the one that failed.
            tried.Add(type switch
            {
                RefinedType t => t.Name,
                RecordType t => t.Name,
                EnumType t => t.Name,
                _ => SourceOf(item, ctx),
            });
            try
            {
                // A callable gets the subject as its only argument. Anything else is constructed
                // from it.
                return type is ICallable callable
                    ? Call(callable, new object?[] { subject }, null, scope, ctx.Module)
                    : Construct(type, new List<object?> { subject }, new Dictionary<string, object?>(StringComparer.Ordinal), scope, ctx);
            }
            catch (KScriptException e) when (ErrorTypes.Matches(e, "Shape") || ErrorTypes.Matches(e, "Validation"))
            {
                // This one didn't fit - the next might.
            }
        }
        // The fallback is evaluated only when no type fits. With no items at all, it or the error
        // is reached at once.
        if (node.Fallback != null) return Evaluate(node.Fallback, scope, ctx);
        throw Fail(node, ctx, KScript.Metadata.TypeFactory.NoneFits(Values.Describe(subject), tried), "Shape");
    }

    // A type is callable when it's used: User("Ada") builds a User.




    private object Construct(object type, List<object?> args, Dictionary<string, object?>? named, Scope scope, EvalContext ctx)
    {
        if (named == null) named = new Dictionary<string, object?>();
        switch (type)
        {
            case RecordType record:
                // Words on a type's keys are values in every other construction (the literal
                // paths read them as text; the checks below would reject them as bare words).
                foreach (var name in named.Keys.Where(field => field is not ("response" or "variables")).ToArray())
                {
                    var viaField = record.Fields.FirstOrDefault(f => f.Name == name)?.Type;
                    named[name] = Typed.Value(named[name], viaField, record.Closure, record.Module);
                }
                // ...and as one value: User(Ada) fills the constructor's single field.
                if (args.Count == 1 && args[0] is BareWord or BareList)
                    args[0] = Typed.Value(args[0], TypeRef.Of(record), record.Closure, record.Module);
                return record.Construct(this, args, named);
            case RefinedType refined:
                // Exactly one positional value, and no named ones.
                if (args.Count != 1 || named.Count > 0)
                    throw new KScriptException($"{refined.Name}() takes one value to check: {refined.Name}($value).", "Argument");
                var refinedAgainst = TypeRef.Of(refined);
                return Shapes.Convert(this, Typed.Value(args[0], refinedAgainst, refined.Closure, refined.Module), refinedAgainst, "The value", refined.Closure, refined.Module);
            case EnumType @enum:
                if (args.Count != 1 || named.Count > 0)
                    throw new KScriptException($"{@enum.Name}() takes one value to check: {@enum.Name}($value).", "Argument");
                // An identifier written bare is checked by its name, so Color(red) checks "red".
                return @enum.Check(args[0] is BareWord { IsIdentifier: true } word ? word.Name : args[0], "The value");
            default:
                throw new KScriptException($"{Values.Describe(type)} can't be called.", "Type");
        }
    }






    // a |> f(b, c) is f(a, b, c); a |> command args is the same with the value first;
    // anything else is just a value to hand over.

    private object EvaluatePipe(PipeNode pipe, Scope scope, EvalContext ctx)
    {
        var right = pipe.Right as CommandCallNode;
        var commandName = right?.Name
            ?? ((pipe.Right as CallNode)?.Callee is IdentifierNode id ? id.Name
            : null);
        // Text as written gets the first chance, with the command name as context. The left side
        // is evaluated only when that returns null.
        var piped = TextAsWritten(pipe.Left, commandName) ?? Evaluate(pipe.Left, scope, ctx);
        switch (pipe.Right)
        {
            case CommandCallNode command:
            {
                var (args, named) = EvaluateArguments(command.Arguments, scope, ctx, command.Name);
                // The piped value always goes first, ahead of the written arguments.
                args.Insert(0, piped);
                return CallCommand(command.Name, args, named, scope, ctx, command);
            }
            case CallNode call:
                return EvaluateCall(call, piped, scope, ctx);
            case MethodCallNode:
                // "x |> count->()" is "x->count()" two different ways, and the pipe already
                // has the value a method wants; the receiver syntax isn't accepted on #next:.
                throw Fail(pipe.Right, ctx, "After |> write the method name without ->: $list |> filter(fn(x) => ...).", "Syntax");
            default:
                var target = Evaluate(pipe.Right, scope, ctx);
                return CallResolved(target, SourceOf(pipe.Right, ctx), new List<object?> { piped }, null, scope, ctx, pipe.Right);
        }
    }

    private bool TryFindField(object? target, string name, Module? module, out ValueFieldDefinition? field)
    {
        // Catalog state is never a record field; a host object owns its own data, and this
        // path assumed a Value - answering its first field in place of a lookup error.
        field = null;
        // A map never has fields here, and a null target has none.
        if (target == null || target is Dictionary<string, object?>) return false;
        var typeName = Values.TypeOf(target);
        // Fields in this module, keyed as "type:name", win over package fields.
        if (module != null && module.Fields.TryGetValue(typeName + ":" + name, out field)) return true;
        field = Packages.FindField(typeName, name);
        return field != null;
    }

    // A value extension written in the calling file wins over a package's of the same name;
    // otherwise the versioned method lookup (value methods, then core's).

    private bool TryFindMethod(object target, string name, Module? module, out MethodDefinition method)
    {
        method = null!;
        if (module == null) return false;
        // The match below needs four raw facts. Keyed lookup is only safe when those facts
        // are enough to select the candidates. If a user method exists for an error,
        // RecordKind or non-empty List<Value>, fall back to the ordinary ordered scan.
        bool isError = target is ErrorValue;
        string? recordKind = target is Record record ? record.Type.RecordKind : null;
        string? listItem = target is List<object?> list ? ListFilters.ElementTypeOf(list)?.Name : null;
        bool mayBeNumber = target is string text && Values.TryNumber(text, out _);
        var type = Values.TypeOf(target);
        // The lookup table is keyed on (type, name) alone. Errors, records with a kind, lists with
        // a known element type and numeric text can resolve differently from other values of the
        // same type, so they always take the ordered scan and are never cached.
        bool keyedSafe = !isError && recordKind is null && listItem is null && !mayBeNumber;
        if (keyedSafe)
        {
            // The table is valid for one method-catalog size. Check before reading it.
            if (Volatile.Read(in module.MethodLookupBasis) != module.Methods.Count)
                lock (module.MethodLookup)
                    if (module.MethodLookupBasis != module.Methods.Count)
                    {
                        // Checked again under the lock so only one thread clears the table for a
                        // given catalog size.
                        module.MethodLookup.Clear();
                        // The basis is written after the clear, so the table it names starts empty
                        // for the current method count.
                        Volatile.Write(ref module.MethodLookupBasis, module.Methods.Count);
                    }
            // A stored null is a remembered miss: it returns false without scanning again.
            if (module.MethodLookup.TryGetValue((type, name), out method))
                return method != null;
        }

        MethodDefinition? found = null;
        var facts = new KScript.Metadata.ReceiverFacts { IsError = isError, RecordKind = recordKind, ListItem = listItem, MayBeNumber = mayBeNumber };
        // Candidates are tried in the order CandidatesFor gives them; the first receiver with a
        // definition stops the scan.
        foreach (var receiver in KScript.Metadata.MethodReceivers.CandidatesFor(type, name, facts))
            if (module.Methods.TryGetValue(receiver + ":" + name, out found)) break;
        // Misses are stored too (found is null), which is what makes the null check at the cached
        // read meaningful.
        if (keyedSafe)
            lock (module.MethodLookup)
                module.MethodLookup[(type, name)] = found;
        method = found!;
        return found != null;
    }

    // Code constants for the method names the interpreter hot path asks for.

    internal static int CoreMethodCode(string name, int count) => (name, count) switch
    {
        ("count", 0) => 1, ("has", 1) => 2, ("to_string", 0) => 3, _ => 0,
    };

    // Core's handlers by concrete carrier type. NotCore for anything else: a name core
    // doesn't take, an extension that shadows core for this module, or a core handler
    // that resolution no longer gives.
    internal object CoreMethod(object? target, int code, object? arg, Module? module)
    {
        // Any extension, or any project extension module, could shadow a core name, so the
        // shortcut steps aside and normal resolution decides.
        if (code == 0 || target == null || module == null || module.Extensions.Count != 0
            || module.ProjectExtensions is { Modules.Count: > 0 })
            return NotCore;
        var found = module.CoreMethods;
        // The memo is rebuilt when its basis differs from either the lookup table's basis or the
        // current method count, so a newly added method is never skipped by a stale answer.
        if (found is null || found.Basis != Volatile.Read(in module.MethodLookupBasis)
            || found.Basis != module.Methods.Count) found = FindCoreMethods(module);
        var type = target.GetType();
        if (type == typeof(List<object?>))
        {
            var l = (List<object?>)target;
            // Only count has a list shortcut, and only for lists with no known element type. A
            // typed list may have its own user method.
            if (code != 1 || !found.ListCount || ListFilters.ElementTypeOf(l) != null) return NotCore;
            // Counts come back as double, the same as every other number here. For example, a
            // three-item list gives 3.0.
            return (double)l.Count;
        }
        if (type == typeof(Dictionary<string, object?>))
        {
            var d = (Dictionary<string, object?>)target;
            if (code == 1 && found.MapCount) return (double)d.Count;
            if (code == 2 && found.MapHas && arg is string key) return d.ContainsKey(key);
            return NotCore;
        }
        // to_string is only shortcut for a plain double receiver; every other carrier goes through
        // resolution.
        if (code != 3 || type != typeof(double) || !found.NumberToString) return NotCore;
        return Values.ToStr(target);
    }

    // "Is this core's handler what resolution gives?" — asked once per module per catalog
    // size, then the fast path is an identity compare. Under a parallel Run: several threads
    // may ask at once, each returning its own consistent answer (the memo is replaced whole,
    // never mutated in place).
    private CoreMethodsFound FindCoreMethods(Module module)
    {
        // Core counts only when resolution returns the very same handler instance. A user method
        // with the same name makes this false.
        bool Core(object sample, string name, MethodHandler handler)
            => TryFindMethod(sample, name, module, out var method) && ReferenceEquals(method.Handler, handler);
        var found = new CoreMethodsFound
        {
            ListCount = Core(new List<object?> { 0d }, "count", CorePackage.ListCount),
            MapCount = Core(new Dictionary<string, object?>(), "count", CorePackage.MapCount),
            MapHas = Core(new Dictionary<string, object?>(), "has", CorePackage.MapHas),
            NumberToString = Core(0d, "to_string", CorePackage.AnyToString),
        };
        // Read after the lookups above, which may have reset the table to the current catalog
        // size.
        found.Basis = Volatile.Read(in module.MethodLookupBasis);
        return module.CoreMethods = found;
    }

    // The four facts TryFindMethod keys on. Not Values — metadata cannot reference it.
    internal static KScript.Metadata.ReceiverFacts ReceiverFactsOf(object? target) => new KScript.Metadata.ReceiverFacts
    {
        IsError = target is ErrorValue,
        RecordKind = target is Record record ? record.Type.RecordKind : null,
        ListItem = target is List<object?> list ? ListFilters.ElementTypeOf(list)?.Name : null,
        MayBeNumber = target is string text && Values.TryNumber(text, out _),
    };

    // Binding is the interpreter's contract: argument rules live in Syntax; here they are
    // the method's Info.
    private object InvokeMethodDefinition(MethodDefinition method, object target, List<object?> args,
        Dictionary<string, object?>? named, Scope scope, EvalContext ctx)
    {
        var callContext = ArgumentBinder.Bind(method.Info, new CallContext(this, method.Name, args, named, scope, ctx.Module, true) { Target = target });
        CallableInfoCheck(method.Info, callContext);
        // Receivers declared as any get the value as it was passed; all others get it unwrapped.
        if (method.Receiver != "any")
            target = Values.Unwrap(target);
        // Number receivers also accept numeric text, which is converted first and names the call
        // if conversion fails.
        if (method.Receiver == "number" && target is string numberText)
            target = Values.ToNumber(numberText, callContext.Display);
        if (method.Receiver == "string" && target is ISemanticText semantic)
            target = semantic.Text;
        var t = Timings.Recorder?.EnterCall(TimingKind.Method, method, TimingNames.Method);
        try
        {
            return method.Handler(target, callContext);
        }
        finally
        {
            t?.Leave();
        }
    }


    // A ```csv block is parsed as csv; bad csv is a typed error on the block.

    private static object CsvBlock(string text)
    {
        var (value, problem) = NativeTypeRegistry.Get("csv").Parse(text);
        return value ?? throw new KScriptException($"This ```csv block isn't csv: {problem}.", "Format");
    }

    private object TypedLiteral(LiteralNode lit, Scope scope, EvalContext ctx)
    {
        var name = LiteralKinds.TypeName(lit.Kind);
        // A template is filled in first, so the error message shows the text that was actually
        // checked.
        var raw = lit.Template != null ? FillIn(lit.Template, scope, ctx) : lit.Value;
        return SemanticTypes.TryConvert(name, raw, out var value, out var problem)
            ? value!
            : throw Fail(lit, ctx, $"{raw} isn't {KScript.Metadata.NativeTypes.Get(name).WithArticle}: {problem}.", "Syntax");
    }
}

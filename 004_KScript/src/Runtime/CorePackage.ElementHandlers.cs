/*
 * Implements the core element handlers for assignment, echo, for loops, match, call, try and
 * throw. Each handler takes an ElementRun and returns a nullable bool: null from most of them, and
 * from the loop whether it had any items. Loop work is split into three steps: ForNames reads the
 * names, ForItems turns the evaluated source into a list, and ForLoop runs one child scope per
 * pass. ForLoop is internal, so other callers can supply their own item source and body. Throw
 * builds errors through NewError or ThrownValue, passing callbacks that report against an
 * attribute and fill in a missing location. Try checks catch types before running its body and
 * runs finally blocks on every way out.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

/// <summary>The core command set.</summary>
public sealed partial class CorePackage : KScriptPackage
{
    /// <summary>
    /// Serves both declaring and assigning, chosen by declare, which picks Scope.Declare or
    /// Scope.Assign at the end; it always returns null.
    /// </summary>
    private static bool? Assign(ElementRun run, bool declare)
    {
        if (!run.Has("name"))
        {
            // Without a name attribute, the element's content must hold statements, which are run
            // with the same declare flag.
            if (!run.HasContent)
            {
                throw run.Error($"<{run.Name}> needs a name and value, e.g. <{run.Name} name=\"count\" value=\"0\" />, or a statement like <{run.Name}>$count = 0</{run.Name}>.", null, "Syntax");
            }
            run.RunStatements(declare, false);
            return null;
        }
        string name = run.VariableName("name");
        string? typeName = run.Raw("type");
        // The value attribute wins over content; both are evaluated with the optional type name as
        // a hint before the explicit conversion below.
        object value = run.Has("value") ? run.EvalTyped("value", typeName) : run.EvalContentTyped(typeName);
        // A conversion failure is moved onto the value attribute only when that attribute exists;
        // otherwise the error propagates as thrown.
        try { if (typeName is not null) value = Shapes.Convert(run.Interpreter, value, typeName, "$" + name, run.Scope, run.Module); }
        catch (KScriptException ex) when (run.Has("value")) { throw run.At(ex, "value"); }

        // op defaults to "=". Any other op reads the current value and hands (current, op, new) to
        // Interpreter.Combine, whose result becomes the value stored.
        string op = run.Raw("op")?.Trim() ?? "=";
        if (op != "=")
        {
            // An update operator needs an existing variable, so an undefined name fails here at
            // the name attribute rather than inside Combine.
            if (!run.Scope.TryGet(name, out object? current))
            {
                throw run.Error($"${name} is not defined, so op=\"{op}\" can't update it.", "name", "Name");
            }
            value = run.Interpreter.Combine(current, op, value);
        }
        // A plain assignment without type lets the variable's earlier declared type govern the new
        // value. Its error is moved onto the value attribute only for op "=", because with another
        // op the value is Combine's result, not the attribute's.
        if (!declare && typeName is null)
        {
            try { value = run.Interpreter.KeepDeclaredType(name, value, run.Scope, run.Module); }
            catch (KScriptException ex) when (run.Has("value") && op is "=") { throw run.At(ex, "value"); }
        }

        // Any scope error from declaring or assigning is reported at the name attribute; declaring
        // also records the const flag and type name.
        try
        {
            if (declare)
            {
                run.Scope.Declare(name, value, run.Flag("const"), typeName);
            }
            else
            {
                run.Scope.Assign(name, value);
            }
        }
        catch (KScriptException ex) { throw run.At(ex, "name"); }
        return null;
    }

    private static bool? Echo(ElementRun run)
    {
        // format defaults to "text"; json output starts out marked for colouring.
        string format = run.Raw("format")?.Trim() ?? "text";
        string text;
        bool colour = format == "json";
        if (run.Has("value"))
        {
            object value = run.Eval("value");
            // In text format a structured value such as a map or list prints as pretty JSON and is
            // coloured like json output.
            colour |= (format == "text" && JsonText.IsStructured(value));
            text = colour ? JsonText.Pretty(value) : Values.ToStr(value);
        }
        else if (format == "json")
        {
            string? raw = run.Content?.Value?.Trim();
            // The trimmed raw content is parsed directly when it is already valid JSON. Otherwise
            // the content rendered as text is parsed instead, so an interpolated body can still
            // produce JSON.
            text = JsonText.Pretty(raw is not null && JsonText.IsValid(raw) ? Values.ParseJson(raw) : Values.ParseJson(run.Text()));
        }
        else
        {
            string? structured = null;
            // When the content is exactly one value and that value is structured, the callback
            // captures its pretty JSON and renders nothing. The captured text then replaces the
            // whole output and turns colouring on.
            bool single = format == "text" && run.ContentIsSingleValue;
            text = run.Text((object value) =>
            {
                if (single && JsonText.IsStructured(value)) { structured = JsonText.Pretty(value); return string.Empty; }
                return Values.ToStr(value);
            });
            if (structured is not null) { text = structured; colour = true; }
        }
        // Colouring is applied only when the host reports colour support.
        if (colour && run.Host.UseColour) text = JsonText.Colourize(text);
        // Any other format name must be registered in the module's EchoFormats; its formatter
        // receives the text already built above.
        if (format != "text" && format != "json")
        {
            if (!run.Module.EchoFormats.TryGetValue(format, out EchoFormatter? formatter))
            {
                // For an unregistered format, all loaded packages are searched for one that
                // provides it, so the error can name the import to add; the wording differs for
                // code modules and markup.
                KScriptPackage? owner = run.Interpreter.Packages.LoadAll().FirstOrDefault(pk => pk.EchoFormats.ContainsKey(format));
                throw run.Error(owner is not null
                    ? (run.Module.IsCode ? $"echo(format: {format}) needs {owner.Name}." : $"<echo format=\"{format}\"> needs {owner.Name}.") + " Add " + run.Module.ImportHint(owner.Name) + " at the top of the script."
                    : $"Unknown echo format '{format}'.", "format", "Import");
            }
            text = formatter(text, run.Interpreter);
        }
        // The newline flag defaults to true, so WriteLine is used unless it is turned off.
        if (run.Flag("newline", true)) run.Host.WriteLine(text);
        else run.Host.Write(text);
        return null;
    }

    /// <summary>
    /// A .NET collection's items, or <c>null</c> if none is registered for its type.
    /// </summary>
    private static IEnumerable<object?>? NativeItems(ElementRun run, object source)
    {
        try
        {
            return NativeTypeRegistry.TryItems(source, out IEnumerable<object?> items) ? items : null;
        }
        catch (KScriptException ex) when (ex.Line == 0) { throw run.Error(ex.Message, "in", ex.Type); }
    }

    /// <summary>
    /// When in has raw text, it goes through EvaluateLoopSource; otherwise it is evaluated
    /// normally. The body runs the children with signals, and declareLoop adds $loop.
    /// </summary>
    private static bool? For(ElementRun run) =>
        ForLoop(run, () => run.Element.GetAttribute("in") is { Value: { } text }
            ? run.Interpreter.EvaluateLoopSource(
                text, run.Scope, run.Module) : run.Eval("in"), run.RunChildrenSignalled, declareLoop: true);

    /// <summary>The loop variable names: <c>each</c> is one (<c>item</c>) or two (<c>key,value</c>).</summary>
    private static string[] LoopNames(ElementRun run) =>
        run.RequiredRaw("each").Split(',').Select(n => n.Trim().TrimStart('$')).Where(n => n.Length > 0).ToArray();

    /// <summary>
    /// The names a <c>&lt;for&gt;</c> binds: the <c>each</c> variables, an optional <c>at</c>
    /// counter, and a map's key when the loop has two names.
    /// </summary>
    internal static LoopNaming ForNames(ElementRun run)
    {
        string[] names = LoopNames(run);
        // Zero names or more than two are refused, so later code can treat Count as 1 or 2.
        if (names.Length is 0 or > 2)
        {
            throw run.Error("each=\"...\" names the loop variable (each=\"item\"), or a key and value for a map (each=\"key, value\").", "each", "Syntax");
        }
        // The at name may be absent; ForLoop binds no counter when it is null.
        return new LoopNaming(names, run.VariableName("at", false));
    }

    /// <summary>A loop's items, for a map in two-name mode its keys alongside, and the number of loop names.</summary>
    internal static (IReadOnlyList<object?> Items, object?[]? Keys, int Count) ForItems(ElementRun run, Func<object?> evalIn) =>
        ForItems(run, ForNames(run).Names, evalIn());

    private static (IReadOnlyList<object?> Items, object?[]? Keys, int Count) ForItems(
        ElementRun run, string[] names, object? evaluated)
    {
        // The value is unwrapped first so the switch sees the underlying value.
        object? evaluate = Values.Unwrap(evaluated);
        IReadOnlyList<object?> items;
        object?[]? keyList = null;
        switch (evaluate)
        {
            case NumberRange range: items = range; break;
            // null loops zero times instead of failing.
            case null: items = Array.Empty<object?>(); break;
            // An IKObject is used here only if the native registry yields items; otherwise
            // matching falls through to the later cases.
            case IKObject when NativeItems(run, evaluate) is { } native: //.NET collections
                items = native.ToArray(); break;
            // Lists and sets are copied to arrays, so the passes walk a snapshot taken before the
            // body runs.
            case List<object?> list: items = list.ToArray(); break;
            case SetValue set: items = set.ToArray(); break;
            case Dictionary<string, object?> keyed:
                // With one name, each map entry becomes a {key, value} map. With two names, items
                // are the values and the keys are collected separately in the same order.
                items = keyed.Select(kv => names.Length > 1 ? kv.Value : new Dictionary<string, object?> { ["key"] = kv.Key, ["value"] = kv.Value }).ToArray();
                keyList = keyed.Keys.Cast<object?>().ToArray();
                break;
            // A number n loops n times: 3.7 casts to 3 after clamping, and a negative number
            // clamps to 0, giving no passes.
            case double end: items = new NumberRange(0, 1, (int)Math.Clamp(end, 0, int.MaxValue)); break;
            // A string loops over its UTF-16 chars, each as a one-character string.
            case string text: items = text.Select(ch => (object)ch.ToString()).ToArray(); break;
            default:
                throw run.Error($"<for> can't loop over {Values.Describe(evaluate)}.", "in", "Type");
        }
        // Keys are returned only for two names over a map. For any other source in two-name mode,
        // ForLoop binds the index as the key.
        return (items, names.Length == 2 && evaluate is Dictionary<string, object?> ? keyList : null, names.Length);
    }

    /// <summary>
    /// Loops a body over a value's items, binding the loop variables and an optional
    /// <c>at</c> counter fresh for each pass, reporting whether
    /// there was anything to loop over. <paramref name="declareLoop"/> adds the <c>$loop</c> info map.
    /// </summary>
    internal static bool? ForLoop(ElementRun run, Func<object?> evalIn,
        Func<Scope, ControlSignal?> body, bool declareLoop) =>
        ForLoop(run, ForNames(run), evalIn, body, declareLoop);

    internal static bool? ForLoop(ElementRun run, LoopNaming naming, Func<object?> evalIn,
        Func<Scope, ControlSignal?> body, bool declareLoop)
    {
        (IReadOnlyList<object?> items, object?[]? keyList, int names) = ForItems(run, naming.Names, evalIn());
        string[] nameList = naming.Names;
        string? atName = naming.At;
        // When Turn gives parameter names, the values are bound positionally through DeclareFresh;
        // otherwise each name is declared one by one.
        string[]? bodyParams = naming.Turn(declareLoop);
        // The enclosing loop item is looked up once, and only when there is at least one pass.
        DotMembers.LoopItem? enclosing = items.Count > 0 ? DotMembers.OuterLoopItem(run.Scope) : null;
        for (int i = 0; i < items.Count; i++)
        {
            // Each pass gets a fresh child scope, so its bindings do not carry into the next pass
            // or leak out of the loop.
            Scope pass = run.Scope.Child();
            object? item = items[i];
            DotMembers.LoopItem loopItem = new(item, enclosing);
            // For 3 items on pass i = 2, this gives index 2, first false, last true and count 3.
            var info = declareLoop
                ? new Dictionary<string, object?>
                {
                    ["index"] = (double)i,
                    ["first"] = i == 0,
                    ["last"] = i == items.Count - 1,
                    ["count"] = (double)items.Count,
                }
                : null;
            if (bodyParams is not null)
            {
                // Argument order must match the parameter order from Turn: key (two names only),
                // item, at counter, loop item, then loop info when declareLoop is set.
                object?[] arguments = new object?[bodyParams.Length];
                int slot = 0;
                // The map key when keys exist, else the pass index as a double.
                if (names == 2) arguments[slot++] = keyList is null ? (double)i : keyList[i];
                arguments[slot++] = item;
                if (atName is not null) arguments[slot++] = (double)i;
                arguments[slot++] = loopItem;
                if (declareLoop) arguments[slot] = info;
                pass.DeclareFresh(bodyParams, arguments);
            }
            else
            {
                if (names == 2)
                {
                    pass.Declare(nameList[0], keyList is null ? (double)i : keyList[i]);
                    pass.Declare(nameList[1], item);
                }
                else
                {
                    pass.Declare(nameList[0], item);
                }
                if (atName is not null)
                {
                    pass.Declare(atName, (double)i);
                }
                // The loop item is bound under a name with a leading space, next to the
                // script-visible names.
                pass.Declare(" loop item", loopItem);
                if (declareLoop)
                {
                    pass.Declare("loop", info);
                }
            }
            ControlSignal? signal;
            // Break and continue may arrive either as thrown signals or as returned ones; both
            // forms are handled the same way.
            try
            {
                signal = body(pass);
            }
            catch (BreakSignal) { break; }
            catch (ContinueSignal) { continue; }
            if (signal is BreakSignal) break;
            // No signal, or continue, moves on to the next pass.
            if (signal is ContinueSignal || signal is null) continue;
            // A return or next ends the loop, and lets the enclosing body see it.
            Interpreter.Pending = signal;
            break;
        }
        // The result reports whether there were items, even if a break ended the loop early.
        return items.Count > 0;
    }

    private static bool? Match(ElementRun run)
    {
        object? value = run.Eval("value");
        // The matched value is bound as $it in a child scope shared by every case test.
        Scope scope = run.Scope.Child();
        scope.Declare("it", value);
        // Children are tested in order and only the first match runs, in its own child scope.
        // default matches whenever it is reached, so cases after it never run, and a child other
        // than case or default fails once reached.
        foreach (MarkupElement child in run.ChildElements)
        {
            bool matches = child.Name switch
            {
                "default" => true,
                "case" when Case(child) => true,
                "case" => false,
                _ => throw new KScriptException(
                    $"Only <case> and <default> can go inside <match>, not <{child.Name}>.", "Syntax", null)
                    { Offset = child.Span.Start, OffsetModule = run.Module },
            };
            if (matches)
            {
                run.RunElementChildren(child, scope.Child());
                return null;
            }

            bool Case(MarkupElement child)
            {
                DecodedText? equals = child.GetAttribute("is")?.Value;
                DecodedText? condition = child.GetAttribute("when")?.Value;
                // A case needs at least one of is and when; when both are given, both must pass.
                if (equals is null && condition is null)
                {
                    throw new KScriptException("<case> needs is=\"...\" or when=\"...\".", "Syntax", null)
                        { Offset = child.Span.Start, OffsetModule = run.Module };
                }
                // is evaluates to a list of expected values, and any loose match is enough. An
                // expected value that is itself a list matches if any of its members does.
                bool equal = equals is null || run.Interpreter.EvaluateList(equals, scope, run.Module).Any(expected =>
                    Values.Unwrap(expected) is List<object?> acceptable
                        ? acceptable.Any(one => Values.LooseEquals(one, value))
                        : Values.LooseEquals(expected, value));
                return equal && (condition is null || Values.Truthy(run.Interpreter.EvaluateText(condition, scope, run.Module)));
            }
        }
        return null;
    }

    private static ICallable FindFunction(ElementRun run, string name)
    {
        // Leading @ and $ are stripped, so @name, $name and name all find the same function.
        name = name.Trim().TrimStart('@', '$');
        // Lookup order: a callable in scope, then a module command wrapped as a NativeFunction,
        // then alias.name in an aliased import.
        if (run.Scope.TryGet(name, out object? value) && Values.Unwrap(value) is ICallable callable)
        {
            return callable;
        }
        if (run.Module.Commands.TryGetValue(name, out CommandDefinition? command))
        {
            return new NativeFunction(command.Name, call => run.Interpreter.InvokeCommand(command, call));
        }
        // alias.name: a function defined inside a library imported with an alias.
        int dot = name.IndexOf('.');
        // dot > 0 means a name beginning with a dot never counts as alias.name.
        if (dot > 0 && run.Module.Aliases.TryGetValue(name[..dot], out ImportNamespace? library)
            && library.TryGet(name[(dot + 1)..], out object? inLibrary))
        {
            if (Values.Unwrap(inLibrary) is ICallable libraryCallable)
            {
                return libraryCallable;
            }
            if (inLibrary is CommandDefinition libraryCommand)
            {
                return new NativeFunction(libraryCommand.Name, call => run.Interpreter.InvokeCommand(libraryCommand, call));
            }
        }
        // On failure, the nearest callable name in scope is suggested when Spelling finds one.
        string? close = Spelling.Closest(
            name, run.Scope.Names().Where(n => run.Scope.TryGet(n, out object? v) && Values.Unwrap(v) is ICallable));
        throw run.Error($"There is no function called {name}." + (close is null
            ? $" Declare it with <fn name=\"{name}\">."
            : $" Did you mean {close}?"), "fn", "Name");
    }

    private static bool? Call(ElementRun run)
    {
        ICallable function = FindFunction(run, run.RequiredRaw("fn"));
        // args is optional; without it the function is called with an empty list.
        var args = run.Has("args") ? run.EvalList("args") : [];
        object? result = run.Interpreter.Call(function, args, null, run.Scope, run.Module);
        // into declares the result in the current scope, not in a child scope.
        if (run.Has("into"))
        {
            run.Scope.Declare(run.VariableName("into"), result);
        }
        return null;
    }

    private static bool? Try(ElementRun run)
    {
        var catches = run.ChildElements.Where(e => e.Name == "catch").ToList();
        var finallyBlocks = run.ChildElements.Where(e => e.Name == "finally").ToList();
        // The body is every child except catch and finally elements, text nodes included.
        var tryBody = run.Element.Children.Where(n => n is not MarkupElement child || (child.Name != "catch" && child.Name != "finally")).ToList();
        // Catch types naming a retired error are refused before the body runs, even if the body
        // would never throw.
        foreach (MarkupElement clause in catches)
        {
            string? types = clause.GetAttributeValue("type");
            if (types is not null)
            {
                RefuseRenamed(run, clause, types);
            }
        }
        try
        {
            run.Run(tryBody, run.Scope.Child());
        }
        catch (KScriptException ex)
        {
            // The caught error gets a location at the try element before catch clauses see it.
            Interpreter.Located(ex, run.Module, run.Element.Span.Start);
            try
            {
                // The first catch whose Handle returns true handles the error; if none does, it is
                // rethrown. In both cases finally blocks run.
                if (!catches.Any(catchClause => CatchClauses.Handle(run.Interpreter, catchClause, run.Scope, run.Module, ex))) throw;
            }
            finally { if (finallyBlocks.Count > 0) RunFinally(run, finallyBlocks); }
            return null;
        }
        catch (ControlSignal)
        {
            // Control signals such as return run the finally blocks and then pass on unchanged.
            if (finallyBlocks.Count > 0) RunFinally(run, finallyBlocks);
            throw; // return/next pass through, with finally due
        }
        if (finallyBlocks.Count > 0) RunFinally(run, finallyBlocks);
        return null;
    }

    private static bool? Throw(ElementRun run)
    {
        if (run.Has("value"))
        {
            // The value form carries the whole error, so type, message or content alongside it are
            // refused.
            if (run.Has("type") || run.Has("message") || run.HasContent)
            {
                throw run.Error("<throw value> throws the error it is given. Put its type and message there: value=\"Validation('Too short')\".", "value", "Syntax");
            }
            throw ThrownValue(run.Interpreter, run.Eval("value"),
                (message, type) => run.Error(message, "value", type), ex => Located(run, ex));
        }
        // The message comes from the message attribute as a template, otherwise from the element's
        // text.
        string? message = run.Has("message") ? run.Template("message") : run.Text();
        object? cause = run.Has("cause") ? run.Eval("cause") : null;
        throw NewError(run.Interpreter, run.Scope, run.Raw("type")?.Trim(), message, cause,
            (message, type, at) => run.Error(message, at, type), ex => Located(run, ex));
    }

    internal static KScriptException NewError(Interpreter interpreter, Scope scope, string? typeName, string? message, object? cause,
        Func<Wording, string, string?, KScriptException> fail, Func<KScriptException, KScriptException> locate)
    {
        // A bare throw with no type, message or cause inside a handler rethrows the error being
        // handled.
        if (typeName is null && string.IsNullOrWhiteSpace(message) && cause is null && ErrorTypes.Handling is { } inHandling)
        {
            // Rethrow what the handler caught unchanged, trace and all.
            return inHandling;
        }
        // A missing type name means "Error".
        ErrorType? declared = ErrorTypes.Find(typeName ?? "Error", scope);
        if (declared is null)
        {
            // A retired type name is refused with a "Retired" error at the type attribute.
            if (ErrorTypes.RenamedMessage(typeName) is { } retired)
            {
                return fail(retired, "Retired", "type");
            }
            // An undeclared type gives a plain error of that type; with no message, the type name
            // itself is the message.
            KScriptException plain = fail(string.IsNullOrWhiteSpace(message) ? typeName! : message!, typeName!, null);
            return cause is null ? plain : WithCause(plain, cause, fail);
        }

        var fields = new Dictionary<string, object?>();
        if (!string.IsNullOrWhiteSpace(message)) fields["message"] = message;
        if (cause is not null) fields["cause"] = cause;
        // A script-declared type with required fields cannot be thrown bare; the error lists those
        // fields.
        if (fields.Count == 0 && !declared.IsBuiltIn
            && declared.Fields.Fields.Any(f => !f.Optional))
        {
            return fail($"{declared.Name} has fields, so throw it with them: {declared.Name}({string.Join(", ", declared.Fields.Fields.Where(f => !f.Optional).Select(f => f.Name + ": ..."))}).", "Argument", "type");
        }
        try
        {
            // The error is built with no positional arguments, only the message and cause fields,
            // and then located.
            return locate(declared.Create(interpreter, System.Array.Empty<object?>(), fields));
        }
        catch (KScriptException ex) when (ex.Declared is null)
        {
            // Creation failures that are not declared errors are reported at the type attribute,
            // keeping their wording and type.
            return fail(ex.Words, ex.Type, "type");
        }
    }

    /// <summary>Attaches <paramref name="cause"/> to a thrown error, which must be an error value (such as a caught <c>$err</c>).</summary>
    private static KScriptException WithCause(KScriptException ex, object? cause,
        Func<Wording, string, string?, KScriptException> fail)
    {
        cause = Values.Unwrap(cause);
        // The cause must be an error value or a map; anything else fails at the cause attribute.
        if (cause is not (ErrorValue or Dictionary<string, object?>))
        {
            return fail($"cause is the error that led to this one, such as $err in a catch, not {Values.Describe(cause)}.", "Argument", "cause");
        }
        KScriptException inner = cause is ErrorValue erroring
            ? erroring.Exception
            : ErrorTypes.FromMap((Dictionary<string, object?>)cause);
        // The new exception keeps the original wording, type, location and fields, and adds the
        // cause as its inner exception.
        var outer = new KScriptException(ex.Words, ex.Type, inner) { Offset = ex.Offset, OffsetModule = ex.OffsetModule };
        foreach (var pair in ex.Fields)
        {
            outer.Fields[pair.Key] = pair.Value;
        }
        return outer;
    }

    /// <summary>The error a thrown value is: an exception value, an error type, a map with a message, or a string.</summary>
    internal static KScriptException ThrownValue(Interpreter interpreter, object? value, Func<Wording, string, KScriptException> fail, Func<KScriptException, KScriptException> locate) => Values.Unwrap(value) switch
    {
        ErrorValue ex => ex.Exception,
        // A bare type name throws it with default fields.
        ErrorType declared when
            declared.IsBuiltIn || declared.Fields.Fields.All(f => f.Optional)
            => locate(declared.Create(interpreter, System.Array.Empty<object?>(), new Dictionary<string, object?>())),
        ErrorType declared => fail($"{declared.Name} has fields, so throw it with them: {declared.Name}({string.Join(", ", declared.Fields.Fields.Where(f => !f.Optional).Select(f => f.Name + ": ..."))}).", "Argument"),
        Dictionary<string, object?> map when map.ContainsKey("message")
            => locate(ErrorTypes.FromMap(map)),
        string text => fail(text, "Error"),
        _ => fail(new Wording(
            $"<throw value> needs an error, such as NotFound(id: 42) or a caught $err, not {Values.Describe(value)}.",
            $"throw needs an error, such as NotFound(id: 42) or a caught $err, not {Values.Describe(value)}."),
            "Type"),
    };

    private static KScriptException Located(ElementRun run, KScriptException ex)
    {
        // Only a missing offset or module is filled in, so a location set deeper in the call is
        // kept.
        ex.Offset ??= run.Element.Span.Start;
        ex.OffsetModule ??= run.Module;
        return ex;
    }

    /// <summary>
    /// Refuses a catch for an error type that was renamed, unless the script declares a type by that
    /// name: such a catch would never match (see <see cref="ErrorTypes.RenamedMessage"/>).
    /// </summary>
    private static void RefuseRenamed(ElementRun run, MarkupElement element, string types)
    {
        foreach (string name in ErrorNames(types))
        {
            // A retired name is allowed when the script declares its own type by that name.
            if (ErrorTypes.RenamedMessage(name) is { } message
                && ErrorTypes.Find(name, run.Scope) is null)
            {
                throw Interpreter.Located(new KScriptException(message, "Retired", null), run.Module, element.Span.Start);
            }
        }
    }

    /// <summary>The error type names a catch's type list holds.</summary>
    internal static IEnumerable<string> ErrorNames(string text)
    {
        return NameList.Names(text, true);
    }

    /// <summary>
    /// Refuses a name that a constant in the current scope already holds.
    /// </summary>
    private static void ThrowIfDeclared(ElementRun run, string name, string what)
    {
        // Only a const held in this very scope is refused; an outer-scope constant of the same
        // name is not checked here.
        if (run.Scope.HasOwn(name) && run.Scope.IsConst(name))
        {
            throw run.Error($"{what} named '{name}' is already declared.", "name", "Syntax");
        }
    }
}

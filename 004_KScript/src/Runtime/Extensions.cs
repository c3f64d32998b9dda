using KScript.Metadata;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

/// <summary>
/// <c>extend</c> — add <c>fn</c> methods to types the program didn't write: a built-in (<c>string</c>,
/// <c>number</c>, <c>list</c>, <c>date</c>, …), a package's type (<c>file</c>), or a value's own type.
/// </summary>
internal static class Extensions
{
    /// <summary>
    /// How an element inside <c>extend type { }</c> that isn't a method reads in the error message:
    /// <c>do</c> and <c>let</c> as "other statements such as $x = 1", anything else by its name.
    /// </summary>
    internal static string Holding(string element) => element is "do" or "let" ? "other statements such as $x = 1" : element;

    /// <summary>What a built-in type reads as before an <c>extend</c>: its registered name (<c>string</c>, <c>date</c>) and each family it answers for.</summary>
    public static IEnumerable<string> BuiltInTypes => BasicTypes.All.Select(t => t.ExtendsAs).Where(r => r != null).Distinct()
        .Concat(NativeTypes.Names);

    /// <summary>
    /// The type a value's methods dispatch on — the nearest <c>Extends=</c> above (<c>map</c>,
    /// <c>iterator</c>, <c>number</c>, <c>scalar</c>), so <c>extend map</c> covers every hashmap. Anything
    /// BasicTypes doesn't know keeps its own name.
    /// </summary>
    public static string Receiver(string type) => BasicTypes.Get(type)?.ExtendsAs ?? type;

    /// <summary>Validate an <c>&lt;extend&gt;</c> declaration and register its methods. Called when the declaration runs — imported files' extensions apply to the program once it runs (<see cref="Import"/>).</summary>
    public static void Declare(ElementRun run)
    {
        Module module = run.Module;
        bool code = module.IsCode;

        // A package root may hold extend blocks below its root element.
        if (!ReferenceEquals(run.Element.Parent, module.Root) && !module.IsPackageRoot)
            throw run.Error(code ? "extend goes at the top level of a file, not inside a block." : "<extend> must be a direct child of <kscript>.", null, "Syntax");

        string typeName = run.Raw("type")?.Trim();
        if (string.IsNullOrEmpty(typeName))
            throw run.Error(code ? "Write the type to add methods to: extend date { }." : "<extend> needs a type, such as <extend type=\"date\">.", "type", "Syntax");

        // A `type` declaration in scope takes the extension over; otherwise a built-in's name is Receiver's.
        RecordType declared = run.Scope.TryGet(typeName, out object resolved) ? resolved as RecordType : null;
        // A record type in scope takes precedence over a built-in of the same name.
        string receiver = declared?.Name ?? Receiver(typeName);

        if (declared == null && !IsKnownType(run.Interpreter, receiver))
        {
            // This is null when no known name is close enough, and then the message offers no
            // suggestion.
            string hint = Spelling.Closest(typeName, KnownTypes(run.Interpreter));
            throw run.Error("There is no type called " + typeName + " to extend." + (hint != null ? " Did you mean " + hint + "?" : string.Empty)
                + " Extend a built-in type (" + string.Join(", ", BuiltInTypes) + "), a package's type such as file, or a type declared in this file or one it imports.", "type", "Name");
        }

        foreach (MarkupNode child in run.Element.Children) {
            // Whitespace between methods is allowed. Other non-element nodes are skipped.
            if (child is MarkupText text && !text.IsWhitespace)
                throw run.Error(code ? "extend " + typeName + " { } holds fn methods only." : "<extend> holds <fn> elements only.", null, "Syntax");
            if (child is not MarkupElement fn)
                continue;

            if (fn.Name != "fn")
                throw Located(run, fn, code ? "extend " + typeName + " { } holds fn methods only, not " + Holding(fn.Name) + "." : "<extend> holds <fn> elements only, not <" + fn.Name + ">.");

            // A leading @ is dropped, so name="@x" and name="x" share the same key.
            string name = fn.GetAttributeValue("name")?.Trim().TrimStart('@');
            if (string.IsNullOrEmpty(name))
                throw Located(run, fn, code ? "Write the method's name: fn api_date() => ..." : "<fn> needs a name, such as <fn name=\"api_date\">.");

            // Only a value that parses as true turns this on. A missing or unparsable value leaves
            // it off.
            bool overriding = Values.ParseBool(fn.GetAttributeValue("override")) == true;
            // override must match reality both ways: required when a built-in exists, and rejected
            // when none does.
            bool builtIn = HasBuiltIn(module, receiver, declared, name);
            if (builtIn && !overriding)
                throw Located(run, fn, Article(receiver) + " already has ->" + name + "(). To replace it, write " + (code ? "override fn " + name + "(...)" : "<fn name=\"" + name + "\" override=\"true\">") + "; to add a new method, give it another name.");
            if (overriding && !builtIn)
                throw Located(run, fn, Article(receiver) + " has no built-in ->" + name + "() to override. " + (code ? "Drop override" : "Drop override=\"true\"") + " to add it as a new method.");

            // Key form is "receiver:name", e.g. "date:api_date", the same shape as module.Methods
            // keys.
            string key = receiver + ":" + name;

            // Only a clash with a method this same module declared counts as a duplicate. An
            // imported entry under the key is replaced below, and the same fn element running
            // again re-registers without error.
            if (module.Extensions.TryGetValue(key, out ExtensionMethod own) && ReferenceEquals(own.Module, module) && !ReferenceEquals(own.Element, fn))
                throw Located(run, fn, $"->{name}() is added to {receiver} twice: at {own.Where} and here. Keep one.");

            // Another extension file clashes only if it declared the key itself, not if it holds a
            // copy it imported. This is checked only when this module is one of the set's files.
            if (module.ProjectExtensions is ProjectExtensionSet set
                && set.Modules.Where(m => !ReferenceEquals(m, module) && m.Extensions.TryGetValue(key, out ExtensionMethod ext) && ReferenceEquals(ext.Module, m)).Select(m => m.Extensions[key]).FirstOrDefault() is ExtensionMethod clash
                && module.ProjectExtensions.Modules.Contains(module))
                throw Located(run, fn, $"Two extension files add ->{name}() to {receiver}: {clash.Where} and {module.DisplayName} line {module.PositionOf(fn.Span.Start).Line}. Keep one.");

            // Overwrites any imported entry under the key, so a file's own declaration wins over
            // what it imported.
            module.Extensions[key] = new ExtensionMethod(receiver, name, fn, run.Scope, module, overriding);
        }
    }

    private static KScriptException Located(ElementRun run, MarkupElement e, string message) => new(message, "Syntax", null) {
        Offset = e.NameSpan.Start
    };

    /// <summary>English "a"/"an" for a type name (a/e/i/o sound): <c>an api</c>, <c>a date</c>.</summary>
    private static string Article(string receiver) => receiver.Length > 0 && "aeio".Contains(char.ToLowerInvariant(receiver[0])) ? "An " + receiver : "A " + receiver;

    /// <summary>Whether the receiver already answers <c>->name()</c>: a declared type's own methods or a map's; otherwise the module's methods for the receiver, for any value, or for a string when the receiver is a semantic subtype.</summary>
    private static bool HasBuiltIn(Module module, string receiver, RecordType declared, string name)
    {
        // Records fall back to map methods at dispatch, so a map method with the same name also
        // needs `override`.
        if (declared != null)
            return declared.OwnMethods.ContainsKey(name) || module.Methods.ContainsKey("map:" + name) || module.Methods.ContainsKey("any:" + name);

        return module.Methods.ContainsKey(receiver + ":" + name)
            || module.Methods.ContainsKey("any:" + name)
            // A semantic subtype answers its family's string methods.
            || SemanticTypes.IsSemantic(receiver) && KType.AcceptsMethod("string", name, receiver, null)
                && module.Methods.ContainsKey("string:" + name);
    }

    private static IEnumerable<string> KnownTypes(Interpreter interpreter)
        => BuiltInTypes
            .Concat(interpreter.Packages.LoadAll().SelectMany(p => p.Methods).Select(m => m.Receiver))
            .Where(r => r != "any")
            .Distinct();

    private static bool IsKnownType(Interpreter interpreter, string receiver)
        => KnownTypes(interpreter).Contains(receiver);

    /// <summary>
    /// Copy an imported file's extensions (declared transitively) into the importing module, unless the
    /// importing module declared its own method under the same key — nearest wins. Called from
    /// <c>import</c> when it pulls a file into the program.
    /// </summary>
    public static void Import(Module into, Module from)
    {
        foreach (KeyValuePair<string, ExtensionMethod> item in from.Extensions)
            if (!into.Extensions.TryGetValue(item.Key, out ExtensionMethod own) || !ReferenceEquals(own.Module, into))
                into.Extensions[item.Key] = item.Value;
    }

    /// <summary>Try the extension methods for the runtime value <paramref name="target"/> on <paramref name="module"/> (a record's own type, then <c>map</c> for records; the value's type for built-ins, then <c>number</c> for a numeric string).</summary>
    public static bool TryFind(object target, string name, Module module, out ExtensionMethod method)
    {
        method = null;
        // Nothing registered here or in the project set, so no lookup is needed.
        if (module == null || target == null || module.Extensions.Count == 0 && (module.ProjectExtensions == null || module.ProjectExtensions.Modules.Count == 0))
            return false;

        // Receivers come most specific first and the first hit wins. A record's own type is tried
        // before map, and a numeric string's string type before number.
        foreach (string receiver in ReceiversOf(target))
        {
                string key = receiver + ":" + name;

                if (module.Extensions.TryGetValue(key, out method))
                    return true;

                // Fallback for this receiver: the first file in the set that declared the key
                // itself. It is tried before moving on to the next, less specific receiver.
                if (module.ProjectExtensions != null
                    && module.ProjectExtensions.Modules.FirstOrDefault(m => m.Extensions.TryGetValue(key, out ExtensionMethod e) && ReferenceEquals(e.Module, m))?.Extensions[key] is ExtensionMethod ext)
                {
                    method = ext;
                    return true;
                }
            }

        // A failed TryGetValue leaves `method` at its default, and a miss must return null.
        method = null;
        return false;
    }

    /// <summary>How the target's type reads, most specific first, as an extension key component: a record's type, then <c>map</c>; a numeric string also <c>number</c>.</summary>
    private static IEnumerable<string> ReceiversOf(object target)
    {
        if (target is Record record)
        {
            yield return record.Type.Name;
            yield return "map";
            // A record never reaches Values.TypeOf, so it only matches its own type and map.
            yield break;
        }

        yield return Values.TypeOf(target);

        // A numeric string also answers a number's methods.
        if (target is string text && Values.TryNumber(text, out _))
            yield return "number";
    }

    /// <summary>Run an extension method the way a method on its type runs: the closure as the call's scope with <c>this</c> bound, then <c>->name(...)</c> like any method.</summary>
    public static object Call(Interpreter interpreter, ExtensionMethod method, object target, List<object> args, Dictionary<string, object> named, Scope scope, Module caller)
    {
        // A fresh child of the closure per call, so `this` is bound to this target only and
        // doesn't leak into the closure or other calls.
        Scope each = method.Closure.Child();
        each.Declare("this", target, false);
        // The fn is declared into the child scope and read back by name, so it runs as a normal
        // callable that sees `this`.
        interpreter.DeclareFunction(method.Element, each, method.Module, null, null);
        each.TryGet(method.Name, out object declared);
        return interpreter.Call((ICallable)declared, args, named, scope, caller);
    }
}

using System.Numerics;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

/// <summary>
/// What a native gets when it is called: its evaluated arguments, the written arguments (which decide which parameters were
/// given), the interpreter, and a way to call back into Ksc. Strictness is the default: a native that does not test <see cref="Has"/>
/// fails loudly on an omitted argument instead of receiving null and misbehaving.
/// </summary>
public sealed class CallContext
{
    /// <summary>
    /// One shared empty map stands in for absent named arguments, so Named is never null and
    /// lookups need no null test.
    /// </summary>
    static readonly IReadOnlyDictionary<string, object?> NoNamed = new Dictionary<string, object?>();

    /// <summary>Describes a native call.</summary>
    public CallContext(Interpreter interpreter, string name, IReadOnlyList<object?> args,
        IReadOnlyDictionary<string, object?>? named = null, Scope? scope = null, Module? module = null, bool isMethod = false,
        IReadOnlyCollection<int>? skipped = null)
    {
        // With no list given, every position inside Args counts as present.
        this.Skipped = skipped ?? Array.Empty<int>();
        Interpreter = interpreter;
        Name = name;
        // Args is never null after this, so Count, Has and Arg can index it without a null check.
        Args = args ?? Array.Empty<object?>();
        Named = named ?? NoNamed;
        Scope = scope;
        Module = module;
        IsMethod = isMethod;
    }

    /// <summary>The running interpreter.</summary>
    public Interpreter Interpreter { get; }

    /// <summary>The host the interpreter runs under.</summary>
    public KScriptHost Host => Interpreter.Host;

    /// <summary>The receiver, for a method call: the value it was called on.</summary>
    public object? Target { get; init; }

    /// <summary>Whether the function was called with a receiver.</summary>
    public bool IsMethod { get; }

    /// <summary>The function's name as the script wrote it.</summary>
    public string Name { get; }

    /// <summary>The evaluated positional arguments.</summary>
    public IReadOnlyList<object?> Args { get; }

    /// <summary>The evaluated named arguments.</summary>
    public IReadOnlyDictionary<string, object?> Named { get; }

    /// <summary>The lexical scope of the call site; passed to native arguments that capture it.</summary>
    public Scope? Scope { get; }

    /// <summary>The module of the call site; passed to native arguments that capture it.</summary>
    public Module? Module { get; }

    /// <summary>The parameters the call left to their declared default, by index: a native declaration binds positionally and
    /// so has no other way to say a parameter was never given.</summary>
    public IReadOnlyCollection<int> Skipped { get; }

    /// <summary>The number of arguments that were given.</summary>
    public int Count => Args.Count;

    /// <summary>The names a native declares for its parameters, used to name a missing one in messages.</summary>
    public IReadOnlyList<string>? ParameterNames { get; init; }

    /// <summary>The call as the syntax tree saw it, when the interpreter supplied one.</summary>
    public CallSite? Site { get; internal set; }

    /// <summary>The argument at a position, or null when that parameter was not given.</summary>
    public object? Arg(int i) => i < Args.Count ? Args[i] : null;

    /// <summary>The argument at a position, falling back to the one bound by the declared name.</summary>
    public object? Arg(int i, string name) => Has(i) ? Args[i] : Named.TryGetValue(name, out var v) ? v : null;

    /// <summary>Whether a positional argument was given and was not omitted: <see cref="Skipped"/> holds the ones a call listed
    /// to take their declared default, which read as null here as well and only this separates from a real null.</summary>
    public bool Has(int i) => i < Args.Count && !Skipped.Contains(i);

    /// <summary>Whether the parameter was given at all, positionally or by its declared name.</summary>
    public bool Has(int i, string name) => Has(i) || Named.ContainsKey(name);

    /// <summary>The argument as text, with <c>null</c> rendered as an empty string.</summary>
    public string Str(int i) => Values.ToStr(Arg(i));

    /// <summary>The argument as text, or the fallback when it was not given.</summary>
    public string Str(int i, string fallback) => Has(i) ? Values.ToStr(Arg(i)) : fallback;

    /// <summary>The argument as a number; throws naming the call when it is not one.</summary>
    public double Num(int i) => Values.ToNumber(Need(i), $"Argument {i + 1} of {Display}");

    /// <summary>The argument as a number, falling back to the given default when it was not given.</summary>
    public double Num(int i, double fallback) => Has(i) && Arg(i) != null ? Values.ToNumber(Arg(i), $"Argument {i + 1} of {Display}") : fallback;

    /// <summary>The argument as an integer; throws for one too large to hold as one, saying the range it must fit in.</summary>
    public int Int(int i)
    {
        // Truncate rounds toward zero, so 2.9 becomes 2 and -2.9 becomes -2, before the range
        // test.
        var n = Math.Truncate(Num(i));
        // NaN fails every comparison, so it needs its own test, and infinities fall outside the
        // range. For example, 3e9 is past 2147483647 and throws.
        if (double.IsNaN(n) || n < int.MinValue || n > int.MaxValue)
            throw Error($"Argument {i + 1} of {Display} is too large: it must be a whole number between {int.MinValue} and {int.MaxValue}, but got {Values.FormatNumber(n)}.", "Argument");

        // The value is whole and inside the int range here, so the cast keeps it exactly.
        return (int)n;
    }

    /// <summary>A value as a whole number of any size; throws naming what it is when it is not one.</summary>
    public BigInteger WholeNumber(object? value, string what) => WholeNumbers.TryWhole(value, out var whole) ? whole
        : throw Error($"{Display}: {what} must be a whole number, but got {Values.Describe(value)}.", "Argument");

    /// <summary>The argument as an integer, falling back when it was not given.</summary>
    public int Int(int i, int fallback) => Has(i) && Arg(i) != null ? Int(i) : fallback;

    /// <summary>The argument under Ksc truthiness.</summary>
    public bool Bool(int i, bool fallback = false) => Has(i) ? Values.Truthy(Arg(i)) : fallback;

    /// <summary>The argument as a function value; throws naming the call when it is not one.</summary>
    public ICallable Fn(int i)
    {
        // Need runs first, so an omitted or skipped argument is reported as missing rather than as
        // the wrong type. The test is made on the unwrapped value.
        if (Values.Unwrap(Need(i)) is not ICallable fn)
            throw Error($"{Display} needs a function like fn(x) => ... as argument {i + 1}, but got {Values.Describe(Arg(i))}.");

        return fn;
    }

    /// <summary>The argument as a list; throws naming the call when it is not one.</summary>
    public List<object?> List(int i)
    {
        // As with Fn, a missing argument is reported before a wrong type.
        if (Values.Unwrap(Need(i)) is not List<object?> list)
            throw Error($"{Display} needs a list as argument {i + 1}, but got {Values.Describe(Arg(i))}.");

        return list;
    }

    /// <summary>The argument as a map; throws naming the call when it is not one.</summary>
    public Dictionary<string, object?> Map(int i)
    {
        // As with Fn, a missing argument is reported before a wrong type.
        if (Values.Unwrap(Need(i)) is not Dictionary<string, object?> map)
            throw Error($"{Display} needs a map as argument {i + 1}, but got {Values.Describe(Arg(i))}.");

        return map;
    }

    /// <summary>The argument at a position, throwing when it was not given or was left to its default.</summary>
    public object? Need(int i)
    {
        // If only one argument was given, Need(2) reports "needs at least 3 arguments". The plural
        // is dropped only for index 0.
        if (i >= Args.Count) throw Error($"{Display} needs at least {i + 1} argument{(i == 0 ? string.Empty : "s")}.", "Argument");
        // A skipped index lies inside Args but holds no given value. It is named by its declared
        // parameter when ParameterNames reaches that far, and otherwise by its position.
        if (Skipped.Contains(i))
            throw Error($"{Display} needs a value for {(ParameterNames != null && i < ParameterNames.Count ? "'" + ParameterNames[i] + "'" : $"argument {i + 1}")}.", "Argument");

        return Args[i];
    }

    /// <summary>A user function, or any callable, invoked with the given arguments in the call's scope and module.</summary>
    public object? Call(ICallable fn, params object?[] args) => Interpreter.Call(fn, args, null, Scope, Module);

    /// <summary>An error of the given type, for a native to throw; a thrown one can be caught by written catch clauses.</summary>
    public KScriptException Error(Wording message, string type = "Error") => new(message, type);

    /// <summary>The call, as the native names it; a method with its receiver when it has one.</summary>
    public string Display => IsMethod ? "->" + Name + "()" : "@" + Name + "()";
}

using System.Text.RegularExpressions;
using KScript.Runtime;
using KScript.Runtime.Debugging;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Debugging;

/// <summary>
/// The variables a paused script shows, as groups an editor fetches by reference.
/// </summary>
public sealed class DebugVariables
{
    public const int MaxChildren = 500;

    private static readonly Regex BareName = new(@"^\$?([A-Za-z_][A-Za-z0-9_]*)$", RegexOptions.Compiled);

    private readonly object gate = new();
    private readonly Dictionary<int, Func<IReadOnlyList<DebugVariable>>> children = new();

    internal void Clear()
    {
        lock (gate) children.Clear();
    }

    /// <summary>The groups of variable a frame can see, innermost first. The script's built-ins come alone,
    /// after its own globals.</summary>
    public IReadOnlyList<(string Name, int Reference)> ScopesOf(DebugFrame frame)
    {
        if (frame.Scope is not { } innermost) return Array.Empty<(string, int)>();

        var globals = frame.Module.Globals;
        var builtIn = new HashSet<string>(frame.Module.PackageVariableNames, StringComparer.Ordinal);
        var scopes = new List<(string, int)>();

        if (!ReferenceEquals(innermost, globals))
        {
            // At the top level the innermost scope is the globals themselves, so there is no
            // Locals group.
            scopes.Add(("Locals", Remembered(() => Locals(innermost, globals))));
        }

        if (globals is not null)
        {
            // User functions and declared types are left out of Globals. So are the built-ins,
            // which get their own group below.
            scopes.Add(("Globals", Remembered(() => Rows(globals.OwnVariables.Where(v =>
                !builtIn.Contains(v.Key) && v.Value is not UserFunction and not IDeclaredType)))));

            if (globals.OwnVariables.Any(v => builtIn.Contains(v.Key)))
            {
                scopes.Add(("Built-in", Remembered(
                    () => Rows(globals.OwnVariables.Where(v => builtIn.Contains(v.Key))))));
            }
        }

        return scopes;
    }

    /// <summary>The variables a group reference shows. A reference that isn't known gives none.</summary>
    public IReadOnlyList<DebugVariable> Get(int reference)
    {
        Func<IReadOnlyList<DebugVariable>>? rows;
        lock (gate)
        {
            // The rows are built after the lock is let go. Building them calls Remembered, which
            // takes the lock again for each child.
            if (!children.TryGetValue(reference, out rows)) return Array.Empty<DebugVariable>();
        }

        return rows();
    }

    /// <summary>Evaluates an expression in a frame. A bare name found in the frame's scope is that variable.</summary>
    public static object? Evaluate(Interpreter interpreter, DebugFrame frame, string expression)
    {
        string text = expression.Trim();
        if (frame.Scope is not { } scope)
        {
            throw new KScriptException("The script hasn't started this function yet.", "Name");
        }

        // A leading $ is dropped before the lookup, so "$total" reads the variable total. Anything
        // else, or a name the scope lacks, goes to the interpreter.
        if (BareName.Match(text) is { Success: true } bare &&
            scope.TryGet(bare.Groups[1].Value, out object? value)
        )
        {
            return value;
        }

        return interpreter.EvaluateText(DecodedText.Plain(text, 0), scope, frame.Module);
    }

    /// <summary>
    /// Fills the <c>{name}</c> places of a message, looking each one up through <see cref="Evaluate"/>.
    /// </summary>
    public static string FillIn(Interpreter interpreter, DebugFrame frame, string message) =>
        Regex.Replace(message, @"\{([^{}]+)\}", m => Values.ToStr(Evaluate(interpreter, frame, m.Groups[1].Value)));

    /// <summary>One variable as the variables view shows it.</summary>
    public DebugVariable Row(string name, object? value) =>
        new(name, Preview(value), TypeName(value), ReferenceFor(value));

    /// <summary>The name a variable's type has when it's a structured value, so it shows as one.</summary>
    public static string TypeName(object? value) =>
        Values.Unwrap(value) is Record record ? record.Type.Name : Values.TypeOf(value);

    private IReadOnlyList<DebugVariable> Locals(Scope scope, Scope globals)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var variables = new List<KeyValuePair<string, object?>>();
        // Walks out from the innermost scope and stops at the globals. The first name seen wins,
        // so an inner variable hides an outer one of the same name.
        for (Scope? level = scope; level is not null && level != globals; level = level.Parent)
        {
            foreach (KeyValuePair<string, object?> variable in level.OwnVariables)
            {
                if (seen.Add(variable.Key)) variables.Add(variable);
            }
        }

        return Rows(variables);
    }

    private IReadOnlyList<DebugVariable> Rows(IEnumerable<KeyValuePair<string, object?>> variables) =>
        variables.Select(v => Row('$' + v.Key, v.Value)).ToList();

    private int Remembered(Func<IReadOnlyList<DebugVariable>> rows)
    {
        lock (gate)
        {
            // References count up from 1 so that 0 can mean "no children". Clear is the only
            // removal, so a number is never handed out twice between clears.
            int reference = children.Count + 1;
            children[reference] = rows;
            return reference;
        }
    }

    private int ReferenceFor(object? value)
    {
        object? unwrapped = Values.Unwrap(value);
        // Only non-empty lists and maps get a reference. Their rows are built when the editor
        // fetches them, not now, and stop at MaxChildren items.
        return unwrapped switch
        {
            List<object?> items when items.Count > 0 => Remembered(() => items.Take(MaxChildren)
                .Select((item, i) => Row($"[{i}]", item)).ToList()),
            Dictionary<string, object?> map when map.Count > 0 => Remembered(() => map.Take(MaxChildren)
                .Select(entry => Row(entry.Key, entry.Value)).ToList()),
            _ => 0,
        };
    }

    /// <summary>One line of what a value is, whatever it has under it, without laying the whole of it out.</summary>
    public static string Preview(object? value, int depth = 0)
    {
        object? unwrapped = Values.Unwrap(value);
        // A string keeps its first 200 characters and shows line breaks as \n. A top-level list
        // shows its first five items, so seven items end in ", … (7 items)". A list nested in
        // another shows only its count, as "[…7]".
        return unwrapped switch
        {
            null => "null",
            string s => "'" + (s.Length > 200 ? s[..200] + "…" : s).Replace("\n", @"\n", StringComparison.Ordinal) + "'",
            List<object?> list => depth > 0 ? $"[…{list.Count}]" :
                "[" + string.Join(", ", list.Take(5).Select(item => Preview(item, depth + 1))) +
                (list.Count > 5 ? $", … ({list.Count} items)" : string.Empty) + "]",
            Record record => record.Type.Name + " " + Fields(record, depth),
            Dictionary<string, object?> map => Fields(map, depth),
            UserFunction function => $"fn {function.Name}({string.Join(", ",
                function.Parameters.Select(p => p.Name))})",
            ICallable callable => callable.ToString()!,
            _ => Values.ToStr(unwrapped),
        };
    }

    private static string Fields(Dictionary<string, object?> map, int depth)
    {
        if (map.Count == 0) return "{}";
        // A map below the top level collapses to {…}, so a preview stays on one line however deep
        // the nesting goes.
        if (depth > 0) return "{…}";

        return "{ " + string.Join(", ", map.Take(5).Select(entry =>
            entry.Key + ": " + Preview(entry.Value, depth + 1))) + (map.Count > 5 ? ", …" : string.Empty) + " }";
    }
}

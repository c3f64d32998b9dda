using KScript.Syntax;
using KScript.Syntax.Text;

using System.Collections;

namespace KScript.Runtime;

/// <summary>
/// A scope is one link in a chain walked toward the root; the nearest scope that holds a name
/// answers for it, and outer scopes are never consulted past it.
/// </summary>
public sealed class Scope
{
    /// <summary>
    /// Null until the first const declaration, so most scopes never allocate it; readers must treat
    /// null as "nothing here is const".
    /// </summary>
    private HashSet<string>? constants;
    private Dictionary<string, string>? types;
    /// <summary>
    /// The parent's pattern scope that visiblePatterns was built on; a different instance from the
    /// parent means the cache is stale.
    /// </summary>
    private PatternLiteralScope? inheritedPatterns;
    private PatternLiteralScope? visiblePatterns;

    // An object's field is a binding to its Record, not a copy: reading it asks the record, and
    // assigning routes through the record's own field check.
    internal void BindField(Record record, string field, Interpreter interpreter) =>
        Declare(field, new FieldBinding(record, field, interpreter), isConst: false);

    /// <summary>
    /// Stored in vars in place of the field's value, so every reader of vars must unwrap it or
    /// refuse it.
    /// </summary>
    private sealed record FieldBinding(Record Record, string Name, Interpreter Interpreter)
    {
        internal object Value => Record.Get(Name);

        internal void Set(object value) => Record.Set(Interpreter, Name, value);
    }

    /// <summary>
    /// Depth counts parents from the call-site scope to the scope that held the function; Version
    /// is that scope's counter when it was found.
    /// </summary>
    internal sealed record FunctionSeen(int Depth, ScopeVariables Vars, long Version, UserFunction Function);

    private readonly ScopeVariables vars = new();

    /// <summary>Creates a new scope, optionally nested inside a parent scope.</summary>
    public Scope(Scope? parent = null) =>
        Parent = parent;

    /// <summary>The enclosing scope, or null for the top-level/global scope.</summary>
    public Scope? Parent { get; }

    /// <summary>
    /// The in-flight refined type behind the current <c>Refined.Normalize</c>: while one is set, this
    /// scope stands for the value being built, so its own methods resolve the way they would on the
    /// finished refined instance.
    /// </summary>
    internal (RefinedType Type, object Value)? Normalizing { get; init; }

    /// <summary>Creates a new child scope whose lookups fall back to this one.</summary>
    public Scope Child() => new(this);

    /// <summary>The outermost (global) scope reachable from this one.</summary>
    public Scope Root
    {
        get
        {
            Scope scope = this;
            while (scope.Parent is not null)
                scope = scope.Parent;
            return scope;
        }
    }

    /// <summary>Reads a name, searching this scope and then its parents; false if undefined.</summary>
    public bool TryGet(string name, out object? value) => TryGet(name, out value, includeMethods: false);

    /// <summary>
    /// Within one scope a normalizing method wins over a variable of the same name, because it is
    /// checked first.
    /// </summary>
    internal bool TryGet(string name, out object? value, bool includeMethods)
    {
        for (Scope? scope = this; scope is not null; scope = scope.Parent)
        {
            // Methods are part of the one lookup rather than a second pass, so a binding in a
            // nearer scope still comes first.
            if (includeMethods && scope.Normalizing is (var type, var value0) &&
                type.TryFindMethod(name, out var method, out var element))
            {
                value = method.Module.Interpreter.BindRefinedMethod(value0, method, element, type);
                return true;
            }

            if (scope.vars.TryGetValue(name, out value))
            {
                // An object's field lives in its record: reading it returns whatever the record holds now.
                if (value is FieldBinding binding)
                    value = binding.Value;
                return true;
            }
        }
        value = null;
        return false;
    }

    /// <summary>True when the name is defined here or in any enclosing scope.</summary>
    public bool Has(string name) =>
        TryGet(name, out _);

    /// <summary>
    /// Same answer as re-resolving <paramref name="name"/> at a call site whose scope is
    /// <paramref name="seen"/> levels above this one, or null when the answer might have changed:
    /// a closer binding appeared, a tracked scope was cleared, or the name is no longer a function.
    /// </summary>
    internal UserFunction? SeenFunction(string name, FunctionSeen seen)
    {
        // Every scope below the holder must still lack the name and not be normalizing, or a
        // nearer answer could now exist. With Depth 2, the call-site scope and its parent are
        // checked, and the grandparent is compared.
        Scope? scope = this;
        for (int remaining = seen.Depth; remaining > 0; remaining--)
        {
            if (scope.Normalizing is not null || scope.vars.ContainsKey(name))
                return null;
            scope = scope.Parent;
            if (scope is null)
                return null;
        }
        // Adding other names leaves Version alone; only an overwrite of a function, a clear or a
        // fill changes it.
        return ReferenceEquals(scope.vars, seen.Vars) && scope.vars.Version == seen.Version
            ? seen.Function
            : null;
    }

    /// <summary>
    /// Where this scope walk found a function bound to <paramref name="name"/>, packaged for
    /// <see cref="SeenFunction"/>; null when nothing was found, the name is not a function, or a
    /// scope on the way is normalizing.
    /// </summary>
    internal FunctionSeen? SeeFunction(string name)
    {
        int depth = 0;
        Scope? scope = this;
        while (scope is not null)
        {
            if (scope.Normalizing is not null)
                return null;
            // Read before the lookup, so a write racing with it leaves a stale version, and the
            // cached entry is rejected rather than trusted.
            long version = scope.vars.Version;
            if (scope.vars.TryGetValue(name, out var value))
                return value is UserFunction function
                    ? new FunctionSeen(depth, scope.vars, version, function)
                    : null;
            scope = scope.Parent;
            depth++;
        }
        return null;
    }

    /// <summary>True when the name is defined directly in this scope (not a parent).</summary>
    public bool HasOwn(string name) =>
        vars.ContainsKey(name);

    /// <summary>
    /// A field binding reports false even though the name exists, so the binding object never
    /// leaves as a plain value and the caller takes the path that reads the record.
    /// </summary>
    internal bool TryGetOwnPlain(string name, ref int hint, out object? value)
    {
        if (!vars.TryGetValueAt(name, ref hint, out value))
            return false;
        if (value is FieldBinding)
        {
            return false;
        }
        return true;
    }

    internal bool HasOwnPlain(string name)
        => vars.TryGetValue(name, out var value) && value is not FieldBinding;

    /// Defines a name in this scope, optionally as a constant that can't be reassigned.
    public void Declare(string name, object? value, bool isConst = false) =>
        Declare(name, value, isConst, null);

    /// Defines a name in this scope recording its declared type for literal element checks.
    public void Declare(string name, object? value, bool isConst, string? type)
    {
        // The lock on vars also guards constants and types, so all three change together.
        lock (vars)
        {
            // A const name can't be redeclared even in its own scope; a non-const name is simply
            // overwritten.
            if (constants is not null && constants.Contains(name))
                throw new KScriptException($"${name} is const and can't be declared again.", "Const");

            if (isConst)
                (constants ??= new(StringComparer.Ordinal)).Add(name);

            SetValue(name, value);

            // Redeclaring without a type drops the old annotation, so it can't apply to the new
            // value.
            if (type is not null)
                (types ??= new(StringComparer.Ordinal))[name] = type;
            else
                types?.Remove(name);
        }
    }

    internal void DeclareFresh(string[] names, object?[] values)
    {
        // The fill skips SetValue, the const check and the type bookkeeping, so it is allowed only
        // while none of those exist. It also succeeds only on an empty scope with 1 to 8 names.
        // The arrays are adopted rather than copied, and later overwrites write into them.
        if (constants is null && types is null && visiblePatterns is null &&
            vars.TryFill(names, values))
            return;
        for (int index = 0; index < names.Length; index++)
            Declare(names[index], values[index]);
    }

    /// <summary>
    /// Replaces every binding here with source's, not a merge. Clear bumps Version, so function
    /// lookups cached against this scope stop matching.
    /// </summary>
    internal void TakeVariables(Scope source)
    {
        if (ReferenceEquals(source, this))
            return;

        lock (vars)
        {
            lock (source.vars)
            {
                vars.Clear();
                constants = source.constants is null ? null : new(source.constants, StringComparer.Ordinal);
                // Field bindings are copied as the same binding object, so a field still writes
                // through to its record from either scope.
                foreach (var entry in source.vars)
                    vars[entry.Key] = entry.Value;
                types = source.types is null ? null : new(source.types, StringComparer.Ordinal);
                // Rebuilt on the next PatternTypes call from the new bindings.
                visiblePatterns = null;
            }
        }
    }

    /// <summary>The declared type annotation of a name, or null when it has none.</summary>
    public string? DeclaredType(string name)
    {
        // The nearest scope defining the name decides, even when it has no annotation; an outer
        // annotation never shows through a shadowing declaration.
        for (Scope? scope = this; scope is not null; scope = scope.Parent)
        {
            lock (scope.vars)
                if (scope.vars.ContainsKey(name))
                    return scope.types is not null && scope.types.TryGetValue(name, out var type) ? type : null;
        }
        return null;
    }

    /// Reassigns a name in the nearest enclosing scope that defines it, throwing if undefined or const.
    public void Assign(string name, object? value)
    {
        for (Scope? scope = this; scope is not null; scope = scope.Parent)
        {
            lock (scope.vars)
            {
                if (!scope.vars.TryGetValue(name, out var existing))
                    continue;

                // Only the scope that holds the name is checked; a same-named const further out
                // doesn't make this binding const.
                if (scope.constants is not null && scope.constants.Contains(name))
                    throw new KScriptException($"${name} is const, so it can't be changed.", "Const");

                // An object's field being rewritten is really a write into its record: the
                // record's class decides whether that value is allowed.
                if (existing is FieldBinding binding)
                    binding.Set(value);
                else
                    scope.SetValue(name, value);

                return;
            }
        }

        // Built only on this failure path: suggestions cost nothing when the name resolves.
        var match = Spelling.Closest(name, Names());

        throw new KScriptException(
            $"${name} is not defined, so it can't be set. Declare it first with <let name=\"{name}\" value=\"...\" />." +
            (match is not null ? $" Did you mean ${match}?" : string.Empty), "Name");
    }

    internal bool TryAssignPlain(string name, object? value)
    {
        for (Scope? scope = this; scope is not null; scope = scope.Parent)
        {
            // An unlocked pre-check that skips the lock for scopes without the name; it is
            // repeated under the lock.
            if (!scope.vars.ContainsKey(name))
                continue;

            lock (scope.vars)
            {
                // If the name vanished or is a field, the answer is false rather than moving
                // outward, which leaves the decision to Assign.
                if (!scope.vars.TryGetValue(name, out var existing) || existing is FieldBinding)
                    return false;
                if (scope.constants is not null && scope.constants.Contains(name))
                    return false;
                // A typed name needs its type checked, which this path doesn't do, so it is
                // refused and goes to Assign.
                if (scope.types is not null && scope.types.ContainsKey(name))
                    return false;

                scope.SetValue(name, value);
                return true;
            }
        }
        return false;
    }

    /// <summary>True when the name is defined here or in any enclosing scope and declared const.</summary>
    public bool IsConst(string name)
    {
        for (Scope? scope = this; scope is not null; scope = scope.Parent)
        {
            if (!scope.vars.ContainsKey(name))
                continue;

            // No constants set means no name in that scope is const, so no lock is needed; this
            // scope decides the answer either way.
            if (Volatile.Read(in scope.constants) is null)
                return false;

            lock (scope.vars)
            {
                if (scope.vars.ContainsKey(name))
                    return scope.constants is not null && scope.constants.Contains(name);
            }
        }
        return false;
    }

    private void SetValue(string name, object? value)
    {
        // Must run before the store below, since it reads the value being replaced. Binding a
        // refined type under its own name, or replacing one, or touching a known pattern name
        // drops the cache.
        if (visiblePatterns is not null &&
            (visiblePatterns.Contains(name) ||
             value is RefinedType refined && refined.Name == name ||
             vars.TryGetValue(name, out var existing) &&
             existing is RefinedType existingRefined && existingRefined.Name == name))
        {
            visiblePatterns = null;
        }
        vars[name] = value;
    }

    internal PatternLiteralScope PatternTypes()
    {
        // Computed before taking this scope's lock, so a child's lock is never held while parent
        // scopes take theirs.
        var inherited = Parent?.PatternTypes() ?? PatternLiteralScope.Empty;
        lock (vars)
        {
            // A change anywhere up the chain gives the parent a new instance, which forces a
            // rebuild here too.
            if (visiblePatterns is null || !ReferenceEquals(inheritedPatterns, inherited))
            {
                inheritedPatterns = inherited;
                visiblePatterns = inherited.With(vars);
            }
            return visiblePatterns;
        }
    }

    /// <summary>The variables defined directly in this scope (not in parents), in declaration order.</summary>
    /// <remarks>
    /// Names containing a space are internal and left out; an object's field reports the value its
    /// record holds now.
    /// </remarks>
    public IReadOnlyList<KeyValuePair<string, object?>> OwnVariables
    {
        get
        {
            lock (vars)
                return vars.Where(entry => !entry.Key.Contains(' '))
                           .Select(entry => entry.Value is FieldBinding binding
                               ? new KeyValuePair<string, object?>(entry.Key, binding.Value)
                               : entry)
                           .ToList();
        }
    }

    /// <summary>All names visible from this scope (innermost first), used for suggestion hints.</summary>
    public IEnumerable<string> Names()
    {
        var seen = new HashSet<string>();
        for (Scope? scope = this; scope is not null; scope = scope.Parent)
        {
            List<string> keys;
            lock (scope.vars)
                keys = scope.vars.Keys.ToList();
            foreach (var key in keys)
                // Names containing a space are internal.
                if (!key.Contains(' ') && seen.Add(key))
                    yield return key;
        }
    }
}

internal sealed class ScopeVariables : IEnumerable<KeyValuePair<string, object?>>
{
    // 8 bindings in two arrays beat any per-scope hash table while a scope is that small,
    // which covers nearly all of them.
    private const int Small = 8;

    private sealed class Table
    {
        public readonly string[]? Names;
        public readonly object?[]? Values;
        public readonly int Count;
        public readonly Dictionary<string, object?>? Map;

        public Table(string[]? names, object?[]? values, int count, Dictionary<string, object?>? map)
        {
            Names = names;
            Values = values;
            Count = count;
            Map = map;
        }

        public static readonly Table Empty = new(null, null, 0, null);
    }

    /// <summary>
    /// Bumped only on an overwrite of a UserFunction, on Clear and on TryFill; cached function
    /// lookups compare it.
    /// </summary>
    internal long Version;

    // One immutable shape; a write builds its successor once, with a plain store to publish.
    // A reader takes the shape a single atomic load returns, so array and count never mix
    // across a write, and the owner's snapshot stays exactly as the last write left it: a
    // child scope is created right after its parameters are bound, and a closure spawned
    // while such a scope is still active, then declaring more locals, must neither see those
    // later bindings nor clip the names declared in the meantime.
    private Table table = Table.Empty;

    public int Count
    {
        get
        {
            var current = Volatile.Read(in table);
            return current.Map?.Count ?? current.Count;
        }
    }

    public bool TryGetValue(string name, out object? value)
    {
        var current = Volatile.Read(in table);
        if (current.Map is not null)
            return current.Map.TryGetValue(name, out value);

        var keys = current.Names!;
        for (int index = 0; index < current.Count; index++)
        {
            var key = keys[index];
            // Names from the same source are usually the same string instance, so the reference
            // test hits first and the length test rejects most misses cheaply.
            if (ReferenceEquals(key, name) || key.Length == name.Length && string.Equals(key, name, StringComparison.Ordinal))
            {
                value = current.Values![index];
                return true;
            }
        }
        value = null;
        return false;
    }

    public bool ContainsKey(string name) => TryGetValue(name, out _);

    public bool TryGetValueAt(string name, ref int hint, out object? value)
    {
        var current = Volatile.Read(in table);
        if (current.Map is null)
        {
            // Callers visit bindings in the same order every time they run, so next time
            // asks about the next binding first and pays nothing for the search.
            if ((uint)hint < (uint)current.Count && ReferenceEquals(current.Names![hint], name))
            {
                value = current.Values![hint];
                return true;
            }
            var keys = current.Names!;
            for (int index = 0; index < current.Count; index++)
            {
                var key = keys[index];
                if (ReferenceEquals(key, name) || key.Length == name.Length && string.Equals(key, name, StringComparison.Ordinal))
                {
                    hint = index;
                    value = current.Values![index];
                    return true;
                }
            }
            value = null;
            return false;
        }
        return current.Map.TryGetValue(name, out value);
    }

    public object? this[string name]
    {
        set
        {
            var current = table;

            if (current.Map is not null)
            {
                if (current.Map.TryGetValue(name, out var existing))
                {
                    if (existing is UserFunction)
                        Version++;
                    current.Map[name] = value;
                    return;
                }

                // A new name gets a new dictionary, published whole, so a reader mid-walk never
                // sees one being resized.
                var next = new Dictionary<string, object?>(current.Map, StringComparer.Ordinal)
                {
                    [name] = value
                };
                Volatile.Write(ref table, new Table(null, null, 0, next));
                return;
            }

            // Overwrites dominate; a function kept must be told the scope it sees changed.
            for (int index = 0; index < current.Count; index++)
                if (string.Equals(current.Names![index], name, StringComparison.Ordinal))
                {
                    if (current.Values![index] is UserFunction)
                        Version++;
                    // This writes into the shared array, so every snapshot that holds this name
                    // sees the new value.
                    current.Values[index] = value;
                    return;
                }

            // The ninth distinct name moves everything into a dictionary presized to 16.
            if (current.Count == Small)
            {
                var promoted = new Dictionary<string, object?>(Small * 2, StringComparer.Ordinal);
                for (int index = 0; index < current.Count; index++)
                    promoted[current.Names![index]] = current.Values![index];
                promoted[name] = value;
                Volatile.Write(ref table, new Table(null, null, 0, promoted));
                return;
            }

            var names = current.Names;
            var values = current.Values;
            // The first name gets 4 slots; at 4 names the arrays are copied and grown to 8, so
            // snapshots holding the old arrays keep their own.
            if (names is null)
            {
                names = new string[4];
                values = new object?[4];
            }
            else if (current.Count == names.Length)
            {
                names = names.AsSpan().ToArray();
                values = values!.AsSpan().ToArray();
                Array.Resize(ref names, Small);
                Array.Resize(ref values, Small);
            }

            // Spare capacity may be shared with older snapshots, but their smaller Count keeps
            // this slot hidden from them. A snapshot with Count 3 never reads index 3.
            names[current.Count] = name;
            values![current.Count] = value;
            Volatile.Write(ref table, new Table(names, values, current.Count + 1, null));
        }
    }

    public void Clear()
    {
        // A scope emptied and refilled is not the same scope; cached answers must not survive that.
        Version++;
        // The old arrays are left untouched, so snapshots taken before the clear keep their
        // bindings.
        Volatile.Write(ref table, Table.Empty);
    }

    public bool TryFill(string[] names, object?[] values)
    {
        if (table.Count != 0 || table.Map is not null || names.Length > Small || names.Length == 0)
            return false;
        // Filling is a fresh scope's first bindings; a closure made against its Empty snapshot must
        // not keep reading it once the scope has names of its own.
        Version++;
        Volatile.Write(ref table, new Table(names, values, names.Length, null));
        return true;
    }

    /// <summary>
    /// Built on the enumerator, so the keys come from one snapshot taken when the walk starts.
    /// </summary>
    public IEnumerable<string> Keys => this.Select(entry => entry.Key);

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator()
    {
        // One snapshot for the whole walk: a value bound while it runs publishes a whole new
        // shape rather than growing this one, so the pairs can't tear.
        var current = Volatile.Read(in table);
        if (current.Map is not null)
        {
            foreach (var entry in current.Map)
                yield return entry;
            yield break;
        }
        var keys = current.Names!;
        var values = current.Values!;
        for (int index = 0; index < current.Count; index++)
            yield return new KeyValuePair<string, object?>(keys[index], values[index]);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/*
 * Registers the script methods of the list and map types on a package builder; each registration
 * gives a name, parameter text, help text, a result type and a handler that receives the target
 * and a call context. List handlers that reshape data build a new list and leave the target as it
 * was, while each hands back the target itself. Callbacks run either through Apply with an item
 * and its index or through c.Call with fixed arguments. The helpers after each registration block
 * (flattening, plucking, index search, keyed extremes, key lists) are shared by several handlers.
 * Map handlers that change entries copy the dictionary first.
 */
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Runtime;

public sealed partial class CorePackage
{
    #region IxlaTra.Runtime.List

    /// <summary>
    /// Each p.Method call adds one list method; passing TYPE as the result type marks methods that
    /// yield a list.
    /// </summary>
    private static void RegisterListMethods(KScriptPackage.PackageBuilder p)
    {
        var TYPE = "list";
        p.Method(TYPE, "count", "", "The number of items.", "number", ListCount);
        p.Method(TYPE, "count_of", "match", "Counts items for which a function is true, or items equal to a value using ==.", "number",
            (t, c) =>
            {
                // Only the unwrapped value is tested for being callable; the equality branch
                // compares against the raw argument, so [1, 2, 1]->count_of(1) gives 2.
                var match = Values.Unwrap(c.Arg(0));
                return match is ICallable predicate
                    ? L(t).Where((x, i) => Values.Truthy(Apply(c, predicate, x, i))).Count()
                    : (double)L(t).Count(x => Values.LooseEquals(x, c.Arg(0)));
            });
        p.Method(TYPE, "is_empty", "", "True when the list has no items.", "bool", (t, c) => L(t).Count == 0);
        // An empty list and a list whose first item is null both give null here; last behaves the
        // same way.
        p.Method(TYPE, "first", "", "The first item, or null.", "any", (t, c) => L(t).Count > 0 ? L(t)[0] : null);
        p.Method(TYPE, "last", "", "The last item, or null.", "any",
            (t, c) => L(t).Count > 0 ? L(t)[^1] : null);
        p.Method(TYPE, "at", "index: number", "The item at an index; negative counts from the end.", "any",
            (t, c) =>
            {
                var items = L(t);
                var index = c.Int(0);
                // The end offset is added once: with 3 items, -1 becomes 2, while -4 becomes -1
                // and falls through to null instead of throwing.
                if (index < 0) index += items.Count;
                return index < 0 || index >= items.Count ? null : items[index];
            });
        p.Method(TYPE, "filter", "fn(item, index?)", "The items for which fn(item, index) is true.", TYPE,
            (t, c) => ListFilters.Where(L(t), (x, i) => Values.Truthy(Apply(c, c.Fn(0), x, i))));
        p.Method(TYPE, "reject", "fn(item, index?)", "The items for which fn is false.", TYPE,
            (t, c) => ListFilters.Where(L(t), (x, i) => !Values.Truthy(Apply(c, c.Fn(0), x, i))));
        p.Method(TYPE, "map", "fn(item, index?)", "A new list with fn(item, index) applied to each item.", TYPE,
            (t, c) => L(t).Select((x, i) => Apply(c, c.Fn(0), x, i)).ToList());
        // FlattenItem spreads only a list result, by one level; with fn giving [x, x], [1, 2]
        // becomes [1, 1, 2, 2], and a non-list result stays one item.
        p.Method(TYPE, "flat_map", "fn(item, index?)", "Maps each item, then spreads each result list by one level.", TYPE,
            (t, c) =>
            {
                var function = c.Fn(0);
                return L(t).SelectMany((item, index) => FlattenItem(Apply(c, function, item, index))).ToList();
            });
        p.Method(TYPE, "partition", "fn(item, index?)", "Returns [matching, remaining], testing each item once.", TYPE,
            (t, c) =>
            {
                var list = L(t);
                var fn = c.Fn(0);
                var matching = new List<object?>();
                var rest = new List<object?>();
                // Each item's fn runs exactly once and keeps its relative order in whichever part
                // it lands in.
                for (var i = 0; i < list.Count; i++)
                    (Values.Truthy(Apply(c, fn, list[i], i)) ? matching : rest).Add(list[i]);
                // An empty part keeps the element type of the list it came from.
                if (matching.Count == 0 || rest.Count == 0)
                {
                    var type = Shapes.ListElementType(list);
                    if (matching.Count == 0) ListFilters.RememberEmptyType(matching, type);
                    if (rest.Count == 0) ListFilters.RememberEmptyType(rest, type);
                }
                // The result is a two-item list with the matching part first.
                return new List<object?> { matching, rest };
            });
        // Pluck turns a BareWord key into its name, and the flag is set on the method info, as for
        // pick and omit.
        p.Method(TYPE, "pluck", "key: Self.fields|Self.fields[]", "One field from each item, or a map of the selected fields for each item when given a list of keys.", TYPE, Pluck)
            .Info.KeepsBareWords = true;
        p.Method(TYPE, "find", "fn(item, index?), last?: bool",
            "The first item for which fn(item, index) is true, or with last, the last one; null when none is.", "any",
            (t, c) => { var i = FindIndex(L(t), c, c.Fn(0), c.Bool(1)); return i >= 0 ? L(t)[i] : null; });
        p.Method(TYPE, "any", "fn(item, index?)?",
            "True when fn is true for any item (or, without fn, if the list isn't empty).", "bool",
            (t, c) => c.Has(0)
                ? L(t).Where((x, i) => Values.Truthy(Apply(c, c.Fn(0), x, i))).Any()
                : L(t).Count > 0);
        p.Method(TYPE, "all", "fn(item, index?)", "True when fn is true for every item.", "bool",
            (t, c) => L(t).Select((x, i) => Values.Truthy(Apply(c, c.Fn(0), x, i))).All(b => b));
        p.Method(TYPE, "each", "fn(item, index?)", "Calls fn for each item and returns the list.", TYPE,
            (t, c) =>
            {
                var items = L(t);
                for (var i = 0; i < items.Count; i++) Apply(c, c.Fn(0), items[i], i);
                // The target list itself is returned, not a copy.
                return items;
            }).Info.IgnoresCallbackResult = true;
        p.Method(TYPE, "reduce", "fn(total, item), initial?",
            "Combines the items into one value: fn(total, item) gives the next total from the last one and the " +
            "next item, starting from initial: [1, 2, 3]->reduce(fn(total, n) => $total + $n, 10) is 16. " +
            "Without initial, the first item is the first total, as ->scan() does; an empty list then gives null.",
            "any",
            (t, c) =>
            {
                // Tracing [1, 2, 3] with fn adding: with no initial, the first pass stores 1
                // without calling fn, then fn(1, 2) is 3 and fn(3, 3) is 6; with initial 10 the
                // total runs 11, 13, 16. An empty list gives initial, or null without it.
                var haveTotal = c.Has(1);
                object? total = haveTotal ? c.Arg(1) : null;
                foreach (var item in L(t))
                {
                    // reduce uses c.Call, so fn receives only the total and the item, never an
                    // index.
                    total = haveTotal ? c.Call(c.Fn(0), total, item) : item;
                    haveTotal = true;
                }

                return total;
            });
        p.Method(TYPE, "sort", "compare?: fn(a, b), by?: fn(item), order?: asc|desc",
            "A sorted copy: by: fn(item) gives the key to sort on, ->sort(by: .name), and order: desc puts the " +
            "largest first. A compare fn(a, b) gives negative, 0 or positive instead.",
            TYPE,
            (t, c) =>
            {
                var list = L(t).ToList();
                // The order text is compared case-insensitively and anything other than desc sorts
                // ascending.
                var descending = c.Str(2, "asc").Equals("desc", StringComparison.OrdinalIgnoreCase);
                // A null compare counts as absent, so a caller can pass null positionally and
                // still use by:.
                if (c.Has(0) && c.Arg(0) is not null)
                {
                    // Giving both a compare fn and by: is an Argument error rather than one
                    // silently winning.
                    if (c.Has(1) && c.Arg(1) is not null)
                        throw c.Error($"{c.Display} takes a compare fn or by:, not both.", "Argument");

                    var cmp = c.Fn(0);
                    // The compare result is turned into a number and reduced to its sign, so any
                    // magnitude works: 42 acts as 1.
                    var comparer = Comparer<object?>.Create((a, b) =>
                        Math.Sign(Values.ToNumber(c.Call(cmp, a, b), c.Display)));
                    // LINQ OrderBy is stable, so items the comparer calls equal keep their
                    // original order.
                    return (descending ? list.OrderByDescending(x => x, comparer) : list.OrderBy(x => x, comparer)).ToList();
                }

                if (c.Has(1) && c.Arg(1) is not null)
                {
                    // by: the key is worked out once per item, then the keys are compared.
                    var keyed = list.Select(x => (item: x, key: c.Call(c.Fn(1), x))).ToList();
                    return (descending
                            ? keyed.OrderByDescending(e => e.key, Values.Comparer("sort"))
                            : keyed.OrderBy(e => e.key, Values.Comparer("sort")))
                        .Select(e => e.item).ToList();
                }

                // With neither compare nor by:, items are compared directly with the shared sort
                // comparer.
                return (descending ? list.OrderByDescending(x => x, Values.Comparer("sort"))
                    : list.OrderBy(x => x, Values.Comparer("sort"))).ToList();
            });
        p.Method(TYPE, "max", "by?: fn(item)", "The largest item, or the item with the largest by: fn(item): ->max(by: .score).",
            "any", (t, c) => c.Has(0) && c.Arg(0) is not null ? ExtremeBy(t, c, true)
                : L(t).Count == 0 ? null : L(t).Aggregate((a, b) => Values.Compare(a, b, "max") >= 0 ? a : b));
        p.Method(TYPE, "min", "by?: fn(item)", "The smallest item, or the item with the smallest by: fn(item): ->min(by: .price).",
            "any", (t, c) => c.Has(0) && c.Arg(0) is not null ? ExtremeBy(t, c, false)
                : L(t).Count == 0 ? null : L(t).Aggregate((a, b) => Values.Compare(a, b, "min") <= 0 ? a : b));
        p.Method(TYPE, "sum", "fn(item)?", "The total of the items (or of fn for each item).", "number",
            (t, c) => Fold(L(t), c, "+", 0d));
        // The empty case returns null up front because Enumerable.Average throws on an empty
        // sequence.
        p.Method(TYPE, "average", "fn(item)?", "The mean of the items (or of fn for each item), or null when empty.", "number",
            (t, c) => L(t).Count == 0
                ? null
                : L(t).Average(x => Values.ToNumber(c.Has(0) ? c.Call(c.Fn(0), x) : x, c.Display)));
        p.Method(TYPE, "group_by", "fn(item)", "A map from fn's result to the items that gave it.", "map",
            (t, c) =>
            {
                var result = new Dictionary<string, object?>();
                foreach (var item in L(t))
                {
                    // Group keys are text from Values.ToStr, so results whose text forms match
                    // share one group.
                    var key = Values.ToStr(c.Call(c.Fn(0), item));
                    if (!result.TryGetValue(key, out var group))
                        result[key] = group = new List<object?>();
                    ((List<object?>)group!).Add(item);
                }
                return result;
            });
        p.Method(TYPE, "reverse", "", "A reversed copy.", TYPE,
            (t, c) =>
            {
                var list = L(t).ToList();
                list.Reverse();
                return list;
            });
        p.Method(TYPE, "join", "separator?", "The items joined into text (', ' by default).", "string",
            (t, c) => string.Join(c.Str(0, ", "), L(t).Select(Values.ToStr)));

        p.Method(TYPE, "contains", "item", "True when the list contains the item.", "bool",
            (t, c) => L(t).Any(x => Values.LooseEquals(x, c.Arg(0))));
        p.Method(TYPE, "index_of", "item, last?: bool",
            "The index of an item (compared with ==), or of the first item for which a fn(item, index) is true; " +
            "with last, the last one. -1 when there is none.",
            "number", (t, c) => (double)(Values.Unwrap(c.Arg(0)) is ICallable fn
                ? FindIndex(L(t), c, fn, c.Bool(1))
                : c.Bool(1)
                    ? L(t).FindLastIndex(x => Values.LooseEquals(x, c.Arg(0)))
                    : L(t).FindIndex(x => Values.LooseEquals(x, c.Arg(0)))));
        p.Method(TYPE, "slice", "start: number, end?: number",
            "The items from start up to (not including) end; negative positions count from the end.", TYPE,
            (t, c) =>
            {
                var items = L(t);
                // Both positions pass through Clamp with the count; end defaults to the count.
                var start = Clamp(c.Int(0), items.Count);
                // Math.Max keeps end from falling before start, so GetRange never gets a negative
                // length: start 3, end 1 gives an empty list.
                var end = Math.Max(start, Clamp(c.Int(1, items.Count), items.Count));
                return items.GetRange(start, end - start);
            });
        p.Method(TYPE, "take", "count: number", "The first count items.", TYPE,
            (t, c) => L(t).Take(c.Int(0)).ToList());
        p.Method(TYPE, "skip", "count: number", "All but the first count items.", TYPE,
            (t, c) => L(t).Skip(c.Int(0)).ToList());
        p.Method(TYPE, "unique", "by?: fn(item, index?)", "The list without duplicates, using strict equality (===), " +
            "or keeping the first item for each by: fn(item, index) key: ->unique(by: .email).", TYPE,
            (t, c) =>
            {
                var list = L(t);
                // A null by: argument is treated as no function, so items are compared themselves.
                var fn = c.Has(0) && c.Arg(0) is not null ? c.Fn(0) : null;
                var keys = new List<object?>();
                return ListFilters.Where(list, (item, index) =>
                {
                    var key = fn is null ? item : Apply(c, fn, item, index);
                    // Seen keys are kept in a list and searched linearly with strict equality, so
                    // the first item for each key is kept and later ones are dropped.
                    if (keys.Any(seen => Values.StrictEquals(seen, key))) return false;
                    keys.Add(key);
                    return true;
                });
            });

        p.Method(TYPE, "push", "items...", "A new list with items added to the end.", TYPE,
            (t, c) => L(t).Concat(c.Args).ToList());
        p.Method(TYPE, "prepend", "items...", "A new list with items added to the start.", TYPE,
            (t, c) => c.Args.Concat(L(t)).ToList());
        p.Method(TYPE, "insert", "index: number, item", "A new list with item inserted at index.", TYPE,
            (t, c) => { var list = L(t).ToList(); list.Insert(Clamp(c.Int(0), list.Count), c.Arg(1)); return list; });
        p.Method(TYPE, "pop", "", "A new list without its last item.", TYPE,
            (t, c) => L(t).Take(Math.Max(0, L(t).Count - 1)).ToList());
        p.Method(TYPE, "remove", "item", "A new list without any items equal to item.", TYPE,
            (t, c) => L(t).Where(x => !Values.LooseEquals(x, c.Arg(0))).ToList());
        p.Method(TYPE, "remove_at", "index: number", "A new list without the item at index.", TYPE,
            (t, c) =>
            {
                var list = L(t).ToList();
                var index = c.Int(0);
                // A negative index counts from the end once; an index still out of range returns
                // the unchanged copy without an error.
                if (index < 0) index += list.Count;
                if (index >= 0 && index < list.Count) list.RemoveAt(index);
                return list;
            });
        p.Method(TYPE, "flatten", "", "Lists inside the list are spread into it.", TYPE,
            (t, c) => L(t).SelectMany(FlattenItem).ToList());
        p.Method(TYPE, "chunk", "size: number", "The items in lists of size.", TYPE,
            (t, c) =>
            {
                // A size below 1 is raised to 1; the capacity is a ceiling division, so 5 items
                // with size 2 make 3 chunks, the last holding one item.
                var size = Math.Max(1, c.Int(0));
                var list = L(t);
                var chunks = new List<object?>((list.Count + size - 1) / size);
                for (var i = 0; i < list.Count; i += size) chunks.Add(list.GetRange(i, Math.Min(size, list.Count - i)));
                return chunks;
            });
        p.Method(TYPE, "zip", "other", "Pairs of items from both lists: [[a1, b1], [a2, b2]...].", TYPE,
            (t, c) => L(t).Zip(c.List(0), (a, b) => (object?)new List<object?> { a, b }).ToList());
        p.Method(TYPE, "to_map", "fn(item)", "A map with fn(item) as each item's key.", "map",
            (t, c) =>
            {
                var result = new Dictionary<string, object?>();
                // Later items whose key text matches an earlier one overwrite it in the map.
                foreach (var item in L(t)) result[Values.ToStr(c.Call(c.Fn(0), item))] = item;
                return result;
            });
    }

    /// <summary>
    /// The value is unwrapped only for the list test; a non-list item is yielded as originally
    /// passed, not unwrapped.
    /// </summary>
    private static IEnumerable<object?> FlattenItem(object? value) =>
        Values.Unwrap(value) is List<object?> inner ? inner : new object?[] { value };

    // pluck takes one key or a list of keys: one key gives each item's value for it, and a list gives
    // a copy of each item holding just those keys, like pick.
    private static object? Pluck(object target, CallContext call)
    {
        // A bare word contributes its name; any other key is converted to text.
        string KeyName(object? k) =>
            Values.Unwrap(k) is BareWord word ? word.Name : Values.ToStr(k);

        var key = Values.Unwrap(call.Need(0));

        if (key is List<object?> keys)
        {
            // Duplicate names are removed with ordinal comparison so each key is selected once.
            var names = keys.Select(KeyName)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // Items that are not maps after unwrapping become null, keeping the result the same
            // length as the target.
            return L(target).Select(item => Values.Unwrap(item) is Dictionary<string, object?> model
                ? SelectKeys(model, names, true)
                : (object?)null).ToList();
        }

        var field = KeyName(key);
        // With a single key, Values.Field reads that field from each item, with call.Display
        // identifying the method.
        return L(target).Select(item => Values.Field(item, field, call.Display)).ToList();
    }
    /// <summary>
    /// Scans backward when last is set, otherwise forward, stopping at the first item fn accepts;
    /// -1 means none did.
    /// </summary>
    private static int FindIndex(List<object?> list, CallContext c, ICallable fn, bool last)
    {
        if (last)
        {
            for (var i = list.Count - 1; i >= 0; i--)
                if (Values.Truthy(Apply(c, fn, list[i], i))) return i;
            return -1;
        }
        for (var i = 0; i < list.Count; i++)
            if (Values.Truthy(Apply(c, fn, list[i], i))) return i;
        return -1;
    }

    /// <summary>max/min with by:: the item with the largest (or smallest) key, the first one of equals.</summary>
    private static object? ExtremeBy(object? t, CallContext c, bool max)
    {
        var list = L(t);
        if (list.Count == 0) return null;
        var fn = c.Fn(0);
        var best = list[0];
        // fn runs once per item, and each new key is compared with the best key so far under the
        // method's name.
        var bestKey = c.Call(fn, best);
        foreach (var item in list.Skip(1))
        {
            var key = c.Call(fn, item);
            var order = Values.Compare(key, bestKey, c.Name);
            if (max ? order > 0 : order < 0)
            {
                best = item;
                bestKey = key;
            }
        }
        return best;
    }
    #endregion
    #region IxlaTra.Runtime.Map

    /// <summary>
    /// Map methods are registered the same way; set, remove and merge copy the dictionary so the
    /// target stays unchanged.
    /// </summary>
    private static void RegisterMapMethods(KScriptPackage.PackageBuilder p)
    {
        var TYPE = "map";
        p.Method(TYPE, "keys", "", "The keys, as a list.", "list",
            (t, c) => M(t).Keys.Cast<object?>().ToList());
        p.Method(TYPE, "values", "", "The values, as a list.", "list", (t, c) => M(t).Values.ToList());
        p.Method(TYPE, "entries", "", "The entries, as a list of { key, value } maps.", "list",
            (t, c) => M(t).Select(kv => (object?)new Dictionary<string, object?> { ["key"] = kv.Key, ["value"] = kv.Value }).ToList());
        p.Method(TYPE, "has", "key", "True when the key exists.", "bool", MapHas);
        // The key is read as text; when it is missing, the second argument is returned as the
        // default.
        p.Method(TYPE, "get", "key, default?", "The value for a key, or the default.", "any",
            (t, c) => M(t).TryGetValue(c.Str(0), out var value) ? value : c.Arg(1));
        p.Method(TYPE, "set", "key, value", "A new map with the key set.", TYPE,
            (t, c) => new Dictionary<string, object?>(M(t)) { [c.Str(0)] = c.Arg(1) });
        p.Method(TYPE, "remove", "key", "A new map without the key.", TYPE,
            (t, c) => { var map = new Dictionary<string, object?>(M(t)); map.Remove(c.Str(0)); return map; });
        p.Method(TYPE, "merge", "other", "A new map with other's keys added or replaced.", TYPE,
            (t, c) =>
            {
                var map = new Dictionary<string, object?>(M(t));
                // Keys present in both maps take the value from other.
                foreach (var kv in c.Map(0)) map[kv.Key] = kv.Value;
                return map;
            });
        p.Method(TYPE, "pick", "keys: Self.fields[]",
            "A copy containing only the given keys, in the original map's order.", TYPE,
            (t, c) => SelectKeys(M(t), Keys(t, c), true)).Info.KeepsBareWords = true;
        p.Method(TYPE, "omit", "keys: Self.fields[]",
            "A copy without the given keys, in the original map's order.", TYPE,
            (t, c) => SelectKeys(M(t), Keys(t, c), false)).Info.KeepsBareWords = true;
        p.Method(TYPE, "deep_merge", "other: map",
            "Recursively merges maps. The right value replaces lists, nulls, and other leaves.", TYPE,
            (t, c) => DeepMerge(M(t), c.Map(0), c, 0));
        p.Method(TYPE, "count", "", "The number of keys.", "number", MapCount);
        p.Method(TYPE, "is_empty", "", "True when the map has no keys.", "bool", (t, c) => M(t).Count == 0);
        p.Method(TYPE, "map", "fn(value, key?)", "A new map with fn(value, key) applied to each value.", TYPE,
            (t, c) => M(t).ToDictionary(kv => kv.Key, kv => c.Call(c.Fn(0), kv.Value, kv.Key)));
        p.Method(TYPE, "filter", "fn(value, key?)", "The entries for which fn(value, key) is true.", TYPE,
            (t, c) => M(t).Where(kv => Values.Truthy(c.Call(c.Fn(0), kv.Value, kv.Key)))
                          .ToDictionary(kv => kv.Key, kv => kv.Value));
    }

    /// <summary>The requested map keys: Self.fields[] yields their names. Record fields are checked.</summary>
    private static List<string> Keys(object? target, CallContext call)
    {
        // Bare words give their names and other keys are converted to text, matching the rule
        // pluck uses.
        var requested = call.List(0).Select(k =>
            Values.Unwrap(k) is BareWord word ? word.Name : Values.ToStr(k)).ToList();
        // Only Record targets are checked; the first unknown key throws an Argument error that
        // suggests the closest field name, or lists every field when none is close.
        if (Values.Unwrap(target) is Record record)
            foreach (var key in requested.Where(k => record.Type.Field(k) is null))
            {
                var known = record.Type.Fields.Select(f => f.Name).ToList();
                var near = Spelling.Closest(key, known);
                throw call.Error(record.Type.Name + " has no field '" + key + "'." +
                    (near is not null ? " Did you mean " + near + "?" : " Its fields are: " + string.Join(", ", known) + "."),
                    "Argument");
            }
        return requested;
    }
    #endregion
}

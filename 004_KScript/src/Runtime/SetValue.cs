using System.Collections;
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace KScript.Runtime;

/// <summary>
/// An immutable, insertion-ordered set of unique items under strict equality (`==` rules).
/// Adding and removing return a NEW set and leave this one untouched. `+`/`-` operate on
/// another set or a list, preserving order and uniqueness.
/// </summary>
public sealed class SetValue : IKObject, IEnumerable<object?>
{
    /// <summary>
    /// Keys use ItemComparer, so the index compares items by strict equality and hashes them
    /// structurally.
    /// </summary>
    public static readonly SetValue Empty = new(ImmutableDictionary.Create<object?, long>(ItemComparer.Instance),
        ImmutableSortedDictionary<long, object?>.Empty, 0, null);

    /// <summary>
    /// Maps each item's key to its insertion order. Kept in step with items.
    /// </summary>
    private readonly ImmutableDictionary<object?, long> positions;
    /// <summary>
    /// Sorted by order, so enumeration follows insertion order even after removals leave gaps.
    /// </summary>
    private readonly ImmutableSortedDictionary<long, object?> items;
    /// <summary>
    /// Removal never lowers this, so an order is never reused. After adding a, b, c (orders 0, 1,
    /// 2) and removing b, adding d gets 3, giving a, c, d.
    /// </summary>
    private readonly long next;

    /// <summary>
    /// A null item maps to the NullItem sentinel so it can still be a dictionary key.
    /// </summary>
    private static object? Key(object? item) => Values.Unwrap(item) ?? NullItem;

    /// <summary>NullItem stands in for a null item in the index (a dictionary can't key on null).</summary>
    private static readonly object NullItem = new();

    private SetValue(ImmutableDictionary<object?, long> positions, ImmutableSortedDictionary<long, object?> items,
        long next, string? itemType)
    {
        this.positions = positions;
        this.items = items;
        this.next = next;
        ItemType = itemType;
    }

    public string TypeName => "set";
    public string? ItemType { get; }
    public int Count => items.Count;

    public static SetValue Of(IEnumerable<object?> values, string? itemType = null)
        => Empty.WithType(itemType).AddAll(values);

    /// <summary>Same set, tagged with the declared member type.</summary>
    public SetValue WithType(string? itemType) => itemType == ItemType
        ? this : new SetValue(positions, items, next, itemType);

    /// <summary>Strict equality search (`==` rules).</summary>
    public bool Contains(object? item) => positions.ContainsKey(Key(item));

    /// <summary>A new set with the item added — if it is already present, the set itself.</summary>
    public SetValue Add(object? item)
    {
        // Unwrap first, so the stored item and its key describe the same value.
        item = Values.Unwrap(item);
        if (positions.ContainsKey(Key(item)))
            return this;
        return new SetValue(positions.Add(Key(item), next), items.Add(next, item), next + 1, ItemType);
    }

    /// <summary>A new set with every item of <paramref name="values"/> added (order and uniqueness kept).</summary>
    public SetValue AddAll(IEnumerable<object?> values)
    {
        // Builders gather all adds into one new set instead of creating one set per item.
        var positionsBuilder = positions.ToBuilder();
        var itemsBuilder = items.ToBuilder();
        var nextOrder = next;
        foreach (var raw in values)
        {
            var item = Values.Unwrap(raw);
            // Checks the builder rather than positions, so duplicates inside values also collapse
            // to their first occurrence.
            if (positionsBuilder.ContainsKey(Key(item)))
                continue;
            positionsBuilder.Add(Key(item), nextOrder);
            itemsBuilder.Add(nextOrder++, item);
        }
        // An unchanged counter means nothing was added, so this set is returned as is.
        return nextOrder == next
            ? this : new SetValue(positionsBuilder.ToImmutable(), itemsBuilder.ToImmutable(), nextOrder, ItemType);
    }

    /// <summary>A new set without the item (the set itself if it isn't there).</summary>
    public SetValue Remove(object? item)
    {
        if (!positions.TryGetValue(Key(item), out var order))
            return this;
        // The next counter is left unchanged, which keeps later orders unique.
        return new SetValue(positions.Remove(Key(item)), items.Remove(order), next, ItemType);
    }

    /// <summary>A new set without the given items (items not present are ignored).</summary>
    public SetValue RemoveAll(IEnumerable<object?> values)
    {
        var result = this;
        foreach (var item in values)
            result = result.Remove(item);
        return result;
    }

    /// <summary>A new set keeping only the items the predicate accepts.</summary>
    public SetValue Keep(Func<object?, bool> keep)
    {
        var result = this;
        // Reads this set's items while result is rebuilt separately, so removals never disturb the
        // loop.
        foreach (var item in items.Values.ToList())
            if (!keep(item))
                result = result.Remove(item);
        return result;
    }

    public List<object?> ToList() => [.. items.Values];
    public IEnumerator<object?> GetEnumerator() => items.Values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Same items, regardless of their order (set equality).</summary>
    public bool SameItems(SetValue? other) => other is not null && other.Count == Count
        && items.Values.All(other.Contains);

    /// <summary>
    /// Order and ItemType are ignored, matching SameItems.
    /// </summary>
    public override bool Equals(object? obj) => obj is SetValue s && SameItems(s);

    public override int GetHashCode()
    {
        // XOR makes the hash independent of order, so sets equal under SameItems hash alike.
        var hash = Count;
        foreach (var item in items.Values)
            hash ^= ItemComparer.Instance.GetHashCode(item);
        return hash;
    }

    // IKObject — no host members.
    public bool TryGetMember(string name, out object? value)
    {
        value = null;
        return false;
    }

    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        result = null;
        return false;
    }

    public string ToText() => string.Join(", ", items.Values.Select(Values.ToStr));

    public override string ToString() => ToText();

    /// <summary>
    /// The hint for a binary + or - whose other side is neither a set nor a list.
    /// </summary>
    public static string OperatorNeedsItems(string op) => op == "+"
        ? """A set adds a set or a list with '+': $tags + ['new']. To add one item, use ->add(item) or +=."""
        : """A set takes away a set or a list with '-': $tags - ['old']. To take away one item, use ->remove(item) or -=.""";

    /// <summary>The items a set or a list offers (null when the value is neither).</summary>
    public static IEnumerable<object?>? ItemsOf(object? value) => Values.Unwrap(value) switch
    {
        SetValue set => set,
        List<object?> list => list,
        _ => null,
    };

    /// <summary>
    /// Equality and hashing for set items: strict equality (`==` rules) and
    /// structural hashing so equal deep values collapse to one item.
    /// </summary>
    internal sealed class ItemComparer : IEqualityComparer<object?>
    {
        public static readonly ItemComparer Instance = new();

        /// <summary>
        /// Hides the static object.Equals. This is the comparer's strict equality check.
        /// </summary>
        public new bool Equals(object? a, object? b) => Values.StrictEquals(a, b);

        public int GetHashCode(object? value) => Hash(Values.Unwrap(value), 0);

        private static int Hash(object? value, int depth)
        {
            // Caps recursion for deeply nested values. Anything deeper shares one constant hash.
            if (depth > 32)
                return 17;
            return value switch
            {
                null => 0,
                string s => StringComparer.Ordinal.GetHashCode(s),
                double d => d.GetHashCode(),
                BigInteger b => b.GetHashCode(),
                bool flag => flag ? 1 : 2,
                List<object?> list => list.Aggregate(19 + list.Count, (h, item) => h * 31 + Hash(Values.Unwrap(item), depth + 1)),
                Dictionary<string, object?> dict => dict.Aggregate(23 + dict.Count,
                    (h, kv) => h ^ (StringComparer.Ordinal.GetHashCode(kv.Key) * 31 + Hash(Values.Unwrap(kv.Value), depth + 1))),
                SetValue s => s.GetHashCode(),
                ICallable => RuntimeHelpers.GetHashCode(value),
                _ => value.GetHashCode(),
            };
        }
    }
}

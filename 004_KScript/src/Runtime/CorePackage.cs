/*
 * Registers the core built-in methods that scripts call on values of kinds such as any, fn, bool,
 * error, error_type, list and map, through a PackageBuilder; RegisterMethods is the entry point,
 * and it runs Conversions and then each Register group in turn. Static helpers cast untyped
 * runtime values (object?) to their .NET types, fold and key lists, and drop duplicates by loose
 * equality. Other helpers treat text as the characters a reader sees, cutting and trimming without
 * splitting surrogate pairs. The list and map methods call script functions through the
 * CallContext, one item or entry at a time in iteration order, and build new lists or dictionaries
 * for their results.
 */
using System.Buffers;
using System.Globalization;
using System.Numerics;
using System.Text;
using KScript.Syntax;

namespace KScript.Runtime;

public sealed partial class CorePackage : KScriptPackage
{
	/// <summary>
	/// Pipe-separated choices, in the same form as the asc|desc order parameter in the method
	/// signatures below.
	/// </summary>
	const string CalendarUnits = "day|week|month|quarter|year";

	const string CalendarCounts = "years?: number, months?: number, weeks?: number, days?: number";

	const string Weekdays = "monday|tuesday|wednesday|thursday|friday|saturday|sunday";

	const long MaxArrangements = 1_000_000;

	#region Helpers

	/// <summary>
	/// Unchecked casts: a value of another kind throws InvalidCastException, and a null reaches the
	/// caller as null for the reference types.
	/// </summary>
	static DateTime D(object? target) => (DateTime)target!;
	static List<object?> L(object? target) => (List<object?>)target!;
	static Dictionary<string, object?> M(object? target) => (Dictionary<string, object?>)target!;
	/// <summary>The number behind a numeric value, whichever of the two number types holds it.</summary>
	static double N(object? target) =>
		target is BigInteger b ? (double) b : (double)target!;
	static string S(object? target) => (string)target!;

	/// <summary>Folds a list's elements into one with an operator; an empty list gives the seed.</summary>
	static object? Fold(List<object?> items, CallContext c, string op, double seed)
	{
		object? result = seed;
		foreach (var item in items)
		{
			// When the call has a first argument, it is taken as a function and each item is
			// mapped through it before the operator is applied.
			var element = Values.Unwrap(c.Has(0) ? c.Call(c.Fn(0), item) : item);
			// A whole number stays whole, so its arithmetic stays exact.
			if (element is not BigInteger) element = Values.ToNumber(element, c.Display);
			result = WholeNumbers.Apply(op, result, element, c.Display);
		}
		return result;
	}

	/// <summary>The key of an item: what the function at argument i gives for it, or the item itself.</summary>
	static Func<object?, object?> KeyOf(CallContext c, int i)
	{
		// A missing or null argument means items are compared as themselves.
		if (!c.Has(i) || c.Arg(i) == null) return item => item;
		var by = c.Fn(i);
		return item => c.Call(by, item);
	}

	/// <summary>Keeps each item whose key hasn't come up before and passes keep.</summary>
	static List<object?> Once(IEnumerable<object?> items, Func<object?, object?> key,
		Func<object?, bool> keep)
	{
		// Keys are kept in a list and compared one by one with LooseEquals, so the pass makes up
		// to n² comparisons for n distinct keys.
		var seen = new List<object?>();
		var kept = new List<object?>();
		foreach (var item in items)
		{
			var k = key(item);
			if (!seen.Any(s => Values.LooseEquals(s, k)))
			{
				seen.Add(k);
				// keep is tested only on a key's first appearance, so a later duplicate is dropped
				// even when keep would pass it; [1, 1, 2] minus [2] gives [1].
				if (keep(k)) kept.Add(item);
			}
		}
		return kept;
	}

	/// <summary>
	/// Calls a list method's function with an item, and with its index when the function takes one.
	/// </summary>
	static object? Apply(CallContext c, ICallable f, object? item, int index)
	{
		// One arrangement element per parameter is handed over on its own, so a
		// lambda such as <c>(a, b) => ...</c> can be mapped, filtered or folded over arrangements.
		if (Values.Unwrap(item) is Arrangement arrangement && arrangement.Count >= 2
			&& ParameterCount(f) is { } parameters && parameters == arrangement.Count)
		{
			// The elements become separate arguments and no index is passed; on a count mismatch,
			// or a callable whose parameter count is unknown, the arrangement goes on as a single
			// item.
			return c.Call(f, arrangement.ToArray());
		}
		// A function that doesn't take the index isn't handed it.
		return TakesIndex(f) ? c.Call(f, item, (double) index) : c.Call(f, item);
	}

	/// <summary>
	/// How many positional parameters a callable declares, or <c>null</c> when it may take any.
	/// </summary>
	static int? ParameterCount(ICallable f) => f switch
	{
		Lambda l => l.Parameters.Count,
		UserFunction g => g.Parameters.Count,
		_ => null,
	};

	/// <summary>Whether a method of a list takes the item's position as well as the item.</summary>
	static bool TakesIndex(ICallable f) => f switch
	{
		UserFunction g => g.Parameters.Count >= 2,
		NativeFunction => false,
		_ => true,
	};

	/// <summary>The .NET pattern of a date format, given as one or as its text.</summary>
	static string DateFormatOf(object? value) =>
		DateFormatType.DotNet(value is NativeText { TypeName: "date_format" } format
			? format
			: (NativeText) Native("date_format", Values.ToStr(value)));

	/// <summary>The name of an error type, given as the type or as its name.</summary>
	static string ErrorName(CallContext c, object? type) => Values.Unwrap(type) switch
	{
		ErrorType error => error.Name,
		string name => name,
		_ => throw c.Error($"->is() takes an error type, such as NotFound or 'NotFound', not {Values.Describe(type)}.", "Type"),
	};

	/// <summary>An index into count items, negative counting from the end, kept within 0 to count.</summary>
	static int Clamp(int i, int count) => Math.Clamp(i < 0 ? i + count : i, 0, count);

	/// <summary>Moves an index back off the low half of a surrogate pair, so a cut keeps whole characters.</summary>
	static int Whole(string text, int at) =>
		at <= 0 || at >= text.Length || !char.IsLowSurrogate(text[at]) || !char.IsHighSurrogate(text[at - 1])
			? at
			: at - 1;

	/// <summary>The characters of text as the reader sees them.</summary>
	static List<string> Characters(string text)
	{
		// Fast path: when no unit can join a neighbour, each UTF-16 unit is one character and no
		// text-element enumeration is needed.
		if (IsPlain(text))
		{
			var plain = new List<string>(text.Length);
			// Units below 128 take their string from Ascii, indexed by code, instead of allocating
			// a new one each time.
			foreach (var ch in text) plain.Add(ch < 128 ? Ascii[ch] : ch.ToString());
			return plain;
		}
		var elements = new List<string>();
		var e = StringInfo.GetTextElementEnumerator(text);
		while (e.MoveNext()) elements.Add(e.GetTextElement());
		return elements;
	}

	/// <summary>Whether every UTF-16 unit of text is a character of its own.</summary>
	static bool IsPlain(string text)
	{
		// A false result only sends the text down the slower path, so erring towards false is
		// harmless.
		foreach (var ch in text)
		{
			if (ch < 128)
			{
				// A carriage return may join the line feed after it.
				if (ch == '\r') return false;
				continue;
			}
			// Surrogate halves, variation selectors and the zero-width joiner all combine with a
			// neighbouring unit into one character.
			if (char.IsSurrogate(ch) || ch is >= '\uFE00' and <= '\uFE0F' || ch == '\u200D') return false;
			if (CharUnicodeInfo.GetUnicodeCategory(ch) is UnicodeCategory.NonSpacingMark
				or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark
				or UnicodeCategory.Format) return false;
			// Hangul Jamo in this range can join into a single syllable.
			if (ch is >= '\u1100' and <= '\u11FF') return false;
		}
		return true;
	}

	/// <summary>Text without the given characters at its start, its end, or both.</summary>
	static string Trim(string text, string characters, bool start, bool end)
	{
		// Matching by Rune lets a set character outside the BMP, stored as a surrogate pair, be
		// trimmed whole.
		var set = new HashSet<Rune>(characters.EnumerateRunes());
		var from = 0;
		var to = text.Length;
		// The loop also stops on a lone surrogate, since decoding then isn't Done; Trim("xxaxx",
		// "x", true, false) gives "axx".
		while (start && from < to
			&& Rune.DecodeFromUtf16(text.AsSpan(from, to - from), out var first, out var used) == OperationStatus.Done
			&& set.Contains(first))
		{
			from += used;
		}
		// Bounded by from, so trimming both ends never crosses over; text made only of set
		// characters becomes empty.
		while (end && to > from
			&& Rune.DecodeLastFromUtf16(text.AsSpan(from, to - from), out var last, out var used) == OperationStatus.Done
			&& set.Contains(last))
		{
			to -= used;
		}
		return text.Substring(from, to - from);
	}

	/// <summary>Text filled out to width with the first character of with, or spaces.</summary>
	static string Pad(string text, int width, string @with, bool left)
	{
		// Width is measured in UTF-16 units and the fill is repeated width minus length times;
		// Pad("7", 3, "0", true) gives "007", and an empty with fills with spaces.
		var fill = string.Concat(Enumerable.Repeat(Characters(@with).FirstOrDefault() ?? " ",
			Math.Max(0, width - text.Length)));
		return left ? fill + text : text + fill;
	}
	#endregion

	#region Methods

	/// <summary>
	/// Conversions registers first, and the groups follow.
	/// </summary>
	static void RegisterMethods(PackageBuilder p)
	{
		Conversions.Register(p);

		// Every value has a name for its kind.
		p.Method("any", "type", "", "Returns the value's type name. A list with one element type returns its type followed by `[]`, such as `number[]`. Mixed or untyped empty lists return `any[]`. A record returns its declared type name.", "string",
			(t, c) => Shapes.RuntimeTypeName(t));

		p.Method("any", "to_string", "", "The value as text.", "string", AnyToString);
		p.Method("any", "is_null", "", "True when the value is null.", "bool",
			(t, c) => t == null);
		p.Method("any", "or", "fallback", "The value if it is truthy, otherwise fallback.", "any",
			(t, c) => Values.Truthy(t) ? t : c.Arg(0));

		p.Method("fn", "call", "args...", "Calls the function with these arguments.", "any",
			(t, c) =>
			{
				// A positional call is checked against the amount the function takes, so
				// more arguments than parameters is an error.
				if (t is Lambda lambda && (c.Named == null || c.Named.Count == 0) && c.Args.Count > lambda.Parameters.Count)
				{
					// Only lambdas called purely by position are checked here; named arguments
					// skip the check.
					throw new KScriptException(Lambda.TooManyArguments("This fn", lambda.Parameters.Count, c.Args.Count),
						"Argument").AtArgument(null, lambda.Parameters.Count, false);
				}
				// Every callable goes to the interpreter with the caller's scope and module, with
				// positional and named arguments passed through.
				return c.Interpreter.Call((ICallable)t!, [.. c.Args], c.Named, c.Scope, c.Module);
			});

		p.Method("bool", "not", "", "The opposite bool.", "bool", (t, c) => !(bool)t!);

		p.Method("error", "is", "type", "True when the error is this type or one that extends it: $err->is(NotFound), $err->is(IO).", "bool",
			(t, c) => ((ErrorValue)t!).Is(ErrorName(c, c.Arg(0))));
		p.Method("error", "chain", "", "The error's type and the types it extends, nearest first: ['NotFound', 'Validation', 'Error'].", "list",
			(t, c) => ErrorTypes.Chain(((ErrorValue)t!).Exception).Cast<object?>().ToList());

		// Error-type fields and methods are registered from ErrorType's own tables rather than
		// listed here.
		foreach ((string name, string access, string type) in ErrorType.ValueFields)
		{
			p.Field("error_type", name, access, type);
		}
		foreach ((string name, string parameters, string help, string returns) in ErrorType.Methods)
		{
			// Each iteration captures its own name, so each registered method dispatches to its
			// own ErrorType method; a call TryCallMethod doesn't handle gives null.
			p.Method("error_type", name, parameters, help, returns, (t, c) => ((ErrorType)t!).TryCallMethod(c, name, out var result) ? result : null);
		}
		RegisterListMethods(p);
		RegisterMoreListMethods(p);
		RegisterMapMethods(p);
		RegisterMoreMapMethods(p);
		RegisterNumberMethods(p);
		RegisterDateMethods(p);
		RegisterMoreDateMethods(p);
		RegisterStringMethods(p);
		RegisterNativeMethods(p);
		RegisterSequenceMethods(p);
		RegisterShapeMethods(p);
		RegisterSetMethods(p);
	}

	static void RegisterMoreListMethods(PackageBuilder p)
	{
		const string list = "list";

		p.Method(list, "difference", "other: list, by?: fn(item)", "The items that aren't in other, each once and in order. Items match with ==, or by what by: gives for each.", list,
			(t, c) =>
			{
				// Keys come from by: at argument 1. Other's keys are computed once up front; [1,
				// 2, 2, 3]->difference([2]) gives [1, 3].
				var key = KeyOf(c, 1);
				var others = c.List(0).Select(key).ToList();
				return Once(L(t), key, k => !others.Any(o => Values.LooseEquals(o, k)));
			});
		p.Method(list, "intersect", "other: list, by?: fn(item)", "The items that are in other too, each once and in order. Items match with ==, or by what by: gives for each.", list,
			(t, c) =>
			{
				var key = KeyOf(c, 1);
				var others = c.List(0).Select(key).ToList();
				// [1, 2, 2, 3]->intersect([2, 3, 4]) gives [2, 3], since the second 2 repeats a
				// seen key.
				return Once(L(t), key, k => others.Any(o => Values.LooseEquals(o, k)));
			});
		// The lists are concatenated and deduplicated as one, so repeats within this list go too:
		// [1, 1, 2]->union([2, 3]) gives [1, 2, 3].
		p.Method(list, "union", "other: list, by?: fn(item)", "The items of both lists, each once: this list's first, then the new ones from other. Items match with ==, or by what by: gives for each.", list,
			(t, c) => Once(L(t).Concat(c.List(0)), KeyOf(c, 1), _ => true));

		p.Method(list, "count_by", "fn(item)", "A map from fn's result to how many items gave it: ['a', 'bb', 'cc']->count_by(->count()) is { 1: 1, 2: 2 }.", "map",
			(t, c) =>
			{
				var counts = new Dictionary<string, object?>();
				foreach (var item in L(t))
				{
					// Map keys are text, so results that give the same text share one count;
					// counts are stored as doubles.
					var key = Values.ToStr(c.Call(c.Fn(0), item));
					counts[key] = (counts.TryGetValue(key, out var count) ? (double) count! : 0d) + 1d;
				}
				return counts;
			});

		p.Method(list, "common", "count?: number, least?: bool, by?: fn(item)", "The items that occur most often, most first, each once and as they are (numbers stay numbers): [3, 7, 7, 9, 9, 9]->common(2) is [9, 7]. With least, the rarest come first instead: ->common(1, least) is [3]. Ties keep list order. Without count, every distinct item. Items match with ==, or by what by: gives for each.", list,
			(t, c) =>
			{
				var key = KeyOf(c, 2);
				// Groups keep first-seen order, and each holds the first item with its key, so by:
				// changes the matching but not what is returned.
				var groups = new List<(object? Key, object? First, int Count)>();
				foreach (var item in L(t))
				{
					var k = key(item);
					var at = groups.FindIndex(g => Values.LooseEquals(g.Key, k));
					if (at < 0) groups.Add((k, item, 1));
					else groups[at] = (groups[at].Key, groups[at].First, groups[at].Count + 1);
				}
				// Without a count, or with a null count, every group is returned.
				var count = groups.Count;
				if (c.Has(0) && c.Arg(0) != null)
				{
					count = c.Int(0);
					if (count < 0)
						throw c.Error($"->common() needs a count of 0 or more, not {count}.", "Argument");
				}
				// LINQ ordering is stable, so ties keep first-seen order. For [3, 7, 7, 9, 9, 9]
				// the groups are 3×1, 7×2, 9×3; descending gives 9, 7, 3, and common(2) takes [9,
				// 7].
				var ordered = c.Bool(1, false)
					? groups.OrderBy(g => g.Count)
					: groups.OrderByDescending(g => g.Count);
				return ordered.Take(count).Select(g => g.First).ToList();
			});

		p.Method(list, "take_while", "fn(item, index?)", "The items from the start for as long as fn(item, index) is true.", list,
			(t, c) =>
			{
				var items = L(t);
				var f = c.Fn(0);
				var i = 0;
				while (i < items.Count && Values.Truthy(Apply(c, f, items[i], i))) i++;
				// fn stops being called at the first false result, and later items are never
				// checked.
				return items.GetRange(0, i);
			});
		p.Method(list, "skip_while", "fn(item, index?)", "The items after those at the start for which fn(item, index) is true.", list,
			(t, c) =>
			{
				var items = L(t);
				var f = c.Fn(0);
				var i = 0;
				while (i < items.Count && Values.Truthy(Apply(c, f, items[i], i))) i++;
				// When every item passes, i equals Count and the result is empty.
				return items.GetRange(i, items.Count - i);
			});

		p.Method(list, "window", "size: number, step?: number", "Overlapping runs of size items, each starting step items after the last (1 by default): [1, 2, 3]->window(2) is [[1, 2], [2, 3]].", list,
			(t, c) =>
			{
				var items = L(t);
				var size = c.Int(0);
				var step = c.Int(1, 1);
				if (size < 1)
					throw c.Error($"->window() needs a size of at least 1, not {size}.", "Argument");
				if (step < 1)
					throw c.Error($"->window() needs a step of at least 1, not {step}.", "Argument");
				var runs = new List<object?>();
				// Runs that would pass the end are dropped: [1, 2, 3, 4, 5]->window(2, 2) gives
				// [[1, 2], [3, 4]], and a size larger than the list gives an empty list.
				for (var start = 0; start + size <= items.Count; start += step)
				{
					runs.Add(items.GetRange(start, size));
				}
				return runs;
			});

		p.Method(list, "split", "separator", "The list cut into lists at each separator item, which is dropped: ['tea', 'milk', '', 'juice']->split('') is [['tea', 'milk'], ['juice']]. The separator is a value (matched with ==) or a check such as .is_empty() or fn(item). Separators next to each other, or at the start or end, give empty lists.", list,
			(t, c) =>
			{
				var separator = Values.Unwrap(c.Arg(0));
				// A callable separator is a check run on each item; anything else is a value
				// matched with LooseEquals.
				var check = separator as ICallable;
				var parts = new List<object?>();
				var part = new List<object?>();
				foreach (var item in L(t))
				{
					if (check != null ? Values.Truthy(c.Call(check, item)) : Values.LooseEquals(item, separator))
					{
						parts.Add(part);
						part = [];
					}
					else
					{
						part.Add(item);
					}
				}
				// The last part is always added, so n separators give n + 1 parts, and an empty
				// list gives [[]].
				parts.Add(part);
				return parts;
			});

		p.Method(list, "replace_at", "index: number, item", "A new list with the item at index replaced; negative counts from the end.", list,
			(t, c) =>
			{
				// The items are copied first so the original list is left unchanged.
				var items = L(t).ToList();
				var index = c.Int(0);
				if (index < 0) index += items.Count;
				// With 3 items, -1 becomes 2 and -4 becomes -1, which fails; the message repeats
				// the index as given.
				if (index < 0 || index >= items.Count)
					throw c.Error($"->replace_at() needs an index from {-items.Count} to {items.Count - 1}, but got {c.Int(0)}.", "Argument");
				items[index] = c.Arg(1);
				return items;
			});
	}

	static void RegisterMoreMapMethods(PackageBuilder p)
	{
		const string map = "map";

		// fn gets the value first and the key second; the result keeps the source map's key
		// comparer.
		p.Method(map, "reject", "fn(value, key?)", "The entries for which fn(value, key) is false.", map,
			(t, c) => M(t).Where(kv => !Values.Truthy(c.Call(c.Fn(0), kv.Value, kv.Key)))
				.ToDictionary(kv => kv.Key, kv => kv.Value, M(t).Comparer));
		p.Method(map, "any", "fn(value, key?)", "True when fn(value, key) is true for any entry.", "bool",
			(t, c) => M(t).Any(kv => Values.Truthy(c.Call(c.Fn(0), kv.Value, kv.Key))));
		p.Method(map, "all", "fn(value, key?)", "True when fn(value, key) is true for every entry.", "bool",
			(t, c) => M(t).All(kv => Values.Truthy(c.Call(c.Fn(0), kv.Value, kv.Key))));

		p.Method(map, "find", "fn(value, key?)", "The first entry for which fn(value, key) is true, as { key, value }, or null.", "map",
			(t, c) =>
			{
				foreach (var entry in M(t))
				{
					if (Values.Truthy(c.Call(c.Fn(0), entry.Value, entry.Key)))
					{
						return new Dictionary<string, object?> { ["key"] = entry.Key, ["value"] = entry.Value };
					}
				}
				return null;
			});

		p.Method(map, "reduce", "fn(total, value, key?), initial?", "Combines the entries into one value: fn(total, value, key) gives the next total, starting from initial. Without initial, the first value is the first total, as a list's ->reduce() does; an empty map then gives null.", "any",
			(t, c) =>
			{
				// Has tells an absent initial from an explicit null, so a null initial still
				// counts as the first total.
				var started = c.Has(1);
				var total = started ? c.Arg(1) : null;
				foreach (var entry in M(t))
				{
					// With no initial, {a: 1, b: 2} takes 1 as the total, then calls fn(1, 2,
					// 'b').
					total = started ? c.Call(c.Fn(0), total, entry.Value, entry.Key) : entry.Value;
					started = true;
				}
				return total;
			});

		p.Method(map, "map_keys", "fn(key, value?)", "A new map with each key replaced by fn(key, value). A later entry wins when two get the same key.", map,
			(t, c) =>
			{
				// Keys are turned into text; when two entries map to one key, the later assignment
				// overwrites the earlier.
				var result = new Dictionary<string, object?>(M(t).Comparer);
				foreach (var entry in M(t))
				{
					result[Values.ToStr(c.Call(c.Fn(0), entry.Key, entry.Value))] = entry.Value;
				}
				return result;
			});

		p.Method(map, "sort", "by: fn(value, key?), order?: asc|desc", "A copy with its entries sorted by by: fn(value, key), as a list's ->sort(by:) is; order: desc puts the largest first.", map,
			(t, c) =>
			{
				// by runs once per entry and its results are kept, so the sort doesn't call it
				// again during comparisons.
				var keyed = M(t).Select(kv => (Entry: kv, Key: c.Call(c.Fn(0), kv.Value, kv.Key))).ToList();
				// Any order other than desc, in any letter case, sorts ascending.
				var ordered = c.Str(1, "asc").Equals("desc", StringComparison.OrdinalIgnoreCase)
					? keyed.OrderByDescending(e => e.Key, Values.Comparer("sort"))
					: keyed.OrderBy(e => e.Key, Values.Comparer("sort"));
				// The entries are re-inserted in sorted order into a new map with the same
				// comparer.
				var sorted = new Dictionary<string, object?>(M(t).Comparer);
				foreach (var (entry, _) in ordered)
				{
					sorted[entry.Key] = entry.Value;
				}
				return sorted;
			});
	}
	#endregion
}

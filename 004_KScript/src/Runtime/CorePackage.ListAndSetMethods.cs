/*
 * Registers script methods that pull numbers, blocks and grids out of text and lists, build
 * combinations, permutations, running totals and rotations, read grids by row and column, work
 * with sets, and search for shapes. Each Register method gives PackageBuilder.Method a receiver
 * type, a name, a signature, help text, a return type and a handler (t, c). The handler converts
 * the receiver with S, L or Set and reads its arguments from the CallContext. Combinations and
 * permutations count their results with Choose or Arrange and pass the count to CheckArrangements
 * before building anything. Some set methods reuse list handlers, so those list methods must be
 * registered before RegisterSetMethods runs.
 */
using System.Globalization;
using System.Numerics;
using KScript.Syntax.Text;

namespace KScript.Runtime;

public sealed partial class CorePackage : KScriptPackage
{
	/// <summary>
	/// Walks the items lazily and unwraps each one. Numbers come out as they are, text goes through
	/// the text overload of NumbersIn, and nested lists are read depth first. Any other value is
	/// skipped without an error.
	/// </summary>
	static IEnumerable<object> NumbersIn(List<object> items)
	{
		foreach (var item in items)
		{
			switch (Values.Unwrap(item))
			{
				case double or BigInteger:
					// Yields the unwrapped value rather than the item, so a wrapped number comes
					// out as a plain double or BigInteger.
					yield return Values.Unwrap(item);
					break;
				case string inText:
					foreach (var number in NumbersIn(inText))
						yield return number;
					break;
				// Recurses once for each level of nesting, so ['-3 4', [5]] yields -3, 4 and then
				// 5.
				case List<object> inList:
					foreach (var number in NumbersIn(inList))
						yield return number;
					break;
			}
		}
	}

	static void RegisterSequenceMethods(PackageBuilder p)
	{
		const string text = "string", list = "list", number = "number";

		p.Method(text, "numbers", "", "Every number in the text, in order, as numbers: " +
			"'x=-3, y=12'->numbers() is [-3, 12]. A minus makes a number negative unless a letter or digit " +
			"comes right before it, so '1-3'->numbers() is [1, 3].", "number[]", (t, c) =>
			NumbersIn(S(t)).ToList());

		p.Method(list, "numbers", "", "Every number in the list, in order: numbers stay as they are, " +
			"text gives the numbers in it, and lists inside are read too, so ['-3 4', 5]->numbers() is " +
			"[-3, 4, 5]. Other items are skipped.", "number[]", (t, c) => NumbersIn(L(t)).ToList());

		p.Method(text, "blocks", "", "The parts of the text between blank lines, each trimmed of the line " +
			"breaks around it: 'a\\nb\\n\\nc'->blocks() is ['a\\nb', 'c'].", "string[]", (t, c) =>
		{
			// Turning \r\n into \n first lets BlankLines split Windows text the same way. Trimming
			// the outer line breaks keeps leading and trailing blank lines from making empty
			// blocks.
			var body = S(t).Replace("\r\n", "\n").Trim('\n');
			// Text that is empty, or holds only line breaks, gives no blocks instead of one empty
			// block.
			return body.Length == 0 ? [] : BlankLines.Split(body).Select(b => (object)b.Trim('\n')).ToList();
		});

		p.Method(text, "grid", "", "The text as rows of characters, one list per line, for maps and mazes: " +
			"'#.\\n.#'->grid() is [['#', '.'], ['.', '#']]. A line break at the end adds no empty row. Read a " +
			"cell with $grid[row][column], and go through its rows or columns with ->cells(rows) or " +
			"->cells(columns).", "string[][]", (t, c) =>
		{
			var body = S(t).Replace("\r\n", "\n");
			// Only one final line break is dropped, so 'a\n\n' becomes 'a\n' and still ends in an
			// empty row.
			if (body.EndsWith('\n'))
				body = body[..^1];
			// An empty body gives no rows rather than one empty row, and each line becomes its own
			// list of Characters.
			return body.Length == 0 ? [] : body.Split('\n').Select(line => (object)Characters(line).Cast<object>().ToList()).ToList();
		});

		p.Method(list, "product", "fn(item)?", "The items multiplied together (or fn for each item); 1 " +
			"for an empty list: [2, 3, 4]->product() is 24.", number, (t, c) => Fold(L(t), c, "*", 1.0));

		p.Method(list, "combinations", "size: number", "Every way to pick size items, order not " +
			"mattering, in list order: [1, 2, 3]->combinations(2) is [[1, 2], [1, 3], [2, 3]].", list, (t, c) =>
		{
			var items = L(t);
			// There is no default for size, so c.Int(0) reads a size the caller must give.
			var size = c.Int(0);
			if (size < 0)
				throw c.Error($"->combinations() needs a size of 0 or more, not {size}.");
			// Returns before counting when there are too few items, so Choose is only called with
			// size no greater than the item count.
			if (size > items.Count)
				return new List<object>();

			// Checks the count before any list is built, so a request that is too large fails
			// without building anything.
			CheckArrangements(c, "->combinations()", Choose(items.Count, size));

			List<object> result = [];
			// Holds the item indexes of the pick in progress. It is reused across the recursion,
			// and each finished pick is copied into a new list.
			int[] picked = new int[size];

			void Pick(int start, int count)
			{
				// A size of 0 reaches this branch at once from Pick(0, 0), so the result is one
				// empty list.
				if (count == size)
				{
					result.Add(picked.Select(i => items[i]).Cast<object>().ToList());
					return;
				}
				// Starting at start keeps the indexes increasing, so each group appears once and
				// in list order. For three items and size 2 the picks are 0,1 then 0,2 then 1,2.
				for (int i = start; i < items.Count; i++)
				{
					picked[count] = i;
					Pick(i + 1, count + 1);
				}
			}

			Pick(0, 0);
			return result;
		});

		p.Method(list, "permutations", "size?: number", "Every ordering of size items (all of them by " +
			"default), in list order: [1, 2, 3]->permutations(2) is [[1, 2], [1, 3], [2, 1], [2, 3], " +
			"[3, 1], [3, 2]].", list, (t, c) =>
		{
			var items = L(t);
			// When size is left out or null, every item is arranged.
			var size = c.Has(0) && c.Arg(0) is not null ? c.Int(0) : items.Count;
			if (size < 0)
				throw c.Error($"->permutations() needs a size of 0 or more, not {size}.");
			if (size > items.Count)
				return new List<object>();

			CheckArrangements(c, "->permutations()", Arrange(items.Count, size));

			List<object> result = [];
			// Marks the indexes already placed at shallower depths, so each item is used at most
			// once in an arrangement.
			bool[] used = new bool[items.Count];
			int[] picked = new int[size];

			void Place(int depth)
			{
				if (depth == size)
				{
					result.Add(picked.Select(i => items[i]).Cast<object>().ToList());
					return;
				}
				for (int i = 0; i < items.Count; i++)
				{
					if (used[i])
						continue;
					used[i] = true;
					picked[depth] = i;
					Place(depth + 1);
					// Clearing the mark after the recursive call frees the index for the branches
					// that follow. Without it, later orderings would never use that item.
					used[i] = false;
				}
			}

			Place(0);
			return result;
		});

		p.Method(list, "scan", "fn(total, item), initial?", "Like ->reduce(), but keeps every running " +
			"total: [1, 2, 3]->scan(fn(total, n) => $total + $n) is [1, 3, 6]. Without initial, the first " +
			"item starts the total.", list, (t, c) =>
		{
			var items = L(t);
			List<object> totals = [];
			// With an initial value, the total starts there and fn runs for every item, so [1, 2,
			// 3] with + and 10 gives [11, 13, 16]. Without one, the first item becomes the first
			// total unchanged.
			bool started = c.Has(1);
			object? total = started ? c.Arg(1) : null;
			foreach (var item in items)
			{
				total = started ? c.Call(c.Fn(0), total, item) : item;
				started = true;
				totals.Add(total);
			}
			// An empty list gives an empty list, even when an initial value is given.
			return totals;
		});

		p.Method(list, "cells", "(row: number | rows: bool)?, (column: number | columns: bool)?", "The cells " +
			"of a list of lists, such as a ->grid(). On its own, or with `rows`, every row; with `columns`, " +
			"every column, top to bottom. row: picks one row and column: one column, each counted from 0 " +
			"(-1 is the last). A row and a column together give the one cell where they meet. Rows may be " +
			"different lengths: a column skips the rows too short to reach it. 'ab\\ncd'->grid()->cells" +
			"(columns) is [['a', 'c'], ['b', 'd']].", "any", (t, c) => GridCells(c, L(t)));

		p.Method(list, "positions_of", "item", "Where an item is in a list of lists, such as a ->grid(): " +
			"every cell equal to it (compared with ==), or for which a fn(cell) is true, as a point " +
			"{ row, column }, row by row and left to right. '#.\\n.#'->grid()->positions_of('#') is " +
			"[{ row: 0, column: 0 }, { row: 1, column: 1 }]. Look a point up with ->contains(" +
			"{ row: 1, column: 1 }).", list, (t, c) =>
		{
			List<object> found = [];
			var rows = L(t);
			// A callable argument is treated as a test on each cell and is never compared as a
			// value. Any other argument is matched with LooseEquals.
			var test = Values.Unwrap(c.Arg(0)) as ICallable;
			for (int r = 0; r < rows.Count; r++)
			{
				// Every row must be a list. The error names the first row that is not.
				if (Values.Unwrap(rows[r]) is not List<object> lookingAt)
					throw c.Error($"->positions_of() looks through a list of lists, such as a ->grid(), but item {r} is {Values.Describe(rows[r])}. For a plain list, use ->index_of().");
				for (int i = 0; i < lookingAt.Count; i++)
				{
					if (test is not null ? Values.Truthy(c.Call(test, lookingAt[i])) : Values.LooseEquals(lookingAt[i], c.Arg(0)))
						found.Add(new Dictionary<string, object>(StringComparer.Ordinal) { ["row"] = (double)r, ["column"] = (double)i });
				}
			}
			return found;
		});

		p.Method(list, "rotate", "by: number", "The items moved by places, wrapping round: " +
			"[1, 2, 3, 4]->rotate(1) is [2, 3, 4, 1], and a negative by moves them the other way, " +
			"[1, 2, 3, 4]->rotate(-1) is [4, 1, 2, 3].", list, (t, c) =>
		{
			var items = L(t);
			// Returning early keeps WrapIndex from taking a remainder by zero.
			if (items.Count == 0)
				return new List<object>();
			// Brings by into 0..count-1. On four items, 5 becomes 1 and -1 becomes 3, so skipping
			// 3 items gives [4, 1, 2, 3].
			var by = WrapIndex(c.Int(0), items.Count);
			return items.Skip(by).Concat(items.Take(by)).ToList();
		});
	}

	static object GridCells(CallContext call, List<object> items)
	{
		// Converts every row up front, so an item that is not a list is an error even when only
		// one row is asked for.
		var rows = items.Select((r, i) => Values.Unwrap(r) as List<object> ?? throw call.Error($"->cells() reads a list of lists, such as a ->grid(), but item {i} is {Values.Describe(r)}.")).ToList();
		var at = call.Arg(0, "row");
		var column = call.Arg(2, "column");
		// row and column are picked when present at all. rows and columns are flags read for
		// truthiness.
		bool wholeRow = at is not null, wholeColumn = column is not null;
		bool eachRow = Values.Truthy(call.Arg(1, "rows")), eachColumn = Values.Truthy(call.Arg(3, "columns"));
		if (wholeRow && eachRow)
			throw call.Error("->cells() takes row: or rows, not both: row: 0 picks one row, and rows gives every row.");
		if (wholeColumn && eachColumn)
			throw call.Error("->cells() takes column: or columns, not both: column: 0 picks one column, and columns gives every column.");
		if (eachRow && eachColumn)
			throw call.Error("rows and columns read the same cells two ways, so give one: ->cells(rows) is a list of rows, and ->cells(columns) a list of columns.");
		// These checks reject four mixes. column: together with rows is not among them, and it
		// returns that column.
		if (wholeRow && eachColumn)
			throw call.Error($"One row already crosses every column, so columns adds nothing: use ->cells(row: {Values.ToStr(at)}), or ->cells(row: {Values.ToStr(at)}, column: 0) for one cell.");

		// The longest row bounds a column index, and it is 0 when there are no rows.
		int widest = rows.Select(r => r.Count).DefaultIfEmpty(0).Max();

		if (wholeRow)
		{
			var row = rows[GridIndex(call, at, rows.Count, "row")];
			// The column is checked against this row's own length, so uneven rows give an error
			// naming that row's count. A whole row is copied, so changing the result leaves the
			// grid as it was.
			return wholeColumn ? row[GridIndex(call, column, row.Count, "column", $"Row {Values.ToStr(at)} has {row.Count} cell{(row.Count == 1 ? "" : "s")}")] : row.ToList();
		}
		if (wholeColumn)
			return GridColumn(rows, GridIndex(call, column, widest, "column", widest == 0 ? null : $"The longest row has {widest} cell{(widest == 1 ? "" : "s")}"));
		if (eachColumn)
			return Enumerable.Range(0, widest).Select(i => (object)GridColumn(rows, i)).ToList();
		// The default, and rows, both give a copy of each row.
		return rows.Select(r => (object)r.ToList()).ToList();
	}

	/// <summary>The cells a grid's rows say sit in one position, top to bottom, left out by any row too short to reach it — so a grid's rows may be uneven.</summary>
	static List<object> GridColumn(List<List<object>> rows, int at) => rows.Where(r => at < r.Count).Select(r => r[at]).ToList();

	/// <summary>An exact integer in a row's or column's place, counted from the front or, with a minus, the back — -1 being the last.</summary>
	static int GridIndex(CallContext call, object? at, int count, string what, string? counted = null)
	{
		// The label passed to ToNumber says whether a row or a column could not be read as a
		// number.
		var number = Values.ToNumber(at, what == "row" ? "A row" : "A column");
		// Rejects fractions such as 1.5 before any index is worked out.
		if (number != Math.Floor(number))
			throw call.Error($"A {what} is a whole number from 0 (or from -1 for the last), not {Values.ToStr(at)}.");
		// A negative index counts back from count, so -1 of 3 is 2, and -4 of 3 is -1, which is
		// out of range.
		var index = number < 0 ? count + (long)number : (long)number;
		// The range is checked on a long before the narrowing at the return, so that cast cannot
		// lose the value.
		if (index is < 0 || index >= count)
		{
			// counted lets a caller replace the general count with a sentence about one row or the
			// longest row.
			var tally = counted ?? $"The list has {count} {what}{(count == 1 ? "" : "s")}";
			throw call.Error($"{tally}, so there is no {what} {Values.ToStr(at)}. {(what == "row" ? "Rows" : "Columns")} count from 0, and -1 is the last.");
		}
		return (int)index;
	}

	/// <summary>
	/// The C# remainder keeps the sign of the dividend, so -1 % 4 is -1. Adding count and taking
	/// the remainder again gives 3. count must not be zero.
	/// </summary>
	static int WrapIndex(int index, int count) => (index % count + count) % count;

	/// <summary>
	/// Each partial product equals n-k+i choose i, so it stays a whole number. For n 4 and k 2 it
	/// goes 1 to 3 to 6. Using double lets a huge count grow large rather than wrap, so it still
	/// exceeds the limit.
	/// </summary>
	static double Choose(int n, int k)
	{
		double ways = 1.0;
		for (int i = 1; i <= k; i++)
			ways = ways * (n - k + i) / i;
		return ways;
	}

	/// <summary>
	/// Multiplies n by each smaller number k times, so n 3 and k 2 gives 3 × 2 = 6.
	/// </summary>
	static double Arrange(int n, int k)
	{
		double ways = 1.0;
		for (int i = 0; i < k; i++)
			ways *= n - i;
		return ways;
	}

	static void CheckArrangements(CallContext call, string method, double count)
	{
		// The error carries "Limit" as its second argument.
		if (count > MaxArrangements)
			throw call.Error(string.Format(CultureInfo.InvariantCulture, "{0} would make more than the {1:N0} lists it allows. Pick fewer items or a smaller size.", method, MaxArrangements), "Limit");
	}

	static SetValue Set(object target) => (SetValue)target;

	/// <summary>
	/// When SetValue.ItemsOf gives null for the argument, the error names the call and describes
	/// what was passed.
	/// </summary>
	static IEnumerable<object> OtherItems(CallContext call, int i) =>
		SetValue.ItemsOf(call.Need(i)) ?? throw call.Error($"{call.Display} needs a set or a list, but got {Values.Describe(call.Arg(i))}.");

	static SetValue OtherSet(CallContext call, int i) =>
		Values.Unwrap(call.Need(i)) as SetValue ?? SetValue.Of(OtherItems(call, i), null);

	static void RegisterSetMethods(PackageBuilder p)
	{
		const string set = "set";

		p.Method(set, "count", "", "How many items the set has.", "number", (t, c) => (double)Set(t).Count);

		p.Method(set, "is_empty", "", "True when the set has no items.", "bool", (t, c) => Set(t).Count == 0);

		p.Method(set, "contains", "item", "True when the item is in the set, matched with ===. It stays quick " +
			"however big the set gets, and so does item in $set.", "bool", (t, c) => Set(t).Contains(c.Arg(0)));

		p.Method(set, "add", "items...", "A new set with the items added. An item the set has already is " +
			"left where it is.", set, (t, c) => Set(t).AddAll(c.Args));

		p.Method(set, "remove", "items...", "A new set without the items. An item the set doesn't have is " +
			"ignored.", set, (t, c) => Set(t).RemoveAll(c.Args));

		p.Method(set, "union", "other: set|list", "The items of both: this set's first, then the new ones " +
			"from other. $set + $other gives this too.", set, (t, c) => Set(t).AddAll(OtherItems(c, 0)));

		p.Method(set, "intersect", "other: set|list", "The items that are in other too, in this set's order.", set, (t, c) =>
		{
			var other = OtherSet(c, 0);
			// Keep walks this set, which is why the result follows this set's order.
			return Set(t).Keep(other.Contains);
		});

		p.Method(set, "difference", "other: set|list, symmetric?: bool", "The items that aren't in other, " +
			"as $set - $other gives. With symmetric, the items in exactly one of the two: this set's, then " +
			"other's.", set, (t, c) =>
		{
			var mine = Set(t);
			var other = OtherSet(c, 0);
			// Holds the items found only in this set. Symmetric adds other's unshared items after
			// them.
			var left = mine.Keep(item => !other.Contains(item));
			if (!c.Bool(1, false))
				return left;
			return left.AddAll(other.Where(item => !mine.Contains(item)));
		});

		p.Method(set, "is_subset", "of: set|list, strict?: bool", "True when every item is also in of. With " +
			"strict, of must have at least one item more. Turn it round for a superset: " +
			"$big->is_subset(of: $small) asks the other way.", "bool", (t, c) =>
		{
			var mine = Set(t);
			var of = OtherSet(c, 0);
			// The subset test checks every item of this set against of. strict also needs of to be
			// larger, so {a} is a strict subset of {a, b}, while {a, b} is not a strict subset of
			// itself.
			return mine.All(of.Contains) && (!c.Bool(1, false) || of.Count > mine.Count);
		});

		p.Method(set, "overlaps", "other: set|list", "True when the two share at least one item. " +
			"not $a->overlaps($b) is true when they have nothing in common.", "bool", (t, c) =>
		{
			var mine = Set(t);
			// Reads other's items without making them a set, and stops at the first one this set
			// contains.
			return OtherItems(c, 0).Any(mine.Contains);
		});

		// Each borrowed method runs the list handler on the set's items copied into a list.
		foreach (var (name, signature, returns, summary) in SetCallbacks)
		{
			// Throws at registration when the list method is absent.
			var list = p.Registered("list", name) ?? throw new InvalidOperationException($"Sets borrow ->{name}() from lists, which don't have it.");
			p.Method(set, name, signature, summary, returns, (t, c) =>
			{
				var items = Set(t);
				var result = list.Handler(items.ToList(), c);
				// each gives back the original set and drops the list handler's result.
				if (name == "each")
					return items;
				// When the declared return type is set and the list handler gave a list, that list
				// becomes a set again. map drops the item type because mapped values can be of
				// another kind, while the others keep it.
				if (returns == "set" && Values.Unwrap(result) is List<object> kept)
					return SetValue.Of(kept, name == "map" ? null : items.ItemType);
				return result;
			}).Info.IgnoresCallbackResult = list.Info.IgnoresCallbackResult;
		}

		// Gives each set method, by its name, a sample script.
		p.Examples([
			("set->count", "(['red', 'green', 'red'] as set)->count()"),
			("set->is_empty", "([] as set)->is_empty()"),
			("set->contains", "(['a', 'e', 'i'] as set)->contains('e')"),
			("set->add", "(['apple', 'pear'] as set)->add('fig', 'pear')"),
			("set->remove", "(['apple', 'pear', 'fig'] as set)->remove('pear')"),
			("set->union", "(['tea', 'milk'] as set)->union(['milk', 'juice'])"),
			("set->intersect", "(['flour', 'eggs', 'milk'] as set)->intersect(['eggs', 'flour'])"),
			("set->difference", "(['tea', 'milk'] as set)->difference(['milk', 'juice'], symmetric)"),
			("set->is_subset", "(['flour', 'eggs'] as set)->is_subset(of: ['flour', 'eggs', 'milk'])"),
			("set->overlaps", "(['nuts', 'milk'] as set)->overlaps(['flour', 'milk'])"),
			("set->all", "(['ada', 'grace'] as set)->all(fn(name) => $name->count() >= 3)"),
			("set->any", "(['ada', 'grace'] as set)->any(fn(name) => $name->starts_with('g'))"),
			("set->average", "([70, 90, 70, 80] as set)->average()"),
			("set->count_by", "(['tea', 'toast', 'jam'] as set)->count_by(fn(word) => $word->first())"),
			("set->each", "(['ada', 'grace'] as set)->each(fn(name) => $name->upper())"),
			("set->filter", "([3, 8, 12, 5] as set)->filter(fn(number) => $number > 4)"),
			("set->find", "(['ada', 'grace'] as set)->find(fn(name) => $name->count() > 3)"),
			("set->group_by", "(['apple', 'avocado', 'banana'] as set)->group_by(fn(food) => $food->first())"),
			("set->join", "(['news', 'tech', 'news'] as set)->join(' / ')"),
			("set->map", "(['tea', 'jam', 'toast'] as set)->map(fn(word) => $word->count())"),
			("set->max", "([4, 9, 2] as set)->max()"),
			("set->min", "([4, 9, 2] as set)->min()"),
			("set->reduce", "([3, 5, 3] as set)->reduce(fn(total, price) => $total + $price, 10)"),
			("set->reject", "([3, 8, 12, 5] as set)->reject(fn(number) => $number > 4)"),
			("set->sort", "([70, 90, 70, 80] as set)->sort(order: desc)"),
			("set->sum", "([1, 2, 2, 5] as set)->sum()"),
		]);
	}

	static void RegisterShapeMethods(PackageBuilder p)
	{
		// One signature and one help text serve both the list and the text versions of shapes.
		const string signature = "mask?: any, square?: bool, rectangle?: bool, line?: bool, circle?: bool, " +
			"of?: any, rotated?: bool, size?: number, radius?: number, distance?: straight|steps|moves, " +
			"repeated?: bool, blank?: any";
		const string about = "Every place a mask fits (->shapes(Tree), or ->shapes([Block, Ell]) for several), " +
			"and every square, rectangle, line or circle (name one or several: ->shapes(square, circle, of: '#')) " +
			"made by the cells that hold of: (a value, or a regex). It looks through text (each line a row, each " +
			"character a cell, a blank line between layers), a list of values (one row), a grid " +
			"($grid[row][column]) or a 3D list ($cube[layer][row][column]); the built-in shapes also take a list " +
			"of points { row, column }. A mask is a type that extends Mask: its layout is a picture, one character " +
			"a cell, and each character matches a cell holding the same character, unless its symbols say " +
			"otherwise (a value, a regex, a fn(cell), same for cells that all hold one value, or any for a cell " +
			"that isn't part of the shape). A layout can be a regex too, which reads cells along a row, any " +
			"length. With repeated, the mask is stamped again and again from the top left until it covers the " +
			"input, the copies at the edges cut off: every copy must hold what the first does, and each match is " +
			"the first copy, with copies, how many there were (a regex layout gives one match per size that " +
			"fits, smallest first). blank: (a value, a regex or a fn(cell)) names the input cells that fit " +
			"anything, and copies and same cells fill each other's blanks in. Each match is { kind, points }: " +
			"kind is the mask's name or the shape, and each point is { row, column, value } (with symbol for a " +
			"mask, and layer in 3D). With rotated, a mask is tried turned every way the input allows (back to " +
			"front in a row, the four quarter turns in a grid, all 24 ways round in 3D), and squares, rectangles " +
			"and lines may lean. A line needs size:, and a circle radius: and distance: straight (the default), " +
			"steps or moves.";

		p.Method("list", "shapes", signature, about, "list", (t, c) => FindShapes(c, L(t)));
		// Text is first turned into cells by TextCells. A list is passed on as it is.
		p.Method("string", "shapes", signature, about, "list", (t, c) => FindShapes(c, TextCells(S(t))));
	}

	static List<object> TextCells(string text)
	{
		// Exactly one layer gives its rows directly as a grid. Several layers, or none, give a
		// list of layers, and none gives an empty list.
		var layers = MaskLayout.Layers(text, true);
		if (layers.Count != 1)
			return layers.Select(layer => (object)LayerCells(layer)).ToList();
		return LayerCells(layers[0]);
	}
}

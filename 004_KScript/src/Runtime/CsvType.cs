/*
 * Gives KScript a `csv` type: text is accepted only when Csv.Problem finds nothing wrong with it,
 * and it is kept verbatim as NativeText. Its members read that text again on each use. The
 * `headers` field and equality use an untyped, headerless read. ->cells() splits the text into
 * lines and picks header names. It narrows the lines to one row when asked, then returns a single
 * cell, a column, every column or every row. Column does the per-column walk, and ColumnIndex
 * turns a column: argument into a position.
 */
using KScript.Metadata;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// <c>csv</c>: text that holds valid CSV, such as a ```csv block. The contents stay <see cref="NativeText"/>; the type marks
/// them as CSV, so ->cells() can read them.
/// </summary>
public sealed class CsvType : NativeType
{
    public const string TypeName = "csv";

    public override string Name => TypeName;

    public override string Description =>
        "Text that holds valid CSV, such as a ```csv block. ->cells() reads its rows, columns and cells.";

    public override string Example => "'name,age'";

    public override RawText RawText => RawText.Word;

    public override bool TakesBareWords => false;

    public override string Article => "valid";

    public override IReadOnlyList<string> StringMethods => NativeTypes.Searchable;

    public override IReadOnlyList<string> Completions => Array.Empty<string>();

    /// <summary>
    /// Two csv values are equal when their cells read as text match, rather than when the raw text
    /// matches.
    /// </summary>
    public override Equality Equality => Equality.By((a, b) => Values.StrictEquals(Cells((NativeText)a), Cells((NativeText)b)));

    public override Ordering Ordering => Ordering.None;

    public override Iteration Iteration => Iteration.None;

    protected override void DeclareOperators(NativeOperators o) { }

    protected override void DeclareListMembers(NativeListMembers l) { }

    protected override void DeclareMembers(NativeMembers m)
    {
        // Only true when Csv.HasHeader says the first line isn't all numbers; the untyped read
        // keeps that line's cells as text, and each is passed through Values.ToStr.
        m.Field("headers", "list", "The names on its first line: ['fruit', 'price'] for a csv that starts fruit,price. Empty when the first line is all numbers, as that line is data.", (t, _) => Csv.HasHeader(((NativeText)t).Text) && Cells((NativeText)t).FirstOrDefault() is List<object> header
                ? header.Select(Values.ToStr).Cast<object>().ToList()
                : [],
            """
            <let name="prices" value="```csv
              fruit,price
              apple,3
              plum,5
              ```" />
            <!-- ['fruit', 'price']: the first line names the columns -->
            <echo>{ $prices.headers }</echo>
            """);

        // The argument slots used by Cells follow this signature's order: row 0, rows 1, column 2,
        // columns 3, header 4, and the result then goes through Shapes.MapJson with 5, the as:
        // slot.
        m.Method("cells", "(row: number | rows: bool)?, (column: any | columns: bool)?, header?: bool, as?: type",
            "Its cells. On its own, or with `rows`, every row; with `columns`, every column. " +
            "row: picks one row, counted from 0 (-1 is the last); column: picks one column, named by its header or counted from 0. " +
            "A row and a column together give the one cell where they meet, and `rows` with column: gives every row's cell in that column. " +
            "Rows are maps keyed by the header line, or lists of cells when there isn't one; columns are a map of lists keyed by the header line, or a list of lists. " +
            "Without a header, rows may be different lengths: a column skips the rows too short to reach it. " +
            "The first line is a header unless every cell on it is a number: say `header` or `not header` to choose. " +
            "Cells written as numbers come out as numbers. Cells may be split by commas, tabs, semicolons, or spaces between numbers. " +
            "With as: a type, the result is checked and turned into it.",
            "any",
            (t, c) => Shapes.MapJson(c, Cells(c, (NativeText)t), 5),
            """
            <let name="prices" value="```csv
              fruit,price
              apple,3
              plum,5
              ```" />
            <!-- 'apple': the header line names each row's keys -->
            <echo>{ $prices->cells(row: 0).fruit }</echo>
            <!-- [3, 5]: the cells under the price header, as numbers -->
            <echo>{ $prices->cells(column: 'price') }</echo>
            <!-- 5: row 1 is plum, and its price is 5 -->
            <echo>{ $prices->cells(row: 1, column: 'price') }</echo>
            <!-- { fruit: ['apple', 'plum'], price: [3, 5] }: every column, keyed by its header -->
            <echo>{ $prices->cells(columns) }</echo>
            <let name="readings" value="```csv
              387
              942
              945
              ```" />
            <!-- 2274: every line is a number, so there's no header and every line is a row -->
            <echo>{ $readings->cells(column: 0)->sum() }</echo>
            <let name="puzzle" value="```csv
              -903 -642 446
              200 818
              ```" />
            <!-- [-903, -642, 446]: spaces split the numbers on each line -->
            <echo>{ $puzzle->cells(row: 0) }</echo>
            <!-- [[-903, 200], [-642, 818], [446]]: the second row is too short for the third column -->
            <echo>{ $puzzle->cells(columns) }</echo>
            """);

        m.Method("save", "path: string", "Writes the CSV to a file. Adds .csv when the path has no extension.", "null",
            (t, c) =>
            {
                // A csv with no module gives a null directory; the type name goes along with the
                // text and the target path.
                FencedFile.Write(c.Host, c.Str(0), c.Module?.Directory, TypeName, ((NativeText)t).Text);

                return null;
            },
            """
            <let name="prices" value="```csv
              fruit,price
              apple,3
              plum,5
              ```" />
            <!-- writes prices.csv: the name has no extension, so .csv is added -->
            <do>$prices->save('prices')</do>
            """);
    }

    public override (object? Value, string? Problem) Parse(string text)
    {
        // Csv.Problem gives null for valid text, and otherwise gives the message that becomes the
        // parse problem.
        string? problem = Csv.Problem(text);

        return problem == null
            ? (new NativeText(TypeName, text, null), null)
            : (null, problem);
    }

    /// <summary>
    /// Reads every line as a row, the first included, with cells left as text; equality and
    /// `headers` both rely on this raw form.
    /// </summary>
    static List<object> Cells(NativeText csv) => Csv.Read(null, new StringReader(csv.Text), header: false, typed: false);

    // ->cells(): the cells a csv has to give.

    static object Cells(CallContext call, NativeText csv)
    {
        // The first line is a name for each cell unless it reads as numbers: `387,942,945` counts rows, `fruit,price` names columns. `header` or `not header` decides instead.
        bool header = call.Has(4, "header") ? Values.Truthy(call.Arg(4, "header")) : Csv.HasHeader(csv.Text);
        // Each row keeps the line it's on, for error messages.
        List<(long Line, string[] Cells)> lines = Csv.Lines(call, csv.Text);
        // Null names means no header: rows are then lists, and string column names are refused.
        string[]? names = header && lines.Count > 0 ? lines[0].Cells : null;

        // Named rows become maps keyed by these names, so an empty or repeated name would lose
        // cells; names are compared by exact ordinal text.
        if (names != null && (names.Any(string.IsNullOrEmpty) || names.Distinct(StringComparer.Ordinal).Count() != names.Length))
            throw call.Error("CSV headers must be nonempty and unique. When the first line is data, say so: ->cells(not header).", "Format");

        // Under a header, row 0 is the first line after it, so row and line numbers differ by one.
        List<(long Line, string[] Cells)> rows = header ? [.. lines.Skip(1)] : lines;

        // What to give: all the rows, a row's cells, a column's cells, or rows' cells in one column.
        object? at = call.Arg(0, "row");
        object? column = call.Arg(2, "column");
        bool byRow = at != null;
        bool byColumn = column != null;
        // `rows` only takes part in the conflict checks below; `rows` with column: takes the same
        // path as column: alone.
        bool allRows = Values.Truthy(call.Arg(1, "rows"));
        bool allColumns = Values.Truthy(call.Arg(3, "columns"));

        // These checks reject the four pairs that can't be combined before any rows are picked.
        if (byRow && allRows)
            throw call.Error("->cells() takes row: or rows, not both: row: 0 picks one row, and rows gives every row.", "Argument");

        if (byColumn && allColumns)
            throw call.Error("->cells() takes column: or columns, not both: column: 0 picks one column, and columns gives every column.", "Argument");

        if (allRows && allColumns)
            throw call.Error("rows and columns read the same cells two ways, so give one: ->cells(rows) is a list of rows, and ->cells(columns) a list of columns.", "Argument");

        if (byRow && allColumns)
            throw call.Error($"A row's cells are already one a column, so columns adds nothing: use ->cells(row: {Values.ToStr(at)}), or ->cells(row: {Values.ToStr(at)}, column: 0) for one cell.", "Argument");

        if (byRow)
        {
            // Converting the argument to a number can fail inside Values.ToNumber before the
            // whole-number check.
            double index = Values.ToNumber(at, "A row");

            if (index != Math.Floor(index))
                throw call.Error($"A row is a whole number from 0 (or from -1 for the last), not {Values.ToStr(at)}.", "Argument");

            // Negative rows count from the end: with 3 rows, -1 gives 3 + -1 = 2, the last, and -4
            // gives -1, which fails below.
            int n = index < 0 ? rows.Count + (int)index : (int)index;

            if (n < 0 || n >= rows.Count)
                throw call.Error($"The csv has {rows.Count} row{(rows.Count == 1 ? "" : "s")}{(header ? " under its header" : "")}, so it has no row {Values.ToStr(at)}. Rows count from 0.", "Argument");

            // Narrowing to the one row lets the column and all-rows paths below serve row: as
            // well; the all-rows path then unwraps it.
            rows = [rows[n]];
        }

        if (byColumn)
        {
            // ColumnIndex doesn't compare the number with any row's width; the checks below report
            // a column that is too far.
            int n = ColumnIndex(call, names, column);

            if (byRow)
            {
                (long line, string[] cells) = rows[0];

                if (n >= cells.Length)
                    throw call.Error($"Line {line} of the csv has {cells.Length} cell{(cells.Length == 1 ? "" : "s")}, so it has no column {n}.", "Format");

                return Csv.Cell(cells[n], typed: true);
            }

            // Gives a list even for a single picked row, as the column's cells over the remaining
            // rows.
            return Column(call, rows, names, n);
        }

        if (allColumns)
        {
            // One list per column: the header's width, or else the longest row's.
            int width = names?.Length ?? rows.Select(r => r.Cells.Length).DefaultIfEmpty(0).Max();

            // Under a header, Column throws for any row shorter than the header, so every list
            // here is as long as the rows.
            List<List<object>> columns = Enumerable.Range(0, width).Select(n => Column(call, rows, names, n)).ToList();

            // With a header the result is a map from each name to its column; otherwise it is a
            // list of lists in column order.
            return names != null
                ? names.Zip(columns).ToDictionary(column => column.First, column => (object)column.Second, StringComparer.Ordinal)
                : columns.Cast<object>().ToList();
        }

        var all = new List<object>();

        foreach ((long line, string[] cells) in rows)
        {
            if (names == null)
            {
                // Without a header each row is a list of its own length, and rows may differ.
                all.Add(cells.Select(field => Csv.Cell(field, true)).ToList());
            }
            else
            {
                // Under a header a row with too many or too few cells can't pair each cell with a
                // name, so either case fails.
                if (cells.Length != names.Length)
                    throw call.Error($"Line {line} of the csv has {cells.Length} cell{(cells.Length == 1 ? "" : "s")} and the header has {names.Length}, so it can't be a row of named cells. " +
                        "If the first line is data too, say so: ->cells(not header).", "Format");

                all.Add(names.Zip(cells).ToDictionary(field => field.First, field => Csv.Cell(field.Second, true), StringComparer.Ordinal));
            }
        }

        // After row: there's exactly one entry, returned alone rather than in a list.
        return byRow ? all[0] : all;
    }

    /// <summary>
    /// Column <paramref name="n"/> of <paramref name="rows"/>: its cell on every row that has one. Without a header a short row leaves
    /// the column out, and under one it fails; a number too large for every row fails, naming the widest.
    /// </summary>
    static List<object> Column(CallContext call, List<(long Line, string[] Cells)> rows, string[]? names, int n)
    {
        // Empty rows give an empty list rather than an error, since the reach check below needs at
        // least one row.
        var column = new List<object>();

        foreach ((long line, string[] cells) in rows)
        {
            // Cells are typed here, so `3` comes out as a number and `apple` as text.
            if (n < cells.Length)
            {
                column.Add(Csv.Cell(cells[n], typed: true));
            }
            else if (names != null)
            {
                // Under a header each row says how many cells it has, so a row short of this column is as wrong as a long one.
                throw call.Error($"Line {line} of the csv has {cells.Length} cell{(cells.Length == 1 ? "" : "s")}, so it has no column {n}.", "Format");
            }
        }

        // Without a header, short rows are skipped silently, so only a column no row reaches at
        // all is an error: rows of 3 and 2 cells asked for column 3 report columns 0 to 2.
        if (column.Count == 0 && rows.Count > 0)
        {
            int widest = rows.Max(r => r.Cells.Length);

            throw call.Error($"No row of the csv reaches column {n}: the longest has {widest} cell{(widest == 1 ? "" : "s")}, so columns go from 0 to {widest - 1}.", "Format");
        }

        return column;
    }

    /// <summary>
    /// Which column a column: argument names: by its header, or counted from 0. A whole number names a column whether or not there's a
    /// header to count it in.
    /// </summary>
    static int ColumnIndex(CallContext call, string[]? names, object at)
    {
        // Matches on the unwrapped value, but the number branch passes the original argument on to
        // Values.ToNumber.
        switch (Values.Unwrap(at))
        {
            case string field when names != null:

                // The match is exact and case-sensitive: 'Price' won't find a `price` header.
                int index = Array.IndexOf(names, field);

                if (index < 0)
                    throw call.Error($"The csv has no column '{field}'. Its headers are: {string.Join(", ", names)}.", "Argument");

                return index;

            case string field:

                throw call.Error($"A column is named by the header line, and this csv has none. Count it from 0, such as ->cells(column: 0), instead of '{field}'.", "Argument");

            // Only a whole number of zero or more passes; unlike rows, columns have no counting
            // from the end.
            case double or System.Numerics.BigInteger:

                double n = Values.ToNumber(at, "A column");

                if (n < 0 || n != Math.Floor(n))
                    throw call.Error($"A column is a whole number from 0, not {Values.ToStr(at)}.", "Argument");

                return (int)n;

            default:

                throw call.Error("Name the column by its header, ->cells(column: 'price'), or count it from 0, ->cells(column: 0).", "Argument");
        }
    }
}

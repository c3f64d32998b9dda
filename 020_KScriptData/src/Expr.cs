using KScript.Runtime;
using KScript.Syntax.Text;

namespace KScript.Data;

/// <summary>
/// The model filter language, built in KScript and walked here into SQL. It is a language value:
/// `field == value or field > 3` needs no quoting, and a value in it is bound as a parameter.
/// One small tree, printed once, for every backend.
/// Payloads are engine types – <c>object?</c> in here meaning a KScript value, exactly as
/// everywhere else in the runtime.
/// </summary>
internal abstract class SqlExpr;

/// <summary>A column. Unqualified in a row query; qualified in a subquery, where it names the outer row.</summary>
internal sealed class SqlColumn(string name, Column? column = null, string? table = null) : SqlExpr
{
    public string Name { get; } = name;
    public string? Table { get; } = table;
    public Column? Column { get; } = column;
}

/// <summary>A value, bound as a parameter. Its column, when there is one, decides how it is stored.</summary>
internal sealed class SqlValue(object? value, Column? column = null) : SqlExpr
{
    /// <summary>
    /// The value is converted only when printed, by ForColumn, so a wrong enum word or text for a
    /// password column fails at that point.
    /// </summary>
    public object? Value { get; } = value;
    public Column? Column { get; } = column;
}

/// <summary>A parenthesised list, for IN.</summary>
internal sealed class SqlList(IReadOnlyList<SqlExpr> items) : SqlExpr
{
    public IReadOnlyList<SqlExpr> Items { get; } = items;
}

/// <summary>A binary operation.</summary>
internal sealed class SqlBinary(string op, SqlExpr left, SqlExpr right) : SqlExpr
{
    public string Op { get; } = op;
    public SqlExpr Left { get; } = left;
    public SqlExpr Right { get; } = right;
}

/// <summary>A unary operation, prefix or postfix.</summary>
internal sealed class SqlUnary(string op, SqlExpr operand) : SqlExpr
{
    public string Op { get; } = op;
    public SqlExpr Operand { get; } = operand;
}

/// <summary>A function call, named through the dialect; with no arguments it is called with `*`.</summary>
internal sealed class SqlCall(string name, params SqlExpr[] args) : SqlExpr
{
    public string Name { get; } = name;
    public IReadOnlyList<SqlExpr> Args { get; } = args;
}

/// <summary>`target matches regex`, in whichever dialect the engine speaks.</summary>
internal sealed class SqlMatch(SqlExpr target, RegexValue regex) : SqlExpr
{
    public SqlExpr Target { get; } = target;
    public RegexValue Regex { get; } = regex;
}

/// <summary>SQL already written, for what a backend can say that no portable expression can.</summary>
internal sealed class SqlRaw(string text) : SqlExpr
{
    public string Text { get; } = text;
}

/// <summary>A `CASE WHEN … THEN … ELSE … END` expression.</summary>
internal sealed class SqlCase(SqlExpr when, SqlExpr then, SqlExpr otherwise) : SqlExpr
{
    public SqlExpr When { get; } = when;
    public SqlExpr Then { get; } = then;
    public SqlExpr Otherwise { get; } = otherwise;
}

/// <summary>An aggregate or lookup run as a subquery on its own table, with its joins, filter and limit.</summary>
internal sealed class SqlSubquery(string select, string table, string? alias, SqlExpr? where,
    IReadOnlyList<(string Table, string Alias, SqlExpr Condition)>? joins = null,
    int? limit = null) : SqlExpr
{
    /// <summary>
    /// Ignored when SelectExpr is set.
    /// </summary>
    public string Select { get; } = select;

    /// <summary>The expression a subquery selects when it can't be phrased as SQL text alone.</summary>
    public SqlExpr? SelectExpr { get; init; }

    /// <summary>The column a subquery's value carries, when a word has none, so the value round-trips as it.</summary>
    public Column? ValueColumn { get; init; }

    public string Table { get; } = table;
    public string? Alias { get; } = alias;
    public SqlExpr? Where { get; } = where;
    public IReadOnlyList<(string Table, string Alias, SqlExpr Condition)> Joins { get; } =
        joins ?? Array.Empty<(string, string, SqlExpr)>();
    public int? Limit { get; } = limit;
}

/// <summary>SQL text and its parameters: what a backend actually runs.</summary>
internal sealed class SqlStatement(string text, IReadOnlyList<object?>? parameters = null)
{
    public string Text { get; } = text;
    public IReadOnlyList<object?> Parameters { get; } = parameters ?? [];

    /// <summary>
    /// Shows the text only, never the bound parameters.
    /// </summary>
    public override string ToString() => Text;
}

/// <summary>Builds one statement: SQL text with the dialect's parameter markers, in order.</summary>
internal sealed class SqlWriter(Dialect dialect)
{
    private readonly System.Text.StringBuilder sb = new();
    private readonly List<object?> parameters = [];

    public Dialect Dialect { get; } = dialect;

    public SqlWriter Append(string text) { sb.Append(text); return this; }

    public SqlWriter Name(string name) { sb.Append(Dialect.Quote(name)); return this; }

    /// <summary>
    /// The marker is numbered from the count after adding, starting at 1. This keeps parameters in
    /// the same order as their markers, as long as text is written left to right.
    /// </summary>
    public SqlWriter Value(object? value) { parameters.Add(value); sb.Append(Dialect.Parameter(parameters.Count)); return this; }

    /// <summary>Prints an expression; nested enough that it is parenthesised. fn marks an operand of an operator a
    /// dialect writes whole (LIKE, REGEXP, concatenation), grouped as any other operand; forbidBool one compared as
    /// text, so a boolean value is sent as its text rather than as a boolean the engine won't compare with text.</summary>
    public SqlWriter Expr(SqlExpr e, bool nested = false, bool fn = false, bool forbidBool = false)
    {
        nested |= fn || forbidBool;
        if (forbidBool && e is SqlValue { Value: bool flag }) return Value(flag ? "true" : "false");
        switch (e)
        {
            case SqlColumn c:
                // Qualified only inside a subquery, where the table name points at the outer row.
                if (c.Table is not null) Name(c.Table).Append(".");
                Name(c.Name);
                break;
            case SqlSubquery s:
                // A subquery brings its own parentheses, so it ignores nested.
                sb.Append("(SELECT ");
                // A computed expression is printed as an expression; otherwise the select text
                // is written as it stands.
                if (s.SelectExpr is not null) Expr(s.SelectExpr);
                else sb.Append(s.Select);
                sb.Append(" FROM "); Name(s.Table);
                if (s.Alias is not null) sb.Append(" AS ").Append(Dialect.Quote(s.Alias));
                foreach (var (table, alias, condition) in s.Joins)
                {
                    sb.Append(" INNER JOIN "); Name(table).Append(" AS ").Name(alias).Append(" ON ");
                    // Nested, so an OR inside the join condition stays grouped before a following
                    // JOIN or WHERE.
                    Expr(condition, nested: true);
                }
                if (s.Where is not null) { sb.Append(" WHERE "); Expr(s.Where); }
                // The dialect writes the limit clause, including when there is none.
                sb.Append(Dialect.Limit(s.Limit)).Append(')');
                break;
            case SqlValue v:
                // By the column's kind, so a boolean compares as the driver stores it, and a date
                // as the text the stored dates sort as.
                Value(Rows.ForColumn(v.Value, v.Column, Dialect));
                break;
            case SqlList l:
                sb.Append('(');
                // Items are printed unnested: inside the list's own parentheses, commas already
                // separate them.
                for (var i = 0; i < l.Items.Count; i++) { if (i > 0) sb.Append(", "); Expr(l.Items[i]); }
                sb.Append(')');
                break;
            case SqlBinary b:
                // `x IN []` is FALSE but `x NOT IN []` is TRUE – SQL Server and MySQL refuse the
                // empty list outright – so an empty list becomes the truth it already is.
                if (b.Op is "IN" or "NOT IN" && b.Right is SqlList { Items.Count: 0 })
                {
                    sb.Append(b.Op == "IN" ? "1 = 0" : "1 = 1");
                    break;
                }
                // Nested operands are wrapped, so the tree's grouping holds whatever SQL's
                // precedence. AND over (OR a b) and c prints "(a OR b) AND c", while the top level
                // prints bare.
                if (nested) sb.Append('(');
                // LIKE and concatenation are written differently by each engine, so the dialect
                // prints them whole.
                if (b.Op == "LIKE") Dialect.Like(this, b.Left, b.Right);
                else if (b.Op == "||") Dialect.Concat(this, b.Left, b.Right);
                else { Expr(b.Left, nested: true); sb.Append(' ').Append(b.Op).Append(' '); Expr(b.Right, nested: true); }
                if (nested) sb.Append(')');
                break;
            case SqlMatch m:
                if (nested) sb.Append('(');
                Dialect.Matches(this, m.Target, m.Regex);
                if (nested) sb.Append(')');
                break;
            case SqlRaw r:
                sb.Append(r.Text);
                break;
            case SqlUnary u:
                // These postfix forms print after their operand.
                if (u.Op is "IS NULL" or "IS NOT NULL" or "IS NOT TRUE")
                {
                    if (nested) sb.Append('(');
                    Expr(u.Operand, nested: true);
                    sb.Append(' ').Append(u.Op);
                    if (nested) sb.Append(')');
                }
                else
                {
                    if (nested) sb.Append('(');
                    // A word operator (`not`, `exists`) keeps its space; a symbol such as `-`
                    // prints against its operand.
                    sb.Append(u.Op == "NOT" || u.Op == "EXISTS" ? u.Op + " " : u.Op);
                    Expr(u.Operand, nested: true);
                    if (nested) sb.Append(')');
                }
                break;
            case SqlCall f:
                sb.Append(Dialect.Function(f.Name)).Append('(');
                // A call with no arguments prints COUNT(*) style.
                if (f.Args.Count == 0) sb.Append('*');
                for (int a = 0; a < f.Args.Count; a++) { if (a > 0) sb.Append(", "); Expr(f.Args[a]); }
                sb.Append(')');
                break;
            case SqlCase c:
                // Each part is nested, so an operator inside a branch can't run into THEN or ELSE.
                sb.Append("CASE WHEN "); Expr(c.When, nested: true);
                sb.Append(" THEN "); Expr(c.Then, nested: true);
                sb.Append(" ELSE "); Expr(c.Otherwise, nested: true);
                sb.Append(" END");
                break;
        }
        return this;
    }

    /// <summary>
    /// The parameters are copied, so writing more afterwards doesn't change a statement already
    /// built.
    /// </summary>
    public SqlStatement Build() => new(sb.ToString(), parameters.ToList());
}

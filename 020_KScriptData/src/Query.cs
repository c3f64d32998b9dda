using System.Text;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Data;

/// <summary>
///     A database query: a table, an optional model, and what to read from it. Immutable - every
///     ->where() or ->limit() gives back a new one, so a query can be built up, reused and passed around
///     without a method on it changing something it shouldn't.
/// </summary>
internal sealed record Query : IKObject
{
    /// <summary>
    /// Where, Pinned and Loose start null, so a new query matches every row.
    /// </summary>
    public Query(Database database, string table, ModelInfo model)
    {
        this.Database = database;
        this.Table = table;
        this.Model = model;
    }

    /// <summary>
    ///     The database the query runs on.
    /// </summary>
    public Database Database { get; private init; }

    /// <summary>
    ///     The table the query reads from.
    /// </summary>
    public string Table { get; private init; }

    /// <summary>
    ///     The model the rows will be loaded as, or null for a query into a table with no model class.
    /// </summary>
    public ModelInfo Model { get; private init; }

    /// <summary>
    ///     The whole condition: the pinned conditions ANDed with the loose ones added since.
    /// </summary>
    public SqlExpr Where { get; private init; }

    /// <summary>
    ///     The conditions Pin() fixed: every row has to meet them, whatever Or() adds after.
    /// </summary>
    private SqlExpr Pinned { get; init; }

    /// <summary>
    ///     The conditions added since the last Pin(), joined by AND or OR. Null when none were.
    /// </summary>
    private SqlExpr Loose { get; init; }

    /// <summary>
    ///     What to read from the database. Null reads every column, which is what a model always wants.
    /// </summary>
    public IReadOnlyList<string> Columns { get; private init; }

    /// <summary>
    ///     The ORDER BY, in the order ->order_by() was called.
    /// </summary>
    public IReadOnlyList<(SqlExpr Expr, bool Descending)> Order { get; private init; } =
        Array.Empty<(SqlExpr, bool)>();

    /// <summary>
    ///     The most rows to read, or null for no ->limit().
    /// </summary>
    public int? Limit { get; private init; }

    /// <summary>
    ///     The rows to skip, or null for no ->offset().
    /// </summary>
    public int? Offset { get; private init; }

    /// <summary>
    ///     Whether duplicate rows should be removed.
    /// </summary>
    public bool Distinct { get; private init; }

    /// <summary>
    ///     How ->with_trashed() and ->only_trashed() treat SoftDeletes: "with", "only" or null for the
    ///     default, which leaves out the rows that have been trashed.
    /// </summary>
    public string Trashed { get; private init; }

    /// <summary>
    ///     What the rows are locked for as they're read, or null for a plain read.
    /// </summary>
    public string LockMode { get; private init; }

    /// <summary>
    ///     Whether rows already locked are skipped rather than waited on.
    /// </summary>
    public bool SkipLocked { get; private init; }

    /// <summary>
    ///     The ->with() relations to load, with any nested modifications given as each lambda's argument.
    /// </summary>
    public IReadOnlyList<(string Path, ICallable Constrain)> Withs { get; private init; }
        = Array.Empty<(string, ICallable)>();

    /// <summary>
    ///     The ->with_count() relations to count, with any constrain lambda each was given.
    /// </summary>
    public IReadOnlyList<(string Name, ICallable Constrain)> Counts { get; private init; }
        = Array.Empty<(string, ICallable)>();

    /// <summary>
    ///     The relation this query was built from, if any.
    /// </summary>
    public Relation Relation { get; private init; }

    /// <summary>
    ///     The record the relation belongs to.
    /// </summary>
    public Record Parent { get; private init; }

    /// <summary>
    ///     The columns ->group_by() has added, which give the query a SELECT over groups and the
    ///     functions an aggregate over each group.
    /// </summary>
    public IReadOnlyList<SqlColumn> GroupBy { get; private init; } = Array.Empty<SqlColumn>();

    /// <summary>
    ///     The type name scripts see: grouped_query once ->group_by() has added columns, otherwise query.
    /// </summary>
    public string TypeName
    {
        get => GroupBy.Count > 0 ? "grouped_query" : "query";
    }

    /// <summary>
    ///     Printing has no CallContext to call a ->with_count() constrain or a relation's scope with,
    ///     so the text leaves those counts out; ->sql() shows them.
    /// </summary>
    public string ToText() =>
        $"query on {this.Table}: {(this with { Counts = this.Counts
            .Where(c => c.Constrain == null && this.Model.Relation(c.Name).Scope == null).ToList() }).SelectStatement().Text}";

    public override string ToString() => this.ToText();

    public bool TryGetMember(string name, out Object value)
    {
        value = name switch
        {
            "table" => this.Table,
            "model" => this.Model?.Type,
            _ => null
        };
        // "model" is reported as found even with no model, so scripts read nil instead of getting
        // an unknown member.
        return value != null || name == "model";
    }

    public bool TryCallMethod(CallContext call, string name, out Object result)
    {
        result = null;
        // Only the model's scopes are called here; any other name is reported as not handled.
        if (this.Model == null || !this.Model.IsScope(name))
        {
            return false;
        }

        result = this.Model.ApplyScope(call, this, name, call.Args, call.Named);
        return true;
    }

    /// <summary>
    ///     Adds a condition that every row has to meet.
    /// </summary>
    public Query And(SqlExpr condition) =>
        this.Narrowed(this.Loose == null ? condition : new SqlBinary("AND", this.Loose, condition));

    /// <summary>
    ///     Adds a condition one row only has to meet instead of every row, OR'd with what was added since
    ///     the last Pin().
    /// </summary>
    public Query Or(SqlExpr condition) =>
        this.Narrowed(this.Loose == null ? condition : new SqlBinary("OR", this.Loose, condition));

    /// <summary>
    ///     Rebuilds Where around a changed alternatives group, leaving Pinned alone.
    /// </summary>
    private Query Narrowed(SqlExpr loose)
    {
        // Where is always Pinned AND Loose, rebuilt whole on every change. Example: And(a), Pin(),
        // Or(b), Or(c) gives Pinned a and Loose b OR c, so Where is a AND (b OR c). Without the
        // Pin() it would be a OR b OR c. And() also joins onto Loose, so a later And(d) nests the
        // OR chain under it: (b OR c) AND d.
        return this with
        {
            Loose = loose,
            Where = this.Pinned == null ? loose : new SqlBinary("AND", this.Pinned, loose)
        };
    }

    /// <summary>
    ///     Fixes the conditions so far, so a later Or() is an alternative only among what comes after and
    ///     can't let through rows they exclude.
    /// </summary>
    public Query Pin() => this with { Pinned = this.Where, Loose = null };

    /// <summary>
    ///     Orders the result by what an expression comes to.
    /// </summary>
    public Query OrderBy(SqlExpr expr, bool descending) =>
        this with { Order = this.Order.Append((expr, descending)).ToList() };

    /// <summary>
    ///     Reads at most `limit` rows, or any number for null.
    /// </summary>
    public Query Taking(int? limit) => this with { Limit = limit };

    /// <summary>
    ///     Skips `offset` rows, or none for null.
    /// </summary>
    public Query Skipping(int? offset) => this with { Offset = offset };

    /// <summary>
    ///     Reads only the columns given, or all of them for null or an empty list.
    /// </summary>
    public Query Selecting(IReadOnlyList<string> columns) => this with { Columns = columns };

    /// <summary>
    ///     Removes duplicate rows from what's read.
    /// </summary>
    public Query Unique() => this with { Distinct = true };

    /// <summary>
    ///     Sets how SoftDeletes rows are treated: "with" includes the ones that were deleted, "only" reads
    ///     nothing else, and anything else leaves them out as ->get() always has.
    /// </summary>
    public Query WithTrashed(string mode) => this with { Trashed = mode };

    /// <summary>
    ///     Asks for the rows to be locked as they're read, for update unless shared is asked for. skip
    ///     takes the rows no one else holds a lock on rather than waiting for them.
    /// </summary>
    public Query Locking(string mode, bool skip) =>
        this with { LockMode = mode ?? this.LockMode ?? "update", SkipLocked = skip || this.SkipLocked };

    /// <summary>
    ///     Marks this as the query of a relation on a parent record.
    /// </summary>
    public Query Of(Relation relation, Record parent) => this with { Relation = relation, Parent = parent };

    /// <summary>
    ///     Adds columns to group by, which makes the query an aggregation over each group.
    /// </summary>
    public Query Grouping(IReadOnlyList<SqlColumn> columns) =>
        this with { GroupBy = this.GroupBy.Concat(columns).ToList() };

    /// <summary>
    ///     Orders the result randomly rather than by anything in it.
    /// </summary>
    public Query Shuffled() => this.OrderBy(new SqlRaw(Database.Dialect.Random), false);

    /// <summary>
    ///     Loads a relation (or a dotted chain of them) onto each model the query returns, with `constrain`
    ///     acting on the related query before it runs. Each step of the path has to be a relation, and
    ///     asking for the same path again replaces what was asked before.
    /// </summary>
    public Query Loading(string path, ICallable constrain)
    {
        if (this.Model == null)
        {
            throw new KScriptException(
                $"->with() loads a model's relations, and this query is on the table {this.Table}, which has no model.",
                "Argument");
        }

        var target = this.Model;
        // Each step is looked up on the previous step's target model. A misspelt path therefore
        // fails when ->with() is called, not when rows are loaded.
        foreach (var step in path.Split('.'))
        {
            target = target.NeedRelation(step.Trim(), " for ->with()").Target;
        }

        // The untrimmed path is the key, so giving the same path again replaces its constrain
        // rather than loading it twice.
        return this with
        {
            Withs = this.Withs.Where(w => w.Path != path).Append((path, constrain)).ToList()
        };
    }

    /// <summary>
    ///     Counts a relation into a column named `name`, with `constrain` (if not null) acting on the
    ///     counted query before it runs.
    /// </summary>
    public Query Counting(string name, ICallable constrain)
    {
        if (this.Model == null)
        {
            throw new KScriptException(
                $"->with_count() counts a model's relations, and this query is on the table {this.Table}, which has no model.",
                "Argument");
        }

        var relation = this.Model.NeedRelation(name, " for ->with_count()");
        if (!relation.ToMany)
        {
            throw new KScriptException(
                $"->with_count() counts a list of records, and {relation.Where} is one {relation.Target.Name}.",
                "Argument");
        }

        // The count column is named after the relation, so an earlier entry with this name is
        // replaced rather than kept beside it.
        return this with
        {
            Counts = this.Counts.Where(c => c.Name != name).Append((name, constrain)).ToList()
        };
    }

    /// <summary>
    ///     Resolves a column name, accepting a belongs-to relation's name for its foreign key as well. With
    ///     no model the name only has to be a valid identifier, since there's no schema to check it against.
    /// </summary>
    public SqlColumn ColumnNamed(string name, string where)
    {
        if (this.Model == null)
        {
            if (!ModelInfo.IsName(name))
            {
                throw new KScriptException($"'{name}' isn't a column name: use letters, digits and _.", "Argument");
            }

            return new SqlColumn(name);
        }

        var field = this.Model.Type.Field(name);
        // This is checked before relations, so a computed field is refused even if a relation has
        // the same name.
        if (field != null && field.Computed)
        {
            throw new KScriptException(
                $"{this.Model.Name}.{name} is worked out from other fields, so the database doesn't have it{where}.",
                "Argument");
        }

        var relation = this.Model.Relation(name);
        if (relation != null)
        {
            if (relation.Kind != RelationKind.BelongsTo)
            {
                throw new KScriptException(
                    $"{relation.Where} {relation.Describe()}, so it isn't a column{where}. Use a lambda: fn(x) => $x.{name}->any().",
                    "Argument");
            }

            // Example: a belongs-to relation author whose foreign key is author_id gives the
            // column author_id.
            return new SqlColumn(relation.ForeignKey, this.Model.Column(relation.ForeignKey));
        }

        return new SqlColumn(name, this.Model.Need(name, where));
    }

    /// <summary>
    ///     Turns a map of column names and values into one SQL equality, ANDed together, one per entry.
    ///     `null` becomes IS NULL and a list becomes IN. A record given for a relation's name stands for
    ///     its key.
    /// </summary>
    public SqlExpr Equalities(IEnumerable<KeyValuePair<string, object>> pairs, string method)
    {
        // An empty map leaves this null, which stands for no condition at all.
        SqlExpr condition = null;
        foreach (var kv in pairs)
        {
            var column = this.ColumnNamed(kv.Key, $" for ->{method}()");

            var value = kv.Value;
            var relation = this.Model?.Relation(kv.Key);
            if (relation != null)
            {
                // A list can mix records and plain keys; only the records are swapped for their
                // keys.
                value = value is List<object> many
                    ? many.Select(v => v is Record r ? ModelInfo.KeyOfTarget(relation, r) : v).ToList()
                    : value is Record one ? ModelInfo.KeyOfTarget(relation, one) : value;
            }

            // Example: {status: "open", owner: null, id: [1, 2]} gives status = "open" AND owner
            // IS NULL AND id IN (1, 2), each value typed by its column.
            SqlExpr match = value switch
            {
                null => new SqlUnary("IS NULL", column),
                List<object> alternatives => new SqlBinary("IN", column,
                    new SqlList(alternatives.Select(v => (SqlExpr)new SqlValue(v, column.Column)).ToList())),
                _ => new SqlBinary("=", column, new SqlValue(value, column.Column))
            };

            condition = condition == null ? match : new SqlBinary("AND", condition, match);
        }

        return condition;
    }

    /// <summary>
    ///     The query's own conditions with the SoftDeletes ones added, which is what SELECT, UPDATE and
    ///     DELETE share. Writing rows that have been deleted isn't something anyone intends.
    /// </summary>
    private SqlExpr Conditions(bool forWrite = false)
    {
        SqlExpr result = this.Where;
        // The default (Trashed null) adds deleted_at IS NULL, "only" adds IS NOT NULL, and "with"
        // adds nothing. Updates and deletes take this path too, so they skip trashed rows unless
        // the query asks for them.
        if (this.Model?.SoftDeletes == true && this.Trashed != "with")
        {
            SqlExpr trashed = new SqlUnary(this.Trashed == "only" ? "IS NOT NULL" : "IS NULL",
                new SqlColumn("deleted_at"));
            result = result == null ? trashed : new SqlBinary("AND", result, trashed);
        }

        return result;
    }

    /// <summary>
    ///     Writes the WHERE clause both SELECT and UPDATE/DELETE share.
    /// </summary>
    private void WriteWhere(SqlWriter w)
    {
        // Aggregate, Grouped, Update, Increment and Delete all write their WHERE here, so each of
        // them honours soft-deletes the way a read does.
        var condition = this.Conditions();
        if (condition != null)
        {
            w.Append(" WHERE ").Expr(condition, false);
        }
    }

    /// <summary>
    ///     The columns the SELECT reads: the ones selected, or all of them.
    /// </summary>
    private string SelectList(Dialect d)
    {
        // Null and an empty list both read "*".
        return this.Columns is { Count: > 0 } ? string.Join(", ", this.Columns.Select(d.Quote)) : "*";
    }

    /// <summary>
    ///     The CallContext the query is read under, so a ->with_count() constrain can be called while the
    ///     SELECT is written. Only Statement sets it.
    /// </summary>
    private CallContext CountCall { get; init; }

    public SqlStatement SelectStatement(string select = null, bool withOrder = true)
    {
        var dialect = this.Database.Dialect;
        // A `select` replaces the column list and leaves out the ->with_count() subqueries.
        // withOrder false leaves out ORDER BY, LIMIT/OFFSET and the lock together.
        var b = new SqlWriter(dialect).Append("SELECT ").Append(this.Distinct ? "DISTINCT " : string.Empty)
            .Append(select ?? this.SelectList(dialect));

        if (select == null)
        {
            // frame is only non-null when Statement built this copy. The constrain lambdas run
            // each time the SQL is written, once per counted relation.
            var frame = this.Counts.Count > 0 ? this.CountCall : null;
            for (var i = 0; i < this.Counts.Count; i++)
            {
                var relation = this.Model.Relation(this.Counts[i].Name);
                var narrowed = this.Counts[i].Constrain == null
                    ? null
                    : frame.Call(this.Counts[i].Constrain, relation.Base(frame)) as Query;
                if (this.Counts[i].Constrain != null && narrowed == null)
                {
                    throw new KScriptException(
                        $"The function given to ->with_count({relation.Name}: ...) must return the query.",
                        "Type");
                }

                // Each count is a correlated subquery aliased c1, c2 and so on in order. It is
                // read into a column named after the relation, e.g. comments becomes
                // comments_count.
                b.Append(", ").Expr(
                        relation.Subquery(frame, this.Table, $"c{i + 1}", "COUNT(*)", null, null, null, narrowed), false)
                    .Append(" AS ").Name($"{relation.Name}_count");
            }
        }

        b.Append(" FROM ").Name(this.Table);
        this.WriteWhere(b);
        if (withOrder && this.Order.Count > 0)
        {
            b.Append(" ORDER BY ");
            for (var i = 0; i < this.Order.Count; i++)
            {
                if (i > 0)
                {
                    b.Append(", ");
                }

                b.Expr(this.Order[i].Expr, false).Append(dialect.Direction(this.Order[i].Descending));
            }
        }

        if (withOrder)
        {
            b.Append(dialect.Limit(this.Limit, this.Offset));
        }

        if (this.LockMode != null && withOrder)
        {
            b.Append(dialect.Lock(this.LockMode, this.SkipLocked));
        }

        return b.Build();
    }

    /// <summary>
    ///     Builds an aggregate over the rows a query would read, wrapped in a subquery when they're limited
    ///     first, since the aggregate otherwise wouldn't see the limit.
    /// </summary>
    private SqlStatement Aggregate(SqlExpr aggregate)
    {
        var dialect = this.Database.Dialect;
        // Example: ->limit(10)->count() has to count at most 10 rows. A plain COUNT with the WHERE
        // would count every match, so the limited SELECT is read as subquery q.
        if (this.Limit != null || this.Offset != null || this.Distinct)
        {
            // Counts are cleared because their subqueries need the CountCall only Statement sets,
            // and the aggregate doesn't read them. The inner ORDER BY stays, since LIMIT needs it
            // to pick the rows.
            var inner = (this with { Counts = Array.Empty<(string, ICallable)>() }).SelectStatement();
            var sql = new SqlWriter(dialect).Expr(aggregate, false).Build().Text;
            // Only the inner statement's parameters are passed on, so the aggregate expression has
            // to be written with none of its own.
            return new SqlStatement($"SELECT {sql} AS v FROM ({inner.Text}) AS q", inner.Parameters);
        }

        var b = new SqlWriter(dialect).Append("SELECT ").Expr(aggregate, false).Append(" AS v FROM ")
            .Name(this.Table);
        this.WriteWhere(b);
        return b.Build();
    }

    /// <summary>
    /// CountCall is set only on a copy made for this read, so the query the script holds doesn't
    /// keep the CallContext.
    /// </summary>
    private SqlStatement Statement(CallContext call) =>
        (this.Counts.Count > 0 ? this with { CountCall = call } : this).SelectStatement();

    public List<object> Get(CallContext call)
    {
        var read = this.Database.Rows(call.Interpreter, this.Statement(call), this.Table)
            .Select(r => Records.Load(this, r, call))
            .ToList();
        // Table rows and empty results need no batching and no relation loading.
        if (this.Model == null || read.Count == 0)
        {
            return read;
        }

        var list = read.Cast<Record>().ToList();

        // To-many relations loaded while iterating over this list share one query over all of its keys
        // instead of one each (Relation.LoadMany).
        if (list.Count > 1)
        {
            // This only happens with two or more records; a single record has nothing to share a
            // query with.
            foreach (var record in list)
            {
                Records.State(record).Batch = list;
            }
        }

        if (this.Withs.Count > 0)
        {
            // Relations are loaded after Batch is set, so the loading itself can use the shared
            // queries.
            Relation.LoadPaths(call, this.Model, list, this.Withs);
        }

        // read and list hold the same records, so what was loaded onto list shows in what is
        // returned.
        return read;
    }

    /// <summary>
    ///     Reads the first row that matches, as a record, or null.
    /// </summary>
    public object First(CallContext call) =>
        (this.Limit == null ? this.Taking(1) : this).Get(call).FirstOrDefault();

    /// <summary>
    ///     Reads the first row that matches, or raises a model not found error.
    /// </summary>
    public object FirstOrFail(CallContext call, object id = null) =>
        this.First(call) ?? throw Records.NotFound(this.Model, this.Table, id);

    /// <summary>
    ///     Narrows a query to the row with this key.
    /// </summary>
    public Query ById(object id)
    {
        if (this.Model == null)
        {
            return this.And(new SqlBinary("=", new SqlColumn("id"), new SqlValue(id, null)));
        }

        var key = this.Model.KeyColumn;
        return this.And(new SqlBinary("=", new SqlColumn(key.Name, key), new SqlValue(id, key)));
    }

    /// <summary>
    ///     Counts the rows a query would read.
    /// </summary>
    public double Count(CallContext call)
    {
        // An aggregate without GROUP BY always yields one row, so [0] exists even when nothing
        // matches. Numbers reach scripts as doubles.
        var row = this.Database.Rows(call.Interpreter, this.Aggregate(new SqlCall("COUNT")), this.Table)[0];
        return Convert.ToDouble(row.Values.First(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    ///     Takes SUM, MIN, MAX or AVG of a column over the rows the query reads. MIN and MAX come back
    ///     as the column's own type, while SUM and AVG are always converted to numbers.
    /// </summary>
    public object Aggregate(CallContext call, string function, string column)
    {
        var c = this.ColumnNamed(column, $" for ->{function.ToLowerInvariant()}()");
        var rows = this.Database.Rows(call.Interpreter, this.Aggregate(new SqlCall(function, c)), this.Table);
        // Both a missing row and a DBNull come out as null here.
        var raw = rows.Count == 0 ? null : rows[0].Values.FirstOrDefault();
        if (raw is DBNull)
        {
            raw = null;
        }

        // SUM is 0 where nothing matched, not null: that's its unit, so totals add up instead of
        // stopping at the first record with nothing in the column.
        if (function == "SUM")
        {
            return raw == null ? 0d : Convert.ToDouble(raw, System.Globalization.CultureInfo.InvariantCulture);
        }

        if (raw == null)
        {
            return null;
        }

        if (function == "AVG")
        {
            return Convert.ToDouble(raw, System.Globalization.CultureInfo.InvariantCulture);
        }

        // MIN and MAX go through the column's conversion, as values loaded into a record do, so
        // the result keeps the column's type.
        return Rows.FromDb(raw, c.Column, call.Interpreter);
    }

    /// <summary>
    ///     Takes a function over each group ->group_by() made: a map keyed by the first group column's
    ///     values, nested one level deeper per further column, with the function's value for that group
    ///     at the bottom. With no column, the rows in each group are counted.
    /// </summary>
    public Dictionary<string, object> Grouped(CallContext call, string function, string column)
    {
        var dialect = this.Database.Dialect;
        // The method name in error messages is spelt the way scripts call it, so AVG is average.
        var c = column == null ? null : this.ColumnNamed(column, $" for ->{Method(function)}()");
        // With no column, COUNT counts the rows in each group.
        var measured = c == null ? new SqlCall("COUNT") : new SqlCall(function, c);

        var keys = new SqlWriter(dialect);
        for (var i = 0; i < this.GroupBy.Count; i++)
        {
            if (i > 0)
            {
                keys.Append(", ");
            }

            keys.Name(this.GroupBy[i].Name);
        }

        var keySql = keys.Build().Text;

        SqlStatement b;
        if (this.Limit != null || this.Offset != null || this.Distinct)
        {
            // A LIMIT, OFFSET or DISTINCT has to apply to the query's own rows before they're grouped,
            // so those rows are read in a subquery and grouped outside it.
            var inner = this with { Counts = Array.Empty<(string, ICallable)>(), GroupBy = Array.Empty<SqlColumn>() };
            var innerSql = inner.SelectStatement();
            var sql = new SqlWriter(dialect).Expr(measured, false).Build().Text;
            b = new SqlStatement(
                $"SELECT {keySql}, {sql} AS v FROM ({innerSql.Text}) AS q GROUP BY {keySql} ORDER BY {keySql}",
                innerSql.Parameters);
        }
        else
        {
            var w = new SqlWriter(dialect).Append("SELECT ").Append(keySql).Append(", ").Expr(measured, false)
                .Append(" AS v FROM ").Name(this.Table);
            this.WriteWhere(w);
            // The rows come back sorted by the group columns.
            b = w.Append(" GROUP BY ").Append(keySql).Append(" ORDER BY ").Append(keySql).Build();
        }

        var result = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var row in this.Database.Rows(call.Interpreter, b, this.Table))
        {
            // Example: ->group_by(country, city)->count() gives {"NL": {"Amsterdam": 3, "Utrecht":
            // 1}}. Each row walks down one map per group column and puts its value at the last
            // one.
            var target = result;
            for (var i = 0; i < this.GroupBy.Count; i++)
            {
                var raw = row[this.GroupBy[i].Name];
                object key = raw == null || raw is DBNull
                    ? null
                    : this.GroupBy[i].Column != null
                        ? Rows.FromDb(raw, this.GroupBy[i].Column, call.Interpreter)
                        : Rows.Plain(raw);
                // Keys are text, so a number key becomes its string form. A NULL group value is
                // keyed by the empty string, the same key an empty text value gets.
                var keyText = key == null ? string.Empty : Values.ToStr(key);

                if (i == this.GroupBy.Count - 1)
                {
                    target[keyText] = Total(call, function, c, row["v"]);
                    break;
                }

                // The nested map is made on a group's first row and reused by the later rows of
                // that group.
                if (target.GetValueOrDefault(keyText) is not Dictionary<string, object> nested)
                {
                    nested = new Dictionary<string, object>(StringComparer.Ordinal);
                    target[keyText] = nested;
                }

                target = nested;
            }
        }

        return result;
    }

    private static string Method(string function) => function == "AVG" ? "average" : function.ToLowerInvariant();

    /// <summary>
    ///     What one group's function comes to: 0 for COUNT and SUM since that's the unit for both, nil for
    ///     MIN, MAX and AVG where nothing was in the column, with AVG's answer converted to a number rather
    ///     than passed through its database decimal type unchanged.
    /// </summary>
    private static object Total(CallContext call, string function, SqlColumn c, object raw)
    {
        if (raw is DBNull)
        {
            raw = null;
        }

        // COUNT and SUM both come back as doubles, and as 0 where the database gave null.
        if (function == "COUNT" || function == "SUM")
        {
            return raw == null ? 0d : Convert.ToDouble(raw, System.Globalization.CultureInfo.InvariantCulture);
        }

        if (raw == null)
        {
            return null;
        }

        if (function == "AVG")
        {
            return Convert.ToDouble(raw, System.Globalization.CultureInfo.InvariantCulture);
        }

        return Rows.FromDb(raw, c.Column, call.Interpreter);
    }

    /// <summary>
    ///     Whether any row matches, reading as little of one as the query allows.
    /// </summary>
    public bool Exists(CallContext call)
    {
        // DISTINCT can't change whether any row exists, so it is dropped. Taking(1) replaces any
        // ->limit() but keeps ->offset(). Selecting "1" reads no columns and no count subqueries.
        var q = (this with { Distinct = false }).Taking(1);
        return this.Database.Rows(call.Interpreter, q.SelectStatement("1"), this.Table).Count > 0;
    }

    /// <summary>
    ///     Reads one column of each row.
    /// </summary>
    public List<object> Pluck(CallContext call, string column)
    {
        var c = this.ColumnNamed(column, " for ->pluck()");
        // The quoted column is passed as `select`, which keeps WHERE, ORDER BY and LIMIT but
        // leaves out the count subqueries.
        return this.Database.Rows(call.Interpreter, this.SelectStatement(this.Database.Dialect.Quote(c.Name)), this.Table)
            .Select(r => this.Model == null
                ? Rows.Plain(r.Values.First())
                : Rows.FromDb(r.Values.First(), c.Column, call.Interpreter))
            .ToList();
    }

    /// <summary>
    ///     Reads one value from the first row, or null when no row matches.
    /// </summary>
    public object Value(CallContext call, string column) => this.Taking(1).Pluck(call, column).FirstOrDefault();

    /// <summary>
    ///     Gives back one page of the rows a query would read, with what ->paginate() is documented to
    ///     return: the page's items, the page, per_page, total, last_page, from, to and has_more.
    /// </summary>
    public Dictionary<string, object> Paginate(CallContext call, int perPage, int page)
    {
        if (perPage < 1)
        {
            throw new KScriptException("->paginate() needs per_page of 1 or more.", "Argument");
        }

        if (page < 1)
        {
            // A page below 1 reads page 1 rather than failing.
            page = 1;
        }

        // The total ignores limit and offset, since Taking and Skipping below replace them for the
        // page.
        var total = this with { Limit = null, Offset = null };
        var totalCount = total.Count(call);
        // totalCount is a double, so this isn't integer division: 25 rows at 10 per page gives
        // 2.5, rounded up to 3. With no rows, last_page is still 1.
        var lastPage = Math.Max(1, (int)Math.Ceiling(totalCount / perPage));

        // (page - 1) * per_page is worked out in a long: a page that far out is legal to ask for (it
        // just comes back empty) and mustn't wrap into an int.
        long skip = (long)(page - 1) * perPage;
        // A skip past int.MaxValue gives an empty page without running a query.
        var items = skip > int.MaxValue
            ? new List<object>()
            : this.Taking(perPage).Skipping((int)skip).Get(call);

        // from and to are 1-based positions. Page 3 at 10 per page skips 20, so a full page gives
        // from 21 and to 30. An empty page gives 0 for both.
        var from = items.Count == 0 ? 0 : (int)skip + 1;
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["items"] = items,
            ["page"] = (double)page,
            ["per_page"] = (double)perPage,
            ["total"] = totalCount,
            ["last_page"] = (double)lastPage,
            ["from"] = (double)from,
            ["to"] = (double)(items.Count == 0 ? 0 : from + items.Count - 1),
            ["has_more"] = page < lastPage,
        };
    }

    /// <summary>
    ///     Returns one page of rows by their place in an ordering rather than their position, so what
    ///     comes next doesn't change while records are being added or taken out: reads past where the
    ///     last page ended instead of skipping the rows before it. `after` is the cursor the previous
    ///     call's ->next gave back, null for the first page. `key` names the column the ordering is
    ///     built on, null meaning the model's unique key, and every row has to have a value there since
    ///     that's what "next" is read from.
    /// </summary>
    public Dictionary<string, object> CursorPaginate(CallContext call, int perPage, object after, string key, bool descending)
    {
        if (perPage < 1 || perPage > 1000)
        {
            throw call.Error("per_page must be between 1 and 1000.", "Argument");
        }

        // With no key given and no model, there is nothing to order by, so the call fails.
        key ??= this.Model?.Key ?? throw call.Error("Specify a unique, non-null key column for cursor pagination.",
            "Argument");

        // With a column list, the key has to be read too, since next is taken from the last row.
        if (this.Columns != null && !this.Columns.Contains(key))
        {
            throw call.Error($"Select '{key}' to use it as a cursor.", "Argument");
        }

        var column = this.ColumnNamed(key, " for cursor pagination");

        // One row more than asked for is read, since that's the only way a next page is known to exist.
        var q = this with
        {
            Order = new[] { ((SqlExpr)column, descending) },
            Offset = null,
            Limit = perPage + 1
        };
        // The query's own ORDER BY, OFFSET and LIMIT were replaced above, so the page is ordered
        // by the key alone.
        if (after != null)
        {
            // The comparison is strict, so the row the cursor came from isn't read again. This is
            // why the key has to be unique.
            q = q.And(new SqlBinary(descending ? "<" : ">", column, new SqlValue(after, column.Column)));
        }

        var items = q.Get(call);
        // This checks every row read, including the extra one, so a null key anywhere fails the
        // call.
        if (items.Any(item => (item as Dictionary<string, object>)?.GetValueOrDefault(key) == null))
        {
            throw call.Error($"Cursor key '{key}' must have a value on every row.", "Argument");
        }

        // Example: per_page 20 reads up to 21 rows. When 21 come back, the 21st is dropped and
        // next is the 20th row's key.
        var hasMore = items.Count > perPage;
        if (hasMore)
        {
            items.RemoveAt(perPage);
        }

        return new Dictionary<string, object>
        {
            ["items"] = items,
            ["has_more"] = hasMore,
            ["next"] = hasMore ? ((Dictionary<string, object>)items[^1])[key] : null
        };
    }

    /// <summary>
    ///     Reads the rows in pages of `size` and hands each page to `fn` until a page comes up short or
    ///     `fn` returns false.
    /// </summary>
    public void Chunk(CallContext call, int size, ICallable fn)
    {
        if (size < 1)
        {
            throw new KScriptException("->chunk() needs a size of 1 or more.", "Argument");
        }

        // Without an order the pages could shift as rows are inserted between them, so this one always
        // orders by something: the model's unique key when there is one.
        var ordered = this.Order.Count > 0
            ? this
            : this.OrderBy(this.Model != null
                ? new SqlColumn(this.Model.Key, this.Model.KeyColumn)
                : this.Database.Dialect.RowOrder, false);

        // ->skip() and ->limit() compose with the pagination: the Limit given caps the rows read in
        // total, and the Offset shifts where paging starts.
        int? remaining = this.Limit;
        var offset = 0;
        while (true)
        {
            // Example: ->limit(250) with size 100 takes 100, 100, then 50, and stops once
            // remaining reaches 0.
            var take = remaining == null ? size : Math.Min(size, remaining.Value);
            if (take == 0)
            {
                break;
            }

            // Pages start from the query's own offset: ->offset(5) with size 100 reads from 5,
            // 105, 205.
            var chunk = ordered.Taking(take).Skipping((this.Offset ?? 0) + offset * size).Get(call);
            if (chunk.Count == 0)
            {
                break;
            }

            // fn gets the page and its 0-based index. Only a returned false stops the loop; any
            // other value goes on.
            var carry = call.Call(fn, chunk, (double)offset);
            if (carry is bool stop && !stop)
            {
                break;
            }

            // A short page means the rows ran out, which saves a further query that would come
            // back empty.
            if (chunk.Count < size)
            {
                break;
            }

            if (remaining != null)
            {
                remaining -= chunk.Count;
            }

            offset++;
        }
    }

    /// <summary>
    ///     Refuses a bulk update or delete after ->limit() or ->offset(), since the UPDATE or DELETE would
    ///     change every matching row regardless.
    /// </summary>
    private void NeedNoLimit(string method)
    {
        if (this.Limit != null || this.Offset != null)
        {
            // The column named in the message falls back to id for a table with no model.
            var keyColumn = this.Model?.Key ?? "id";
            throw new KScriptException(
                $"->{method}() changes every row that matches, so it can't follow ->limit() or ->offset(). " +
                $"Read the keys first, then change those rows: ->where({keyColumn}: $query->pluck({keyColumn}))->{method}(...).",
                "Argument");
        }
    }

    /// <summary>
    ///     Points every row `guest` owns at `user` without going through a record, which is what
    ///     HasGuests' ->adopt() does when a guest signs in. The query's condition is over the guest key
    ///     with trashed rows included, so another guest's rows are left alone, and the rows are
    ///     timestamped by update() like any other write.
    /// </summary>
    public static double Adopt(CallContext call, ModelInfo model, object guest, object user)
    {
        // Both foreign keys come from the model's guest and user owner relations.
        var guestColumn = model.OwnerRelation("guest").ForeignKey;
        var userColumn = model.OwnerRelation("user").ForeignKey;
        const string method = "adopt";

        // "with" makes trashed rows move to the user as well.
        var query = new Query(Database.For(call, model), model.Table, model).WithTrashed("with");
        // Equalities turns a guest record into its key, the way ->where() would.
        var condition = query.Equalities(new[] { new KeyValuePair<string, object>(guestColumn, guest) }, method);

        // Update converts the values, adds updated_at on a model with timestamps, and returns the
        // number of rows changed.
        return query.And(condition).Update(call, new[]
        {
            new KeyValuePair<string, object>(userColumn, user),
            // The guest key is cleared, so the rows belong to the user alone.
            new KeyValuePair<string, object>(guestColumn, null)
        }, method: method);
    }

    /// <summary>
    ///     Sets `values` on every record the query makes, converting them the way a saved change is, and
    ///     gives back how many rows the database changed.
    /// </summary>
    public double Update(CallContext call, IEnumerable<KeyValuePair<string, object>> values, bool converted = false,
        string method = "update")
    {
        this.NeedNoLimit(method);
        var w = new SqlWriter(this.Database.Dialect).Append("UPDATE ").Name(this.Table).Append(" SET ");
        var first = true;

        // This is a copy, so adding updated_at doesn't touch the caller's sequence.
        var list = values.ToList();

        // The model's own timestamp is kept current here, since a bulk write bypasses save()'s
        // timestamping; supplied explicitly it wins.
        if (this.Model?.Timestamps == true && list.All(v => v.Key != "updated_at"))
        {
            list.Add(new KeyValuePair<string, object>("updated_at", Rows.Clock()));
        }

        foreach (var kv in list)
        {
            var c = this.ColumnNamed(kv.Key, " for ->update()");
            var value = kv.Value;

            // A record for a relation's name is pinned down to its primary key, the same conversion
            // ->equals() makes, since the database only ever has a foreign key column to write.
            if (this.Model?.Relation(kv.Key) is { } relation && value is Record record)
            {
                value = value is Record ? ModelInfo.KeyOfTarget(relation, record) : value;
            }

            // Values equals() already converted aren't converted a second time.
            if (this.Model != null && !converted)
            {
                // Conversion runs after a record has been swapped for its key, so it is the key
                // value that gets converted.
                value = Records.Convert(call, this.Model, c.Name, value);
            }

            if (!first)
            {
                w.Append(", ");
            }

            w.Name(c.Name).Append(" = ").Expr(new SqlValue(value, c.Column), false);
            first = false;
        }

        // With no columns to set, which only happens without timestamps, this returns 0 without
        // running a statement, since UPDATE with an empty SET isn't valid SQL.
        if (first)
        {
            return 0;
        }

        // The WHERE follows SET and carries the soft-delete condition, so trashed rows aren't
        // updated unless the query asked for them.
        this.WriteWhere(w);
        return this.Database.Execute(call.Interpreter, w.Build(), this.Table);
    }

    /// <summary>
    ///     Adds `by` (negative for ->decrement()) to a column on every record the query makes.
    /// </summary>
    public double Increment(CallContext call, string column, double by, string method = "increment")
    {
        this.NeedNoLimit(method);
        var columnRef = this.ColumnNamed(column, $" for ->{method}()");

        // Without a model Column is null and the property pattern doesn't match, so any column of
        // a table with no model is accepted.
        if (columnRef.Column is { Kind: not (ColumnKind.Integer or ColumnKind.Real) })
        {
            throw new KScriptException(
                $"->{method}() needs a number column, but {this.Model.Name}.{column} is {columnRef.Column.Field.Type}.",
                "Type");
        }

        // Example: an integer column can go up by 2 but not by 1.5. A whole number held as a
        // double, like 3.0, passes.
        if (columnRef.Column?.Kind == ColumnKind.Integer && by != Math.Floor(by))
        {
            throw new KScriptException(
                $"{this.Model.Name}.{column} holds whole numbers, so ->{method}() can't change it by {Values.FormatNumber(Math.Abs(by))}.",
                "Argument");
        }

        // The sum is worked out in SQL as col = col + by, so it adds to the value held at the time
        // of the write.
        var w = new SqlWriter(this.Database.Dialect).Append("UPDATE ").Name(this.Table).Append(" SET ")
            .Name(columnRef.Name).Append(" = ").Name(columnRef.Name).Append(" + ")
            .Expr(new SqlValue(by, columnRef.Column), false);

        if (this.Model?.Timestamps == true)
        {
            w.Append(", ").Name("updated_at").Append(" = ").Expr(new SqlValue(Rows.Clock(), null), false);
        }

        this.WriteWhere(w);
        return this.Database.Execute(call.Interpreter, w.Build(), this.Table);
    }

    /// <summary>
    ///     Removes the rows the query reads, unless the model extends SoftDeletes and force is false: then
    ///     they're kept and deleted_at is set instead.
    /// </summary>
    public double Delete(CallContext call, bool force)
    {
        this.NeedNoLimit(force ? "force_delete" : "delete");
        // A soft delete goes through Update, which also sets updated_at and skips rows already
        // trashed, so their deleted_at keeps its time. After ->with_trashed(), trashed rows are
        // stamped again.
        if (this.Model?.SoftDeletes == true && !force)
        {
            return this.Update(call, new[] { new KeyValuePair<string, object>("deleted_at", Rows.Clock()) },
                method: "delete");
        }

        var w = new SqlWriter(this.Database.Dialect).Append("DELETE FROM ").Name(this.Table);
        this.WriteWhere(w);
        return this.Database.Execute(call.Interpreter, w.Build(), this.Table);
    }

    /// <summary>
    ///     Clears deleted_at on the trashed rows this query reads.
    /// </summary>
    public double Restore(CallContext call)
    {
        if (this.Model?.SoftDeletes != true)
        {
            throw new KScriptException(
                $"->restore() is for models that extend SoftDeletes, and {this.Model?.Name ?? this.Table} doesn't.",
                "Argument");
        }

        // "only" limits the update to trashed rows. On a model with timestamps, restoring also
        // sets updated_at.
        return (this with { Trashed = "only" }).Update(call,
            new[] { new KeyValuePair<string, object>("deleted_at", null) }, method: "restore");
    }

    /// <summary>
    ///     Inserts one row or a list of rows, one statement each, in one transaction so a row that fails
    ///     rolls back the whole thing. Models are inserted the way a record is created.
    /// </summary>
    public double Insert(CallContext call, object rows)
    {
        // A single map is treated as a list of one. A list holding anything but maps is refused
        // before anything is written.
        var list = rows switch
        {
            Dictionary<string, object> row => new List<Dictionary<string, object>> { row },
            List<object> many => many.Select(r =>
                r as Dictionary<string, object> ??
                                             throw new KScriptException(
                                                 $"->insert() needs maps, one per row, but one is {Values.Describe(r)}.",
                                                 "Argument")).ToList()
            ,
            _ => throw new KScriptException(
                $"->insert() needs a map, or a list of maps, but got {Values.Describe(rows)}.", "Argument")
        };

        // An empty list writes nothing and opens no transaction. Below, Count() is what runs the
        // Select, so every Create happens inside the transaction and the result is the number of
        // records made. A table without a model sums the rows each INSERT reports.
        if (list.Count == 0)
        {
            return 0;
        }

        // A list is one transaction: a row the database rejects partway through rolls back the ones
        // already written with it.
        return this.Database.InTransaction(call.Interpreter, () =>
            this.Model != null
                ? list.Select(r => (object)Records.Create(call, this.Model, r, true)).Count()
                : list.Sum(row => this.Database.Execute(call.Interpreter,
                    InsertStatement(this.Database.Dialect, this.Table,
                        row.Select(kv => (kv.Key, (SqlExpr)new SqlValue(kv.Value, null))).ToList(), null), this.Table)));
    }

    /// <summary>
    ///     Inserts one row, or turns a conflicting one into an update of the columns it carried, on
    ///     whichever unique key `key` names (the model's primary key when none is given). Models upsert
    ///     through the same attribute handling save() uses.
    /// </summary>
    public double Upsert(CallContext call, Dictionary<string, object> row, string key)
    {
        key ??= this.Model?.Key ?? throw call.Error("upsert requires a unique conflict key.", "Argument");
        // This is called only to refuse a name that isn't a column; the result isn't used.
        this.ColumnNamed(key, " for upsert");
        // A missing key and a key set to null both fail here, since no conflict can be found on a
        // null.
        if (row.GetValueOrDefault(key) == null)
        {
            throw call.Error($"upsert requires a value for '{key}'.", "Argument");
        }

        if (this.Model != null && this.Model.Guarded.Contains(key))
        {
            throw call.Error($"'{key}' is a guarded field.", "Argument");
        }

        // values holds every column the insert writes. For a model with timestamps, the row {id:
        // 5, name: "x"} keyed on id carries only name and updated_at on a conflict. id and
        // created_at keep what the first insert wrote.
        var values = this.Model == null
            ? row.Select(entry => (entry.Key, (SqlExpr)new SqlValue(entry.Value, null))).ToList()
            : Records.InsertValues(this.Model, Records.Prepare(call, this.Model, row, true));

        // The columns taken over on a conflict: everything the row carried besides the key, the model's
        // key and created_at, plus updated_at on a model with timestamps.
        var carried = values.Select(value => value.Item1)
            .Where(name => name != key &&
                           (this.Model == null ||
                            (name != this.Model.Key && name != "created_at" &&
                             (row.ContainsKey(name) || (this.Model.Timestamps && name == "updated_at")))))
            .ToList();
        var dialect = this.Database.Dialect;
        var insert = InsertStatement(dialect, this.Table, values, null);

        // MySQL's ON DUPLICATE KEY UPDATE fires on any unique index, not just the key. The new values
        // only replace the old ones where the conflicting row has the same key, and the key is looked up
        // afterwards, so a conflict on another index raises UniqueViolation and rolls back.
        if (dialect is MySqlDialect)
        {
            var keyColumn = dialect.Quote(key);
            // With nothing carried, the key is assigned to itself. That gives ON DUPLICATE KEY
            // UPDATE a clause without changing the row.
            var assignments = string.Join(", ", (carried.Count > 0 ? carried : new List<string> { key })
                .Select(name =>
                {
                    var qualified = dialect.Quote(name);
                    // MySQL's <=> is null-safe equality. A column takes the new value only when
                    // the existing row's key equals the inserted key. A conflict on another unique
                    // index leaves that row as it was, and the Exists check below then finds no
                    // row with this key.
                    return $"{qualified} = IF({keyColumn} <=> VALUES({keyColumn}), VALUES({qualified}), {qualified})";
                }));
            // The insert and the check share one transaction, so throwing UniqueViolation undoes
            // the insert as well.
            return this.Database.InTransaction(call.Interpreter, () =>
            {
                var affected = this.Database.Execute(call.Interpreter,
                    new SqlStatement($"{insert.Text} ON DUPLICATE KEY UPDATE {assignments}", insert.Parameters),
                    this.Table);
                // This query has no model, so soft-deletes don't hide a trashed row with this key.
                // values.Single means the key has to be among the inserted columns exactly once.
                var written = new Query(this.Database, this.Table, null)
                    .And(new SqlBinary("=", new SqlColumn(key), values.Single(v => v.Item1 == key).Item2));
                if (!written.Exists(call))
                {
                    throw call.Error($"upsert encountered a unique conflict on a column other than '{key}'.",
                        "UniqueViolation");
                }

                // This is MySQL's own affected-row count for ON DUPLICATE KEY UPDATE: 1 for a new
                // row, 2 for an updated one, 0 when the row already held those values.
                return affected;
            });
        }

        // With nothing to take over, a conflict leaves the existing row untouched, so the
        // statement only inserts when the key is free.
        var text = carried.Count == 0
            ? dialect.InsertOrIgnore(insert.Text, key)
            : dialect.Upsert(insert.Text, key, carried);
        return this.Database.Execute(call.Interpreter, new SqlStatement(text, insert.Parameters), this.Table);
    }

    /// <summary>
    ///     Builds an INSERT statement for one row, or with no values at all the same statement an empty
    ///     map gets: a row defaulted entirely by the database itself. RETURNING, when given, hands back
    ///     the inserted row rather than a write count, which is how save() reads a database-assigned key.
    /// </summary>
    internal static SqlStatement InsertStatement(Dialect d, string table, List<(string, SqlExpr)> values,
        string? returning = null)
    {
        var w = new SqlWriter(d).Append("INSERT INTO ").Name(table);
        if (values.Count == 0)
        {
            // DefaultValues is the dialect's own form for a row given no columns.
            w.Append(d.DefaultValues);
        }
        else
        {
            w.Append(" (").Append(string.Join(", ", values.Select(v => d.Quote(v.Item1)))).Append(") VALUES (");
            for (var i = 0; i < values.Count; i++)
            {
                if (i > 0)
                {
                    w.Append(", ");
                }

                w.Expr(values[i].Item2, false);
            }

            w.Append(")");
        }

        if (returning != null)
        {
            // RETURNING names a single column, the one save() reads back.
            w.Append(" RETURNING ").Name(returning);
        }

        return w.Build();
    }

    /// <summary>
    ///     The query's SQL and parameters, for debugging.
    /// </summary>
    public Dictionary<string, object> Describe(CallContext call)
    {
        var statement = this.Statement(call);
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["sql"] = statement.Text,
            ["params"] = statement.Parameters.Select(Rows.Plain).ToList()
        };
    }
}

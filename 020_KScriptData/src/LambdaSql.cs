using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Data;

/// <summary>
/// Compiles the arrow function in `User.where(fn(u) => ...)` into SQL. The database filters the rows, so
/// the result is the same rows the program would have filtered in memory, just already narrowed.
/// </summary>
/// <remarks>
/// The argument is evaluated in the calling code's scope, so `User.where(fn(u) => $u.age >= MIN_AGE)` picks
/// up the module's `MIN_AGE` as a constant. Rows from a related model are reached by a lambda written on
/// that model, which becomes a subquery on the related table:
/// <code><![CDATA[
/// post.where(fn(x) => $x.comments->any(fn(c) => $c.verified))
/// ]]></code>
/// A to-many relation is only read through ->any(), ->count() and the like; read as a plain field it has
/// no meaning and is rejected rather than guessed at.
/// </remarks>
internal sealed class LambdaSql
{
    private readonly Lambda lambda;
    private readonly ModelInfo model;
    private readonly Interpreter interpreter;
    private readonly string row;
    private readonly Dictionary<string, (ModelInfo Model, string Table)> rows;
    private readonly int[] aliases;

    // outer is the lambda this one is written inside; table is the alias this lambda's row is read through.
    private LambdaSql(Lambda lambda, ModelInfo model, Interpreter interpreter, LambdaSql? outer = null, string? table = null)
    {
        this.lambda = lambda;
        this.model = model;
        this.interpreter = interpreter;
        // Compile and Inner both reject any parameter count but one before construction, so this
        // is normally the parameter's name.
        row = lambda.Node.Parameters.Count > 0 ? lambda.Node.Parameters[0].Name : null!;

        // A lambda declared inside an outer one can read that one's row, so its names are carried in rather than looked for in the run-time closure.
        rows = new Dictionary<string, (ModelInfo, string)>(StringComparer.Ordinal);
        if (outer is not null)
        {
            foreach (var (name, (kind, owner)) in outer.rows)
            {
                // The top-level row is stored with a null table, so it falls back to the model's
                // own table name. A nested lambda can then still qualify the outer row's columns.
                rows[name] = (kind, owner ?? kind?.Table)!;
            }
        }
        if (row is not null)
        {
            // For the top-level lambda the table is null. Readers fall back to the model's table
            // with ?? wherever they use it.
            rows[row] = (model, table!);
        }
        // One counter box is shared with the outer lambda, so every alias in the whole query (r1,
        // r2, ...) is distinct, even across nested subqueries.
        aliases = outer?.aliases ?? new int[1];
    }

    /// <summary>Compiles the lambda, requiring it to be one written as a lambda with a single row parameter.</summary>
    public static SqlExpr Compile(ICallable fn, ModelInfo model, Interpreter interpreter, string method)
    {
        if (fn is not Lambda lambda)
        {
            // Only a Lambda carries the syntax tree and closure that compiling needs.
            throw new KScriptException($"->{method}() needs a condition written as a lambda, such as fn(u) => $u.age >= 18, so it can run in the database. A function declared with fn name() can't be turned into SQL.", "Argument");
        }
        if (lambda.Node.IsBlock)
        {
            throw new KScriptException($"->{method}() needs its condition as one expression, such as fn(u) => $u.age >= 18, so it can run in the database. A fn block {{ }} of statements can't be turned into SQL.", "Argument");
        }
        if (lambda.Node.Parameters.Count != 1)
        {
            throw new KScriptException($"The condition in ->{method}() takes one parameter, the row: fn(u) => $u.active.", "Argument");
        }
        // The top-level lambda has no outer lambda and no alias.
        return new LambdaSql(lambda, model, interpreter).Condition(lambda.Node.Body);
    }

    /// <summary>The error for an expression the database can't run, spelled as the KScript that was written.</summary>
    private KScriptException Cannot(ExprNode node, string why)
        => new($"The condition {Text(node)} can't run in the database: {why}", "Query");

    private string Text(ExprNode node)
    {
        var source = lambda.Context.Origin?.Value;
        // If the span doesn't fit inside the source text, the whole lambda is shown instead.
        return "'" + (source is null || node.Span.End > source.Length
            ? lambda.ToString()
            : source.Substring(node.Span.Start, node.Span.Length).Trim()) + "'";
    }

    /// <summary>A condition, so a column on its own means true/false rather than a value.</summary>
    private SqlExpr Condition(ExprNode node)
    {
        var inner = Expr(node);
        // A bare boolean read, like `$u.verified`, becomes `verified = TRUE`. A column with no
        // model is treated as boolean here too. A subquery value gets this only when its column is
        // known to be Bool.
        if (inner is SqlColumn or SqlSubquery { ValueColumn: not null })
        {
            var column = ColumnOf(inner);
            if ((column is null && inner is SqlColumn) || column?.Kind == ColumnKind.Bool)
            {
                return new SqlBinary("=", inner, new SqlValue(true, column));
            }
        }
        return inner;
    }

    /// <summary>
    /// This counts every row in scope, including an outer lambda's. A nested body that reads the
    /// outer row is compiled as SQL rather than folded into a constant.
    /// </summary>
    private bool UsesRow(ExprNode node)
        => node.DescendantsAndSelf().Any(n => n is VariableNode variable && rows.ContainsKey(variable.Name));

    /// <summary>
    /// The counter is pre-incremented, so the first alias is "r1". The invariant culture keeps the
    /// digits ASCII.
    /// </summary>
    private string NextAlias() => "r" + (++aliases[0]).ToString(CultureInfo.InvariantCulture);

    /// <summary>The context a relation's subquery is built in, as if it were called from ->where().</summary>
    private CallContext Call => new(interpreter, "where", Array.Empty<object?>(), null, lambda.Closure, lambda.Context.Module, false, null);

    /// <summary>What a name or relation link in the condition stands for, so a column is left talking about the right model.</summary>
    private sealed record RowRef(ModelInfo Model, string Table, Func<SqlExpr, Column?, SqlExpr> Wrap, string Text);

    /// <summary>
    /// Works out what a name or relation link in the condition stands for: the row itself, or the record
    /// a to-one relation leads to, read through a subquery under its own alias. The record is returned
    /// with the text to name it by, and how to put a value read from it back into the outer query.
    /// </summary>
    private RowRef? Ref(ExprNode node)
    {
        if (node is VariableNode variable && rows.TryGetValue(variable.Name, out var declared))
        {
            return new RowRef(declared.Model, declared.Table, static (e, _) => e, "$" + variable.Name);
        }
        if (node is MemberNode member && Ref(member.Target) is { } target)
        {
            var relation = target.Model?.Relation(member.Name);
            if (relation is not null)
            {
                if (relation.ToMany)
                {
                    throw Cannot(member, $"{target.Text}.{member.Name} is a list of {relation.Target.Name} records. Use ->any(), ->count() or ->all() on it, such as {target.Text}.{member.Name}->any(fn(x) => ...).");
                }
                // Each link gets a fresh alias. In `$x.a.b`, the inner Wrap nests this subquery
                // inside the one for `a`, and each level has its own alias.
                var alias = NextAlias();
                // The link starts from the enclosing alias, or from the model's table at the top
                // level.
                var from = target.Table ?? target.Model.Table;
                return new RowRef(relation.Target, alias,
                    (e, c) => target.Wrap(new SqlSubquery(null, relation.Target.Table, alias,
                        relation.Subquery(Call, from, alias, null, null, null, null, null).Where,
                        relation.Subquery(Call, from, alias, null, null, null, null, null).Joins, 1)
                    {
                        SelectExpr = e,
                        ValueColumn = c
                    }, c), target.Text + "." + member.Name);
            }
        }
        return null;
    }

    /// <summary>The SQL for an expression, checking every column really is one of this model's.</summary>
    private SqlExpr Expr(ExprNode node)
    {
        // A bare name that isn't a record or error type is a word, filled in like any other literal.
        if (node is IdentifierNode name && !IsDeclared(name.Name))
        {
            // This is checked before UsesRow because an identifier is not a variable, so it could
            // never count as a row.
            return new SqlValue(new BareWord(name.Name, false, false), null);
        }

        // An expression without a row in it is a constant and can be filled in as a value.
        if (!UsesRow(node))
        {
            // The value is taken once, when the query is compiled, from the closure the lambda was
            // written in.
            return new SqlValue(Evaluate(node), null);
        }
        switch (node)
        {
            case MemberNode member:
                if (Ref(member.Target) is { } reference)
                {
                    var relation = reference.Model?.Relation(member.Name);
                    if (relation is not null)
                    {
                        // A to-one relation has its own join target, so its key column is what's compared rather than refetching the record.
                        if (relation.Kind == RelationKind.BelongsTo)
                        {
                            // Comparing a to-one link as a value compares its foreign key. The key
                            // column types the value on the other side.
                            return reference.Wrap(Column(reference, relation.ForeignKey, member), reference.Model!.Column(relation.ForeignKey));
                        }
                        throw Cannot(member, relation.ToMany
                            ? $"{reference.Text}.{member.Name} is a list of {relation.Target.Name} records. Use ->any(), ->count() or ->all() on it, such as {reference.Text}.{member.Name}->any(fn(x) => ...)."
                            : $"{reference.Text}.{member.Name} is a {relation.Target.Name} record. Read one of its fields, such as {reference.Text}.{member.Name}.{relation.Target.Key}, or compare it with null.");
                    }
                    var column = Column(reference, member.Name, member);
                    return reference.Wrap(column, column.Column);
                }
                throw Cannot(member, $"only the row's columns can be read, such as ${row}.name, and the fields of records it links to, such as ${row}.author.name.");
            case VariableNode:
                throw Cannot(node, $"use one of the row's columns, such as ${row}.id, not the whole row.");
            case BinaryNode binary:
                return Binary(binary);
            case ChainNode chain:
                // In `a < b < c`, each link is its own comparison, joined by AND. The middle
                // operand is compiled into both.
                return chain.Links.Skip(1).Aggregate(Binary(chain.Links[0]), (all, link) => new SqlBinary("AND", all, Binary(link)));
            case UnaryNode { Operator: "not" } n:
                // `not $u.verified` is TRUE for a row whose verified is false *and* for one whose verified is
                // null. KScript's own `not null` is true, so `not` is translated to `IS NOT TRUE` rather than
                // SQL's own three-valued NOT, which is null for those rows and so drops them from the result.
                return new SqlUnary("IS NOT TRUE", Condition(n.Operand));
            case UnaryNode { Operator: "-" } n:
                return new SqlUnary("-", Expr(n.Operand));
            case UnaryNode n:
                return Expr(n.Operand);
            case ConditionalNode n:
                return new SqlCase(Condition(n.Condition), Expr(n.WhenTrue), Expr(n.WhenFalse));
            case MethodCallNode method:
                return Method(method);
            default:
                throw Cannot(node, "only comparisons, and, or, not, in, arithmetic and string methods such as ->contains() can be turned into SQL.");
        }
    }

    private bool IsDeclared(string name)
        => lambda.Closure.TryGet(name, out var value) && value is RecordType or ErrorType;

    private object? Evaluate(ExprNode node) => interpreter.Evaluate(node, lambda.Closure, lambda.Context);

    private SqlColumn Column(RowRef owner, string name, ExprNode node)
    {
        var table = owner.Model;
        if (table is null)
        {
            // A row without a model has no columns to check, so the name is used as it stands.
            return new SqlColumn(name, null, owner.Table);
        }
        var column = table.Column(name);
        if (column is not null)
        {
            return new SqlColumn(name, column, owner.Table);
        }
        // A computed field has no column. Any other unknown name is left to Need, which is told
        // the column is wanted " to compare".
        if (table.Type.Field(name) is { Computed: true })
        {
            throw Cannot(node, $"{table.Name}.{name} is worked out from other fields, so the database doesn't have it. Use the fields it is made from.");
        }
        return new SqlColumn(name, table.Need(name, " to compare"), owner.Table);
    }

    private static Column? ColumnOf(SqlExpr e) => e switch
    {
        SqlColumn c => c.Column,
        SqlSubquery { ValueColumn: { } c } => c,
        _ => null,
    };

    /// <summary>
    /// <c>x.author == y.author</c>, or <c>x.author == $user</c>: the same record, rather than a
    /// comparison of a record against its own id. A record's identity is its key, and that's the value
    /// it carries when it reaches the database as a parameter. The comparison's subject must be reached
    /// through a relation itself, so <c>x.section.record_id == $id</c> stays a column comparison.
    /// </summary>
    private bool TryLink(BinaryNode b, bool equal, out SqlExpr result)
    {
        result = null!;
        // A link comparison applies only when exactly one side reads the row. If both do, it falls
        // through to a column comparison.
        var link = b.Left is MemberNode && UsesRow(b.Left) && !UsesRow(b.Right) ? b.Left
            : b.Right is MemberNode && UsesRow(b.Right) && !UsesRow(b.Left) ? b.Right : null;
        if (link is not MemberNode member || Ref(member.Target) is not { } target
            || target.Model?.Relation(member.Name) is not { } relation)
        {
            return false;
        }
        var other = ReferenceEquals(link, b.Left) ? b.Right : b.Left;

        // `x.author == null`, or not null: the link itself is checked, with no value to compare.
        if (IsNull(other))
        {
            // With a to-one link, the foreign key column being null is the same as having no
            // linked record.
            if (relation.Kind == RelationKind.BelongsTo)
            {
                result = target.Wrap(new SqlUnary(equal ? "IS NULL" : "IS NOT NULL", Column(target, relation.ForeignKey, member)), null);
                return true;
            }
            if (relation.ToMany)
            {
                throw Cannot(b, $"{target.Text}.{member.Name} is a list, so it is never null. Use {target.Text}.{member.Name}->any() to ask whether it has records.");
            }
            // For a link held on the related side, "is null" means no related row exists, so the
            // check is NOT EXISTS.
            var condition = (SqlExpr)new SqlUnary("EXISTS", relation.Subquery(Call, target.Table ?? target.Model!.Table, NextAlias(), "1", null, null, null, null));
            result = target.Wrap(equal ? new SqlUnary("NOT", condition) : condition, null);
            return true;
        }
        if (relation.Kind != RelationKind.BelongsTo)
        {
            throw Cannot(b, $"{target.Text}.{member.Name} {relation.Describe()}: compare one of its fields instead, such as {target.Text}.{member.Name}->any(fn(x) => $x.{relation.Target.Key} == ...).");
        }

        // `x.author == $user`: the record's own key, whether it's the whole thing or one of its fields.
        var value = Evaluate(other);
        // A record is reduced to the key the relation points at. Any other value, such as a bare
        // id, is compared as it is.
        var key = value is Record record ? ModelInfo.KeyOfTarget(relation, record) : value;
        var foreign = target.Model!.Column(relation.ForeignKey);
        var comparison = new SqlBinary("=", Column(target, relation.ForeignKey, member), new SqlValue(key, foreign));
        // With `!=`, IS NOT TRUE keeps rows whose foreign key is null, as in-memory `!=` would. A
        // null key becomes IS NULL or IS NOT NULL, since `=` with NULL never matches.
        result = target.Wrap(key is not null ? (equal ? comparison : new SqlUnary("IS NOT TRUE", comparison)) : new SqlUnary(equal ? "IS NULL" : "IS NOT NULL", comparison.Left), null);
        return true;
    }

    /// <summary>
    /// <c>x.comments->any(fn(i) => $i.verified)</c>: a subquery on the related table, matched for every
    /// outer row at once rather than reading each record's related list. The condition's columns are read
    /// against the related model under an alias of their own, so two links on the same model can be used
    /// for different things at once.
    /// </summary>
    private bool TryRelationMethod(MethodCallNode call, out SqlExpr result)
    {
        result = null!;
        if (call.Target is not MemberNode { } link || Ref(link.Target) is not { } target
            || target.Model?.Relation(link.Name) is not { } relation)
        {
            return false;
        }
        var text = target.Text + "." + link.Name;
        if (!relation.ToMany)
        {
            throw Cannot(call, $"{text} is one {relation.Target.Name} record, so ->{call.Name}() has no meaning on it. Read its fields instead, such as {text}.{relation.Target.Key}.");
        }

        // What the lambda inside the relation's own parentheses reads columns off, in its own alias so it can refer back to the outer row too.
        var alias = NextAlias();
        SqlExpr? Inner(int index, bool condition)
        {
            if (call.Arguments.Count <= index)
            {
                return null;
            }
            if (call.Arguments[index].Value is not LambdaNode node)
            {
                throw Cannot(call, $"->{call.Name}() on {text} takes a lambda on one {relation.Target.Name}, such as fn(x) => $x.{relation.Target.Key} > 1.");
            }
            // Evaluating the lambda node gives a closure in the caller's scope, so its constants
            // resolve there. Passing this as outer shares the rows and the alias counter.
            var fn = (Lambda)Evaluate(node)!;
            if (fn.Node.Parameters.Count != 1)
            {
                throw Cannot(call, $"the lambda in ->{call.Name}() takes one parameter, a {relation.Target.Name}.");
            }
            var inner = new LambdaSql(fn, relation.Target, interpreter, this, alias);
            return condition ? inner.Condition(fn.Node.Body) : inner.Expr(fn.Node.Body);
        }

        void Most(int max)
        {
            if (call.Arguments.Count > max)
            {
                throw Cannot(call, $"->{call.Name}() on {text} takes {(max == 0 ? "no arguments" : "one lambda")}.");
            }
        }
        var from = target.Table ?? target.Model!.Table;
        switch (call.Name)
        {
            case "count":
                Most(1);
                // Without a lambda, Inner returns null and every related row is counted.
                result = target.Wrap(relation.Subquery(Call, from, alias, "COUNT(*)", null, Inner(0, true), null, null), null);
                return true;
            case "any":
            case "is_empty":
            {
                // ->is_empty() takes no lambda. ->any() may take one, and without it asks only
                // whether a related row exists.
                Most(call.Name == "is_empty" ? 0 : 1);
                var exists = new SqlUnary("EXISTS", relation.Subquery(Call, from, alias, "1", null, Inner(0, true), null, null));
                result = target.Wrap(call.Name == "any" ? exists : new SqlUnary("NOT", exists), null);
                return true;
            }
            case "all":
                // No related row fails the condition.
                Most(1);
                // The check is NOT EXISTS over rows where the condition IS NOT TRUE. An empty
                // relation passes, and a row whose condition is null counts as failing.
                var every = Inner(0, true) ?? throw Cannot(call, $"->all() on {text} needs a lambda: fn(x) => $x.published.");
                result = target.Wrap(new SqlUnary("NOT", new SqlUnary("EXISTS", relation.Subquery(Call, from, alias, "1", null,
                    new SqlUnary("IS NOT TRUE", every), null, null))), null);
                return true;
            case "sum":
            case "min":
            case "max":
            case "average":
            {
                Most(1);
                // The lambda picks a value, not a condition, so a bool column isn't turned into `=
                // TRUE` here.
                var inner = Inner(0, false) ?? throw Cannot(call, $"->{call.Name}() on {text} needs a lambda that picks the value: fn(x) => $x.total.");
                var value = inner;
                var aggregate = new SqlCall(call.Name == "average" ? "AVG" : call.Name.ToUpperInvariant(), new[] { value });
                if (call.Name == "sum")
                {
                    // SUM over no rows is NULL in SQL, so an empty relation would otherwise not
                    // sum to 0. MIN, MAX and AVG stay null when there are no rows.
                    aggregate = new SqlCall("COALESCE", new SqlExpr[] { aggregate, new SqlValue(0d, null) });
                }
                result = target.Wrap(relation.Subquery(Call, from, alias, null, aggregate, null, null, null), null);
                return true;
            }
            default:
                throw Cannot(call, $"->{call.Name}() on a relation has no SQL form. Use ->count(), ->any(), ->is_empty(), ->all(), ->sum(), ->average(), ->min() or ->max().");
        }
    }

    private SqlExpr Binary(BinaryNode b)
    {
        switch (b.Operator)
        {
            case "and":
                return new SqlBinary("AND", Condition(b.Left), Condition(b.Right));
            case "or":
                return new SqlBinary("OR", Condition(b.Left), Condition(b.Right));
            case "==" or "!=" or "===" or "!==":
            {
                var equal = b.Operator is "==" or "===";

                // `x.author == $user`: a link is compared through its key column rather than as a record.
                if (TryLink(b, equal, out var connects))
                {
                    return connects;
                }

                // A comparison with null is IS NULL, since `=` with NULL is never true.
                if (IsNull(b.Right))
                {
                    return new SqlUnary(equal ? "IS NULL" : "IS NOT NULL", Expr(b.Left));
                }
                if (IsNull(b.Left))
                {
                    return new SqlUnary(equal ? "IS NULL" : "IS NOT NULL", Expr(b.Right));
                }
                var (left, right) = Typed(Expr(b.Left), Expr(b.Right), b);

                // An email read through a relation is compared without regard to case, by lowering both sides.
                if (left is SqlSubquery { ValueColumn.Kind: ColumnKind.Email }
                    || right is SqlSubquery { ValueColumn.Kind: ColumnKind.Email })
                {
                    left = new SqlCall("LOWER", new[] { left });
                    right = new SqlCall("LOWER", new[] { right });
                }
                // This catches a side that only evaluated to null, such as a variable holding
                // null.
                if (right is SqlValue { Value: null })
                {
                    return new SqlUnary(equal ? "IS NULL" : "IS NOT NULL", left);
                }
                if (left is SqlValue { Value: null })
                {
                    return new SqlUnary(equal ? "IS NULL" : "IS NOT NULL", right);
                }
                if (equal)
                {
                    return new SqlBinary("=", left, right);
                }

                // `<>` is UNKNOWN when a side is NULL, so `x != 0` would drop the rows an in-memory `!=`
                // keeps; against a value, `IS NOT TRUE` keeps them. Two columns stay a plain `<>`.
                if (left is not SqlValue && right is not SqlValue)
                {
                    return new SqlBinary("<>", left, right);
                }
                return new SqlUnary("IS NOT TRUE", new SqlBinary("=", left, right));
            }
            case "<" or ">" or "<=" or ">=":
            {
                // A value takes the column's own type, so the database compares like with like.
                var (left, right) = Typed(Expr(b.Left), Expr(b.Right), b);
                // Typed also rejects password columns before any order comparison is built.
                return new SqlBinary(b.Operator, left, right);
            }
            case "in":
            {
                // Every value has to be worked out before anything is sent: `in`'s set is a list run
                // against a column, it can't itself read the database.
                var left = Expr(b.Left);
                if (UsesRow(b.Right))
                {
                    throw Cannot(b, "the right of 'in' must be a list worked out before the query, such as [editor, admin] or $ids.");
                }
                var value = Evaluate(b.Right);
                if (value is not List<object?> rows)
                {
                    throw Cannot(b, "the right of 'in' must be a list, but it is " + Values.Describe(value) + ".");
                }
                var column = ColumnOf(left);
                var link = column?.References;
                // For example, `$p.author in [$a, $b]` sends the two records' keys, not the
                // records.
                if (link is not null)
                {
                    // A reference column holds keys, so records in the list are turned into theirs.
                    rows = rows.Select(i => i is Record r ? ModelInfo.KeyOfTarget(link, r) : i).ToList();
                }
                // Each list value is typed by the left side's column, the same way a literal is in
                // a comparison.
                return new SqlBinary("IN", left, new SqlList(rows.Select(i => (SqlExpr)new SqlValue(i, column)).ToList()));
            }
            case "??":
            {
                var (left, right) = Typed(Expr(b.Left), Expr(b.Right), b);
                return new SqlCall("COALESCE", new[] { left, right });
            }
            case "+" or "-" or "*" or "/" or "%":
            {
                var left = Expr(b.Left);
                var right = Expr(b.Right);
                // `+` is concatenation if either side is text, so a text column plus a number
                // becomes `||`.
                var text = b.Operator == "+" && (IsText(left) || IsText(right));

                // `/` in SQL is integer division, where KScript's is a real division: 7/2 is 3 in SQL and
                // 3.5 in KScript. Multiplying one operand by a real makes the database do real division too,
                // which is the same thing for any mix of integers and reals.
                if (b.Operator == "/")
                {
                    // Only the left side is scaled. For 7/2 this gives 7*1.0/2 = 3.5.
                    left = new SqlBinary("*", left, new SqlRaw("1.0"));
                }
                return new SqlBinary(text ? "||" : b.Operator, left, right);
            }

            case "~/":
            {
                // Floored division, so a negative number rounds down the way KScript's does rather than
                // toward zero like SQL's `/`. The remainder is taken with the divisor's sign first, so what
                // is left divides exactly.
                var left = Expr(b.Left);
                var right = Expr(b.Right);
                // For 7 ~/ -2: ((7 % -2) + -2) % -2 = (1 - 2) % -2 = -1. Then (7 - -1) * 1.0 / -2
                // = -4, which is floor(-3.5).
                var rest = new SqlBinary("%", new SqlBinary("+", new SqlBinary("%", left, right), right), right);
                return new SqlBinary("/", new SqlBinary("*", new SqlBinary("-", left, rest), new SqlRaw("1.0")), right);
            }
            case "%%":
            {
                // Floored modulo: the result takes the divisor's sign, rather than the dividend's as SQL's `%` does.
                var left = Expr(b.Left);
                var right = Expr(b.Right);
                // For -7 %% 2: ((-7 % 2) + 2) % 2 = (-1 + 2) % 2 = 1, where SQL's `%` alone gives
                // -1.
                return new SqlBinary("%", new SqlBinary("+", new SqlBinary("%", left, right), right), right);
            }
            default:
                throw Cannot(b, $"'{b.OperatorText}' has no SQL form here.");
        }
    }

    private static bool IsNull(ExprNode node) => node is LiteralNode { Kind: LiteralKind.Null };

    /// <summary>Text in any form KScript's <c>+</c> is concatenation for, so SQL's <c>||</c> matches.</summary>
    private static bool IsText(SqlExpr e)
        => e is SqlValue { Value: string } || ColumnOf(e)?.Kind is ColumnKind.Text or ColumnKind.Email or ColumnKind.Enum;

    /// <summary>Gives a literal the column's own type, so comparing to it orders like the in-memory version does.</summary>
    private (SqlExpr Left, SqlExpr Right) Typed(SqlExpr left, SqlExpr right, BinaryNode b)
    {
        // Only a literal with no column yet takes the other side's column. Two columns are left as
        // they are.
        var l = ColumnOf(left);
        if (l is not null && right is SqlValue { Column: null } lit)
        {
            right = new SqlValue(lit.Value, l);
        }
        var r = ColumnOf(right);
        if (r is not null && left is SqlValue { Column: null } lit2)
        {
            left = new SqlValue(lit2.Value, r);
        }
        // This runs after typing, so a literal compared with a password column is caught as well.
        if ((ColumnOf(left) ?? ColumnOf(right))?.Kind == ColumnKind.Password)
        {
            throw Cannot(b, "passwords are stored as hashes, so they can't be compared in a query. Find the record, then check with $record.password->verify($text).");
        }
        return (left, right);
    }

    /// <summary>
    /// The string methods. SQL has counterparts for these, so a filter keeps doing the comparison in the
    /// database rather than reading every row back to call <c>->contains()</c> on it in memory.
    /// <c>->test()</c> and <c>->matches()</c> both become a pattern match for the same reason.
    /// </summary>
    private SqlExpr Method(MethodCallNode call)
    {
        // Relation methods come first, so `$x.comments->count()` is a related-row count rather
        // than a string length.
        if (TryRelationMethod(call, out var relationSql))
        {
            return relationSql;
        }
        // Arguments are evaluated now, in the caller's scope. One that reads the row would have no
        // value yet.
        if (!UsesRow(call.Target) || call.Arguments.Any(a => UsesRow(a.Value)))
        {
            throw Cannot(call, $"->{call.Name}() can only be used on a column, with arguments worked out before the query.");
        }
        var target = Expr(call.Target);
        // A missing argument reads as null, but Args already requires the exact count before any
        // use.
        object? Argument(int i) => i < call.Arguments.Count ? Evaluate(call.Arguments[i].Value) : null;
        switch (call.Name)
        {
            case "contains":
            case "starts_with":
            case "ends_with":
            {
                Args(1);
                // `_` and `%` in the text are themselves, not wildcards: escaping them is what makes
                // `name->contains("50%")` mean a 50%.
                var text = Like(Values.ToStr(Argument(0)));
                return new SqlBinary("LIKE", target,
                    new SqlValue(call.Name == "contains" ? "%" + text + "%" : call.Name == "starts_with" ? text + "%" : "%" + text, null));
            }
            case "lower":
            case "upper":
            case "trim":
                Args(0);
                return new SqlCall(call.Name.ToUpperInvariant(), new[] { target });
            case "count":
                Args(0);
                // ->count() on text is its length, not a count of rows.
                return new SqlCall("LENGTH", new[] { target });
            case "test":
            case "matches":
                Args(1);
                // The method name is passed along for the message when the argument isn't a usable
                // pattern.
                return new SqlMatch(target, RegexValue.From(Argument(0), $"->{call.Name}()"));
            default:
                throw Cannot(call, $"->{call.Name}() has no SQL form. Use ->contains(), ->starts_with(), ->ends_with(), ->lower(), ->upper(), ->trim(), ->count() or ->matches().");
        }

        void Args(int count)
        {
            if (call.Arguments.Count != count)
            {
                // For example, "takes 1 argument here" or "takes 0 arguments here".
                throw Cannot(call, $"->{call.Name}() takes {count} argument{(count == 1 ? string.Empty : "s")} here.");
            }
        }
    }

    /// <summary>Escapes the characters LIKE reads as wildcards, so a search for one matches what was typed.</summary>
    internal static string Like(string text) => text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
}

/*
 * Works out which tables, columns and indexes exist at a given point in a migration markup file,
 * and whether that picture is complete. StateAt seeds a TableState from the file's recorded
 * baseline (KnownColumns.Before) when reading from disk. It then finds the enclosing Migration,
 * and Replay applies that migration's child steps in document order until it reaches the step that
 * is, or encloses, the point. For resolves the field names of one attribute to a column list:
 * either the Field children of a named ancestor, or a table in the replayed state, possibly
 * reached through a model name. ModelColumnAt asks Drift for the model column and whether this
 * file is the last one to write it.
 */
using KScript.Data;
using KScript.Data.Migrations;
using KScript.Metadata;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>Column names that actually exist at a point in a migration file -- for suggestions and for
/// completeness checks. The starting point is what the file's own comments record (<see
/// cref="KnownColumns"/>); the migration enclosing the point is then replayed step by step up to it.
/// A raw <c>Sql</c> or <c>Run</c> step is opaque, so after one the result is no longer complete.</summary>
static class ColumnNames
{
    /// <summary>The columns of the table an attribute's field names refer to, or null when that table
    /// cannot be resolved. A <c>ModelTable</c> name resolves through the recorded model tables.</summary>
    /// <remarks><paramref name="complete"/> is false when the column set may be missing names: an opaque
    /// step was replayed, or the table was only known from field additions and never created.</remarks>
    public static List<TableColumn> For(MarkupElement element, AttributeInfo attribute,
                                        string path, bool disk, out string table, out bool complete)
    {
        // Set before any early return, so callers always get defined out values; the early null
        // returns leave complete true.
        complete = true;
        table = null;
        var field = FieldNameType.Of(attribute);
        if (field is null || field.IsSelf)
            return null;
        var source = field.Source;
        if (source is null)
            return null;

        // An uppercase source names an ancestor element, such as CreateTable, and the columns are
        // that element's own Field children, read without any replay.
        if (char.IsUpper(source[0]))
        {
            var from = Ancestor(element, source);
            table = Unquote(from?.GetAttributeValue("name"));
            return from is null ? null : FieldsOf(from);
        }
        // Otherwise the source is an attribute on this element whose value is the table name.
        table = Unquote(element.GetAttributeValue(source));
        if (table is null)
            return null;
        // Unquote never returns an empty string, so indexing the first character is in range here.
        if (char.IsUpper(table[0]))     // model name: resolved through this file's own comments
        {
            if (!disk || path is null || !File.Exists(path))
                return null;
            if (!KnownColumns.Before(path).ModelTables.TryGetValue(table, out var resolved))
                return null;
            table = resolved;
        }
        // Replay may be complete overall while this one table is only known from AddField steps;
        // that table alone still makes the result incomplete.
        var tables = TablesAt(element, path, disk, out complete, out var tableGuesses);
        if (tableGuesses.Contains(table))
            complete = false;
        return tables.TryGetValue(table, out var columns) ? columns : null;
    }

    /// <summary>The column map and whether it is complete.</summary>
    /// <remarks><paramref name="partial"/> holds the tables whose column sets are only partly known.</remarks>
    public static Dictionary<string, List<TableColumn>> TablesAt(MarkupElement element, string path,
                                                                 bool disk, out bool complete,
                                                                 out HashSet<string> partial)
    {
        var s = StateAt(element, path, disk);
        complete = s.Complete;
        partial = s.Partial;
        return s.Tables;
    }

    /// <summary>The replay state for a point: tables, partial tables, migrated names and indexes.</summary>
    internal static TableState StateAt(MarkupElement element, string path, bool disk)
    {
        // A fresh state is built on every call, so nothing carries over between queries.
        var state = new TableState();

        // The file's comments first: the recorded baseline.
        if (disk && path is not null && File.Exists(path))
        {
            // Columns and index column lists are copied into new lists because Replay edits them
            // in place, and those edits must not reach the lists KnownColumns returned.
            var known = KnownColumns.Before(path);
            state.Complete = known.Complete;
            foreach (var t in known.Tables)
                state.Tables[t.Key] = t.Value.Select(c => new TableColumn(c.Name, c.Type))
                    .ToList();
            state.Migrated.UnionWith(known.Migrated);
            foreach (var t in known.Indexes)
                state.Indexes[t.Key] = t.Value.Select(x => (x.Columns.ToList(), x.Unique)).ToList();
        }

        // Then the enclosing migration, replayed up to the point. `element` may be the Migration itself.
        if (element is not null)
        {
            // When the element is the Migration itself, no child encloses it, so Replay applies
            // every step in the migration.
            var from = ElementInfo.BareName(element.Name) == "Migration" ? element : Ancestor(element, "Migration");
            if (from is not null)
            {
                Replay(from, element, state);
                // One raw step anywhere before the point makes the whole result incomplete, even
                // if the baseline was complete.
                if (state.Opaque)
                    state.Complete = false;
            }
        }
        return state;
    }

    /// <summary>
    /// Always reads the file's comments from disk.
    /// </summary>
    public static List<string> TableNamesAt(MarkupElement element, string path) =>
        TableNamesAt(element, path, out _);

    /// <summary>
    /// Sorted by ordinal comparison, so the list order does not depend on the culture.
    /// </summary>
    public static List<string> TableNamesAt(MarkupElement element, string path, out bool complete) =>
        TablesAt(element, path, true, out complete, out _).Keys
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();

    /// <summary>The model column a <c>Field</c> (inside a <c>CreateTable</c>) or a column step names.
    /// <paramref name="decides"/> is true when no later migration file writes that column.</summary>
    public static ModelColumn ModelColumnAt(MarkupElement e, string path, out bool decides)
    {
        decides = false;
        if (e is null || path is null)
            return null;
        // The directory of the full path is what the Drift lookups below receive.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        string table;
        // A column step carries its table in a table attribute; a Field only has one when its
        // direct parent is a CreateTable.
        if (ElementInfo.BareName(e.Name) != "Field")
            table = Unquote(e.GetAttributeValue("table"));
        else
        {
            var parent = e.Parent;
            table = parent is not null && ElementInfo.BareName(parent.Name) == "CreateTable"
                ? Unquote(parent.GetAttributeValue("name"))
                : null;
        }
        var name = Unquote(e.GetAttributeValue("name"));
        if (table is null || name is null)
            return null;
        var model = Drift.ModelColumnFor(directory, table, name);
        if (model is null)
            return null;
        var writer = Drift.LastWriterOf(directory, table, name);
        // Decides when nothing writes the column, or when the writer's file name sorts at or
        // before this file's name; for example, writer 002_a and this file 003_b compare below
        // zero, so decides is true.
        decides = writer is null ||
                  string.CompareOrdinal(Path.GetFileName(writer), Path.GetFileName(path)) <= 0;
        return model;
    }

    /// <summary>The model's field type without its size arguments.</summary>
    public static string FieldType(ModelColumn model)
    {
        var text = model.FieldType;
        if (text is not null)
        {
            // Cuts out the parenthesised part and keeps what follows, so decimal(10,2) null
            // becomes decimal null; a text that starts with a parenthesis is left as it is.
            var open = text.IndexOf('(');
            if (open > 0)
                return text[..open] + text[(text.LastIndexOf(')') + 1)..];
        }
        // Falls back to the plain Type when the model has no field type.
        return model.FieldType ?? model.Type;
    }

    /// <summary>The names an attribute holds, each with its source span.</summary>
    public static IEnumerable<(string Name, TextSpan Span)> Names(MarkupAttribute attribute, AttributeInfo info)
    {
        if (attribute.Value is null)
            yield break;
        if (info.IsNameList)
        {
            // Offsets from the split are relative to the value text, and ToSource maps them into
            // the document.
            foreach (var (name, offset) in NameList.Split(attribute.ValueText, false))
                yield return (name, attribute.Value.ToSource(new TextSpan(offset, name.Length)));
            yield break;
        }
        var text = attribute.ValueText;
        var unquoted = Unquote(text);
        if (unquoted is null)
            yield break;
        // The span starts at the first occurrence of the unquoted text inside the raw value.
        var start = text.IndexOf(unquoted, StringComparison.Ordinal);
        yield return (unquoted, attribute.Value.ToSource(new TextSpan(start, unquoted.Length)));
    }

    public static string Unquote(string text)
    {
        // An empty result is turned into null, so callers can treat empty and missing values the
        // same way.
        var unquoted = Quotes.UnquoteWhole(text);
        return unquoted.Length != 0 ? unquoted : null;
    }

    static MarkupElement Ancestor(MarkupElement e, string name)
    {
        // The search starts at the parent, so the element itself never matches.
        for (var a = e.Parent; a is not null; a = a.Parent)
            if (ElementInfo.BareName(a.Name) == name)
                return a;
        return null;
    }

    /// <summary>
    /// A Field with no usable name is skipped; every other Field keeps its name span as its
    /// declaration.
    /// </summary>
    static List<TableColumn> FieldsOf(MarkupElement table) =>
        table.Children.OfType<MarkupElement>()
            .Where(f => ElementInfo.BareName(f.Name) == "Field")
            .Select(f => (Name: Unquote(f.GetAttributeValue("name")), Field: f))
            .Where(f => f.Name is not null)
            .Select(f => new TableColumn(f.Name, TypeWord(f.Field), NameSpan(f.Field, "name")))
            .ToList();

    static TextSpan? NameSpan(MarkupElement field, string attribute = "name")
    {
        var a = field.GetAttribute(attribute);
        if (a?.Value is null)
            return null;
        var text = a.ValueText;
        var name = Unquote(text);
        if (name is null)
            return null;
        return a.Value.ToSource(new TextSpan(text.IndexOf(name, StringComparison.Ordinal), name.Length));
    }

    /// <summary>
    /// A type that ColumnSpec recognises is normalised to its canonical word; any other type text
    /// is kept as written.
    /// </summary>
    static string TypeWord(MarkupElement step)
    {
        var type = Unquote(step.GetAttributeValue("type"));
        if (type is null)
            return null;
        return ColumnSpec.KindOf(type) is { } kind ? ColumnSpec.WordOf(kind) : type;
    }

    /// <summary>Applies the steps of <paramref name="block"/> that come before <paramref name="at"/>.
    /// A <c>CreateTable</c> enclosing the point counts as created; a <c>Down</c> enclosing it is
    /// replayed in turn.</summary>
    static bool Replay(MarkupElement block, MarkupElement at, TableState state)
    {
        var tables = state.Tables;
        var partial = state.Partial;

        // Order matters: a rename, drop or add only sees the effects of the steps before it.
        foreach (var step in block.Children.OfType<MarkupElement>())
        {
            string Attr(string name) => Unquote(step.GetAttributeValue(name));

            var kind = ElementInfo.BareName(step.Name);
            // A step encloses the point when its span contains the point's span.
            var encloses = step != at &&
                           step.Span.Start <= at.Span.Start &&
                           at.Span.End <= step.Span.End;
            // Reaching the point ends the replay, so no later sibling is applied.
            if (step == at || encloses)
            {
                // A CreateTable that encloses the point records its fields; its Index children are
                // not recorded on this path.
                if (encloses && kind == "CreateTable" && Attr("name") is { } created)
                {
                    tables[created] = FieldsOf(step);
                    partial.Remove(created);
                    state.Migrated.Add(created);
                }
                // Only an enclosing Down is entered, so its steps before the point are applied on
                // top of the steps that came before the Down.
                return kind == "Down" && encloses && Replay(step, at, state);
            }

            switch (kind)
            {
                // Raw steps leave the columns unchanged and only mark the state opaque.
                case "Sql":     // a raw statement: its effect on the columns is unknown
                case "Run":
                    state.Opaque = true;
                    continue;

                case "CreateTable":
                {
                    if (Attr("name") is not { } name)
                        continue;
                    // Replaces any earlier entry for the name and clears its partial mark; the
                    // Index children replace any earlier indexes.
                    tables[name] = FieldsOf(step);
                    partial.Remove(name);
                    state.Migrated.Add(name);
                    state.Indexes[name] = step.Children.OfType<MarkupElement>()
                        .Where(c => ElementInfo.BareName(c.Name) == "Index")
                        .Select(c => (NameList.Names(c.GetAttributeValue("columns") ?? string.Empty, false), Flag(c, "unique")))
                        .ToList();
                    continue;
                }

                case "DropTable":
                {
                    if (Attr("name") is not { } name)
                        continue;
                    // Dropping a table removes its columns, its partial and migrated marks, and
                    // its indexes.
                    tables.Remove(name);
                    partial.Remove(name);
                    state.Migrated.Remove(name);
                    state.Indexes.Remove(name);
                    continue;
                }

                case "RenameTable":
                {
                    if (Attr("from") is not { } from)
                        continue;
                    // A rename applies only when both names are present and the old table is
                    // known; its partial and migrated marks and its indexes move to the new name.
                    if (Attr("to") is not { } to || !tables.Remove(from, out var columns))
                        continue;
                    tables[to] = columns;
                    if (partial.Remove(from))
                        partial.Add(to);
                    if (state.Migrated.Remove(from))
                        state.Migrated.Add(to);
                    if (!state.Indexes.Remove(from, out var indexes))
                        continue;
                    state.Indexes[to] = indexes;
                    continue;
                }

                case "AddField":
                {
                    // A field added to a table never created here leaves that table partly known.
                    if (Attr("table") is not { } table)
                        continue;
                    if (Attr("name") is not { } name)
                        continue;
                    // Adding a field to a table never created in the state starts an empty list
                    // and marks the table partial.
                    if (!tables.TryGetValue(table, out var columns))
                    {
                        tables[table] = columns = [];
                        partial.Add(table);
                    }
                    // A repeated add keeps a single entry for the name, carrying the latest type
                    // and declaration.
                    columns.RemoveAll(c => c.Name == name);
                    columns.Add(new TableColumn(name, TypeWord(step), NameSpan(step, "name")));
                    continue;
                }

                case "ChangeField":
                {
                    if (Attr("table") is not { } table)
                        continue;
                    // Unknown tables or columns are ignored; only the type changes, and the
                    // position and declaration stay as they were.
                    if (Attr("name") is not { } name || !tables.TryGetValue(table, out var columns))
                        continue;
                    var index = columns.FindIndex(c => c.Name == name);
                    if (index < 0)
                        continue;
                    columns[index] = columns[index] with { Type = TypeWord(step) };
                    continue;
                }

                case "DropField":
                {
                    if (Attr("table") is not { } table)
                        continue;
                    if (Attr("name") is not { } name || !tables.TryGetValue(table, out var columns))
                        continue;
                    // Dropping a column also removes every index that includes it.
                    columns.RemoveAll(c => c.Name == name);
                    if (!state.Indexes.TryGetValue(table, out var indexes))
                        continue;
                    indexes.RemoveAll(i => i.Columns.Contains(name));
                    continue;
                }

                case "RenameField":
                {
                    if (Attr("table") is not { } table)
                        continue;
                    if (Attr("from") is not { } from)
                        continue;
                    if (Attr("to") is not { } to || !tables.TryGetValue(table, out var columns))
                        continue;
                    var index = columns.FindIndex(c => c.Name == from);
                    // The column keeps its position, and its declaration moves to the span of the
                    // to attribute; index column lists are rewritten to match.
                    if (index >= 0)
                        columns[index] = columns[index] with { Name = to, Declaration = NameSpan(step, "to") };
                    if (!state.Indexes.TryGetValue(table, out var indexes))
                        continue;
                    for (var j = 0; j < indexes.Count; j++)
                        indexes[j] = (indexes[j].Columns.Select(c => c == from ? to : c).ToList(), indexes[j].Unique);
                    continue;
                }

                case "AddIndex":
                {
                    if (Attr("table") is not { } table)
                        continue;
                    // An index list is created even for a table that has no columns in the state.
                    if (!state.Indexes.TryGetValue(table, out var indexes))
                        state.Indexes[table] = indexes = [];
                    indexes.Add((NameList.Names(step.GetAttributeValue("columns") ?? string.Empty, false), Flag(step, "unique")));
                    continue;
                }

                case "DropIndex":
                {
                    if (Attr("table") is not { } table || !state.Indexes.TryGetValue(table, out var indexes))
                        continue;
                    var columns = NameList.Names(step.GetAttributeValue("columns") ?? string.Empty, false);
                    var unique = Flag(step, "unique");
                    // Removes only the first index with the same unique flag and exactly the same
                    // columns in the same order.
                    var index = indexes.FindIndex(x => x.Unique == unique && x.Columns.SequenceEqual(columns, StringComparer.Ordinal));
                    if (index >= 0)
                        indexes.RemoveAt(index);
                    continue;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// A missing attribute is false and an attribute with no value is true; otherwise every value
    /// except exactly false or no is true, so unique="yes" gives true and unique="False" also gives
    /// true.
    /// </summary>
    static bool Flag(MarkupElement step, string name)
    {
        var a = step.GetAttribute(name);
        if (a is null)
            return false;
        if (a.Value is null)
            return true;
        var v = a.ValueText.Trim();
        return v != "false" && v != "no";
    }

    /// <summary>
    /// Contains the step kinds that change column sets, Sql and Run among them; AddIndex and
    /// DropIndex are not in it.
    /// </summary>
    internal static readonly IReadOnlySet<string> ColumnSteps = new
        HashSet<string>(["CreateTable", "DropTable", "RenameTable", "AddField", "DropField", "RenameField", "ChangeField", "Sql", "Run"], StringComparer.Ordinal);

    /// <summary>Replay state for a point.</summary>
    internal sealed class TableState
    {
        /// <summary>
        /// Ordinal comparers make table and column matching case-sensitive throughout the state.
        /// </summary>
        public Dictionary<string, List<TableColumn>> Tables { get; } = new(StringComparer.Ordinal);
        /// <summary>The declared indexes per table.</summary>
        public Dictionary<string, List<(List<string> Columns, bool Unique)>> Indexes { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Matches only when the unique flag agrees and the columns appear in the same order.
        /// </summary>
        public bool HasIndex(string table, IReadOnlyList<string> columns, bool unique) =>
            Indexes.TryGetValue(table, out var list) &&
            list.Any(i => i.Unique == unique && i.Columns.SequenceEqual(columns, StringComparer.Ordinal));

        /// <summary>
        /// Tables whose columns are only known from AddField steps.
        /// </summary>
        public HashSet<string> Partial { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Tables created in the baseline or the replay; a drop removes the name and a rename
        /// carries it over.
        /// </summary>
        public HashSet<string> Migrated { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Starts true, is taken from the baseline when one is read, and becomes false after any
        /// opaque step.
        /// </summary>
        public bool Complete { get; set; } = true;
        /// <summary>True once a raw <c>Sql</c>/<c>Run</c> step was replayed.</summary>
        public bool Opaque { get; set; }
    }
}

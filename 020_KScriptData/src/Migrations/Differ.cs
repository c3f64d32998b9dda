namespace KScript.Data.Migrations;

// Compares the database-as-scripts-say-it-should-be to the database-as-models-say-it-should-be, and
// describes the difference as a list of steps. Scripts are the baseline: anything the scripts
// created that no model still talks about is dropped; anything a model asks for that the scripts
// didn't create is created. A rename is the one place that's genuinely ambiguous - drop `tasks` and
// create `work` is the same data as rename it - so that, and only that, can ask.
internal static class Differ
{
    internal delegate bool RenameQuestion(string kind, string? table, string from, string to);

    /// <summary>
    /// With no question given, nothing is treated as a rename and every drop plus create stays as
    /// it is. The steps come back ordered by kind, not by table, so that each can rely on what the
    /// earlier ones left behind.
    /// </summary>
    public static List<Step> Diff(Schema current, Schema target, RenameQuestion? rename = null, bool backfill = false)
    {
        var back = new List<Step>();
        var front = new List<Step>();
        var late = new List<TableSpec>();
        var create = new List<TableSpec>();
        var columns = new List<Step>();
        var drop = new List<Step>();
        var addIndex = new List<Step>();
        var dropIndex = new List<Step>();

        var gone = current.Tables.Where(t => target.Table(t.Name) == null).ToList();
        var added = target.Tables.Where(t => current.Table(t.Name) == null).ToList();

        // 1. tables that might have been renamed: ask.
        var renamedTo = new Dictionary<string, string>(StringComparer.Ordinal);

        // Loops over a copy because matched tables are taken out of gone as it goes. Each old
        // table takes the first added table, in target order, that the question accepts. An added
        // table that has been claimed is removed, so no two old tables can be renamed to it.
        foreach (var old in gone.ToList())
        {
            var match = rename == null
                ? null
                : added.FirstOrDefault(t => rename("table", null, old.Name, t.Name));

            if (match != null)
            {
                front.Add(new RenameTableStep(old.Name, match.Name));
                renamedTo[old.Name] = match.Name;
                gone.Remove(old);
                added.Remove(match);
            }
        }

        create.AddRange(added);
        late.AddRange(gone);

        // 2. tables in both: the columns between them.
        var shared = current.Tables
            .Where(t => !gone.Contains(t))
            .ToList();

        foreach (var old in shared)
        {
            // A renamed table is looked up in the target by its new name, and its references are
            // read as pointing at the new names of the renamed tables.
            var name = renamedTo.GetValueOrDefault(old.Name) ?? old.Name;
            // Every shared table is either still in the target under its own name or was renamed
            // to a table there, so this lookup finds one.
            var after = target.Table(name)!;
            // Retargeted first, so that a reference that only followed a table rename is not
            // reported as a changed column.
            var was = Retargeted(old, renamedTo);

            var oldOnly = was.Columns.Where(c => after.Column(c.Name) == null).ToList();
            var added2 = after.Columns.Where(c => was.Column(c.Name) == null).ToList();
            var renamed = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (var old2 in oldOnly.ToList())
            {
                // Only the same kind can have been renamed.
                var match = rename == null
                    ? null
                    : added2.FirstOrDefault(c => c.Kind == old2.Kind && rename("column", name, old2.Name, c.Name));

                if (match != null)
                {
                    columns.Add(new RenameColumnStep(name, old2.Name, match.Name));
                    renamed[old2.Name] = match.Name;
                    oldOnly.Remove(old2);
                    added2.Remove(match);

                    // A rename that also changes the column adds a change step as well. The change
                    // step comes after the rename and uses the new name.
                    if (!old2.With(name: match.Name).SameAs(match))
                    {
                        columns.Add(new ChangeColumnStep(name, match));
                    }
                }
            }

            // An index the target no longer has is dropped up front, unless one of its columns is
            // being dropped anyway.
            foreach (var index in was.Indexes)
            {
                // The index's columns are read under their new names so they can be matched
                // against the target.
                var columns1 = index.Columns.Select(c => renamed.GetValueOrDefault(c) ?? c).ToList();

                if (!columns1.Any(c => oldOnly.Any(o => o.Name == c)) && after.IndexOf(columns1, index.Unique) == null)
                {
                    // This uses the old table name because index drops run ahead of the table
                    // renames.
                    dropIndex.Add(new DropIndexStep(old.Name, index.Columns, index.Unique));
                }
            }

            // An index the target has that the table didn't is added once its columns are there.
            foreach (var index in after.Indexes)
            {
                // This maps the target's column names back to the old ones. A name that was not
                // renamed finds no entry, gets a null key and stays as it is.
                var columns1 = index.Columns
                    .Select(c => renamed.FirstOrDefault(r => r.Value == c).Key ?? c)
                    .ToList();

                if (was.IndexOf(columns1, index.Unique) == null)
                {
                    addIndex.Add(new AddIndexStep(name, index.Columns, index.Unique));
                }
            }

            // What's new first, so indexes and any backfill are there to find.
            foreach (var column in added2)
            {
                columns.Add(new AddColumnStep(name, column));
            }

            // Matched by name only, so renamed columns are skipped here. Their new names were
            // never in the old table.
            foreach (var column in after.Columns)
            {
                var before = was.Column(column.Name);

                if (before != null && !before.SameAs(column))
                {
                    columns.Add(new ChangeColumnStep(name, column));
                }
            }

            // Filling in the added columns, when asked for, comes before anything is dropped.
            if (backfill)
            {
                var step = OwnerBackfill.For(name, after, oldOnly, added2, target);

                if (step != null)
                {
                    back.Add(step);
                }
            }

            foreach (var old2 in oldOnly)
            {
                drop.Add(new DropColumnStep(name, old2.Name));
            }
        }

        var steps = new List<Step>();

        // Index drops come while tables still have their old names. Then come renames, then
        // creates with parents first, then column changes, then backfill, then column drops. Index
        // adds wait until their columns exist. Table drops come last, children first.
        steps.AddRange(dropIndex);
        steps.AddRange(front);
        steps.AddRange(ByParents(create).Select(t => new CreateTableStep(t)));
        steps.AddRange(columns);
        steps.AddRange(back);
        steps.AddRange(drop);
        steps.AddRange(addIndex);
        steps.AddRange(ByParents(late).AsEnumerable().Reverse().Select(t => new DropTableStep(t.Name)));
        return steps;
    }

    /// <summary>
    /// A table rename counts under its new name. A step of any other kind has no table, which sends
    /// NameFor to update_schema.
    /// </summary>
    private static string? TableOf(Step s) => s switch
    {
        CreateTableStep c => c.Table.Name,
        DropTableStep d => d.Name,
        RenameTableStep r => r.To,
        AddColumnStep a => a.Table,
        DropColumnStep d => d.Table,
        RenameColumnStep r => r.Table,
        ChangeColumnStep c => c.Table,
        AddIndexStep a => a.Table,
        RunStep r => r.Table,
        DropIndexStep d => d.Table,
        _ => null,
    };

    // Parents before their children; when nothing left is free of a parent still waiting (a cycle),
    // the first one left in the listed order goes next.
    private static List<TableSpec> ByParents(List<TableSpec> tables)
    {
        var result = new List<TableSpec>();
        var left = tables.ToList();

        while (left.Count > 0)
        {
            // If every table left still waits on a parent, the first one left goes next, so a
            // cycle still ends.
            var next = left.FirstOrDefault(t => !t.Parents.Any(p => left.Any(o => o.Name == p)))
                ?? left[0];

            result.Add(next);
            left.Remove(next);
        }

        return result;
    }

    // The table with its references to renamed tables pointing at their new names.
    private static TableSpec Retargeted(TableSpec t, Dictionary<string, string> renamedTo)
    {
        if (renamedTo.Count == 0)
        {
            return t;
        }

        var result = t.Clone();

        for (var i = 0; i < result.Columns.Count; i++)
        {
            var c = result.Columns[i];

            if (c.References != null && renamedTo.TryGetValue(c.References, out var to))
            {
                // Only the referenced table changes; the referenced column stays as it was.
                result.Columns[i] = RenameTableStep.Retarget(c, to, c.ReferencesColumn);
            }
        }

        return result;
    }

    // create_x (and y, z, and more) when every step creates a table / update_x when the steps touch
    // one table only / update_schema otherwise.
    public static string NameFor(IReadOnlyList<Step> steps)
    {
        // An empty list also counts as all creates and gives "create_". Four creates a, b, c and d
        // give "create_a_b_c_and_more".
        var creates = steps.OfType<CreateTableStep>().ToList();

        if (creates.Count == steps.Count)
        {
            return "create_" + string.Join("_", creates.Take(3).Select(c => c.Table.Name))
                + (creates.Count > 3 ? "_and_more" : string.Empty);
        }

        // Null stays in the list as a distinct entry. Steps on t plus a step with no table
        // therefore give update_schema.
        var tables = steps.Select(TableOf).Distinct().ToList();

        return tables.Count == 1 && tables[0] != null
            ? "update_" + tables[0]
            : "update_schema";
    }
}

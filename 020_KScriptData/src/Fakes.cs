using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using KScript.Runtime;

namespace KScript.Data;

/// <summary>
/// Invents valid sample records from a model. Type, length, range and
/// the allowed words of each column are respected, so a sample passes
/// validation.
/// </summary>
internal static class Fakes
{
    /// <summary>Counts made per model, so two passes in the same process don't collide.</summary>
    private static readonly ConcurrentDictionary<ModelInfo, int> Counters = new();

    /// <summary>
    /// A relation nested deeper than this means the required relations
    /// go round in a circle.
    /// </summary>
    private const int MaxDepth = 8;

    /// <summary>
    /// One record that passes validation: every required relation the
    /// caller didn't supply gets a parent of its own (itself built from
    /// valid values), every plain required field a value that fits its
    /// type, and anything with a default, everything optional,
    /// everything auto-increment and the three timestamps are left for
    /// the table's defaults to fill in.
    ///
    /// `given` wins per column: what the caller passed, by column name
    /// or by relation, is used as it is.
    /// </summary>
    public static Record Make(CallContext call, ModelInfo model, Dictionary<string, object?> given, int depth = 0)
    {
        // Depth starts at 0 and each required parent adds one, so a chain up to nine records deep
        // is still built before this stops it.
        if (depth > MaxDepth)
            throw new KScriptException($"Can't make a fake {model.Name}: its required relations go round in a circle. Give one of them yourself.", "Argument");

        // Thread-safe bump per model: the first fake of a model gets 1, the next 2, and so on
        // across every call in the process.
        var n = Counters.AddOrUpdate(model, 1, (_, last) => last + 1);

        // A copy, so the caller's dictionary is never changed. Column names match
        // case-sensitively.
        var data = new Dictionary<string, object?>(given, StringComparer.Ordinal);

        // A required parent the caller didn't hand over gets built, one
        // level deeper, with the same rules.
        foreach (var relation in model.Relations.Values.Where(r => r.Kind == RelationKind.BelongsTo && !r.Optional))
        {
            // Either the relation itself or its raw foreign key counts as given.
            if (data.ContainsKey(relation.Name) || data.ContainsKey(relation.ForeignKey)) continue;
            data[relation.Name] = Make(call, relation.Target, new Dictionary<string, object?>(StringComparer.Ordinal), depth + 1);
        }

        foreach (var column in model.Columns)
        {
            if (data.ContainsKey(column.Name)) continue;
            // Foreign key columns are skipped here because the relation loop above has already
            // filled them.
            if (column.AutoIncrement || column.Nullable || column.References != null) continue;
            if (column.Field.HasDefault) continue;                       // the column fills itself in
            if (column.Name is "created_at" or "updated_at" or "deleted_at") continue; // Defaults

            data[column.Name] = Value(model, column, n);
        }

        return Records.Create(call, model, data, fillable: false);
    }

    private static object? Value(ModelInfo model, Column column, int n)
    {
        var args = column.Field.Type.Args;
        var lo = args?.GetValueOrDefault("min") as double?;
        var hi = args?.GetValueOrDefault("max") as double?;
        var prefix = ModelInfo.Snake(model.Name);

        // Numbers below the minimum land at `lo + n - 1`, not `lo`, so
        // each record still gets a different number.
        switch (column.Kind)
        {
            case ColumnKind.Integer:
            case ColumnKind.Real:
                var value = (double)n;
                // With min 10 and n = 3 the value is 12. Above the max, every later record gets
                // the max itself.
                if (lo is { } low && value < low) value = low + n - 1;
                if (hi is { } high && value > high) value = high;
                return value;

            case ColumnKind.Bool:
                return false;

            case ColumnKind.Date:
                return Rows.Clock();

            case ColumnKind.Email:
                return prefix + n + "@example.com";

            case ColumnKind.Handle:
                return "@" + prefix.Replace("_", "") + n;

            // A fresh version 4 uuid per record, so no two records share one.
            case ColumnKind.Uuid:
                return UuidValue.New(4);

            case ColumnKind.Password:
                return "fake password " + n + " " + Guid.NewGuid().ToString("N");

            case ColumnKind.Enum:
                // Every fake of this model gets the same word.
                return column.Words[0];   // the first allowed word

            case ColumnKind.Json:
                return column.Field.Type.ListDepth > 0
                    ? (object?)new List<object?>()
                    : new Dictionary<string, object?>(StringComparer.Ordinal);

            default:
                var text = model.Name + " " + column.Name.Replace('_', ' ') + " " + n;
                var min = lo.HasValue ? (int)lo.Value : 0;
                // With min 30, a 17-character text gets 13 'x' characters appended.
                if (text.Length < min) text = text.PadRight(min, 'x');

                // The end, the part that makes each record unique, is
                // what survives the cut.
                var max = hi is { } h ? (int)h : column.Length ?? int.MaxValue;
                // With max 5, "User first name 3" becomes "ame 3". When min exceeds max, the cut
                // wins over the padding.
                return text.Length <= max ? text : text[^max..];
        }
    }
}

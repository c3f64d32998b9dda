/*
 * Builds migration.kscript text. Steps write themselves through Line, Open and Close, which indent
 * two spaces per open block, while the static helpers turn names, lists, literals, columns and
 * index arguments into call arguments. File makes one pass: the optional comment, the import line,
 * a Migration block of the steps and, when given, a Down block nested inside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace KScript.Data.Migrations;

/// <summary>Writes the steps of a migration.kscript file.</summary>
internal sealed class MigrationWriter
{
    private readonly StringBuilder sb = new();
    /// <summary>
    /// Open raises it and Close lowers it, so every Open needs a matching Close or later lines come
    /// out at the wrong indent.
    /// </summary>
    private int depth;

    public void Line(string text) => sb.Append(' ', depth * 2).Append(text).Append('\n');

    public void Open(string element, params (string name, string? value)[] args)
    {
        // An element with no arguments opens as a bare word, e.g. "Migration {" rather than
        // "Migration() {".
        Line((args.Length == 0 ? element : Call(element, args)) + " {");
        depth++;
    }

    public void Close()
    {
        depth--;
        Line("}");
    }

    public override string ToString() => sb.ToString();

    /// <summary>A migration.kscript that does these steps, with the comment on top and a Down block if there is one.</summary>
    public static string File(IEnumerable<Step> steps, string? comment, IEnumerable<Step>? down = null)
    {
        MigrationWriter w = new();
        if (comment != null)
            w.Line("// " + comment);
        w.Line("import KScript.Data");
        w.Line(string.Empty);
        w.Open("Migration");
        foreach (Step s in steps)
            s.Write(w);
        if (down != null)
        {
            w.Open("Down");
            foreach (Step s in down)
                s.Write(w);
            w.Close();
        }
        w.Close();
        return w.ToString();
    }

    /// <summary>
    /// An argument with a null value is a flag and prints as its name alone: ("table", "'users'")
    /// and ("unique", null) give AddIndex(table: 'users', unique).
    /// </summary>
    public static string Call(string element, params (string name, string? value)[] args) =>
        args.Length == 0 ? element + "()" : element + "(" + string.Join(", ", args.Select(a => a.value == null ? a.name : a.name + ": " + a.value)) + ")";

    /// <summary>A name as a quoted string.</summary>
    public static string Name(string name)
    {
        return Text(name);
    }

    private static string Word(string name)
    {
        // A plain identifier stays unquoted in a list; anything else, such as a name that starts
        // with a digit, is quoted.
        return name.Length > 0 && (char.IsLetter(name[0]) || name[0] == '_') && name.All(ch => char.IsLetterOrDigit(ch) || ch == '_')
            ? name
            : Text(name);
    }

    /// <summary>A string literal: in single quotes unless it has one, else in double quotes with backslashes and double
    /// quotes escaped.</summary>
    public static string Text(string text)
    {
        if (!text.Contains('\''))
            return "'" + text + "'";
        // Example: it's becomes "it's"; only this double-quoted form escapes anything.
        return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    public static string List(IEnumerable<string> names) => "[" + string.Join(", ", names.Select(Word)) + "]";

    public static (string, string?)[] IndexArgs(string? table, TableIndex index)
    {
        List<(string, string?)> args = new();
        if (table != null)
            args.Add(("table", Name(table)));
        args.Add(("columns", List(index.Columns)));
        if (index.Unique)
            args.Add(("unique", null));
        return args.ToArray();
    }

    /// <summary>A column the way migration.kscript writes one: the type as a word, key and auto as flags, where it
    /// points as references.</summary>
    public static IEnumerable<(string, string?)> Column(ColumnSpec c)
    {
        yield return ("name", Name(c.Name));
        yield return ("type", c.TypeWord);
        if (c.Kind == ColumnKind.Enum && c.Words != null)
            yield return ("values", List(c.Words));
        // An email column of length 254 leaves max out; any other length is written.
        if (c.Length.HasValue && !(c.Kind == ColumnKind.Email && c.Length.Value == 254))
            yield return ("max", c.Length.Value.ToString(CultureInfo.InvariantCulture));
        if (c.Nullable)
            yield return ("optional", null);
        if (c.IsKey)
            yield return ("key", null);
        if (c.AutoIncrement)
            yield return ("auto", null);
        if (c.Default != null)
            yield return ("default", Literal(c.Default));
        if (c.References != null)
        {
            yield return ("references", Name(c.References));
            // A target column of id is left out.
            if (c.ReferencesColumn != null && c.ReferencesColumn != "id")
                yield return ("references_column", Name(c.ReferencesColumn));
            // on_delete is written only when it differs from what Resolve fills in by itself, set
            // null for an optional column and cascade for a required one; its spaces become
            // underscores.
            string reading = c.Nullable ? "set null" : "cascade";
            if (c.OnDelete != null && c.OnDelete != reading)
                yield return ("on_delete", c.OnDelete.Replace(' ', '_'));
        }
    }

    /// <summary>
    /// Doubles use round-trip format; every other value, integers included, is written as a quoted
    /// string.
    /// </summary>
    public static string Literal(object value) => value switch
    {
        bool b => b ? "true" : "false",
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        _ => Text(Convert.ToString(value, CultureInfo.InvariantCulture)!)
    };
}

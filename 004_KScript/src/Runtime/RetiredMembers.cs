/*
 * Holds the tables of retired script members and looks them up, so a caller can get the message
 * and replacement for a member or argument that is no longer offered. Method entries are keyed as
 * "receiver:name" in one ordinal, case-sensitive dictionary built once by Table. Method tries the
 * exact receiver first and then the shared "any" receiver. Named scans the same keys by their name
 * part alone. Argument reads a separate table keyed by the call text and the argument name.
 */
namespace KScript.Runtime;

using KScript.Syntax;
using KScript.Syntax.Markup;
using W = KScript.Syntax.Wording;

/// <summary>
/// Static lookups only, with no instances and no state beyond the two read-only tables built at
/// type initialization.
/// </summary>
public static class RetiredMembers {
    /// <summary>
    /// Joins call and name with ":" to form the key. For example, ("-&gt;shapes()", "like") gives
    /// "-&gt;shapes():like", which returns MaskContract.LikeRemoved. Any key not in Arguments
    /// returns null rather than throwing.
    /// </summary>
    public static string? Argument(string call, string name) =>
        Arguments.GetValueOrDefault(call + ":" + name);

    /// <summary>The entry for a member of any receiver.</summary>
    public static IEnumerable<Metadata.RetiredInfo> Named(string name) =>
        Methods.Where(m => m.Key.EndsWith(":" + name, StringComparison.Ordinal)).Select(m => m.Value);

    /// <summary>
    /// Returns null at once if either part is null, since building the key would otherwise produce
    /// a lookup on an incomplete string. A receiver-specific row wins over an "any" row of the same
    /// name: ("document", "markdown") returns the document entry pointing to convert(to: markdown),
    /// not the "any" one. ("string", "json") has no string row, so it falls back to "any:json". The
    /// comparison is ordinal, so "List" does not match "list".
    /// </summary>
    public static Metadata.RetiredInfo? Method(string receiver, string name) =>
        receiver != null && name != null &&
        (Methods.TryGetValue(receiver + ":" + name, out var info) ||
         Methods.TryGetValue("any:" + name, out info))
            ? info : null;

    /// <summary>
    /// Turns the rows into the lookup dictionary, keeping the receiver only in the key. Each
    /// RetiredInfo holds just the name, message and replacement.
    /// </summary>
    static IReadOnlyDictionary<string, Metadata.RetiredInfo> Table(params (string Receiver, string Name, string Message, string? Replacement)[] rows) {
        // Sized to the row count because every row adds exactly one entry. The comparer is ordinal
        // so lookups match the exact text of the receiver and member.
        var d = new Dictionary<string, Metadata.RetiredInfo>(rows.Length, StringComparer.Ordinal);
        // Dictionary.Add throws on a repeated key. Because this runs in a static initializer, two
        // rows with the same receiver and name would make the whole type fail to initialize rather
        // than one row silently replacing the other.
        foreach (var r in rows) d.Add(r.Receiver + ":" + r.Name, new Metadata.RetiredInfo(r.Name, r.Message, r.Replacement));
        // Returned as IReadOnlyDictionary so callers see the table through a read-only view.
        return d;
    }

    /// <summary>
    /// The receiver "any" is the fallback Method uses when no receiver-specific row exists. The
    /// fourth value takes several forms: a bare member name such as "count", a field written with a
    /// leading dot such as ".is_ok", or the opening of a call such as "convert(from: json" with no
    /// closing bracket. It is null when the message names more than one way to write the
    /// replacement, or a form that is not a single member. Rows with the same name under different
    /// receivers, such as the three "length" rows, are separate keys and can carry different
    /// advice.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Metadata.RetiredInfo> Methods = Table(new (string Receiver, string Name, string Message, string? Replacement)[] {
        ("password",       "strong",          "Use ->is_strong().", "is_strong"),
        ("logger",         "enabled",         "Use ->is_enabled(level).", "is_enabled"),
        ("timezone",       "dst",             "Use ->is_dst().", "is_dst"),
        ("ip",             "private",         "Read the field .is_private (no brackets).", ".is_private"),
        ("ip",             "loopback",        "Read the field .is_loopback (no brackets).", ".is_loopback"),
        ("jwt",            "expired",         "Read the field .is_expired (no brackets).", ".is_expired"),
        ("response",       "ok",              "Read the field .is_ok (no brackets).", ".is_ok"),
        ("http_response",  "ok",              "Read the field .is_ok (no brackets).", ".is_ok"),
        ("database",       "in_transaction",  "Read the field .is_in_transaction (no brackets).", ".is_in_transaction"),
        ("storage",        "path",            "Use ->path_of(name) for a file in the folder, or read the field .path for the folder itself.", null),

        ("cache",          "put",             "Use ->set(key, value).", "set"),
        ("cache",          "forget",          "Use ->remove(key).", "remove"),
        ("cache",          "flush",           "Use ->clear().", "clear"),
        ("session",        "put",             "Use ->set(key, value).", "set"),
        ("session",        "forget",          "Use ->remove(key).", "remove"),

        ("list",           "where",           "Use ->filter(fn).", "filter"),
        ("list",           "append",          "Use ->push(items).", "push"),
        ("list",           "length",          "Use ->count().", "count"),
        ("map",            "length",          "Use ->count().", "count"),
        ("string",         "length",          "Use ->count().", "count"),

        ("json",           "parse",           "Use ->convert(from: json).", "convert(from: json"),
        ("any",            "json",            "Use ->convert(from: json), or ->convert(from: json, as: Repo) to check it against a type.", "convert(from: json"),
        ("any",            "yaml",            "Use ->convert(from: yaml).", "convert(from: yaml"),
        ("any",            "csv",             "Use ->convert(from: csv), or ->convert(from: csv, not header, as: Row).", "convert(from: csv"),
        ("any",            "markdown",        "Use ->convert(from: markdown, to: html).", "convert(from: markdown, to: html"),
        ("any",            "to_json",         "Use ->convert(to: json), or ->convert(to: json, indented).", "convert(to: json"),
        ("any",            "to_yaml",         "Use ->convert(to: yaml).", "convert(to: yaml"),
        ("any",            "to_csv",          "Use ->convert(to: csv), or ->convert(to: csv, headers: ['name']).", "convert(to: csv"),
        ("document",       "markdown",        "Use ->convert(to: markdown).", "convert(to: markdown"),
        ("csv",            "rows",            "Use ->cells(), or ->cells(row: 0) for one row.", "cells"),
        ("csv",            "column",          "Use ->cells(column: 'price'), or ->cells(column: 0) to count from 0.", "cells(column:"),
        ("list",            "transpose",      "Use ->cells(columns): it gives every column, which turns rows into columns.", "cells(columns"),

        ("document",       "latex",           "Use ->convert(to: latex).", "convert(to: latex"),
        ("document",       "html",            "Use ->convert(to: html).", "convert(to: html"),
        ("markdown",       "latex",           "Use ->convert(to: latex).", "convert(to: latex"),
        ("markdown",       "html",            "Use ->convert(to: html).", "convert(to: html"),
        ("latex",          "markdown",        "Use ->convert(to: markdown).", "convert(to: markdown"),
        ("latex",          "html",            "Use ->convert(to: html).", "convert(to: html"),

        ("number",         "pow",             "Use the ** operator: $n ** 2.", null),
        ("number",         "between",         "Write a chain of comparisons: 1 <= $n <= 10.", null),
        ("color",          "contrast",        "Use ->contrast_ratio(other).", "contrast_ratio"),
        ("query",          "avg",             "Use ->average(column).", "average"),
        ("model",          "avg",             "Use ->average(column).", "average"),
        ("url",            "with_query",      "Use ->with(query: values).", null),

        ("date",           "add_years",       "Use ->add(years: n), or ->subtract(years: n) to go back.", null),
        ("date",           "add_months",      "Use ->add(months: n), or ->subtract(months: n) to go back.", null),
        ("date",           "add_days",        "Use ->add(days: n), or ->subtract(days: n) to go back.", null),
        ("date",           "add_hours",       "Add a duration: $date + 3h (or $date - 3h to go back).", null),
        ("date",           "add_minutes",     "Add a duration: $date + 45m (or $date - 45m to go back).", null),
        ("duration",       "plus",            "Use ->add(other), or +: 1h + 30m.", "add"),
        ("duration",       "minus",           "Use ->subtract(other), or -: 1h - 15m.", "subtract"),
        ("date",           "duration_since",  "Subtract the dates: $date - $other is a duration.", null),
        ("date",           "months_since",    "Use ->since(other, in: months).", null),
        ("date",           "years_since",     "Use ->since(other, in: years).", null),

        ("string",         "trim_start",      "Use ->trim(start), or ->trim(characters, start).", null),
        ("string",         "trim_end",        "Use ->trim(end), or ->trim(characters, end).", null),
        ("string",         "pad_left",        "Use ->pad(width, char?, start).", null),
        ("string",         "pad_right",       "Use ->pad(width, char?).", "pad"),
        ("string",         "strip_prefix",    "Use ->strip(prefix: text).", null),
        ("string",         "strip_suffix",    "Use ->strip(suffix: text).", null),
        ("string",         "before_last",     "Use ->before(text, last).", null),
        ("string",         "after_last",      "Use ->after(text, last).", null),
        ("string",         "last_index_of",   "Use ->index_of(text, last).", null),

        ("list",           "find_last",       "Use ->find(fn, last).", null),
        ("list",           "find_index",      "Use ->index_of(fn), which takes a value or a fn (and last).", "index_of"),
        ("list",           "sort_by",         "Use ->sort(by: fn, order?: desc).", null),
        ("map",            "sort_by",         "Use ->sort(by: fn, order?: desc).", null),
        ("list",           "max_by",          "Use ->max(by: fn).", null),
        ("list",           "min_by",          "Use ->min(by: fn).", null),
        ("list",           "most_common",     "Use ->common(count?), or ->common(count?, least) for the rarest first.", "common"),
        ("list",           "unique_by",       "Use ->unique(by: fn).", null),
        ("string",         "snake_case",      "Use ->case(snake).", null),
        ("string",         "kebab_case",      "Use ->case(kebab).", null),
        ("string",         "camel_case",      "Use ->case(camel).", null),
        ("string",         "pascal_case",     "Use ->case(pascal).", null),
        ("string",         "replace_pattern", "Use ->replace(pattern, replacement): ->replace() takes a regex, /(\\d+)/, and $1 or ${name} in the replacement.", null),
    });

    /// <summary>
    /// Argument builds its key the same way as here, so an entry only matches if its key has the
    /// call text exactly as written, then ":", then the argument name.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string?> Arguments =
        new Dictionary<string, string?>(StringComparer.Ordinal) {
            ["->shapes():like"] = MaskContract.LikeRemoved,
        };
}

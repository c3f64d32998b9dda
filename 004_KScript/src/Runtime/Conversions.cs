using System.Linq.Expressions;
using System.Text.Json;
using static KScript.Runtime.KScriptPackage;

namespace KScript.Runtime;

/// <summary>Changes a value's format: reads it from text (json, yaml, csv, markdown, latex) and writes it as one.
/// Packages add ways to write the formats in To through AddWriter.</summary>
public static class Conversions
{
    /// <summary>The formats a value can be read from.</summary>
    public static readonly IReadOnlyList<string> From = new[] { "json", "yaml", "csv", "markdown", "latex" };

    /// <summary>The formats a value can be written as. html, markdown and latex are written by the packages
    /// that add a writer for them.</summary>
    public static readonly IReadOnlyList<string> To = new[] { "json", "yaml", "csv", "html", "markdown", "latex" };

    private static readonly object Gate = new();
    private static readonly List<(string Package, string Format, int Priority, Func<CallContext, object, object> Write)> Writers = new();

    /// <summary>A way to write to a format: ->convert(to: html) when the KScript.Markdown package is loaded.</summary>
    public static void AddWriter(string package, string format, Func<CallContext, object, object> write, int priority = 0)
    {
        // Writers can only be added for formats already listed in To, so Write never meets a
        // format it cannot name.
        if (!To.Contains(format)) throw new InvalidOperationException($"{format} isn't a format ->convert(to:) knows. Add it to Conversions.To.");
        lock (Gate)
        {
            // Registering the same package and format again replaces the earlier writer, so each
            // package has at most one writer per format.
            Writers.RemoveAll(w => w.Package == package && w.Format == format);
            Writers.Add((package, format, priority, write));
            // Highest priority first, so Write tries those writers first. List.Sort is not stable,
            // so writers of equal priority have no guaranteed order.
            Writers.Sort((a, b) => b.Priority.CompareTo(a.Priority));
        }
    }

    /// <summary>The word a format is called by, for messages: "Markdown" and "LaTeX", not the file extension.</summary>
    private static string Display(string format) => format switch
    {
        "markdown" => "Markdown",
        "latex" => "LaTeX",
        _ => format.ToUpperInvariant(),
    };

    /// <summary>The accepted spellings, quoted: `accepted formats: 'json'|'yaml'|'csv'|'markdown'|'latex'`.</summary>
    private static string Words(IEnumerable<string> formats) => string.Join("|", formats.Select(f => "'" + f + "'"));

    internal static void Register(PackageBuilder p)
    {
        var from = Words(From);
        var to = Words(To);

        // Argument positions: 0 from, 1 to, 2 header, 3 as, 4 headers, 5 indented. An index of -1
        // tells Convert that the argument was not given.
        p.Method("any", "convert", $"from?: {from}, to?: {to}, header?: bool, as?: type, headers?: list, indented?: bool",
            "Changes the value's format. from: reads text written in a format (json, yaml, csv, markdown or latex), and to: writes the value in one (json, yaml, csv, or html, markdown and latex for documents); give both to turn one into the other. Reading csv: `not header` when there is no header line. Reading json, yaml or csv: as: a type checks the data and turns it into records. Writing csv: headers: picks and orders the columns. Writing json: indented spreads it over lines. ->from(type:) and ->to(type:) are shortcuts for from: and to: on their own.",
            "any",
            (t, c) => Convert(c, t, Format(c, 0, From), Format(c, 1, To), c.Bool(2, true), c.Has(3) ? 3 : -1, c.Has(4) ? 4 : -1, c.Bool(5, false)));
        // Here header is position 1 and as is position 2. to and headers are always absent.
        p.Method("any", "from", $"type: {from}, header?: bool, as?: type",
            "Reads text written in a format: a shortcut for ->convert(from: type). ->from(type: csv, not header) reads csv with no header line, and as: a type checks the data and turns it into records.",
            "any",
            (t, c) => Convert(c, t, Format(c, 0, From), null, c.Bool(1, true), c.Has(2) ? 2 : -1, -1, false));
        // Here headers is position 1 and indented is position 2. header is always true, so the
        // csv-only check on `not header` passes.
        p.Method("any", "to", $"type: {to}, headers?: list, indented?: bool",
            "Writes the value in a format: a shortcut for ->convert(to: type). headers: picks and orders csv columns, and indented spreads json over lines.",
            "any",
            (t, c) => Convert(c, t, null, Format(c, 0, To), true, -1, c.Has(1) ? 1 : -1, c.Bool(2, false)));
        p.Examples(
(
                "any->convert",
                """
                <!-- 'apple': the json text is read into a list of maps -->
                <echo>{ '[{"fruit": "apple"}]'->convert(from: json)->first().fruit }</echo>
                <let name="prices" value="[{ fruit: 'apple', price: 3 }, { fruit: 'plum', price: 5 }]" />
                <!-- fruit,price on the first line, then one line a row: the maps' keys name the columns -->
                <echo>{ $prices->convert(to: csv) }</echo>
                <!-- 'apple: 3': yaml read, then written as json -->
                <echo>{ 'apple: 3'->convert(from: yaml, to: json) }</echo>
                """
            ),
            (
                "any->from",
                """
                <!-- 3: the yaml text read into a map -->
                <echo>{ 'apple: 3'->from(type: yaml).apple }</echo>
                """
            ),
            (
                "any->to",
                """
                <let name="prices" value="[{ fruit: 'apple', price: 3 }, { fruit: 'plum', price: 5 }]" />
                <!-- the list written as json text -->
                <echo>{ $prices->to(type: json) }</echo>
                """
            )
        );
    }

    /// <summary>Which of the named formats the argument names, or null when absent. Case doesn't matter: 'CSV' reads as csv.</summary>
    private static string? Format(CallContext c, int index, IReadOnlyList<string> formats)
    {
        // A null argument counts as absent, the same as not giving it.
        if (!c.Has(index) || c.Arg(index) == null) return null;
        // ' CSV ' becomes "csv" before it is checked.
        var name = Values.ToStr(c.Arg(index)).Trim().ToLowerInvariant();
        // The wording is chosen by reference. Only the From list itself gets "read from", and any
        // other list, even an equal copy, gets "write as".
        if (!formats.Contains(name)) throw c.Error($"'{name}' isn't a format to {(ReferenceEquals(formats, From) ? "read from" : "write as")}. Use {string.Join(", ", formats)}.", "Argument");
        return name;
    }

    /// <summary>As ->convert() calls it: reads from the argument's format when there is one, then writes to its format.</summary>
    public static object Convert(CallContext c, object? value, string? from, string? to, bool header, int asIndex, int headersIndex, bool indented)
    {
        if (from == null && to == null) throw c.Error("Say which format to convert from or to: ->convert(from: json), ->convert(to: csv), or both.", "Argument");
        if (asIndex >= 0 && from == null) throw c.Error("as: checks data that is read, so it goes with from: ->convert(from: json, as: Repo).", "Argument");
        // header defaults to true, so this only fails when `not header` is given without from:
        // csv.
        if (!header && from != "csv") throw c.Error("`not header` says a csv has no header line, so it goes with from: csv.", "Argument");
        if (headersIndex >= 0 && to != "csv") throw c.Error("headers: picks the columns of csv, so it goes with to: csv.", "Argument");
        if (indented && to != "json") throw c.Error("indented spreads json over lines, so it goes with to: json.", "Argument");
        // Without from:, the value goes to Write unchanged, so to: alone works on values that are
        // not text.
        var read = from == null ? value : Read(c, value, from, header, asIndex);
        return to == null ? read : Write(c, read, to, headersIndex, indented);
    }

    private static object? Read(CallContext c, object? value, string from, bool header, int asIndex)
    {
        // Values that hold no text, as TextOf decides, cannot be read in any format.
        var text = TextOf(value) ?? throw c.Error($"Only text can be read as {from}, but this is {Values.Describe(value)}.", "Type");
        var source = text;
        var described = (Values.Unwrap(value) as IConvertibleText)?.Described;
        object? data;
        try
        {
            data = from switch
            {
                "json" => Values.ParseJson(source),
                "yaml" => Yaml.Parse(source, null),
                "csv" => Csv.Read(c, new StringReader(source), header, false),
                "latex" => FencedFile.Source(source, true),
                _ => FencedFile.Source(source, false), // markdown
            };
        }
        catch (KScriptException x) when (described != null)
        {
            // Parse errors are reworded only when the value carries a description, and they keep
            // their error type. Without a description the original error propagates unchanged.
            throw new KScriptException($"{described} isn't {Display(from)} ({x.Message}).", x.Type, null);
        }
        // as: a type checks the data and turns it into records.
        return asIndex >= 0 ? Shapes.MapAsArgument(c, data, asIndex, described ?? "The data") : data;
    }

    private static object? Write(CallContext c, object? data, string to, int headersIndex, bool indented)
    {
        // A package's way to write a format this file doesn't know: KScript.Markdown writes Markdown
        // as html when it's loaded. Converters that don't apply to this value pass.
        List<Func<CallContext, object, object>> handlers;
        // The matching writers are copied under the lock and called after it is released, so a
        // writer that calls AddWriter never changes the list while it is being enumerated.
        lock (Gate)
        {
            // Only writers from packages the calling module has imported apply. With no module,
            // every registered writer applies.
            handlers = Writers.Where(w => w.Format == to && (c.Module == null || c.Module.Packages.Any(p => p.Name == w.Package))).Select(w => w.Write).ToList();
        }
        // The first writer to return non-null wins. A null return passes the value on to the next
        // writer, then to the built-in cases below.
        foreach (var write in handlers) { var written = write(c, data); if (written != null) return written; }
        switch (to)
        {
            case "json":
                return Native("json", Values.ToJson(data, indented));
            case "yaml":
                return Yaml.Write(data);
            case "csv":
                // After unwrapping, only a List<object?> is accepted. A missing or null headers:
                // argument passes null to Csv.Write.
                return Native("csv", Csv.Write(c, Values.Unwrap(data) as List<object?> ?? throw c.Error($"Only a list of rows can be written as csv, but this is {Values.Describe(data)}.", "Type"),
                    headersIndex >= 0 && c.Arg(headersIndex) != null ? c.List(headersIndex).Select(h => Values.ToStr(h)).ToList() : null));
            case "html":
                throw c.Error(Values.Unwrap(data) is FencedFile or string ? "Import KScript.Markdown (or KScript.Document, which renders maths too) to write Markdown as html: ->convert(from: markdown, to: html)."
                    : $"Only Markdown, LaTeX and documents can be written as html. This is {Values.Describe(data)}.", "Type");
            // This covers markdown and latex when no writer returned a result.
            default: // markdown, latex: Writers caught the documents; this is everything that isn't one.
                throw c.Error(Values.Unwrap(data) is FencedFile ? $"Import KScript.Document to write a document as {to}."
                    : $"Only Markdown, LaTeX and documents can be written as {to}. This is {Values.Describe(data)}.", "Type");
        }
    }

    /// <summary>Reads the text as the native type of that name, or keeps the text when it reads as nothing.</summary>
    private static object Native(string type, string text) => NativeTypeRegistry.Get(type).Parse(text).Item1 ?? text;

    /// <summary>The text a value holds, or null when it holds none.</summary>
    private static string? TextOf(object? value) => Values.Unwrap(value) switch
    {
        string s => s,
        ISemanticText t => t.Text,
        IConvertibleText t => t.Text,
        FencedFile f => f.ToText(),
        IKObject o when o.TryGetMember("text", out var t) && t is string s => s,
        IKObject o when o.TryGetMember("body", out var b) && b is string s => s,
        _ => null,
    };
}

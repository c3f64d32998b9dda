using System.Collections.Concurrent;
using KScript.Syntax.Text;

namespace KScript.Metadata;

/// <summary>What an argument's kind needs to be so a value will fit a declared type, worded for the caller rather than the compiler.</summary>
public static class ArgumentKinds
{
    // Answers given without the argument's text, by declared type and kind; the table stops growing at 4096 entries.
    private static readonly ConcurrentDictionary<(string Declared, string Kind), string?> Answers = new();

    /// <summary>Null when nothing is known or the argument fits; otherwise a description of what the argument is missing.</summary>
    public static string? Problem(string declared, string kind, string? text = null)
    {
        // A blank declaration, or an argument whose kind is unknown, any or null, is never judged.
        if (string.IsNullOrWhiteSpace(declared) || kind is null or "any" or "null") return null;

        // The text changes the answer, and the table is keyed without it, so these answers are
        // never stored.
        if (text is not null) return Judge(declared, kind, text);

        (string, string) key = (declared, kind);
        if (Answers.TryGetValue(key, out string? answer)) return answer;

        string? result = Judge(declared, kind);
        // Null answers are stored too. Past 4096 entries answers are still worked out, only no
        // longer kept.
        if (Answers.Count < 4096) Answers[key] = result;
        return result;
    }

    private static string? Judge(string declared, string kind, string? text = null)
    {
        string? content = ContentProblem(declared, kind);
        if (content is not null) return content;

        List<string> members = declared.WithoutOptional().Members().Select(TypeText.WithoutOptional).ToList();

        List<string> needed = new();
        foreach (string member in members)
        {
            string? basic = Normal(member);
            if (basic is null) return null;                 // a type this does not judge
            // One fitting member is enough; a problem is reported only when every member fails.
            if (Fits(basic, kind, text)) return null;
            needed.Add(basic);
        }
        if (needed.Count == 0) return null;

        // For instance int or float against a list reads 'a number, but this is a list'.
        return string.Join(" or ", needed.Select(Need).Distinct()) + ", but " + Got(kind, text);
    }

    // Content from a text block is refused only where every declared type is a native one that is neither the same kind nor content itself.
    private static string? ContentProblem(string declared, string kind)
    {
        if (!IsContent(kind)) return null;
        List<string> members = declared.WithoutOptional().Members().Select(m => m.WithoutOptional().WithoutArguments()?.Trim()).ToList();
        // A member that is blank, the same kind, unknown to NativeTypes or content itself lets the
        // content through.
        if (members.Count == 0 || members.Any(m => string.IsNullOrEmpty(m) || m == kind || NativeTypes.Get(m!) is null || IsContent(m!))) return null;
        return string.Join(" or ", members.Select(m => NativeTypes.Get(m!)!.WithArticle).Distinct()) + ", but this is " + Content(kind);
    }

    private static string Content(string kind) => kind switch
    {
        "csv"      => "csv text",
        "json"     => "json text",
        "markdown" => "Markdown text",
        "latex"    => "LaTeX source",
        _          => "fenced source",
    };

    public static bool IsContent(string kind) => kind is "csv" or "json" or "markdown" or "latex" or "formatted_file";

    /// <summary>The caller's sentence; <paramref name="problem"/> is Problem's.</summary>
    public static string Message(string parameter, string problem, string? declared = null)
    {
        // Only the declared type's basic name picks a hint; an unjudged or absent type leaves the
        // plain sentence.
        string kind = Normal((declared ?? string.Empty).WithoutOptional()) ?? string.Empty;

        // This suffix is the exact wording ContentProblem builds for csv, so the two must change
        // together.
        if (problem.EndsWith(", but this is csv text", StringComparison.Ordinal))
        {
            return $"The '{parameter}' argument needs {problem}, not a file. Read its cells with ->cells().";
        }

        string message = $"The '{parameter}' argument needs {problem}.";
        return kind switch
        {
            "bool" => message + $" It is a flag: write {parameter} on its own for true, or not {parameter} for false.",
            "fn" => message + " Pass a function such as fn(item) => ..., or a function reference such as @handler.",
            _ => message,
        };
    }

    // The declared types this judges.
    private static readonly System.Collections.Generic.HashSet<string> Judged = new(StringComparer.Ordinal)
    {
        "string", "int", "float", "number", "bool", "list", "map", "fn", "date",
    };

    /// <summary>
    /// Every list form reads as list, map&lt; and fn( forms as map and fn; any other name outside
    /// Judged yields null.
    /// </summary>
    private static string? Normal(string type)
    {
        string t = type.WithoutArguments()?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(t)) return null;
        if (t.IsList() || t.StartsWith("list<", StringComparison.Ordinal)) return "list";
        if (t.StartsWith("map<", StringComparison.Ordinal)) return "map";
        if (t.StartsWith("fn(", StringComparison.Ordinal)) return "fn";
        return Judged.Contains(t) ? t : null;
    }

    // Text whose value is not known may still read as a number, a flag or a date, so it fits those; known text must read as one.
    private static bool Fits(string type, string kind, string? text) => type switch
    {
        "string" => kind != "list" && kind != "map" && kind != "fn",
        "number" or "int" or "float" => kind == "number" || (kind == "string" && (text is null || NumberText.IsNumber(text.Trim()))),
        "bool" => kind == "bool" || (kind == "string" && (text is null || FlagText.Read(text) is not null)),
        "list" => kind == "list",
        "map" => kind == "map",
        "fn" => kind == "fn",
        "date" => kind == "date" || kind == "string",
        _ => true,
    } || !IsBasic(kind);

    // A kind outside these is never refused.
    private static bool IsBasic(string kind) => kind is "string" or "number" or "bool" or "list" or "date" or "map" or "fn";

    private static string Need(string type) => type switch
    {
        "string" => "text",
        "number" or "int" or "float" => "a number",
        "bool" => "true or false",
        "list" => "a list",
        "map" => "a map",
        "fn" => "a function",
        "date" => "a date",
        _ => type,
    };

    /// <summary>
    /// Text longer than 40 characters shows its first 40 and an ellipsis.
    /// </summary>
    private static string Got(string kind, string? text) => kind switch
    {
        "string" => text is null ? "this is text" : "'" + (text.Length > 40 ? text[..40] + "…" : text) + "' is text",
        "number" => "this is a number",
        "bool" => "this is true or false",
        "list" => "this is a list",
        "map" => "this is a map",
        "fn" => "this is a function",
        "date" => "this is a date",
        _ => "this is " + kind,
    };
}

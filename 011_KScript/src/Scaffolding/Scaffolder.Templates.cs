/*
 * Holds the template catalogue: the category order for listings, the aliases for type names, and
 * the reading of each template's optional "--- make" header into a StubInfo. SplitHeader is
 * shared. Info calls it only for the header metadata, while Make calls it again for both the
 * header and the body it renders. ProjectTemplates loads a project's _templates folder, refusing
 * two files with the same type, so that ListTemplates can layer them over the built-ins.
 */
using KScript.Projects;
using KScript.Syntax;

namespace KScript.Scaffolding;

public static partial class Scaffolder
{
    // The order `kscript make --list` groups them in.
    public static readonly IReadOnlyList<(string Title, string[] Names)> Categories = new[]
    {
        ("Routes and APIs", new[] { "route", "controller", "request", "middleware", "view", "mail" }),
        ("Pages and styles", new[] { "page", "markdown", "layout", "component", "partial", "css" }),
        ("Scripts and data", new[] { "script", "module", "type", "native", "model", "migration", "seeder", "enum", "error", "const", "storage", "cache", "job", "schedule", "event", "listener", "extension", "policy" }),
        ("Desktop apps", new[] { "window" }),
        ("Documents", new[] { "document" }),
        ("Settings", new[] { "config", "env", "locale", "logger" }),
        ("Tests", new[] { "test" })
    };

    /// <summary>
    /// Shorthand type names and their canonical types, matched without regard to case. Several
    /// aliases share a target: "lib", "fn", "function" and "functions" all resolve to module.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["md"] = "markdown",
        ["c"] = "component",
        ["stylesheet"] = "css",
        ["style"] = "css",
        ["mw"] = "middleware",
        ["log-provider"] = "logger",
        ["store"] = "storage",
        ["lib"] = "module",
        ["constants"] = "const",
        ["fn"] = "module",
        ["function"] = "module",
        ["functions"] = "module",
        ["struct"] = "type",
        ["record"] = "type",
        ["shape"] = "type",
        ["extend"] = "extension"
    };

    /// <summary>Where the built-in templates live as embedded resources.</summary>
    private const string TemplateNamespace = "KScript.Scaffolding.Templates.";

    /// <summary>
    /// Reads a template's header into its description, category, usage, options and examples.
    /// </summary>
    private static StubInfo Info(string type, string fileName, string source, string? path)
    {
        // Info only needs the header, so the body is discarded here.
        var (header, _) = SplitHeader(source, fileName);
        header.TryGetValue("description", out var description);
        header.TryGetValue("category", out var category);
        header.TryGetValue("usage", out var usage);
        // Every header key that starts with "--" becomes a StubOption holding that key and its
        // value.
        var options = header
            .Where(kv => kv.Key.StartsWith("--", StringComparison.Ordinal))
            .Select(kv => new StubOption(kv.Key, kv.Value))
            .ToList();
        header.TryGetValue("example", out var examples);
        return new StubInfo
        {
            Type = type,
            FileName = fileName,
            Source = source,
            FilePath = path,
            Description = description,
            Category = category,
            Usage = usage,
            Options = options,
            Examples = examples?.Split('\n') ?? Array.Empty<string>()
        };
    }

    /// <summary>
    /// Reads the optional "--- make" block at the top of a template. Returns the header
    /// entries (keys compared case-insensitively) and the body with the block removed.
    /// </summary>
    internal static (Dictionary<string, string> Header, string Body) SplitHeader(string source, string fileName)
    {
        var header = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Strips a leading byte order mark, so a file saved with one still matches "---make" on
        // its first line.
        var text = source.TrimStart('\uFEFF');
        var newline = text.IndexOf('\n');
        // All spaces are removed before the comparison, so "--- make", "---make" and "--- MAKE"
        // all open a header.
        var firstLine = (newline < 0 ? text : text.Substring(0, newline)).Trim().Replace(" ", "");
        if (!string.Equals(firstLine, "---make", StringComparison.OrdinalIgnoreCase))
        {
            // Without a header, the header is empty and the whole text is the body.
            return (header, text);
        }

        var position = newline + 1;
        while (position < text.Length)
        {
            var end = text.IndexOf('\n', position);
            // Any carriage return left at the end of the line is dropped, so text with \r\n line
            // endings still compares cleanly.
            var line = (end < 0 ? text.Substring(position) : text.Substring(position, end - position)).TrimEnd('\r');
            position = end < 0 ? text.Length : end + 1;

            if (line.Trim() == "---")
            {
                // The body starts right after the closing "---" line, which keeps the closing line
                // itself out of the body.
                return (header, text.Substring(position));
            }

            // Blank lines and lines starting with # are header comments and are skipped.
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith('#'))
            {
                continue;
            }

            var colon = line.IndexOf(':');
            // A line with no colon, or one whose colon is its first character, has no key and
            // stops the parse.
            if (colon <= 0)
            {
                throw new StubException($"{fileName}: header lines look like 'to: path', but found '{line.Trim()}'.");
            }

            var key = line.Substring(0, colon).Trim();
            var value = line.Substring(colon + 1).Trim();

            // Repeated `example:` lines gather rather than overwrite.
            header[key] = string.Equals(key, "example", StringComparison.OrdinalIgnoreCase) && header.TryGetValue(key, out var previous)
                ? previous + "\n" + value
                : value;
        }

        // The text ran out before a closing "---" line.
        throw new StubException($"{fileName}: the '--- make' header is never closed with a '---' line.");
    }

    private static List<StubInfo> ProjectTemplates(string root)
    {
        // The folder is resolved against the full root, so a relative root is fixed to the current
        // directory first.
        var directory = Path.Combine(Path.GetFullPath(root), TemplatesFolder);
        if (!Directory.Exists(directory))
        {
            return new List<StubInfo>();
        }

        var files = Directory.EnumerateFiles(directory)
            .Where(f => !Path.GetFileName(f).StartsWith('.')) // a .DS_Store is not a stub
            .ToList();

        // Files are grouped by type regardless of case, so "page.html" next to "Page.md" counts as
        // two "page" templates and is refused.
        var duplicated = files.GroupBy(f => TypeOf(f), StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (duplicated != null)
        {
            throw new StubException($"{TemplatesFolder} has more than one '{duplicated.Key}' template ({string.Join(", ", duplicated.Select(Path.GetFileName))}). Keep one.");
        }

        return files.Select(f => Info(
            TypeOf(f),
            Path.GetFileName(f),
            File.ReadAllText(f).Replace("\r\n", "\n"),
            f)).ToList();
    }

    /// <summary>File name to type: "component.html" is "component", "about.page.html" is "about".</summary>
    internal static string TypeOf(string file)
    {
        var name = Path.GetFileName(file);
        var dot = name.IndexOf('.');

        // Everything before the first dot is the type. A name with no dot, or one starting with a
        // dot, is returned whole.
        return dot > 0 ? name.Substring(0, dot) : name;
    }
}

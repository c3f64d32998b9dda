using System;
using System.Linq;
using KScript.Docs.Mcp;
using KScript.Runtime;
using KScript.Syntax.Grammar;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace KScript.Docs;

/// <summary>
/// Answers editor requests for entries, searches, runs and conversions. The site is built once, on
/// the first request that needs it, and shared by all of them.
/// </summary>
public sealed class EditorDocs
{
    public EditorDocs(Func<DocsSite>? build = null, string? format = null)
    {
        this.format = DocsCommand.NormalizeFormat(format) ?? "kscript";

        // Lazy's default mode runs the factory once, even when two first calls race.
        tools = new Lazy<DocsTools>(() => new DocsTools(
            new DocsMarkdown((build ?? (() => DocsSite.Build())).Invoke()),
            this.format,
            WorkingFolder.Current
        ));
    }

    // Builds the site in the background after a short delay,
    // so the first lookup doesn't have to wait for it.
    public void WarmUpLater(TimeSpan? delay = null)
        => Task.Delay(delay ?? TimeSpan.FromSeconds(5)).ContinueWith(_ => tools.Value);

    readonly Lazy<DocsTools> tools;
    readonly string format;

    DocsTools Tools => tools.Value;
    DocsMarkdown Docs => Tools.Docs;

    // Everything the editor needs about one name, as one document.
    // Returns null when the name matches nothing documented.
    public JsonObject? Entry(string name, string? format = null)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;

        format = DocsCommand.NormalizeFormat(format) ?? this.format;
        name = name.Trim();

        string? markdown, title, kind, path;

        // Names that start with a slash or the docs scheme are guide pages. Anything else is
        // looked up as a reference name.
        if (name.StartsWith("/", StringComparison.Ordinal) || name.StartsWith("kscript://docs", StringComparison.Ordinal))
        {
            (markdown, title, path) = PageSection(name, format);
            kind = "guide";
        }
        else
        {
            var page = Tools.Lookup(new JsonObject { ["name"] = name, ["format"] = format });

            if (page.IsError)
                return null;

            markdown = page.Text;
            // May be null. Then path is null and KindOf falls back on the name's shape.
            var entry = SearchEntryFor(name);
            title = TitleOf(name);
            kind = KindOf(name, entry);
            path = entry?.Url;
        }

        if (markdown is null) return null;

        var heading   = FirstHeading.Match(markdown);
        var signature = heading.Success ? heading.Value.Trim().TrimStart('#').Trim() : null;

        // Show the function's own arrow, like '->count()', not the type's name.
        if ((kind is "function" or "method") && signature is not null && signature.Contains('('))
        {
            // The return arrow becomes a colon, so 'f(x) → int' reads 'f(x): int'.
            signature = signature.Replace(" → ", ": ");
            signature = Regex.Replace(signature, @" \(deprecated\)$", string.Empty);
            signature = Regex.Replace(signature, @"^[\w\[\]]+->", "->");
        }

        // An error type shows which error it extends.
        else if (kind == "error type" && ErrorTypes.BuiltIn[name] is { Parent: not null } error)
            signature = $"error {error.Name} extends {error.Parent.Name}";

        else
            signature = null;

        // Removes only the leading heading, so the title isn't shown twice. Later headings stay.
        var body = FirstHeading.Replace(markdown, string.Empty, 1).Trim() + "\n";

        return new JsonObject
        {
            ["name"]      = name,
            ["title"]     = title,
            ["kind"]      = kind,
            ["signature"] = signature,
            ["markdown"]  = PopupMarkdown(body),
            ["html"]      = Docs.Site.RenderMarkdown(PageMarkdown(body), format),
            ["path"]      = path
        };
    }

    // Documented names and pages that match a query, at most 50.
    public JsonArray Search(string query, int limit = 30)
    {
        var array = new JsonArray();

        if (string.IsNullOrWhiteSpace(query))
            return array;

        // A limit of 0 becomes 1 and 100 becomes 50.
        foreach (var hit in Tools.Search(query, Math.Clamp(limit, 1, 50)))
            array.Add(new JsonObject
            {
                ["name"]    = hit.Name ?? hit.Path,
                ["title"]   = hit.Title,
                ["kind"]    = hit.Kind,
                ["section"] = hit.Section,
                ["summary"] = hit.Summary
            });

        return array;
    }

    // Runs an example the way the web playground does.
    public JsonObject Run(string? code, string? format = null, string? input = null)
    {
        if (code is null)
            return new JsonObject { ["error"] = "There is no code to run." };

        // Limits code to 65,536 characters. Longer code is refused without running.
        if (code.Length > 64 * 1024)
            return new JsonObject { ["error"] = "The example is too long to run here." };

        var result = Playground.Run(code,
            DocsCommand.NormalizeFormat(format) ?? (code.TrimStart().StartsWith("<", StringComparison.Ordinal) ? "xml" : "kscript"),
            input: input);

        return new JsonObject
        {
            ["output"]    = result.Output,
            ["error"]     = result.Error,
            ["exit_code"] = result.ExitCode,
            ["ms"]        = result.Milliseconds,
            ["truncated"] = result.Truncated
        };
    }

    // Converts an example to the language it wasn't written in,
    // the way the web playground does, so one example can be read either way.
    public JsonObject Convert(string? code, string to)
    {
        // Any target except exactly "kscript" means xml.
        var language = to == "kscript" ? "kscript" : "xml";
        var converted = code is null ? null : Playground.Convert(code, language);

        return converted is not null
            ? new JsonObject { ["code"] = converted }
            : new JsonObject
            {
                ["error"] = $"This code can't be converted to {(language == "kscript" ? ".kscript" : "XML")} until it parses. Run it to see the problem."
            };
    }

    // The page's own stylesheet and script, so the popup looks like the site.
    public JsonObject Assets() => new()
    {
        ["css"] = DocsSite.ReadAsset("docs.css"),
        ["js"]  = DocsSite.ReadAsset("docs.js")
    };

    // The search entry a name stands for, ignoring an at sign,
    // angle brackets, slashes and a dollar sign.
    SearchEntry? SearchEntryFor(string name)
    {
        // Methods and commands compare the name plus "()". The other kinds compare trimmed titles,
        // so '<item/>' matches 'item' or '@item'. The first match in search order wins.
        var bare = name.TrimStart('@');

        return Docs.Site.Search.FirstOrDefault(s => s.Kind switch
        {
            "method"   => s.Title == name + "()",
            "command"  => s.Title == name + "()",
            "element"  => (s.CodeTitle ?? s.Title).Trim('<', '>', '/', '$') == bare,
            "error"    => (s.CodeTitle ?? s.Title).Trim('<', '>', '/', '$') == bare,
            "type"     => (s.CodeTitle ?? s.Title).Trim('<', '>', '/', '$') == bare,
            "variable" => (s.CodeTitle ?? s.Title).Trim('<', '>', '/', '$') == bare,
            _          => false
        });
    }

    // The title shown for a name: a method from its arrow on
    // and a command with its brackets, like '->count()' and '@env()'.
    static string TitleOf(string name)
        => name.Contains("->", StringComparison.Ordinal) ? name[name.IndexOf("->", StringComparison.Ordinal)..] + "()"
         : name.StartsWith("@", StringComparison.Ordinal) ? name + "()"
         : name;

    /// <summary>
    /// A key that maps to an error of another name isn't called an error type. Statements win over
    /// search kinds.
    /// </summary>
    static string KindOf(string name, SearchEntry? entry)
        => ErrorTypes.BuiltIn.TryGetValue(name, out var error) && error.Name == name ? "error type"
         : Lexicon.IsStatement(name) ? "statement"
         : entry?.Kind switch
        {
            "command"  => "function",
            "method"   => "method",
            "element"  => "element",
            "type"     => "type",
            "variable" => "variable",
            _          => name.StartsWith("@", StringComparison.Ordinal) ? "function"
                        : name.Contains("->", StringComparison.Ordinal)  ? "method"
                        : "built-in"
        };

    // A page's markdown, title and path, or only the section that an anchor
    // such as '/guide/arithmetic#remainder' points at, so a link opens where it points.
    (string? markdown, string? title, string? path) PageSection(string where, string format)
    {
        string? anchor = null;

        // Only the first '#' splits, and the anchor is everything after it.
        var cut = where.IndexOf('#');

        if (cut >= 0)
        {
            anchor = where[(cut + 1)..];
            where = where[..cut];
        }

        var path = Docs.Resolve(where) ?? where;
        var markdown = Docs.Page(path, format);
        var page = Docs.Site.Find(path);

        if (markdown is null || page is null)
            return (null, null, null);

        if (anchor is null)
            return (markdown, page.Title, path);

        var heading = page.Toc.FirstOrDefault(t => t.Id == anchor);

        // No TOC entry has the anchor. FirstOrDefault then gives the default, whose Id is null,
        // and the whole page is returned.
        if (heading.Id == null)
            return (markdown, page.Title, path);

        foreach (Match match in Regex.Matches(markdown, @"^(#{2,3}) ([^\n]+)\n", RegexOptions.Multiline))
        {
            // Headings are compared without backticks, asterisks or link syntax. For example, 'Use
            // [`count`](/ref) **now**' becomes 'Use count now'.
            var text = Regex.Replace(match.Groups[2].Value, @"[`*]|\[([^\]]*)\]\([^)]*\)", "$1").Trim();

            if (text != heading.Text)
                continue;

            var level = match.Groups[1].Length;
            // The section ends at the next heading of the same or a higher level, or at the end of
            // the page. For a '###' heading, the next '#', '##' or '###' ends it.
            var end   = new Regex("^#{1," + level + @"} ", RegexOptions.Multiline).Match(markdown, match.Index + match.Length);

            return (markdown[match.Index..(end.Success ? end.Index : markdown.Length)], heading.Text, path + "#" + anchor);
        }

        return (markdown, page.Title, path);
    }

    /// <summary>
    /// Matches only a heading at the very start, after optional whitespace. The heading line needs
    /// its newline.
    /// </summary>
    static readonly Regex FirstHeading = new(@"\A\s*#[^\n]*\n", RegexOptions.Compiled);

    static readonly Regex FenceStart = new(@"^```(kscript|xml)[^\n]*$", RegexOptions.Multiline | RegexOptions.Compiled);

    static readonly Regex DocsUri = new(@"\]\(" + Regex.Escape("kscript://docs") + @"([^)]*)\)", RegexOptions.Compiled);

    // Marks .kscript examples as code for the editor
    // and turns docs links into commands that open the page.
    static string PopupMarkdown(string markdown)
    {
        // The whole fence line is replaced, so anything after the language, such as a title, is
        // dropped.
        var runnable = FenceStart.Replace(markdown,
            m => m.Groups[1].Value == "kscript" ? "```kscript-code" : "```xml");

        return DocsUri.Replace(runnable,
            m => "](command:kscript.docs.open?"
               + Uri.EscapeDataString(new JsonArray("/" + m.Groups[1].Value.TrimStart('/')).ToJsonString())
               + ")");
    }

    // Marks every example so it can be tried in place
    // and turns docs links into the site's own paths.
    static string PageMarkdown(string markdown)
    {
        // Every kscript or xml fence loses the rest of its line. For example, '```kscript title'
        // becomes '```kscript try'.
        var runnable = FenceStart.Replace(markdown, m => "```" + m.Groups[1].Value + " try");

        return DocsUri.Replace(runnable, m => "](/" + m.Groups[1].Value.TrimStart('/') + ")");
    }
}

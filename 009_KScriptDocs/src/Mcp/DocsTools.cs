/*
 * Builds the read-only tools an MCP server offers: each tool has a name, title, description, a
 * JSON input schema and a handler that takes the call's JSON arguments and returns a ToolResult of
 * text plus an error flag. Search joins the site's search index with the text under each page
 * heading, built lazily on first use, and ranks entries by how many query words they match and
 * then by a weighted score. Lookup picks catalog queries from a name's leading sign and falls back
 * to that search when nothing is found. The code tools take either inline code or a file path that
 * must lie inside the working directory, wrap bare XML snippets into whole scripts, and read
 * project settings only when project.yaml loads.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Language.Formatting;
using KScript.Language.Rules;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Scaffolding;
using KScript.Syntax.Markup;
using KScript.Projects;
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Docs.Mcp;

/// <summary>
/// The read-only tools the `kscript mcp` server offers. Every answer comes from the same
/// catalog the editor and kscript reference read, and from the pages of this site, so a tool
/// can't say something the docs and the tools don't agree on.
/// </summary>
public sealed class DocsTools
{
    /// <summary>
    /// Fallback for FormatOf: used whenever NormalizeFormat yields null for the call's format
    /// argument.
    /// </summary>
    public string Format { get; }

    /// <summary>
    /// Relative paths from clients are resolved against this folder, IsProjectSource requires paths
    /// under it, and snippets without a path get a made-up file name in it so project settings are
    /// looked up from here.
    /// </summary>
    public string WorkingDirectory { get; }

    /// <summary>
    /// Built once in the constructor; clients call a tool by its Name, and its Run delegate is a
    /// method of this instance.
    /// </summary>
    public IReadOnlyList<Tool> All { get; }

    /// <param name="format">Which documentation format chat answers come in by default.</param>
    /// <param name="workingDirectory">The folder the server runs in. `check_code` and `format_code` may read files in it; `list_make_commands` defaults to it.</param>
    public DocsTools(DocsMarkdown docs, string format, string workingDirectory)
    {
        this.docs = docs;
        Format = format;
        WorkingDirectory = workingDirectory;

        // Tools that take FormatParameter get an enum of kscript and xml in their schema, because
        // Schema adds it for any property named format.
        All = new Tool[]
        {
            new(
                Name: "search_docs",
                Title: "Search the KScript docs",
                Description:
                    "Search the KScript guides and reference (packages, elements, commands, methods, built-in variables, kscript commands). Returns the best matches with a uri to pass to read_doc, or a name to pass to lookup.",
                InputSchema: Schema(
                    ("query", "string", "Words to look for, e.g. 'read a json file' or 'replace'.", true),
                    ("limit", "integer", "How many results (default 10, at most 50).", false)),
                Run: SearchDocs),

            new(
                Name: "read_doc",
                Title: "Read a KScript docs page",
                Description:
                    "Read a whole docs page as Markdown: a guide ('language', 'code-format', 'web', 'testing'...), a package ('KScript.IO'), a type's methods ('string methods'), 'reference', 'variables', 'cli', or a kscript://docs uri from search_docs. With no page, lists every page.",
                InputSchema: Schema(
                    ("page", "string", "The page: a guide slug, a package name, a uri, or a path such as /reference/io.", false),
                    FormatParameter),
                Run: ReadDoc),

            new(
                Name: "lookup",
                Title: "Look up a KScript name",
                Description:
                    "Everything the docs know about one name: an element ('<for>'), a command ('@read_text'), a method ('->replace' or 'string->replace'), a built-in variable ('$args') or a package ('KScript.IO'): parameters and their types, return type, what it does, retired v1 names, and an example.",
                InputSchema: Schema(
                    ("name", "string", "The name, e.g. '<for>', '@read_text', 'list->map', '$args', 'KScript.Math' or a bare 'replace'.", true),
                    ("type", "string", "For methods: the type of the value, e.g. string or list.", false),
                    FormatParameter),
                Run: Lookup),

            new(
                Name: "list_make_commands",
                Title: "List kscript make templates",
                Description:
                    "The kscript make templates a project has (built-in ones and the project's _templates/), and the kscript make project templates, with how to run each.",
                InputSchema: Schema(("folder", "string", "The project folder (default: the folder the server runs in).", false)),
                Run: ListMakeCommands),

            new(
                Name: "check_code",
                Title: "Check KScript code",
                Description:
                    "Check a script or page without running it, the way kscript check and the editor do (with the project's lint rules): syntax errors, unknown names, wrong arguments, style warnings.",
                InputSchema: Schema(
                    ("code", "string", "The code to check (XML or .kscript). Give code or path.", false),
                    ("path", "string", "A script or page to check instead, inside the server's folder.", false),
                    FormatParameter),
                Run: CheckCode),

            new(
                Name: "format_code",
                Title: "Format KScript code",
                Description:
                    "Format scripts (XML or .kscript) and .html pages the way kscript fmt does (with the project's format settings). Returns the formatted code; nothing is written.",
                InputSchema: Schema(
                    ("code", "string", "The code to format. Give code or path.", false),
                    ("path", "string", "A script or page to format instead, inside the server's folder.", false),
                    FormatParameter),
                Run: FormatCode),

            new(
                Name: "convert_code",
                Title: "Convert between XML and .kscript",
                Description: "Convert a script between the XML format (.ks.xml) and the .kscript format, the way kscript convert does.",
                InputSchema: Schema(
                    ("code", "string", "The script to convert.", true),
                    ("to", "string", "kscript or xml (default: the other format).", false)),
                Run: ConvertCode),

            new(
                Name: "run_code",
                Title: "Run KScript code in a sandbox",
                Description:
                    "Run a script in the docs sandbox and return what it printed: KScript.Core, Terminal, Math, IO, Markdown, Style and Data (a database in memory) only, an empty temporary folder, no network, no environment variables, 5 seconds.",
                InputSchema: Schema(
                    ("code", "string", "The script to run.", true),
                    ("input", "string", "What <input> and other prompts read, one answer per line.", false),
                    FormatParameter),
                Run: RunCode),
        };
    }

    /// <summary>
    /// Shared by several tools; not required, so those tools still work when a client leaves it
    /// out.
    /// </summary>
    private static readonly (string Name, string Type, string Description, bool Required) FormatParameter = (
        "format", "string", "kscript or xml: the format of the code, or to show examples in (default: the project's).", false);

    /// One tool's description for chat models: what it's for, and what its arguments mean.
    private static JsonObject Schema(params (string Name, string Type, string Description, bool Required)[] properties)
    {
        // Holds one JSON Schema property per tuple; the Required flags are ignored here and
        // collected separately below.
        var schema = new JsonObject();

        foreach (var (name, type, description, _) in properties)
        {
            var property = new JsonObject { ["type"] = type, ["description"] = description };

            // Only these two argument names are limited to the two format names; every other
            // string argument is free text.
            if (name == "format" || name == "to")
            {
                property["enum"] = new JsonArray("kscript", "xml");
            }

            schema[name] = property;
        }

        // For example, Schema(("query", ..., true), ("limit", ..., false)) gives { type: object,
        // properties: { query, limit }, required: ["query"] }.
        var result = new JsonObject { ["type"] = "object", ["properties"] = schema };
        var required = properties.Where(p => p.Required).Select(p => (JsonNode)p.Name).ToArray();

        // The required key is left out entirely when no property is required, as in read_doc's
        // schema.
        if (required.Length > 0)
        {
            result["required"] = new JsonArray(required);
        }

        return result;
    }

    /// <summary>
    /// Returns text only for a JSON string value; a missing argument, a number or an object gives
    /// null, so callers treat a wrongly typed argument as absent.
    /// </summary>
    internal static string? Text(JsonObject? args, string name)
        => (args?[name] as JsonValue)?.TryGetValue<string>(out var text) == true ? text : null;

    private string FormatOf(JsonObject? args) => DocsCommand.NormalizeFormat(Text(args, "format")) ?? Format;

    /// Which format `code` is in, from the format argument or what it looks like.
    private static string CodeFormat(JsonObject? args, string code)
    {
        // An explicit format argument wins; otherwise code whose first non-blank character is '<'
        // is taken as XML and anything else, such as "@print", as .kscript.
        return DocsCommand.NormalizeFormat(Text(args, "format")) ??
               (code.TrimStart().StartsWith("<", StringComparison.Ordinal) ? "xml" : "kscript");
    }

    /// <summary>
    /// Path.Combine ignores WorkingDirectory when the client path is rooted, and GetFullPath
    /// resolves "..", so the result can lie outside the folder; IsProjectSource is what checks
    /// that.
    /// </summary>
    private string FullPath(string path) => Path.GetFullPath(Path.Combine(WorkingDirectory, path));

    /// <summary>Whether a `path` a client gave is a script or page inside the server's folder.</summary>
    internal bool IsProjectSource(string fullPath)
    {
        // The directory separator is appended so a sibling folder such as /work/site2 doesn't pass
        // for /work/site, and the folder itself is refused; case is ignored on Windows and macOS.
        if (!fullPath.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(WorkingDirectory)) + Path.DirectorySeparatorChar,
                OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            return false;
        }

        // Besides script files, only .html, .htm and .md pages are accepted, matched
        // case-insensitively.
        return ScriptFiles.IsScript(fullPath) ||
               new[] { ".html", ".htm", ".md" }.Any(e => fullPath.EndsWith(e, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The project the server's folder is in, or nothing: a broken project.yaml shouldn't break the tools.</summary>
    private ProjectConfig? ConfigFor(string folder)
    {
        // Only ProjectConfigException is turned into null; any other exception from loading still
        // reaches the caller.
        try
        {
            return ProjectConfig.FindAndLoad(folder);
        }
        catch (ProjectConfigException)
        {
            return null;
        }
    }

    private readonly DocsMarkdown docs;

    /// <summary>
    /// The docs search index: the index the site searches, with each heading's text instead
    /// of a search preview. Built once, from the site's own pages.
    /// </summary>
    private List<Entry>? index;

    internal DocsMarkdown Docs => docs;

    /// <summary>
    /// Built on the first search and then reused for every later one.
    /// </summary>
    private List<Entry> Index => index ??= BuildIndex();

    /// <summary>
    /// One entry of the site's search index for the server to search. Title, Kind, Section and
    /// Path come from the site's index; Text is a heading's own text where the page has it, else
    /// the index's text; More is a topic page's introduction in lower case, which search falls
    /// back on when Text doesn't carry a word.
    /// </summary>
    private sealed record Entry(string Title, string Kind, string Section, string Path, string Text, string More = "");

    /// <summary>One search result.</summary>
    public sealed record SearchHit(string Title, string Kind, string Section, string Path, string Summary, string? Name);

    /// <summary>The text under each heading of every page, and each topic page's introduction, joined to the site's index.</summary>
    private List<Entry> BuildIndex()
    {
        // Keys are a topic page's path for its introduction, or path#anchor for the text under one
        // heading.
        var sections = new Dictionary<string, string>(StringComparer.Ordinal);

        // Pages without a Source are skipped, so they add no heading text or introductions.
        foreach (var page in docs.Site.Pages.Where(p => p.Source != null))
        {
            // Pages are read in the kscript format so the indexed text and its examples use one
            // format whatever the server's default.
            var markdown = docs.Page(page.Path, "kscript");

            // Only pages with a parent, the topic pages, get an introduction entry.
            if (page.ParentPath != null)
            {
                // Captures what follows the page's first-line # title up to the first ## or ###
                // heading or the end; a page not starting with # stores an empty string.
                sections[page.Path] = Regex.Match(markdown, @"\A#[^\n]*\n(.*?)(?=^#{2,3} |\z)", RegexOptions.Multiline | RegexOptions.Singleline).Groups[1].Value;
            }

            // Each ## or ### heading and its body run up to the next heading of level one to
            // three, so #### subsections stay inside their parent's text.
            foreach (Match match in Regex.Matches(markdown, @"^#{2,3} ([^\n]+)\n(.*?)(?=^#{1,3} |\z)", RegexOptions.Multiline | RegexOptions.Singleline))
            {
                // Drops backticks and asterisks and turns [text](link) into text so the heading
                // matches the TOC title; "`@read_text` and [paths](/p)" becomes "@read_text and
                // paths".
                var heading = Regex.Replace(match.Groups[1].Value, @"[`*]|\[([^\]]*)\]\([^)]*\)", "$1").Trim();
                // Item2 is the anchor and Item3 the title; with no matching TOC entry the default
                // tuple has a null anchor and the heading is skipped.
                var toc = page.Toc.FirstOrDefault(t => t.Item3 == heading);

                if (toc.Item2 != null)
                {
                    sections[page.Path + "#" + toc.Item2] = match.Groups[2].Value;
                }
            }
        }

        // Heading entries take the section text when one was found and page entries take their
        // introduction in lower case as More; every other entry keeps the index's text.
        return docs.Site.Search
            .Select(s => new Entry(
                s.Title,
                s.Kind,
                s.Section,
                s.Url,
                s.Kind == "heading" && sections.TryGetValue(s.Url, out var text) ? text : s.Text ?? string.Empty,
                s.Kind == "page" && sections.TryGetValue(s.Url, out var intro) ? intro.ToLowerInvariant() : string.Empty))
            .ToList();
    }

    /// <summary>The entries that match a query, best first.</summary>
    public List<SearchHit> Search(string query, int limit = 10)
    {
        // "Read a <for> loop." gives read, a, for and loop: tokens are lowercased, trimmed of
        // dots, dashes and angle brackets, and duplicates are dropped; a null or blank query gives
        // no words and so no results.
        var words = Word.Matches((query ?? string.Empty).ToLowerInvariant())
            .Select(m => m.Value.Trim('.', '-', '<', '>'))
            .Where(w => w.Length > 0)
            .Distinct()
            .ToArray();

        var scored = new List<(Entry Entry, int Matches, int Score)>();

        foreach (var entry in Index)
        {
            var haystack = entry.Title.ToLowerInvariant();
            // The bare name of the title: "string->replace()" gives replace, "@read_text()" gives
            // read_text, "<for>" gives for and "$args" gives args.
            var name = haystack.Trim('@', '<', '>', '$', '(', ')', '/').Split("->").Last().TrimEnd('(', ')');
            var text = entry.Text.ToLowerInvariant();
            var matched = 0;
            var score = 0;

            foreach (var word in words)
            {
                // Dropping @ and $ lets "@read_text" in a query meet the bare name read_text.
                var needle = word.Trim('@', '$');
                if (name == needle)
                {
                    // An exact name hit weighs most, so a query for replace ranks the replace
                    // method above pages that only mention the word.
                    score += 20;
                }

                if (haystack.Contains(needle, StringComparison.Ordinal))
                {
                    score += 6;
                }

                // Counts plain substring hits, so "for" also counts inside "format"; at most 4 of
                // them add to the score.
                var hits = Regex.Matches(text, Regex.Escape(needle)).Count;
                score += Math.Min(hits, 4);
                // The introduction is consulted only when the text has no hit, and then counts as
                // a single hit worth one point.
                if (hits == 0 && entry.More.Contains(needle, StringComparison.Ordinal))
                {
                    hits = 1;
                    score++;
                }

                // A word counts as matched when it is in the title, the text or the introduction.
                if (haystack.Contains(needle, StringComparison.Ordinal) || hits > 0)
                {
                    matched++;
                }
            }

            // An entry that matches no query word is left out of the results.
            if (matched == 0)
            {
                continue;
            }

            if (entry.Kind == "page")
            {
                score += 2;
            }

            // Snake-case names whose every part is a query word gain 10: read text gives parts
            // read and text, both present, for read_text.
            if (name.Contains('_') && name.Split('_').All(part => words.Contains(part)))
            {
                score += 10;
            }

            scored.Add((entry, matched, score));
        }

        // Ranked by how many query words matched first, so an entry matching two words beats one
        // matching one word with a higher score; ties go by score, then by title in ordinal order.
        return scored
            .OrderByDescending(h => h.Matches)
            .ThenByDescending(h => h.Score)
            .ThenBy(h => h.Entry.Title, StringComparer.Ordinal)
            .Take(limit)
            .Select(h =>
            {
                // Code fences are replaced by a space before the text is cut to 160 characters, so
                // summaries read as prose.
                var summary = DocsSite.Shorten(Regex.Replace(h.Entry.Text, "```.*?```", " ", RegexOptions.Singleline), 160);
                // Elements, commands, methods and variables carry their title without "()" as a
                // name for lookup; error entries keep their title; other kinds get no name.
                var named = h.Entry.Kind is "element" or "command" or "method" or "variable";
                return new SearchHit(h.Entry.Title, h.Entry.Kind, h.Entry.Section, h.Entry.Path, summary,
                    named ? h.Entry.Title.Replace("()", string.Empty) : h.Entry.Kind == "error" ? h.Entry.Title : null);
            })
            .ToList();
    }

    internal ToolResult SearchDocs(JsonObject? args)
    {
        var query = Text(args, "query");
        if (string.IsNullOrWhiteSpace(query))
        {
            return new ToolResult("Give a query, e.g. { \"query\": \"read a json file\" }.", IsError: true);
        }

        // Only a JSON integer is used and it is clamped to 1 through 50, so 0 becomes 1 and 200
        // becomes 50; a missing limit or a string such as "5" gives 10.
        var limit = (args?["limit"] as JsonValue)?.TryGetValue<int>(out var asked) == true ? Math.Clamp(asked, 1, 50) : 10;
        var hits = Search(query, limit);

        if (hits.Count == 0)
        {
            return new ToolResult($"Nothing in the docs matches '{query}'. Try other words, or read_doc with no page to see every page.");
        }

        var text = new StringBuilder();
        foreach (var hit in hits)
        {
            // Each hit is one line of title, kind, section and docs uri, then an optional lookup
            // hint and an indented summary on the next line.
            text.Append($"- {hit.Title} ({hit.Kind}, {hit.Section}): {DocsMarkdown.UriOf(hit.Path)}");
            if (hit.Name != null)
            {
                text.Append($" [lookup: {hit.Name}]");
            }

            if (hit.Summary.Length > 0)
            {
                text.Append("\n  ").Append(hit.Summary);
            }

            text.Append('\n');
        }

        return new ToolResult(text.ToString());
    }

    internal ToolResult ReadDoc(JsonObject? args)
    {
        var page = Text(args, "page");

        // With no page, lists every navigation section, its pages and their topics, leaving out
        // the playground page.
        if (string.IsNullOrWhiteSpace(page))
        {
            var list = new StringBuilder("Every docs page (pass its uri to read_doc):\n\n");

            foreach (var (section, pages) in docs.Site.Navigation())
            {
                list.Append($"{section}:\n");

                foreach (var p in pages.Where(p => p.Path != "/playground"))
                {
                    list.Append($"- {p.Title}: {DocsMarkdown.UriOf(p.Path)}\n");
                    foreach (var t in p.Topics)
                    {
                        list.Append($"  - {t.Title}: {DocsMarkdown.UriOf(t.Path)}\n");
                    }
                }
            }

            return new ToolResult(list.ToString());
        }

        // The page text may be a slug, a package, a uri or a site path; Resolve maps it to a site
        // path, and a null page from docs.Page becomes the error below.
        var path = docs.Resolve(page);
        var markdown = docs.Page(path, FormatOf(args));

        return markdown != null
            ? new ToolResult(markdown)
            : new ToolResult($"There is no docs page '{page}'. Call read_doc with no page to list them, or search_docs to find one.", IsError: true);
    }

    internal ToolResult Lookup(JsonObject? args)
    {
        // Trimmed so surrounding spaces don't stop the sign checks below from seeing '<', '@' or
        // '$'.
        var name = Text(args, "name")?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return new ToolResult("Give a name, e.g. { \"name\": \"@read_text\" }.", IsError: true);
        }

        var format = FormatOf(args);
        var type = Text(args, "type");
        var catalog = docs.Catalog;
        // Collects one markdown section per thing found; several kinds can match one bare name and
        // all are joined with --- separators.
        var found = new List<string>();

        // A current element wins; the retired entry is shown only when no current element has the
        // name.
        void Element(string element)
        {
            if (catalog.GetElement(element) is { } info)
            {
                found.Add(docs.Element(info, format, 1));
                return;
            }

            if (catalog.GetRetiredElement(element) is { } retired)
            {
                found.Add(DocsMarkdown.Retired($"<{element}>", retired));
            }
        }

        // With retired set to false, as for bare names, a retired command is shown only when
        // CatalogHasType finds nothing else under the name.
        void Command(string command, bool retired = true)
        {
            if (catalog.GetCommand(command) is { } info)
            {
                found.Add(docs.Callable(info, format, 1));
                return;
            }

            if (catalog.GetRetiredCommand(command) is { } old)
            {
                if (retired || !CatalogHasType())
                {
                    found.Add(DocsMarkdown.Retired($"@{command}", old));
                }
            }
        }

        // Whether a bare name already means something else (an element, a method, a variable
        // or an error type); a retired command of that name is only shown when it doesn't.
        bool CatalogHasType()
        {
            // found.Count is checked first because on the bare-name path a package or built-in
            // type page may already have been added before Command runs.
            var typeName = name.TrimEnd('(', ')');
            return found.Count > 0 || catalog.GetElement(typeName) != null || catalog.GetMethods(typeName, "any", null).Any() ||
                   catalog.BuiltInVariables.ContainsKey(typeName) || (ErrorTypes.BuiltIn.TryGetValue(typeName, out var t) && t.Name == typeName);
        }

        void Method(string method, string? receiver)
        {
            // With no receiver the catalog is asked for methods on any type.
            var methods = catalog.GetMethods(method, string.IsNullOrWhiteSpace(receiver) ? "any" : receiver!.Trim()).ToList();

            // Narrows to methods whose receiver type accepts the given type; if none accept it,
            // everything GetMethods returned is kept.
            if (!string.IsNullOrWhiteSpace(receiver) && methods.Any(m => KType.AcceptsMethod(m.ReceiverType, m.Name, receiver!.Trim(), null)))
            {
                methods = methods.Where(m => KType.AcceptsMethod(m.ReceiverType, m.Name, receiver!.Trim(), null)).ToList();
            }

            found.AddRange(methods.Select(m => docs.Callable(m, format, 1)));
        }

        // A built-in model or mixin, written in KScript in one of the packages.
        void Model(string model)
        {
            // Each package source whose line starts with "model Name" adds its own section, so a
            // model found in two sources is shown twice.
            foreach (var source in catalog.PackageSources)
            {
                var match = Regex.Match(source.Text, $@"^model\s+{Regex.Escape(model)}\b(\((?<options>[^)]*)\))?", RegexOptions.Multiline);
                if (!match.Success)
                {
                    continue;
                }

                // Mixin only when mixin is a whole entry of the parenthesised options: "(mixin)"
                // or "(a, mixin)" match, "(mixins)" doesn't.
                var mixin = Regex.IsMatch(match.Groups["options"].Value, @"(^|,)\s*mixin\s*(,|$)");
                var kind = mixin ? "mixin" : "model";

                found.Add(
                    $"# {model}\n\n" +
                    $"Package: {source.Package}\n\n" +
                    $"A built-in {kind}, written in KScript. Import {source.Package} and use it with " +
                    (mixin ? $"`model Note extends {model} {{ ... }}`" : $"`{model}->where(...)`") +
                    $". Every built-in model and mixin: {DocsMarkdown.UriOf("/guide/data/built-in-models-and-mixins")}\n\n" +
                    $"```kscript\n{source.Text.TrimEnd()}\n```\n");
            }
        }

        void ErrorType(string error)
        {
            // Shown only when the entry's own Name equals the text exactly, so a key that leads to
            // a differently named entry adds nothing.
            if (ErrorTypes.BuiltIn.TryGetValue(error, out var info) && info.Name == error)
            {
                found.Add(docs.ErrorType(info, format, 1));
            }
        }

        void Variable(string variable)
        {
            if (catalog.BuiltInVariables.ContainsKey(variable))
            {
                found.Add(docs.Variables([variable], $"# ${variable}"));
            }
        }

        // The leading sign picks the kind: "</for >" reads element for, since an optional slash
        // and spaces are skipped.
        if (name.StartsWith("<", StringComparison.Ordinal))
        {
            var element = Regex.Match(name, @"^</?\s*([A-Za-z0-9_.:-]+)").Groups[1].Value;
            Element(element);
        }
        else if (name.StartsWith("@", StringComparison.Ordinal))
        {
            // "@read_text()" asks for read_text, with retired commands shown.
            Command(name[1..].TrimEnd('(', ')'));
        }
        else if (name.StartsWith("$", StringComparison.Ordinal))
        {
            // Only the part before the first dot is looked up, so "$x.y" asks for x.
            Variable(name[1..].Split('.')[0]);
        }
        else if (name.Contains("->", StringComparison.Ordinal))
        {
            // "string->replace()" asks for replace on string; "->replace" has no receiver text, so
            // the type argument is used.
            var arrow = name.IndexOf("->", StringComparison.Ordinal);
            var given = name[..arrow].Trim();
            Method(name[(arrow + 2)..].TrimEnd('(', ')').Trim(), given.Length > 0 ? given : type);
        }
        else
        {
            // A bare name can be a package, a built-in type, a command, an element, a method,
            // a variable, a model or an error type; lookup answers for all of them.
            var bare = name.TrimEnd('(', ')');
            // A bare name goes through every kind of lookup and all answers are kept.
            if (catalog.FindPackage(bare) is { } package)
            {
                found.Add(docs.Package(package, format));
            }

            if (docs.BuiltInType(bare, format, 1) is { } typePage)
            {
                found.Add(typePage);
            }

            Command(bare, retired: false);
            Element(bare);
            Method(bare, type);
            Variable(bare);
            Model(bare);
            ErrorType(bare);
        }

        if (found.Count > 0)
        {
            // Any answer at all is returned as a success.
            return new ToolResult(string.Join("\n---\n\n", found));
        }

        // Nothing: say so, and show the search's best matches, so one typo'd name doesn't end the chat.
        var query = name.Trim('<', '>', '/', '@', '$').Replace('_', ' ');
        // The fallback query drops the name's signs and turns underscores into spaces, so
        // "@read_txt" searches for "read txt" with five results.
        var searched = SearchDocs(new JsonObject { ["query"] = query, ["limit"] = 5 });

        // Close matches are appended only when that search found something; the result stays an
        // error either way.
        return new ToolResult(
            $"KScript has nothing called '{name}'." +
            (searched.IsError || searched.Text.StartsWith("Nothing", StringComparison.Ordinal) ? string.Empty : "\n\nClose matches:\n" + searched.Text),
            IsError: true);
    }

    internal ToolResult ListMakeCommands(JsonObject? args)
    {
        // A missing folder means ".", the server's own folder; a rooted path is used as given.
        var folder = FullPath(Text(args, "folder") ?? ".");
        if (!Directory.Exists(folder))
        {
            return new ToolResult($"There is no folder '{Text(args, "folder")}'.", IsError: true);
        }

        // Null outside a project or with a broken project.yaml; the text then names only built-in
        // templates.
        var project = ConfigFor(folder);
        var text = new StringBuilder(
            "kscript make <type> <Name> [--key value ...] [--dir <project>] [--force] [--dry-run] creates a file from a template.\n\n" +
            "Types");

        text.Append(project == null ? " (outside a project: the built-in ones):\n" : $" for the project in {project.Directory}:\n");

        // Templates come from the project's site root when there is a project, else from the
        // folder itself.
        foreach (var t in Scaffolder.ListTemplates(project?.SiteRoot ?? folder))
        {
            // A project template is shown by its _templates file name, with a note when it
            // replaces a built-in one of the same type.
            var kept = t.BuiltIn ? "built in" : $"_templates/{Path.GetFileName(t.FilePath)}{(t.OverridesBuiltIn ? ", replaces the built-in one" : string.Empty)}";
            text.Append($"- kscript make {t.Type} <Name>: {t.Description ?? "(no description)"} [{kept}]\n");
        }

        text.Append("\nNew projects (kscript make project <folder> [--template name]):\n");

        foreach (var name in ProjectTemplate.BuiltInNames())
        {
            var project2 = ProjectTemplate.BuiltInTemplate(name);
            // The web template is marked as the default.
            text.Append($"- {name}{(name == "web" ? " (default)" : string.Empty)}: {project2.Description}\n");
            foreach (var option in project2.Options)
            {
                text.Append($"  --{option.Name}{(option.Default == null ? string.Empty : $" (default {option.Default})")}: {option.Description}\n");
            }
        }

        text.Append("\nkscript make templates [type...] copies built-in templates into _templates/ to change them. Read the projects guide (read_doc projects) for more.\n");

        return new ToolResult(text.ToString());
    }

    /// <summary>The code and path arguments, checked; the code itself, or null and an error result.</summary>
    private bool Source(JsonObject? args, out string code, out string? path, out ToolResult? error)
    {
        // Null when code is missing; the null-forgiving mark only hushes the compiler, and the
        // check below catches it.
        code = Text(args, "code")!;
        path = Text(args, "path");
        error = null;

        // A path wins over code: when both are given the file's text is used and the code argument
        // is ignored.
        if (path != null)
        {
            path = FullPath(path);

            // Checked before the file is read, so nothing outside the server's folder or of
            // another type is opened.
            if (!IsProjectSource(path))
            {
                error = new ToolResult($"'{Text(args, "path")}' isn't a script or page in the server's folder. Give a .kscript, .ks.xml, .html or .md file inside {WorkingDirectory}, or pass the code itself.", IsError: true);
                return false;
            }

            if (!File.Exists(path))
            {
                error = new ToolResult($"There is no file '{Text(args, "path")}'.", IsError: true);
                return false;
            }

            code = File.ReadAllText(path);
            return true;
        }

        // Neither code nor a path: the caller gets an error and false.
        if (code == null)
        {
            error = new ToolResult("Give code, or the path of a file.", IsError: true);
        }

        return code != null;
    }

    // An XML snippet is wrapped in a whole script before it is checked. `offset` is how much
    // of the wrapper to take off the first line's column numbers in the answer.
    internal ToolResult CheckCode(JsonObject? args)
    {
        if (!Source(args, out var code, out var path, out var error))
        {
            return error!;
        }

        // Stays 0 for files and whole scripts, so their columns are reported as they are.
        var offset = 0;

        if (path == null)
        {
            var format = CodeFormat(args, code);
            // A made-up file in the working folder: its extension picks the syntax, and its folder
            // picks the project whose lint rules apply; the file is never read.
            path = Path.Combine(WorkingDirectory, format == "kscript" ? "snippet.kscript" : "snippet.ks.xml");
            if (format == "xml" && !Playground.IsWholeScript(code))
            {
                code = Playground.AsScript(code, "xml");
                // With the wrapper's 9 characters before the snippet, a problem at zero-based
                // character 12 of the first line is reported as column 4.
                offset = "<kscript>".Length;
            }
        }

        var analysis = Analyzer.Analyze(code, path);
        // The project's lint rules are applied to the diagnostics list before it is read below.
        LintRules.Apply(analysis.Diagnostics, ConfigFor(Path.GetDirectoryName(path)!), path);

        var text = new StringBuilder();
        var errors = 0;
        var warnings = 0;
        // Ordered by start offset; the zero-based line and character are printed one-based as
        // line:column.
        foreach (var diagnostic in analysis.Diagnostics.OrderBy(d => d.Span.Start))
        {
            var position = analysis.Source.GetPosition(diagnostic.Span.Start);
            var severity = diagnostic.Severity switch
            {
                DiagnosticSeverity.Error => "error",
                DiagnosticSeverity.Warning => "warning",
                DiagnosticSeverity.Information => "info",
                _ => "hint",
            };
            if (diagnostic.Severity == DiagnosticSeverity.Error)
            {
                errors++;
            }

            if (diagnostic.Severity == DiagnosticSeverity.Warning)
            {
                warnings++;
            }

            // Math.Max keeps a position that falls inside the wrapper at column 1 instead of a
            // negative column.
            var column = position.Line == 0 ? Math.Max(0, position.Character - offset) : position.Character;
            text.Append($"{position.Line + 1}:{column + 1}: {severity} {diagnostic.Code}: {diagnostic.Message}\n");
        }

        // Only info or hint diagnostics give "0 errors, 0 warnings:" followed by the list; only
        // errors make the result an error.
        var summary = errors + warnings == 0 && text.Length == 0
            ? "No problems found."
            : $"{errors} error{(errors == 1 ? "" : "s")}, {warnings} warning{(warnings == 1 ? "" : "s")}:";

        return new ToolResult(summary + (text.Length > 0 ? "\n" + text : "\n"), IsError: errors > 0);
    }

    internal ToolResult FormatCode(JsonObject? args)
    {
        if (!Source(args, out var code, out var path, out var error))
        {
            return error!;
        }

        // Set when a snippet was wrapped, so the wrapper is taken off the formatted text again.
        var wholeXml = false;
        if (path == null)
        {
            var format = CodeFormat(args, code);
            path = Path.Combine(WorkingDirectory, format == "kscript" ? "snippet.kscript" : "snippet.ks.xml");
            if (format == "xml" && !Playground.IsWholeScript(code))
            {
                code = Playground.AsScript(code, "xml");
                wholeXml = true;
            }
        }

        // Format settings come from the project found from the file's folder, or from
        // FormatOptions.From with null outside a project.
        var result = Formatter.Format(code, path, FormatOptions.From(ConfigFor(Path.GetDirectoryName(path)!)));

        // A null Text means formatting failed; the message from Error is returned and nothing is
        // written.
        return result.Text == null
            ? new ToolResult($"{result.Error!.TrimEnd('.')}. The code was left as it is.", IsError: true)
            : new ToolResult(wholeXml ? Playground.Unwrap(result.Text) : result.Text);
    }

    internal ToolResult ConvertCode(JsonObject? args)
    {
        var code = Text(args, "code");
        if (code == null)
        {
            return new ToolResult("Give the code to convert.", IsError: true);
        }

        var from = CodeFormat(args, code);
        // With no to argument the target is the other format: XML code goes to kscript and
        // .kscript to xml.
        var to = DocsCommand.NormalizeFormat(Text(args, "to")) ?? (from == "xml" ? "kscript" : "xml");

        // Same source and target with no explicit format argument means nothing to do; when format
        // was given explicitly, the conversion still runs.
        if (to == from && DocsCommand.NormalizeFormat(Text(args, "format")) == null)
        {
            return new ToolResult($"The code is already {(to == "xml" ? "XML" : ".kscript")}.");
        }

        // Convert gives null when the code doesn't parse, which becomes the error below.
        var converted = Playground.Convert(code, to);
        return converted != null
            ? new ToolResult(converted)
            : new ToolResult($"This code can't be converted to {(to == "xml" ? "XML" : ".kscript")} until it parses. Run check_code to see the problem.", IsError: true);
    }

    internal ToolResult RunCode(JsonObject? args)
    {
        var code = Text(args, "code");
        if (code == null)
        {
            return new ToolResult("Give the code to run.", IsError: true);
        }

        // The input text feeds prompts, one answer per line, and the code's format is chosen as in
        // CodeFormat.
        var result = Playground.Run(code, CodeFormat(args, code), Text(args, "input"));

        var text = new StringBuilder($"Exit code {result.ExitCode} after {result.Milliseconds} ms.\n");
        // Trailing newlines are dropped from the output so the report ends with one line break.
        text.Append(result.Output.Length > 0 ? "\nOutput:\n" + result.Output.TrimEnd('\n') + "\n" : "\nIt printed nothing.\n");

        if (result.Truncated)
        {
            text.Append("(The output was cut short.)\n");
        }

        if (result.Error != null)
        {
            text.Append("\nError:\n" + result.Error + "\n");
        }

        // Only a reported error makes the result an error; a nonzero exit code alone does not.
        return new ToolResult(text.ToString(), IsError: result.Error != null);
    }

    /// <summary>
    /// The token pattern Search splits queries with; it keeps signs such as @, $, &lt;, &gt; and
    /// dots inside a word.
    /// </summary>
    private static readonly Regex Word = new(@"[A-Za-z0-9_.$@<>-]+", RegexOptions.Compiled);
}

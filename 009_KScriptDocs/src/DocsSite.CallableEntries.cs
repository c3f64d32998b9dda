/*
 * Builds the HTML reference entry for each built-in command or method and holds the static tables
 * and patterns the documentation site is made from. CallableEntry renders a CallableInfo into one
 * section: its signatures, return type, package badge, deprecation note, description, parameter
 * table, and nested field tables through WriteMapFields. If the callable has an example,
 * CallableEntry also passes it through Example, which uses ExampleScript. Each call also adds a
 * SearchEntry to the instance's Search collection, so entries are indexed as they are rendered.
 * Example consults StaticExamples and ExampleInputs by key to choose between a runnable box, plain
 * code and CSS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax.Grammar;

namespace KScript.Docs;

/// <summary>
/// The documentation as a static site: the reference entries for built-in
/// commands and methods, the guide pages and the search index.
/// </summary>
public sealed partial class DocsSite
{
    /// <summary>One entry in the site's index.</summary>
    internal sealed partial record IndexEntry;

    /// <summary>The guide pages in sidebar order, each with its file, section and title.</summary>
    public static readonly IReadOnlyList<Guide> Guides = new Guide[]
    {
        new("getting-started", "getting-started.md", "Start here", "Getting started", "xml"),
        new("install", "install.md", "Start here", "Install and editors", "text"),
        new("language", "language.md", "Language", "The language", "xml"),
        new("code-format", "code-format.md", "Language", "The .kscript format",  "kscript"),
        new("types", "types.md", "Language", "Types and validation", "kscript"),
        new("web", "web.md", "Build", "Web pages", "text"),
        new("components", "components.md", "Build", "Components", "text"),
        new("http", "http.md", "Build", "Routes and APIs", "text"),
        new("desktop", "desktop.md", "Build", "Desktop apps", "text"),
        new("compile", "compile.md", "Build", "Programs: kscript compile", "text"),
        new("stylesheets", "stylesheets.md", "Build", "Stylesheets", "text"),
        new("storage", "storage.md", "Build", "App folders: KScript.Storage", "kscript"),
        new("cache", "cache.md", "Build", "Caching: KScript.Cache", "kscript"),
        new("data", "data.md", "Build", "Databases: KScript.Data", "kscript"),
        new("auth", "auth.md", "Build", "Sign-in: KScript.Auth", "kscript"),
        new("queues", "queues.md", "Build", "Queues and jobs: KScript.Queue", "kscript"),
        new("mail", "mail.md", "Build", "Mail: KScript.Mail", "kscript"),
        new("scheduling", "scheduling.md", "Build", "Scheduling tasks", "kscript"),
        new("documents", "documents.md", "Build", "Documents: KScript.Document", "kscript"),
        new("testing", "testing.md", "Build", "Testing", "text"),
        new("debugging", "debugging.md", "Build", "Debugging", "kscript"),
        new("timings", "timings.md", "Build", "Timings", "kscript"),
        new("projects", "projects.md", "Tools", "Projects and kscript.json", "text"),
        new("formatting", "formatting.md", "Tools", "Formatting", "text"),
        new("standards", "standards.md", "Tools", "Lint standards", "text"),
        new("errors", "errors.md", "Tools", "Error codes", "kscript"),
        new("mcp", "mcp.md", "Tools", "AI assistants (MCP)", "text"),
        new("agents", "agents.md", "Tools", "Coding agents", "kscript"),
        new("upgrading", "upgrading.md", "More", "What changed", "kscript"),
        new("roadmap", "roadmap.md", "More", "Roadmap", "text"),
        new("builtin-api-gaps", "builtin-api-gaps.md", "More", "Built-in API gaps", "text"),
    };

    /// <summary>
    /// The markdown files in the documentation folder that are not guides, with why.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NotGuides = new Dictionary<string, string>
    {
        ["contributing.md"] = "building KScript from source and its CI, for contributors",
        ["language-server.md"] = "how the language server is built, for contributors",
        ["language-test-plan.md"] = "coverage priorities and test matrices, for contributors",
    };

    /// <summary>
    /// A fixed order of section names; every section used in Guides appears in it.
    /// </summary>
    private static readonly string[] SectionOrder = { "Your project", "Start here", "Language", "Build", "Tools", "Reference", "Methods by type", "More" };

    /// <summary>
    /// Matches a Markdown fenced block: three or more backticks not followed by another, an info
    /// string up to the line end, then the body lazily up to a line that starts with the same run
    /// of backticks. The backreference means a fence opened with four backticks is not closed by a
    /// line of three, so shorter fences can sit inside it. Multiline makes ^ and $ match at line
    /// ends, and Singleline lets the body cross newlines.
    /// </summary>
    internal static readonly Regex Fence = new(
        @"^(`{3,})(?!`)([^`\n]*)\n(.*?)^\1`*[ \t]*$", RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.Compiled);
    /// <summary>
    /// Matches a whole table cell, td or th, lazily up to its own closing tag, across lines.
    /// </summary>
    private static readonly Regex TableCodeSpan = new(@"<t[dh][^>]*>.*?</t[dh]>", RegexOptions.Singleline | RegexOptions.Compiled);
    /// <summary>
    /// Matches an h1 to h3 whose first attribute is an id; the \1 backreference makes the closing
    /// tag's level match the opening one, and the groups are the level, the id and the inner HTML.
    /// </summary>
    private static readonly Regex Heading = new(
        @"<h([1-3]) id=""([^""]+)"">(.*?)</h\1>", RegexOptions.Singleline | RegexOptions.Compiled);
    /// <summary>
    /// Captures an href path that contains no '#' or ':', so values with a scheme are skipped, plus
    /// an optional fragment in its own group; a fragment-only href matches with an empty path.
    /// </summary>
    private static readonly Regex Href = new(@"href=""([^""#:]*)(#[^""]*)?""",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches in-page links, capturing the fragment without its '#'.
    /// </summary>
    private static readonly Regex LocalLink = new(@"href=""#([^""]+)""", RegexOptions.Compiled);
    /// <summary>
    /// Matches an anchor whose href starts with '/', capturing the attributes before and after
    /// href, the path, the fragment without '#', and the link text, which may span lines.
    /// </summary>
    private static readonly Regex Link = new(
        @"<a\b([^>]*?)\bhref=""(/[^""#]*)(?:#([^""]*))?""([^>]*)>(.*?)</a>",
        RegexOptions.Compiled | RegexOptions.Singleline);
    // A link styled as a button, a card or a prev/next link.
    private static readonly Regex BlockLink = new(@"\bclass=""[^""]*\b(?:button|card|prev|next)\b", RegexOptions.Compiled);
    /// <summary>
    /// Matches an h1 at the very start of the text, along with the lead paragraph directly after it
    /// if there is one.
    /// </summary>
    private static readonly Regex FirstHeading = new(
        @"^\s*<h1\b.*?</h1>(\s*<p class=""lead"">.*?</p>)?", RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>What each editor command does.</summary>
    internal static readonly Dictionary<string, string> CommandDescriptions = new(System.StringComparer.Ordinal)
    {
        ["kscript.run"] = "Saves the open script and runs it in the terminal. Runtime errors link to the file and line. A new file that hasn't been saved yet runs too.",
        ["kscript.debug"] = "Saves the open script and runs it in the debugger, stopping at its breakpoints. **F5** does the same, and **Debug** above a script's first line. See [Debugging](/guide/debugging).",
        ["kscript.runProject"] = "Runs `kscript run` in the project's folder: its main script (`app.main`, `main.kscript` or `index.kscript`). **Run Script** does this too when no script is open.",
        ["kscript.runTests"] = "Runs `kscript test` for the project in a task.",
        ["kscript.runTestsInFile"] = "Runs the tests in the open test file (`*.test.kscript` or `*.test.ks.xml`). Each test is also in the Testing view, where it can run on its own.",
        ["kscript.serve"] = "Runs `kscript serve` in the project's folder.",
        ["kscript.checkFile"] = "Saves the open script, runs `kscript check` on it and lists what it finds in Problems. It works on a file outside a project too.",
        ["kscript.check"] = "Runs `kscript check` on the whole project and lists what it finds in Problems.",
        ["kscript.formatProject"] = "Runs `kscript fmt` on the whole project.",
        ["kscript.newScript"] = "Opens a short script that runs as it is, as a place to start. Also in **File > New File…**.",
        ["kscript.newProject"] = "Asks for a name and a folder, runs `kscript make project` and offers to open it.",
        ["kscript.docs.search"] = "Opens the **KScript Docs** pane in the activity bar, which searches these docs as you type. Click a result to open its page as a tab, with every example runnable. **Cmd+click** (**Ctrl+click**) on a built-in such as `Shape`, `echo` or `->count` shows its docs in a popup at the word instead, with **Open full page** for the same tab.",
        ["kscript.openDocs"] = "Runs `kscript docs`, which opens these docs in your browser. The **Open docs** link in a hover opens them on what the hover is about.",
        ["kscript.restartServer"] = "Restarts the language server, such as after changing a setting. It restarts by itself when `kscript` is updated.",
        ["kscript.showOutput"] = "Shows the language server's log. Clicking **KScript** in the status bar does the same.",
        ["kscript.showSetup"] = "Opens the install guide. It works in an empty window, before KScript is installed.",
    };
    /// <summary>
    /// Matches a div with class "try" whose attributes are all data- attributes, wrapping a single
    /// code div that ends in &lt;/code&gt;&lt;/pre&gt;&lt;/div&gt;; group 1 holds the attributes
    /// and group 2 the inner code div.
    /// </summary>
    private static readonly Regex TryBox = new(
        @"<div class=""try"" ((?:data-[a-z]+=""[^""]*"" ?)*)>(<div class=""code"".*?</code></pre></div>)</div>",
        RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Picks out each data-name="value" pair; it is meant to be run over the attribute text TryBox
    /// captures.
    /// </summary>
    private static readonly Regex DataAttribute = new(@"data-([a-z]+)=""([^""]*)""", RegexOptions.Compiled);
    /// <summary>
    /// Matches just the value of an href or src attribute that follows a space and starts with a
    /// single '/', so ' href="/guide/data"' yields "/guide/data". A value that starts with two
    /// slashes is not matched.
    /// </summary>
    private static readonly Regex SiteLink = new(@"(?<= (?:href|src)="")/(?!/)[^""]*(?="")", RegexOptions.Compiled);
    /// <summary>An example for each model option.</summary>
    internal static readonly Dictionary<string, string> OptionExamples = new(System.StringComparer.Ordinal)
    {
        ["fields"] = "model Tag(name: string, colour: string)",
        ["with"] = "model Note extends [Timestamps, SoftDeletes] {\n  text: string\n}",
        ["mixin"] = "model Titled(mixin) {\n  title: string(max: 200)\n}\n\nmodel Post extends Titled {\n  body: string\n}",
        ["auto_create"] = "model Visit(auto_create) {\n  path: string\n}",
        ["table"] = "model Person(table: 'people') {\n  name: string\n}",
        ["connection"] = "model Report(connection: 'reports') {\n  title: string\n}",
        ["key"] = "model Country(key: 'code') {\n  code: string(max: 2)\n  name: string\n}",
        ["unique"] = "model Member(unique: [email, [team_id, handle]]) {\n  email: email\n  team_id: int\n  handle: string\n}",
        ["index"] = "model Order(index: [customer, [status, created_at]]) extends Timestamps {\n  customer: string\n  status: string\n}",
        ["hidden"] = "model Account(hidden: [password]) {\n  email: email\n  password: password\n}",
        ["guarded"] = "model Member(guarded: [role]) {\n  email: email\n  role: string = 'member'\n}",
        ["extra"] = "model Event(extra: keep) {\n  name: string\n}",
    };
    /// <summary>
    /// The tables KScript itself keeps in a project's database, with what each holds and where it is documented.
    /// </summary>
    internal static readonly (string Table, string Description, string Link)[] KeptTables =
    {
        ("kscript_migrations", "Every migration that has run, with the batch it ran in. `kscript db migrate` and `kscript db rollback` read and write it.", "/guide/data#running-and-rolling-back"),
        ("kscript_jobs", "Jobs waiting to run, and running, with the database queue driver. The connection's `tables` setting renames the queue's tables, and `kscript publish queue` writes their migration.", "/guide/queues#naming-the-tables-and-making-them-with-migrations"),
        ("kscript_failed_jobs", "Jobs that failed every try, with the database queue driver. `kscript queue failed` lists them.", "/guide/queues"),
        ("kscript_job_locks", "The keys of unique jobs, with the database queue driver.", "/guide/queues"),
    };

    /// <summary>
    /// A fixed order of type names; it covers every key added by hand to TypeDescriptions and the
    /// core value types.
    /// </summary>
    private static readonly string[] TypeOrder = { "string", "number", "bool", "list", "map", "date", "fn", "any", "type", "file", "config", "logger", "response", "chat", "http_response" };

    /// <summary>A line about each type whose methods are documented.</summary>
    private static readonly Dictionary<string, string> TypeDescriptions = BasicTypes.All
        .Where(t => t.MethodsSummary != null)
        .ToDictionary(t => t.Name, t => t.MethodsSummary!)
        .Concat(new Dictionary<string, string>
        {
            ["type"] = "A `<type>` declared by a script, such as `Repo`.",
            ["file"] = "File values, from `@file()`, `@files()` and `@folders()`.",
            ["config"] = "`$config`: settings from config files, `.env` files and the environment.",
            ["logger"] = "`$log`: structured logging.",
            ["response"] = "HTTP responses returned by `@api($url)` in KScript.Net.",
            ["chat"] = "Conversations with a language model, from `@chat()`.",
            ["http_response"] = "Responses made by controllers and middleware: `@response()`, `@view()`, `@redirect()`.",
        })
        .ToDictionary(kv => kv.Key, kv => kv.Value);

    /// <summary>
    /// The first element of each built-in package tuple.
    /// </summary>
    private static readonly string[] BuiltInNames =
        PackageRegistry.BuiltIn.Select(b => b.Item1).ToArray();

    /// <summary>How each statement keyword is written in code, where it has such a form.</summary>
    private static readonly IReadOnlyDictionary<string, string> CodeForms =
        Lexicon.Statements.Where(s => s.CodeForm is not null)
            .Select(s => (s.Word, s.CodeForm!))
            .Concat(new[]
            {
                ("kscript", "a .kscript file"),
                ("let", "$name = value"),
                ("set", "$name += value"),
                ("do", "$name = value; …"),
                ("field", "name: type"),
                ("case", "value => …"),
                ("default", "_ => …"),
            })
            .ToDictionary(f => f.Item1, f => f.Item2, System.StringComparer.Ordinal);

    /// <summary>
    /// Matches a tag as written in text: group 1 is '/' for a closing tag, group 2 is the name,
    /// which may contain dots and hyphens, and group 3 is the attribute text; a self-closing slash
    /// is allowed before '&gt;'.
    /// </summary>
    private static readonly Regex ElementMention = new(
        @"<(/?)([A-Za-z][\w.-]*)((?:\s+[\w-]+(?:=""[^""]*"")?)*)\s*/?>", RegexOptions.Compiled);

    /// <summary>Examples that are shown but not run, with the reason.</summary>
    internal static readonly IReadOnlyDictionary<string, string> StaticExamples = new Dictionary<string, string>
    {
        ["<import>"] = "imports a script file of yours",
        ["<picker>"] = "browses the folders of your computer",
        ["@stylesheet"] = "compiles a stylesheet file of yours",
        ["<translations>"] = "reads a folder of translation files",
        ["@locale_path"] = "is for web pages",
        ["@inject"] = "takes a record from the route being answered",
        ["@read_markdown"] = "reads a Markdown file of yours",
        ["@stylesheet"] = "compiles a stylesheet file of yours",
    };

    /// <summary>What a runnable example that asks for input is given to read.</summary>
    internal static readonly IReadOnlyDictionary<string, string> ExampleInputs = new Dictionary<string, string>
    {
        ["<input>"] = "Joan\n42\n",
        ["<menu>"] = "1\n1, 3\n",
        ["<confirm>"] = "y\n",
        ["<pause>"] = "\n",
    };

    /// <summary>
    /// Returns one section of HTML for a command or method and, as a side effect, adds that entry
    /// to Search with a URL of path plus the section's anchor. That means each call indexes the
    /// entry once, and path must be the URL of the page the section is placed on.
    /// </summary>
    private string CallableEntry(CallableInfo c, string path)
    {
        // Only methods get a receiver, a package badge and a MethodGuide section; every other kind
        // is rendered as a command.
        var isMethod = c.Kind == CallableKind.Method;
        var anchor = isMethod ? MethodAnchor(c) : CommandAnchor(c);
        var sb = new StringBuilder();
        // The whole section is marked deprecated when the callable is, and its anchor both names
        // the section and forms the prefix of every parameter and field anchor below it.
        sb.Append($"<section class=\"entry{(c.Deprecated != null ? " deprecated" : "")}\" id=\"{anchor}\">" +
                  $"<h3 class=\"sig\"><a class=\"anchor\" href=\"#{anchor}\">#</a>");
        // All signatures share the one heading, each as its own code element in the order given.
        foreach (var signature in c.Signatures)
        {
            // ReceiverType is taken as set whenever the kind is Method.
            var recv = isMethod ? $"<span class=\"recv\">{Html.H(c.ReceiverType!)}</span>" : string.Empty;
            // A parameter that has fields links to anchor-Slug(name), the same id WriteMapFields
            // gives that parameter's field table further down, so the two must stay built the same
            // way.
            var prm = string.Join(", ", signature.Parameters.Select(p =>
                p.Deprecated != null ? $"<del class=\"param\" title=\"Deprecated\">{Html.H(p.Label)}</del>"
                : p.Fields.Count > 0 ? $"<a class=\"param\" href=\"#{anchor}-{Html.Slug(p.Name)}\">{Html.H(p.Label)}</a>"
                : $"<span class=\"param\">{Html.H(p.Label)}</span>"));
            var code = $"<code>{recv}{Html.H(c.Prefix)}<span class=\"name\">{Html.H(c.Name)}</span>({prm})</code>";
            // Each signature is struck through when the whole callable is deprecated, and the
            // badge follows once after all of them.
            sb.Append(c.Deprecated != null ? $"<del>{code}</del>" : code);
        }
        if (c.Deprecated != null) sb.Append(DeprecatedBadge);
        // No return type is shown when it is missing or is the literal "null".
        if (c.ReturnType is { } ret && ret != "null")
            sb.Append($" <span class=\"returns\">→ {TypeLink(ret)}</span>");
        // Commands never get a package badge, and methods from KScript.Core do not get one either.
        if (isMethod && c.Package != "KScript.Core")
            sb.Append($" <a class=\"badge\" href=\"{PackageSlug(c.Package)}\">{Html.H(c.Package)}</a>");
        sb.Append("</h3>");
        // This is empty unless the callable is deprecated.
        sb.Append(DeprecationNote(c.Deprecated));
        sb.Append($"<div class=\"desc\">{Describe(c.Description)}</div>");
        // A guide section is added only when the receiver type has a MethodGuide and that guide
        // has a section keyed by this method's name.
        if (isMethod && MethodGuide.For(c.ReceiverType) is { } guideMethod
            && guideMethod.Sections.GetValueOrDefault(c.Name) is { } guide)
            sb.Append($"<div class=\"guide\">{GuideHtml(guide)}</div>");

        // Every parameter of every signature, the first of each name.
        var allParameters = c.Signatures.SelectMany(s => s.Parameters)
            .GroupBy(p => p.Name).Select(g => g.First()).ToList();
        // The table is skipped when no parameter has a type, fields, allowed words, a description
        // or a deprecation, since otherwise it would only repeat the names in the signature.
        if (allParameters.Any(p => p.Type is { } || p.Fields.Count > 0 || p.Values.Count > 0
                               || !string.IsNullOrEmpty(p.Description) || p.Deprecated != null))
        {
            sb.Append("<div class=\"table\"><table class=\"params\"><thead><tr><th>Parameter</th><th>Takes</th></tr></thead><tbody>");
            foreach (var p in allParameters)
            {
                // Allowed words take priority over a flag, and a flag takes priority over a type;
                // a parameter with none of these "takes any value".
                var what = p.Values.Count > 0
                    ? $"one of these words: <code>{Html.H(WordUnion.Write(p.Values))}</code>"
                    : p.IsFlag ? $"a flag: <code>{Html.H(p.Name)}</code> or <code>not {Html.H(p.Name)}</code>"
                    : p.Type is { } t ? TypeLink(t) : "any value";
                if (p.Variadic) what += ", any number of them";
                // Optional wins over variadic, and a variadic parameter that is not optional gets
                // no marker, because it can take zero values.
                var marker = p.Optional ? " <span class=\"opt\">optional</span>"
                           : p.Variadic ? string.Empty : " <span class=\"req\">required</span>";
                // The description comes after the variadic note, so a variadic string reads as
                // "string, any number of them. " followed by the description.
                if (!string.IsNullOrEmpty(p.Description)) what += ". " + Describe(p.Description!);
                var name = p.Deprecated != null ? $"<del><code>{Html.H(p.Name)}</code></del> <span class=\"badge deprecated-badge\">deprecated</span>" : $"<code>{Html.H(p.Name)}</code>";
                sb.Append($"<tr{(p.Deprecated != null ? " class=\"deprecated\"" : "")}><td>{name}{marker}</td><td>{DeprecationNote(p.Deprecated)}{what}</td></tr>");
            }
            sb.Append("</tbody></table></div>");
        }
        // Field tables follow the parameter table in parameter order, each under the anchor its
        // signature link points at.
        foreach (var p in allParameters.Where(p => p.Fields.Count > 0))
            WriteMapFields(sb, p, p.Name, anchor + "-" + Html.Slug(p.Name));
        // Shown only when there are at least two distinct parameter names. The first is written as
        // "…" and up to two more as "name: …", so parameters a, b, c and d give "(…, b: …, c: …)".
        if (allParameters.Count > 1)
            sb.Append($"<p class=\"hint\">Arguments can be named: <code>{Html.H(c.Prefix + c.Name)}" +
                      $"({Html.H(string.Join(", ", allParameters.Skip(1).Take(2).Select(p => p.Name + ": …").Prepend("…")))})</code>.</p>");
        // The key, "Type->name" for a method or "@name" for a command, is what Example looks up in
        // StaticExamples and ExampleInputs.
        if (c.Example is not null)
            sb.Append(Example(isMethod ? c.ReceiverType + "->" + c.Name : "@" + c.Name, c.Example, c.Package));
        sb.Append("</section>");
        var sig = isMethod ? $"{c.ReceiverType}->{c.Name}()" : $"@{c.Name}()";
        // Search text is the description turned to plain text, prefixed "Deprecated. " where it
        // applies, then passed to Shorten with a limit of 180.
        Search.Add(new SearchEntry
        {
            Title = sig,
            Url = path + "#" + anchor,
            Section = c.Package,
            Kind = isMethod ? "method" : "command",
            Text = Shorten((c.Deprecated != null ? "Deprecated. " : "") + Html.Text(Html.Inline(c.Description)), 180),
        });

        return sb.ToString();
    }

    /// <summary>Writes the table of a map parameter's fields, then one for each field that has fields of its own.</summary>
    private void WriteMapFields(StringBuilder sb, ParameterInfo parameter, string name, string anchor)
    {
        // The heading carries the anchor that the parent row or signature links to. For nested
        // fields, name is the dotted path, such as "options.retry".
        sb.Append($"<h4 id=\"{anchor}\"><a class=\"anchor\" href=\"#{anchor}\">#</a><code>{Html.H(name)}</code> fields</h4>");
        sb.Append("<div class=\"table\"><table class=\"params\"><thead><tr><th>Field</th><th>Type</th><th>Default</th><th>Description</th><th>Example value</th></tr></thead><tbody>");
        foreach (var f in parameter.Fields)
        {
            var fieldAnchor = anchor + "-" + Html.Slug(f.Name);
            var marker = f.Optional ? string.Empty : " <span class=\"req\">required</span>";
            var deflt = f.DefaultValue is null ? "—" : $"<code>{Html.H(f.DefaultValue)}</code>";
            var example = f.Example is null ? "—" : $"<code>{Html.H(f.Example)}</code>";
            // Each row's id is the field anchor plus "-field". A field that has fields of its own
            // links to its nested table's heading, whose id is the field anchor itself, and any
            // other field links to its own row.
            sb.Append($"<tr id=\"{fieldAnchor}-field\"><td><a href=\"#{fieldAnchor}{(f.Fields.Count > 0 ? string.Empty : "-field")}\"><code>{Html.H(f.Name)}</code></a>{marker}</td><td>{TypeLink(f.Type)}</td><td>{deflt}</td><td>{Describe(f.Description)}</td><td>{example}</td></tr>");
        }
        sb.Append("</tbody></table></div>");
        // Recursion adds the field name to both the dotted name and the anchor, one level per
        // call, for as deep as the fields are nested.
        foreach (var f in parameter.Fields.Where(f => f.Fields.Count > 0))
            WriteMapFields(sb, f, name + "." + f.Name, anchor + "-" + Html.Slug(f.Name));
    }

    /// <summary>The note under a deprecated entry: its message and what to use instead.</summary>
    internal static string DeprecationNote(Deprecation? d)
    {
        // An entry that is not deprecated gets no note at all.
        if (d is null) return string.Empty;
        // A full stop is added when the message lacks one. For example, message "Old" with
        // replacement "new" gives "Deprecated. Old. Use <code>new</code> instead.", and an empty
        // message with no replacement leaves only "Deprecated.".
        var message = d.Message.Length > 0 ? Html.Inline(d.Message.EndsWith(".", System.StringComparison.Ordinal) ? d.Message : d.Message + ".") : string.Empty;
        if (d.Replacement is not null) message += (message.Length > 0 ? " " : "") + $"Use <code>{Html.H(d.Replacement)}</code> instead.";
        return "<p class=\"deprecation\"><strong>Deprecated.</strong>" + (message.Length > 0 ? " " + message : "") + "</p>";
    }

    /// <summary>An example as a script: markup as it is, anything else inside an echo tag with its markup characters escaped.</summary>
    internal static string ExampleScript(string example)
    {
        // Line endings are normalised and the text trimmed first, so the '<' test sees the first
        // real character.
        var script = example.Replace("\r\n", "\n").Trim();
        if (script.StartsWith("<", System.StringComparison.Ordinal)) return script;
        // "&" is escaped before "<", so the "&lt;" this makes is not escaped again. For example,
        // "1 < 2" becomes "<echo>{ 1 &lt; 2 }</echo>".
        return $"<echo>{{ {script.Replace("&", "&amp;").Replace("<", "&lt;")} }}</echo>";
    }

    /// <summary>
    /// Chooses among three renderings: CSS for a stylesheet example, a runnable Try box, or plain
    /// highlighted code.
    /// </summary>
    private static string Example(string key, string example, string package)
    {
        var script = ExampleScript(example);
        // A stylesheet example is shown as CSS rather than run.
        if (package == "KScript.Style" && !example.TrimStart().StartsWith("<", System.StringComparison.Ordinal))
            return "<div class=\"example\"><div class=\"example-label\">Example (in a .ks.css file)</div>" + Html.Code(example.Trim(), "css") + "</div>";
        // An example runs only if its package can run, it does not start with a KScript. element,
        // and its key is not listed in StaticExamples; anything else falls through to static code.
        if (CanRun(package) && !script.StartsWith("<KScript.", System.StringComparison.Ordinal) && !StaticExamples.ContainsKey(key))
        {
            // A package import is prepended for packages other than KScript.Core unless the script
            // already has an import.
            if (package != "KScript.Core" && !script.Contains("<import", System.StringComparison.Ordinal))
                script = "<import package=\"" + package + "\" />\n" + script;
            // Input is given only to keys listed in ExampleInputs, and every other example gets
            // null.
            return "<div class=\"example\"><div class=\"example-label\">Example</div>" + Html.Try(script, "xml", null, ExampleInputs.GetValueOrDefault(key)) + "</div>";
        }
        return "<div class=\"example\"><div class=\"example-label\">Example</div>" + Html.Code(script, "xml") + "</div>";
    }

    /// <summary>The kinds of declaration a script can make.</summary>
    private static readonly string[] DeclarationElements =
    {
        "model", "type", "enum", "error", "job", "fn", "const", "extend", "component", "policy", "event", "listener",
    };

    /// <summary>Each object property under a JSON schema's <c>properties</c>, with its dotted path, nested ones too down to a fixed depth.</summary>
    internal static IEnumerable<(string Path, JsonObject Property)> SchemaProperties(JsonObject node, string prefix, int depth)
    {
        // A node without a properties object yields nothing.
        if (node["properties"] is not JsonObject properties) yield break;
        foreach (var (name, value) in properties)
        {
            // The "$schema" key and any value that is not an object are skipped, along with their
            // children.
            if (name == "$schema" || value is not JsonObject property) continue;
            var path = prefix + name;
            yield return (path, property);
            // Called with depth 0, this yields paths down to four levels, such as "a.b.c.d", but
            // not "a.b.c.d.e".
            if (depth < 3)
                foreach (var child in SchemaProperties(property, path + ".", depth + 1))
                    yield return child;
        }
    }

    /// <summary>A key binding such as <c>ctrl+shift+p</c> written as <c>Ctrl+Shift+P</c>.</summary>
    internal static string KeyCombo(string key) =>
        string.Join("+", key.Split('+').Select(p => p.Length == 1 ? p.ToUpperInvariant() : char.ToUpperInvariant(p[0]) + p.Substring(1)));

    /// <summary>A sentence as a clause: its first letter in lower case and its trailing full stops dropped.</summary>
    internal static string LowerFirst(string s)
    {
        // Only trailing full stops are removed, and the rest is left as it is.
        var trimmed = s.TrimEnd('.');
        // "Runs a task." becomes "runs a task", and a string made only of full stops, such as
        // "...", comes back unchanged.
        return trimmed.Length > 0 ? char.ToLowerInvariant(s[0]) + trimmed.Substring(1) : s;
    }
}

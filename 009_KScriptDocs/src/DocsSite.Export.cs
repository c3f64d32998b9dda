/*
 * Builds the generated pages of the docs site (make commands, models and mixins, home, command
 * line, playground and not-found), and the helpers that turn the site into a static copy that
 * works offline. Each Add method writes HTML into a DocPage, adds entries to the page's Toc and to
 * the shared Search list, then registers the page. The export helpers rewrite site-absolute URLs
 * into paths relative to the exported files, swap runnable examples for plain code blocks, and
 * bake the search list into a script. AddCli fills the home page's guide cards, so AddHome and the
 * guide pages must be added before it.
 */
using System.Text;
using System.Text.RegularExpressions;
using KScript.Metadata;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using Markdig;

namespace KScript.Docs;

public sealed partial class DocsSite
{
    // The relative path from a page's exported file back to the root of the export.
    internal static string RootFrom(string path)
    {
        // Emits one "../" for each '/' in the page's exported file path, so a file two folders
        // deep gets "../../".
        return string.Concat(Enumerable.Repeat("../", PageFile(path).Count(c => c == '/')));
    }

    /// <summary>
    /// Maps a site URL to the file the export writes for it, keeping any query or fragment. The
    /// result is HTML-encoded for use in an attribute.
    /// </summary>
    internal string ExportedUrl(string url)
    {
        // Splits at the first '#' or '?', so "/guide/data#x" gives path "/guide/data" and rest
        // "#x".
        var queryStart = url.IndexOfAny(['#', '?']);
        var path = queryStart < 0 ? url : url[..queryStart];
        var rest = queryStart < 0 ? string.Empty : url[queryStart..];
        var trimmedPath = path.TrimEnd('/');
        // A dot in the last path segment marks a static file. For example, "/assets/site.css" is a
        // file, while "/guide/data/" (after trimming) ends in "data" and is a page.
        var isFile = trimmedPath[(trimmedPath.LastIndexOf('/') + 1)..].Contains('.');
        // A file keeps its own path minus the leading '/'. A path that Find can't resolve becomes
        // "404.html", and a known page becomes its exported file name.
        var file = isFile ? path.TrimStart('/') : Find(path) is null ? "404.html" : PageFile("/" + path.Trim('/'));
        // ExportedSearchScript decodes this again, because JSON needs the raw URL and not an
        // attribute-encoded one.
        return Html.H(file + rest);
    }

    /// <summary>
    /// The playground page of an exported copy: an explanation in place of the runner, with the
    /// hello example shown as static code through ExamplePlaceholder.
    /// </summary>
    private static string ExportedPlayground()
    {
        var page = new StringBuilder();
        page.Append("<h1>Playground</h1><p class=\"lead\">The playground runs scripts on your computer, so it needs <code>kscript docs</code>. This copy of the docs was written by <code>kscript docs --export-to</code> to read offline.</p>");
        page.Append("<p>Run <code>kscript docs</code> to open the docs with the playground, and with a <em>Run</em> button on every example.</p>");
        page.Append(ExamplePlaceholder(Html.Try(HelloExample, "xml", "playground", null), "playground"));
        return page.ToString();
    }

    // An exported build has no playground to run an example, so an example placeholder
    // becomes plain code blocks instead.
    private static string ExamplePlaceholder(string attributesOrBox, string id)
    {
        // Takes either a whole example box or just its attribute text. When TryBox matches, group
        // 1 holds the attributes; otherwise the input is used as the attributes as it stands.
        var match = TryBox.Match(attributesOrBox);
        var attributes = match.Success ? match.Groups[1].Value : attributesOrBox;
        // Attribute values are HTML-decoded so they can be shown as code. ToDictionary throws if
        // the same attribute name appears twice.
        var data = DataAttribute.Matches(attributes).ToDictionary(a => a.Groups[1].Value, a => System.Net.WebUtility.HtmlDecode(a.Groups[2].Value));
        // Any format other than exactly "kscript" is treated as "xml".
        var format = data.GetValueOrDefault("format") == "kscript" ? "kscript" : "xml";
        data.TryGetValue("xml", out var xml);
        data.TryGetValue("kscript", out var kscript);

        var html = new StringBuilder($"<div class=\"kscript-example\" data-example=\"{Html.H(id)}\">");
        if (xml is not null && kscript is not null)
        {
            // A code-pair shows both formats.
            html.Append($"<div class=\"code-pair\">{Html.Single(xml.TrimEnd('\n'), "xml", paired: true)}{Html.Single(kscript.TrimEnd('\n'), "kscript", paired: true)}</div>");
        }
        else
        {
            // With only one source, the preferred format's text is used, falling back to the other
            // one, then to an empty block.
            html.Append(Html.Single((format == "xml" ? xml ?? kscript : kscript ?? xml) ?? string.Empty, format, paired: false));
        }

        // Keep the placeholder's attributes too, so it can still be rebuilt as a
        // runnable example.
        html.Append($"<template class=\"{ExamplePlaceholderClass}\" data-example=\"{Html.H(id)}\"");
        // Only these five attributes are copied back, in this fixed order, and each is encoded
        // again because it was decoded above.
        foreach (var key in new[] { "format", "xml", "kscript", "title", "input" })
        {
            if (data.TryGetValue(key, out var value))
            {
                html.Append($" data-{key}=\"{Html.H(value)}\"");
            }
        }
        html.Append("></template></div>");
        // Removes the playground button by exact text, so any change to that button's markup
        // leaves it in the output.
        return html.ToString().Replace("<button type=\"button\" class=\"link open-playground\" title=\"Edit and run this in the playground\">Open in playground</button>", string.Empty);
    }

    // An export bakes the search list into a script, with links to the exported files.
    internal string ExportedSearchScript()
    {
        // Reparses the search list that the live site serves, so the export holds the same
        // entries.
        var entries = System.Text.Json.Nodes.JsonNode.Parse(SearchJson())!.AsArray();
        foreach (var entry in entries!)
        {
            // Only site-absolute URLs are rewritten; any other value of "u" is left as it is.
            if ((string?)entry!["u"] is { } url && url.StartsWith("/", StringComparison.Ordinal))
            {
                entry["u"] = System.Net.WebUtility.HtmlDecode(ExportedUrl(url));
            }
        }
        // The list is assigned to a global from a script file, so the offline search can read it
        // without a fetch.
        return $"window.KScriptDocsSearch = {entries.ToJsonString()};\n";
    }

    // --- Make commands -----------------------------------------------------------------

    // Every `kscript make` command, built from the project templates rather than
    // copied by hand, so a new or changed stub appears here with no docs change.
    private void AddMakeCommands()
    {
        var page = new DocPage
        {
            Path = "/cli/make", Title = "kscript make commands", NavTitle = "Make commands",
            Section = "Tools", Description = "Every file kscript make generates (routes, controllers, requests, views, stylesheets, types and more) with its options and an example.",
        };

        // The grouped templates are walked twice, once for the summary table and once for the
        // sections.
        var groups = Scaffolding.MakeCommand.Grouped(Scaffolding.Scaffolder.BuiltInTemplates());

        var body = new StringBuilder();
        body.Append("<h1>kscript make commands</h1><p class=\"lead\"><code>kscript make &lt;type&gt; &lt;name&gt;</code> makes a file where the project keeps that kind of file, and makes any folder it needs. Scripts are written in the project's format (<code>.kscript</code> unless <code>make.syntax</code> in kscript.json says <code>xml</code>). <code>kscript make --list</code> prints this list, and <code>kscript make &lt;type&gt; --help</code> prints one entry.</p>");
        body.Append("<p>Every type comes from a template. <code>kscript make templates</code> copies them to the project's <code>_templates</code> folder, where you can change what they make or add types of your own. Add <code>--dry-run</code> to any command to see what it would make, and <code>--force</code> to replace a file. In a new project, <code>make route name=users</code> runs <code>kscript make route users</code> (see <a href=\"/guide/projects\">Projects</a>).</p>");

        body.Append("<div class=\"table\"><table><thead><tr><th>Command</th><th>What it makes</th></tr></thead><tbody>");
        // The summary table lists every type across groups, with each row linking to the section
        // written below.
        foreach (var (_, items) in groups)
        {
            foreach (var item in items)
            {
                // The link target uses item.Type raw, which matches the section id built from the
                // same value.
                body.Append($"<tr><td><a href=\"#make-{item.Type}\"><code>kscript make {Html.H(item.Type)}</code></a></td><td>{Html.H(item.Description ?? "")}</td></tr>");
            }
        }
        body.Append("</tbody></table></div>");

        foreach (var (group, items) in groups)
        {
            // Group ids go through Slug, while item ids use the type name directly.
            var groupId = "make-" + Slug(group);
            body.Append($"<h2 id=\"{groupId}\"><a class=\"anchor\" href=\"#{groupId}\">#</a>{Html.H(group)}</h2>");
            page.Toc.Add((2, groupId, group));

            foreach (var item in items)
            {
                var id = "make-" + item.Type;
                body.Append($"<section class=\"entry\" id=\"{id}\"><h3><a class=\"anchor\" href=\"#{id}\">#</a>kscript make {Html.H(item.Type)}</h3>");
                // A template with no Usage is shown as taking a single "<name>".
                body.Append(Html.Code("kscript make " + item.Type + " " + (item.Usage ?? "<name>"), "sh"));
                if (item.Description is { } description)
                {
                    body.Append($"<p>{Html.H(description)}</p>");
                }
                if (item.Options.Count > 0)
                {
                    body.Append("<div class=\"table\"><table class=\"params\"><thead><tr><th>Option</th><th>Description</th></tr></thead><tbody>");
                    foreach (var option in item.Options)
                    {
                        body.Append($"<tr><td><code>{Html.H(option.Name)}</code></td><td>{Html.H(option.Description)}</td></tr>");
                    }
                    body.Append("</tbody></table></div>");
                }
                if (item.Examples.Count > 0)
                {
                    body.Append("<div class=\"example\"><div class=\"example-label\">Example</div>").Append(Html.Code(string.Join("\n", item.Examples), "sh")).Append("</div>");
                }
                body.Append("</section>");

                page.Toc.Add((3, id, item.Type));

                // Each make type gets its own search entry that points at its section on this
                // page.
                Search.Add(new SearchEntry
                {
                    Title = "kscript make " + item.Type,
                    Url = "/cli/make#" + id,
                    Section = "Make commands",
                    Kind = "cli",
                    Text = item.Description ?? "",
                });
            }
        }

        page.Body = body.ToString();
        Add(page);
    }

    // A heading id made from a group name.
    private static string Slug(string text)
    {
        // Lowercases the text, turns each run of characters other than a-z and 0-9 into one '-',
        // and trims dashes from the ends. For example, "Web & API" becomes "web-api".
        return Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
    }

    // --- Model pages -------------------------------------------------------------------

    // Every declaration a shipped package makes inside its namespace: the package, what
    // it is, its name and the element itself.
    internal IEnumerable<PackageDeclaration> PackageDeclarations()
    {
        // Packages are visited in ordinal name order. Each source is parsed only while the
        // sequence is being enumerated.
        foreach (var source in Catalog.PackageSources.OrderBy(s => s.Package, StringComparer.Ordinal))
        {
            var document = CodeParser.Parse(source.Text);
            // Only direct children of the first root element count; a source with no root yields
            // nothing.
            foreach (var declaration in document.RootElements.FirstOrDefault()?.ChildElements ?? Enumerable.Empty<MarkupElement>())
            {
                if (declaration.Name is not ("model" or "type" or "enum" or "error" or "fn" or "const"))
                {
                    continue;
                }

                // A declaration with no name attribute is skipped without notice.
                if (declaration.GetAttributeValue("name") is { } name)
                {
                    yield return new PackageDeclaration(source.Package, declaration.Name, name.Trim(), declaration);
                }
            }
        }
    }

    // Every attribute that sets an option rather than naming the model or documenting it.
    internal static IEnumerable<AttributeInfo> ModelOptions(ElementInfo model)
    {
        // Leaves out the naming and documenting attributes, and any option that ModelMixins
        // reports as retired.
        return model.Attributes.Where(a => a.Name is not ("name" or "description") && !ModelMixins.IsRetiredOption(a.Name));
    }

    private static string Summary(MarkupElement element)
    {
        // Returns an empty string when there is no doc comment or it has no summary, so callers
        // can test Length.
        return DocComment.Parse(element.Documentation)?.Summary?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Builds the models reference in HTML and as a shorter Markdown copy, side by side. It has
    /// three sections: package declarations, model options and kept tables. Each adds TOC entries
    /// and search entries pointing at its anchors.
    /// </summary>
    private void AddModelsPage()
    {
        var modelElement = Catalog.GetElement("model");
        // ToList parses every package source before any HTML is written.
        var packageModels = PackageDeclarations().ToList();
        var body = new StringBuilder();

        // The same page in Markdown.
        var markdown = new StringBuilder("# Models: options and built-in mixins\n\nEvery option a model takes, and every model and mixin the packages ship.\n");

        body.Append("<h1>Models: options and built-in mixins</h1><p class=\"lead\">Every mixin that comes with a package, such as <code>Timestamps</code>, <code>SoftDeletes</code> and <code>Ownable</code>, every option a <code>model</code> takes, and the tables KScript keeps. How models work is in <a href=\"/guide/data\">Databases: KScript.Data</a>.</p>");

        var page = new DocPage
        {
            Path = ModelsPath, Title = "Models: options and built-in mixins", NavTitle = "Models and mixins",
            Section = "Reference", Description = "Every built-in mixin (Timestamps, SoftDeletes, Ownable), every option a model takes, and the tables KScript keeps.",
        };

        // --- Built-in models and mixins --------------------------------------------------

        body.Append("<h2 id=\"built-in\">Built-in models and mixins</h2><p>These come with a package, written in KScript, and you extend them rather than declare them. Import the package, then extend a mixin to give a model its fields and methods: <code>model Note extends Ownable { ... }</code>. Everything every model gets, such as <code>-&gt;where()</code> and <code>-&gt;save()</code>, is under <a href=\"" + TypeSlug("model") + "\">model methods</a> and <a href=\"" + TypeSlug("record") + "\">record methods</a>.</p>");
        page.Toc.Add((2, "built-in", "Built-in models and mixins"));
        markdown.Append("\n## Built-in models and mixins\n");

        // Every declaration kind gets a heading, summary and search entry, but only models get the
        // example, options, fields and methods below.
        foreach (var package in packageModels)
        {
            var summary = Summary(package.Element);
            body.Append($"<h3 id=\"{package.Anchor}\"><code>{Html.H(package.Name)}</code> <span class=\"muted\">{package.What} in <a href=\"{PackageSlug(package.Package)}\">{Html.H(package.Package)}</a></span></h3>");
            page.Toc.Add((3, package.Anchor, package.Name));
            markdown.Append($"\n### {package.Name}\n\nA {package.What} in {package.Package}.\n\n{summary}\n");
            if (summary.Length > 0)
            {
                body.Append($"<p>{Html.Inline(summary)}</p>");
            }
            Search.Add(new SearchEntry { Title = package.Name, CodeTitle = package.Name, Url = "/reference/models#" + package.Anchor, Section = package.Package, Kind = package.What, Text = Shorten(Html.Text(Html.Inline(summary)), 180) });

            if (package.Kind == "model")
            {
                // Declarations in KScript.Data need only its import, while those in other packages
                // import both packages. A mixin is shown extended by a model named Note, and a
                // plain model is shown queried with ->all().
                var code = (package.Package == "KScript.Data" ? "import KScript.Data" : "import KScript.Data\nimport " + package.Package) +
                    (package.IsMixin
                        ? "\n\nmodel Note extends " + package.Name + " {\n  text: string\n}"
                        : "\n\nrows = " + package.Name + "->all()");
                body.Append(Html.Code(code, "kscript"));
                markdown.Append($"\n```kscript\n{code}\n```\n");
                // A flag that FlagText.IsYes accepts is shown bare, and any other option as "name:
                // value". For example, auto_create set to yes and table set to notes give
                // "auto_create, table: notes". "mixin" is left out along with the naming
                // attributes.
                var options = string.Join(", ", package.Element.Attributes.Where(a => a.Name is not ("name" or "description" or "mixin") && !ModelMixins.IsRetiredOption(a.Name)).Select(a => FlagText.IsYes(a.ValueText) ? a.Name : a.Name + ": " + a.ValueText.Trim()));
                if (options.Length > 0)
                {
                    body.Append($"<p>Options: <code>{Html.H(options)}</code>.</p>");
                }

                var fields = package.Element.ChildElements.Where(c => c.Name == "field").ToList();
                if (fields.Count > 0)
                {
                    body.Append("<div class=\"table\"><table><thead><tr><th>Field</th><th>Type</th><th>What it holds</th></tr></thead><tbody>");
                    markdown.Append("\n| Field | Type | What it holds |\n| --- | --- | --- |\n");
                    foreach (var field in fields)
                    {
                        var text = Summary(field);
                        // A field without a type attribute is listed as "any".
                        body.Append($"<tr><td><code>{Html.H(field.GetAttributeValue("name"))}</code></td><td><code>{Html.H(field.GetAttributeValue("type") ?? "any")}</code></td><td>{Html.Inline(text)}</td></tr>");
                        markdown.Append($"| `{field.GetAttributeValue("name")}` | `{field.GetAttributeValue("type") ?? "any"}` | {text} |\n");
                    }
                    body.Append("</tbody></table></div>");
                }

                var methods = package.Element.ChildElements.Where(c => c.Name == "fn").ToList();
                if (methods.Count > 0)
                {
                    body.Append("<div class=\"table\"><table><thead><tr><th>Method</th><th>What it does</th></tr></thead><tbody>");
                    markdown.Append("\n| Method | What it does |\n| --- | --- |\n");
                    foreach (var method in methods)
                    {
                        // The params attribute is a comma-separated list of "name: type" entries,
                        // with empty entries dropped.
                        var parameters = (method.GetAttributeValue("params") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        // A first parameter named query marks a scope, which is called on the
                        // model itself and not on a record.
                        var isScope = parameters.FirstOrDefault()?.Split(':')[0].Trim() == "query";
                        // For example, params "query: query, user: string" on a mixin fn named
                        // owned_by gives "Note->owned_by(user: string)". Without the query
                        // parameter it would be "$record->owned_by(...)".
                        var signature = $"{(isScope ? package.IsMixin ? "Note" : package.Name : "$record")}->{method.GetAttributeValue("name")}(" + string.Join(", ", parameters.Skip(isScope ? 1 : 0)) + ")";
                        var description = (isScope ? "A scope. " : string.Empty) + Summary(method);
                        body.Append($"<tr><td><code>{Html.H(signature)}</code></td><td>{Html.Inline(description)}</td></tr>");
                        markdown.Append($"| `{signature}` | {description} |\n");
                    }
                    body.Append("</tbody></table></div>");
                }
            }
        }

        // --- Options ---------------------------------------------------------------------

        body.Append("<h2 id=\"options\">Options</h2><p>Settings such as a model's table, key and unique fields are options in brackets after its name. An option that is on by itself is a bare word, and options combine: <code>model Task(auto_create, unique: [title]) extends Timestamps { ... }</code>. A mixin may set options too, and a model that extends it gets them.</p>");
        page.Toc.Add((2, "options", "Options"));
        markdown.Append("\n## Options\n\nSettings such as a model's table, key and unique fields are options in brackets after its name.\n");

        foreach (var option in ModelOptions(modelElement))
        {
            var id = "option-" + Html.Slug(option.Name);
            // An option with no entry in OptionExamples gets an example that is only the import
            // line.
            var example = $"import KScript.Data\n\n{OptionExamples.GetValueOrDefault(option.Name, string.Empty)}";
            body.Append($"<h3 id=\"{id}\"><code>{Html.H(option.Name)}</code></h3><p>{Html.Inline(option.Description)}</p>");
            body.Append(Html.Code(example, "kscript"));
            page.Toc.Add((3, id, option.Name));
            markdown.Append($"\n### {option.Name}\n\n{option.Description}\n\n```kscript\n{example}\n```\n");
            Search.Add(new SearchEntry { Title = option.Name, CodeTitle = option.Name, Url = "/reference/models#" + id, Section = "Models", Kind = "option of model", Text = Shorten(Html.Text(Html.Inline(option.Description)), 180) });
        }

        // --- Tables KScript keeps --------------------------------------------------------

        body.Append("<h2 id=\"tables\">Tables KScript keeps</h2><p>KScript makes these tables in your database itself, the first time it needs them. They aren't models, so you don't query them with <code>-&gt;where()</code>: the commands and guides linked below read them for you. Give your own tables other names.</p>");
        page.Toc.Add((2, "tables", "Tables KScript keeps"));
        markdown.Append("\n## Tables KScript keeps\n\nKScript makes these tables in your database itself, the first time it needs them.\n\n| Table | What it holds |\n| --- | --- |\n");
        body.Append("<div class=\"table\"><table><thead><tr><th>Table</th><th>What it holds</th></tr></thead><tbody>");

        foreach (var (table, description, more) in KeptTables)
        {
            // The row id is built from the same Html.Slug value as the search entry's URL, so the
            // search link lands on this row.
            body.Append($"<tr id=\"table-{Html.Slug(table)}\"><td><code>{table}</code></td><td>{Html.Inline(description)} <a href=\"{more}\">More</a>.</td></tr>");
            markdown.Append($"| `{table}` | {description} |\n");
            Search.Add(new SearchEntry { Title = table, CodeTitle = table, Url = "/reference/models#table-" + Html.Slug(table), Section = "Models", Kind = "table", Text = Shorten(Html.Text(Html.Inline(description)), 180) });
        }
        body.Append("</tbody></table></div>");

        body.Append("<p>KScript.Auth keeps its users, sessions and tokens as files in the app's folders, and passkeys in a database file of its own in the <code>_passkeys</code> folder, so none of them are in your database unless you name a model of your own for the users: see <a href=\"/guide/auth#users-in-a-model\">Users in a model</a>.</p>");
        markdown.Append("\nKScript.Auth keeps its users, sessions and tokens as files and its passkeys in a database file of its own, unless you name a model of your own for the users.\n");

        page.Body = body.ToString();
        page.Markdown = markdown.ToString();
        Add(page);
    }

    private void AddHome()
    {
        var body = new StringBuilder();
        body.Append("<div class=\"hero\"><h1>KScript</h1><p class=\"lead\">A small scripting language for automating your computer, building web pages and APIs, and making desktop apps. Scripts are XML or the brace-style <code>.kscript</code> format, and both run on Windows, macOS and Linux.</p>");
        body.Append("<p class=\"hero-links\"><a class=\"button primary\" href=\"/guide/getting-started\">Get started</a><a class=\"button\" href=\"/guide\">Contents</a><a class=\"button\" href=\"/reference\">Reference</a><a class=\"button\" href=\"/playground\">Playground</a></p></div>");
        body.Append("<h2 id=\"try-it\">Try it</h2>").Append(TryItIntro);
        // This example stays runnable on the live site; ExamplePlaceholder handles the exported
        // copy.
        body.Append(Html.Try(HelloExample, "xml"));
        body.Append("<h2 id=\"guides\">Guides</h2><div class=\"cards\">");
        // The cards are filled in later, by FillHomeCards, once the guide pages are added.
        body.Append("</div>");

        var page = new DocPage { Path = "/", Title = "KScript docs", NavTitle = "Home", Section = "Start here", Description = "Guides, reference and runnable examples for KScript.", Body = body.ToString() };
        page.Toc.Add((2, "try-it", "Try it"));
        page.Toc.Add((2, "guides", "Guides"));
        Add(page);
    }

    private static string Card(DocPage page)
    {
        // Descriptions are cut to 120 characters to keep the cards short.
        return $"<a class=\"card\" href=\"{page.Path}\"><strong>{Html.H(page.Title)}</strong><span>{Html.H(Shorten(page.Description, 120))}</span></a>";
    }

    // The guide cards on the home page.
    private void FillHomeCards()
    {
        // The null-forgiving Find requires AddHome to have run first; otherwise this throws.
        var home = Find("/")!;
        var cards = new StringBuilder();
        // Uses the pages that have a Source and no ParentPath, in the order they sit in Pages.
        foreach (var page in Pages.Where(p => p.Source is not null && p.ParentPath is null))
        {
            cards.Append(Card(page));
        }
        // Matches the empty cards markup written by AddHome character for character; if that
        // markup changes, nothing is replaced and the cards stay empty.
        home.Body = home.Body.Replace("<h2 id=\"guides\">Guides</h2><div class=\"cards\"></div>",
            $"<h2 id=\"guides\">Guides</h2><div class=\"cards\">{cards}</div>");
    }

    private void AddCli()
    {
        // Runs here, so every guide page must already be in Pages before AddCli is called.
        FillHomeCards();

        var body = new StringBuilder();
        body.Append("<h1>Command line</h1><p class=\"lead\">Everything the <code>kscript</code> command does. <code>kscript --help</code> prints the same list.</p>");

        var page = new DocPage { Path = "/cli", Title = "Command line", Section = "Tools", Description = "Every kscript command and its options." };

        body.Append("<div class=\"table\"><table><thead><tr><th>Command</th><th>What it does</th></tr></thead><tbody>");
        foreach (var command in CliReference.Commands)
        {
            // The "run" command is shown as "kscript <script>" and "version" as "kscript
            // --version"; every other command is shown as "kscript" plus its name.
            body.Append($"<tr><td><a href=\"#cli-{command.Name}\"><code>{Html.H(command.Name == "run" ? "kscript <script>" : command.Name == "version" ? "kscript --version" : "kscript " + command.Name)}</code></a></td><td>{Html.H(command.Summary)}</td></tr>");
        }
        body.Append("</tbody></table></div>");

        body.Append("<p>Every command takes these too. Colours, labels and tables are used only when the output is a terminal; piped output, files and CI logs get plain text.</p>");
        body.Append("<div class=\"table\"><table class=\"params\"><thead><tr><th>Option</th><th>Description</th></tr></thead><tbody>");
        foreach (var option in CliReference.GlobalOptions)
        {
            body.Append($"<tr><td><code>{Html.H(option.Name)}</code></td><td>{Html.H(option.Description)}</td></tr>");
        }
        body.Append("</tbody></table></div>");

        foreach (var command in CliReference.Commands)
        {
            var id = "cli-" + command.Name;
            // The headings for run and version describe what they do, because neither is typed as
            // a named subcommand.
            var heading = command.Name == "run" ? "Running a script" : command.Name == "version" ? "--version and --help" : "kscript " + command.Name;
            body.Append($"<section class=\"entry\" id=\"{id}\"><h2><a class=\"anchor\" href=\"#{id}\">#</a>{Html.H(heading)}</h2>");
            body.Append(Html.Code(command.Usage, "sh"));
            body.Append($"<p>{Html.H(command.Summary)}</p>");
            if (command.Options.Count > 0)
            {
                body.Append("<div class=\"table\"><table class=\"params\"><thead><tr><th>Option</th><th>Description</th></tr></thead><tbody>");
                foreach (var option in command.Options)
                {
                    body.Append($"<tr><td><code>{Html.H(option.Name)}</code></td><td>{Html.H(option.Description)}</td></tr>");
                }
                body.Append("</tbody></table></div>");
            }
            if (command.Examples is not null)
            {
                body.Append("<div class=\"example\"><div class=\"example-label\">Examples</div>").Append(Html.Commands(command.Examples.Select(e => (e.Command, e.Does)))).Append("</div>");
            }
            if (command.Name == "make")
            {
                body.Append("<p class=\"hint\">Every type it makes, with its options: <a href=\"/cli/make\">kscript make commands</a>.</p>");
            }
            // The hint appears only when the named guide slug is found among Guides.
            if (command.Guide is not null && Guides.FirstOrDefault(g => g.Slug == command.Guide) is { } guide)
            {
                body.Append($"<p class=\"hint\">More in <a href=\"{Html.H(LinkTarget(guide.File, string.Empty, includeInstallGuide))}\">{Html.H(guide.NavTitle)}</a>.</p>");
            }
            body.Append("</section>");

            page.Toc.Add((2, id, heading));
            Search.Add(new SearchEntry { Title = command.Name == "run" ? "kscript <script>" : "kscript " + command.Name, Url = "/cli#" + id, Section = "Command line", Kind = "cli", Text = command.Summary });
        }

        page.Body = body.ToString();
        Add(page);
    }

    private void AddPlayground()
    {
        var body = new StringBuilder();
        body.Append("<h1>Playground</h1><p class=\"lead\">Write any KScript and run it. Press <kbd>Ctrl</kbd>+<kbd>Enter</kbd> (<kbd>⌘</kbd>+<kbd>Enter</kbd> on a Mac) to run.</p>");
        // Playground.Packages needs at least one entry, because Last throws on an empty list. The
        // timeout is printed as whole seconds, so a 10-second default reads "10".
        body.Append($"<p>Scripts here can use KScript.Core, {string.Join(", ", Playground.Packages.Take(Playground.Packages.Count - 1))} and {Playground.Packages.Last()}. Each run has its own empty folder to read and write files in, which is deleted afterwards, and stops after {Playground.DefaultTimeout.TotalSeconds:0} seconds. KScript.Data gets an empty SQLite database in memory, also gone afterwards, so make its tables with <code>$db->create_table()</code>. Anything you type into <em>Input</em> is what {Html.Dual("<code>&lt;input&gt;</code>", "<code>input</code>")} and the other prompts read.</p>");
        // The example is wrapped in the playground container, and the Try overload's extra
        // arguments name it "playground".
        body.Append("<div class=\"playground\">").Append(Html.Try(HelloExample, "xml", "playground", null)).Append("</div>");

        Add(new DocPage { Path = "/playground", Title = "Playground", Section = "Start here", Description = "Write and run KScript in the browser.", Body = body.ToString() });
    }

    private void AddNotFound()
    {
        // Goes straight into Pages rather than through Add. ExportedUrl links any path that Find
        // can't resolve to "404.html".
        Pages.Add(new DocPage { Path = "/404", Title = "Page not found", Body = "<h1>Page not found</h1><p class=\"lead\">There's no page here. Try the search above, or start from the <a href=\"/\">home page</a> or the <a href=\"/reference\">reference</a>.</p>" });
    }
}

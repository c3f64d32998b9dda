/*
 * Generates the built-in reference pages of the docs site (types, error types, kscript.json
 * settings and an A to Z index) from the language's own catalogs and an embedded JSON schema. Each
 * page builder fills an HTML body and a Markdown copy side by side, adds table-of-contents entries
 * and one search entry per row, and then registers the page with Add. Row anchors follow fixed
 * patterns ("type-", "error-", "setting-"), and IndexEntries builds its links from the same
 * patterns, so the two must change together. The file also holds the routes script used to serve
 * rendered pages, and the intro texts and example for runnable snippets.
 */
using System.Text;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax.Markup;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace KScript.Docs;

/// <summary>
/// The documentation, generated from the language's own catalog. The pages are the statements the language has, their
/// options, the commands and native methods, the built-in variables and the command-line commands: all described once in
/// code and read from there.
/// </summary>
public sealed partial class DocsSite
{
    public const string Repository = "https://github.com/jallenix/kscript";

    private readonly bool includeInstallGuide;

    /// <summary>What a basic type holds, read from the metadata.</summary>
    internal static string BasicTypeDescription(string type) => KScript.Metadata.BasicTypes.Get(type)?.Description ?? string.Empty;

    /// <summary>Adds the reference pages that document the language itself rather than a package: the built-in types, the
    /// error types, the kscript.json settings and the A to Z of every name in the language.</summary>
    private void AddBuiltinPages()
    {
        // The pages are added in this order, with the A to Z last. IndexEntries reads the catalogs
        // and schema directly rather than these pages, so the index content does not depend on the
        // calls above it.
        AddTypesPage();
        AddErrorTypesPage();
        AddSettingsPage();
        AddIndexPage();
    }

    /// <summary>The built-in types: the basic ones, every native one, and where each comes from. The basic types are
    /// declarable directly, the natives need their package imported, so the page groups them by where they live.</summary>
    private void AddTypesPage()
    {
        // The HTML body and the Markdown copy are built in step, so every table row below is
        // written once to each builder.
        var sb = new StringBuilder();
        var md = new StringBuilder("# Built-in types\n\nEvery type a field, parameter or variable can be declared as without importing anything.\n");
        sb.Append("<h1>Built-in types</h1><p class=\"lead\">Every type a field, parameter or variable can be declared as, without importing"
                  + " anything: <code>age: int</code>, <code>email: email</code>, <code>tags: string[]</code>. Add <code>?</code> to"
                  + " allow null and <code>[]</code> for a list.</p>");
        sb.Append("<p>Rules go in brackets after the type: <code>string(min: 1, max: 200)</code>, <code>int(min: 0)</code>,"
                  + " <code>string(pattern: /^[a-z]+$/)</code>, <code>string(one_of: [draft, live])</code>,"
                  + " <code>handle(not: [@admin])</code>. Every type takes <code>min</code>, <code>max</code>, <code>pattern</code>,"
                  + " <code>one_of</code> and <code>not</code>; the options column lists what a type takes as well. More in"
                  + " <a href=\"/guide/types\">Types and validation</a>.</p>");

        var page = new DocPage { Path = "/reference/types", Title = "Built-in types", NavTitle = "Types", Section = "Reference", Description = "Every built-in type: string, int, date, email, url, money, duration and the rest." };
        // The values every type is declared as. The native ones are on their own rows below.
        var basic = KScript.Runtime.Values.DeclarableTypes.Where(t => KScript.Metadata.NativeTypes.Get(t) is null).ToList();
        // Each h2 gets a matching Toc entry with the same anchor, so the page's side contents link
        // to these headings.
        sb.Append("<h2 id=\"values\">Values</h2>");
        page.Toc.Add((2, "values", "Values"));
        md.Append("\n## Values\n\n| Type | What it holds |\n| --- | --- |\n");
        sb.Append("<div class=\"table\"><table><thead><tr><th>Type</th><th>What it holds</th></tr></thead><tbody>");
        // Row ids are "type-" plus the slug. The index links to "/reference/types#type-" plus the
        // same slug, so changing this id breaks those links.
        foreach (var type in basic)
        {
            var what = BasicTypeDescription(type);
            sb.Append($"<tr id=\"type-{Html.Slug(type)}\"><td>{TypeLink(type is "any" ? null : type).Replace(">any<", ">any<")}</td><td>{Html.Inline(what)}</td></tr>");
            md.Append($"| `{type}` | {what} |\n");
            // Search text is the description rendered to inline HTML and then to plain text, so
            // markup does not show in results. It is cut to 180 characters.
            Search.Add(new SearchEntry { Title = type, Url = "/reference/types#type-" + Html.Slug(type), Section = "Types", Kind = "type", Text = Shorten(Html.Text(Html.Inline(what)), 180) });
        }
        sb.Append("</tbody></table></div>");

        sb.Append("<h2 id=\"native\">Native types</h2><p>Values that are text underneath, checked and tidied when they are made: an <code>email</code> is lower-cased and must"
                  + " have an @, a <code>url</code> must have a scheme and host. Where the type is expected you can write the value without quotes"
                  + " (<code>timeout: 30s</code>, <code>country: GB</code>), and each has fields and methods of its own.</p>");
        page.Toc.Add((2, "native", "Native types"));
        md.Append("\n## Native types\n\n| Type | What it holds | Example | Options |\n| --- | --- | --- | --- |\n");
        sb.Append("<div class=\"table\"><table><thead><tr><th>Type</th><th>What it holds</th><th>Example</th><th>Options</th></tr></thead><tbody>");
        // Types with no package sort first, and each of the two groups is then sorted by ordinal
        // name. For example, a packageless type comes before any packaged one even if its name
        // sorts later.
        foreach (var type in KScript.Metadata.NativeTypes.All.OrderBy(t => t.Package is null ? 0 : 1).ThenBy(t => t.Name, StringComparer.Ordinal))
        {
            // The native types' own options, beyond the shared ones.
            var options = type.Options.Count == 0 ? string.Empty : string.Join(", ", type.Options.Select(o => $"<code>{Html.H(o)}</code>"));
            // The package name goes in a muted note beside the type, because a native type from a
            // package needs that package imported before it can be used.
            var pkg = type.Package is null ? string.Empty : " <span class=\"muted\">(" + Html.H(type.Package) + ")</span>";
            sb.Append($"<tr id=\"type-{Html.Slug(type.Name)}\"><td>{TypeLink(type.Name)}{pkg}</td><td>{Html.Inline(type.Description)}</td><td><code>{Html.H(type.Example)}</code></td><td>{options}</td></tr>");
            // The Markdown options cell is empty when the type has no options, because string.Join
            // over nothing yields an empty string.
            md.Append($"| `{type.Name}` | {type.Description} | `{type.Example}` | {string.Join(", ", type.Options.Select(o => "`" + o + "`"))} |\n");
            Search.Add(new SearchEntry { Title = type.Name, Url = "/reference/types#type-" + Html.Slug(type.Name), Section = "Types", Kind = "type", Text = Shorten(Html.Text(Html.Inline(type.Description)), 180) });
        }
        sb.Append("</tbody></table></div>");

        page.Body = sb.ToString();
        page.Markdown = md.ToString();
        // The finished page is registered only after its Body and Markdown are set.
        Add(page);
    }

    /// <summary>The error types the language ships, each with what it extends and its HTTP status.</summary>
    private void AddErrorTypesPage()
    {
        var sb = new StringBuilder();
        var md = new StringBuilder("# Error types\n\nThe errors KScript throws, and the ones to throw or extend yourself.\n\n| Error type | Extends | HTTP status | What it means |\n| --- | --- | --- | --- |\n");
        sb.Append("<h1>Error types</h1><p class=\"lead\">The errors KScript throws, and the ones to throw or extend yourself."
                  + " <code>catch NotFound</code> catches a <code>NotFound</code> and every type that extends it, and"
                  + " <code>catch Error</code> catches everything.</p>");
        sb.Append("<p>Declare your own with <code>error PersonNotFound extends NotFound { id: int }</code> and throw it with"
                  + " <code>throw PersonNotFound(id: 42)</code>. A type with an HTTP status answers with that status when a route"
                  + " doesn't catch it. More in <a href=\"/guide/language#errors\">The language</a>.</p>");
        var page = new DocPage { Path = "/reference/errors", Title = "Error types", NavTitle = "Error types", Section = "Reference", Description = "Every built-in error type, what it extends and its HTTP status." };
        sb.Append("<div class=\"table\"><table><thead><tr><th>Error type</th><th>Extends</th><th>HTTP status</th><th>What it means</th></tr></thead><tbody>");
        // ErrorTreeOrder lists each parent before its children, so the "Extends" link below always
        // points to a row that is already in this table.
        foreach (var e in ErrorTreeOrder())
        {
            var id = "error-" + Html.Slug(e.Name);
            // A root error has no parent, so its Extends cell is left empty rather than holding a
            // link.
            var extends = e.Parent is null ? string.Empty : $"<a href=\"#error-{Html.Slug(e.Parent.Name)}\"><code>{Html.H(e.Parent.Name)}</code></a>";
            sb.Append($"<tr id=\"{id}\"><td><code>{Html.H(e.Name)}</code></td><td>{extends}</td><td>{e.Status}</td><td>{Html.Inline(e.Description)}</td></tr>");
            md.Append($"| `{e.Name}` | {(e.Parent is null ? "" : $"`{e.Parent.Name}`")} | {e.Status} | {e.Description} |\n");
            // Unlike the types page, the search text here is the raw description, shortened
            // without first being rendered as inline markup.
            Search.Add(new SearchEntry { Title = e.Name, Url = "/reference/errors#" + id, Section = "Error types", Kind = "error", Text = Shorten(e.Description, 180) });
        }
        sb.Append("</tbody></table></div>");

        page.Body = sb.ToString();
        page.Markdown = md.ToString();
        Add(page);
    }

    /// <summary>The built-in error types in the order of their inheritance tree, each below its parent.</summary>
    internal static IEnumerable<ErrorType> ErrorTreeOrder()
    {
        // Distinct removes a type that appears under more than one key in the BuiltIn map, so each
        // type is listed once.
        var all = ErrorTypes.BuiltIn.Values.Distinct().ToList();
        // Parents are matched by reference, not by name. A type is reached only if its Parent is
        // the same instance as one already walked, or if it has no parent at all.
        IEnumerable<ErrorType> At(ErrorType? parent) => all.Where(t => ReferenceEquals(t.Parent, parent)).OrderBy(t => t.Name, StringComparer.Ordinal);
        var ordered = new List<ErrorType>();
        void Walk(ErrorType? parent)
        {
            // This is a depth-first, pre-order walk. With a root A whose children are C and B, the
            // order is A, B, B's subtree, C, C's subtree, because siblings are sorted by ordinal
            // name.
            foreach (var child in At(parent)) { ordered.Add(child); Walk(child); }
        }
        // The walk starts from null, so only types reachable from a parentless root appear in the
        // result.
        Walk(null);
        return ordered;
    }

    /// <summary>
    /// Each access reads the embedded resource and parses it again, so every caller gets its own
    /// JsonObject. The cast throws if the schema's root is not an object.
    /// </summary>
    internal static JsonObject SettingsSchema =>
        (JsonObject)JsonNode.Parse(ReadResource("KScript.Docs.Schemas.kscript.schema.json"))!;

    /// <summary>Every setting in the language's schema, including what a nested object expands to, each with its schema.</summary>
    internal static IEnumerable<(string Name, JsonObject Schema)> Settings()
    {
        var schema = SettingsSchema;
        // The walk starts at the schema root with an empty name prefix and a starting value of
        // zero.
        return SchemaProperties(schema, string.Empty, 0);
    }

    /// <summary>A setting's shape, as the schema states it: a $ref, the enum values, the type, or the alternatives.</summary>
    private static string SettingType(JsonObject schema)
    {
        // A $ref is reduced to its last path segment. A reference ending in "typeRules" shows as
        // "rules", and any other reference shows as "object".
        if (schema["$ref"] is JsonValue reference)
        {
            var name = reference.ToString().Split('/')[^1];
            return name == "typeRules" ? "rules" : "object";
        }
        if (schema["enum"] is JsonArray values)
        {
            // Enum values are written as JSON and then stripped of quotes, so ["a", 2] becomes "a
            // | 2". A JSON null element becomes the word "null".
            return string.Join(" | ", values.Select(v => v?.ToJsonString().Trim('"') ?? "null"));
        }
        if (schema["type"] is JsonArray types)
        {
            return string.Join(" | ", types.Select(t => t!.ToString()));
        }
        if (schema["type"] is JsonValue type)
        {
            var value = type.ToString();
            // JSON Schema's "integer" is shown as "number", so readers see one numeric type name.
            return value == "integer" ? "number" : value;
        }
        // anyOf is tried first. Only when it is absent is oneOf assigned to the same variable, so
        // both branches share the join below.
        if (schema["anyOf"] is JsonArray options || (schema["oneOf"] is JsonArray alternatives && (options = alternatives) is not null))
        {
            // Each alternative is described recursively. Empty results and repeats are dropped, so
            // anyOf [string, string, {}] gives just "string".
            return string.Join(" | ", options.OfType<JsonObject>().Select(SettingType).Where(t => t.Length > 0).Distinct());
        }
        // A schema with none of these keys gets an empty type cell.
        return string.Empty;
    }

    /// <summary>
    /// Builds one table per settings group. The group is the name up to its last dot, so
    /// "serve.port" goes under "serve" and undotted names go under "Project".
    /// </summary>
    private void AddSettingsPage()
    {
        var sb = new StringBuilder();
        var md = new StringBuilder("# kscript.json settings\n\nEvery setting a project's kscript.json can have.\n");
        sb.Append("<h1>kscript.json settings</h1><p class=\"lead\">Every setting a project's <code>kscript.json</code> can have."
                  + " The editor checks the file against the same list, so it completes and explains each one as you type.</p>");
        sb.Append("<p>A dotted name is a setting inside another: <code>serve.port</code> is <code>{ \"serve\": { \"port\":"
                  + " 8080 } }</code>. More in <a href=\"/guide/projects\">Projects and kscript.json</a>.</p>");

        var page = new DocPage { Path = "/reference/settings", Title = "kscript.json settings", NavTitle = "kscript.json settings", Section = "Reference", Description = "Every setting in kscript.json, what it does and its default." };
        var settings = Settings().ToList();
        // The top-level settings first, then the groups - the schema lists them by where it found them.
        foreach (var group in settings.GroupBy(s => s.Name.Contains('.') ? s.Name[..s.Name.LastIndexOf('.')] : string.Empty).OrderBy(g => g.Key.Length == 0 ? 0 : 1))
        {
            var heading = group.Key.Length == 0 ? "Project" : group.Key;
            // Group headings get a "-section" suffix. Without it, the heading for "serve" would
            // share the id "setting-serve" with the row of the setting "serve" itself.
            var anchor = "setting-" + (group.Key.Length == 0 ? "project" : Html.Slug(group.Key) + "-section");
            sb.Append(group.Key.Length == 0 ? $"<h2 id=\"{anchor}\">Project</h2>" : $"<h2 id=\"{anchor}\"><code>{Html.H(group.Key)}</code></h2>");
            page.Toc.Add((2, anchor, heading));
            md.Append($"\n## {heading}\n\n| Setting | Type | Default | What it does |\n| --- | --- | --- | --- |\n");
            sb.Append("<div class=\"table\"><table class=\"params settings\"><thead><tr><th>Setting</th><th>Type</th><th>Default</th><th>What it does</th></tr></thead><tbody>");
            foreach (var (name, schema) in group)
            {
                // Row ids replace dots with hyphens before slugging, so "serve.port" becomes
                // "setting-serve-port". The index builds the same id.
                var id = "setting-" + Html.Slug(name.Replace('.', '-'));
                // The " | " separators from SettingType read as " or " in this table, so "string |
                // null" shows as "string or null".
                var type = SettingType(schema).Replace(" | ", " or ");
                // The default is written as JSON, so a string default keeps its quotes and a
                // number such as 8080 appears bare. A missing default leaves the cell empty.
                var @default = schema["default"]?.ToJsonString() ?? string.Empty;
                var description = schema["description"]?.GetValue<string>() ?? string.Empty;
                sb.Append($"<tr id=\"{id}\"><td><code>{Html.H(name)}</code></td><td data-label=\"Type\"><span class=\"type\">{Html.H(type)}</span></td><td data-label=\"Default\">{(@default.Length > 0 ? "<code>" + Html.H(@default) + "</code>" : string.Empty)}</td><td>{Html.Inline(description)}</td></tr>");
                md.Append($"| `{name}` | {type} | {(@default.Length > 0 ? "`" + @default + "`" : "")} | {description} |\n");
                Search.Add(new SearchEntry { Title = name, Url = "/reference/settings#" + id, Section = "kscript.json", Kind = "setting", Text = Shorten(description, 180) });
            }
            sb.Append("</tbody></table></div>");
        }

        page.Body = sb.ToString();
        page.Markdown = md.ToString();
        Add(page);
    }

    /// <summary>Everything the docs describe, as one list: what the A to Z page shows. Built from the catalog and the
    /// settings schema.</summary>
    internal IEnumerable<IndexEntry> IndexEntries()
    {
        foreach (var package in PackageNames)
        {
            // Packages come first, one entry each, described from the catalog's package map and
            // linked to the package's own page.
            yield return new IndexEntry(package, "package", PackageSlug(package), Catalog.Packages[package]);
        }
        // Planned elements are skipped here and in the command loop below, so the index lists only
        // what exists.
        foreach (var element in Catalog.Elements.Where(e => !e.Planned))
        {
            var url = PackageSlug(element.Package) + "#" + ElementAnchor(element);
            var written = element.Package == "KScript.Core" ? "statement" : "statement in " + element.Package;
            // An element with a known code form is shown under its own name along with that form.
            // Any other element is shown under its code name.
            yield return CodeForms.TryGetValue(element.Name, out var form)
                ? new IndexEntry(element.Name, written + ", written " + form, url, element.Description)
                : new IndexEntry(CodeName(element), written, url, element.Description);
            // Only declaration elements list their options. The name and description attributes
            // are left out, and so are model options that ModelMixins counts as retired.
            if (DeclarationElements.Contains(element.Name))
            {
                // A model's options live on the Models page.
                foreach (var option in element.Attributes.Where(a => a.Name is not ("name" or "description") && (element.Name != "model" || !ModelMixins.IsRetiredOption(a.Name))))
                {
                    // Model options link to their row on the Models page. Other options link to
                    // the element's own anchor.
                    yield return new IndexEntry(option.Name, "option of " + CodeName(element), element.Name == "model" ? "/reference/models#option-" + Html.Slug(option.Name) : url, option.Description);
                }
            }
        }
        // What a package declares is listed on the Models page.
        foreach (var p in PackageDeclarations())
        {
            yield return new IndexEntry(p.Name, p.What + " in " + p.Package, "/reference/models#" + p.Anchor, Summary(p.Element));
        }
        // The directive, editor and environment entries come from their own builders and pass
        // through unchanged.
        foreach (var entry in DirectiveIndexEntries().Concat(EditorIndexEntries()).Concat(EnvironmentIndexEntries()))
        {
            yield return entry;
        }
        foreach (var command in Catalog.Commands.Where(c => !c.Planned))
        {
            yield return new IndexEntry("@" + command.Name, "command in " + command.Package, PackageSlug(command.Package) + "#" + CommandAnchor(command), command.Description);
        }
        foreach (var type in MethodTypes)
        {
            // Only methods whose receiver is this exact type are listed, so a method shared across
            // types appears once, under the type that declares it.
            foreach (var method in ReferenceMethods(type).Where(m => m.ReceiverType == type))
            {
                yield return new IndexEntry("->" + method.Name, "method of " + type, TypeSlug(type) + "#" + MethodAnchor(method), method.Description);
            }
        }
        foreach (var variable in Catalog.BuiltInVariables)
        {
            yield return new IndexEntry("$" + variable.Key, "variable", "/reference/variables#var-" + Html.Slug(variable.Key), variable.Value.Description);
        }
        foreach (var type in Values.DeclarableTypes)
        {
            // A type's description comes from the native metadata when there is one. Otherwise it
            // falls back to the basic-type text, which is empty when neither exists.
            yield return new IndexEntry(type, "type", "/reference/types#type-" + Html.Slug(type), NativeTypes.Get(type)?.Description ?? BasicTypeDescription(type));
        }
        foreach (var error in ErrorTreeOrder())
        {
            yield return new IndexEntry(error.Name, "error type", "/reference/errors#error-" + Html.Slug(error.Name), error.Description);
        }
        foreach (var (name, schema) in Settings())
        {
            // This link must match the row id built in AddSettingsPage: dots become hyphens before
            // slugging.
            yield return new IndexEntry(name, "kscript.json setting", "/reference/settings#setting-" + Html.Slug(name.Replace('.', '-')), schema["description"]?.GetValue<string>() ?? string.Empty);
        }
        foreach (var command in CliReference.Commands)
        {
            // Two command-line commands are named by how they are typed: "run" becomes "kscript
            // <script>" and "version" becomes "kscript --version". Every other command is
            // "kscript" plus its name.
            yield return new IndexEntry(command.Name == "run" ? "kscript <script>" : command.Name == "version" ? "kscript --version" : "kscript " + command.Name, "command line", "/cli#cli-" + command.Name, command.Summary);
        }
    }

    /// <summary>The name without its punctuation, for alphabetical order.</summary>
    private static string SortKey(string name) => (name.StartsWith("kscript ", StringComparison.Ordinal) ? name[8..] : name).TrimStart('@', '$', '-', '>', '<', '.').ToLowerInvariant();

    /// <summary>
    /// Builds the A to Z page. Entries are sorted ordinally by SortKey, and ties such as a type and
    /// an error with the same name are ordered by Kind.
    /// </summary>
    private void AddIndexPage()
    {
        var entries = IndexEntries().OrderBy(e => SortKey(e.Name), StringComparer.Ordinal).ThenBy(e => e.Kind, StringComparer.Ordinal).ToList();
        var sb = new StringBuilder();
        var md = new StringBuilder("# A to Z\n\nEverything built into KScript, in one list.\n");
        sb.Append("<h1>A to Z</h1><p class=\"lead\">Everything built into KScript in one list: statements and their options, commands, methods,"
                  + " variables, types, error types, kscript.json settings and command line commands. Use your browser's find, or the search box,"
                  + " to look one up.</p>");
        var page = new DocPage { Path = "/reference/index", Title = "A to Z", NavTitle = "A to Z", Section = "Reference", Description = "Every built-in name in one list, from ->abs to zip." };
        // Entries are grouped by the first letter of their sort key, upper-cased. A key that
        // starts with a non-letter, or is empty (FirstOrDefault gives '\0'), goes in the '#'
        // group.
        var letters = entries.GroupBy(e => char.IsLetter(SortKey(e.Name).FirstOrDefault()) ? char.ToUpperInvariant(SortKey(e.Name)[0]) : '#').ToList();
        // GroupBy keeps the order in which each key first appears in the sorted list. So the
        // letter bar follows the ordinal sort, and '#' falls where its first entry sorts.
        sb.Append("<p class=\"letters\">").Append(string.Join(" ", letters.Select(g => $"<a href=\"#az-{(g.Key == '#' ? "other" : g.Key.ToString().ToLowerInvariant())}\">{g.Key}</a>"))).Append("</p>");
        foreach (var group in letters)
        {
            // The '#' group gets the anchor "az-other", and letters get "az-" plus the lower-case
            // letter, matching the links in the letter bar.
            var anchor = "az-" + (group.Key == '#' ? "other" : group.Key.ToString().ToLowerInvariant());
            sb.Append($"<h2 id=\"{anchor}\">{group.Key}</h2>");
            page.Toc.Add((2, anchor, group.Key.ToString()));
            md.Append($"\n## {group.Key}\n\n");
            sb.Append("<div class=\"table\"><table class=\"index\"><tbody>");
            foreach (var entry in group)
            {
                // A dot is where the name may wrap, like a URL, rather than mid-word.
                var word = Html.H(entry.Name).Replace(".", ".<wbr>", StringComparison.Ordinal);
                sb.Append($"<tr><td><a href=\"{Html.H(entry.Url)}\"><code>{word}</code></a></td>"
                          + $"<td class=\"muted\">{Html.H(entry.Kind)}</td><td>{Html.H(Shorten(Html.Text(Html.Inline(entry.Description)), 110))}</td></tr>");
                // The Markdown list shortens the raw description without rendering it, so inline
                // markup stays as written.
                md.Append($"- [`{entry.Name}`]({entry.Url}) ({entry.Kind}): {Shorten(entry.Description, 110)}\n");
            }
            sb.Append("</tbody></table></div>");
        }
        page.Body = sb.ToString();
        page.Markdown = md.ToString();
        Add(page);
    }

    /// <summary>
    /// A routes script written out for serving exported pages. Its page function maps a path to
    /// "_pages/&lt;path&gt;.html" after trimming trailing slashes, and the root path uses the
    /// default "index".
    /// </summary>
    public const string RoutesFile =
        "<KScript.Routes>\r\n" +
        "  <import package=\"KScript.IO\" />\r\n" +
        "\r\n" +
        "  <!-- Every page is a rendered file in _pages. The folder starts with _, so it is never served on its own. -->\r\n" +
        "  <fn name=\"page\" params=\"path = 'index'\">\r\n" +
        "    <let name=\"file\" value=\"'_pages/' + $path->trim('/', end) + '.html'\" />\r\n" +
        "    <if test=\"not @is_file($file)\">\r\n" +
        "      <return value=\"@response(@read_text('_pages/404.html'), status: 404)\" />\r\n" +
        "    </if>\r\n" +
        "    <return value=\"@read_text($file)\" />\r\n" +
        "  </fn>\r\n" +
        "\r\n" +
        "  <Get path=\"/\" to=\"page\" />\r\n" +
        "  <!-- Paths with a dot are files (assets/docs.css), which kscript serve sends as they are. -->\r\n" +
        "  <Get path=\"/{path*}\" to=\"page\" where=\"path: '[A-Za-z0-9/_-]+'\" />\r\n" +
        "</KScript.Routes>\r\n";
    /// <summary>
    /// The path of the search script, relative to the site root.
    /// </summary>
    public const string SearchScript = "assets/search.js";

    /// <summary>
    /// The CSS class name that identifies example placeholders in rendered pages.
    /// </summary>
    public const string ExamplePlaceholderClass = "kscript-try";

    internal const string DirectivesPath = "/reference/directives";
    internal const string EditorPath = "/reference/editor";
    internal const string EnvironmentPath = "/reference/environment";
    /// <summary>
    /// Tells readers of an exported copy that its examples cannot run there, and names the command
    /// that opens the runnable version.
    /// </summary>
    internal const string ExportedTryItIntro = "<p>This copy of the docs was written by <code>kscript docs --export-to</code>, so its examples can "
                                              + "be read and copied but not run. Run <code>kscript docs</code> to edit and run them in your browser. Switch between "
                                              + "XML and <code>.kscript</code> to see the same script in both formats.</p>";
    /// <summary>
    /// A sample script in XML form. The people are sorted by age, so it prints "Sam is 35" before
    /// "Joan is 82", after "Hello, World!".
    /// </summary>
    internal const string HelloExample =
        "<let name=\"name\" value=\"'World'\" />\n" +
        "<echo>Hello, $name!</echo>\n\n" +
        "<let name=\"people\" value=\"[{ name: 'Joan', age: 82 }, { name: 'Sam', age: 35 }]\" />\n" +
        "<for each=\"p\" in=\"$people->sort(by: fn(p) => $p.age)\">\n" +
        "  <echo>{ $p.name } is { $p.age }</echo>\n" +
        "</for>\n";
    internal const string ModelsPath = "/reference/models";
    public const string ProjectPath = "/project";
    public const string ProjectSection = "Your project";
    /// <summary>
    /// Tells readers how to run examples themselves with kscript, or by opening the docs with
    /// kscript docs.
    /// </summary>
    internal const string PublishedTryItIntro = "<p>Switch between XML and <code>.kscript</code> to see the same script in both formats. "
                                                + "To run an example, save it to a file and run it with <code>kscript</code>, or open these docs with <code>kscript docs</code>, where every example has a <em>Run</em> button.</p>";

    /// <summary>
    /// Starts with a space so it can be appended straight after a name.
    /// </summary>
    private const string DeprecatedBadge = " <span class=\"badge deprecated-badge\">deprecated</span>";

    /// <summary>
    /// Describes runnable examples: each runs in a sandbox with an empty folder, no network and a
    /// time limit.
    /// </summary>
    internal const string TryItIntro = "<p>Every example marked <em>Run</em> can be edited and run right here. It runs on your computer, in a "
                                       + "sandbox: its own empty folder, no network, and a time limit. Switch between XML and <code>.kscript</code> to see the "
                                       + "same script in both formats.</p>";
}

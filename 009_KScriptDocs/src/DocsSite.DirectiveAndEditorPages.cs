/*
 * Builds three reference pages of the docs site: the live-page directives, the VS Code extension's
 * commands and settings, and the environment variables. Each builder writes an HTML body and a
 * Markdown copy side by side, adds table-of-contents entries to its DocPage, adds search entries
 * through Search.Add, and registers the page with Add. The IndexEntry methods produce the same
 * rows again for the shared search box, building their URLs with the same anchor rules as the
 * pages, so the two must change together. Export and ExportPage then turn every registered page
 * into a static .html copy with relinked addresses.
 */
using System.Text;
using System.Text.Json.Nodes;
using KScript.Metadata;
using KScript.Pages;
using KScript.Runtime;
using KScript.Syntax.Markup;

namespace KScript.Docs
{
    /// <summary>
    /// The KScript documentation site.
    /// </summary>
    public sealed partial class DocsSite
    {
        // Every directive a live page or component can give a tag: the page's full reference, in one
        // place (how they work is in Components): every @ directive a tag takes, what is in its brackets,
        // the handler shorthands and modifiers with the fields of $event, and @bind's options.
        private void AddDirectivesPage()
        {
            // The HTML and Markdown builders are filled step by step in parallel, so every
            // heading, table or example added to one must also be added to the other.
            StringBuilder body = new();
            StringBuilder markdown = new("# Page directives and handlers\n\nEvery @ directive a tag takes in a live page or component, every handler shorthand and modifier, every @bind option and every field of $event.\n");
            body.Append("<h1>Page directives and handlers</h1><p class=\"lead\">Every <code>@</code> directive a tag takes in a live page or component, such as <code>@on-click</code>, <code>@bind</code> and <code>@live-cloak</code>, with the shorthands and modifiers a handler takes and the fields of <code>$event</code>. How live pages work is in <a href=\"/guide/components\">Components</a>.</p>");
            // The page exists before any section is written because Section and the retired table
            // add their headings to page.Toc as they go; Body and Markdown are set only at the
            // end.
            DocPage page = new()
            {
                Path = DirectivesPath, Title = "Page directives and handlers", NavTitle = "Page directives", Section = "Reference",
                Description = "Every @ directive for live pages and components (@on-click, @bind, @live-cloak, ...), handler shorthands, modifiers and $event fields."
            };
            body.Append("<p>A directive goes on the opening tag. It takes what is in its brackets: statements for a handler, a field and options for <code>@bind</code>, or nothing for a flag such as <code>@live-loading</code>.</p>");
            // The example is written twice, through Html.Code here and as a fenced Markdown block
            // below, so any change to it must be made in both strings.
            body.Append(Html.Code("<input @bind($query, debounce: 300ms) @on-keydown(reset: $query, key: escape)>\n<button @on-click(delete: $note, confirm: 'Delete this note?', emit: 'notes-changed')>Delete</button>\n<p @live-loading>Saving...</p>", "html"));
            markdown.Append("\n```html\n<input @bind($query, debounce: 300ms) @on-keydown(reset: $query, key: escape)>\n<button @on-click(delete: $note, confirm: 'Delete this note?', emit: 'notes-changed')>Delete</button>\n<p @live-loading>Saving...</p>\n```\n");

            // The handlers and the other directives, then the handler shorthands and modifiers and what
            // @bind accepts, which come out of KScript.Syntax.
            Section(body, markdown, page, "handlers", "Handlers",
                "A handler runs KScript on the server when its event happens in the browser. It holds statements, a function to call, or the shorthands below.", "Handler", "What it does",
                Handlers.Select(a => (DirectiveAnchor(a), DirectiveName(a), a.Description)), "handler");
            // Handlers and other directives both take their anchors from DirectiveAnchor and their
            // names from DirectiveName, the same calls DirectiveIndexEntries uses, so a search
            // result lands on the row built here.
            Section(body, markdown, page, "directives", "Other directives",
                "Directives that bind controls, show and hide tags, give feedback while an action runs, and hand parts of the page to the browser.", "Directive", "What it does",
                OtherDirectives.Select(a => (DirectiveAnchor(a), DirectiveName(a), a.Description)), "directive");
            // Anchors are "shorthand-" plus the slug of the name, matching "#shorthand-" in
            // DirectiveIndexEntries; a shorthand with a Companion shows both names, for example a
            // name a with companion b becomes "a:, b:", otherwise just "a:".
            Section(body, markdown, page, "shorthands", "Handler shorthands",
                "A handler can name what it does instead of spelling out the statement: <code>@on-click(toggle: $open)</code> is <code>@on-click(open = not $open)</code>. Several run left to right in one handler.", "Shorthand", "What it does",
                KScript.Syntax.Markup.HandlerShorthands.Actions.Select(a => ("shorthand-" + Html.Slug(a.Name), a.Companion == null ? $"{a.Name}:" : $"{a.Name}:, {a.Companion}:", a.Description)), "handler shorthand");
            // The row shows the modifier as it is Written, but its anchor comes from its Name, as
            // in the "#modifier-" URL built by DirectiveIndexEntries.
            Section(body, markdown, page, "modifiers", "Handler modifiers",
                "Modifiers go with a handler's shorthands and change when or how they run. The browser applies them before it sends anything: <code>@on-keydown(save: $note, key: [ctrl, s], prevent)</code>.", "Modifier", "What it does",
                KScript.Syntax.Markup.HandlerShorthands.Modifiers.Select(m => ("modifier-" + Html.Slug(m.Name), m.Written, m.Description)), "handler modifier");
            // Rows are anchored "bind-" plus the option's slug, the same form
            // DirectiveIndexEntries links to; the shown text is the Written form.
            Section(body, markdown, page, "bind", "@bind options",
                "Options go after the field: <code>@bind($title, on: blur, trim)</code>.", "Option", "What it does",
                BindDirective.Options.Select(o => ("bind-" + Html.Slug(o.Name), o.Written, o.Description)), "option of @bind");

            // $event: the browser event every page handler runs for, and the fields each kind of event
            // adds, from KScript.Pages.EventFields.
            Section(body, markdown, page, "event", "$event",
                "Inside a handler, <code>$event</code> is the browser event it runs for. Every handler gets these fields.", "Field", "What it holds",
                EventFields.Common.Select(f => ("event-" + Html.Slug(f.Name), "$event." + f.Name, "`" + f.Type + "`. " + f.Description)), null);
            // The $event section above passes a null kind, so its fields get no search entries.
            // Each handler with extra fields then gets its own heading-less table, in ordinal
            // order so the page is the same on every build, also with a null kind and no TOC
            // entry.
            foreach (string handler in EventFields.HandlersWithExtraFields.OrderBy(h => h, StringComparer.Ordinal))
            {
                // Fields already in EventFields.Common are filtered out, so a common field is
                // listed once in the first table and each handler's table holds only what that
                // handler adds.
                List<EventFields.Field> extra = EventFields.ForPage(handler).Where(f => !EventFields.Common.Contains(f)).ToList();
                body.Append($"<p>In <code>@{Html.H(handler)}</code>, <code>$event</code> also has:</p>");
                markdown.Append($"\nIn `@{handler}`, `$event` also has:\n");
                // Row ids combine handler and field, "event-" + handler slug + "-" + field slug,
                // which keeps them apart from the common rows anchored "event-" + field slug.
                Table(body, markdown, "Field", "What it holds", extra.Select(f => ("event-" + Html.Slug(handler) + "-" + Html.Slug(f.Name), "$event." + f.Name, "`" + f.Type + "`. " + f.Description)), null);
            }

            // Spellings that left the format, with what to write instead.
            body.Append("<h2 id=\"retired\">Retired spellings</h2><p>These were replaced by a shorthand or an option. They are errors now, with a quick fix in the editor.</p>");
            // This heading does not go through Section, so its TOC entry is added by hand; the id
            // "retired" must match the h2 id written just above.
            page.Toc.Add((2, "retired", "Retired spellings"));
            markdown.Append("\n## Retired spellings\n\nThese were replaced by a shorthand or an option. They are errors now, with a quick fix in the editor.\n");
            // Retired maps each old spelling to what replaces it; sorting the keys ordinally fixes
            // the row order, and the null kind keeps retired spellings out of search.
            Table(body, markdown, "Was", "Write instead",
                LiveAttributes.Retired.OrderBy(r => r.Key, StringComparer.Ordinal).Select(r => ("retired-" + Html.Slug(r.Key), r.Key, r.Value)), null);

            // The builders are only turned into strings once every section is written, and Add
            // registers the finished page.
            page.Body = body.ToString();
            page.Markdown = markdown.ToString();
            Add(page);
        }

        /// <summary>
        /// Writes one titled section: an h2 carrying the id, the intro paragraph, a level-2 TOC
        /// entry with that same id, the Markdown heading, then the rows through Table.
        /// </summary>
        private void Section(StringBuilder sb, StringBuilder md, DocPage page,
            string id, string heading, string intro, string first, string second,
            IEnumerable<(string id, string first, string second)> rows, string kind)
        {
            // The intro goes into the HTML as is, because intros carry markup such as code tags.
            sb.Append($"<h2 id=\"{id}\">{Html.H(heading)}</h2><p>{intro}</p>");
            page.Toc.Add((2, id, heading));
            // The Markdown copy passes the intro through Html.Text instead, since it holds the
            // same HTML tags that the HTML copy keeps.
            md.Append($"\n## {heading}\n\n{Html.Text(intro)}\n");
            Table(sb, md, first, second, rows, kind);
        }

        /// <summary>
        /// A table where every row keeps its own id, so a reader can link to one directive or handler
        /// (its anchor on the page). A kind also adds every row to the search box.
        /// </summary>
        private void Table(StringBuilder sb, StringBuilder md, string first, string second, IEnumerable<(string id, string first, string second)> rows, string kind)
        {
            // The column headings are written unchanged into both the Markdown header row and the
            // HTML thead.
            md.Append($"\n| {first} | {second} |\n| --- | --- |\n");
            sb.Append($"<div class=\"table\"><table><thead><tr><th>{first}</th><th>{second}</th></tr></thead><tbody>");
            // Each row's id becomes the tr id, so DirectivesPath + "#" + id opens the page at that
            // row.
            foreach ((string id, string name, string description) in rows)
            {
                sb.Append($"<tr id=\"{id}\"><td><code>{Html.H(name)}</code></td><td>{Html.Inline(description)}</td></tr>");
                // In Markdown the name goes in backticks and the description is copied as written,
                // while the HTML side passes it through Html.Inline.
                md.Append($"| `{name}` | {description} |\n");
                // A null kind keeps a table out of search entirely; any other kind becomes the
                // entry's Kind. The URL always starts with DirectivesPath, so Table's search
                // entries only make sense for rows on the directives page.
                if (kind is not null)
                {
                    // The search text is the description rendered through Html.Inline, reduced
                    // with Html.Text and cut by Shorten to 180.
                    Search.Add(new SearchEntry
                    {
                        Title = name,
                        CodeTitle = name,
                        Url = DirectivesPath + "#" + id,
                        Section = "Page directives",
                        Kind = kind,
                        Text = Shorten(Html.Text(Html.Inline(description)), 180)
                    });
                }
            }
            sb.Append("</tbody></table></div>");
        }

        // What the search box knows about the directives page beyond its own headings: each directive, the
        // same rows the page builds from the live-page tables.
        internal IEnumerable<IndexEntry> DirectiveIndexEntries()
        {
            // The kind is chosen from the name's prefix: "on-click" starts with "on-" and is a
            // "page handler", while "bind" is a "page directive"; the comparison is ordinal, so
            // case counts.
            foreach (AttributeInfo directive in LiveAttributes.All)
            {
                yield return new IndexEntry(DirectiveName(directive), directive.Name.StartsWith("on-", StringComparison.Ordinal) ? "page handler" : "page directive", DirectivesPath + "#" + DirectiveAnchor(directive), directive.Description);
            }
            foreach (KScript.Syntax.Markup.HandlerShorthands.Action action in KScript.Syntax.Markup.HandlerShorthands.Actions)
            {
                // The URL is built the same way as the row anchor in the shorthands section,
                // "#shorthand-" plus the slug of the name.
                yield return new IndexEntry(action.Name + ":", "handler shorthand", DirectivesPath + "#shorthand-" + Html.Slug(action.Name), action.Description);
            }
            foreach (KScript.Syntax.Markup.HandlerShorthands.Modifier modifier in KScript.Syntax.Markup.HandlerShorthands.Modifiers)
            {
                // Linked by Name and shown by Written, the same split the modifiers table uses.
                yield return new IndexEntry(modifier.Written, "handler modifier", DirectivesPath + "#modifier-" + Html.Slug(modifier.Name), modifier.Description);
            }
            foreach (KScript.Syntax.Markup.BindDirective.Option option in KScript.Syntax.Markup.BindDirective.Options)
            {
                // The "#bind-" prefix matches the row ids of the @bind options table.
                yield return new IndexEntry(option.Written, "option of @bind", DirectivesPath + "#bind-" + Html.Slug(option.Name), option.Description);
            }
            // $event gets one entry pointing at the "#event" heading; its individual fields are
            // not given entries here.
            yield return new IndexEntry("$event", "variable in page handlers", DirectivesPath + "#event", "The browser event a handler runs for, with its fields.");
        }

        /// <summary>
        /// The VS Code extension's package.json, where its commands (with their keys) and settings are
        /// written.
        /// </summary>
        internal static JsonObject ExtensionManifest => (JsonObject)JsonNode.Parse(ReadResource("KScript.Docs.Schemas.package.json"))!;

        /// <summary>
        /// The package's commands, as the Command Palette shows them: a command is listed unless a
        /// command palette entry says when="false".
        /// </summary>
        internal static IEnumerable<JsonObject> PaletteCommands(JsonObject manifest)
        {
            // When contributes, menus or commandPalette is missing the menu is empty, so nothing
            // is hidden and every command is listed.
            JsonArray menu = manifest["contributes"]?["menus"]?["commandPalette"]?.AsArray() ?? [];
            // Only a menu entry whose when is exactly the string "false" hides a command; an entry
            // with any other condition, such as "editorLangId == kscript", leaves it listed.
            HashSet<string> hidden = [.. menu.OfType<JsonObject>().Where(m => (string?)m["when"] == "false").Select(m => (string?)m["command"]!)];
            // The commands keep their manifest order, which becomes the row order of the Commands
            // table.
            return manifest["contributes"]!["commands"]!.AsArray().OfType<JsonObject>().Where(c => !hidden.Contains((string?)c["command"]!));
        }

        private void AddEditorPage()
        {
            // The manifest is read once here and its contributes object reused for keybindings,
            // commands and settings.
            JsonObject manifest = ExtensionManifest;
            JsonObject contrib = (JsonObject)manifest["contributes"]!;
            StringBuilder body = new();
            StringBuilder markdown = new("# VS Code commands and settings\n\nEvery command and setting of the KScript extension for VS Code.\n");
            body.Append("<h1>VS Code commands and settings</h1><p class=\"lead\">Every command and setting of the KScript extension for VS Code. Install it with <code>kscript ide install</code>. Everything the editor does as you type, such as completion and quick fixes, comes from the language server in <code>kscript</code>, so other editors get it too: see <a href=\"/guide/install#editor-support\">Editor support</a>.</p>");
            DocPage page = new()
            {
                Path = EditorPath,
                Title = "VS Code commands and settings",
                NavTitle = "VS Code",
                Section = "Reference",
                Description = "Every command and setting of the KScript extension for VS Code, with their keys and defaults."
            };
            // Maps a command id to the text shown in its Key column; a manifest without
            // keybindings leaves this empty and every Key cell blank.
            Dictionary<string, string> keys = [];
            foreach (JsonObject key in (contrib["keybindings"]?.AsArray() ?? []).OfType<JsonObject>())
            {
                // A command with several keybindings lists them all, joined with ", " in manifest
                // order, each key passed through KeyCombo.
                keys[(string?)key["command"]!] = keys.TryGetValue((string?)key["command"]!, out string? so_far)
                    ? so_far + ", " + KeyCombo((string?)key["key"]!)
                    : KeyCombo((string?)key["key"]!);
            }

            // Commands: the same list as the Command Palette, with the key from the manifest and the
            // sentence from CommandDescriptions.
            body.Append("<h2 id=\"commands\">Commands</h2><p>Run these from the Command Palette (<code>Ctrl+Shift+P</code>, or <code>Cmd+Shift+P</code> on macOS). In a workspace with several folders, the project commands use the folder of the file you have open, and save its changed files first.</p>");
            page.Toc.Add((2, "commands", "Commands"));
            markdown.Append("\n## Commands\n\nRun these from the Command Palette.\n\n| Command | Key | What it does |\n| --- | --- | --- |\n");
            body.Append("<div class=\"table\"><table><thead><tr><th>Command</th><th>Key</th><th>What it does</th></tr></thead><tbody>");
            // Rows come from PaletteCommands, so a command hidden from the Command Palette is left
            // off this page too.
            foreach (JsonObject item in PaletteCommands(manifest))
            {
                string id = (string)item["command"]!;
                // A command without a category is shown under "KScript": a title "Restart" with no
                // category becomes "KScript: Restart".
                string title = ((string?)item["category"] ?? "KScript") + ": " + (string?)item["title"];
                // A command with no keybinding gets an empty string, and the HTML cell then holds
                // no kbd element.
                string key = keys.GetValueOrDefault(id, string.Empty);
                // A command missing from CommandDescriptions still gets a row and a search entry,
                // with an empty description.
                string description = CommandDescriptions.GetValueOrDefault(id, string.Empty);
                // Dots in the id become dashes before slugging, so an id "kscript.restart" is
                // anchored as "command-" plus the slug of "kscript-restart".
                string anchor = "command-" + Html.Slug(id.Replace('.', '-'));
                body.Append($"<tr id=\"{anchor}\"><td><strong>{Html.H(title)}</strong></td><td>{(key.Length > 0 ? "<kbd>" + Html.H(key) + "</kbd>" : string.Empty)}</td><td>{Html.Inline(description)}</td></tr>");
                markdown.Append($"| **{title}** | {key} | {description} |\n");
                // Commands get their search entries only here; EditorIndexEntries lists settings
                // alone.
                Search.Add(new SearchEntry
                {
                    Title = title,
                    Url = EditorPath + "#" + anchor,
                    Section = "VS Code",
                    Kind = "editor command",
                    Text = Shorten(Html.Text(Html.Inline(description)), 180)
                });
            }
            body.Append("</tbody></table></div>");

            // Settings, from the extension's configuration block.
            body.Append("<h2 id=\"settings\">Settings</h2><p>Change these in VS Code's settings (<code>Ctrl+,</code>), or in <code>.vscode/settings.json</code> for one project. The lint and format rules a project uses are in <a href=\"/reference/settings\">kscript.json</a> instead, so everyone on the project gets the same ones.</p>");
            page.Toc.Add((2, "settings", "Settings"));
            markdown.Append("\n## Settings\n\n| Setting | Default | What it does |\n| --- | --- | --- |\n");
            body.Append("<div class=\"table\"><table><thead><tr><th>Setting</th><th>Default</th><th>What it does</th></tr></thead><tbody>");
            // Settings are listed in the order of configuration.properties in the manifest.
            foreach ((string name, JsonNode? raw) in (JsonObject)contrib["configuration"]!["properties"]!)
            {
                JsonNode setting = raw!;
                // markdownDescription wins over description, and a setting with neither gets an
                // empty description.
                string description = (string?)setting["markdownDescription"] ?? (string?)setting["description"] ?? string.Empty;
                if (setting["enum"] is JsonArray choices)
                {
                    JsonArray? notes = setting["enumDescriptions"]?.AsArray();
                    // An enum setting gets a sentence listing its choices in backticks; a choice
                    // with an enumDescriptions entry at the same index gets that note with its
                    // first letter lowered, and choices past the end of a shorter notes list
                    // appear bare.
                    description += " One of " + string.Join(", ", choices.Select((choice, index) => notes is not null && index < notes.Count ? $"`{choice}` ({LowerFirst((string)notes[index]!)})" : $"`{choice}`")) + ".";
                }
                JsonNode? fallback = setting["default"];
                // No default shows "none", an empty string "empty", any other string its text, and
                // other values their JSON text, so true shows "true" and an empty list "[]".
                string @default = fallback is null ? "none" : fallback is JsonValue value && value.TryGetValue<string>(out string? text) ? (text.Length == 0 ? "empty" : text) : fallback.ToJsonString();
                // The same rule as EditorIndexEntries, "setting-" plus the slug of the name with
                // dots turned to dashes, so search results land on this row.
                string anchor = "setting-" + Html.Slug(name.Replace('.', '-'));
                body.Append($"<tr id=\"{anchor}\"><td><code>{Html.H(name)}</code></td><td><code>{Html.H(@default)}</code></td><td>{Html.Inline(description)}</td></tr>");
                markdown.Append($"| `{name}` | `{@default}` | {description} |\n");
                Search.Add(new SearchEntry
                {
                    Title = name,
                    CodeTitle = name,
                    Url = EditorPath + "#" + anchor,
                    Section = "VS Code",
                    Kind = "editor setting",
                    Text = Shorten(Html.Text(Html.Inline(description)), 180)
                });
            }
            body.Append("</tbody></table></div>");
            page.Body = body.ToString();
            page.Markdown = markdown.ToString();
            Add(page);
        }

        // The extension's settings for the shared search box.
        internal IEnumerable<IndexEntry> EditorIndexEntries()
        {
            // Indexes settings only, reading a fresh manifest; a setting without either
            // description field passes null as the entry's text.
            JsonObject manifest = ExtensionManifest;
            foreach ((string name, JsonNode? raw) in (JsonObject)manifest["contributes"]!["configuration"]!["properties"]!)
            {
                JsonNode setting = raw!;
                yield return new IndexEntry(name, "VS Code setting", EditorPath + "#setting-" + Html.Slug(name.Replace('.', '-')), (string?)setting["markdownDescription"] ?? (string?)setting["description"]);
            }
        }

        /// <summary>
        /// The page's anchor for one variable, so search results and the pages pointing at a variable can
        /// link straight to its heading.
        /// </summary>
        internal static string EnvironmentAnchor(EnvironmentVariables.Variable v) => "env-" + Html.Slug(v.Name.ToLowerInvariant().Replace('_', '-'));

        /// <summary>
        /// The page is grouped by area, in the order of EnvironmentVariables.Areas, and within an
        /// area keeps the order of EnvironmentVariables.All.
        /// </summary>
        private void AddEnvironmentPage()
        {
            // The lead passes through Html.Inline on the HTML side and is written raw in Markdown,
            // as is the paragraph after it.
            StringBuilder body = new($"<h1>{"Environment variables"}</h1><p class=\"lead\">{Html.Inline("Every environment variable kscript reads. Most projects need none of them: settings belong in kscript.json and the config files. These are for what changes from one computer, container or run to the next, such as the environment a server runs in or where it keeps its data.")}</p>");
            StringBuilder markdown = new("# Environment variables\n\nEvery environment variable kscript reads. Most projects need none of them: settings belong in kscript.json and the config files. These are for what changes from one computer, container or run to the next, such as the environment a server runs in or where it keeps its data.\n");
            DocPage page = new()
            {
                Path = EnvironmentPath,
                Title = "Environment variables",
                NavTitle = "Environment variables",
                Section = "Reference",
                Description = "Every environment variable kscript reads: KSCRIPT_ENV, KSCRIPT_SECRET, KSCRIPT_STORAGE_ROOT and the rest, with defaults and examples."
            };
            body.Append($"<p>{Html.Inline("Set a variable for one command by putting it in front, or export it in your shell, CI settings or Dockerfile. Values from a project's `.env` files become environment variables too, unless one is already set.")}</p>")
                .Append(Html.Code("KSCRIPT_ENV=staging kscript serve\nexport KSCRIPT_STACK_TRACE=1", "sh"));
            markdown.Append("\nSet a variable for one command by putting it in front, or export it in your shell, CI settings or Dockerfile. Values from a project's `.env` files become environment variables too, unless one is already set.\n\n```sh\nKSCRIPT_ENV=staging kscript serve\nexport KSCRIPT_STACK_TRACE=1\n```\n");
            // A variable appears on the page only under an area listed in Areas, while
            // EnvironmentIndexEntries indexes every variable in All.
            foreach (string area in EnvironmentVariables.Areas)
            {
                string areaId = Html.Slug(area);
                body.Append($"<h2 id=\"{areaId}\">{Html.H(area)}</h2>");
                markdown.Append($"\n## {area}\n");
                // Each area is a level-2 TOC entry; its variables are added at level 3 beneath it.
                page.Toc.Add((2, areaId, area));
                foreach (EnvironmentVariables.Variable variable in EnvironmentVariables.All.Where(v => v.Area == area))
                {
                    string anchor = EnvironmentAnchor(variable);
                    // A variable with a Guide gets a Markdown link sentence whose text comes from
                    // GuideTitle; one without gets nothing appended.
                    string more = variable.Guide is null ? string.Empty : $" More in [{GuideTitle(variable.Guide)}]({variable.Guide}).";
                    // The description with its link, then the default as a "When it isn't set"
                    // sentence, both rendered through Html.Inline.
                    body.Append($"<h3 id=\"{anchor}\"><code>{Html.H(variable.Name)}</code></h3><p>{Html.Inline(variable.Description + more)}</p><p>{Html.Inline("When it isn't set: " + variable.Default + ".")}</p>");
                    body.Append(Html.Code(variable.Example, "sh"));
                    markdown.Append($"\n### `{variable.Name}`\n\n{variable.Description}{more}\n\nWhen it isn't set: {variable.Default}.\n\n```sh\n{variable.Example}\n```\n");
                    page.Toc.Add((3, anchor, variable.Name));
                    // The variable's search entry points at the same anchor
                    // EnvironmentIndexEntries uses.
                    Search.Add(new SearchEntry { Title = variable.Name, CodeTitle = variable.Name, Url = EnvironmentPath + "#" + anchor, Section = "Environment variables", Kind = "environment variable", Text = Shorten(Html.Text(Html.Inline(variable.Description)), 180) });
                }
            }
            page.Body = body.ToString();
            page.Markdown = markdown.ToString();
            Add(page);
        }

        // A guide's title in a link out of the environment variables page: the guide's nav title, "VS Code"
        // for the editor page, or else the path itself.
        private static string GuideTitle(string path)
        {
            // "/guide/" is seven characters, so "/guide/install" gives the slug "install"; any
            // other path gets no slug.
            string? slug = path.StartsWith("/guide/", StringComparison.Ordinal) ? path[7..] : null;
            // The nav title of the matching guide comes first, then "VS Code" for the editor page,
            // and the path itself is the last resort.
            string? title = Guides.FirstOrDefault(g => g.Slug == slug)?.NavTitle
                ?? (path == EditorPath ? "VS Code" : null);
            return title ?? path;
        }

        // The environment variables for the shared search box.
        internal IEnumerable<IndexEntry> EnvironmentIndexEntries() => EnvironmentVariables.All.Select(v => new IndexEntry(v.Name, "environment variable", EnvironmentPath + "#" + EnvironmentAnchor(v), v.Description));

        /// <summary>
        /// Writes every page as a .html file, plus the shared stylesheet, script and logo and the search
        /// script (so the export can be put anywhere static, with none of kscript behind it). Returns the
        /// number of pages written.
        /// </summary>
        public int Export(string folder)
        {
            // The target folder is created first, and each page is written to the relative file
            // PageFile gives, with '/' turned into the system's separator.
            Directory.CreateDirectory(folder);
            foreach (DocPage page in Pages)
            {
                string relative = PageFile(page.Path);
                string target = Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar));
                // Pages can sit in subfolders, so each page's own directory is created before its
                // file is written.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllText(target, ExportPage(page));
            }
            string assets = Path.Combine(folder, "assets");
            Directory.CreateDirectory(assets);
            // Each of the three shared assets is read through ReadAsset and written under the
            // "assets" folder.
            foreach (string name in new[] { "docs.css", "docs.js", "favicon.svg" })
            {
                File.WriteAllText(Path.Combine(assets, name), ReadAsset(name));
            }
            // The search script goes to the SearchScript path under the folder, its '/' separators
            // converted like the page paths.
            File.WriteAllText(Path.Combine(folder, SearchScript.Replace('/', Path.DirectorySeparatorChar)), ExportedSearchScript());
            // The count is of pages only; the assets and the search script are not included.
            return Pages.Count;
        }

        /// <summary>
        /// One page as a static file: the example boxes are replaced by placeholders, the playground
        /// buttons are removed, every link to the site points at its page's .html file under the copy's
        /// root, and the stylesheet that was set, if any, is linked.
        /// </summary>
        internal string ExportPage(DocPage page)
        {
            // Work is done on a string and later a copy of the page, so the registered DocPage
            // keeps its original body.
            string body = page.Body;

            // The playground has its own exported version.
            if (page.Path == "/playground") body = ExportedPlayground();

            // In a copy of the docs there is no kscript to run the examples, so the examples box says
            // so, in the published wording where the copy is published.
            if (page.Path == "/") body = body.Replace(TryItIntro, Published ? PublishedTryItIntro : ExportedTryItIntro);

            // Numbers the example boxes of one page in order, prefixed with the page's file name
            // with ".html" dropped and slashes turned to dashes, so a file "guide/install.html"
            // gives "guide-install-1", "guide-install-2" and so on.
            int number = 0;
            string slug = PageFile(page.Path).Replace(".html", string.Empty).Replace('/', '-');
            // Every TryBox match is swapped for a placeholder built from its first group, the
            // counter rising by one per match.
            body = TryBox.Replace(body, match => ExamplePlaceholder(match.Groups[1].Value, slug + "-" + (++number).ToString()));
            // The button is removed only where its markup matches this exact string, so any change
            // to the button's markup must be made here too.
            body = body.Replace("<button type=\"button\" class=\"link open-playground\" title=\"Edit and run this in the playground\">Open in playground</button>", string.Empty);
            // The copy carries the new body; Toc, TocCode and Topics are filled in separately
            // below because they are collections and not set in the initializer.
            DocPage copy = new()
            {
                Path = page.Path, Title = page.Title, Section = page.Section, Description = page.Description,
                NavTitle = page.NavTitle, Source = page.Source, ParentPath = page.ParentPath, Body = body
            };
            copy.Toc.AddRange(page.Toc);
            foreach ((string id, string source) in page.TocCode)
            {
                copy.TocCode[id] = source;
            }
            copy.Topics.AddRange(page.Topics);

            // The root is used twice: as the html element's data-root attribute and as the prefix
            // of every relinked site address.
            string root = RootFrom(page.Path);
            string rendered = Render(copy);
            // This insert relies on the rendered page containing "<html lang=\"en\"" exactly; if
            // it differs, no data-root is added.
            rendered = rendered.Replace("<html lang=\"en\"", "<html lang=\"en\" data-root=\"" + root + "\"");

            // Every address naming this site points at the copy's root instead, with ExportedUrl turning
            // it into its page's .html file.
            rendered = SiteLink.Replace(rendered, match => root + ExportedUrl(System.Net.WebUtility.HtmlDecode(match.Value)));

            // An extra stylesheet, only where one was set.
            if (!string.IsNullOrEmpty(Stylesheet))
            {
                // Inserted just before "</head>", after the site's own stylesheet links, with the
                // address passed through Html.H.
                rendered = rendered.Replace("</head>", "<link rel=\"stylesheet\" href=\"" + Html.H(Stylesheet) + "\"></head>");
            }

            // The result is the whole rendered document, which Export writes out unchanged.
            return rendered;
        }
    }
}

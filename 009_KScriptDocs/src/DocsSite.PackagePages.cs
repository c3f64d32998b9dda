/*
 * Builds the reference pages of the documentation site from catalog data: one page per package,
 * one per value type, and one listing every built-in variable. Each page is assembled as HTML in a
 * StringBuilder, its table of contents is filled while sections are written, and the result is
 * handed to Add. Many fragments are written twice through Html.Dual, once for the XML syntax and
 * once for the .kscript syntax. Rendering helpers such as ElementEntry, VariablesTable and the
 * type page also push entries into Search as a side effect, so calling a page builder twice would
 * add duplicate search entries.
 */
using System.Linq;
using KScript.Language.Catalog;
using KScript.Metadata;

namespace KScript.Docs;

public sealed partial class DocsSite
{
    /// <summary>
    /// Collects everything the catalog attributes to one package and writes it in a fixed order:
    /// intro, summary links, elements, commands, methods, variables, then models and mixins.
    /// Sections with no items are left out entirely, along with their table-of-contents entries.
    /// </summary>
    private void AddPackagePage(string package)
    {
        var elements = Catalog.Elements.Where(e => e.Package == package).OrderBy(e => e.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
        var commands = Catalog.Commands.Where(c => c.Package == package).OrderBy(c => c.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
        // Methods are not sorted here because they are grouped by receiver type further down, and
        // each group keeps catalog order.
        var methods = Catalog.Methods.Where(m => m.Package == package).ToList();
        // A variable whose package lookup returns null is counted as KScript.Core, so core
        // variables appear on the core package page.
        var variables = Catalog.BuiltInVariables.Where(v => (Catalog.PackageOfVariable(v.Key) ?? "KScript.Core") == package)
            .OrderBy(v => v.Key, System.StringComparer.OrdinalIgnoreCase).ToList();
        var path = PackageSlug(package);

        // The page is created before the body exists so that table-of-contents entries can be
        // added while sections render. The empty Body is replaced with the finished HTML just
        // before Add.
        var page = new DocPage { Path = path, Title = package, Section = "Reference", Description = Catalog.Packages[package], Body = string.Empty };
        var body = new System.Text.StringBuilder();
        body.Append($"<h1>{Html.H(package)}</h1><p class=\"lead\">{Html.Inline(Catalog.Packages[package])}</p>");
        if (package == "KScript.Core")
        {
            body.Append("<p>KScript.Core is the language itself. Every script and page has it, so there is nothing to import.</p>");
        }
        else
        {
            // Picks the first element, in the sorted order, whose name starts with "KScript.".
            // That element is treated as a root element that imports the package implicitly.
            var namespaced = elements.Select(ElementName).FirstOrDefault(n => n.StartsWith("KScript.", System.StringComparison.Ordinal));
            body.Append("<p>Import it at the top of a script:</p>");
            body.Append(Html.Code($"<import package=\"{package}\" />", "xml"));
            if (namespaced != null)
            {
                // namespaced[8..] drops the eight characters of "KScript.", so a root named
                // "KScript.Foo" is shown as "Foo { }" for the .kscript syntax.
                body.Append(Html.Dual(
                    $"<p>A file whose root element is <code>&lt;{Html.H(namespaced)}&gt;</code> imports it for you.</p>",
                    $"<p>A .kscript file names a package only in its import: write <code>{Html.H(namespaced[8..])} {{ }}</code>, never <code>{Html.H(namespaced)} {{ }}</code>.</p>"));
            }
            // Skip(1) leaves out the first entry returned by WithRequired. Only the remaining
            // packages are linked as coming along with this one.
            var implied = Catalog.WithRequired(package).Skip(1).ToList();
            if (implied.Count > 0)
            {
                body.Append($"<p>It brings {string.Join(", ", implied.Select(b => $"<a href=\"{PackageSlug(b)}\">{Html.H(b)}</a>"))} with it.</p>");
            }
            // The note appears only when the package cannot run in the docs and Playground gives a
            // reason. The reason is placed right after the package name, so it must read as the
            // rest of a sentence.
            if (!CanRun(package) && Playground.Unavailable.TryGetValue(package, out var why))
            {
                body.Append($"<p class=\"note\">{Html.H(package)} {Html.H(why)}, so its examples can't run inside the docs. Copy one into a <code>.ks.xml</code> file and run it with <code>kscript</code>.</p>");
            }
        }

        // Each summary link jumps to a section anchor written below. Counts pick the singular only
        // for exactly one: 1 gives "1 command", 2 gives "2 commands". Elements are called
        // statements in the code view.
        body.Append("<div class=\"summary\">");
        if (elements.Count > 0) body.Append($"<a href=\"#elements\">{elements.Count} {Html.Dual("element" + (elements.Count == 1 ? "" : "s"), "statement" + (elements.Count == 1 ? "" : "s"))}</a>");
        if (commands.Count > 0) body.Append($"<a href=\"#commands\">{commands.Count} command{(commands.Count == 1 ? "" : "s")}</a>");
        if (methods.Count > 0) body.Append($"<a href=\"#methods\">{methods.Count} method{(methods.Count == 1 ? "" : "s")}</a>");
        if (variables.Count > 0) body.Append($"<a href=\"#variables\">{variables.Count} variable{(variables.Count == 1 ? "" : "s")}</a>");
        body.Append("</div>");

        if (elements.Count > 0)
        {
            body.Append($"<h2 id=\"elements\">{Html.Dual("Elements", "Statements")}</h2>");
            // Toc entries are (level, anchor, label). TocCode supplies a different label for the
            // same anchor in the code view.
            page.Toc.Add((2, "elements", "Elements"));
            page.TocCode["elements"] = "Statements";
            foreach (var element in elements)
            {
                body.Append(ElementEntry(element, path));
                // The anchor from ElementAnchor must match the section id that ElementEntry
                // writes, or the contents link goes nowhere.
                page.Toc.Add((3, ElementAnchor(element), "<" + ElementName(element) + ">"));
                page.TocCode[ElementAnchor(element)] = CodeName(element);
            }
        }

        if (commands.Count > 0)
        {
            body.Append("<h2 id=\"commands\">Commands</h2><p>Commands are called with <code>@</code>, in any expression: <code>@name(arguments)</code>.</p>");
            page.Toc.Add((2, "commands", "Commands"));
            foreach (var command in commands)
            {
                body.Append(CallableEntry(command, path));
                page.Toc.Add((3, CommandAnchor(command), "@" + command.Name));
            }
        }
        if (methods.Count > 0)
        {
            body.Append("<h2 id=\"methods\">Methods</h2>");
            page.Toc.Add((2, "methods", "Methods"));
            // Groups are ordered by their receiver type's position in TypeOrder. A type not in
            // TypeOrder sorts as index 50, which places it after any listed type with a smaller
            // index. OrderBy is stable, so such types keep their first-appearance order.
            foreach (var group in methods.GroupBy(m => m.ReceiverType).OrderBy(g => { var index = System.Array.IndexOf(TypeOrder, g.Key); return index < 0 ? 50 : index; }))
            {
                body.Append($"<p>On <a href=\"{TypeSlug(group.Key)}\">{Html.H(group.Key)}</a> values: ");
                // Methods are only listed here as links into the receiver type's page, where the
                // full entries live. Deprecated ones are struck through and titled.
                body.Append(string.Join(", ", group.Select(m => m.Deprecated != null
                    ? $"<a href=\"{TypeSlug(group.Key)}#{MethodAnchor(m)}\" title=\"Deprecated\"><del><code>-&gt;{Html.H(m.Name)}()</code></del></a>"
                    : $"<a href=\"{TypeSlug(group.Key)}#{MethodAnchor(m)}\"><code>-&gt;{Html.H(m.Name)}()</code></a>")));
                body.Append("</p>");
            }
        }

        if (variables.Count > 0)
        {
            body.Append("<h2 id=\"variables\">Variables</h2>");
            page.Toc.Add((2, "variables", "Variables"));
            body.Append(VariablesTable(variables));
        }

        // The models section is shown when the package declares models or mixins, or whenever the
        // package is KScript.Data. For KScript.Data with no declarations, only the closing link
        // paragraph is written.
        var elementsUsing = PackageDeclarations().Where(d => d.Package == package).ToList();
        if (elementsUsing.Count > 0 || package == "KScript.Data")
        {
            body.Append("<h2 id=\"models\">Models and mixins</h2>");
            page.Toc.Add((2, "models", "Models and mixins"));
            if (elementsUsing.Count > 0)
            {
                body.Append($"<p>{Html.H(package)} ships these, written in KScript:</p><ul>");
                foreach (var decl in elementsUsing)
                {
                    // Each summary is cut to 180 characters by Shorten before inline rendering,
                    // keeping list items short.
                    body.Append($"<li><a href=\"{ModelsPath}#{decl.Anchor}\"><code>{Html.H(decl.Name)}</code></a>, a {decl.What}: {Html.Inline(Shorten(Summary(decl.Element), 180))}</li>");
                }
                body.Append("</ul>");
            }
            body.Append("<p>Every option a model takes and every built-in mixin: <a href=\"/reference/models\">Models and mixins</a>.</p>");
        }

        page.Body = body.ToString();
        Add(page);
    }

    /// <summary>
    /// Builds the page for one value type: a lead blurb and guide intro, a field table, the type's
    /// own methods grouped by the package that provides them, and links to methods whose receiver
    /// is another type.
    /// </summary>
    private void AddTypePage(string type)
    {
        var methods = ReferenceMethods(type).ToList();
        var path = TypeSlug(type);
        var body = new System.Text.StringBuilder();
        body.Append($"<h1>{Html.H(type)} fields and methods</h1>");
        // blurb stays null when the type has no description. The page description then falls back
        // to "Methods of X values.".
        if (TypeDescriptions.TryGetValue(type, out var blurb)) body.Append($"<p class=\"lead\">{Html.Inline(blurb)}</p>");
        var guide = MethodGuide.For(type);
        // The guide intro is added only when a guide exists and its intro is non-empty.
        if (guide != null && guide.Intro.Length > 0) body.Append(GuideHtml(guide.Intro));

        body.Append("<p>A field is a plain fact about the value, read with a dot and no brackets: <code>$value.name</code>. A method takes arguments or does work, and is called with <code>-&gt;</code>: <code>$value-&gt;name(arguments)</code>, or with the value piped in: <code>$value |&gt; name(arguments)</code>.</p>");
        var fields = Catalog.FieldsOf(type);
        if (fields.Count > 0)
        {
            body.Append("<h2 id=\"fields\">Fields</h2><div class=\"table\"><table><thead><tr><th>Field</th><th>Type</th><th>Description</th></tr></thead><tbody>");
            foreach (var field in fields.Values.OrderBy(f => f.Name, System.StringComparer.Ordinal))
            {
                // Field rows get "field-" anchors. The search entry built next uses the same slug,
                // so search results land on the row.
                body.Append($"<tr id=\"field-{Html.Slug(field.Name)}\"><td><code>.{Html.H(field.Name)}</code></td><td>{TypeLink(field.Type)}</td><td>{Html.Inline(field.Description)}</td></tr>");
                Search.Add(new SearchEntry { Title = type + "." + field.Name, Url = path + "#field-" + Html.Slug(field.Name), Section = field.Package ?? "KScript.Core", Kind = "field", Text = Shorten(Html.Text(Html.Inline(field.Description)), 180) });
            }
            body.Append("</tbody></table></div>");
        }

        // The page is created after the field table is written, but its first Toc entry is still
        // Fields. This keeps the contents in the same order as the body.
        var page = new DocPage { Path = path, Title = type + " methods", NavTitle = type, Section = "Methods by type", Description = blurb ?? "Methods of " + type + " values." };
        if (fields.Count > 0) page.Toc.Add((2, "fields", "Fields"));
        // Methods declared on this exact type are grouped by package. KScript.Core sorts as 0 and
        // comes first; every other package sorts as 1 and keeps grouping order.
        foreach (var group in methods.Where(m => m.ReceiverType == type).GroupBy(m => m.Package).OrderBy(g => g.Key == "KScript.Core" ? 0 : 1))
        {
            var anchor = "from-" + Html.Slug(group.Key);
            body.Append($"<h2 id=\"{anchor}\">From {Html.H(group.Key)}</h2>");
            if (group.Key != "KScript.Core")
            {
                // Non-core groups tell the reader which import they need, in both syntaxes, and
                // link to that package page.
                body.Append($"<p>These need {Html.Dual("<code>&lt;import package=\"" + Html.H(group.Key) + "\" /&gt;</code>", "<code>import " + Html.H(group.Key) + "</code>")}. See <a href=\"{PackageSlug(group.Key)}\">{Html.H(group.Key)}</a>.</p>");
            }
            page.Toc.Add((2, anchor, "From " + group.Key));
            foreach (var method in group.OrderBy(m => m.Name, System.StringComparer.Ordinal))
            {
                body.Append(CallableEntry(method, path));
                page.Toc.Add((3, MethodAnchor(method), "->" + method.Name));
            }
        }

        // Methods with a different receiver type are only linked, ordinally by receiver name.
        // Their full entries stay on their own type's page, so nothing is described twice.
        foreach (var group in methods.Where(m => m.ReceiverType != type).GroupBy(m => m.ReceiverType).OrderBy(g => g.Key, System.StringComparer.Ordinal))
        {
            var anchor = "inherited-" + Html.Slug(group.Key);
            var heading = "Methods from " + group.Key;
            page.Toc.Add((2, anchor, heading));
            body.Append($"<h2 id=\"{anchor}\">{Html.H(heading)}</h2><ul>");
            foreach (var method in group.OrderBy(m => m.Name, System.StringComparer.Ordinal))
            {
                // The first label of the method is used as the link text; deprecated methods are
                // wrapped in del.
                var label = Html.H(method.Labels.First());
                if (method.Deprecated != null) label = "<del>" + label + "</del>";
                body.Append($"<li><a href=\"{TypeSlug(group.Key)}#{MethodAnchor(method)}\"><code>{label}</code></a></li>");
            }
            body.Append("</ul>");
        }

        page.Body = body.ToString();
        Add(page);
    }

    private void AddVariablesPage()
    {
        var body = new System.Text.StringBuilder();
        body.Append("<h1>Built-in variables</h1><p class=\"lead\">Variables every script or page has without declaring them. Some come with a package, and exist once it is imported.</p>");
        // Sorting by package with null mapped to an empty string puts variables without a package
        // first. Within each package, variables are ordered by name.
        body.Append(VariablesTable(Catalog.BuiltInVariables
            .OrderBy(v => Catalog.PackageOfVariable(v.Key) ?? string.Empty).ThenBy(v => v.Key).ToList(), withPackage: true));
        var page = new DocPage { Path = "/reference/variables", Title = "Built-in variables", NavTitle = "Variables", Section = "Reference", Description = "Variables that exist without being declared, such as $args.", Body = body.ToString() };
        Add(page);
    }

    /// <summary>
    /// Renders variables as a table with "var-" row anchors. Only the full variables page passes
    /// withPackage. That adds the package column and the search entries, so the tables on package
    /// pages do not register the same variables again.
    /// </summary>
    private string VariablesTable(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, (string Type, string Description)>> variables, bool withPackage = false)
    {
        var body = new System.Text.StringBuilder();
        body.Append("<div class=\"table\"><table><thead><tr><th>Variable</th><th>Type</th>");
        if (withPackage) body.Append("<th>Package</th>");
        body.Append("<th>Description</th></tr></thead><tbody>");
        foreach (var variable in variables)
        {
            // As on package pages, a null package means KScript.Core.
            var package = Catalog.PackageOfVariable(variable.Key) ?? "KScript.Core";
            var anchor = "var-" + Html.Slug(variable.Key);
            body.Append($"<tr id=\"{anchor}\"><td><code>${Html.H(variable.Key)}</code></td><td>{TypeLink(variable.Value.Type)}</td>");
            if (withPackage) body.Append($"<td><a href=\"{PackageSlug(package)}\">{Html.H(package)}</a></td>");
            body.Append($"<td>{Html.Inline(variable.Value.Description)}</td></tr>");
            if (withPackage) Search.Add(new SearchEntry { Title = "$" + variable.Key, Url = "/reference/variables#" + anchor, Section = package, Kind = "variable", Text = Shorten(Html.Text(Html.Inline(variable.Value.Description)), 180) });
        }
        body.Append("</tbody></table></div>");
        return body.ToString();
    }

    /// <summary>The type of a field or variable, linked to its type page when it is a KScript type.</summary>
    private string TypeLink(string? type) =>
        string.IsNullOrEmpty(type) || type == "any" ? "<span class=\"type\">any</span>"
        : !Catalog.MemberTypes.Contains(type) ? "<span class=\"type\">" + Html.H(type) + "</span>"
        : $"<a class=\"type\" href=\"{TypeSlug(type)}\">{Html.H(type)}</a>";

    /// <summary>
    /// Renders one element as a section: heading, deprecation note, description, short facts,
    /// option tables, example, and a search entry. The anchor comes from ElementAnchor and matches
    /// the Toc entries added by the caller.
    /// </summary>
    private string ElementEntry(ElementInfo e, string path)
    {
        var name = ElementName(e);
        var anchor = ElementAnchor(e);
        var sb = new System.Text.StringBuilder();
        // The local function writes straight into sb. It returns without output when there are no
        // options, so no empty table is written.
        void AppendOptions(System.Collections.Generic.IEnumerable<AttributeInfo> options, string formatClass, string label)
        {
            var list = options.ToList();
            if (list.Count == 0) return;
            // The For column is added only when at least one attribute has a non-default For
            // value.
            var formatColumn = list.Any(l => l.For != default);
            sb.Append($"<div class=\"table{formatClass}\"><table class=\"params\"><thead><tr><th>{label}</th><th>Value</th>{(formatColumn ? "<th>For</th>" : "")}<th>Description</th></tr></thead><tbody>");
            foreach (var attr in list)
            {
                // Precedence: an Enum with a Type, then an explicit options list, then a value
                // hint, then the generic kind name. BreakAtBars runs on text that is already
                // escaped.
                var kind = attr.Kind == AttributeKind.Enum && attr.Type != null ? "<code>" + Html.BreakAtBars(Html.H(attr.Type)) + "</code>"
                    : attr.Options.Count > 0 ? string.Join(" | ", attr.Options.Select(o => "<code>" + Html.H(o) + "</code>"))
                    : attr.ValueHint != null ? Html.Inline(attr.ValueHint) : KindName(attr);
                var option = attr.Deprecated != null ? "<del><code>" + Html.H(attr.Name) + "</code></del> <span class=\"badge deprecated-badge\">deprecated</span>" : "<code>" + Html.H(attr.Name) + "</code>";
                var optionFor = formatColumn ? "<td>" + Html.H(TypeOptions.Describe(attr.For)) + "</td>" : string.Empty;
                // Deprecated rows get a class and a badge, and the deprecation note comes before
                // the description.
                sb.Append($"<tr{(attr.Deprecated != null ? " class=\"deprecated\"" : "")}><td>{option}{(attr.Required ? " <span class=\"req\">required</span>" : "")}</td><td>{kind}</td>{optionFor}<td>{DeprecationNote(attr.Deprecated)}{Describe(attr.Description)}</td></tr>");
            }
            sb.Append("</tbody></table></div>");
        }

        var deprecatedClass = e.Deprecated != null ? " deprecated" : string.Empty;
        var bareName = DualName(e);
        // When CodeStatementHelp has text for this element, description, facts and option tables
        // are split into f-xml and f-ks parts. Each syntax then gets its own text instead of a
        // Dual fragment.
        var codeHelp = CodeStatementHelp.For(e.Name);
        sb.Append($"<section class=\"entry{deprecatedClass}\" id=\"{anchor}\"><h3 class=\"sig\"><a class=\"anchor\" href=\"#{anchor}\">#</a>{(e.Deprecated != null ? "<del>" + bareName + "</del> <span class=\"badge deprecated-badge\">deprecated</span>" : bareName)}</h3>");
        sb.Append(DeprecationNote(e.Deprecated));
        sb.Append(codeHelp == null
            ? "<div class=\"desc\">" + Describe(e.Description) + "</div>"
            : $"<div class=\"desc f-xml\">{Describe(e.Description)}</div><div class=\"desc f-ks\">{Html.Inline(codeHelp)}</div>");
        var facts = new System.Collections.Generic.List<string>();
        // Any content kind not listed falls to the last arm, which describes mixed HTML and
        // KScript content.
        facts.Add(e.Content switch
        {
            ContentKind.Empty => Html.Dual("Self-closing.", "A statement on its own."),
            ContentKind.Statements => Html.Dual("Holds statements.", "Holds statements in <code>{ }</code>."),
            ContentKind.Template => "Holds text with <code>{ }</code> values.",
            ContentKind.Expression => "Its text is one expression.",
            ContentKind.AssignmentStatements => "Its text is assignments separated by <code>;</code>.",
            _ => "Holds HTML and KScript elements."
        });
        // Context acts as flags. Exactly Page gives "Pages only.". Otherwise, if masking with
        // Everywhere leaves only Script, the element gets "Scripts only.". A context with both
        // bits set gets neither fact.
        if (e.Context == ElementContext.Page) facts.Add("Pages only.");
        else if ((e.Context & ElementContext.Everywhere) == ElementContext.Script) facts.Add("Scripts only.");
        if (e.MustBeInside?.Count > 0) facts.Add("Goes inside " + string.Join(" or ", e.MustBeInside.Select(TagName)) + ".");
        if (e.MustFollow?.Count > 0) facts.Add("Follows " + string.Join(" or ", e.MustFollow.Select(TagName)) + ".");
        // StepsOnly lists the allowed child steps as computed by ContentRules from the full
        // element catalog.
        if (e.StepsOnly) facts.Add("Holds only " + string.Join(", ", KScript.Metadata.ContentRules.StepsOf(e, Catalog.Elements).Select(TagName)) + ".");
        if (e.IsLoop) facts.Add(Html.Dual("A loop: <code>&lt;break /&gt;</code> and <code>&lt;continue /&gt;</code> work inside.", "A loop: <code>break</code> and <code>continue</code> work inside."));
        if (e.AllowsExtraAttributes) facts.Add(Html.Dual("Other attributes " + e.ExtraAttributesDo + ".", "Other options " + e.ExtraAttributesDo + "."));
        sb.Append($"<p class=\"facts{(codeHelp == null ? string.Empty : " f-xml")}\">{string.Join(" ", facts)}</p>");
        if (codeHelp == null) AppendOptions(e.Attributes, string.Empty, Html.Dual("Attribute", "Option"));
        else { AppendOptions(e.Attributes, " f-xml", "Attribute"); AppendOptions(CodeStatementHelp.Options(e), " f-ks", "Option"); }
        if (e.Example != null) sb.Append(Example("<" + e.Name + ">", e.Example, e.Package));
        sb.Append("</section>");
        // The search text is prefixed "Deprecated. " for deprecated elements before the
        // 180-character cut, so the prefix always survives.
        Search.Add(new SearchEntry { Title = "<" + name + ">", CodeTitle = CodeName(e), Url = path + "#" + anchor, Section = e.Package, Kind = "element", Text = Shorten((e.Deprecated != null ? "Deprecated. " : "") + Html.Text(Html.Inline(e.Description)), 180) });
        return sb.ToString();
    }

    /// <summary>
    /// Returns a Dual pair: the plain markdown for the XML view, and a copy with element mentions
    /// rewritten to code names for the .kscript view.
    /// </summary>
    private string Describe(string? markdown)
    {
        // Null or empty input skips the mention rewrite and yields one inline result, not a Dual
        // pair.
        if (string.IsNullOrEmpty(markdown)) return Html.Inline(markdown);
        var inline = ElementMention.Replace(markdown, m =>
        {
            // A match is rewritten only when group 1 is empty, group 2 names a catalog element,
            // and group 3 is blank. Any other match is left unchanged.
            if (m.Groups[1].Value.Length != 0 || Catalog.GetElement(m.Groups[2].Value) is not { } e || m.Groups[3].Value.Trim().Length != 0) return m.Value;
            return CodeName(e);
        });
        return Html.Dual(Html.Inline(markdown), Html.Inline(inline));
    }

    private string TagName(string name)
    {
        // A name missing from the catalog still renders in both syntaxes: as a tag in angle
        // brackets for XML, and as a bare name for code.
        if (Catalog.GetElement(name) is not { } e) return Html.Dual("<code>&lt;" + Html.H(name) + "&gt;</code>", "<code>" + Html.H(name) + "</code>");
        return DualName(e);
    }

    /// <summary>What sort of value an attribute accepts.</summary>
    internal static string KindName(AttributeInfo attribute) => attribute.IsNameList && attribute.Kind != AttributeKind.FunctionReferences
        ? "a list of names: <code>[a, b]</code>"
        : KindName(attribute.Kind);

    /// <summary>
    /// Maps each attribute kind to a short phrase for the Value column. Any kind not listed falls
    /// back to "a string".
    /// </summary>
    internal static string KindName(AttributeKind kind) => kind switch
    {
        AttributeKind.Expression => "expression",
        AttributeKind.ExpressionList => "expressions, comma separated",
        AttributeKind.Template => "a <code>string</code> with <code>{ }</code>",
        AttributeKind.DeclareVariable => "a new variable's name",
        AttributeKind.DeclareVariables => "new variable names",
        AttributeKind.VariableReference => "a variable's name",
        AttributeKind.Parameters => "parameters",
        AttributeKind.DeclareFunction => "a function name",
        AttributeKind.FunctionReference => "a function: <code>@name</code>",
        AttributeKind.FunctionReferences => "a list of functions: <code>[a, b]</code>",
        AttributeKind.Path => "a file path",
        AttributeKind.Selector => "a CSS selector",
        AttributeKind.Enum => "one of a set of words",
        AttributeKind.Bool => "<code>true</code> or <code>false</code>",
        AttributeKind.Statements => "statements",
        AttributeKind.TypeName => "a type",
        AttributeKind.Fields => "fields",
        AttributeKind.ErrorType => "an error type",
        _ => "a <code>string</code>"
    };
}

using System.Text;
using System.Text.RegularExpressions;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Scaffolding;

namespace KScript.Docs.Mcp;

/// <summary>
/// The docs as Markdown: the same pages the website has, under a <c>kscript://docs</c> URI,
/// so an agent can read the language instead of loading a descriptor into its context.
/// </summary>
public sealed class DocsMarkdown
{
    /// <summary>
    /// UriOf prepends this prefix, and Resolve strips it case-insensitively, so both must keep
    /// using this constant.
    /// </summary>
    public const string UriPrefix = "kscript://docs";

    /// <summary>
    /// Maps a guide's file name to its Markdown text; Page uses it only when the site has no page
    /// with topic Markdown for a guide path.
    /// </summary>
    private readonly Func<string, string> readGuide;

    public DocsMarkdown(DocsSite site, Func<string, string>? readGuide = null)
    {
        Site = site;
        // With no reader passed in, guides come from DocsSite.ReadEmbeddedGuide; passing a
        // function lets another source supply the guide text.
        this.readGuide = readGuide ?? DocsSite.ReadEmbeddedGuide;
    }

    public DocsSite Site { get; }
    /// <summary>
    /// Read through Site on every access, so it always matches the site the pages came from.
    /// </summary>
    public LanguageCatalog Catalog => Site.Catalog;

    /// <summary>The resource URI for a page: the prefix and the site's own path.</summary>
    public static string UriOf(string path) => UriPrefix + (path == "/" ? string.Empty : path);

    /// <summary>The site path for what a tool was given: a URI, a site path, a guide file, a method type or a package.</summary>
    public string? Resolve(string what)
    {
        // Null, empty or blank input resolves to nothing rather than to the home page.
        if (string.IsNullOrWhiteSpace(what)) return null;
        var path = what.Trim();
        if (path.StartsWith(UriPrefix, StringComparison.OrdinalIgnoreCase)) path = path[UriPrefix.Length..];
        var anchor = path.IndexOf('#'); if (anchor >= 0) path = path[..anchor];
        path = "/" + path.Trim('/');

        var site = Site.Find(path);
        // The 404 and playground pages are never returned, even when they exist, so these names
        // fall through to the guide, package and type lookups.
        if (site != null && site.Path is not ("/404" or "/playground")) return site.Path;

        var bare = path.Trim('/');
        // A bare "variables" is not a site path of its own, so it is mapped to the reference table
        // here.
        if (string.Equals(bare, "variables", StringComparison.OrdinalIgnoreCase)) return "/reference/variables";
        // A guide matches on either its slug or its file name, ignoring case, and always resolves
        // to its slug path.
        var guide = DocsSite.Guides.FirstOrDefault(g =>
            string.Equals(g.Slug, bare, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(g.File, bare, StringComparison.OrdinalIgnoreCase));
        if (guide != null) return "/guide/" + guide.Slug;
        // Packages are tried before method types, so a name that is both resolves to the package
        // page.
        var packageLink = Catalog.FindPackage(bare);
        if (packageLink != null) return PackagePath(packageLink);

        // Strips a trailing "method" or "methods" with any spaces before it, so "string methods"
        // is looked up as "string".
        var type = Regex.Replace(bare, @"\s*methods?$", string.Empty, RegexOptions.IgnoreCase);
        var member = Catalog.MemberTypes.FirstOrDefault(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase));
        // The slug is built from the catalog's own spelling of the type, not from the caller's
        // casing; null means nothing matched.
        return member == null ? null : DocsSite.TypeSlug(member);
    }

    /// <summary>
    /// Expects a path in the form Resolve returns; format is passed to the builders to decide which
    /// language code examples and import lines are written in.
    /// </summary>
    public string? Page(string path, string format)
    {
        if (path == null) return null;

        // Guide paths are handled first. A topic page's parent path, or the path itself for a
        // guide root, picks the guide whose fence language applies.
        if (path.StartsWith("/guide/", StringComparison.Ordinal))
        {
            var page = Site.Find(path);
            var topic = DocsSite.Guides.FirstOrDefault(g => "/guide/" + g.Slug == (page?.ParentPath ?? path));
            // The site's topic Markdown wins; the guide file is read through readGuide only when
            // the site has no page text.
            var text = page?.TopicMarkdown ?? (topic == null ? null : readGuide(topic.File));
            return text == null ? null : Guide(text, topic!.FenceLanguage, format);
        }

        // These pages are built here from the catalog and CLI data rather than taken from the
        // site.
        if (path == "/") return Home();
        if (path == "/cli") return Cli();
        if (path == "/cli/make") return MakeCommands();
        if (path == "/reference") return ReferenceIndex(format);
        if (path == "/reference/variables") return Variables(Catalog.BuiltInVariables.Keys);

        // Any other site page that already carries Markdown is returned unchanged, before the
        // method and package fallbacks are tried.
        var page2 = Site.Find(path);
        if (page2?.Markdown != null) return page2.Markdown;

        if (path.StartsWith("/reference/methods/", StringComparison.Ordinal))
        {
            // The type is found by comparing its slug with the path exactly, so the path must
            // already be in the form TypeSlug produces.
            var type = Catalog.MemberTypes.FirstOrDefault(t => DocsSite.TypeSlug(t) == path);
            if (type == null) return null;
            // The site's method list can include methods whose receiver is another type; they are
            // split off below.
            var methods = Site.ReferenceMethods(type).OrderBy(m => m.Name, StringComparer.Ordinal).ToList();
            var fields = Catalog.FieldsOf(type);

            var doc = new StringBuilder($"# {type} fields and methods\n\n" +
                "A field is a plain fact, read with a dot and no brackets (`$value.name`). " +
                "A method takes arguments or does work: call it with `->` (`$value->name(arguments)`), or pipe the value in with `|>`.\n");
            // The Fields section is left out entirely when the type has none.
            if (fields.Count > 0)
            {
                doc.Append("\n## Fields\n\n");
                foreach (var f in fields.Values.OrderBy(f => f.Name, StringComparer.Ordinal))
                    doc.Append($"- `.{f.Name}` ({f.Type ?? "any"}): {f.Description}\n");
            }
            // A type also has methods that another type defines; those are linked, grouped by that type.
            foreach (var m in methods.Where(m => m.ReceiverType == type))
                doc.Append('\n').Append(Callable(m, format, 2));
            // Borrowed methods are grouped by their defining type in ordinal order. Each entry
            // links to the method's anchor on that type's page, using the method's first label.
            foreach (var mixin in methods.Where(m => m.ReceiverType != type).GroupBy(m => m.ReceiverType).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                doc.Append($"\n## Methods from {mixin.Key}\n\n");
                foreach (var m in mixin)
                    doc.Append($"- [`{m.Labels.First()}`]({UriOf(DocsSite.TypeSlug(mixin.Key))}#{DocsSite.MethodAnchor(m)})" +
                        $"{(m.Deprecated != null ? " (deprecated)" : string.Empty)}\n");
            }
            return doc.ToString();
        }

        // Package pages are matched by rebuilding each package's path, so a path that no package
        // produces returns null.
        var packageName = Catalog.Packages.Keys.FirstOrDefault(p => PackagePath(p) == path);
        return packageName == null ? null : Package(packageName, format);
    }

    /// <summary>
    /// Hides the same two pages that Resolve refuses to return.
    /// </summary>
    public IEnumerable<DocPage> Pages => Site.Pages.Where(p => p.Path is not ("/404" or "/playground"));

    /// <summary>Writes every fence of a guide in the asked format.</summary>
    internal static string Guide(string markdown, string fenceLanguage, string format)
        => DocsSite.Fence.Replace(markdown.Replace("\r\n", "\n"), m =>
        {
            // Group 2 is the fence's info string; only its first space-separated word is taken as
            // the language.
            var info = m.Groups[2].Value.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A fence may name its language in its info string; one without, or with `try`, is in the guide's own.
            var written = info.Length == 0 || info[0] == "try" ? fenceLanguage : info[0];
            // The fence's backticks are written on both sides of the rewritten block.
            var fence = m.Groups[1].Value;
            return fence + Code(m.Groups[3].Value, written, format, out _) + fence;
        });

    /// <summary>Writes <paramref name="code"/>, shown in <paramref name="format"/> when it has a counterpart.</summary>
    internal static string Code(string code, string language, string format, out string shown)
    {
        // Starts as the given language and changes only when a conversion succeeds.
        shown = language;
        // Line endings become \n and the code ends in exactly one newline, so "a\r\nb\n\n" becomes
        // "a\nb\n" and the closing fence always starts on its own line.
        code = code.Replace("\r\n", "\n").TrimEnd('\n') + "\n";
        // Only XML or kscript code is converted, and only when the requested format differs from
        // it.
        if (language is "xml" or "kscript" && language != format)
        {
            var converted = Playground.Convert(code, format);
            // When Convert returns null, the code stays in its own language and is labelled with
            // that language.
            if (converted != null) { shown = format; code = converted; }
        }
        // The language label comes first so that, after a caller's opening backticks, it becomes
        // the fence's info string.
        return shown + "\n" + code;
    }

    /// <summary>
    /// Drops the "KScript." prefix (8 characters) and lowercases the rest, so "KScript.IO" maps to
    /// "/reference/io"; other names are only lowercased.
    /// </summary>
    internal static string PackagePath(string package)
        => "/reference/" + (package.StartsWith("KScript.", StringComparison.Ordinal) ? package[8..] : package).ToLowerInvariant();

    /// <summary>
    /// Only the "xml" format gets the element form; any other format gets the brace-style import
    /// statement.
    /// </summary>
    internal static string ImportLine(string package, string format)
        => format == "xml" ? "<import package=\"" + package + "\" />" : "import " + package;

    private string Home()
    {
        // Only the guides themselves, not their topics.
        var sb = new StringBuilder("# KScript docs\n\n");
        sb.Append($"KScript {Site.Version}. A small scripting language for automating your computer, " +
            "building web pages and APIs, and making desktop apps. Scripts are XML (`.ks.xml`) or the brace-style `.kscript` format.\n\n");
        sb.Append("## Guides\n\n");
        // A page with a source and no parent counts as a guide.
        foreach (var guide in Site.Pages.Where(p => p.Source != null && p.ParentPath == null))
            sb.Append($"- [{guide.Title}]({UriOf(guide.Path)}): {guide.Description}\n");
        sb.Append($"\n## Reference\n\n- [Reference]({UriOf("/reference")}): every package, and methods by type\n" +
            $"- [Built-in variables]({UriOf("/reference/variables")})\n- [Command line]({UriOf("/cli")})\n");
        return sb.ToString();
    }

    private string ReferenceIndex(string format)
    {
        var sb = new StringBuilder("# Reference\n\n## Packages\n\n");
        // KScript.Core is listed first; the other packages follow in ordinal order.
        foreach (var package in Catalog.Packages.OrderBy(p => p.Key == "KScript.Core" ? 0 : 1).ThenBy(p => p.Key, StringComparer.Ordinal))
            sb.Append($"- [{package.Key}]({UriOf(PackagePath(package.Key))}): {package.Value}\n");
        sb.Append("\n## Methods by type\n\n");
        foreach (var type in Catalog.MemberTypes.OrderBy(t => t, StringComparer.Ordinal))
            sb.Append($"- [{type}]({UriOf(DocsSite.TypeSlug(type))}): {Catalog.FieldsOf(type).Count} fields, {Site.ReferenceMethods(type).Count()} methods\n");
        sb.Append($"\n`{ImportLine("KScript.IO", format)}` imports a package; KScript.Core is always there.\n");
        return sb.ToString();
    }

    public string? Package(string package, string format)
    {
        // Page only calls this with a name taken from Catalog.Packages, so the lookup here has a
        // matching entry.
        var doc = new StringBuilder($"# {package}\n\n{Catalog.Packages[package]}\n\n");
        doc.Append(package == "KScript.Core"
            ? "KScript.Core is the language itself: every script has it, so there is nothing to import.\n"
            : $"Import it at the top of a script: `{ImportLine(package, format)}`\n");
        // Skip(1) drops the first entry of WithRequired, which the code treats as the package
        // itself; the rest are packages it brings along.
        var requires = Catalog.WithRequired(package).Skip(1).ToList();
        if (requires.Count > 0) doc.Append($"It brings {string.Join(", ", requires)} with it.\n");

        var elements = Catalog.Elements.Where(e => e.Package == package).OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var commands = Catalog.Commands.Where(c => c.Package == package).OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var methods = Catalog.Methods.Where(m => m.Package == package).OrderBy(m => m.ReceiverType, StringComparer.Ordinal).ThenBy(m => m.Name, StringComparer.Ordinal).ToList();
        // A variable with no package counts as KScript.Core, which is the same default the
        // Variables table shows.
        var variables = Catalog.BuiltInVariables.Keys.Where(v => (Catalog.PackageOfVariable(v) ?? "KScript.Core") == package).ToList();

        if (elements.Count > 0)
        {
            doc.Append("\n## Elements\n");
            // Entries nest at level 3 under the package's level-2 section headings.
            foreach (var element in elements) doc.Append('\n').Append(Element(element, format, 3));
        }
        if (commands.Count > 0)
        {
            doc.Append("\n## Commands\n\nCommands are called with `@` in any expression: `@name(arguments)`.\n");
            foreach (var command in commands) doc.Append('\n').Append(Callable(command, format, 3));
        }
        if (methods.Count > 0)
        {
            doc.Append("\n## Methods\n");
            foreach (var method in methods) doc.Append('\n').Append(Callable(method, format, 3));
        }
        // The variables table is written under a level-2 heading here, instead of the page title
        // the full variables page uses.
        if (variables.Count > 0) doc.Append('\n').Append(Variables(variables, "## Variables"));
        return doc.ToString();
    }

    internal string Variables(IEnumerable<string> names, string heading = "# Built-in variables")
    {
        // Each name must be a key of BuiltInVariables, because the loop below indexes it directly.
        var sb = new StringBuilder(heading + "\n\n| Variable | Type | Package | Description |\n|---|---|---|---|\n");
        foreach (var name in names.OrderBy(n => n, StringComparer.Ordinal))
        {
            var (type, description) = Catalog.BuiltInVariables[name];
            // Names are written with a leading $, a missing type shows as "any", and the
            // description is flattened by Cell so it cannot break the table row.
            sb.Append($"| `${name}` | {type ?? "any"} | {Catalog.PackageOfVariable(name) ?? "KScript.Core"} | {Cell(description)} |\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Collapses every run of whitespace to one space and escapes pipes, so any text fits in one
    /// Markdown table cell; null gives an empty cell.
    /// </summary>
    private static string Cell(string? text) => Regex.Replace(text ?? string.Empty, @"\s+", " ").Replace("|", "\\|").Trim();

    public string Element(ElementInfo e, string format, int level = 1)
    {
        var name = DocsSite.ElementName(e);

        void AppendOptions(StringBuilder target, IEnumerable<AttributeInfo> options)
        {
            var attrs = options.ToList();
            if (attrs.Count == 0) return;
            // The first column is headed Attribute in the XML format and Option in every other
            // format.
            target.Append(format is "xml" ? "\n| Attribute | Value | Description |\n" : "\n| Option | Value | Description |\n");
            target.Append("|---|---|---|\n");
            foreach (var a in attrs)
            {
                // Value column: an enum attribute with a type shows the type with its pipes
                // escaped; otherwise listed options are joined with escaped pipes; otherwise the
                // kind name has its code tags turned into backticks.
                var values = a.Kind is AttributeKind.Enum && a.Type != null ? "`" + a.Type.Replace("|", "\\|") + "`"
                    : a.Options.Count > 0 ? string.Join(" \\| ", a.Options.Select(o => "`" + o + "`"))
                    : Regex.Replace(DocsSite.KindName(a), "</?code>", "`");
                // Any deprecation note comes before the description, and Cell removes the line
                // breaks Deprecated wraps around it.
                target.Append($"| `{a.Name}`{(a.Required ? " (required)" : string.Empty)}{(a.Deprecated != null ? " (deprecated)" : string.Empty)} | {values} | {Cell(Deprecated(a.Deprecated).Trim() + " " + a.Description)} |\n");
            }
        }

        // Outside the XML format, a statement with code help is written as code, from the same
        // <see cref="CodeStatementHelp"/> the site uses.
        if (format is not "xml" && CodeStatementHelp.For(e.Name) is { } code)
        {
            // The code form heads with the bare statement name and writes its options from
            // CodeStatementHelp instead of the element's own attributes.
            var codeSection = new StringBuilder($"{new string('#', level)} {e.Name}\n\nPackage: {e.Package}\n{Deprecated(e.Deprecated)}\n{code}\n{Agent(e.Agent)}");
            AppendOptions(codeSection, CodeStatementHelp.Options(e));
            // The extra notes on extending, scopes and mixins are added only for the model
            // statement.
            if (e.Name == "model") codeSection.Append(ModelExtras);
            if (e.Example != null) codeSection.Append(Example(e.Example, format));
            return codeSection.ToString();
        }

        // The XML form heads with the element name in angle brackets.
        var sb = new StringBuilder($"{new string('#', level)} <{name}>{(e.Deprecated != null ? " (deprecated)" : string.Empty)}\n\n");
        // A null package means the element is written as planned rather than available.
        sb.Append($"Package: {e.Package ?? "planned (not in the interpreter yet)"}\n{Deprecated(e.Deprecated)}\n{e.Description}\n{Agent(e.Agent)}");

        // The content kind picks one sentence; any kind not listed here is described as holding
        // HTML and KScript elements.
        var presence = new List<string> { e.Content switch
        {
            ContentKind.Empty => "Self-closing.",
            ContentKind.Statements => "Holds statements.",
            ContentKind.Template => "Holds text with `{ }` values.",
            ContentKind.Expression => "Its text is one expression.",
            ContentKind.AssignmentStatements => "Its text is assignments separated by `;`.",
            _ => "Holds HTML and KScript elements.",
        } };
        // An element whose context is exactly Page is marked pages only; otherwise it is marked
        // scripts only when its context, masked with Everywhere, equals Script.
        if (e.Context == ElementContext.Page) presence.Add("Pages only.");
        else if ((e.Context & ElementContext.Everywhere) == ElementContext.Script) presence.Add("Scripts only.");
        if (e.MustBeInside is { Count: > 0 }) presence.Add("Goes inside " + string.Join(" or ", e.MustBeInside.Select(n => "<" + n + ">")) + ".");
        if (e.MustFollow is { Count: > 0 }) presence.Add("Follows " + string.Join(" or ", e.MustFollow.Select(n => "<" + n + ">")) + ".");
        // The allowed children are worked out by ContentRules from the whole element list, not
        // stored on the element.
        if (e.StepsOnly) presence.Add("Holds only " + string.Join(", ", ContentRules.StepsOf(e, Catalog.Elements).Select(n => "<" + n + ">")) + ".");
        if (e.IsLoop) presence.Add("A loop: <break /> and <continue /> work inside.");
        if (e.AllowsExtraAttributes) presence.Add("Other attributes " + e.ExtraAttributesDo + ".");
        // All placement notes go on one line, joined by spaces.
        sb.Append('\n').Append(string.Join(" ", presence)).Append('\n');

        AppendOptions(sb, e.Attributes);
        if (e.Example != null) sb.Append(Example(e.Example, format));
        return sb.ToString();
    }

    public string Callable(CallableInfo c, string format, int level = 1)
    {
        // Only methods show their receiver type in the heading.
        var method = c.Kind == CallableKind.Method;
        var sb = new StringBuilder();
        // One heading per signature; a callable without any is written with no parameters.
        foreach (var s in c.Signatures.DefaultIfEmpty(new Signature([])))
        {
            // No arrow is written when the return type is null or the word "null".
            var returns = c.ReturnType is not (null or "null") ? " → " + c.ReturnType : string.Empty;
            sb.Append($"{new string('#', level)} {(method ? c.ReceiverType : string.Empty)}{c.Prefix}{c.Name}" +
                $"({string.Join(", ", s.Parameters.Select(p => p.Label))}){returns}{(c.Deprecated != null ? " (deprecated)" : string.Empty)}\n");
        }

        // Every parameter, named once whichever of the signatures it appears in.
        sb.Append($"\nPackage: {c.Package ?? "planned (not in the interpreter yet)"}");
        // An import hint is added for every real package except KScript.Core, which needs no
        // import.
        if (c.Package != null && c.Package != "KScript.Core") sb.Append($" (`{ImportLine(c.Package, format)}`)");
        sb.Append($"\n{Deprecated(c.Deprecated)}\n{c.Description}\n{Agent(c.Agent)}");
        // Parameters are de-duplicated by name and the first occurrence wins, so the type and
        // description come from the earliest signature that has the parameter.
        var parameters = c.Signatures.SelectMany(s => s.Parameters).GroupBy(p => p.Name).Select(g => g.First()).ToList();
        // The Parameters list is written only when at least one parameter has a type, fields,
        // values, a description or a deprecation.
        if (parameters.Any(p => p.Type != null || p.Fields.Count > 0 || p.Values.Count > 0 || !string.IsNullOrEmpty(p.Description) || p.Deprecated != null))
        {
            sb.Append("\nParameters:\n");
            foreach (var p in parameters)
            {
                // A word list beats the flag form, which beats the declared type; with none of
                // these the parameter takes any value.
                var placeholder = p.Values.Count > 0 ? "one of these words: `" + WordUnion.Write(p.Values).Replace("|", "\\|") + "`"
                    : p.IsFlag ? $"a flag: `{p.Name}` or `not {p.Name}`" : p.Type ?? "any value";
                // A map parameter with a type gets a link when that type has its own methods page,
                // instead of the placeholder text.
                var type = p.Fields.Count > 0 && p.Type is not null ? TypeReference(p.Type) : placeholder;
                // Variadic wins over optional, and any parameter that is neither is shown as
                // required.
                var how = (p.Variadic ? "any number" : p.Optional ? "optional" : "required") + (p.Deprecated != null ? ", deprecated" : string.Empty);
                sb.Append($"- `{p.Name}` ({how}): {type}{(string.IsNullOrEmpty(p.Description) ? string.Empty : ". " + p.Description)}{(p.Deprecated != null ? ". " + Deprecated(p.Deprecated).Trim() : string.Empty)}\n");
            }
        }
        // Each map parameter gets its own bold heading and a nested field list.
        foreach (var options in parameters.Where(p => p.Fields.Count > 0))
        {
            sb.Append($"\n**`{options.Name}` fields**\n\n");
            WriteMapFields(sb, options, string.Empty);
        }
        // The Returns line is written only when some parameter is a map, so ordinary callables
        // keep the return type in their heading alone.
        if (parameters.Any(p => p.Fields.Count > 0) && c.ReturnType != null) sb.Append($"\nReturns {TypeReference(c.ReturnType)}.\n");
        // Uses the second and third parameters as the named-argument example: parameters (path,
        // mode, encoding) give `name(…, mode: …, encoding: …)`.
        if (parameters.Count > 1) sb.Append($"\nArguments can be named: `{c.Prefix}{c.Name}(…, {string.Join(", ", parameters.Skip(1).Take(2).Select(p => p.Name + ": …"))})`.\n");
        if (c.Example != null) sb.Append(Example(c.Example, format));
        return sb.ToString();
    }

    /// <summary>
    /// A type with its own methods page becomes a link; any other type, or a missing one written as
    /// "any", is shown as code.
    /// </summary>
    private string TypeReference(string type) => Catalog.MemberTypes.Contains(type) ? $"[`{type}`]({UriOf(DocsSite.TypeSlug(type))})" : "`" + (type ?? "any") + "`";

    private void WriteMapFields(StringBuilder sb, ParameterInfo owner, string indent)
    {
        // Recursion indents nested map fields by two more spaces for each level.
        foreach (var field in owner.Fields)
        {
            sb.Append($"{indent}- `{field.Name}` ({TypeReference(field.Type)}, {(field.Optional ? "optional" : "required")}). {field.Description}");
            // Default and example values are added only when present, on the same line as the
            // field.
            if (field.DefaultValue != null) sb.Append($" Default: `{field.DefaultValue}`.");
            if (field.Example != null) sb.Append($" Example: `{field.Example}`.");
            sb.Append('\n');
            if (field.Fields.Count > 0) WriteMapFields(sb, field, indent + "  ");
        }
    }

    public string? BuiltInType(string name, string format, int level = 1)
    {
        // Native types are looked up first, and basic types only when there is no native one, so a
        // native description always wins.
        var native = NativeTypes.Get(name);
        var basic = native == null ? BasicTypes.Get(name) : null;
        // Null tells the caller the name is neither a native nor a basic type.
        if (native == null && basic == null) return null;

        var sb = new StringBuilder($"{new string('#', level)} {name}\n\n");
        sb.Append($"{(native != null ? "A native type: text that is checked and tidied where it is made" : "A built-in type")}" +
            $"{(native?.Package != null ? ", from " + native.Package : string.Empty)}.\n\n");
        sb.Append((native?.Description ?? basic!.Description) + "\n");

        if (native != null)
        {
            // Every character outside a–z becomes an underscore, so "e-mail" gives
            // "$e_mail_value".
            var property = "$" + Regex.Replace(name, @"[^a-z]", "_") + "_value";
            // The sample is written in kscript and goes through Code, so it comes out in the
            // requested format when a conversion exists.
            sb.Append($"\nA value of it, written where the type is declared:\n\n```{Code($"{property}: {name} = {native.Example}\necho {property}\n", "kscript", format, out _)}```\n");
            // Extra rules are listed only when the native type has options beyond the common ones
            // named in the sentence.
            if (native.Options.Count > 0)
                sb.Append($"\nRules it takes besides `min`, `max`, `pattern`, `one_of` and `not`: {string.Join(", ", native.Options.Select(o => "`" + o + "`"))}.\n");
        }
        // The methods link is added only when the type has its own methods page.
        if (Catalog.MemberTypes.Contains(name)) sb.Append($"\nIts methods and fields: [{name} methods]({UriOf(DocsSite.TypeSlug(name))}).\n");
        sb.Append($"\nMore: [every built-in type]({UriOf("/reference/types")}) and [Types and validation]({UriOf("/guide/types")}).\n");
        return sb.ToString();
    }

    public string ErrorType(Runtime.ErrorType e, string format, int level = 1)
    {
        // Built as one running sentence: parent, then HTTP status, are appended before the closing
        // full stop.
        var sb = new StringBuilder($"{new string('#', level)} {e.Name}\n\nA built-in error type");
        if (e.Parent != null) sb.Append($" that extends `{e.Parent.Name}`");
        if (e.Status is { } status) sb.Append($", with HTTP status {status}");
        // Tags made of lowercase letters, such as <x>, are rewritten as inline code.
        sb.Append(".\n\n").Append(Regex.Replace(e.Description, "<([a-z]+)>", "`$1`"))
          .Append("\n\n");
        sb.Append($"`catch {e.Name}` catches it");
        // Only direct children are listed, in the order ErrorTreeOrder gives them.
        var children = DocsSite.ErrorTreeOrder().Where(c => c.Parent == e).Select(c => $"`{c.Name}`").ToList();
        sb.Append(children.Count > 0 ? " and the types that extend it: " + string.Join(", ", children) + "." : ".");
        if (e.Status != null) sb.Append($" When a KScript.Http route doesn't catch it, the route answers {e.Status}.");
        sb.Append("\n\nEvery error has `type`, `message`, `line`, `column`, `file`, `status` and `cause`");
        // The problems field is described only when the error type counts as a Shape error through
        // IsA.
        sb.Append(e.IsA("Shape") ? ", and a Shape error has `problems`: one `{ path, field, message }` for each problem.\n" : ".\n");
        // An example is written only when ErrorExamples has one for this error's name.
        if (ErrorExamples.All.TryGetValue(e.Name, out var example))
            sb.Append("\nExample:\n\n```").Append(Code(example, "kscript", format, out _)).Append("```\n");
        sb.Append($"\nMore: [Error types]({UriOf("/guide/language/errors")}) in the language guide, and [every built-in error type]({UriOf("/reference/errors")}).\n");
        return sb.ToString();
    }

    internal static string Example(string example, string format)
    {
        // Examples are stored as XML script, so they are converted to the requested format when
        // that is possible.
        var source = DocsSite.ExampleScript(example);
        return "\nExample:\n\n```" + Code(source, "xml", format, out _) + "```\n";
    }

    /// <summary>
    /// Appended to the <c>model</c> statement: extending, scopes and the built-in mixins,
    /// each with the guide page that explains it.
    /// </summary>
    private const string ModelExtras =
        "\r\nExtending: `model Page extends Publishable { ... }`, or a list of bases, `extends [UID, Publishable(hidden: [published_at])]`, where an option on a base changes it for this use. " +
        "A model takes its bases' fields, `validate` rules, methods, scopes and options (later bases win, and the model's own options win over all of them). It keeps its own `table`, `connection` and `auto_create`, and it is only a mixin if it says `mixin` itself. " +
        "Guide: kscript://docs/guide/data/models#extending-models\r\n" +
        "\r\nScopes: a method whose first parameter is `query`, such as `fn live(query) => $query->where(published: true)`, is a scope. Call it on the model, a query or a relation: `Post->live()->count()`. " +
        "Guide: kscript://docs/guide/data/queries#scopes\r\n" +
        "\r\nBuilt in: KScript.Auth ships the `Ownable` mixin (`lookup Ownable`). KScript.Data ships `Timestamps` (created_at, updated_at) and `SoftDeletes` (deleted_at): `model Post extends [Timestamps, SoftDeletes] { }`. " +
        "Every one: kscript://docs/guide/data/built-in-models-and-mixins\r\n";

    internal static string Agent(AgentNotes? notes)
    {
        // Returns an empty string when there are no notes or when none of the three are set, so
        // callers can always append it.
        if (notes == null) return string.Empty;
        var parts = new List<string>();
        if (notes.Prefer != null) parts.Add("- Prefer: " + notes.Prefer);
        if (notes.Avoid != null) parts.Add("- Avoid: " + notes.Avoid);
        if (notes.Pitfall != null) parts.Add("- Pitfall: " + notes.Pitfall);
        // Wrapped in newlines so the bullets form their own block between the description and what
        // follows.
        return parts.Count == 0 ? string.Empty : "\n" + string.Join("\n", parts) + "\n";
    }

    /// <summary>
    /// <c>**Deprecated.**</c>, the message and what to use instead, with a line break around it so it
    /// reads as its own paragraph.
    /// </summary>
    internal static string Deprecated(Deprecation? d)
    {
        // An empty string lets callers append this whether or not the item is deprecated.
        if (d == null) return string.Empty;
        var text = "**Deprecated.**";
        // Trailing full stops are trimmed before exactly one is added, so "Old name.." becomes
        // "Old name."; an empty message adds nothing.
        if (d.Message.Length > 0) text += " " + d.Message.TrimEnd('.') + ".";
        if (d.Replacement != null) text += " Use `" + d.Replacement + "` instead.";
        // The surrounding newlines make the note its own paragraph; table cells undo this through
        // Cell.
        return "\n" + text + "\n";
    }

    /// <summary>A retired or renamed name, on the language site and to an agent alike.</summary>
    internal static string Retired(string written, RetiredInfo r)
        => $"# {written} ({(r.Renamed ? "renamed" : "retired")})\n\n{r.Message(written)}\n";

    /// <summary>The <c>/cli/make</c> page: every <c>make</c> type and its options, with examples.</summary>
    private static string MakeCommands()
    {
        var sb = new StringBuilder("# kscript make commands\n\n" +
            "`kscript make <type> <name>` makes a file where the project keeps that kind of file. `kscript make --list` prints this list, and `kscript make <type> --help` prints one entry. " +
            "`kscript make templates` copies the templates to the project's `_templates` folder to change them or add types.\n");
        // Sections come from the built-in templates as MakeCommand.Grouped groups them, one
        // heading per group.
        foreach (var (group, stubs) in MakeCommand.Grouped(Scaffolder.BuiltInTemplates()))
        {
            sb.Append($"\n## {group}\n");
            foreach (var stub in stubs)
            {
                // A template without its own usage text shows "<name>" as its argument.
                sb.Append($"\n### kscript make {stub.Type}\n\n```sh\nkscript make {stub.Type} {stub.Usage ?? "<name>"}\n```\n");
                if (stub.Description is { } summary) sb.Append('\n').Append(summary).Append('\n');
                foreach (var option in stub.Options) sb.Append($"- `{option.Name}`: {option.Description}\n");
                // Examples are written only when the template has at least one, all inside one
                // shell block.
                if (stub.Examples.Count > 0) sb.Append($"\nExample:\n\n```sh\n{string.Join("\n", stub.Examples)}\n```\n");
            }
        }
        return sb.ToString();
    }

    private static string Cli()
    {
        var sb = new StringBuilder("# Command line\n\nEverything the `kscript` command does. `kscript --help` prints the same list.\n");
        foreach (var c in CliReference.Commands)
        {
            // The run and version commands get descriptive headings; every other command is headed
            // with its command line.
            var heading = c.Name == "run" ? "Running a script"
                : c.Name == "version" ? "--version and --help" : "kscript " + c.Name;
            sb.Append($"\n## {heading}\n\n```sh\n{c.Usage}\n```\n\n{c.Summary}\n");
            foreach (var o in c.Options) sb.Append($"- `{o.Name}`: {o.Description}\n");
            // The example table is written only for commands that provide examples.
            if (c.Examples != null)
            {
                sb.Append("\n| Command | What it does |\n| --- | --- |\n");
                foreach (var e in c.Examples) sb.Append($"| `{e.Command}` | {e.Does} |\n");
            }
        }
        return sb.ToString();
    }
}

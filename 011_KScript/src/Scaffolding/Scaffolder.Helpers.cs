/*
 * Turns a raw name such as "blog/first-post" into the placeholder values a template is rendered
 * with. It also loads the embedded built-in templates once and checks that a component name can
 * become a usable markup element. BuiltInTemplates reads each embedded resource under
 * TemplateNamespace, parses its header through Info and sorts the results by their position in
 * Categories. Values splits the name into a folder and a leaf and derives the spellings, title,
 * url and route params from them. It then lays the --options, the script format values and the
 * project's folders over those derived values.
 */
using System.Globalization;
using System.Reflection;
using KScript.Projects;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Scaffolding;

public static partial class Scaffolder
{
    /// <summary>
    /// Filled by the first BuiltInTemplates call and returned as is by every later call. Embedded
    /// resources cannot change while the assembly is loaded, so one read serves the whole process.
    /// </summary>
    private static List<StubInfo>? builtInCache;

    /// <summary>
    /// A sample name for each type, used in error messages such as "kscript make page about". The
    /// type is lowercased before matching, so "Page" also gets "about". Any type not listed falls
    /// back to "Example".
    /// </summary>
    internal static string Example(string type) => type.ToLowerInvariant() switch
    {
        "component" => "Hero",
        "page" => "about",
        "markdown" => "blog/first-post",
        "layout" => "main",
        "script" => "tidy-downloads",
        "test" => "checkout",
        "route" => "users",
        "controller" => "people",
        "request" => "NewPerson",
        "middleware" => "secure-headers",
        "view" => "people/show",
        "mail" => "welcome",
        "partial" => "footer",
        "css" => "site",
        "module" => "pricing",
        "type" => "Repo",
        "model" => "User",
        "migration" => "add_bio_to_users",
        "seeder" => "users",
        "native" => "Sku",
        "enum" => "Size",
        "const" => "limits",
        "storage" => "people",
        "cache" => "api-cache",
        "job" => "SendReminders",
        "schedule" => "prune-sessions",
        "window" => "settings",
        "config" => "staging",
        "env" => "base",
        "locale" => "fr",
        "logger" => "alerts",
        "error" => "PaymentFailed",
        "document" => "annual-report",
        "extension" => "date",
        "policy" => "BlogPost",
        "event" => "OrderPlaced",
        "listener" => "OrderPlaced",
        _ => "Example"
    };

    public static IReadOnlyList<StubInfo> BuiltInTemplates()
    {
        if (builtInCache != null)
        {
            return builtInCache;
        }

        var asm = typeof(Scaffolder).Assembly;
        // Flattens the categories into one array, so an index in it is a sort key: "route" is 0,
        // and "page" comes after the six route-group names at 6.
        var order = Categories.SelectMany(c => c.Names).ToArray();

        var templates = asm.GetManifestResourceNames()
            .Where(n => n.StartsWith(TemplateNamespace, StringComparison.Ordinal))
            .Select(n =>
            {
                var fileName = n.Substring(TemplateNamespace.Length);
                using var stream = asm.GetManifestResourceStream(n)!;
                using var reader = new StreamReader(stream);
                // Line endings are normalised to \n, so SplitHeader and the rendered output only
                // ever deal with \n.
                var source = reader.ReadToEnd().Replace("\r\n", "\n");
                return Info(TypeOf(fileName), fileName, source, null);
            })
            .OrderBy(t =>
            {
                var index = Array.IndexOf(order, t.Type);
                // Types that are in no category sort after every listed one and are then ordered
                // by name with an ordinal comparison.
                return index < 0 ? int.MaxValue : index;
            })
            .ThenBy(t => t.Type, StringComparer.Ordinal)
            .ToList();

        return builtInCache = templates;
    }

    /// <summary>
    /// The {placeholders} a template can use: the name as given (input, name), its spellings
    /// (kebab, snake, pascal, camel), the page's url, and --options.
    /// </summary>
    internal static Dictionary<string, string> Values(StubInfo template, string rawName, Dictionary<string, string>? options, ProjectConfig? project)
    {
        // For "blog/[slug]" the segments are ["blog", "[slug]"], the leaf is "[slug]" and the
        // directory is "blog/". A single-segment name gets an empty directory.
        var segments = rawName.Split('/');
        var leaf = segments[^1];
        var directory = segments.Length > 1 ? string.Join("/", segments.Take(segments.Length - 1)) + "/" : "";
        // A catch-all leaf must be at least three characters and wrapped in brackets, so "[]"
        // alone does not count.
        var catchAll = leaf.Length > 2 && leaf[0] == '[' && leaf[^1] == ']';
        var kebab = StubNames.Kebab(leaf);

        // Title from the file name, e.g. "about" => "About", "user-dashboard" => "User Dashboard".
        var title = StubNames.Title(catchAll ? (segments.Length > 1 ? segments[segments.Length - 2] : "Page") : leaf);

        // An index page takes its folder's name for a title.
        if (!catchAll && string.Equals(leaf, "index", StringComparison.OrdinalIgnoreCase))
        {
            title = StubNames.Title(segments.Length > 1 ? segments[segments.Length - 2] : "Home");
        }

        var path = directory + kebab;
        var url = path;
        // Strips a trailing index, so "index" becomes "" and "docs/index" becomes "docs".
        if (url == "index" || url.EndsWith("/index", StringComparison.Ordinal))
        {
            url = url.Substring(0, url.Length - "index".Length).TrimEnd('/');
        }

        // Lookups ignore case, so a key such as "Pascal" finds the same entry as "pascal".
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["type"] = template.Type,
            ["input"] = rawName,
            ["name"] = leaf,
            ["dir"] = directory,
            ["kebab"] = kebab,
            ["snake"] = StubNames.Snake(leaf),
            ["record"] = StubNames.Snake(leaf) == "user" ? "other" : StubNames.Snake(leaf),
            ["timestamp"] = Clock().ToString("yyyy_MM_dd_HHmmss", CultureInfo.InvariantCulture),
            ["pascal"] = StubNames.Pascal(leaf),
            ["camel"] = StubNames.Camel(leaf),
            ["title"] = title,
            ["path"] = path,
            ["url"] = url,
            // Route placeholders: "[id]" contributes "id", so a page at "[id]" can reject unknown params.
            ["params"] = string.Join(",", segments.Where(s => s.Length > 2 && s[0] == '[' && s[^1] == ']').Select(s => s.Substring(1, s.Length - 2)))
        };

        // Explicit --options win over everything else.
        foreach (var pair in options ?? new Dictionary<string, string>())
        {
            // Dashes in option names become underscores, so --model-update is stored as
            // model_update. Because this loop runs after the derived values are set, an option can
            // replace any of them, for example --title.
            values[pair.Key.Replace('-', '_')] = pair.Value;
        }

        // Syntax, quoting and indentation, resolved once for every generator that writes code.
        ScriptFormat.AddValues(values, ScriptFormat.Resolve(options, project));

        // Where each kind of file is expected to go, for `to:`. With a project these come from its
        // config; without one, from the documented defaults.
        foreach (var (name, fallback) in ProjectConfig.DefaultPaths)
        {
            // Each known kind gets a paths.<name> entry. It comes from the project when the
            // project defines that kind, otherwise from the default, and is normalised through
            // Folder.
            values["paths." + name] = Folder(project?.PathFor(name) ?? fallback);
        }

        // The project's own folder, relative to the site root.
        values["paths.project"] = project?.FilePath == null
            ? "."
            : Folder(Path.GetRelativePath(project.SiteRoot, project.Directory));
        // Takes the first extensions entry that names a plain folder: trimmed, with forward
        // slashes, no trailing slash, no * or ? wildcard and not an extension file name. Without
        // one it falls back to "extensions". paths.natives below follows the same rule.
        values["paths.extensions"] = Folder(project?.Extensions?.Select(e => e.Trim().Replace('\\', '/').TrimEnd('/'))
            .FirstOrDefault(e => e.Length > 0 && e.IndexOfAny(new[] { '*', '?' }) < 0 && !ProjectConfig.IsExtensionFileName(e))
            ?? "extensions");
        values["paths.natives"] = Folder(project?.Natives?.Select(e => e.Trim().Replace('\\', '/').TrimEnd('/'))
            .FirstOrDefault(e => e.Length > 0 && e.IndexOfAny(new[] { '*', '?' }) < 0 && !ProjectConfig.IsExtensionFileName(e))
            ?? "natives");

        // Views default to the project's views folder.
        if (!values.ContainsKey("views"))
        {
            // Only fills views when neither an option nor a derived value already set it.
            values["views"] = values["paths.views"];
        }

        return values;
    }

    /// <summary>
    /// Normalises a folder for templates. For example "\src\pages\ " becomes "src/pages", and an
    /// empty or slash-only path becomes ".".
    /// </summary>
    private static string Folder(string path) =>
        path.Replace('\\', '/').Trim().Trim('/') is { Length: > 0 } folder ? folder : ".";

    /// <summary>A component reuses its name at every call site, and its file is its markup element.</summary>
    private static void CheckComponentName(string kebab, string given)
    {
        // The kebab spelling is empty when the given name had no letters or digits, for example
        // "---".
        if (kebab.Length == 0)
        {
            throw new StubException($"'{given}' has no letters or digits to make a component name from.");
        }

        // A name such as "3d" is refused, and the message suggests the Pascal form of "x-3d".
        if (!char.IsLetter(kebab[0]))
        {
            throw new StubException(
                $"Component names must start with a letter, so <{kebab}> will not work. Try e.g. {StubNames.Pascal("x-" + kebab)}.");
        }

        // Names that CanBeComponent refuses are already taken by an HTML or KScript element. The
        // message suggests a "site-" prefix instead.
        if (!Pages.PageElementNames.CanBeComponent(kebab))
        {
            throw new StubException(
                $"<{kebab}> is already an HTML or KScript element, so a component with that name would never be used. " +
                $"Pick another name, e.g. {StubNames.Pascal("site-" + kebab)} for <site-{kebab}>.");
        }
    }
}

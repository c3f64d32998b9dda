using System.Text;
using KScript.Http;
using KScript.Language.Analysis;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax.Markup;

namespace KScript.Docs;

/// <summary>
/// The static reference: the project model, the routes of the site root, and the public
/// declarations in every source file -- each with its prose and its <![CDATA[<doc>]]> block.
/// </summary>
public sealed class ProjectGuide
{
    /// <summary>
    /// Files walked before giving up. The reference is cheap, but a site tree carrying build
    /// output continues well past that, and the overview page has no business scanning it whole.
    /// </summary>
    public static int MaxFiles { get; internal set; } = 400;

    /// <summary>Directories that are never walked.</summary>
    private static readonly string[] Skipped =
        ["node_modules", ".git", "_templates", "bin", "obj"];

    /// <summary>Top-level elements that declare something.</summary>
    private static readonly HashSet<string> Declares =
        new(StringComparer.Ordinal) { "fn", "type", "enum", "const", "let" };

    public string Directory { get; private init; }
    public string Name { get; private init; }
    public ProjectConfig? Project { get; private init; }
    public string Format { get; private init; }

    public List<ScriptFile> Files { get; } = [];
    public List<RouteRow> Routes { get; } = [];

    /// <summary>The error met while reading the routes, with its location when known.</summary>
    public string? RoutesError { get; private set; }

    /// <summary>Set when the walk stopped at <see cref="MaxFiles"/> - the rest still exist.</summary>
    public bool Truncated { get; private set; }

    /// <summary>
    /// Every scanned file and the project file's write times: the live-reload stamp.
    /// </summary>
    public string Stamp { get; private init; }

    public static ProjectGuide Read(string folder, ProjectConfig? project)
    {
        var directory = Path.GetFullPath(project?.Directory ?? folder);
        // The stamp covers every file found, beyond the cap too, so it matches what the poll's
        // Changes computes over the same walk.
        var scripts = Scripts(directory, project).ToList();

        var guide = new ProjectGuide
        {
            Directory = directory,
            Project = project,
            Name = project?.Name ?? Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar)),
            Format = DocsCommand.NormalizeFormat(project?.Make.Format) ?? "kscript",
            Stamp = Changes(scripts, project),
        };

        // True only when the walk overshot, which it does only when more scripts exist.
        guide.Truncated = scripts.Count > MaxFiles;

        foreach (var file in scripts.Take(MaxFiles))
        {
            var script = ReadScript(file, directory);
            if (script.Declarations.Count > 0) guide.Files.Add(script);
        }

        guide.ReadRoutes(project?.SiteRoot ?? directory, project);

        return guide;
    }

    /// <summary>
    /// Every file's write times, project config included - the cheap probe for the live-reload poll, so
    /// a tab left open does not rebuild the reference every few seconds.
    /// </summary>
    public static string Changes(string folder, ProjectConfig? project) =>
        Changes(Scripts(Path.GetFullPath(project?.Directory ?? folder), project).ToList(), project);

    private static string Changes(List<string> files, ProjectConfig? project)
    {
        // Without a project file, MinValue lets any script's time win.
        var newest = project?.FilePath is { } projectFile && File.Exists(projectFile)
            ? File.GetLastWriteTimeUtc(projectFile) : DateTime.MinValue;

        foreach (var file in files)
        {
            var time = File.GetLastWriteTimeUtc(file);
            if (time > newest) newest = time;
        }

        // The count catches a deleted file, which never raises the newest time. With no scripts
        // and no project file, the stamp is "0:0".
        return files.Count + ":" + newest.Ticks;
    }

    /// <summary>
    /// Every script under <paramref name="directory"/>: hidden and skipped directories, test files
    /// and excluded paths left out.
    /// </summary>
    internal static IEnumerable<string> Scripts(string directory, ProjectConfig? project)
    {
        var found = new List<string>();
        if (!System.IO.Directory.Exists(directory)) return found;

        var pending = new Stack<string>();
        pending.Push(directory);

        // The walk runs until it holds more than MaxFiles, not exactly MaxFiles, so Read can tell
        // a cut-off tree from one with exactly MaxFiles scripts. A whole directory is added at
        // once, so the list can overshoot by more than one.
        while (pending.Count > 0 && found.Count <= MaxFiles)
        {
            var current = pending.Pop();

            // IgnoreInaccessible skips unreadable directories rather than throwing. Hidden files
            // and directories are skipped here too.
            var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden };
            foreach (var file in System.IO.Directory.EnumerateFiles(current, "*", options))
            {
                if (IsScript(file) && !TestSettings.IsTestFileName(file) && project?.IsExcluded(file) != true) found.Add(file);
            }

            // Pushed in descending order so the stack pops them in ascending ordinal order. The
            // walk is depth-first by name, and the cap always keeps the same files.
            foreach (var sub in System.IO.Directory.EnumerateDirectories(current, "*", options).OrderByDescending(s => s, StringComparer.Ordinal))
            {
                var name = Path.GetFileName(sub);
                // Dot-named entries are skipped whatever their attributes. Skipped names match
                // case-insensitively.
                if (!name.StartsWith(".", StringComparison.Ordinal)
                    && !Skipped.Contains(name, StringComparer.OrdinalIgnoreCase)
                    && project?.IsExcluded(sub) != true) pending.Push(sub);
            }
        }

        // Read takes its first MaxFiles from this sorted order, not from the order the walk found
        // them.
        return found.OrderBy(f => f, StringComparer.Ordinal);
    }

    internal static bool IsScript(string path) => ScriptFiles.IsScript(path);

    // -----------------------------------------------------------------------
    // Sources
    // -----------------------------------------------------------------------

    internal static ScriptFile ReadScript(string file, string directory)
    {
        var relative = Path.GetRelativePath(directory, file).Replace('\\', '/');
        var format = file.EndsWith(".kscript", StringComparison.OrdinalIgnoreCase) ? "kscript" : "xml";
        var declarations = new List<Declaration>();

        var text = DiskFileSystem.Instance.ReadText(file);
        // An unreadable file yields no declarations, and Read then leaves it out.
        if (text is null) return new ScriptFile(relative, format, declarations);

        var analysis = Analyzer.AnalyzeFile(text, file, DiskFileSystem.Instance);
        var root = analysis.Markup.RootElements.FirstOrDefault();

        // Where the symbol kind does not tell a `type` from a `const`, the element name decides,
        // narrowed to what is public.
        foreach (var symbol in analysis.Symbols)
        {
            var element = symbol.DeclaringElement;
            // Only direct children of the first root element count; nested declarations are
            // ignored.
            if (element is null || element.Parent != root) continue;
            if (!Declares.Contains(element.Name)) continue;
            if (analysis.ExternalDeclarations.ContainsKey(symbol)) continue;
            if (symbol.Kind == SymbolKind.Import) continue;

            // Order matters: a function wins over the element name, and an element with enum
            // values is an enum even if its name is not.
            var kind =
                symbol.Kind == SymbolKind.Function ? "function" :
                element.Name == "type" ? "type" :
                element.Name == "enum" || symbol.EnumValues is not null ? "enum" :
                symbol.Kind == SymbolKind.Variable ? "constant" :
                null;
            if (kind is null) continue;

            var doc = DocComment.Parse(element.Documentation);
            var signature = kind == "function" ? symbol.TypedSignature : symbol.Name;
            var xml = kind == "function" ? null : ToXml(element);

            declarations.Add(new Declaration(
                kind, symbol.Name, signature, doc?.Summary, doc, xml,
                analysis.Source.GetPosition(symbol.DeclarationSpan.Start).Line + 1));
        }

        // Listed in source order, whatever order the symbols came in.
        declarations.Sort((a, b) => a.Line.CompareTo(b.Line));
        return new ScriptFile(relative, format, declarations);
    }

    // -----------------------------------------------------------------------
    // Routes
    // -----------------------------------------------------------------------

    private void ReadRoutes(string siteRoot, ProjectConfig? project)
    {
        // A missing site root means no routes and no error.
        if (!System.IO.Directory.Exists(siteRoot)) return;

        try
        {
            var http = new HttpApp(siteRoot, project);
            if (!http.HasRoutes) return;

            foreach (var route in http.LoadRoutes().Routes)
            {
                Routes.Add(new RouteRow(
                    route.Methods.Count == 0 ? "ANY" : string.Join(" ", route.Methods),
                    route.Pattern.Path,
                    route.Name,
                    route.Target,
                    string.Join(", ", route.Middleware),
                    route.File is null ? null : Path.GetRelativePath(Directory, route.File).Replace('\\', '/') + ":" + route.Line));
            }
        }
        catch (Exception ex) when (ex is KScriptException or FileNotFoundException)
        {
            // Report the failure with its location, when known.
            RoutesError = ex is KScriptException kx && kx.Location is not null
                ? kx.Location + ": " + ex.Message
                : ex.Message;
            // Rows added before the failure are dropped, so the page shows the error and no
            // partial table.
            Routes.Clear();
        }
    }

    // -----------------------------------------------------------------------
    // XML, pretty-printed - each declaration's query target, shown as it will be read
    // -----------------------------------------------------------------------

    /// <summary>
    /// The element serialized back as XML: attributes, text, children, indented. Not byte-for-byte
    /// the source (whitespace between elements is dropped along with the rest of the insignificance),
    /// but the document itself.
    /// </summary>
    internal static string ToXml(MarkupElement e, int depth = 0)
    {
        var sb = new StringBuilder();
        var pad = new string(' ', depth * 2);
        sb.Append(pad).Append('<').Append(e.Name);

        foreach (var attribute in e.Attributes)
        {
            // Prose written as the `description` attribute is the element's own entry below - shown
            // once, as the markdown it is, not twice.
            if (attribute.Name == "description") continue;
            sb.Append(' ').Append(attribute.Name).Append("=\"").Append(Escape(attribute.ValueText ?? string.Empty)).Append('"');
        }

        var children = e.ChildElements.ToList();
        // This text is written only when there are no child elements. Beside children it is
        // dropped.
        var text = string.Concat(e.Children.OfType<MarkupText>().Select(t => t.Value)).Trim();

        if (children.Count == 0 && text.Length == 0) return sb.Append(" />").ToString();
        sb.Append('>');
        if (children.Count == 0) return sb.Append(Escape(text)).Append("</").Append(e.Name).Append('>').ToString();

        sb.Append('\n');
        foreach (var child in children) sb.Append(ToXml(child, depth + 1)).Append('\n');
        return sb.Append(pad).Append("</").Append(e.Name).Append('>').ToString();
    }

    /// <summary>
    /// The ampersand goes first. Otherwise the entities made by the later replacements would be
    /// escaped again, so "&lt;" would become "&amp;amp;lt;".
    /// </summary>
    private static string Escape(string text) => text
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    public sealed record Declaration(string Kind, string Name, string Signature, string? Summary, DocComment? Doc, string? Xml, int Line);

    public sealed record ScriptFile(string Path, string Format, IReadOnlyList<Declaration> Declarations);

    public sealed record RouteRow(string Methods, string Path, string Name, string Target, string Middleware, string? File);
}

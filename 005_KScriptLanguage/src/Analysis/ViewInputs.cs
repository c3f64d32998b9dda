/*
 * Collects the values that script calls pass to one view file, grouped by input name. Find
 * resolves the project root, builds the set of names the view can be called by, and walks the
 * project's script files. It hands each file that passes a quick text check to CallsIn. CallsIn
 * analyses the file once, infers the shape of every map entry and named argument in each
 * `view("...")` call, and caches that list under Gate by full path for as long as the file text
 * stays identical. ViewNames and ViewExists list and probe view files under the root's `views`
 * directory.
 */
using KScript.Language.Catalog;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis
{
/// <summary>
/// Finds the inputs a view is given: the project's KScript files are scanned for
/// <c>view("...")</c> calls that name the view, and each key of a map argument
/// and each named argument becomes an input with its inferred shape.
/// </summary>
public static class ViewInputs
{
    /// <summary>
    /// Guards every read and write of Cache; the analysis runs outside the lock, so two callers can
    /// analyse the same file and the later write wins.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Keyed by full path; each entry holds the exact text that was analysed and the calls found in
    /// it.
    /// </summary>
    private static readonly Dictionary<string, (string Text, List<(string View, ViewInput Input)> Calls)> Cache
        = new(StringComparer.Ordinal);
    /// <summary>
    /// Once this many files are cached the whole cache is cleared before the next entry is added;
    /// entries are not evicted one by one.
    /// </summary>
    internal static int CacheLimit = 512;
    internal static readonly string[] ViewExtensions = { ".html", ".htm", ".md" };

    public static Dictionary<string, List<ViewInput>> Find(
        string path,
        IFileSystem files,
        LanguageCatalog catalog)
    {
        // Each list holds one entry per call site that passes that input name, across all scanned
        // files.
        Dictionary<string, List<ViewInput>> inputs = new(StringComparer.Ordinal);
        string full = Path.GetFullPath(path);
        string root = ProjectUsage.ProjectRoot(Path.GetDirectoryName(full), files);
        // Outside a project nothing is scanned and the empty map is returned.
        if (root is null)
        {
            return inputs;
        }

        HashSet<string> names = NamesOf(full, root);
        string baseName = Path.GetFileNameWithoutExtension(full);
        foreach (string file in ProjectUsage.ProjectFiles(root, true, files))
        {
            if (MarkupParser.KindFromPath(file) != DocumentKind.Script)
            {
                continue;
            }

            string text = files.ReadText(file);
            // Every name from NamesOf contains the view's base name, and both this check and the
            // later match ignore case. So skipping files without the base name never drops a
            // matching literal. For example, for `views/users/list.html` the text must contain
            // "list".
            if (text is null || text.IndexOf("view(", StringComparison.Ordinal) < 0 ||
                text.IndexOf(baseName, StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            // A file's `view(...)` calls are found once; every call to the view being
            // rendered is a match.
            foreach ((string view, ViewInput input) in CallsIn(file, text, files, catalog))
            {
                // The name set ignores case, so a call to "Users/List" matches
                // `views/users/list.html`.
                if (!names.Contains(view))
                {
                    continue;
                }

                if (!inputs.TryGetValue(input.Name, out List<ViewInput> all))
                {
                    inputs[input.Name] = all = new List<ViewInput>();
                }

                all.Add(input);
            }
        }

        return inputs;
    }

    internal static void ClearCache()
    {
        lock (Gate)
        {
            Cache.Clear();
        }
    }

    /// <summary>
    /// Worked example: root `/p` and view `/p/views/users/list.html` give "views/users/list.html",
    /// "views/users/list", "users/list.html" and "users/list". A view whose relative path starts
    /// with "../" gets no names, so no call can match it.
    /// </summary>
    internal static HashSet<string> NamesOf(string view, string root)
    {
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        string relative = Path.GetRelativePath(root, view).Replace('\\', '/');
        if (relative.StartsWith("../", StringComparison.Ordinal))
        {
            return names;
        }

        string[] forms =
        {
            relative,
            relative.StartsWith("views/", StringComparison.OrdinalIgnoreCase) ? relative[6..] : null
        };
        for (int i = 0; i < forms.Length; i++)
        {
            string form = forms[i];
            if (form is null)
            {
                continue;
            }

            names.Add(form);
            string extension = Path.GetExtension(form);
            if (extension.Length > 0)
            {
                names.Add(form[..^extension.Length]);
            }
        }

        return names;
    }

    internal static List<string> ViewNames(string root, IFileSystem files)
    {
        // Returns null, not an empty list, when the project has no `views` directory.
        string views = Path.Combine(root, "views");
        if (!files.DirectoryExists(views))
        {
            return null;
        }

        List<string> names = new();
        Stack<string> pending = new();
        pending.Push(views);
        // The depth-first walk stops taking directories once 2000 names are collected. The
        // directory being read is still finished, so the count can pass 2000.
        while (pending.Count > 0 && names.Count < 2000)
        {
            string directory = pending.Pop();
            // Files are read in ordinal order and children are pushed in descending order, so they
            // pop ascending and the listing is stable and alphabetical.
            foreach (string file in files.ListFiles(directory, "*").OrderBy(f => f, StringComparer.Ordinal))
            {
                string extension = Path.GetExtension(file);
                if (ViewExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                {
                    string relative = Path.GetRelativePath(views, file).Replace('\\', '/');
                    // Names are relative to `views`, use forward slashes and drop the extension,
                    // so `views/users/list.html` becomes "users/list".
                    names.Add(relative[..^extension.Length]);
                }
            }

            foreach (string child in files.ListDirectories(directory).OrderByDescending(d => d, StringComparer.Ordinal))
            {
                // Directories whose names start with a dot are not walked.
                if (!Path.GetFileName(child).StartsWith(".", StringComparison.Ordinal))
                {
                    pending.Push(child);
                }
            }
        }

        return names;
    }

    internal static bool ViewExists(string root, string name, IFileSystem files)
    {
        name = name.Replace('\\', '/').TrimStart('/');
        // A name that already ends in .html, .htm or .md is tried as given. Otherwise each
        // extension is appended in turn. Every candidate is looked for under `views` first and
        // then directly under the root.
        IEnumerable<string> candidates = ViewExtensions.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase))
            ? new[] { name }
            : ViewExtensions.Select(e => name + e);
        return candidates.Any(n =>
            files.FileExists(Path.Combine(root, "views", n)) ||
            files.FileExists(Path.Combine(root, n)));
    }

    private static List<(string View, ViewInput Input)> CallsIn(
        string file,
        string text,
        IFileSystem files,
        LanguageCatalog catalog)
    {
        string full = Path.GetFullPath(file);
        lock (Gate)
        {
            // A cached list is reused only while the stored text equals the current text exactly;
            // any edit triggers a fresh analysis.
            if (Cache.TryGetValue(full, out (string Text, List<(string View, ViewInput Input)> Calls) cache) && cache.Text == text)
            {
                return cache.Calls;
            }
        }

        List<(string View, ViewInput Input)> calls = new();
        // Only the calls are read, so the file's unused-code checks, which analyse the views
        // that lead back here, are left out.
        DocumentAnalysis analysis = Analyzer.AnalyzeFile(text, file, files, catalog);
        TypeInference types = new(catalog, analysis);
        foreach (ExpressionRegion region in analysis.Regions)
        {
            foreach (CommandCallNode call in region.Nodes.SelectMany(n => n.DescendantsAndSelf()).OfType<CommandCallNode>())
            {
                // Only calls named `view` with at least one argument count.
                if (call.Name != "view" || call.Arguments.Count == 0)
                {
                    continue;
                }

                // The first argument must be a string literal, so a call like `view(name)` with a
                // variable is never matched.
                if (call.Arguments[0].Value is not LiteralNode name || name.Kind != LiteralKind.String)
                {
                    continue;
                }

                string view = name.Value.Replace('\\', '/').Trim().TrimStart('/');
                string function = FunctionOf(region.Element);
                // The data map is the first unnamed argument after the view name, and only if it
                // is a map literal. Any other value there is ignored.
                MapNode data = call.Arguments.Skip(1).FirstOrDefault(a => a.Name is null)?.Value as MapNode;
                if (data is not null)
                {
                    foreach (MapEntryNode entry in data.Entries)
                    {
                        // Each map key becomes an input whose position is the key's span.
                        calls.Add((view, Input(analysis, region, entry.Key, types.Infer(entry.Value, region), entry.KeySpan, file, function)));
                    }
                }

                foreach (ArgumentNode argument in call.Arguments.Where(a => a.Name is not null))
                {
                    // Named arguments become inputs too, positioned at the argument name.
                    calls.Add((view, Input(analysis, region, argument.Name, types.Infer(argument.Value, region), argument.NameSpan, file, function)));
                }
            }
        }

        lock (Gate)
        {
            if (Cache.Count >= CacheLimit)
            {
                Cache.Clear();
            }

            Cache[full] = (text, calls);
        }

        return calls;
    }

    private static ViewInput Input(
        DocumentAnalysis analysis,
        ExpressionRegion region,
        string name,
        TypeShape shape,
        TextSpan span,
        string file,
        string function)
    {
        // Spans from the region's nodes are mapped to file offsets here before being turned into
        // line positions.
        TextSpan source = region.Source.ToSource(span);
        return new ViewInput(
            name,
            shape,
            file,
            analysis.Source.GetPosition(source.Start),
            analysis.Source.GetPosition(source.End),
            function);
    }

    /// <summary>
    /// Walks up from the region's element to the nearest `fn` element carrying a `name` attribute.
    /// Returns null when the call sits outside any named function.
    /// </summary>
    private static string FunctionOf(MarkupElement element)
    {
        for (MarkupElement current = element; current is not null; current = current.Parent)
        {
            if (current.Name == "fn" && current.GetAttributeValue("name") is { } name)
            {
                return name.Trim();
            }
        }

        return null;
    }
}
}

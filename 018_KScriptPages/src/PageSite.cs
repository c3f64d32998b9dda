using KScript.Projects;
using KScript.Runtime;
using KScript.Style;

namespace KScript.Pages;

/// <summary>
/// A folder of <c>.html</c> pages and static assets served over HTTP.
/// <para>
/// Supports the routing features the JS framework had: filename and folder
/// params (<c>[id].html</c>, <c>[category]/index.html</c>), resolution of
/// extension-less URLs, and <c>index.html</c> resolution for folders.
/// </para>
/// Hidden from the web (server-side only): names starting with <c>_</c>
/// and <c>.kscript</c> layout files.
/// <para>
/// <see cref="Resolve(string)"/> takes HTTP request paths. Library callers should
/// resolve application-relative paths with <c>System.IO.Path</c>.
/// </para>
/// </summary>
public sealed class PageSite
{
    public const string NotFoundFile = "_404.html";

    public PageSite(string root)
    {
        // Root is normalized to a full path once, so later Combine and GetRelativePath calls agree
        // on it.
        Root = Path.GetFullPath(root);
        if (!Directory.Exists(Root))
            throw new DirectoryNotFoundException($"Site folder not found: {root}");
    }

    public string Root { get; }
    public ConfigValue? StartupConfig { get; set; }

    /// <summary>
    /// The folder public-file requests resolve against, when set: <c>public/</c>
    /// for an application living in <c>src/</c> (set only by `kscript start`).
    /// </summary>
    public string? PublicRoot { get; set; }

    /// <summary>
    /// Cap, in bytes, of an incoming request body. Default <c>8388608</c>.
    /// </summary>
    /// <remarks>
    /// Longer declared bodies are rejected before the page starts;
    /// chunked bodies are rejected as soon as their received size is known.
    /// Anything larger expects <c>in.file</c>.
    /// </remarks>
    /// <example><code>site.UploadLimit = 32 * 1024 * 1024;</code></example>
    /// See <href>docs/http-requests#uploading-files</href>
    public long UploadLimit { get; set; } = 8 * 1024 * 1024;

    /// <summary>
    /// Cap, in bytes, on the request body a page's reader
    /// (<c>in.text</c>/<c>in.params</c>/<c>in.json</c>) may buffer.
    /// </summary>
    /// <remarks>
    /// Default is <c>1048576</c>. Larger declared bodies are
    /// rejected before the page reads them and chunked bodies are rejected once their received size passes the cap.
    /// <see href="docs/http-requests">docs/http-requests</see>
    /// <see href="docs/limits-and-errors">docs/limits-and-errors</see>
    /// </remarks>
    /// <example><code>site.BodyLimit = 2 * 1024 * 1024;</code></example>
    public long BodyLimit { get; set; } = 1 * 1024 * 1024;

    /// <summary>
    /// Wall-clock limit on each request — command bodies and <c>fetch</c> calls. Default
    /// is one minute; <c>null</c> lets requests run unbounded. An origin's
    /// <c>http.timeout:</c> in its <c>_http.yaml</c> raises this for that origin.
    /// </summary>
    public TimeSpan? RequestTimeout { get; set; } = HttpSettings.DefaultTimeout;

    /// <summary>The outbound-request policy for this site — origins and limits, built from YAML.</summary>
    public OutboundPolicy Outbound { get; set; } = new();
    /// <summary>Default HTTP response headers for every response (<href>docs/http-headers</href>); on a response page's own header the page's value wins. Per-origin and per-folder headers live in <c>public/_http.yaml</c> (<href>docs/http-respond-yaml</href>).</summary>
    public Dictionary<string, string> Headers { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The folder, relative to <see cref="Root"/>, that holds the locale files.</summary>
    public string LocalesFolder { get; set; } = "locales";

    /// <summary>
    /// Default header set automatically applied by the runtime unless the
    /// user has specified it manually; are applied to every response.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DefaultHeaders = new Dictionary<string, string>(
        StringComparer.OrdinalIgnoreCase)
    {
        ["X-Content-Type-Options"] = "nosniff",
        ["Referrer-Policy"] = "strict-origin-when-cross-origin",
        ["X-Frame-Options"] = "SAMEORIGIN"
    };

    /// <summary>Response headers for a document route: built-ins, then programmatic headers, then the page's own <code>@http.header</code> values.</summary>
    internal Dictionary<string, string> HeadersFor(PageResult result)
    {
        // Order sets precedence, because TryAdd never overwrites: the page's own headers go in
        // first, then the programmatic Headers, then DefaultHeaders.
        Dictionary<string, string> headers = new(result.Headers, StringComparer.OrdinalIgnoreCase);

        foreach (KeyValuePair<string, string> entry in Headers)
            headers.TryAdd(entry.Key, entry.Value);

        // A Content-Security-Policy holding frame-ancestors, from either source, stops the default
        // X-Frame-Options from being added.
        bool framed = headers.TryGetValue("Content-Security-Policy", out string? csp)
            && csp is not null && csp.Contains("frame-ancestors", StringComparison.OrdinalIgnoreCase);

        foreach (KeyValuePair<string, string> entry in DefaultHeaders)
        {
            if (framed && entry.Key == "X-Frame-Options")
                continue;

            headers.TryAdd(entry.Key, entry.Value);
        }

        // A page or programmatic header set to an empty value takes its key before the defaults
        // are added, so the default is skipped, and then the empty entry is dropped here. This is
        // how a default header gets suppressed. ToList copies the keys first because removing
        // entries while enumerating the dictionary would throw.
        foreach (string key in headers.Where(h => string.IsNullOrEmpty(h.Value)).Select(h => h.Key).ToList())
            headers.Remove(key);

        return headers;
    }

    /// <summary>
    /// Sends the generic <code>500</code> response instead of the exception message as the response body.
    /// </summary>
    public bool HideErrorDetails { get; set; }

    public HashSet<string> HiddenFolders { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> HiddenFiles { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Two to twelve letter or digit prefix is a candidate locale.
    /// </summary>
    private bool IsLocalePrefix(string segment)
    {
        // Accepts 2 to 12 letters, digits, '-' or '_'; "de", "pt-BR" and "zh_Hant" all pass.
        if (segment.Length < 2 || segment.Length > 12 || !segment.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_'))
            return false;

        // A real file or folder of the same name under Root always wins over a locale.
        if (File.Exists(Path.Combine(Root, segment)) || Directory.Exists(Path.Combine(Root, segment)))
            return false;

        string folder = Path.Combine(Root, LocalesFolder);
        // A locale exists when LocalesFolder holds a folder of that name, or a .json, .yaml or
        // .yml file with that name.
        return Directory.Exists(Path.Combine(folder, segment))
            || new[] { ".json", ".yaml", ".yml" }.Any(e => File.Exists(Path.Combine(folder, segment + e)));
    }

    /// <summary><c>.env</c>, <c>.yaml</c>, <c>.yml</c>, and <c>config.</c>/<c>kscript.</c>-named <c>.json</c> files are read for configuration values and never served directly.</summary>
    internal static bool IsConfigFile(string name)
    {
        string extension = Path.GetExtension(name).ToLowerInvariant();
        if (extension is ".yaml" or ".yml" or ".env")
            return true;

        // "config.prod.json" and "kscript.json" are config files, but "app.json" is not.
        return extension == ".json"
            && (name.StartsWith("config.", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("kscript.", StringComparison.OrdinalIgnoreCase));
    }

    private static readonly string[] ProjectFileNames =
    {
        "Dockerfile", "Makefile", "package.json", "package-lock.json"
    };

    private static readonly string[] ProjectFileExtensions =
    {
        ".sqlite", ".sqlite3", ".db", ".log"
    };

    /// <summary>Project-internal files (build scripts, runtime data, lock files) are never served over HTTP.</summary>
    internal static bool IsProjectFile(string name)
    {
        // This also catches variants such as "Dockerfile.dev".
        if (ProjectFileNames.Contains(name, StringComparer.OrdinalIgnoreCase)
            || name.StartsWith("Dockerfile.", StringComparison.OrdinalIgnoreCase))
            return true;

        // Strips a database side-file suffix before the extension test: "data.db-wal" becomes
        // "data.db", which is hidden.
        foreach (string suffix in new[] { "-wal", "-shm", "-journal" })
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                name = name[..^suffix.Length];

        return ProjectFileExtensions.Contains(Path.GetExtension(name).ToLowerInvariant());
    }

    /// <summary>
    /// Asks whether a URL path belongs to a declared command endpoint. When set,
    /// the resolver consults it before any file or route shape,
    /// so the endpoints pass (<href>docs/http-command-endpoints</href>).
    /// </summary>
    public Func<string, bool>? IsRoutedPath { get; set; }

    /// <summary>Renders one document page. Set by the host, which also supplies <c>IsRoutedPath</c> (<href>docs/http-command-endpoints</href>).</summary>
    public Func<PageRoute, Dictionary<string?, object?>?, PageResult>? RenderPage { get; set; }

    /// <summary>
    /// Resolves a request URI path (for example <c>/posts/42?x=1</c>) to a page
    /// or a static file inside <see cref="Root"/>.
    /// </summary>
    public PageRoute Resolve(string urlPath) => Resolve(urlPath, IsRoutedPath);

    /// <summary>
    /// Resolves a request path against an explicit set of declared command routes instead
    /// of <see cref="IsRoutedPath"/> — the Platform API endpoints resolve through the shared resolver.
    /// </summary>
    public PageRoute Resolve(string urlPath, Func<string, bool>? isRoutedPath) => Contained(Resolve(urlPath, isRoutedPath, localePrefix: true));

    /// <summary>
    /// Confines a resolved route to its folder: a file whose real path escapes
    /// the folder resolves to a 404.
    /// </summary>
    private PageRoute Contained(PageRoute route)
    {
        if (route.File is null || route.Kind == PageRoute.RouteKind.NotFound)
            return route;

        string folder = route.Folder ?? Root;
        // Routes from PublicFile are checked against PublicRoot; all others are checked against
        // Root.
        string? relative = RealPaths.RelativeInside(Path.Combine(folder, route.File), folder);
        if (relative is null)
            return NotFound();

        // a site file reached under another real path keeps the content rules
        // the URL resolver applies to that path
        if (route.Folder is null && relative != route.File.Replace('\\', '/'))
        {
            List<string> segments = relative.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();

            if (IsHidden(segments, relative)
                || IsProjectFile(segments[^1])
                || HiddenExtensions.Contains(Path.GetExtension(relative).ToLowerInvariant()))
                return NotFound();
        }

        return route;
    }

    /// <summary>
    /// False for a null path or one holding a backslash or a double slash.
    /// </summary>
    public static bool IsPlainPath(string? path) => path is not null
        && path.IndexOf('\\') < 0 && !path.Contains("//", StringComparison.Ordinal);

    private PageRoute Resolve(string urlPath, Func<string, bool>? isRoutedPath, bool localePrefix)
    {
        // Only the text before the first '?' is used. It is unescaped before any check, so
        // "%2e%2e" becomes ".." and is caught by IsHidden, and "%5C" becomes a backslash and is
        // caught by IsPlainPath.
        string pathAndQuery = Uri.UnescapeDataString((urlPath ?? "/").Split('?')[0]);

        // an embedder may pass a path the HTTP layer's own URI parsing has not normalized
        if (!IsPlainPath(pathAndQuery))
            return NotFound();

        List<string> segments =
            pathAndQuery.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();

        // label is the normalized '/'-joined path, and is empty for "/". The hiding rules and the
        // endpoint check both use it.
        string label = string.Join("/", segments);

        if (IsHidden(segments, label))
            return NotFound();

        if (localePrefix && segments.Count > 0 && IsLocalePrefix(segments[0]))
        {
            // The remainder is resolved with localePrefix off, so only one leading locale is
            // stripped. For example, "/en/en/x" keeps the second "en" as a path segment.
            PageRoute remainder = Resolve("/" + string.Join("/", segments.Skip(1)), isRoutedPath, localePrefix: false);
            return new PageRoute
            {
                Kind = remainder.Kind,
                File = remainder.File,
                Params = remainder.Params,
                Folder = remainder.Folder,
                Locale = segments[0]
            };
        }

        if (segments.Count > 0 && Stylesheets.IsStylesheet(segments[^1]))
            return NotFound();

        // a .css with no file of its own resolves to its .ks.css source
        if (segments.Count > 0 && segments[^1].EndsWith(".css", StringComparison.OrdinalIgnoreCase))
        {
            string joined = string.Join("/", segments);
            // "css/site.css" becomes "css/site.ks.css" by dropping the four characters ".css". An
            // actual .css file on disk takes precedence.
            string source = joined[..^4] + ".ks.css";

            if (!File.Exists(Path.Combine(Root, joined)) && File.Exists(Path.Combine(Root, source)))
                return new PageRoute { Kind = PageRoute.RouteKind.Stylesheet, File = source };
        }

        if (segments.Count > 0)
        {
            string joined = string.Join("/", segments);
            string fullPath = Path.Combine(Root, joined);

            // A project file found here is not returned at this step; the request goes on to the
            // public and page lookups.
            if (File.Exists(fullPath) && !IsProjectFile(segments[^1]))
            {
                string extension = Path.GetExtension(fullPath).ToLowerInvariant();

                if (HiddenExtensions.Contains(extension))
                    return NotFound();

                return CheckPageRoute(new PageRoute
                {
                    Kind = PageExtensions.Contains(extension)
                        ? PageRoute.RouteKind.Page
                        : PageRoute.RouteKind.Static,
                    File = joined
                }, label, isRoutedPath);
            }

            PageRoute? publicFile = PublicFile(joined);
            // A public file gives way when a declared command endpoint owns the same URL.
            if (publicFile is not null && (isRoutedPath is null || !isRoutedPath("/" + joined)))
                return publicFile;
        }

        // Falls back to route matching from Root; with no match, the route is not found and the
        // endpoint check does not apply.
        return CheckPageRoute(
            MatchPage(Root, segments, 0, new Dictionary<string, object>()) ?? NotFound(),
            label, isRoutedPath);
    }

    /// <summary><c>public/</c> as the static-file source for `kscript start`.</summary>
    private PageRoute? PublicFile(string rel)
    {
        if (PublicRoot is null)
            return null;

        string full = Path.GetFullPath(Path.Combine(PublicRoot, rel));
        // The trailing separator keeps a sibling such as "public2" from passing the prefix test
        // for "public".
        if (!full.StartsWith(Path.GetFullPath(PublicRoot).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            return null;

        return File.Exists(full)
            ? new PageRoute { Kind = PageRoute.RouteKind.Static, File = rel, Folder = PublicRoot }
            : null;
    }

    private bool IsHidden(IReadOnlyList<string> segments, string relative)
    {
        // Any segment that is "..", or that starts with '_' or '.', hides the whole path.
        if (segments.Any(s => s == ".." || s.StartsWith("_", StringComparison.Ordinal) || s.StartsWith(".", StringComparison.Ordinal)))
            return true;

        // HiddenFiles is compared against the full '/'-joined relative path, not the bare file
        // name.
        if (HiddenFiles.Contains(relative)
            || HiddenFolders.Any(folder => folder == "." || relative.Equals(folder, StringComparison.OrdinalIgnoreCase)
                                          || relative.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)))
            return true;

        if (segments.Count > 0 &&
            string.Equals(segments[^1], "kscript.json", StringComparison.OrdinalIgnoreCase))
            return true;

        // parsed by the framework for configuration values; never served directly
        if (segments.Count > 0 && IsConfigFile(segments[^1]))
            return true;

        if (segments.Any(s => s.Equals("node_modules", StringComparison.OrdinalIgnoreCase)))
            return true;

        // project documentation is part of the repository, not the site
        if (segments.Count == 1 && new[] { "AGENTS", "AGENTS.md", "CLAUDE", "CLAUDE.md", "README", "README.md" }.Contains(segments[0], StringComparer.OrdinalIgnoreCase))
            return true;

        return false;
    }

    private static readonly string[] PageExtensions = { ".html", ".htm", ".md" };
    private static readonly string[] HiddenExtensions = { ".xml", ".kscript" };

    /// <summary>
    /// Every document-page URL in the site, with its file and the names of its
    /// route params. A URL that resolves to another file, or that an earlier
    /// file already claims, is skipped.
    /// </summary>
    public IEnumerable<(string UrlPath, string File, string?[] ParamNames)> Pages(Func<string, bool>? isRoutedPath)
    {
        // Reparse points are skipped so links cannot make the walk loop or leave Root. Unreadable
        // folders are passed over instead of throwing.
        EnumerationOptions options = new()
        {
            AttributesToSkip = FileAttributes.ReparsePoint,
            IgnoreInaccessible = true
        };

        // seen is shared across the whole recursive walk, so a URL claimed in one folder cannot be
        // claimed again in a subfolder.
        HashSet<string> seen = new(StringComparer.Ordinal);
        return Enumerate(Root, Array.Empty<string>());

        IEnumerable<(string UrlPath, string File, string?[] ParamNames)> Enumerate(string directory, string[] parents)
        {
            // Claim order within one folder: non-index files before index files, then bracketed
            // params first, then by PageExtensions order (.html, .htm, .md), then by ordinal name.
            // The first file to claim a key in seen wins.
            string[] directFiles = Directory.EnumerateFiles(directory, "*", options)
                .Where(file => PageExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                .OrderBy(file => Path.GetFileNameWithoutExtension(file).Equals("index", StringComparison.OrdinalIgnoreCase))
                .ThenBy(file => IsParam(Path.GetFileNameWithoutExtension(file), out _)
                    ? -1 : Array.IndexOf(PageExtensions, Path.GetExtension(file).ToLowerInvariant()))
                .ThenBy(file => file, StringComparer.Ordinal)
                .ToArray();

            foreach (string file in directFiles)
            {
                string[] segments = parents.Append(Path.GetFileName(file)).ToArray();
                string relative = string.Join("/", segments);
                if (IsHidden(segments, relative))
                    continue;

                string urlFile = Path.GetFileNameWithoutExtension(file);
                segments = urlFile.Equals("index", StringComparison.OrdinalIgnoreCase)
                    ? parents
                    : parents.Append(urlFile).ToArray();

                List<string?> names = new();
                string[] encoded = segments.Select(part =>
                {
                    if (!IsParam(part, out string? name))
                        return Uri.EscapeDataString(part);

                    names.Add(name);
                    return "{" + name + "}";
                }).ToArray();
                string urlPath = "/" + string.Join("/", encoded);

                // Only param-free URLs can be resolved literally. A page is listed only if its URL
                // lands back on this same file, and not on a locale-prefixed route, a static file,
                // a command endpoint or a sibling with an earlier extension.
                if (names.Count == 0)
                {
                    PageRoute route = Resolve(urlPath, isRoutedPath);
                    if (route.Kind != PageRoute.RouteKind.Page || route.File != relative)
                        continue; // the URL resolves to another file
                }

                // Every param is written as "{}" here, so "[id].html" and "[slug].html" in one
                // folder share a key and only the first is listed.
                string key = "/" + string.Join("/",
                    segments.Select(part => IsParam(part, out _) ? "{}" : Uri.EscapeDataString(part)));
                if (!seen.Add(key))
                    continue; // index.html and index.md (or the like) claim the same URL

                yield return (urlPath, relative, names.ToArray());
            }

            // Subfolders are walked after the folder's own files, in ordinal order, so the listing
            // order is stable.
            foreach (string dir in Directory.EnumerateDirectories(directory, "*", options)
                .OrderBy(d => d, StringComparer.Ordinal))
            {
                string[] segments = parents.Append(Path.GetFileName(dir)).ToArray();
                if (IsHidden(segments, string.Join("/", segments)))
                    continue;
                foreach (var page in Enumerate(dir, segments))
                    yield return page;
            }
        }
    }

    /// <summary>
    /// A page whose URL, in any of its spellings, belongs to a declared command
    /// endpoint resolves to not found, so the endpoint keeps that URL.
    /// </summary>
    private static PageRoute CheckPageRoute(PageRoute page, string relative, Func<string, bool>? isRoutedPath)
    {
        if (page.Kind != PageRoute.RouteKind.Page || isRoutedPath is null)
            return page;

        // Params are put back into the file path, so the route can be matched in every URL
        // spelling. For "posts/[id].html" with id=42, the spellings are "/posts/42.html" and
        // "/posts/42". For "blog/index.md", they are "/blog/index.md", "/blog/index" and "/blog";
        // the root index.html collapses to "/".
        string template = "/" + page.File;
        foreach (var (name, value) in page.Params)
            template = template.Replace("[" + name + "]", value.ToString(), StringComparison.Ordinal);

        // A Page route's file always ends with one of PageExtensions, so the extension is never
        // empty here.
        string withoutSuffix = template[..^Path.GetExtension(template).Length];
        bool index = withoutSuffix.EndsWith("/index", StringComparison.OrdinalIgnoreCase);
        string collapsed = index ? withoutSuffix[..^"/index".Length] : withoutSuffix;

        string[] candidates = new[]
        {
            "/" + relative,
            template,
            withoutSuffix,
            collapsed.Length == 0 ? "/" : collapsed
        }.Distinct().ToArray();

        return candidates.Any(isRoutedPath) ? NotFound() : page;
    }

    private static PageRoute NotFound() => new() { Kind = PageRoute.RouteKind.NotFound };

    private PageRoute? MatchPage(string dir, List<string> segments, int index, Dictionary<string, object> captured)
    {
        // When the segments run out, the folder's index page is used, tried in PageExtensions
        // order.
        if (index == segments.Count)
        {
            foreach (string extension in PageExtensions)
            {
                string candidate = Path.Combine(dir, "index" + extension);
                if (File.Exists(candidate))
                    return Page(candidate, captured);
            }
            return null;
        }

        string segment = segments[index];
        bool final = index == segments.Count - 1;

        // On the last segment, a file "segment.html/.htm/.md" is tried before a folder of the same
        // name.
        if (final)
        {
            foreach (string extension in PageExtensions)
            {
                string candidate = Path.Combine(dir, segment + extension);
                if (File.Exists(candidate))
                    return Page(candidate, captured);
            }
        }

        string sub = Path.Combine(dir, segment);
        if (Directory.Exists(sub))
        {
            PageRoute? route = MatchPage(sub, segments, index + 1, captured);
            if (route != null)
                return route;
        }

        if (final)
        {
            // Ordinal: "[Text]" must win over "[id]" regardless of machine locale.
            foreach (string file in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
            {
                if (IsParam(Path.GetFileNameWithoutExtension(file), out string? param)
                    && PageExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                {
                    // captured is copied so a capture made on one branch never leaks into sibling
                    // branches.
                    return Page(file, new Dictionary<string, object>(captured) { [param] = segment });
                }
            }
        }

        // Bracketed folders can capture any segment, including the last one; a null result falls
        // through to the next candidate.
        foreach (string child in Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal))
        {
            if (IsParam(Path.GetFileName(child), out string? param))
            {
                PageRoute? route = MatchPage(child, segments, index + 1,
                    new Dictionary<string, object>(captured) { [param] = segment });
                if (route != null)
                    return route;
            }
        }

        return null;
    }

    private static bool IsParam(string name, out string? param)
    {
        param = null;
        // "[]" is not a param; at least one character must sit between the brackets.
        if (name.Length > 2 && name[0] == '[' && name[^1] == ']')
        {
            param = name[1..^1];
            return true;
        }
        return false;
    }

    private PageRoute Page(string fullPath, Dictionary<string, object> captured) => new()
    {
        Kind = PageRoute.RouteKind.Page,
        File = Path.GetRelativePath(Root, fullPath).Replace('\\', '/'),
        Params = captured
    };
}

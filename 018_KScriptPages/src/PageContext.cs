using KScript.Projects;
using KScript.Runtime;
using KScript.Runtime.Dependencies;
using KScript.Syntax.Markup;
using System;
using System.Collections.Generic;
using System.IO;

namespace KScript.Pages
{
    /// <summary>
    /// State shared while one page is rendered: where the site lives, what the visitor asked for, and anything a nested
    /// page or component needs to reach back out to. File reads are kept inside the site folder, and a step
    /// budget keeps a runaway loop from hanging the server.
    /// </summary>
    public sealed class PageContext
    {
        public PageContext(string siteRoot, Dictionary<string, object> request = null)
        {
            // Made absolute so the prefix check in ResolveSitePath compares full paths.
            SiteRoot = Path.GetFullPath(siteRoot ?? WorkingFolder.Current);
            Request = request ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// The project root: where pages, data files, include folders and components are looked up — and the only place
        /// a script may read from.
        /// </summary>
        public string SiteRoot { get; }

        /// <summary>The incoming request as plain data.</summary>
        public Dictionary<string, object> Request { get; }

        /// <summary>
        /// Host-side per-request state a host can hang on the page. It lives only for this render.
        /// </summary>
        public Dictionary<string, object> HostItems { get; } = new Dictionary<string, object>();

        /// <summary>The most steps a script may run while this page renders.</summary>
        public long MaxSteps { get; set; } = 5000000L;

        /// <summary>The <c>[startup]</c> config entry, if any.</summary>
        public ConfigValue StartupConfig { get; init; }

        /// <summary>The live event this render answers, if any — see <see cref="LiveEvent"/>.</summary>
        public LiveEvent Live { get; set; }

        /// <summary>Whether the host may write live route files for this request.</summary>
        public bool CanWriteLiveFiles { get; set; }

        /// <summary>Asked the first time the route proof text is needed.</summary>
        public Func<string> RoutedLiveProof { get; set; }

        private string routeProof;
        /// <summary>
        /// Cached only once non-null; a null result means the callback is asked again next time.
        /// </summary>
        internal string RouteProof => routeProof ??= RoutedLiveProof?.Invoke();

        /// <summary>The host's note for why live rendering can't be offered for this request.</summary>
        public Func<string> LiveUnavailable { get; set; }

        /// <summary>The entry page's path relative to the site root.</summary>
        internal string EntryFile { get; set; }

        /// <summary>True while running a live action.</summary>
        internal bool InLiveAction { get; set; }

        /// <summary>Targets of <c>liveStream</c> in the current page.</summary>
        internal HashSet<string> LiveStreamTargets { get; set; }

        /// <summary>A redirect a live event asked for.</summary>
        internal string LiveRedirect { get; set; }

        /// <summary>A download a live event collected.</summary>
        internal Dictionary<string, object> LiveDownload { get; set; }

        /// <summary>Set when the host should skip rendering after a live event.</summary>
        internal bool SkipLiveRender { get; set; }

        internal bool ContainsModelForm;

        internal PageResult Finish(PageResult result)
        {
            // Reads the field, not the property, so only a render that actually asked for the
            // route proof is marked uncacheable, and the callback is never run here.
            if (ContainsModelForm || routeProof is not null)
                result.Headers["Cache-Control"] = "private, no-store";
            return result;
        }

        internal PageRuntime Runtime => runtime ??= new PageRuntime(this);
        private PageRuntime runtime;

        /// <summary>Resolves <paramref name="path"/> (as written in a script) against the site root, refusing anything that would escape it.</summary>
        public string ResolveSitePath(string path, string @where = null)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new PageException("Missing file path" + (@where is null ? "" : $" ({@where})") + ".");
            // Leading slashes are stripped so "/x" means site-relative; a rooted second argument
            // would make Path.Combine drop the site root. GetFullPath then collapses any "..".
            var full = Path.GetFullPath(Path.Combine(SiteRoot, path.TrimStart('/', '\\')));
            // The trailing separator keeps a sibling folder from passing the prefix test: with
            // root "/srv/site", "/srv/site2/a" would match a bare "/srv/site" prefix but not
            // "/srv/site/".
            var root = SiteRoot.EndsWith(Path.DirectorySeparatorChar) ? SiteRoot : SiteRoot + Path.DirectorySeparatorChar;
            // The root itself has no trailing separator, so it is allowed by the equality test.
            if (!full.StartsWith(root, StringComparison.Ordinal) && full != SiteRoot)
                throw new PageException($"'{path}' is outside the site folder{(@where is null ? "" : $" ({@where})")}.");
            return full;
        }

        internal string ReadSiteFile(string path, string where)
        {
            var full = ResolveSitePath(path, where);
            if (!File.Exists(full)) throw new PageException($"File not found: {path} ({where}).");
            return DependencyTrace.ReadText(full);
        }

        /// <summary>
        /// Still throws for a blank path or one outside the site folder rather than returning
        /// false.
        /// </summary>
        internal bool SiteFileExists(string path) => File.Exists(ResolveSitePath(path, null));

        /// <summary>
        /// Looked up once per context; falls back to "_components" when there is no config or no
        /// entry.
        /// </summary>
        internal string ComponentsFolder => componentsFolder ??= ProjectConfig.FindAndLoad(SiteRoot)?.PathFor("components") ?? "_components";
        private string componentsFolder;

        /// <summary>
        /// Null results are cached too, so a tag with no script isn't searched again; tags
        /// differing only in case share one entry.
        /// </summary>
        private readonly Dictionary<string, string> componentFiles = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Site-root-relative path of the component script for a tag (e.g. "Nav"), or null if there isn't one — see <see cref="ComponentScript.FindFile"/>.</summary>
        internal string ComponentFile(string tag) =>
            componentFiles.TryGetValue(tag, out var file) ? file : componentFiles[tag] =
                ComponentScript.FindFile(ComponentsFolder, tag, SiteFileExists, path => ReadSiteFile(path, "component script"));

        // Live render state ---------------------------------------------------

        /// <summary>The list-item path stack at the current render position.</summary>
        internal List<string> LiveParents { get; } = new();

        /// <summary>Live effects collected during the render.</summary>
        internal List<object> LiveEffects { get; } = new();

        /// <summary>Occurrence counters per (file, line, col, parentPath) for component calls.</summary>
        internal Dictionary<(string File, int Line, int Col, string Parent), int> LiveComponentOccurrences = new();

        internal int LiveCounter;

        /// <summary>Nesting depth while rendering an included page body.</summary>
        internal int IncludeDepth;
    }
}

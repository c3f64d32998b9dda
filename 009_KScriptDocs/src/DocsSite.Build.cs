using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using KScript.Cli;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Pages;
using KScript.Updates;
using Markdig;

namespace KScript.Docs;

/// <summary>
/// Builds the kscript documentation site out of its own sources: the guides and the language catalog.
/// </summary>
public sealed partial class DocsSite
{
    private DocsSite(LanguageCatalog catalog, string version, bool includeInstallGuide)
    { Catalog = catalog; Version = version; this.includeInstallGuide = includeInstallGuide; }

    /// <summary>
    /// The bundled documentation, tracking kscript's own version unless another one is given.
    /// </summary>
    public static DocsSite Build(LanguageCatalog? catalog = null, string? version = null,
        Func<string, string?>? readGuide = null, bool includeInstallGuide = true)
    {
        var site = new DocsSite(catalog ?? LanguageCatalog.Default,
            version ?? SelfUpdater.CurrentVersion, includeInstallGuide);
        readGuide ??= ReadEmbeddedGuide;
        site.AddHome();
        // A guide whose file reads as null is left out.
        foreach (var guide in Guides)
            if (includeInstallGuide || guide.Slug != "install")
                if (readGuide(guide.File) is { } markdown)
                    site.AddGuide(guide, markdown);
        // The contents page lists the guides already in Pages, so it must come after them.
        site.AddContents();
        site.AddReference();
        site.AddModelsPage();
        site.AddDirectivesPage();
        site.AddEditorPage();
        site.AddEnvironmentPage();
        site.AddBuiltinPages();
        site.AddCli();
        site.AddMakeCommands();
        site.AddPlayground();
        site.AddNotFound();
        return site;
    }

    /// <summary>The language catalog.</summary>
    public LanguageCatalog Catalog { get; }

    /// <summary>The kscript release the site documents.</summary>
    public string Version { get; }

    /// <summary>Where the version switch fetches the other releases from.</summary>
    public string? VersionsUrl { get; set; }

    /// <summary>The stylesheet linked into every page.</summary>
    public string? Stylesheet { get; set; }

    public List<DocPage> Pages { get; } = [];
    public List<SearchEntry> Search { get; } = [];
    public string Format { get; set; } = "kscript";
    public bool EditLinks { get; set; } = true;
    public bool Published { get; set; }

    /// <summary>Normalises a page address to the form the pages are keyed by: a leading slash, no trailing one.</summary>
    internal static string PagePath(string path) => "/" + (path ?? string.Empty).Trim().Trim('/');

    /// <summary>
    /// Applies the site-specific changes the export options describe. Replacements come first,
    /// then what is added before and after a page, then what is hidden. Returns what matched nothing.
    /// </summary>
    public List<string> Customize(DocsExportOptions options)
    {
        var unmatched = new List<string>();
        Published = options.Published;
        // A published site has no edit links and no playground.
        if (Published) EditLinks = false;
        // An option left null keeps the current value.
        VersionsUrl = options.VersionsUrl ?? VersionsUrl;
        Stylesheet = options.Stylesheet ?? Stylesheet;
        foreach (var (what, markdown) in options.Pages)
            if (!Replace(what, markdown)) unmatched.Add(what);
        foreach (var (what, markdown) in options.Before)
            if (!AddTo(what, markdown, before: true)) unmatched.Add(what);
        foreach (var (what, markdown) in options.After)
            if (!AddTo(what, markdown, before: false)) unmatched.Add(what);
        var hide = options.Hide.Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => h.Trim()).ToList();
        if (Published) hide.Add("/playground");
        unmatched.AddRange(HidePages(hide));
        // This comes last so the contents page reflects the replaced and hidden pages.
        RebuildContents();
        return unmatched;
    }

    private void RebuildContents()
    {
        // The contents page is a sitemap, so it is rebuilt from the pages as they now are.
        if (Pages.RemoveAll(p => p.Path == "/guide") == 0) return;
        Search.RemoveAll(s => s.Url == "/guide" || s.Url.StartsWith("/guide#", StringComparison.Ordinal));
        AddContents();
    }

    /// <summary>
    /// Every guide and every topic in it, listed from the guides' own headings.
    /// </summary>
    private void AddContents()
    {
        var html = new StringBuilder("<h1>Contents</h1><p class=\"lead\">Every guide and every topic in it. Each topic has its own page; the names under it link to the place in the guide. For every built-in name, see the <a href=\"/reference/index\">A to Z</a>.</p>");
        var markdown = new StringBuilder("# Contents\n\nEvery guide and every topic in it.\n");
        var page = new DocPage { Path = "/guide", Title = "Contents", NavTitle = "Contents", Section = "Start here",
            Description = "Every guide and every topic in it, from the guides' own headings." };
        foreach (var group in Pages.Where(p => p.Source is not null && p.ParentPath is null).ToList().GroupBy(g => g.Section))
        {
            var id = "contents-" + Html.Slug(group.Key);
            html.Append($"<h2 id=\"{id}\">{Html.H(group.Key)}</h2>");
            page.Toc.Add((2, id, group.Key));
            markdown.Append($"\n## {group.Key}\n");
            foreach (var guide in group)
            {
                // Guide paths are "/guide/" plus the slug, and the first 7 characters are that
                // prefix. For example "/guide/install" gives the id "contents-guide-install".
                html.Append($"<h3 id=\"contents-guide-{guide.Path[7..]}\"><a href=\"{guide.Path}\">{Html.H(guide.NavTitle ?? guide.Title)}</a></h3>");
                markdown.Append($"\n### [{guide.NavTitle ?? guide.Title}]({guide.Path})\n\n");
                html.Append("<ul class=\"contents\">");
                // A level-2 heading opens a list item with a nested list, which stays open until
                // the next level-2 heading or the end of the guide. Levels 3 and deeper go into
                // it. Those that come before any level-2 heading are listed at the top level.
                var nested = false;
                foreach (var (depth, anchor, title) in guide.Toc)
                {
                    var topic = guide.Topics.FirstOrDefault(t => t.Path == guide.Path + "/" + anchor);
                    if (depth == 2)
                    {
                        if (nested) html.Append("</ul></li>");
                        html.Append($"<li><a href=\"{topic?.Path ?? guide.Path + "#" + anchor}\">{Html.H(title!)}</a><ul>");
                        markdown.Append($"- [{title}]({topic?.Path ?? guide.Path + "#" + anchor})\n");
                        nested = true;
                    }
                    else
                    {
                        html.Append($"<li><a href=\"{guide.Path}#{anchor}\">{Html.H(title!)}</a></li>");
                        markdown.Append($"  - [{title}]({guide.Path}#{anchor})\n");
                    }
                }
                if (nested) html.Append("</ul></li>");
                html.Append("</ul>");
            }
        }
        // A topic with nothing under it keeps no empty list.
        page.Body = html.ToString().Replace("<ul></ul>", string.Empty);
        page.Markdown = markdown.ToString();
        Add(page);
        // The contents page goes right after the home page.
        Pages.Remove(page);
        // FindIndex gives -1 when there is no home page, so the contents page then goes first.
        Pages.Insert(Pages.FindIndex(p => p.Path == "/") + 1, page);
    }

    public DocPage? Find(string path)
    {
        // Only slashes are trimmed, so "guide/" and "/guide" find the same page.
        path = "/" + (path ?? string.Empty).Trim('/');
        return Pages.FirstOrDefault(p => p.Path == path);
    }

    /// <summary>A guide out of this assembly. Null when the name has no guide.</summary>
    public static string? ReadEmbeddedGuide(string file) => ReadResource("KScript.Docs.Guides." + file);

    /// <summary>An asset out of this assembly. Null when the name has no asset.</summary>
    public static string? ReadAsset(string file) => ReadResource("KScript.Docs.Assets." + file);

    /// <summary>Everything <see cref="ReadEmbeddedGuide"/> can answer for.</summary>
    public static IEnumerable<string> GuideFiles =>
        typeof(DocsSite).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("KScript.Docs.Guides.", StringComparison.Ordinal)).Select(n => n[20..]);

    private static string? ReadResource(string name)
    {
        using var stream = typeof(DocsSite).Assembly.GetManifestResourceStream(name);
        if (stream is null) return null;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>Where a file under docs/ points: its own page if the site bundles it, the repository otherwise.</summary>
    internal static string LinkTarget(string target, string anchor, bool includeInstallGuide = true)
    {
        // An empty target is a link within the same page.
        if (target.Length == 0) return anchor;
        // A guide is found by its file name, with or without docs/ in front of it.
        var file = target.Replace("docs/", string.Empty);
        var guide = Guides.FirstOrDefault(g => string.Equals(g.File, file, StringComparison.OrdinalIgnoreCase));
        if (guide is not null)
            return includeInstallGuide || guide.Slug != "install" ? "/guide/" + guide.Slug + anchor : Repository + "/blob/master/docs/" + guide.File + anchor;
        if (target.StartsWith("/", StringComparison.Ordinal)) return target + anchor;
        // "../" is relative to the repository root, and anything else to docs/. For example
        // "../README.md" becomes Repository/blob/master/README.md.
        var inRepository = target.StartsWith("../", StringComparison.Ordinal) ? target[3..] : "docs/" + target;
        // A target with an extension is a file ("blob"), and one without is a folder ("tree").
        var file2 = Path.HasExtension(inRepository.TrimEnd('/'));
        return $"{Repository}/{(file2 ? "blob" : "tree")}/master/{inRepository.TrimEnd('/')}{anchor}";
    }

    internal string RenderMarkdown(string markdown, string fenceLanguage)
    {
        var blocks = new List<string>();
        var withSlots = Fence.Replace(markdown.Replace("\r\n", "\n"), m =>
        {
            // The first word of the info string is the language, and "try" anywhere marks it
            // runnable. For example "kscript try" is runnable kscript, while a bare "try" takes
            // the guide's fence language and is runnable only when that language is xml or
            // kscript.
            var tokens = m.Groups[2].Value.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var language = tokens.Length > 0 ? tokens[0] : fenceLanguage;
            if (language == "try") language = fenceLanguage;
            var tried = tokens.Contains("try") && (language == "xml" || language == "kscript");
            var body = m.Groups[3].Value;
            // An sh block becomes a command table when Html.CommandTable accepts it, and plain
            // code when it returns null.
            blocks.Add(tried ? Html.Try(body, language) : language == "sh" ? Html.CommandTable(body) ?? Html.Code(body, language) : Html.Code(body, language));
            // The placeholder stands on a line of its own, so Markdig passes it through as a raw
            // HTML block and does not wrap it in a paragraph.
            return $"\n<div data-block=\"{blocks.Count - 1}\"></div>\n";
        });
        var html = Markdig.Markdown.ToHtml(withSlots, Html.Pipeline);
        // "<table[ >]" matches only the table tag itself, not thead or tbody, so each table is
        // wrapped exactly once.
        html = Regex.Replace(html, "<table[ >]", m => "<div class=\"table\">" + m.Value).Replace("</table>", "</table></div>");
        html = Regex.Replace(html, "<div data-block=\"(\\d+)\"></div>", m => blocks[int.Parse(m.Groups[1].Value)]);
        html = Href.Replace(html, m => "href=\"" + Html.H(LinkTarget(m.Groups[1].Value, m.Groups[2].Value, includeInstallGuide)) + "\"");
        // Escaped pipes in table code spans show as plain pipes.
        return TableCodeSpan.Replace(html, m => m.Value.Replace("\\|", "|"));
    }

    /// <summary>
    /// Turns a guide's markdown into the page it serves. The prose is rendered here in C#:
    /// headings, paragraphs, lists, links and fenced blocks. A heading keeps the id it gets in
    /// the sidebar, a link to another guide follows the site's own path, and a fenced block
    /// becomes the same panel the page's own code uses, carrying its Try it button when kscript
    /// can run it.
    /// </summary>
    internal void AddGuide(Guide guide, string markdown)
    {
        var body = RenderMarkdown(markdown, guide.FenceLanguage);
        var title = guide.NavTitle;
        var heading = Heading.Match(body);
        // The guide's NavTitle is used unless the body opens with a level-1 heading.
        if (heading.Success && heading.Groups[1].Value == "1") title = Html.Text(heading.Groups[3].Value);
        // The description is the first paragraph's text, or empty when there is none.
        var description = Html.Text(Regex.Match(body, "<p>(.*?)</p>", RegexOptions.Singleline).Groups[1].Value);
        var page = new DocPage { Path = "/guide/" + guide.Slug, Title = title, NavTitle = guide.NavTitle,
            Section = guide.Section, Description = Shorten(description), Body = body, Source = guide.File };
        Add(page);
        AddGuideTopics(page, markdown);
        // Headings go into the search only when the guide produced no topic pages.
        AddHeadings(page, index: page.Topics.Count == 0);
    }

    private void AddHeadings(DocPage page, bool index = true)
    {
        foreach (Match heading in Heading.Matches(page.Body))
        {
            var level = int.Parse(heading.Groups[1].Value);
            // Level 1 is the page title and has no place in its table of contents.
            if (level < 2) continue;
            var title = Html.Text(heading.Groups[3].Value);
            page.Toc.Add((level, heading.Groups[2].Value, title));
            if (index) Search.Add(new() { Title = title,
                Url = page.Path + "#" + heading.Groups[2].Value, Section = page.Title, Kind = "heading", Text = string.Empty });
        }
    }

    /// <summary>Adds a page, and indexes it for the search. The error page is not in the search.</summary>
    private void Add(DocPage page)
    {
        Pages.Add(page);
        if (page.Path != "/404") Search.Add(new SearchEntry { Title = page.Title, Url = page.Path,
            Section = page.Section, Kind = "page", Text = page.Description });
    }

    /// <summary>One or two sentences of a page, for the search box to show under its title.</summary>
    internal static string Shorten(string text, int max = 180)
    {
        text = Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();
        if (text.Length <= max) return text;
        // The text is cut at the last space before max, unless that space is at index 40 or
        // earlier, in which case it is cut at max. For example, with a space at 172 in 200
        // characters the result is the first 172 characters, less any trailing , . ; or :,
        // followed by "…".
        var cut = text.LastIndexOf(' ', max);
        return text[..(cut > 40 ? cut : max)].TrimEnd(',', '.', ';', ':') + "…";
    }

    /// <summary>The sidebar's grouping, in reading order. Anything else comes after.</summary>
    public IEnumerable<(string section, List<DocPage> pages)> Navigation() =>
        Pages.Where(p => p.Section is not null && p.ParentPath is null)
            .GroupBy(p => p.Section!)
            .OrderBy(g => Array.IndexOf(SectionOrder, g.Key) is var order && order >= 0 ? order : 99)
            .Select(g => (g.Key, g.ToList()));

    /// <summary>The search index as JSON: one object per entry, with short keys and no empty values.</summary>
    public string SearchJson()
    {
        var index = new JsonArray();
        foreach (var entry in Search)
        {
            var item = new JsonObject();
            foreach (var (key, value) in new[] { ("t", entry.Title), ("c", entry.CodeTitle), ("u", entry.Url),
                ("s", entry.Section), ("k", entry.Kind), ("d", entry.Text) })
                if (value is not null) item[key] = value;
            index.Add(item);
        }
        return index.ToJsonString();
    }

    /// <summary>Writes the site to a folder kscript can serve: the pages under _pages, the assets and the route file.</summary>
    public void WriteTo(string folder)
    {
        Directory.CreateDirectory(folder);
        foreach (var page in Pages)
        {
            // "/" is written as index.html, and "/guide/x" as guide/x.html under _pages.
            var file = Path.Combine(folder, "_pages", PageFile(page.Path));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, Render(page));
        }
        var assets = Path.Combine(folder, "assets");
        Directory.CreateDirectory(assets);
        foreach (var name in new[] { "docs.css", "docs.js", "favicon.svg" })
            File.WriteAllText(Path.Combine(assets, name), ReadAsset(name));
        File.WriteAllText(Path.Combine(assets, "search.json"), SearchJson());
        File.WriteAllText(Path.Combine(folder, "routes.ks.xml"), RoutesFile);
    }

    public static string PageFile(string path) => (path == "/" ? "index" : path.Trim('/')) + ".html";

    /// <summary>Puts new content in place of a page's own, dropping its topics and its headings from the search.</summary>
    internal bool Replace(string path, string markdown)
    {
        var page = Find(path);
        // The error page cannot be replaced, though AddTo can still add to it.
        if (page is null || page.Path == "/404") return false;
        // The old topics are hidden first, so their pages, their search entries and the links to
        // them are gone before the body changes.
        HidePages(page.Topics.Select(t => t.Path).ToList());
        page.Topics.Clear();
        page.Body = RenderMarkdown(markdown, Format == "xml" ? "xml" : "kscript");
        page.Toc.Clear();
        page.TocCode.Clear();
        Search.RemoveAll(s => s.Kind == "heading" && s.Url.StartsWith(page.Path + "#", StringComparison.Ordinal));
        AddHeadings(page);
        return true;
    }

    /// <summary>Adds content to a page, right under its title or at its end.</summary>
    internal bool AddTo(string path, string markdown, bool before)
    {
        var page = Find(path);
        if (page is null) return false;
        var body = RenderMarkdown(markdown, Format == "xml" ? "xml" : "kscript");
        // Level-1 headings in added content do not go into the table of contents.
        var toc = Heading.Matches(body).Where(m => m.Groups[1].Value != "1")
            .Select(m => (int.Parse(m.Groups[1].Value), m.Groups[2].Value, Html.Text(m.Groups[3].Value))).ToList();
        if (before)
        {
            var first = FirstHeading.Match(page.Body);
            // Content added before goes right after the page's first heading, or at the very start
            // when the body has none.
            var at = first.Success ? first.Index + first.Length : 0;
            page.Body = page.Body.Insert(at, body);
            page.Toc.InsertRange(0, toc);
        }
        else
        {
            page.Body += body;
            page.Toc.AddRange(toc);
        }
        return true;
    }

    /// <summary>
    /// Removes pages, pages under a path ending in /*, or single entries named by page#id, with the
    /// links that pointed at them. Returns what matched nothing.
    /// </summary>
    internal List<string> HidePages(List<string> what)
    {
        var unmatched = new List<string>();
        var pages = new HashSet<string>(StringComparer.Ordinal);
        var entries = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in what)
        {
            if (item == "edit-links") { EditLinks = false; continue; }
            var hash = item.IndexOf('#');
            var path = PagePath(hash < 0 ? item : item[..hash]);
            if (hash >= 0)
            {
                var id = item[(hash + 1)..];
                var page = Find(path);
                // The id must occur as an id attribute in the page body, or the item counts as
                // unmatched.
                if (page is null || !page.Body.Contains(" id=\"" + id + "\"", StringComparison.Ordinal)) unmatched.Add(item);
                else entries.Add(page.Path + "#" + id);
                continue;
            }
            var under = path.EndsWith("/*", StringComparison.Ordinal);
            var prefix = under ? path[..^1] : null;
            var found = Pages.Where(p => under ? p.Path.StartsWith(prefix!, StringComparison.Ordinal) : p.Path == path).ToList();
            if (found.Count == 0 || found.Any(p => p.Path == "/" || p.Path == "/404")) unmatched.Add(item);
            else
                foreach (var page in found)
                {
                    pages.Add(page.Path);
                    // A hidden page takes its topic pages with it.
                    foreach (var topic in page.Topics) pages.Add(topic.Path);
                }
        }
        // With nothing to remove, the pages, the search and the links are left untouched.
        if (pages.Count == 0 && entries.Count == 0) return unmatched;
        Pages.RemoveAll(p => pages.Contains(p.Path));
        foreach (var page in Pages) page.Topics.RemoveAll(t => pages.Contains(t.Path));
        Search.RemoveAll(s =>
        {
            var hash = s.Url.IndexOf('#');
            // An entry goes with its page when the page part of its URL, before any '#', is
            // hidden.
            return pages.Contains(hash < 0 ? s.Url : s.Url[..hash]) || entries.Contains(s.Url);
        });
        foreach (var page in Pages)
        {
            foreach (var entry in entries.Where(e => e.StartsWith(page.Path + "#", StringComparison.Ordinal)))
            {
                var id = entry[(page.Path.Length + 1)..];
                // Only a section with class "entry..." and this exact id is cut, from its tag to
                // the first "</section>" after it.
                page.Body = Regex.Replace(page.Body, "<section class=\"entry[^\"]*\" id=\"" + Regex.Escape(id) + "\">.*?</section>",
                    string.Empty, RegexOptions.Singleline);
                page.Toc.RemoveAll(t => t.Item2 == id);
            }
            // A link to what is gone goes too: as a whole where it stands on its own, keeping its words otherwise.
            page.Body = Link.Replace(page.Body, m =>
            {
                var target = m.Groups[2].Value;
                if (!pages.Contains(target) && !(m.Groups[3].Success && entries.Contains(target + "#" + m.Groups[3].Value))) return m.Value;
                return BlockLink.IsMatch(m.Groups[1].Value + m.Groups[4].Value) ? string.Empty : m.Groups[5].Value;
            });
        }
        return unmatched;
    }

    /// <summary>
    /// These two names are shown differently from their attribute names, and every other name is
    /// shown as it is, after an @.
    /// </summary>
    internal static string DirectiveName(AttributeInfo attribute) => attribute.Name switch
    {
        "live-use-" => "@live-use-name",
        "class-if" => "@class",
        _ => "@" + attribute.Name,
    };

    /// <summary>
    /// The trailing dash is dropped, so "live-use-" is anchored by "live-use".
    /// </summary>
    internal static string DirectiveAnchor(AttributeInfo attribute) => "directive-" + Html.Slug(attribute.Name.TrimEnd('-'));

    internal static IEnumerable<AttributeInfo> Handlers =>
        LiveAttributes.All.Where(a => a.Name.StartsWith("on-", StringComparison.Ordinal)).OrderBy(a => a.Name, StringComparer.Ordinal);

    internal static IEnumerable<AttributeInfo> OtherDirectives =>
        LiveAttributes.All.Where(a => !a.Name.StartsWith("on-", StringComparison.Ordinal)).OrderBy(a => a.Name, StringComparer.Ordinal);
}

/*
 * Registers script commands that report on an HTTP app's routing: listing declared routes and
 * file-based pages, testing or simulating a match against the route table, building asset URLs
 * from project configuration, and producing an XML sitemap. Current picks the app and route table,
 * taken from the active request when there is one and otherwise from a local app for the module or
 * working directory. Listed and matched routes both go through HttpInfo or PageInfo into Info, so
 * every command returns the same map shape. PageLabelKey reads a page's label key straight from
 * its source file, and RouteRequestFields separately describes request fields as value metadata.
 */
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using KScript.Markdown;
using KScript.Metadata;
using KScript.Pages;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Http;

// Introspection over a module's routes, both the declared ones and the file-based pages.
internal static class RouteCatalog
{
    internal static void Register(KScriptPackage.PackageBuilder p)
    {
        p.Command(new CallableInfo(CallableKind.Command, "routes",
                "Lists declared HTTP routes and canonical file-based pages. Filter by kind or the declared type of attached route data.",
                new[]
                {
                    new Signature(new[]
                    {
                        new ParameterInfo("kind", true, false, null, null, new[] { "page", "http" }),
                        new ParameterInfo("data_type", true, false, "A declared record type used by the routes' data option.", "type")
                        {
                            TypeConstraint = TypeArgumentConstraint.DeclaredRecord,
                            ResultField = "data"
                        },
                        new ParameterInfo("locale", true, false, type: "string")
                    })
                })
        {
            ReturnType = "list",
            ReturnShape = "{ kind: string, path: string, name: string, methods: string[], any_method: bool, parameters: string[], label_key: string, label: string, data: any }[]"
        }, c =>
        {
            var (app, table) = Current(c);
            // If the argument isn't a RecordType, the cast yields null and no data-type filter is
            // applied.
            var dataType = c.Arg(1, "data_type") as RecordType;
            var kind = c.Str(0, null);
            // A null kind lists both routes and pages. Any value other than http or page is
            // rejected.
            if (kind != null && kind != "http" && kind != "page")
                throw c.Error("kind must be page or http.", "Argument");
            var translator = Translator.For(c.Host, app.SiteRoot);
            var locale = c.Str(2, null);
            // Yields null when the translator has no entry for the key in this locale, so the
            // label field stays null instead of showing the raw key.
            string? label(string key) => translator.Has(key, locale) ? translator.Translate(key, null, locale) : null;
            // Only this command passes includeData, so only the routes listing carries copies of
            // route data.
            return Entries(app, table, kind, dataType, label, includeData: true);
        });

        p.Command("route_is", "name_or_pattern: string", "True if the current request matched this route name or canonical pattern.", "bool", c =>
        {
            var request = Request(c);
            // Outside a request, or when no route info map was recorded, nothing can have matched.
            if (request?.GetValueOrDefault(RequestFields.RouteInfo.Name) is not Dictionary<string, object?> information) return false;
            var requested = c.Str(0);
            // object.Equals is used, so a null name or path never matches the requested string.
            return Equals(information.GetValueOrDefault("name"), requested)
                || Equals(information.GetValueOrDefault("path"), requested);
        });

        p.Command("route_match", "path: string, method?: string", "Looks up a path and method without dispatching it. Returns status, route, parameters, and allowed methods.", "map", c =>
        {
            // The method defaults to GET and is upper-cased, so "post" matches a POST route.
            return Match(c, c.Str(0), c.Str(1, "GET").ToUpperInvariant());
        });

        p.Command("asset_url", "path: string", "Builds a public asset URL using assets.base and the optional assets.manifest map in project configuration.", "string", c =>
        {
            // Leading slashes are stripped, so "/app.js" and "app.js" look up the same manifest
            // key.
            var rawPath = c.Str(0).TrimStart('/');
            // Dot segments, backslashes and control characters are all rejected before any lookup.
            if (rawPath.Split('/').Any(segment => segment is "." or "..") || rawPath.Contains('\\') || rawPath.Any(char.IsControl))
                throw c.Error("An asset path must be relative to the public asset directory.", "Argument");
            var values = ConfigValue.For(c.Host, c.Module.Directory).Values;
            var assets = values.GetValueOrDefault("assets") as Dictionary<string, object?>;
            string path;
            // A missing manifest, a missing key or a non-string value all fall back to the raw
            // path. For example, a manifest {"app.js": "app.v2.js"} maps "app.js" to "app.v2.js".
            path = (assets?.GetValueOrDefault("manifest") as Dictionary<string, object?>)?.GetValueOrDefault(rawPath) as string ?? rawPath;
            var rawBase = assets?.GetValueOrDefault("base") as string ?? "/";
            // Trimming both sides leaves exactly one slash: base "/static/" with "app.js" gives
            // "/static/app.js", and no base gives "/app.js".
            return rawBase.TrimEnd('/') + "/" + path.TrimStart('/');
        });

        p.Command("sitemap", "paths: list, origin: string", "An XML sitemap for an explicit list of public paths, with the given HTTP or HTTPS origin.", "string", c =>
        {
            if (!Uri.TryCreate(c.Str(1), UriKind.Absolute, out var origin)
                || origin.Scheme is not ("http" or "https") || origin.AbsolutePath != "/"
                || origin.UserInfo.Length != 0 || origin.Query.Length != 0 || origin.Fragment.Length != 0)
                throw c.Error("origin must be an HTTP or HTTPS origin, such as https://example.com.", "Argument");

            XNamespace ns = "http://www.sitemaps.org/schemas/sitemap/0.9";
            // Ordinal set: paths that resolve to the same absolute URL appear once in the sitemap.
            var entries = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in c.List(0))
            {
                var path = Values.ToStr(item!);
                // Protocol-relative "//" paths, backslashes and brace placeholders such as
                // "/post/{id}" are rejected, since each entry must be one concrete URL under the
                // origin.
                if (!path.StartsWith('/') || path.StartsWith("//", StringComparison.Ordinal)
                    || path.Contains('\\') || path.Contains('{') || path.Contains('}')
                    || !Uri.TryCreate(origin, path, out var address))
                    throw c.Error($"'{path}' must be a concrete public path starting with /.", "Argument");
                // AbsoluteUri gives the escaped absolute form of the resolved address.
                entries.Add(address.AbsoluteUri);
            }
            return new XElement(ns + "urlset",
                    entries.Select(url => new XElement(ns + "url",
                        new XElement(ns + "loc", url)))).ToString();
        });
    }

    /// <summary>
    /// With no request context, the request map is read from the host's items instead.
    /// </summary>
    private static Dictionary<string, object?>? Request(CallContext call)
        => RequestContext.Current(call.Host)?.Request
           ?? call.Host.Items.GetValueOrDefault("KScript.I18n.Request") as Dictionary<string, object?>;

    internal static (HttpApp App, RouteTable Table) Current(CallContext call)
    {
        var current = RequestContext.Current(call.Host);
        // The request's own table is used only when a route or file matched. Otherwise the table
        // is taken from the app.
        if (current != null) return (current.App, current.Route != null || current.File != null ? current.Table : current.App.Table());
        // Without a request, the app comes from the module's directory (or the working directory)
        // when FileRoot is null, and from the working directory otherwise.
        var app = LocalApi.AppFor(call.Host.FileRoot == null ? call.Module?.Directory ?? call.Host.WorkingDirectory : call.Host.WorkingDirectory, true);
        return (app, app.Table());
    }

    internal static List<object?> Entries(HttpApp app, RouteTable table, string? kind = null, RecordType? dataType = null,
                                          Func<string, string?>? label = null, bool includeData = false)
    {
        var entries = new List<object?>();
        if (kind != "page")
            entries.AddRange(table.Routes
                .Where(route => dataType == null || route.Data is { } data && data.Type.SameDeclaration(dataType))
                .Select(route => HttpInfo(route, label, includeData)));
        // Pages carry no data, so any data_type filter leaves pages out entirely.
        if (kind != "http" && dataType == null)
            foreach (var page in app.PageSite.Pages(path => OwnsPath(app, table, path)))
                entries.Add(PageInfo(page.UrlPath, page.ParamNames.OfType<string>(), PageLabelKey(app, page.File), label));
        return entries;
    }

    // The label key a page declares. Markdown carries it in its own front matter, which is read
    // directly rather than through the render. An HTML page carries it as a meta element.
    internal static string? PageLabelKey(HttpApp app, string relativePath)
    {
        try
        {
            using var reader = File.OpenText(Path.Combine(app.SiteRoot, relativePath));
            if (Path.GetExtension(relativePath).Equals(".md", StringComparison.OrdinalIgnoreCase))
            {
                // Front matter counts only when the very first line is the opening marker.
                if (reader.ReadLine() != "---") return null;
                var lines = new List<string> { "---" };
                // At most 128 lines after the opening marker are read, stopping at the closing
                // marker.
                while (lines.Count < 129 && reader.ReadLine() is { } line)
                {
                    lines.Add(line);
                    if (line == "---") break;
                }
                // The collected lines are rejoined with '\n' plus a final newline and parsed as a
                // whole. Only a string label_key is returned.
                return MarkdownText.SplitFrontMatter(string.Join('\n', lines) + '\n').Meta
                    .GetValueOrDefault("label_key") as string;
            }
            // Only the first 32768 characters are scanned for the meta element.
            var block = new char[32768];
            // Comments are removed first, with Singleline so they may span lines, so a
            // commented-out meta tag is ignored.
            var head = Regex.Replace(new string(block, 0, reader.ReadBlock(block)), "<!--.*?-->", string.Empty, RegexOptions.Singleline);
            foreach (Match tag in Regex.Matches(head, "<meta\\s+[^>]*>", RegexOptions.IgnoreCase))
            {
                var attributes = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                // Only quoted attribute values are captured. A repeated attribute keeps its last
                // value.
                foreach (Match attribute in Regex.Matches(tag.Value, "(?<name>[a-z][\\w:-]*)\\s*=\\s*(?<quote>['\"])(?<value>.*?)\\k<quote>", RegexOptions.IgnoreCase))
                    attributes[attribute.Groups["name"].Value] = attribute.Groups["value"].Value;
                // The first meta whose name is kscript:label-key wins. Its content is
                // HTML-decoded, and null is returned if it has no content.
                if (string.Equals(attributes.GetValueOrDefault("name"), "kscript:label-key", StringComparison.OrdinalIgnoreCase))
                    return WebUtility.HtmlDecode(attributes.GetValueOrDefault("content"));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// A GET route also advertises HEAD unless HEAD is already listed. any_method is true when the
    /// route declared no methods.
    /// </summary>
    internal static Dictionary<string, object?> HttpInfo(Route route, Func<string, string?>? label, bool includeData = false)
        => Info("http", route.Pattern.Path, route.Name,
            route.Methods.Contains("GET") && !route.Methods.Contains("HEAD") ? route.Methods.Append("HEAD") : route.Methods,
            route.Pattern.Parameters, route.LabelKey, label, route.Methods.Count == 0, includeData ? route.Data?.Copy() : null);

    /// <summary>
    /// Pages have no name and no methods, and they always report any_method as true.
    /// </summary>
    internal static Dictionary<string, object?> PageInfo(string path, IEnumerable<string> parameters, string? key,
                                                         Func<string, string?>? label = null)
        => Info("page", path, null, Array.Empty<string>(), parameters, key, label, true);

    // A route that declared no methods answers for all of them.
    private static Dictionary<string, object?> Info(string kind, string path, string? name, IEnumerable<string> methods,
                                                    IEnumerable<string> parameters, string? key, Func<string, string?>? label, bool any,
                                                    KScript.Runtime.Record? data = null)
        => new()
        {
            ["kind"] = kind,
            ["path"] = path,
            ["name"] = name,
            ["methods"] = methods.Cast<object?>().ToList(),
            ["any_method"] = any,
            ["parameters"] = parameters.Cast<object?>().ToList(),
            ["label_key"] = key,
            ["label"] = key == null ? null : label?.Invoke(key),
            ["data"] = data
        };

    private static bool OwnsPath(HttpApp app, RouteTable table, string path)
        => table.Match("GET", path) != null || app.IsApiPath(path);

    private static Dictionary<string, object?> Match(CallContext call, string path, string method)
    {
        var (app, table) = Current(call);
        // The query is dropped and the rest unescaped, so "/a%20b?x=1" is matched as "/a b".
        var normalized = Uri.UnescapeDataString(path.Split('?', 2)[0]);
        var match = table.Match(method, normalized);
        if (match != null)
        {
            // A match without a Route means the path matched but the method didn't. OPTIONS then
            // gets 204, and any other method gets 405, described by PathRoute.
            var status = match.Route != null ? 200 : method == "OPTIONS" ? 204 : 405;
            IEnumerable<string> allowed = match.Allowed ?? Array.Empty<string>();
            // On 204, OPTIONS is added to the allowed methods.
            if (status == 204) allowed = allowed.Append("OPTIONS");
            return Result(status, HttpInfo(match.Route ?? match.PathRoute!, null), match.Parameters, allowed);
        }

        // Pages are tried only when no declared route matched the path under any method.
        var page = app.PageSite.Resolve(path, candidate => OwnsPath(app, table, candidate));
        // Only a Page result counts. Anything else resolves to 404 with no route or parameters.
        return page is { Kind: PageRoute.RouteKind.Page }
            ? Result(200, PageInfo(page.Path, page.Params.Keys, PageLabelKey(app, page.File)), page.Params, Array.Empty<string>())
            : Result(404, null, null, Array.Empty<string>());
    }

    private static Dictionary<string, object?> Result(int status, object? route, object? parameters, IEnumerable<string> allowed)
        => new()
        {
            ["status"] = (double)status,
            ["route"] = route,
            ["parameters"] = parameters,
            ["allowed"] = allowed.Cast<object?>().ToList()
        };
}

/// <summary>
/// Metadata for fields in the "request" group, each built with a name, type and description.
/// </summary>
public static class RouteRequestFields
{
    private static ValueFieldInfo Field(string name, string type, string description)
        => new("request", name, type, description);

    public static readonly ValueFieldInfo Ip = Field("ip", "string", "The client IP address.");
    public static readonly ValueFieldInfo Json = Field("json", "any", "The parsed JSON body, or null.");
    public static readonly ValueFieldInfo Input = Field("input", "map", "Query, form and JSON fields together.");
    public static readonly ValueFieldInfo Route = Field("route", "string", "The matched route's name, or null for an unnamed route.");
    public static readonly ValueFieldInfo HasValidSignature = Field("has_valid_signature", "bool", "True when the URL carries a signature from @signed_url() that matches it and hasn't run out.");

    /// <summary>
    /// Groups the five fields above in a fixed order.
    /// </summary>
    public static IReadOnlyList<ValueFieldInfo> Matched { get; } = new[]
    {
        Ip, Json, Input, Route, HasValidSignature
    };
}

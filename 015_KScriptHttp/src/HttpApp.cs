using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using KScript.Output;
using System.Threading;
using KScript.Auth;
using KScript.Caching;
using KScript.Pages;
using KScript.Projects;
using KScript.Runtime;
using KScript.Runtime.Dependencies;
using KScript.Syntax;
using Microsoft.AspNetCore.Http;

namespace KScript.Http;

/// <summary>
/// An HTTP application: a site folder holding route files and <c>.page</c> files. Every request runs on a thread with a 64 MB
/// stack, and the pages are served through the site's <see cref="PageSite"/>.
/// </summary>
public sealed partial class HttpApp
{
    // The number of in-process throttle counters
    internal int ThrottleEntries
    {
        get
        {
            // Locked, since Throttle changes the dictionary under the same lock.
            lock (throttle) return throttle.Count;
        }
    }

    private RouteTable? cached;
    private readonly object gate = new();
    private Dictionary<string, DateTime>? stamps;
    private readonly string projectRoot;

    private readonly Dictionary<string, (DateTime Start, int Count)> throttle = new(StringComparer.Ordinal);
    private DateTime throttlePruned = DateTime.MinValue;
    private double longestThrottle;
    private CacheStore? throttleStore;

    /// <summary>Reads an environment variable; replaceable, for tests.</summary>
    public Func<string, string?> Environment { get; set; } = System.Environment.GetEnvironmentVariable;
    /// <summary>The clock the throttle counts by; replaceable, for tests.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
    /// <summary>The step limit of every interpreter a request runs.</summary>
    public long MaxSteps { get; set; } = 5000000;

    /// <summary>
    /// The route files are found once here, so the set of files is fixed for the app's lifetime. A
    /// file named in http.routes that doesn't exist throws from the constructor.
    /// </summary>
    public HttpApp(string siteRoot, ProjectConfig? project = null, TextWriter? log = null)
    {
        SiteRoot = Path.GetFullPath(siteRoot); Settings = project?.Http ?? new HttpSettings(); Project = project;
        // Auth and the throttle store work from the folder of the project file, or from the site
        // root when there is no project.
        projectRoot = project?.FilePath is { } p ? Path.GetDirectoryName(Path.GetFullPath(p))! : SiteRoot; Log = log; Files = FindRouteFiles();
    }

    /// <summary>The site folder the routes and pages live in (the HTML root).</summary>
    public string SiteRoot { get; }
    /// <summary>Production mode (`kscript serve`).</summary>
    public bool Production { get; set; }
    /// <summary>Whether the OpenAPI documentation routes (/_openapi.json, /_openapi.yaml and /_api) are served. It follows <c>http.openapi</c> and production mode.</summary>
    public bool ServesOpenApi => Settings.OpenApi.ServedIn(Production);
    /// <summary>The sign-in system for this site (its project folder): the session table and the account store.</summary>
    public AuthApp Auth => AppFolders.TestHost != null ? AuthApp.For(projectRoot, Settings.Auth) : auth ??= AuthApp.For(projectRoot, Settings.Auth);
    private AuthApp? auth;
    /// <summary>The project's HTTP settings.</summary>
    public HttpSettings Settings { get; }
    /// <summary>The project the site belongs to, if any.</summary>
    public ProjectConfig? Project { get; }
    /// <summary>Where request errors are logged, if anywhere.</summary>
    public TextWriter? Log { get; }
    /// <summary>The site's pages, built on first use.</summary>
    internal PageSite PageSite => LazyInitializer.EnsureInitialized(ref pageSite, CreatePageSite);
    private PageSite? pageSite;

    // Built once per app, so every page request after the first reuses the compiled pages and their scripts
    private PageSite CreatePageSite()
    {
        if (StartupConfig == null) LoadStartupConfig();
        var site = new PageSite(SiteRoot) { StartupConfig = StartupConfig, UploadLimit = Settings.UploadLimit, BodyLimit = Settings.BodyLimit, PublicRoot = Project?.PublicRoot };
        // The config's own source files are hidden so they are never served as pages; their paths
        // are relative to the site root, with forward slashes.
        if (StartupConfig != null) foreach (var source in StartupConfig.FileSources) site.HiddenFiles.Add(Path.GetRelativePath(site.Root, source).Replace('\\', '/'));
        // Only the first segment is hidden: a views setting of "partials/views" hides the whole
        // partials folder.
        if (ViewsFolder is { } views) site.HiddenFolders.Add(views.Split('/', '\\')[0]);
        HttpServer.ProtectStorage(site, projectRoot, Settings.Auth, StartupConfig);
        if (HasRoutes)
            site.IsRoutedPath = path => Table().Match("GET", path) != null || IsApiPath(path);
        return site;
    }

    internal ConfigValue? StartupConfig { get; private set; }

    /// <summary>The site's own route files, in the order they run.</summary>
    public IReadOnlyList<RouteFileInfo> Files { get; }
    /// <summary>Whether the site has any routes. Without them every page is served, the way the page server serves a folder.</summary>
    public bool HasRoutes => Files.Count > 0;

    /// <summary>A route file of the site: its path, the prefix its routes are mounted under, and whether it answers as an API.</summary>
    public sealed class RouteFileInfo
    {
        public required string Path { get; init; }
        public string Prefix { get; init; } = string.Empty;
        public bool Api { get; init; }
    }
    // The route extensions, tried in this order when a route file is found without one
    private static readonly string[] RouteExtensions = [".kscript", ".ks.xml"];
    public static readonly string[] RequestParameters = ["request", "json", "body", "query", "form", "files", "input", "headers", "cookies"];

    // The documentation routes the server answers itself, before any route file is looked at
    public static readonly string[] OpenApiPaths = ["/_openapi.json", "/_openapi.yaml", "/_api"];

    // The startup config of the project, read on first use
    internal void LoadStartupConfig()
    {
        // Without a project file there is no startup config, and StartupConfig stays null.
        if (Project?.FilePath == null) return;
        var cfg = ConfigValue.For(new KScriptHost(Log ?? TextWriter.Null, Console.Error) { WorkingDirectory = projectRoot, FileRoot = projectRoot, FileRootName = "the project folder", CanWriteFiles = false, Config = Project.ConfigOptions() }, projectRoot);
        // Reading Values here makes any evaluation it performs happen now, before the config is
        // published to StartupConfig.
        _ = cfg.Values;
        StartupConfig = cfg;
    }

    /// <summary>Find the site's own route files: those named in <c>http.routes</c>, or else the default route names; API files are prefixed with <c>http.api_prefix</c>.</summary>
    private List<RouteFileInfo> FindRouteFiles()
    {
        const string apiSuffix = "/api";
        var files = new List<RouteFileInfo>();
        if (Settings.Routes != null)
        {
            foreach (var chosen in Settings.Routes)
            {
                var path = Path.GetFullPath(Path.Combine(SiteRoot, chosen.File));
                if (!File.Exists(path)) throw new FileNotFoundException($"http.routes: there is no route file {chosen.File} in {SiteRoot}.");
                // Here an API file is recognised by its name ignoring case; the default names
                // below compare by exact case.
                var api = chosen.Api || IsApiName(path);
                // An explicit prefix wins, even an empty one; otherwise API files get
                // http.api_prefix and others none.
                files.Add(new RouteFileInfo { Path = path, Prefix = chosen.Prefix ?? (api ? Settings.ApiPrefix : string.Empty), Api = api });
            }
            return files;
        }
        foreach (var name in HttpSettings.DefaultRouteNames)
        {
            // .kscript is tried before .ks.xml, so when both exist only the .kscript file is used.
            var path = RouteExtensions.Select(ext => Path.Combine(SiteRoot, name + ext)).FirstOrDefault(File.Exists);
            if (path == null) continue;
            // A default name is an API file when it is "api" or ends in "/api", such as
            // "admin/api".
            var prefix = name == "api" || name.EndsWith(apiSuffix, StringComparison.Ordinal);
            files.Add(new RouteFileInfo { Path = path, Prefix = prefix ? Settings.ApiPrefix : string.Empty, Api = prefix });
        }
        return files;
    }

    /// <summary>The route file a script is, read from its text and its project's settings alone (for the editor): its path, and the
    /// prefix and API flag it is served with; null when it holds no Routes block.</summary>
    public static RouteFileInfo? RouteManifest(string path, KScript.Syntax.Text.SourceText source)
    {
        var document = KScript.Syntax.Markup.MarkupParser.Parse(source, KScript.Syntax.Markup.DocumentKind.Script, path);
        if (!document.DescendantElements().Any(e => KScript.Metadata.ElementInfo.BareName(e.Name) == "Routes")) return null;
        var full = Path.GetFullPath(path);
        var project = ProjectConfig.FindAndLoad(Path.GetDirectoryName(full)!);
        var settings = project?.Http ?? new HttpSettings();
        var chosen = settings.Routes?.FirstOrDefault(r => string.Equals(Path.GetFullPath(Path.Combine(project?.SiteRoot ?? Path.GetDirectoryName(full)!, r.File)), full, StringComparison.Ordinal));
        var api = chosen?.Api == true || IsApiName(full);
        return new RouteFileInfo { Path = full, Prefix = chosen?.Prefix ?? (api ? settings.ApiPrefix : string.Empty), Api = api };
    }

    /// <summary>Whether a file path is an API route file by its name: api.kscript or api.ks.xml.</summary>
    private static bool IsApiName(string path)
    {
        var name = Path.GetFileName(path);
        return RouteExtensions.Any(ext => string.Equals(name, "api" + ext, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Whether a request path lies under the prefix of an API route file.</summary>
    public bool IsApiPath(string path) =>
        Files.Any(f => f.Api && RoutePattern.Normalise(f.Prefix) != "/" && (RoutePattern.Normalise(path) + "/").StartsWith(RoutePattern.Normalise(f.Prefix) + "/", StringComparison.OrdinalIgnoreCase));

    /// <summary>The views folder inside the site (<c>http.views</c>, "views" by default), or null when there is none.</summary>
    public string? ViewsFolder
    {
        get
        {
            var configured = (Settings.Views ?? "views").Trim().Trim('/', '\\');
            // A blank setting, or a folder that doesn't exist, gives null.
            return configured.Length > 0 && Directory.Exists(Path.Combine(SiteRoot, configured)) ? configured : null;
        }
    }

    // The files a view name can point at: a bare name tries .html, .htm and .md inside the views folder
    private static readonly string[] ViewExtensions = [".html", ".htm", ".md"];
    /// <summary>The site files a view name may name: inside the views folder first, then in the site folder, each with the view extensions when the name has none.</summary>
    internal IEnumerable<string> ViewCandidates(string name)
    {
        name = (name ?? string.Empty).Replace('\\', '/').TrimStart('/');
        IEnumerable<string> bare = ViewExtensions.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase)) ? new[] { name } : ViewExtensions.Select(e => name + e);
        var views = (Settings.Views ?? "views").Trim().Trim('/', '\\');
        // Views-folder candidates come first: "people/show" gives views/people/show.html, .htm and
        // .md, then people/show.html, .htm and .md. Unlike ViewsFolder, this doesn't check that
        // the folder exists.
        return (views.Length > 0 ? bare.Select(n => views + "/" + n) : Enumerable.Empty<string>()).Concat(bare);
    }

    /// <summary>The site file a view name names, or null when there is no such view. Names stay inside the site folder.</summary>
    internal string? FindView(string name)
    {
        // Backslashes are turned into slashes before the ".." check, so "a\..\b" is refused as
        // well.
        if (string.IsNullOrWhiteSpace(name) || name.Replace('\\', '/').Split('/').Any(s => s == ".."))
            throw new KScriptException($"'{name}' isn't a view name. Views are paths inside the site folder, such as people/show.", "Argument");
        return ViewCandidates(name).FirstOrDefault(c => File.Exists(Path.Combine(SiteRoot, c)));
    }

    /// <summary>Read and run the site's route files in order, recording every route into a table.</summary>
    public RouteTable LoadRoutes()
    {
        // Route files run with a request holding only the defaults, no JSON and an empty input.
        var request = new Dictionary<string, object?>();
        Complete(request);
        request[RouteRequestFields.Json.Name] = null;
        request[RouteRequestFields.Input.Name] = new Dictionary<string, object?>();
        RouteTable? table = null;
        OnBigStack(() =>
        {
            var ctx = new RequestContext(this, request);             // only as the receiver of route()/get()/… here; a route file is pure config
            RunRouteFiles(ctx, NewInterpreter(ctx));
            table = ctx.Table;
        });
        // OnBigStack rethrows any failure, so reaching here means the table was assigned.
        return table!;
    }

    /// <summary>The route table, loaded once and reused for every request. An edit to any route file, or a new or deleted one, is picked up on the next request.</summary>
    public RouteTable Table()
    {
        // One load at a time: concurrent requests wait here for the same table rather than each
        // running the route files.
        lock (gate)
        {
            // Reload when there is no table yet, when a route file has no stamp, or when any
            // stamped file changed. A file that vanished stamps as MinValue and so counts as
            // changed.
            if (cached == null || stamps == null ||
                Files.Any(f => !stamps.ContainsKey(f.Path)) || stamps.Any(s => Stamp(s.Key) != s.Value))
            {
                // Files read while the route files run are recorded into a fresh set. The
                // enclosing trace is restored in finally and also given the set, so anything
                // tracking this call sees the same dependencies. If loading throws, cached and
                // stamps keep their old values and the next request tries again.
                var outer = DependencyTrace.Current; var loaded = new DependencySet(); DependencyTrace.Current = loaded;
                try { cached = LoadRoutes(); } finally { DependencyTrace.Current = outer; outer?.AddAll(loaded); }
                stamps = Files.Select(f => f.Path).Concat(loaded.Files.Keys).Distinct(StringComparer.Ordinal)
                    .ToDictionary(p => p, Stamp, StringComparer.Ordinal);
            }
            return cached!;
        }
    }

    private static DateTime Stamp(string path) => File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;

    // ---- routes ----

    private Interpreter NewInterpreter(RequestContext ctx)
    {
        var host = new KScriptHost(Log ?? TextWriter.Null, Console.Error) { WorkingDirectory = SiteRoot, FileRoot = SiteRoot, FileRootName = "the site folder", CanWriteFiles = Settings.WriteFiles };
        // The context reaches the script side under these Items keys, which must match wherever
        // they are read.
        host.Items["KScript.Http.Request"] = ctx;
        host.Items["KScript.Auth.Request"] = ctx.Auth;
        StartupConfig?.CopyTo(host);
        // Each request's interpreter shares the server script cache and stops at MaxSteps, at a
        // call depth of 200, or at the request deadline.
        return new Interpreter(host, options: new InterpreterOptions { MaxSteps = MaxSteps, MaxCallDepth = 200, Scripts = ScriptCache.Server, ShortLived = true, Cancellation = RequestDeadline.TokenOr(CancellationToken.None) });
    }

    /// <summary>Run the declared route files in order, each into the same route table.</summary>
    private static void RunRouteFiles(RequestContext ctx, Interpreter interpreter)
    {
        foreach (var file in ctx.App.Files)
        {
            var module = interpreter.Load(file.Path);
            if (module.MainElementName != "Routes")
                throw new KScriptException($"{Path.GetFileName(file.Path)} is a route file, so it holds Routes {{ }} after import KScript.Http (or <KScript.Routes> in an XML file), not {(module.MainElement ?? module.Root).Name}.", "Http") { File = file.Path, Line = 1 };
            // ctx.File tells the routes declared while this file runs which file they came from;
            // it is cleared even when the file throws.
            ctx.File = file;
            try { interpreter.RunModule(module); }
            catch (KScriptException ex) { throw Interpreter.WithLocation(ex, module); }
            finally { ctx.File = null; }
        }
    }

    /// <summary>Answer an ASP.NET request from the site's routes; null when no route matches and the pages answer instead.</summary>
    public async Task<PageResult?> HandleAsync(HttpRequest request)
    {
        var path = request.Path.Value ?? "/";
        // These endpoints are checked before HasRoutes, so they answer on page-only sites too; any
        // other /_ks/ path is left to the pages.
        if (path.StartsWith("/_ks/passkeys/", StringComparison.Ordinal)) return await PasskeyEndpoints.HandleAsync(this, request);
        if (ProviderEndpoints.Handles(this, path)) return await ProviderEndpoints.HandleAsync(this, request);
        if (!HasRoutes) return null;                                 // a page-only site: every path is a page
        if (path.StartsWith("/_ks/", StringComparison.Ordinal)) return null;
        RouteTable table;
        try { table = Table(); }
        catch (KScriptException ex)
        {
            // With details hidden the visitor sees none, so the location and message go to the log
            // instead.
            if (PageSite.HideErrorDetails) Log?.WriteLine("  error: " + (ex.Location != null ? ex.Location + ": " + ex.Message : ex.Message));
            return ErrorPage(ex);
        }
        // Checked before route matching, so these paths answer even if a route file declares the
        // same path.
        if (ServesOpenApi && OpenApiPage(path, table) is { } spec) return spec;      // the documentation routes, only while they are on
        var live = PageServer.IsLiveRequest(request);
        // A live request is matched as GET because it is rewritten to a GET before it runs. A path
        // that no route matches still goes on when it lies under an API prefix, so API paths never
        // fall through to the pages.
        if (table.Match(live ? "GET" : request.Method, path) == null && !IsApiPath(path)) return null;
        var (req, bodyError) = await PageServer.ReadPageRequestAsync(request, live, Settings.UploadLimit, Settings.BodyLimit);
        // Only API paths turn a body error that carries a body into a JSON error; other paths get
        // the error as it came.
        if (bodyError is { Body.Length: > 0 } && IsApiPath(path))
            return ToPage(HttpResponse.Json(new Dictionary<string, object?> { ["error"] = PageServer.BodyErrorMessage(bodyError.Status), ["status"] = (double)bodyError.Status }, bodyError.Status), request.Method);
        if (bodyError != null) return bodyError;
        req[RouteRequestFields.Ip.Name] = ClientIp(request);
        return Handle(req);
    }

    /// <summary>The request's client address, for ip(): decided from the direct peer, the header named by `http.proxy_header` and the secret in the environment variable `http.proxy_secret` names.</summary>
    internal string ClientIp(HttpRequest request) => ClientAddress.Of(
        request.HttpContext?.Connection?.RemoteIpAddress?.ToString(),
        header => request.Headers.TryGetValue(header, out var values) ? values.ToString() : null,
        Settings.ProxyHeader, Settings.ProxySecretEnv is { } env ? System.Environment.GetEnvironmentVariable(env) : null);

    // ---- executing a provider page request ----

    /// <summary>Run a .page file as a provider component, filling its request and serving its declared providers at values.</summary>
    internal PageResult RenderProviderPage(string file, Dictionary<string, object?> request, Dictionary<string, object?> values)
    {
        request[RequestFields.RouteInfo.Name] = RouteCatalog.PageInfo("/" + file, [], RouteCatalog.PageLabelKey(this, file));
        var ctx = new RequestContext(this, request) { FilePage = true };
        PageResult? result = null;
        OnBigStack(() => result = PageRenderer.RenderFile(ctx.Page, file, null, values));
        return result!;
    }

    /// <summary>Run a .page file as a route target, restoring a live request first.</summary>
    internal PageResult RenderFilePage(PageRoute route, Dictionary<string, object?> request)
    {
        request[RequestFields.RouteInfo.Name] = RouteCatalog.PageInfo(route.Path, route.Params.Keys, RouteCatalog.PageLabelKey(this, route.File));
        var ctx = new RequestContext(this, request) { FilePage = true };
        // A restored live request renders as a GET; an expired one is a 409 rather than an error
        // page.
        try { return RestoreLiveRequest(ctx) ?? PageRenderer.RenderFile(ctx.Page, route.File, route.Params); }
        catch (LiveExpiredException ex) { return Expired(ex); }
    }

    private static PageResult Expired(LiveExpiredException ex) =>
        new() { Status = 409, Body = ex.Message, ContentType = "text/plain; charset=utf-8" };

    // A live request (a POST carrying a live proof) is verified and read into the context, then runs as a GET; a non-null answer is an error
    private static PageResult? RestoreLiveRequest(RequestContext ctx)
    {
        var request = ctx.Request;
        // Only a POST carrying an x-kscript-live header is a live request; anything else renders
        // as it came.
        if (Values.ToStr(request["method"]) != "POST" || BuiltInMiddleware.Header(request, "x-kscript-live") is not { } proof) return null;
        // A live request needs a session. Without one it is expired, which RenderFilePage answers
        // with 409.
        if (ctx.Auth.SessionId == null) throw new LiveExpiredException();
        // The proof is verified before the body is looked at.
        PageLive.Verify(proof, ctx.LiveProofScope);
        request.Remove("__kscriptLiveFiles", out var files);         // uploaded files arrive regardless of content type
        var contentType = BuiltInMiddleware.Header(request, "content-type");
        // Without uploaded files the body must be JSON, judged by the media type with its
        // parameters cut off; otherwise the answer is 415.
        if (files == null && !string.Equals(contentType?.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase))
            return new PageResult { Status = 415 };
        var raw = Values.ToStr(request["body"]);
        // The limit is on UTF-8 bytes, not characters: 1,048,576 bytes. So 400,000 three-byte
        // characters, 1,200,000 bytes, are refused with 413.
        if (Encoding.UTF8.GetByteCount(raw) > 1024 * 1024) return new PageResult { Status = 413 };
        try { ctx.Live = PageLive.ParseRequest(raw, true).Item2; }
        catch (PageException) { return new PageResult { Status = 400 }; }
        ctx.Live.Files = files as Dictionary<string, object?>;
        // The request becomes a plain GET with an empty body, form and files, so the page renders
        // as if freshly loaded while ctx.Live holds what was sent.
        request["method"] = "GET"; request["body"] = string.Empty; request["form"] = new Dictionary<string, object?>(); request[RequestFields.Files.Name] = new Dictionary<string, object?>();
        return null;
    }

    /// <summary>Run one request already read into a hash, and return the answer; <c>null</c> when no route or page matches.</summary>
    public PageResult? Handle(Dictionary<string, object?> request)
    {
        Complete(request);
        if (Values.ToStr(request["path"]).StartsWith("/_ks/passkeys/", StringComparison.Ordinal)) return PasskeyEndpoints.Handle(this, request);
        if (ProviderEndpoints.Handles(this, Values.ToStr(request["path"]))) return ProviderEndpoints.Handle(this, request);
        PageResult? result = null;
        // Request hooks finish after the big-stack work returns; their cookies are added only when
        // there is an answer.
        OnBigStack(() => result = HandleHere(request));
        var cookies = RequestHooks.Finish(request);
        result?.Cookies.AddRange(cookies);                           // the cookies the request hooks set ride the answer
        return result;
    }

    /// <summary>Run the route files for this request, match the route, and answer through its middleware and controller; null when no route matches and the path is no API path, so the pages answer.</summary>
    private PageResult? HandleHere(Dictionary<string, object?> request)
    {
        var ctx = new RequestContext(this, request);
        var method = Values.ToStr(request[RequestFields.Method.Name]);
        var path = Values.ToStr(request[RequestFields.Path.Name]);
        HttpResponse response;
        try
        {
            // The route files run again for each request, so their controllers belong to this request's interpreter.
            var interpreter = NewInterpreter(ctx);
            RunRouteFiles(ctx, interpreter);
            var match = ctx.Table.Match(method, path);
            if (match == null)
            {
                if (!IsApiPath(path)) return null;
                response = ctx.ErrorResponse(404, $"There is no route for {method} {path}.");
            }
            else if (match.Route == null)
            {
                // The path is known under other methods: OPTIONS is told which, anything else gets 405.
                // An OPTIONS request goes through the path's middleware, so cors can answer a preflight.
                var allowed = (match.Allowed ?? []).Append("OPTIONS").Distinct().ToList();
                ctx.Route = method == "OPTIONS" ? match.PathRoute : null;
                response = method == "OPTIONS"
                    ? Pipeline(ctx, interpreter, match.PathRoute!.Middleware, 0, request, _ => new HttpResponse(204, string.Empty))
                    : ctx.ErrorResponse(405, $"{path} doesn't answer {method}. It answers {string.Join(", ", allowed)}.");
                response.Headers["Allow"] = string.Join(", ", allowed);
            }
            else
            {
                var route = match.Route;
                ctx.Route = route;
                var pathParams = (Dictionary<string, object?>)request[RequestFields.Params.Name]!;
                foreach (var pair in match.Parameters) pathParams[pair.Key] = pair.Value;
                request[RouteRequestFields.Route.Name] = route.Name;
                request[RequestFields.RouteInfo.Name] = RouteCatalog.HttpInfo(route, null);
                response = ReadJson(ctx, request, out var bad)
                    ? Pipeline(ctx, interpreter, route.Middleware, 0, request, r => CallController(ctx, interpreter, route, r))
                    : bad!;
            }
        }
        catch (HttpAbortSignal stop) { response = stop.Response; }
        catch (KScriptException ex) when (ErrorTypes.StatusOf(ex) is int status) { response = StatusAnswer(ctx, request, ex, status); }
        catch (Exception ex) when (StatusError(ex) is { } inner) { response = StatusAnswer(ctx, request, inner, ErrorTypes.StatusOf(inner)!.Value); }
        catch (KScriptException ex) { response = Failure(ctx, ex.Location != null ? ex.Location + ": " + ex.Message : ex.Message); }
        catch (PageException ex) { response = Failure(ctx, ex.Message); }
        return ToPage(response, method);
    }

    /// <summary>
    /// Fills only the fields the caller left out. Params is always reset and the method is always
    /// upper-cased.
    /// </summary>
    private static void Complete(Dictionary<string, object?> request)
    {
        request.TryAdd(RequestFields.Method.Name, "GET");
        request.TryAdd(RequestFields.Scheme.Name, "http");
        request.TryAdd(RequestFields.Path.Name, "/");
        // Added after the path, so a missing url copies the path value just settled.
        request.TryAdd(RequestFields.Url.Name, request[RequestFields.Path.Name]);
        request.TryAdd(RequestFields.Query.Name, new Dictionary<string, object?>());
        request.TryAdd(RequestFields.Form.Name, new Dictionary<string, object?>());
        request.TryAdd(RequestFields.Files.Name, new Dictionary<string, object?>());
        request.TryAdd(RequestFields.Headers.Name, new Dictionary<string, object?>());
        request.TryAdd(RequestFields.Cookies.Name, new Dictionary<string, object?>());
        request.TryAdd(RequestFields.Body.Name, string.Empty);
        request.TryAdd(RouteRequestFields.Ip.Name, "127.0.0.1");
        request[RequestFields.Params.Name] = new Dictionary<string, object?>();
        request[RequestFields.Method.Name] = Values.ToStr(request[RequestFields.Method.Name]).ToUpperInvariant();
        // Uses the real UTC time, not the app's Clock.
        request[RouteRequestFields.HasValidSignature.Name] = SignedUrls.IsValid(request, DateTime.UtcNow);
    }

    // An error answer: a JSON object when the error response is JSON, the site's error response otherwise; Retry-After and WWW-Authenticate ride along
    private HttpResponse ErrorAnswer(RequestContext ctx, KScriptException ex, int status)
    {
        Log?.WriteLine($"  {status} {ex.Type}: {ex.Message}");
        var response = ctx.ErrorResponse(status, ex.Message);
        if (response.ContentType.StartsWith("application/json", StringComparison.Ordinal))
        {
            var body = new Dictionary<string, object?> { ["error"] = ex.Message, ["status"] = (double)status, ["type"] = ex.Type };
            // TryAdd, so the exception's fields can't replace error, status or type.
            foreach (var (key, value) in ex.Fields) body.TryAdd(key, value);
            response = HttpResponse.Json(body, status);
        }
        if (ex.Fields.TryGetValue("retry_after", out var retry)) response.Headers["Retry-After"] = Values.ToStr(retry);
        if (status == 401) response.Headers["WWW-Authenticate"] = "Bearer";
        return response;
    }

    /// <summary>The first KScriptException carrying an HTTP status on the exception's inner chain, or null.</summary>
    private static KScriptException? StatusError(Exception ex)
    {
        // Starts at the inner exception, so ex itself is never returned.
        for (var s = ex.InnerException; s != null; s = s.InnerException)
            if (s is KScriptException k && ErrorTypes.StatusOf(k) != null) return k;
        return null;
    }

    private HttpResponse StatusAnswer(RequestContext ctx, Dictionary<string, object?> request, KScriptException ex, int status)
    {
        // a missing sign-in may send the visitor to the sign-in page instead of an error
        if (status == 401 && ex.Message == "Sign in first." && BuiltInMiddleware.SignIn(ctx, request) is { } redirect) return redirect;
        return ErrorAnswer(ctx, ex, status);
    }

    /// <summary>A 500, described in the log, plain to the visitor while details are hidden.</summary>
    private HttpResponse Failure(RequestContext ctx, string message)
    {
        Log?.WriteLine("  error: " + message);
        return ctx.ErrorResponse(500, PageSite.HideErrorDetails ? "Something went wrong on our side. Please try again later." : message);
    }

    /// <summary>Decode a JSON request body into request["json"], and resolve request["input"]. bad is a 400 answer when the body is not JSON but claims to be.</summary>
    private static bool ReadJson(RequestContext ctx, Dictionary<string, object?> request, out HttpResponse? bad)
    {
        bad = null;
        object? json = null;
        var body = Values.ToStr(request.TryGetValue("body", out var raw2) ? raw2 : string.Empty);
        var type = request["headers"] is Dictionary<string, object?> hs && hs.TryGetValue("content-type", out var ct) ? Values.ToStr(ct) : string.Empty;
        // The body is parsed only when it isn't blank and the content type mentions json anywhere,
        // so application/problem+json counts too. A blank JSON body leaves json null without a
        // 400.
        if (body.Trim().Length > 0 && type.Contains("json", StringComparison.OrdinalIgnoreCase))
        {
            try { json = Values.ParseJson(body); }
            catch (KScriptException ex) { bad = ctx.ErrorResponse(400, "The request body isn't valid JSON: " + ex.Message); return false; }
        }
        request[RouteRequestFields.Json.Name] = json;
        // Later sources overwrite earlier ones: query, then form, then JSON fields. A JSON array
        // or scalar body adds nothing to input.
        var input = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (request["query"] is Dictionary<string, object?> q) foreach (var pair in q) input[pair.Key] = pair.Value;
        if (request["form"] is Dictionary<string, object?> f) foreach (var pair in f) input[pair.Key] = pair.Value;
        if (json is Dictionary<string, object?> obj) foreach (var pair in obj) input[pair.Key] = pair.Value;  // JSON fields win
        request[RouteRequestFields.Input.Name] = input;
        return true;
    }

    /// <summary>Call each middleware in turn, then the controller: a middleware that does not call $next stops the chain and its response goes out as is.</summary>
    private HttpResponse Pipeline(RequestContext ctx, Interpreter interpreter, IReadOnlyList<MiddlewareRef> chain, int index, Dictionary<string, object?> request, Func<Dictionary<string, object?>, object?> answer)
    {
        try
        {
            if (index == chain.Count)
            {
                var response = HttpResponse.From(answer(request));
                // TryAdd, so a header the answer already set wins over one queued on the context.
                foreach (var pair in ctx.ResponseHeaders) response.Headers.TryAdd(pair.Key, pair.Value);
                return response;
            }
            var middleware = chain[index];
            if (middleware.Function == null) return BuiltInMiddleware.Run(middleware, ctx, request, () => Pipeline(ctx, interpreter, chain, index + 1, request, answer));
            var next = new NativeFunction("next", call =>
                Pipeline(ctx, interpreter, chain, index + 1, (call.Count > 0 ? call.Arg(0) as Dictionary<string, object?> : null) ?? request, answer));
            var returned = interpreter.Call(middleware.Function!, [request, next]);
            if (returned == null) throw new KScriptException($"The middleware {middleware.Name} returned nothing. Return $next($request) to carry on, or a response to stop here.", "Http");
            return HttpResponse.From(returned);
        }
        catch (HttpAbortSignal stop) { return stop.Response; }      // abort_if / abort_unless: the thrown answer, and the chain stops there
    }

    /// <summary>Run a controller. It may be a function with any of the request's auto-filled parameters (<see cref="RequestParameters"/>, plus every path parameter), or inline route code.</summary>
    private static object? CallController(RequestContext ctx, Interpreter interpreter, Route route, Dictionary<string, object?> request)
    {
        var pathParams = (Dictionary<string, object?>)request["params"]!;
        // View and redirect routes answer here, before typed parameters or can: are looked at.
        if (route.View != null) return ctx.RenderView(route.View, pathParams);
        if (route.RedirectTo != null) return HttpPackage.Redirect(route.RedirectTo, route.RedirectStatus);
        // Built in three layers: path parameters, then the fixed request names over them, then the
        // path parameters again. So a path parameter named query or body wins over the request's
        // own.
        var available = new Dictionary<string, object?>(pathParams, StringComparer.Ordinal)
        {
            ["request"] = request,
            ["json"] = request[RouteRequestFields.Json.Name],
            ["body"] = request["json"] ?? request["body"],
            ["query"] = request["query"],
            ["form"] = request["form"],
            ["files"] = request.GetValueOrDefault(RequestFields.Files.Name) ?? new Dictionary<string, object?>(),
            ["input"] = request[RouteRequestFields.Input.Name],
            ["headers"] = request["headers"],
            ["cookies"] = request["cookies"],
        };
        foreach (var pair in pathParams) available[pair.Key] = pair.Value;
        // Inline route code sees every available value as a declared variable. Falling off its end
        // answers null, and a return answers its value.
        if (route.Inline != null)
        {
            var scope = route.Scope!.Child();
            foreach (var pair in available) scope.Declare(pair.Key, pair.Value);
            try { interpreter.ExecuteChildren(route.Inline, scope, route.Module); return null; }
            catch (ReturnSignal ret) { return ret.Value; }
        }
        IEnumerable<string>? paramNames = route.Controller switch
        {
            UserFunction u => u.Parameters.Select(p => p.Name),
            Lambda l => l.Parameters,
            _ => null,
        };
        // Only the parameters the function declares that have a value are passed by name; the rest
        // are left to the function's defaults. A callable whose parameters are unknown gets the
        // whole request as its one argument.
        var named = paramNames?.Where(available.ContainsKey).ToDictionary(n => n, n => available[n], StringComparer.Ordinal);
        if (route.Controller is UserFunction function) CheckTypedParameters(ctx, interpreter, function, named!, pathParams);  // typed parameters: a path value that names no record is a 404
        // Runs after the typed parameters, which fill ctx.Bound with the records that can: may ask
        // about.
        CheckCan(ctx, interpreter, route, pathParams);
        return named != null
            ? interpreter.Call(route.Controller!, [], named)
            : interpreter.Call(route.Controller!, [request]);
    }

    /// <summary>`can:` on a route: ask the policy for the ability before the controller runs. The model is the route's record type itself, the record bound to the named path parameter, or else the single record the path parameters bound.</summary>
    private static void CheckCan(RequestContext ctx, Interpreter interpreter, Route route, Dictionary<string, object?> pathParams)
    {
        if (route.Can == null) return;
        var call = new CallContext(interpreter, "authorize", [], null, route.Scope, route.Module, false, null);
        object? model;
        if (route.CanModel != null && route.CanParameter == null) model = route.CanModel;   // the record type itself
        else if (route.CanModel != null && ctx.Bound.TryGetValue(route.CanParameter!, out var named) && named.Type.IsA(route.CanModel)) model = named;
        else if (route.CanModel != null) { ((IRecordKind)route.CanModel.Tag).TryFind(call, route.CanModel, pathParams[route.CanParameter!], out model); ctx.Bound[route.CanParameter!] = (Record)model!; }
        else
        {
            // Distinct, so one record bound under two parameters counts once. With no record, or
            // several different ones, the route can't say which to authorize.
            var records = ctx.Bound.Values.Distinct().ToList();
            if (records.Count != 1)
                throw new KScriptException(records.Count == 0
                    ? $"can: {route.Can} needs a model in the route {route.Pattern}: type a path parameter of the controller, such as fn {route.Can}(post: Post)."
                    : $"can: {route.Can} can't tell which record to ask about: the route {route.Pattern} holds {string.Join(" and ", ctx.Bound.Keys)}. Call @authorize({route.Can}, ...) in the controller for the one you mean.", "Http");
            model = records[0];
        }
        Policies.Authorize(call, route.Can, model);
    }

    /// <summary>A path parameter typed as a record of the site (<c>post: Post</c>) is found through the type; any other typed parameter is converted to its type. A path value that fails is a 404, any other value that fails a 422.</summary>
    private static void CheckTypedParameters(RequestContext ctx, Interpreter interpreter, UserFunction fn, Dictionary<string, object?> named, Dictionary<string, object?> pathParams)
    {
        foreach (var parameter in fn.Parameters)
        {
            if (parameter.Type == null || !named.TryGetValue(parameter.Name, out var value)) continue;
            var fromPath = pathParams.ContainsKey(parameter.Name);
            var source = fromPath ? $"The {{{parameter.Name}}} in the path" : parameter.Name is "json" or "body" ? "The request body" : parameter.Name == "query" ? "The query string" : parameter.Name == "form" ? "The form" : parameter.Name == "files" ? "The uploaded files" : parameter.Name == "input" ? "The request's input" : $"The request's {parameter.Name}";
            // A path value is looked up as a record only for a simple, non-built-in type that
            // resolves to a record type with a lookup. When the lookup finds nothing, the value
            // goes on to the ordinary conversion below.
            if (fromPath && TypeRef.Parse(parameter.Type) is { IsSimple: true, IsBuiltIn: false } simple && Shapes.Resolve(simple, fn.Closure, fn.Module) is RecordType record && record.Tag is IRecordKind lookupable && lookupable.TryFind(
                new CallContext(interpreter, parameter.Name, [], null, fn.Closure, fn.Module, false, null), record, value, out var found))
            {
                named[parameter.Name] = found;
                if (found is Record foundRecord) ctx.Bound[parameter.Name] = foundRecord;   // the auto-filled record, for `can:`
                continue;
            }
            try { named[parameter.Name] = Shapes.ConvertRequest(interpreter, value, parameter.Type, source, fn.Closure, fn.Module); }
            catch (KScriptException ex) when (ex.Type is "Shape" or "Type" or "Argument")
            {
                // Only shape, type and argument errors are turned into answers; any other error
                // propagates. A bad path value is a 404 because the path names nothing; a value
                // from any other source is a 422.
                if (fromPath) throw new HttpAbortSignal(ctx.ErrorResponse(404, ex.Message));
                var answer = ctx.ErrorResponse(422, ex.Message);
                if (answer.ContentType.StartsWith("application/json", StringComparison.Ordinal))
                {
                    var problems = new Dictionary<string, object?> { ["error"] = ex.Message, ["status"] = 422d };
                    if (ex.Fields.TryGetValue("problems", out var list)) problems["problems"] = list;   // the structured breakdown
                    answer = HttpResponse.Json(problems, 422);
                }
                throw new HttpAbortSignal(answer);
            }
        }
    }

    // A response value as the pages host's result, so the server sends it the way every other handler's answer goes out
    private static PageResult ToPage(HttpResponse response, string method)
    {
        // A HEAD answer keeps its status and headers but drops its body.
        var page = new PageResult
        {
            Status = response.Status,
            Body = method == "HEAD" ? string.Empty : response.Body ?? string.Empty,
            BodyBytes = method == "HEAD" ? null : response.BodyBytes,
            ContentType = response.ContentType ?? "text/plain; charset=utf-8",
        };
        foreach (var pair in response.Headers)
        {
            // Set-Cookie values move to Cookies, one per list item, since the headers map holds a
            // single value per name.
            if (string.Equals(pair.Key, "Set-Cookie", StringComparison.OrdinalIgnoreCase))
                page.Cookies.AddRange(Values.Unwrap(pair.Value) is List<object?> many
                    ? many.Select(Values.ToStr)
                    : [Values.ToStr(pair.Value)]);
            else page.Headers[pair.Key] = Values.ToStr(pair.Value);
        }
        return page;
    }


    // The OpenAPI views: the viewer page, and the document of the site's routes as JSON or YAML
    public PageResult? OpenApiPage(string path, RouteTable table)
    {
        // A trailing slash is ignored, so "/_api/" is served too.
        path = path.TrimEnd('/');
        if (!OpenApiPaths.Contains(path, StringComparer.Ordinal)) return null;
        if (path == "/_api") return new PageResult { Body = OpenApiViewer.Page(Settings.OpenApi.Title ?? Project?.Name) };
        var spec = OpenApi.Document(this, table, Project);
        var page = path.EndsWith(".json", StringComparison.Ordinal)
            ? new PageResult { ContentType = "application/json; charset=utf-8", Body = OpenApi.ToJson(spec) }
            : new PageResult { ContentType = "application/yaml; charset=utf-8", Body = OpenApi.ToYaml(spec) };
        // Any origin may fetch the document, and a cached copy must be revalidated before reuse.
        page.Headers["Access-Control-Allow-Origin"] = "*";
        page.Headers["Cache-Control"] = "no-cache";
        return page;
    }

    // A route-loading failure as an error page, with its details unless they are hidden
    private PageResult ErrorPage(KScriptException ex) => PageServer.ErrorPage(new PageException(ex.Location != null ? ex.Location + ": " + ex.Message : ex.Message), !PageSite.HideErrorDetails);

    /// <summary>The store named by `http.throttle_store` ("file" or "database"), created once; null to keep the in-process counters.</summary>
    internal CacheStore? ThrottleStore
    {
        get
        {
            // Any other setting, including none, keeps the counters in this process.
            if (Settings.ThrottleStore is not ("file" or "database")) return null;
            // Locked, so two first callers can't create two stores.
            lock (throttle)
            {
                if (throttleStore != null) return throttleStore;
                var app = AppFolders.CleanName(AppFolders.AppNameFor(projectRoot, null));
                return throttleStore = Settings.ThrottleStore == "file"
                    ? new FileCacheStore("throttle", Path.Combine(AppFolders.Folder(app, "cache"), "kscript-cache", "throttle"))
                    : DatabaseCacheStore.For(projectRoot, app, "throttle", null);
            }
        }
    }

    /// <summary>Count one hit for a key, in the seconds window: how many hits remain and how long until the window resets. Persistent when <c>http.throttle_store</c> names a store, otherwise process-local.</summary>
    internal bool Throttle(string key, int limit, double seconds, out int remaining, out double retryAfter)
    {
        if (ThrottleStore is { } store)
        {
            var now = Clock();
            var (count, expires) = store.Hit("throttle:" + key, now.AddSeconds(seconds));
            remaining = (int)Math.Max(0, limit - count);
            // retryAfter is 0 when the store reports no expiry, and never negative.
            retryAfter = expires is { } end ? Math.Max(0, (end - now).TotalSeconds) : 0;
            return count <= limit;
        }
        lock (throttle)
        {
            var now = Clock();                                        // the app's clock, so tests can step the window
            // Pruning drops only entries older than the longest window any caller has used, so a
            // key counted over 3600 seconds isn't dropped by a minute-long check elsewhere.
            longestThrottle = Math.Max(longestThrottle, seconds);
            // Pruning also runs when the clock has gone backwards, so a stepped-back test clock
            // doesn't hold off pruning until it catches up.
            if ((now - throttlePruned).TotalSeconds >= 60 || now < throttlePruned)   // expired windows are dropped about once a minute
            {
                throttlePruned = now;
                foreach (var key2 in throttle.Where(e => (now - e.Value.Start).TotalSeconds >= longestThrottle).Select(e => e.Key).ToList()) throttle.Remove(key2);
            }
            // Fixed window: a key whose window has run out starts again at zero from now. With
            // limit 3 over 60 seconds, hits at 0, 10 and 20 s leave 2, 1 and 0 remaining. A fourth
            // hit at 30 s is refused with retryAfter 30, and a hit at 60 s opens a new window.
            if (!throttle.TryGetValue(key, out var state) || (now - state.Start).TotalSeconds >= seconds) state = (now, 0);
            state.Count++;
            throttle[key] = state;
            remaining = Math.Max(0, limit - state.Count);
            retryAfter = Math.Max(0, seconds - (now - state.Start).TotalSeconds);
            return state.Count <= limit;
        }
    }

    private const int StackSize = 64 * 1024 * 1024;
    /// <summary>Run the work on a thread with a 64 MB stack, and rethrow whatever it threw.</summary>
    private static void OnBigStack(Action work)
    {
        ExceptionDispatchInfo? failure = null;
        // The work runs on its own thread so deep script recursion has room, and the calling
        // thread blocks in Join until it ends. Any exception is captured and rethrown here with
        // its original stack trace.
        var thread = new Thread(() => { try { work(); } catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); } }, StackSize);
        thread.Start(); thread.Join();
        failure?.Throw();
    }

    // ---- describing ----

    /// <summary>One line per route, for `kscript routes`: the method, the path, the name, the target, the middleware, and the route file and line it came from.</summary>
    public static string Describe(RouteTable table, string siteRoot)
    {
        var rows = table.Routes.Select(r => new[]
        {
            r.Methods.Count == 0 ? "ANY" : string.Join("|", r.Methods),
            r.Pattern.Path,
            r.Name ?? string.Empty,
            r.Target,
            string.Join(", ", r.Middleware),
            r.File != null ? Path.GetRelativePath(siteRoot, r.File).Replace('\\', '/') + ":" + r.Line : string.Empty,
        }).ToList();
        string[] headers = ["METHOD", "PATH", "NAME", "ANSWERED BY", "MIDDLEWARE", "FILE"];
        // Each column is as wide as its header or its widest cell.
        var widths = headers.Select((h, i) => Math.Max(h.Length, rows.Count == 0 ? 0 : rows.Max(r => r[i].Length))).ToArray();
        var sb = new StringBuilder();
        // Every column but the last is padded to its width, and trailing spaces are trimmed.
        void Row(string[] cells) => sb.AppendLine(string.Join("  ", cells.Select((c, i) => i == cells.Length - 1 ? c : c.PadRight(widths[i]))).TrimEnd());
        Row(headers);
        foreach (var row in rows) Row(row);
        return sb.ToString();
    }

    /// <summary>The terminal route table: the method (colored by kind), the path with its parameters lit, the name and target, and
    /// when verbose one dim line each for the middleware and the file:line; the footer counts the routes shown. Output goes through
    /// a CliOutput that keeps the given one's color and width.</summary>
    public static string Print(RouteTable table, string siteRoot, CliOutput? cli = null, bool verbose = true)
    {
        var capture = new StringWriter { NewLine = "\n" };
        // Output is captured into a string with "\n" line ends; a given CliOutput lends only its
        // color setting and width.
        cli = cli == null ? new CliOutput(capture, false) : new CliOutput(capture, cli.Style.Enabled, cli.Width);
        var style = cli.Style;
        // 3 is the width of "ANY", the label for a route with no methods.
        var methodWidth = table.Routes.Count == 0 ? 3 : table.Routes.Max(r => Methods(r).Length);
        cli.NewLine();
        foreach (var route in table.Routes)
        {
            var method = CliStyle.Pad(string.Join(style.Gray("|"), Methods(route).Split('|').Select(method => method switch
            {
                "GET" => style.Blue(method), "HEAD" or "OPTIONS" => style.Gray(method), "POST" or "PUT" or "PATCH" => style.Yellow(method), _ => style.Red(method),
            })), methodWidth);
            var path = Regex.Replace(route.Pattern.Path, @"\{[^}]+\}", m => style.Yellow(m.Value));
            var controller = route.Name == null ? style.Gray(route.Target) : $"{route.Name} {style.Gray("›")} {style.Gray(route.Target)}";
            cli.TwoColumn(method + "  " + path, controller);
            if (verbose)
            {
                var indent = new string(' ', methodWidth + 4);        // the same column as the path column above
                if (route.Middleware.Count > 0) cli.Line(indent + style.Gray("⇂ " + string.Join(", ", route.Middleware)));
                if (route.File != null) cli.Line(indent + style.Gray("⇂ " + Path.GetRelativePath(siteRoot, route.File).Replace('\\', '/') + ":" + route.Line));
            }
        }
        cli.NewLine();
        var count = $"Showing [{table.Routes.Count}] route{(table.Routes.Count == 1 ? string.Empty : "s")}";
        cli.Line(CliStyle.PadLeft(style.Bold(count), cli.Width - 2));
        return capture.ToString();

        static string Methods(Route r) => r.Methods.Count == 0 ? "ANY" : string.Join("|", r.Methods);
    }
}

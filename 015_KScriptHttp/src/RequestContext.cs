using KScript.Auth;
using KScript.Pages;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Http;

/// <summary>One request being handled: its routes, middleware, and finished response.</summary>
internal sealed class RequestContext
{
    public RouteTable Table { get; } = new();
    private readonly List<Frame> frames = new();
    private AuthRequest auth;
    private PageContext page;
    public Dictionary<string, object> ResponseHeaders { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Route records given by URL keys (those with a bound type). A parameter still unset when
    /// the request reaches a handler takes one of these, by its type, by matching model.
    /// </summary>
    public Dictionary<string, Record> Bound { get; } = new(StringComparer.Ordinal);

    /// <summary>Records looked up by id, so two parameters of one type are the same record.</summary>
    private readonly Dictionary<(string, RecordType), Record> found = new();

    public RequestContext(HttpApp app, Dictionary<string, object> request)
    {
        App = app;
        Request = request;
    }

    /// <summary>The request running under this VM, or null outside one.</summary>
    public static RequestContext Current(KScriptHost host) =>
        host is not null && host.Items.TryGetValue("KScript.Http.Request", out var c)
            ? c as RequestContext
            : null;

    /// <summary>Builds a parameter's record for this request.</summary>
    public static bool Inject(InjectRequest request, out object record)
    {
        record = null;
        var ctx = Current(request.Call.Host);
        if (ctx?.Route is null) return false;
        var typeName = request.Type.Name;
        var name = request.Name;
        var ps = (Dictionary<string, object>)ctx.Request["params"];

        // The route table put the bound value in reach as it resolved the route, running
        // nothing. One of another model is a mistake.
        if (ctx.Bound.TryGetValue(name, out var bound) && !SameModel(bound.Type, request.Type))
            throw request.Call.Error($"The route's {{{name}}} is a {bound.Type.Name}, not a {typeName}.", "Context");

        if (bound == null && !ps.ContainsKey(name))
        {
            // A routed handler still works out an unnamed model parameter. Named handlers and
            // hook parameters keep the errors below.
            if (request.Named)
                throw request.Call.Error($"The route {ctx.Route.Pattern} has no {{{name}}} to take a {typeName} from.", "Context");
            var match = ctx.Bound.Where(b => SameModel(b.Value.Type, request.Type)).ToList();
            // Exactly one route record of the model must exist. Zero or several cannot be chosen
            // between, so both are errors.
            if (match.Count != 1)
                throw request.Call.Error((Wording)(match.Count > 1
                    ? $"The route {ctx.Route.Pattern} holds more than one {typeName} ({string.Join(", ", match.Select(b => b.Key))}). Say which with @inject(from: {match[0].Key})."
                    : $"The route {ctx.Route.Pattern} holds no {typeName}: it has no {{{name}}}, and no parameter typed {typeName}. Pass one, such as {typeName}->find($id)."),
                    "Context");
            (name, bound) = match[0];
        }

        // It takes a route value: a parameter of that model or of one it extends.
        if (bound != null && bound.Type.IsA(request.Type))
        {
            record = bound;
            return true;
        }

        // The name may now be the key of the matched route record rather than the parameter's own
        // name.
        var key = (name, request.Type);
        // Keyed by URL key and type, so two parameters of one type and key share one record
        // instance instead of loading it twice.
        if (ctx.found.TryGetValue(key, out var found)) { record = found; return true; }
        record = request.Find(ps[name]);
        ctx.found[key] = (Record)record;
        // TryAdd never replaces a value already bound, and later parameters with this key are then
        // checked against this record's model.
        ctx.Bound.TryAdd(name, (Record)record);   // a handler's own load pins the value outright
        return true;
    }

    /// <summary>
    /// Two types count as one model when one extends the other, or when they share a name and a
    /// non-null module path.
    /// </summary>
    private static bool SameModel(RecordType held, RecordType wanted) =>
        held.IsA(wanted) || (held.Name == wanted.Name && held.Module?.Path is not null
            && held.Module.Path == wanted.Module?.Path);

    public Route Route { get; set; }

    public HttpApp.RouteFileInfo File { get; set; }

    public HttpApp App { get; }
    public AuthRequest Auth => auth ??= AuthRequest.For(Request, App.Auth);
    public HttpSettings Settings => App.Settings;
    /// <summary>
    /// The request built by <c>http.get</c>: url, host, scheme, method, path, query, params,
    /// request. The same dictionary the page's <c>request</c> is made of.
    /// </summary>
    public Dictionary<string, object> Request { get; }

    /// <summary>The HTML page's live event, when this request carries one.</summary>
    public LiveEvent Live { get; set; }

    /// <summary>A <c>page.kscript</c> or <c>page.md</c> is a view with nothing to POST back to.</summary>
    public bool FilePage { get; init; }

    /// <summary>
    /// Built on first use and registered under the key Current reads, so script run by the page
    /// finds this request. Live is read once here, so setting Live after the page exists does not
    /// reach it.
    /// </summary>
    public PageContext Page => page ??= new PageContext(App.SiteRoot, Request)
    {
        Live = Live,
        HostItems = { ["KScript.Http.Request"] = this },
        StartupConfig = App.StartupConfig,
        RoutedLiveProof = () => PageLive.Sign(new(), LiveProofScope),
        LiveUnavailable = LiveUnavailable
    };

    private string LiveUnavailable()
    {
        var method = Values.ToStr(Request.GetValueOrDefault("method"));
        var path = Values.ToStr(Request.GetValueOrDefault("path"));
        // Null means there is nothing to report. File pages, GET and HEAD requests, and paths that
        // already have a GET route can all take live callbacks.
        if (FilePage || method is "GET" or "HEAD") return null;
        if (Table.Match("GET", path)?.Route != null) return null;
        return $"This page answers {method} {path}, and <live> blocks call back with GET {path}, which has no route. "
             + $"Redirect to a GET page after handling the {method}, or add a GET route for {path} that shows the same view.";
    }

    /// <summary>
    /// NUL separators keep the fields from running together. The proof is tied to GET, the site
    /// root, this URL and the CSRF token.
    /// </summary>
    internal string LiveProofScope => "GET\0" + App.SiteRoot + "\0" + Values.ToStr(Request["url"])
                                    + "\0" + Auth.CsrfToken;

    internal sealed class Frame
    {
        public string Prefix = "/";
        public bool? Api;
        public string Pending;
        public List<MiddlewareRef> Middleware = new();
        public string NamePrefix = string.Empty;
    }

    /// <summary>Where an action with no enclosing group adds its route.</summary>
    public Frame Top
    {
        get
        {
            if (frames.Count == 0) throw new KScriptException($"Routes must be inside <KScript.Routes>.", "Http");
            return frames[^1];
        }
    }

    public void Push(string prefix, string middleware, string namePrefix, bool? api = null)
    {
        // The first group pushes a file-level frame beneath it. It carries the file's prefix, its
        // Api flag and the settings' middleware, so those wrap every group in the file.
        if (frames.Count == 0)
            // A file's own definitions wrap every group in the file, after the globals.
            frames.Add(new Frame { Prefix = RoutePattern.Normalise(File?.Prefix),
                Api = File?.Api, Pending = string.Join(",", Settings.Middleware) });
        frames.Add(new Frame { Prefix = RoutePattern.Join(frames.Count > 0 ? Top.Prefix : "/", prefix ?? "/"),
            Pending = middleware,
            NamePrefix = (frames.Count > 0 ? Top.NamePrefix : string.Empty) + (namePrefix?.Trim() ?? string.Empty),
            Api = api });
    }

    public void Pop()
    {
        frames.RemoveAt(frames.Count - 1);
        // Popping the last group also drops the file frame that Push added, so the next group in
        // another file starts from that file's own prefix and the global middleware again.
        if (frames.Count == 1) frames.Clear();
    }

    public string Prefix => Top.Prefix;

    public string NamePrefix => Top.NamePrefix;

    /// <summary>Intercepts that wrap every handler below where they are declared.</summary>
    public IEnumerable<MiddlewareRef> MiddlewareFor(ElementRun run)
    {
        // Each group's middleware is written immediately around its own handlers.
        foreach (var f in frames.Where(f => f.Pending != null))
        {
            var names = f.Pending;
            f.Pending = null;
            // Names are resolved only once per frame, since Pending is cleared first. Inserting at
            // the front keeps a frame's earlier-resolved middleware after the newly resolved ones.
            f.Middleware.InsertRange(0, HttpPackage.ResolveMiddleware(run, names, "middleware"));
        }

        // Frames are listed outermost first, so outer groups' middleware wrap inner groups'
        // middleware.
        return frames.SelectMany(f => f.Middleware).ToList();
    }

    /// <summary>Whether this request is handled by an API route or handler.</summary>
    public bool Api => frames.AsEnumerable().Reverse().Select(f => f.Api).FirstOrDefault(a => a.HasValue) ?? false;

    public void Add(ElementRun run, Route route)
    {
        try { Table.Add(route); }
        catch (KScriptException exception) { throw run.Error(exception.Words, route.Name is null ? null : "name", "Http"); }
    }

    /// <summary>Renders a named view to a response, as <c>return view('name', $data)</c> does.</summary>
    public HttpResponse RenderView(string name, IReadOnlyDictionary<string, object> data,
                                   bool fromController = false, string locale = null)
    {
        var page1 = App.FindView(name) is { } found ? found : throw new KScriptException(
            $"There is no view '{name}'. Looked for {string.Join(", ", App.ViewCandidates(name))} in the site folder.",
            "FileNotFound");
        var path = page1;

        // A controller's view pages may write live files, when the project allows writing
        // files.
        Page.CanWriteLiveFiles = fromController && Settings.WriteFiles;
        // The view renders in the locale the caller asked for. The request's own locale is
        // put back afterwards.
        var savedLocale = Page.Request.GetValueOrDefault("locale");
        if (locale != null) Page.Request["locale"] = locale;
        PageResult rendered;
        try
        {
            // Route parameters are passed only when a route matched.
            rendered = PageRenderer.RenderFile(
                Page, path, Route is null ? null : Request["params"] as Dictionary<string, object>, data);
        }
        finally
        {
            // This runs even if rendering throws. A locale that was absent before is removed again
            // instead of being left as the override.
            if (locale != null)
            {
                if (savedLocale != null) Page.Request["locale"] = savedLocale;
                else Page.Request.Remove("locale");
            }
        }
        var response = new HttpResponse(rendered.Status, rendered.Body, rendered.ContentType)
        { BodyBytes = rendered.BodyBytes };
        foreach (var h in rendered.Headers) response.Headers[h.Key] = h.Value;
        return response;
    }

    public HttpResponse ErrorResponse(int status, string message)
    {
        // A matched route's own Api flag decides. Without a route, the path decides, with "/" used
        // when there is none.
        var api = Route?.Api
            ?? App.IsApiPath(Values.ToStr(Request.TryGetValue("path", out var p) ? p : "/"));
        var wording = message ?? HttpPackage.ReasonPhrase(status);

        if (api) return HttpResponse.Json(new Dictionary<string, object> { ["error"] = wording, ["status"] = (double)status }, status);
        // The title and heading always show the reason phrase. The caller's message appears only
        // in the paragraph, and it is escaped.
        return new HttpResponse(status,
            "<!doctype html><meta charset=\"utf-8\"><title>" + Values.HtmlEscape(HttpPackage.ReasonPhrase(status)) + "</title>" +
            "<style>body{font:15px/1.5 system-ui,sans-serif;margin:40px;color:#222}</style>" +
            $"<h1>{status} {Values.HtmlEscape(HttpPackage.ReasonPhrase(status))}</h1>" +
            (message != null ? "<p>" + Values.HtmlEscape(message) + "</p>" : string.Empty),
            "text/html; charset=utf-8");
    }
}

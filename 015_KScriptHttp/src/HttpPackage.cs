/*
 * Registers the KScript.Http package: the elements of a route file, the commands that build
 * answers and URLs, the http_response fields and methods, and the $request variable. Element
 * handlers work on the RequestContext the host holds. Routes and Group push a frame of path
 * prefix, middleware and name prefix, run their children and pop the frame. The route elements
 * inside read those frames to build each Route and add it to the context. AddRoute, AddResource
 * and ModelFormBinding share middleware resolution through ResolveMiddleware, and controllers are
 * found by ResolveFunction. The commands return HttpResponse values, except abort, which stops the
 * request by throwing a signal that carries the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using KScript.Runtime;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using KScript.Data;
using KScript.Web;
using KScript.Auth;

namespace KScript.Http;

/// <summary>Routes, controllers and middleware for kscript serve. Route files map HTTP methods and paths to controllers, views, redirects or inline statements. The package's commands render views, build responses and redirects, stop a request with an error status, tag answers with ETags and build route and signed URLs.</summary>
public sealed class HttpPackage : KScriptPackage
{
    public const string ContextKey = "KScript.Http.Request";

    /// <summary>The built-in middleware.</summary>
    public static readonly string[] BuiltInMiddleware =
        { "log", "cors", "auth", "guest", "csrf", "signed", "verified", "throttle", "etag", "cache_control", "cache_response" };

    /// <summary>
    /// Runs LocalApi.Install before the package is first used, which registers LocalApi.Handle for
    /// local requests unless a handler is already set.
    /// </summary>
    static HttpPackage() => LocalApi.Install();

    public sealed override string Name => "KScript.Http";
    public sealed override string Description => "Routes, controllers and middleware: <KScript.Routes> files served by kscript serve.";

    /// <summary>The middleware attribute route elements carry: built-in names or functions taking request and next.</summary>
    private static AttributeInfo Middleware(string description, string name = "middleware", bool required = false) =>
        new(name, AttributeKind.FunctionList, description, required, BuiltInMiddleware) { FunctionSignature = MiddlewareSignature };

    /// <summary>
    /// The contract a custom middleware function must accept positionally, checked by
    /// ResolveFunction's Checked; built-in names skip the check.
    /// </summary>
    private static readonly Signature MiddlewareSignature = Signature.Parse("request: map, next: fn");

    /// <summary>The HTTP methods a <Route> accepts.</summary>
    public static readonly string[] HttpMethods = { "get", "post", "put", "patch", "delete", "options", "head" };

    /// <summary>The route element names, one per method, and the method each matches, or null to match any.</summary>
    public static readonly (string Element, string? Method)[] MethodElements =
        { ("Get", "GET"), ("Post", "POST"), ("Put", "PUT"), ("Patch", "PATCH"), ("Delete", "DELETE"), ("Options", "OPTIONS"), ("Any", null) };

    protected override void Register(PackageBuilder p)
    {
        // The Routes element only opens a context frame; its route children register themselves
        // through AddRoute, AddResource and the other handlers while it runs them.
        p.Element(new("Routes",
                "A route file: maps HTTP methods and paths to controllers, views and redirects. kscript serve loads routes.ks.xml (or routes.kscript) and api.ks.xml (under /api, with JSON errors). Its <import>, <fn> and <let> children run on every request before the route is matched.",
                ContentKind.Markup,
                new AttributeInfo("prefix", AttributeKind.String, "A path in front of every route in the file, such as /v1.")
                    { Type = "slash_path", Literal = true },
                Middleware("Middleware for every route in the file, comma separated: built-ins (log, cors, auth, throttle:30) or <fn>s taking ($request, $next)."),
                new("name", AttributeKind.String, "Put in front of every route name, such as admin."),
                new("api", AttributeKind.Boolean, "true: errors and missing routes are answered with JSON (api.* files are API files already).")
            ) { Role = ElementRole.Routing, Context = ElementContext.Script,
                Example = """
                    <KScript.Routes>
                      <import path="controllers/people.ks.xml" as="people" />
                      <Middleware use="log" />
                      <Get path="/" view="home.html" />
                      <Get path="/people/{id}" to="people.show" name="people.show" />
                    </KScript.Routes>
                    """ },
            (ElementRun run) =>
            {
                var ctx = Context(run);
                // api is passed as null when the attribute is absent, so the pushed frame gets no
                // value rather than false.
                ctx.Push(run.Raw("prefix"), run.Raw("middleware"), run.Raw("name"), run.Has("api") ? run.Flag("api") : null);
                // Children run in the file's own scope, not a child scope as in Group, so its
                // imports, fns and lets stay visible to every route in the file.
                try { run.Run(run.Element.Children, run.Scope); }
                finally { ctx.Pop(); }
                return null;
            });

        foreach (var (element, method) in MethodElements)
        {
            string name = element;
            string? httpMethod = method;
            // Only used in the description text: GET gives "A route for GET requests", Any gives
            // "any method".
            string methodWords = httpMethod ?? "any method";
            p.Element(new(name,
                    $"A route for {methodWords} requests to a path. It is answered by a controller (to), a view, a redirect, or the statements inside it (<return value=\"...\" />).",
                    ContentKind.Markup, RouteAttributes()) {
                    Role = ElementRole.Route, Context = ElementContext.Script,
                    MustBeInside = new[] { "Routes", "Group" }, InsideAnyAncestor = true,
                    IsFunctionBody = true,
                    Example = "<KScript.Routes>\n  " + (httpMethod is "GET" or null
                        ? $"<{name} path=\"/people/{{id}}\" to=\"people.show\" name=\"people.show\" where=\"id: int\" />"
                        : $"<{name} path=\"/people/{{id}}\" to=\"people.{(httpMethod == "DELETE" ? "destroy" : httpMethod == "POST" ? "store" : "update")}\" middleware=\"auth\" />")
                        + "\n</KScript.Routes>"
                },
                run => AddRoute(run, httpMethod is null ? Array.Empty<string>() : new[] { httpMethod }));
        }

        // A fresh copy, since RouteAttributes builds a new array on every call; inserting at index
        // 1 places the required methods attribute right after path.
        var route = RouteAttributes().ToList();
        route.Insert(1, new("methods", AttributeKind.String, "The HTTP methods: [get, post].", true) { NameList = true, Type = "(" + string.Join("|", HttpMethods) + ")[]" });
        p.Element(new("Route", "A route for several HTTP methods at once.", ContentKind.Markup, route.ToArray()) {
                Role = ElementRole.Route, Context = ElementContext.Script,
                MustBeInside = new[] { "Routes", "Group" }, InsideAnyAncestor = true,
                IsFunctionBody = true,
                Example = "<KScript.Routes>\n  <Route methods=\"get, post\" path=\"/contact\" to=\"contact.handle\" />\n</KScript.Routes>"
            },
            run =>
            {
                // Names are upper-cased for the route and lower-cased again for the check, so any
                // casing passes: "get, Post" gives [GET, POST], while "trace" throws an error
                // pointing at methods.
                var methods = NameList.Names(run.RequiredRaw("methods")).Select(m => m.ToUpperInvariant()).ToList();
                foreach (var method in methods)
                {
                    if (!HttpMethods.Contains(method.ToLowerInvariant()))
                        throw run.Error($"'{method}' isn't an HTTP method. Use {string.Join(", ", HttpMethods)}.", "methods", "Http");
                }
                return AddRoute(run, methods);
            });

        p.Element(new("Group", "Routes that share a path prefix, middleware or a name prefix.", ContentKind.Markup,
                new AttributeInfo("prefix", AttributeKind.String, "A path in front of every route inside, such as /admin.")
                    { Type = "slash_path", Literal = true },
                Middleware("Middleware for every route inside, comma separated."),
                new("name", AttributeKind.String, "Put in front of every route name inside, such as admin.")
            ) { Role = ElementRole.Routing, Context = ElementContext.Script, MustBeInside = new[] { "Routes", "Group" }, InsideAnyAncestor = true,
                Example = "<KScript.Routes>\n  <Group prefix=\"/admin\" middleware=\"auth\" name=\"admin.\">\n    <Get path=\"/\" to=\"admin.dashboard\" name=\"home\" />\n  </Group>\n</KScript.Routes>" },
            run =>
            {
                var ctx = Context(run);
                ctx.Push(run.Raw("prefix"), run.Raw("middleware"), run.Raw("name"));
                // Unlike Routes, the group's children run in a child scope, so a <let> or <fn>
                // inside a group isn't seen by routes after it; this frame carries no api value.
                try { run.Run(run.Element.Children, run.Scope.Child()); }
                finally { ctx.Pop(); }
                return null;
            });

        p.Element(new("Middleware", "Middleware for the routes that follow it in this file or group.", ContentKind.None,
                Middleware("Built-ins or custom functions to run before the routes that follow.", "use", required: true)) {
                Role = ElementRole.Routing, Context = ElementContext.Script, MustBeInside = new[] { "Routes", "Group" }, InsideAnyAncestor = true,
                Example = "<KScript.Routes>\n  <Middleware use=\"log, cors\" />\n</KScript.Routes>"
            },
            run =>
            {
                // Appends to the innermost frame's list. Routes already added copied their
                // middleware with MiddlewareFor(...).ToList(), so only elements after this one can
                // pick it up.
                Context(run).Top.Middleware.AddRange(ResolveMiddleware(run, run.RequiredRaw("use"), "use"));
                return null;
            });

        p.Element(new("Resource",
                "The usual routes of a JSON resource, answered by the functions a controller script exports: index (GET path), store (POST path), show (GET path/{id}), update (PUT and PATCH path/{id}) and destroy (DELETE path/{id}). Functions the controller doesn't have get no route.",
                ContentKind.None,
                new AttributeInfo("path", AttributeKind.String, "The resource's path, such as /people.", true)
                    { Literal = true, Type = "slash_path" },
                new("to", AttributeKind.String, "The controller: the name a script is imported as (<import path=\"...\" as=\"people\" />).", true) { IsName = true },
                new("only", AttributeKind.String, "Only these actions: [index, show].") { NameList = true, Type = ResourceActionList },
                new("except", AttributeKind.String, "All actions but these: [destroy].") { NameList = true, Type = ResourceActionList },
                new("name", AttributeKind.String, "The route name prefix (people gives people.index, people.show...). The default is the controller's name."),
                new("param", AttributeKind.String, "The name of the path parameter, id by default."),
                new("model", AttributeKind.String, "The model the resource is about. Each action then asks the model's policy first: show asks read, store asks create, update asks update and destroy asks delete. index isn't asked, since it has no one record.") { IsName = true },
                Middleware("Middleware for these routes, comma separated.")
            ) { Role = ElementRole.Resource, Context = ElementContext.Script, MustBeInside = new[] { "Routes", "Group" }, InsideAnyAncestor = true,
                Example = "<KScript.Routes>\n  <import path=\"controllers/people.ks.xml\" as=\"people\" />\n  <Resource path=\"/people\" to=\"people\" middleware=\"auth\" />\n</KScript.Routes>" },
            AddResource);
        // The binding's route is built by ModelFormBinding.Declare, which always adds session auth
        // and csrf.
        p.Element(new("ModelUpdate", "Lets a named HTML model form edit selected fields of a record owned by the signed-in user.", ContentKind.None,
                new AttributeInfo("name", AttributeKind.String, "The binding name used by <form model-update>.", true) { IsName = true },
                new AttributeInfo("model", AttributeKind.String, "The model in the project's models folder.", true) { IsName = true },
                new AttributeInfo("owner", AttributeKind.String, "The column holding the authenticated user's ID.", true) { IsName = true, Type = "model.fields" },
                new AttributeInfo("fields", AttributeKind.String, "Writable model fields, for example [title, body].", true) { NameList = true, Type = "model.fields[]" },
                Middleware("Additional authorization or other middleware for this binding.")) {
                Role = ElementRole.Routing, Context = ElementContext.Script, MustBeInside = new[] { "Routes", "Group" }, InsideAnyAncestor = true,
                Example = "<KScript.Routes><ModelUpdate name=\"edit_note\" model=\"Note\" owner=\"user_id\" fields=\"title, body\" /></KScript.Routes>"
            }, ModelFormBinding.Declare);

        p.Command("view", "name, data...", "Renders a page from the views folder (or the site folder) with its layout, giving it the named values as variables: @view('people/show.html', person: $p). The extension may be left off. status: sets the answer's status code: @view('auth/login', error: $message, status: 422).", "http_response",
            View, "<return value=\"@view('people/show', person: $person)\" />");
        p.Command("response", "body?, status?: number, type?, headers?: map", "A response with a status code and headers. A map or list body is sent as JSON, text as HTML, and a base64 value as raw bytes. Set type to override the default Content-Type.", "http_response",
            Response, "<return value=\"@response($person, status: 201)\" />");
        p.Command("redirect", "to, status?: number", "A redirect to another address (302 Found by default; 301 for a permanent move).", "http_response",
            run => Redirect(run.Str(0), run.Has(1,"status") ? (int)Values.ToNumber(run.Arg(1,"status"),"status") : 302),
            "<return value=\"@redirect('/people')\" />");
        p.Command("redirect_back", "default?, status?: number", "A redirect to the page the request came from (its Referer), the usual answer to a form that didn't validate. Only a page on this site counts: a Referer from anywhere else, or none, goes to default (/ when left out).", "http_response",
            run => Redirect(BackTo(run), run.Has(1,"status") ? (int)Values.ToNumber(run.Arg(1,"status"),"status") : 302),
            "<return value=\"@redirect_back('/posts')\" />");
        p.Command("abort", "status: number, message?", "Stops the request with an error status, such as @abort(404) or @abort(403, 'Admins only').", "any",
            run =>
            {
                var status = (int)Values.ToNumber(run.Arg(0, "status"), "status");
                var message = run.Has(1, "message") ? Values.ToStr(run.Arg(1, "message")) : null;
                // Inside a request the context builds the error answer; outside one, or when it
                // gives null, a plain text answer is made from the message or the reason phrase,
                // so @abort(404) with no message answers "Not Found" with status 404.
                var response = RequestContext.Current(run.Host)?.ErrorResponse(status, message);
                response ??= HttpResponse.Text(message ?? ReasonPhrase(status), status);
                // Throwing unwinds the running controller, so statements after @abort don't run;
                // the response travels inside the signal.
                throw new HttpAbortSignal(response);
            }, "<if $person == null><do>@abort(404)</do></if>");

        p.Command("etag", "value, weak?: bool", "Tags the answer with an ETag made from a value (such as a record's version or updated time). When the request's If-None-Match already has it, the request stops here with 304 Not Modified, so the rest of the controller doesn't run.", "string",
            HttpCaching.EtagCommand, "<do>@etag($person.updated_at)</do>");

        p.Command("route", "name: string(min: 1), params...", "Returns the URL for a named route. Pass the route name as nonempty text and supply the values for its path parameters. For example, @route('people.show', id: 3) returns /people/3. Extra named values become query parameters.", "string",
            run =>
            {
                // The signature string(min: 1) makes the first argument a nonempty string, which
                // the cast depends on.
                var name = (string)Values.Unwrap(run.Need(0))!;
                var table = RouteCatalog.Current(run).Table;
                // Named arguments become path parameters. A map given second is merged over them,
                // so @route('people.show', { id: 3 }) and @route('people.show', id: 3) give the
                // same values, and on a shared key the map wins.
                var values = new Dictionary<string, object?>(run.Named, StringComparer.Ordinal);
                if (run.Count > 1 && Values.Unwrap(run.Arg(1)) is Dictionary<string, object?> query)
                {
                    foreach (var kv in query) values[kv.Key] = kv.Value;
                }
                return table.Url(name, values);
            }, "<a href=\"{ @route('people.show', id: $p.id) }\">{ $p.name }</a>").Info.Role = CallableRole.RouteUrl;

        p.Command("signed_url", "to: string(min: 1), expires?: duration, params...", "A link only this app could have made, for unsubscribe, verify and download links: a route's name with its parameters (as @route() takes them), or a path, with a signature added. expires: makes it stop working after that long, such as 7d. Check it with the signed middleware or $request.has_valid_signature; changing any part of the link breaks it.", "string",
            run =>
            {
                var name = run.Str(0);
                // to and expires are this command's own parameters, so when passed by name they
                // are removed before the rest become route or query values.
                var values = new Dictionary<string, object?>(run.Named, StringComparer.Ordinal);
                values.Remove("to");
                values.Remove("expires");
                // A map given third is merged over the named values, as @route() does with its
                // second argument.
                if (run.Count > 2 && Values.Unwrap(run.Arg(2)) is Dictionary<string, object?> query)
                {
                    foreach (var kv in query) values[kv.Key] = kv.Value;
                }
                // For a path, values are appended as an escaped query string, with & when the path
                // already has a ? and null values left out: '/unsubscribe', user: 42 gives
                // /unsubscribe?user=42. Anything else is a route name resolved by the route table.
                var url = name.StartsWith('/') ? values.Count == 0
                    ? name
                    : name + (name.Contains('?') ? "&" : "?") + string.Join("&", values.Where(kv => kv.Value is not null).Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(Values.ToStr(kv.Value))))
                    : RouteCatalog.Current(run).Table.Url(name, values);
                // expires is converted to seconds by Duration.Seconds and added to the current UTC
                // time; without it Sign gets null for the expiry.
                var expires = run.Arg(1, "expires");
                return SignedUrls.Sign(url, expires is null ? null : DateTime.UtcNow.AddSeconds(Duration.Seconds(expires, "expires")));
            }, "<a href=\"{ @signed_url('/unsubscribe', user: 42, expires: 7d) }\">Unsubscribe</a>");
        // Registers RouteCatalog's part of the package with the same builder.
        RouteCatalog.Register(p);

        Injection.AddSource(RequestContext.Inject);
        // Each field and method of http_response comes from HttpResponse's own tables; a method
        // call dispatches by name to TryCallMethod and yields null when it doesn't handle the
        // call.
        foreach (var (name, type, description) in HttpResponse.Fields)
            p.Field("http_response", name, type, description);
        foreach (var (name, signature, options, description) in HttpResponse.Methods)
            p.Method("http_response", name, signature, options, description,
                (t, c) => ((HttpResponse)t).TryCallMethod(c, name, out var v) ? v : null);
        p.Examples(
            ("http_response->header", "<let name=\"response\" value=\"@redirect('/login')\" />\n<echo>{ $response.status } { $response->header('Location') }</echo>"),
            ("http_response->with_status", "<fn name=\"store\" params=\"request\">\n  <return value=\"@response({ saved: true })->with_status(201)\" />\n</fn>"),
            ("http_response->with_header", "<fn name=\"secure_headers\" params=\"request, next\">\n  <return value=\"$next($request)->with_header('X-Frame-Options', 'DENY')\" />\n</fn>"),
            ("http_response->with_cookie", "<fn name=\"remember_theme\" params=\"request\">\n  <return value=\"@redirect('/')->with_cookie('theme', 'dark', expires: 30d)\" />\n</fn>"),
            ("http_response->without_cookie", "<fn name=\"forget_theme\" params=\"request\">\n  <return value=\"@redirect('/')->without_cookie('theme')\" />\n</fn>"),
            ("http_response->with_type", "<fn name=\"export\" params=\"request\">\n  <return value=\"@response('name,email')->with_type('text/csv')\" />\n</fn>"),
            ("http_response->with_etag", "<fn name=\"show\" params=\"request\">\n  <return value=\"@response({ id: 1, title: 'Hello' })->with_etag()\" />\n</fn>"),
            ("http_response->with_cache", "<fn name=\"index\" params=\"request\">\n  <return value=\"@view('posts/index')->with_cache(300)\" />\n</fn>"),
            ("@routes", "<for each=\"route\" in=\"@routes(kind: 'page')\">\n  <echo>{ $route.path }</echo>\n</for>"),
            ("@route_is", "<if @route_is('posts.show')>\n  <echo>Reading a post</echo>\n</if>"),
            ("@route_match", "<let name=\"found\" value=\"@route_match('/posts/42')\" />\n<echo>{ $found.status } { $found.route } { $found.parameters }</echo>"),
            ("@asset_url", "<echo>{ @asset_url('css/site.css') }</echo>"),
            ("@sitemap", "<let name=\"paths\" value=\"['/', '/about', '/posts/hello']\" />\n<echo>{ @sitemap($paths, 'https://example.com') }</echo>"));

        // Outside a request there is no context and $request is null.
        p.Variable("request", "request", "The HTTP request. Inside a matched route it also contains the client ip, parsed json, combined input and route name.",
            (i, m) => RequestContext.Current(i.Host)?.Request);
    }

    /// <summary>
    /// Builds a new array on each call, so the Route element can insert into its own list without
    /// touching the attributes of the per-method elements.
    /// </summary>
    private static AttributeInfo[] RouteAttributes() => new AttributeInfo[]
    {
        new("path", AttributeKind.String, "The path, with {name} parameters: /people/{id}. {name?} is optional and {name*} takes the rest of the path.", true)
            { Literal = true, Type = "slash_path" },
        new("to", AttributeKind.FunctionReference, "The controller: a <fn> (`@show`) or a function of an imported script (`@people.show`); in XML, to=\"people.show\". Its parameters are filled by name: path parameters, request, json, query, form, input, headers."),
        new("view", AttributeKind.String, "Answer with this view instead, from the views folder, with the path parameters as variables."),
        new("redirect", AttributeKind.String, "Answer with a redirect to this address instead."),
        new("status", AttributeKind.Expression, "The redirect's status code, 302 by default."),
        new("name", AttributeKind.String, "A name for the route, for @route('name', ...)."),
        new("label_key", AttributeKind.String, "A translation key for the route's display label."),
        new("data", AttributeKind.Expression, "Optional route metadata made from a declared record type.") { RequiresDeclaredRecord = true },
        Middleware("Middleware for this route, comma separated."),
        new("can", AttributeKind.String, "An ability the model's policy must allow before the controller runs: can: update. It is asked about the record the controller's typed path parameter names, fn update(post: Post). A no answers 403, and a guest the ability turns away is sent to sign in (401 for an API).") { IsName = true },
        new("where", AttributeKind.String, "Rules for the parameters: where: { id: int, slug: slug } (XML: where=\"id: int, slug: slug\"). Rules: number, int, alpha, alnum, slug, uuid or a regular expression.") { Literal = true },
        new("etag", AttributeKind.Boolean, "true tags GET answers with an ETag (a hash of the body) and answers If-None-Match with 304 Not Modified when the client already has that version."),
        new("cache", AttributeKind.String, "The Cache-Control header for GET answers: public, max-age=300, or just a number of seconds (300 is public for 5 minutes), private, no-store...") { Literal = true }
    };

    /// <summary>
    /// Route elements only work while a RequestContext is on the host; without one this throws an
    /// error naming the element.
    /// </summary>
    internal static RequestContext Context(ElementRun run) =>
        RequestContext.Current(run.Host) ??
        throw run.Error("<" + run.Element.Name + "> only works in route files served by kscript serve (or listed by kscript routes).", null, "Context");

    /// <summary>
    /// Shared by the per-method elements and &lt;Route&gt;: validates the answer, builds the
    /// pattern and middleware list, resolves the controller and adds one Route to the context.
    /// </summary>
    private static bool? AddRoute(ElementRun run, IReadOnlyList<string> methods)
    {
        var ctx = Context(run);
        // A leading @ is dropped, so to="@people.show" and to="people.show" name the same
        // controller.
        var to = run.Raw("to")?.Trim().TrimStart('@');
        var view = run.Raw("view")?.Trim();
        var redirect = run.Raw("redirect")?.Trim();
        // Any child element, or text that isn't whitespace, makes the route answer with its own
        // statements.
        var inline = run.Element.ChildElements.Any() || run.Element.Children.OfType<MarkupText>().Any(t => !t.IsWhitespace);
        // Exactly one answer is allowed: to plus view counts 2 and throws, and nothing at all
        // counts 0 and throws.
        var answers = (to is not null ? 1 : 0) + (view is not null ? 1 : 0) + (redirect is not null ? 1 : 0) + (inline ? 1 : 0);
        if (answers == 0)
            throw run.Error("<" + run.Element.Name + "> needs something to answer with: to=\"controller.action\", view=\"page.html\", redirect=\"/somewhere\", or statements inside it.", null, "Http");
        if (answers > 1)
            throw run.Error("<" + run.Element.Name + "> has more than one answer. Use only one of to, view, redirect or statements inside it.", null, "Http");

        RoutePattern pattern;
        // The path is joined to the prefix pushed by enclosing Routes and Group elements; pattern
        // errors are raised again against the path attribute.
        try { pattern = new RoutePattern(RoutePattern.Join(ctx.Prefix, run.RequiredRaw("path")), run.Raw("where")); }
        catch (KScriptException e) { throw run.Error(e.Words, "path", "Http"); }

        // Middleware order: what the enclosing frames give, then csrf when AddCsrf adds it, then
        // the route's own list, then cache_control and etag from AddCaching.
        var middleware = ctx.MiddlewareFor(run).ToList();
        AddCsrf(run, ctx, middleware);
        middleware.AddRange(ResolveMiddleware(run, run.Raw("middleware")));
        AddCaching(run, middleware);

        var can = run.Raw("can")?.Trim();
        // can is checked against a controller parameter, so it is rejected on view, redirect and
        // inline routes.
        if (can is not null && to is null)
            throw run.Error("can: " + can + " needs a controller that takes the model, such as to: @posts.update with fn update(post: Post). In a view, use @inject(can: " + can + ") or @authorize().", "can", "Http");

        var name = run.Raw("name")?.Trim();
        // data must evaluate to a Record whose type has a null Kind; a value of any other type, or
        // no value, throws below.
        var data = run.Has("data")
            ? Values.Unwrap(run.Eval("data")) as Record
            : null;
        if (run.Has("data") && data?.Type is not { Kind: null })
            throw run.Error("Route data must be a value of a declared record, such as NavigationData(order: 10).", "data", "Type");
        // The name gets the enclosing name prefix: inside name="admin." a route named home becomes
        // admin.home. The redirect status defaults to 302.
        ctx.Add(run, new Route
        {
            Methods = methods,
            Pattern = pattern,
            Name = name is null ? null : ctx.NamePrefix + name,
            LabelKey = run.Raw("label_key"),
            Data = data,
            Middleware = middleware,
            Controller = to is null ? null : ResolveFunction(run, to, "to"),
            ControllerName = to,
            Can = can,
            View = view,
            RedirectTo = redirect,
            RedirectStatus = run.Has("status") ? (int)run.Number("status", 302) : 302,
            Inline = inline ? run.Element : null,
            Element = run.Element,
            Module = run.Module,
            Scope = run.Scope,
            Api = ctx.Api,
            File = run.Module.Path,
            Line = run.Module.Source.GetPosition(run.Element.Span.Start).Line + 1
        });
        return null;
    }

    /// <summary>Puts csrf in front of the route's own middleware, for routes that aren't API routes in files importing KScript.Auth, when csrf is on and the route doesn't already have it.</summary>
    private static void AddCsrf(ElementRun run, RequestContext ctx, List<MiddlewareRef> middleware)
    {
        // The check only sees the inherited list, since callers run AddCsrf before adding the
        // route's own middleware, and only a built-in csrf reference (no Function) counts as
        // present.
        if (ctx.Api || !ctx.Settings.Auth.Csrf || !run.Module.Imports("KScript.Auth")
            || middleware.Any(m => m.Function is null && m.Name == "csrf"))
            return;
        middleware.Add(new("csrf", null, null));
    }

    private static void AddCaching(ElementRun run, List<MiddlewareRef> middleware)
    {
        // cache is parsed into a header value when the route is registered, such as cache="300"; a
        // bad value is reported against the cache attribute rather than on a request.
        if (run.Has("cache"))
        {
            try { middleware.Add(new("cache_control", HttpCaching.CacheControl(run.Raw("cache")), null)); }
            catch (KScriptException e) { throw run.Error(e.Words, "cache", "Http"); }
        }
        // etag goes after cache_control, at the end of the route's middleware.
        if (run.Flag("etag"))
            middleware.Add(new("etag", null, null));
    }

    /// <summary>
    /// Item marks the actions whose path gets the parameter segment; update is one route answering
    /// both PUT and PATCH.
    /// </summary>
    private static readonly (string Element, string[] Methods, bool Item)[] ResourceActions =
    {
        ("index", new[] { "GET" }, false), ("store", new[] { "POST" }, false), ("show", new[] { "GET" }, true),
        ("update", new[] { "PUT", "PATCH" }, true), ("destroy", new[] { "DELETE" }, true)
    };

    /// <summary>The ability each resource action asks the model's policy, with index having none (no one record to ask about).</summary>
    internal static readonly IReadOnlyDictionary<string, string> ResourceAbilities = new Dictionary<string, string>(StringComparer.Ordinal)
    { ["show"] = "read", ["store"] = "create", ["update"] = "update", ["destroy"] = "delete" };

    /// <summary>
    /// The attribute type for only and except: a list of the resource action names.
    /// </summary>
    private static string ResourceActionList => "(" + WordUnion.Write(ResourceActions.Select(r => r.Element)) + ")[]";

    /// <summary>
    /// Adds up to five routes for one controller alias, all sharing one middleware list and the
    /// line of the &lt;Resource&gt; element.
    /// </summary>
    private static bool? AddResource(ElementRun run)
    {
        var ctx = Context(run);
        var to = run.RequiredRaw("to").Trim();
        // to must be an import alias bound to a module, not just any callable in scope.
        if (!run.Module.TryGetAlias(to, out var ns) || ns.Module is null)
            throw run.Error("<Resource to=\"" + to + "\"> names a controller script imported with as=\"" + to + "\": <import path=\"controllers/" + to + ".ks.xml\" as=\"" + to + "\" />.", "to", "Http");
        var only = Names(run.Raw("only"));
        var except = Names(run.Raw("except"));
        // A name in only or except that isn't one of the actions is rejected, with the error
        // pointing at the attribute that holds it.
        var unknown = only.Concat(except).FirstOrDefault(a => ResourceActions.All(r => r.Element != a));
        if (unknown is not null)
            throw run.Error("'" + unknown + "' isn't a resource action. Actions: " +
                string.Join(", ", ResourceActions.Select(r => r.Element)) + ".",
                only.Contains(unknown) ? "only" : "except", "Http");
        var param = run.Raw("param")?.Trim() ?? "id";
        var modelName = run.Raw("model")?.Trim();
        RecordType? model = null;
        if (modelName is not null)
        {
            // The model must be a RecordType in scope whose Tag is an IRecordKind; anything else
            // with that name throws.
            if (!(run.Scope.TryGet(modelName, out var m) && m is RecordType rt && rt.Tag is IRecordKind))
                throw run.Error("There is no model called " + modelName + " here. Import the file that declares it.", "model", "Http");
            model = rt;
        }
        // Route names default to the controller alias: to="people" gives people.index, people.show
        // and so on, behind any enclosing name prefix.
        var prefix = (run.Raw("name")?.Trim() ?? to) + ".";
        // Built once, and the same list instance goes to every route this resource adds; no cache
        // or etag middleware is added here.
        var middleware = ctx.MiddlewareFor(run).ToList();
        AddCsrf(run, ctx, middleware);
        middleware.AddRange(ResolveMiddleware(run, run.Raw("middleware")));
        var resourcePath = RoutePattern.Join(ctx.Prefix, run.RequiredRaw("path"));
        foreach (var (element, methods, item) in ResourceActions)
        {
            // only, when non-empty, keeps just the listed actions; except then removes actions
            // from what remains.
            if (only.Count > 0 && !only.Contains(element)) continue;
            if (except.Contains(element)) continue;
            // A controller that doesn't export the function gets no route, unless only= asks for it.
            if (!(run.Module.TryGetAlias(to, out var alias) && alias.TryGet(element, out var value) && value is ICallable fn))
            {
                if (only.Contains(element))
                    throw run.Error(ns.Display + " has no " + element + " function for <Resource only=\"..." + element + "\">.", "only", "Http");
                continue;
            }
            ctx.Add(run, new Route
            {
                Methods = methods,
                Pattern = new(item ? RoutePattern.Join(resourcePath, "{" + param + "}") : resourcePath),
                Name = ctx.NamePrefix + prefix + element,
                Middleware = middleware,
                Controller = fn,
                ControllerName = to + "." + element,
                Can = model is not null ? ResourceAbilities.GetValueOrDefault(element) : null,
                CanModel = model,
                CanParameter = item ? param : null,
                Module = run.Module,
                Scope = run.Scope,
                Api = ctx.Api,
                File = run.Module.Path,
                Line = run.Module.Source.GetPosition(run.Element.Span.Start).Line + 1
            });
        }
        return null;
    }

    private static HashSet<string> Names(string? list) => new(NameList.Names(list), StringComparer.Ordinal);

    /// <summary>
    /// With a dot, the text before the first dot is an import alias and the rest a member:
    /// people.show gives alias people and member show. Without a dot, a callable in scope is tried
    /// before a module command.
    /// </summary>
    internal static ICallable ResolveFunction(ElementRun run, string text, string attribute, Signature? contract = null)
    {
        var name = text.Trim().TrimStart('@');

        var dot = name.IndexOf('.');
        // dot > 0 leaves a name starting with a dot to the scope lookup below.
        if (dot > 0)
        {
            var alias = name[..dot]; var fnName = name[(dot + 1)..];
            if (!run.Module.TryGetAlias(alias, out var ns))
            {
                var closest = Spelling.Closest(alias, run.Module.AliasNames);
                throw run.Error("Nothing is imported as '" + alias + "'. Import the controller with <import path=\"controllers/" + alias + ".kscript\" as=\"" + alias + "\" />." +
                    (closest is null ? string.Empty : " Did you mean " + closest + "?"), attribute, "Http");
            }
            if (ns.TryGet(fnName, out var member))
            {
                if (member is ICallable fn) return Checked(fn);
                // A command exported by the alias is wrapped as a function and checked against all
                // its declared signatures.
                if (member is CommandDefinition cmd) return Checked(Command(run.Interpreter, cmd), cmd.Info.Signatures);
                throw run.Error(ns.Display + "'s '" + fnName + "' is " + Values.Describe(member) + ", not a function.", attribute, "Http");
            }
            // Suggests the closest exported name, or lists every export when none is close.
            var closestMember = Spelling.Closest(fnName, ns.Names);
            throw run.Error(ns.Display + " has no function '" + fnName + "'." +
                (closestMember is null ? " It exports: " + string.Join(", ", ns.Names) + "." : $" Did you mean {alias}.{closestMember}?"), attribute, "Http");
        }
        if (run.Scope.TryGet(name, out var local) && local is ICallable lfn)
            return Checked(lfn);
        if (run.Module.Commands.TryGetValue(name, out var c))
            return Checked(Command(run.Interpreter, c), c.Info.Signatures);
        // Suggestions only come from scope names bound to callables.
        var closest2 = Spelling.Closest(name, run.Scope.Names().Where(n => run.Scope.TryGet(n, out var v) && v is ICallable));
        throw run.Error("No function named '" + name + "'. Declare it with <fn name=\"" + name + "\"> or import a controller (<import path=\"...\" as=\"people\" /> then people." + name + ")." +
            (closest2 is null ? string.Empty : " Did you mean " + closest2 + "?"), attribute, "Http");

        // Only middleware passes a contract. User functions are checked by their positional
        // signature, commands by their declared ones; any other callable has no signatures here
        // and is accepted unchecked.
        ICallable Checked(ICallable fn, IReadOnlyList<Signature>? signatures = null)
        {
            if (contract is null) return fn;
            if (fn is UserFunction user) signatures = new[] { user.PositionalSignature };
            if (signatures is not null && !signatures.Any(s => s.AcceptsPositionalCall(contract)))
                throw run.Error("Middleware '" + name + "' must accept " + contract.FunctionLabel + ".", attribute, "Http");
            return fn;
        }
    }

    /// <summary>
    /// Each call of the wrapper invokes the command through the interpreter with that call's
    /// arguments.
    /// </summary>
    private static ICallable Command(Interpreter interpreter, CommandDefinition cmd) => new NativeFunction(cmd.Name, call => interpreter.InvokeCommand(cmd, call));

    /// <summary>Turns middleware words into references: groups from the settings expand to the words they hold, built-ins stay by name unless a function of that name is in scope, and everything else is resolved to a function.</summary>
    internal static List<MiddlewareRef> ResolveMiddleware(ElementRun run, string? list, string attribute = "middleware")
    {
        var result = new List<MiddlewareRef>();
        // An empty or blank list gives an empty list without needing a request context.
        if (string.IsNullOrWhiteSpace(list)) return result;
        var ctx = Context(run);
        foreach (var word in NameList.Names(list))
        {
            // A word such as throttle:30 splits at its first colon into name throttle and
            // parameter 30; a colon at the start leaves the word whole.
            var colon = word.IndexOf(':');
            var name = colon > 0 ? word[..colon].Trim() : word;
            var parameter = colon > 0 ? word[(colon + 1)..].Trim() : null;
            // A group from the settings expands to its words, which are resolved again, so groups
            // can hold other groups; a parameter written on the group word is not passed on.
            if (ctx.Settings.Groups.TryGetValue(name, out var group))
            {
                result.AddRange(ResolveMiddleware(run, string.Join(",", group), attribute));
                continue;
            }
            // A function in scope named like a built-in replaces the built-in.
            if (BuiltInMiddleware.Contains(name) && !(run.Scope.TryGet(name, out var own) && own is ICallable))
            {
                result.Add(new(name, parameter, null));
                continue;
            }
            // Everything else must resolve to a function taking (request, next), keeping any
            // parameter.
            result.Add(new(name, parameter, ResolveFunction(run, name, attribute, MiddlewareSignature)));
        }
        return result;
    }

    // --- commands ----------------------------------------------------------------

    private static object? View(CallContext run)
    {
        // @view needs the current request's context to render.
        var ctx = RequestContext.Current(run.Host) ?? throw run.Error("@view() works while kscript serve handles a request.", "Http");
        var data = new Dictionary<string, object?>(StringComparer.Ordinal);
        // A map given second supplies variables; named arguments are added over it, except status,
        // which is kept apart for the response.
        if (run.Count > 1 && Values.Unwrap(run.Arg(1)) is Dictionary<string, object?> given)
            foreach (var kv in given) data[kv.Key] = kv.Value;
        object? status = null;
        foreach (var a in run.Named)
        {
            if (a.Key == "status") status = a.Value; else data[a.Key] = a.Value;
        }
        var answer = ctx.RenderView(run.Str(0), data, true, Runtime.Translator.ChosenOn(run.Host));
        // status is applied only when rendering produced an HttpResponse: @view('auth/login',
        // error: $m, status: 422) renders with $error and answers 422.
        if (status is not null && answer is HttpResponse r) r.Status = (int)Values.ToNumber(status, "status");
        return answer;
    }

    private static object? Response(CallContext run)
    {
        var body = Values.Unwrap(run.Arg(0, "body"));
        // Status counts only when given and not null; otherwise new responses get 200 and a given
        // HttpResponse keeps its own status.
        var hasStatus = run.Has(1, "status") && run.Arg(1, "status") is not null;
        var status = hasStatus ? (int)Values.ToNumber(run.Arg(1, "status"), "status") : 200;
        HttpResponse r;
        switch (body)
        {
            case HttpResponse given:
                r = given;
                break;
            // Text and null bodies are sent as HTML.
            case string or null:
                r = new(status, Values.ToStr(body), "text/html; charset=utf-8");
                break;
            default:
                // A base64 value is sent as raw bytes; anything else as JSON.
                if (Base64Type.TryDecodeBytes(body, out var bytes))
                    r = new(status, "", "application/octet-stream") { BodyBytes = bytes };
                else
                    r = HttpResponse.Json(body, status);
                break;
        }
        // Applied again so that an HttpResponse passed as the body also takes the given status.
        if (hasStatus) r.Status = status;
        if (run.Has(2, "type") && run.Arg(2, "type") is not null) r.ContentType = Values.ToStr(run.Arg(2, "type"));
        // Each header value is turned into text and replaces any header set under the same key.
        if (run.Has(3, "headers") && Values.Unwrap(run.Arg(3, "headers")) is Dictionary<string, object?> headers)
            foreach (var kv in headers) r.Headers[kv.Key] = Values.ToStr(kv.Value);
        return r;
    }

    /// <summary>
    /// Empty body and no content type, with the target only in Location; ModelFormBinding uses it
    /// with 303.
    /// </summary>
    internal static HttpResponse Redirect(string to, int status = 302) => new(status, string.Empty, null) { Headers = { ["Location"] = to } };

    /// <summary>Where redirect_back goes: only a referrer on this site counts, either a site-local path or an absolute http or https URL whose authority is this server's Host. Everything else, including no referrer, another site, another scheme and a malformed header, is the fallback.</summary>
    internal static string BackTo(CallContext run)
    {
        // The fallback is the default argument when given and not null, otherwise /.
        var fallback = run.Has(0,"default") && run.Arg(0,"default") is not null ? Values.ToStr(run.Arg(0,"default")) : "/";
        var request = RequestContext.Current(run.Host)?.Request;
        var referrer = request is null ? null : KScript.Http.BuiltInMiddleware.Header(request, "referer");
        if (string.IsNullOrWhiteSpace(referrer)) return fallback;
        // A site-local path (/...), not protocol-relative and not a backslash path, names no other host.
        if (referrer.StartsWith('/') && !referrer.StartsWith("//", StringComparison.Ordinal) && !referrer.Contains('\\')) return referrer;
        // Anything not parsable as an absolute http or https URL, such as relative text like
        // posts/1 or an ftp: link, goes to the fallback.
        if (!Uri.TryCreate(referrer, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return fallback;
        var host = request is null ? null : KScript.Http.BuiltInMiddleware.Header(request, "host");
        // The referrer's authority must be the Host header, compared case-insensitively.
        if (host is null || !string.Equals(uri.Authority, host, StringComparison.OrdinalIgnoreCase)) return fallback;
        return uri.PathAndQuery;
    }

    /// <summary>The reason phrase for <paramref name="status"/>: "Page Expired" for 419, the standard phrase for the statuses that have one, and "Error {code}" for the rest.</summary>
    internal static string ReasonPhrase(int status) =>
        status == 419 ? "Page Expired"
        : Microsoft.AspNetCore.WebUtilities.ReasonPhrases.GetReasonPhrase(status) is { Length: > 0 } phrase ? phrase : "Error " + status;
}

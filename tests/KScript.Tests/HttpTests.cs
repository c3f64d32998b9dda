using System.Net;
using System.Net.Sockets;
using System.Text;
using KScript.Http;
using Xunit;

namespace KScript.Tests;

/// <summary>A site folder served by kscript serve's HttpServer on 127.0.0.1, asked over HTTP.</summary>
public sealed class ServedSite : IAsyncDisposable
{
    private readonly CancellationTokenSource stop = new();
    private Task<int>? running;

    public string Folder { get; } = Directory.CreateTempSubdirectory("kscript-site-").FullName;
    /// <summary>The port it will listen on, known before it starts so settings can name it.</summary>
    public int Port { get; } = FreePort();
    public string Url => "http://127.0.0.1:" + Port;
    public HttpClient Client { get; private set; } = null!;
    public StringWriter Log { get; } = new();

    public ServedSite Write(string path, string text)
    {
        var full = Path.Combine(Folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return this;
    }

    public async Task<ServedSite> StartAsync(bool liveReload = false)
    {
        // Continuations run asynchronously, so the awaiting test doesn't resume inline inside the
        // server's report callback.
        var ready = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var project = File.Exists(Path.Combine(Folder, "kscript.json")) ? KScript.Projects.ProjectConfig.Load(Path.Combine(Folder, "kscript.json")) : null;
        running = HttpServer.RunAsync(Folder, project, Port, "127.0.0.1", Log, stop.Token, report: url => ready.TrySetResult(url), liveReload: liveReload);
        // Three ways out: the report means the server started; running finishing first means it
        // stopped early; the 60-second delay means it never reported. The last two throw with the
        // log.
        var first = await Task.WhenAny(ready.Task, running, Task.Delay(TimeSpan.FromSeconds(60)));
        if (first != ready.Task) throw new InvalidOperationException("The server didn't start: " + Log);
        // Redirects are not followed, so tests see the 302 and its Location. Cookies carry over
        // between requests. The base address is the URL the server reported.
        Client = new HttpClient(new HttpClientHandler { UseCookies = true, AllowAutoRedirect = false }) { BaseAddress = new Uri(ready.Task.Result) };
        return this;
    }

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public Task<HttpResponseMessage> PostJson(string path, string json) =>
        Client.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"));

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        // The wait for the server to stop is at most 5 seconds. After that the folder is deleted,
        // and an IOException from a file still in use is ignored.
        if (running != null) await Task.WhenAny(running, Task.Delay(5000));
        // Client is still null if StartAsync never ran or threw before it was set.
        Client?.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

public class HttpTests
{
    private const string Routes = """
        import KScript.Http

        type NewPerson {
          name: string
        }

        fn show(id: int) {
          return { id: $id, name: "Ada" }
        }

        fn store(json: NewPerson) {
          return @response({ saved: $json.name }, status: 201)
        }

        Routes {
          Get(path: /people/{id}, to: @show, where: { id: int }, name: "people.show")
          Post(path: /people, to: @store)
        }
        """;

    private static Task<ServedSite> Site() => new ServedSite().Write("routes.kscript", Routes).StartAsync();

    [Fact]
    public async Task GetRouteFillsItsPathParameterAndAnswersJson()
    {
        await using var site = await Site();
        var response = await site.Client.GetAsync("/people/7");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.StartsWith("application/json", response.Content.Headers.ContentType!.ToString());
        // Spaces are stripped so JSON layout doesn't matter. id comes back as the number 7, not
        // "7", because show takes id: int.
        Assert.Equal("{\"id\":7,\"name\":\"Ada\"}", (await response.Content.ReadAsStringAsync()).Replace(" ", "").Trim());
    }

    [Fact]
    public async Task PostRouteReadsTheJsonBody()
    {
        await using var site = await Site();
        var response = await site.PostJson("/people", "{\"name\":\"Grace\"}");
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        Assert.Contains("\"saved\":\"Grace\"", (await response.Content.ReadAsStringAsync()).Replace(" ", ""));
    }

    [Fact]
    public async Task PathNoRouteMatchesIsNotFound()
    {
        await using var site = await Site();
        Assert.Equal(HttpStatusCode.NotFound, (await site.Client.GetAsync("/nobody")).StatusCode);
        // The where rule refuses a non-number, so that path matches no route either.
        Assert.Equal(HttpStatusCode.NotFound, (await site.Client.GetAsync("/people/ada")).StatusCode);
    }

    [Fact]
    public async Task BodyTheTypedParameterRefusesIsUnprocessableWithItsProblems()
    {
        // The file is api.kscript, and its /people route is reached at /api/people. A null name
        // fails NewPerson's name: string, reported at $.name.
        await using var site = await new ServedSite().Write("api.kscript", Routes).StartAsync();
        var response = await site.PostJson("/api/people", "{\"name\":null}");
        Assert.Equal(HttpStatusCode.UnprocessableEntity, response.StatusCode);
        using var body = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("$.name", body.RootElement.GetProperty("problems")[0].GetProperty("path").GetString());
    }

    [Fact]
    public async Task WrongMethodIsRefusedWithTheAllowedOnes()
    {
        await using var site = await Site();
        var response = await site.Client.DeleteAsync("/people");
        Assert.Equal(HttpStatusCode.MethodNotAllowed, response.StatusCode);
        // /people has only a POST route, so a DELETE gets 405 and the Allow header lists POST.
        Assert.Contains("POST", string.Join(",", response.Content.Headers.Allow));
    }

    [Fact]
    public void RoutesCommandListsTheTable()
    {
        var site = new ServedSite().Write("routes.kscript", Routes);
        var output = new StringWriter();
        Assert.Equal(0, HttpServer.ListRoutes(site.Folder, null, output, output, plain: true));
        Assert.Contains("/people/{id}", output.ToString());
        Assert.Contains("people.show", output.ToString());
    }

    /// <summary>
    /// throttle:2 lets two requests through and refuses the third. stamp calls next first and then
    /// adds X-Stamp to the answer. etag and cache: 300 feed the caching test.
    /// </summary>
    private const string Guarded = """
        import KScript.Http

        fn stamp(request, next) {
          return $next($request)->with_header('X-Stamp', 'yes')
        }

        fn hello() {
          return { hello: "world" }
        }

        Routes {
          Get(path: /hello, to: @hello, middleware: [stamp, throttle:2], etag: true, cache: 300)
        }
        """;

    [Fact]
    public async Task MiddlewareWrapsTheControllerAndThrottleStopsTheThirdRequest()
    {
        await using var site = await new ServedSite().Write("routes.kscript", Guarded).StartAsync();
        var first = await site.Client.GetAsync("/hello");
        Assert.Equal("yes", first.Headers.GetValues("X-Stamp").Single());
        // This answer isn't checked. The request only uses up the throttle's second allowance.
        await site.Client.GetAsync("/hello");
        Assert.Equal(HttpStatusCode.TooManyRequests, (await site.Client.GetAsync("/hello")).StatusCode);
    }

    [Fact]
    public async Task CachedRouteSaysForHowLongAndAnswersARepeatWithNotModified()
    {
        // Each test starts its own site, so the throttle count starts fresh. This test makes two
        // requests and stays within the limit.
        await using var site = await new ServedSite().Write("routes.kscript", Guarded).StartAsync();
        var first = await site.Client.GetAsync("/hello");
        Assert.Equal("public, max-age=300", first.Headers.CacheControl!.ToString());
        var again = new HttpRequestMessage(HttpMethod.Get, "/hello");
        // TryAddWithoutValidation sends the ETag text as it came back, quotes included.
        again.Headers.TryAddWithoutValidation("If-None-Match", first.Headers.ETag!.ToString());
        Assert.Equal(HttpStatusCode.NotModified, (await site.Client.SendAsync(again)).StatusCode);
    }

    [Fact]
    public async Task ApiViewerAndDocumentAreServed()
    {
        await using var site = await Site();
        Assert.Contains("<html", await site.Client.GetStringAsync("/_api"));
        Assert.Contains("\"/people/{id}\"", await site.Client.GetStringAsync("/_openapi.json"));
    }

    [Fact]
    public void ScriptBuildsRouteUrlsAndSitemaps()
    {
        var site = new ServedSite().Write("routes.kscript", Routes);
        var output = new StringWriter();
        var host = KScript.Runtime.KScriptHost.ForText(output);
        host.WorkingDirectory = site.Folder;
        new KScript.Runtime.Interpreter(host).RunText("""
            import KScript.Http
            echo @route('people.show', id: 3, tab: 'info')
            echo @route_match('/people/4').parameters.id
            echo @sitemap(['/about'], 'https://example.com')
            """, Path.Combine(site.Folder, "links.kscript"));
        var lines = output.ToString().Split('\n');
        // A parameter the path doesn't use, tab here, becomes the query string. Output lines are
        // split on '\n'.
        Assert.Equal("/people/3?tab=info", lines[0]);
        Assert.Equal("4", lines[1]);
        Assert.Contains("<loc>https://example.com/about</loc>", output.ToString());
        // A route name the table doesn't hold is an error, not an empty link.
        Assert.Throws<KScript.Runtime.KScriptException>(() => new KScript.Runtime.Interpreter(host)
            .RunText("import KScript.Http\necho @route('nobody')\n", Path.Combine(site.Folder, "bad.kscript")));
    }

    [Fact]
    public void WithoutCookieClearsTheCookieAtThePathAndDomainGiven()
    {
        var output = new StringWriter();
        new KScript.Runtime.Interpreter(KScript.Runtime.KScriptHost.ForText(output))
            .RunText("import KScript.Http\necho @response('bye')->without_cookie('theme', '/app', 'example.com').headers['Set-Cookie']\n", "cookie.kscript");
        // Clearing a cookie sends an empty value, Max-Age=0 and an Expires at the Unix epoch. Path
        // and Domain must match the ones the cookie was set with, or a browser keeps the cookie.
        Assert.Equal("theme=; Path=/app; Domain=example.com; Max-Age=0; Expires=Thu, 01 Jan 1970 00:00:00 GMT", output.ToString().Trim());
    }

    [Fact]
    public async Task ControllersAnswerWithViewsRedirectsGroupsAndResources()
    {
        // Group adds /admin to the path and "admin." to the name, so this route is admin.person at
        // /admin/people/{id}. Resource maps people's index to GET /people and its show to GET
        // /people/{id}.
        await using var site = await new ServedSite()
            .Write("routes.kscript", """
                import KScript.Http
                import "controllers/people.kscript" as people

                fn show(id: int) {
                  return @view("people/show", title: "Person " + $id)
                }

                Routes {
                  Get(path: /old, redirect: '/people/1')
                  Group(prefix: /admin, name: "admin.") {
                    Get(path: /people/{id}, to: @show, name: "person")
                  }
                  Resource(path: /people, to: people)
                }
                """)
            .Write("controllers/people.kscript", "fn index() {\n  return [{ id: 1 }]\n}\n\nfn show(id: int) {\n  return { id: $id }\n}\n")
            .Write("views/people/show.html", "<h1>{$title}</h1>")
            .StartAsync();
        var moved = await site.Client.GetAsync("/old");
        Assert.Equal(HttpStatusCode.Found, moved.StatusCode);
        Assert.Equal("/people/1", moved.Headers.Location!.ToString());
        // The view's {$title} placeholder is filled with "Person " + 5.
        Assert.Equal("<h1>Person 5</h1>", await site.Client.GetStringAsync("/admin/people/5"));
        Assert.Equal("[{\"id\":1}]", await site.Client.GetStringAsync("/people"));
        Assert.Equal("{\"id\":2}", await site.Client.GetStringAsync("/people/2"));
        // The controller has no store, so the resource has no POST route.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await site.PostJson("/people", "{}")).StatusCode);
    }
}

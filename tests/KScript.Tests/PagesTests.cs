/*
 * Tests serving a folder of KScript pages over HTTP: ServedSite writes files into a folder,
 * StartAsync serves it, and each test drives it through site.Client. Several tests follow the
 * live-block round trip. They fetch a page, scrape data-ks-state, data-ks-args-0 and data-ks-route
 * out of the HTML with a regex, post them back as JSON with the route in the X-KScript-Live
 * header, and then read the returned markup or the X-KScript-Stream header. Other tests cover
 * layouts and components, form posts, escaping of interpolated values, hidden and missing pages,
 * live reload, the in-script @visit browser and autosaving model forms.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace KScript.Tests;

public class PagesTests
{
    /// <summary>
    /// The shared site has a layout that takes a title prop and fills its slot, a component under
    /// _components, a page using both, a form page that answers its own POST, and a live counter.
    /// The first test shows the &lt;Greeting&gt; tag rendering _components/greeting.html.
    /// </summary>
    private static Task<ServedSite> Site() => new ServedSite()
        .Write("_layout.html", "<!doctype html><html><head><prop name=\"title\" /><title>{$title}</title></head><body><main><slot /></main></body></html>")
        .Write("_components/greeting.html", "<prop name=\"name\" required /><p class=\"greeting\">Hello, {$name}!</p>")
        .Write("index.html", "<layout path=\"_layout.html\" title=\"Home\"><h1>Welcome</h1><Greeting name=\"Ada\" /></layout>")
        .Write("form.html", "<form method=\"post\"><input name=\"name\"></form><if test=\"$request.method == 'POST'\"><p>Thanks, {$request.form.name}</p></if>")
        .Write("counter.html", "<live id=\"counter\"><state name=\"count\" value=\"0\" /><button on-click=\"$count += 1\">Count {$count}</button></live>")
        .StartAsync();

    [Fact]
    public async Task PageRendersInsideItsLayoutWithItsComponent()
    {
        // await using disposes the site, and with it the server, when the test ends.
        await using var site = await Site();
        var response = await site.Client.GetAsync("/");
        var html = await response.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The title given as an attribute on <layout> reaches the layout's title prop.
        Assert.Contains("<title>Home</title>", html);
        Assert.Contains("<h1>Welcome</h1>", html);
        Assert.Contains("Hello, Ada!", html);
    }

    [Fact]
    public async Task FormPostReachesThePage()
    {
        await using var site = await Site();
        // The posted name contains '<', and the page must print it HTML-escaped, as &lt;.
        var response = await site.Client.PostAsync("/form", new FormUrlEncodedContent([new("name", "Grace <3")]));
        var html = await response.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Thanks, Grace &lt;3", html);
    }

    [Fact]
    public async Task LiveBlockAnswersItsHandlerWithItsNewMarkup()
    {
        await using var site = await Site();
        var page = await (await site.Client.GetAsync("/counter")).Content.ReadAsStringAsync();
        // Takes the first attribute with that name and HTML-decodes it, because values sit
        // entity-encoded in the markup. With no match, the value is empty.
        string Attr(string name) => WebUtility.HtmlDecode(Regex.Match(page, name + "=\"([^\"]*)\"").Groups[1].Value);
        Assert.Contains("Count 0", page);
        // Handler 0 picks the block's first on-click, the only one here. The state and args go
        // back exactly as the page gave them, wrapped as JSON strings by Json.
        var body = "{\"page\":\"/counter\",\"block\":\"counter\",\"state\":" + Json(Attr("data-ks-state"))
            + ",\"handler\":0,\"args\":" + Json(Attr("data-ks-args-0")) + ",\"binds\":{},\"event\":{}}";
        var post = new HttpRequestMessage(HttpMethod.Post, "/counter") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        // The route token from the page goes in the header that marks the post as a live call.
        post.Headers.Add("X-KScript-Live", Attr("data-ks-route"));
        var answer = await site.Client.SendAsync(post);
        var block = await answer.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        Assert.Contains("Count 1", block);
        // The answer is the block's new markup alone: the count went from 0 to 1, and no full page
        // is sent.
        Assert.DoesNotContain("<html", block);
    }

    [Fact]
    public async Task LiveActionStreamsItsUpdatesToThePage()
    {
        // The button's handler streams markup into the live-stream target named log and does not
        // change any state.
        await using var site = await new ServedSite()
            .Write("stream.html", "<live id=\"s\"><div live-stream=\"log\"></div><button on-click=\"@stream('log', '<b>hi</b>')\">Go</button></live>").StartAsync();
        var page = await (await site.Client.GetAsync("/stream")).Content.ReadAsStringAsync();
        string Attr(string name) => WebUtility.HtmlDecode(Regex.Match(page, name + "=\"([^\"]*)\"").Groups[1].Value);
        var body = "{\"page\":\"/stream\",\"block\":\"s\",\"state\":" + Json(Attr("data-ks-state"))
            + ",\"handler\":0,\"args\":" + Json(Attr("data-ks-args-0")) + ",\"binds\":{},\"event\":{}}";
        var post = new HttpRequestMessage(HttpMethod.Post, "/stream") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        post.Headers.Add("X-KScript-Live", Attr("data-ks-route"));
        var answer = await site.Client.SendAsync(post);
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        // The updates ride the X-KScript-Stream header, which the page's script reads.
        Assert.Equal("[{\"target\":\"log\",\"content\":\"&lt;b&gt;hi&lt;/b&gt;\",\"mode\":\"append\"}]",
            Uri.UnescapeDataString(answer.Headers.GetValues("X-KScript-Stream").Single()));
        // The client script served at /_ks/live.js must mention the header, which shows the page
        // side reads it.
        Assert.Contains("X-KScript-Stream", await site.Client.GetStringAsync("/_ks/live.js"));
    }

    [Fact]
    public async Task LiveCallStepRunsItsArgumentOnce()
    {
        // keep ignores its argument. The call step has to evaluate the with: expression once, so
        // exactly one stream update appears.
        await using var site = await new ServedSite()
            .Write("keep.kscript", "fn keep(x) {\n}\n")
            .Write("call.html", "<import path=\"keep.kscript\" /><live id=\"s\"><div live-stream=\"log\"></div><button on-click=\"call: $keep, with: @stream('log', 'hi')\">Go</button></live>").StartAsync();
        var page = await (await site.Client.GetAsync("/call")).Content.ReadAsStringAsync();
        string Attr(string name) => WebUtility.HtmlDecode(Regex.Match(page, name + "=\"([^\"]*)\"").Groups[1].Value);
        var body = "{\"page\":\"/call\",\"block\":\"s\",\"state\":" + Json(Attr("data-ks-state"))
            + ",\"handler\":0,\"args\":" + Json(Attr("data-ks-args-0")) + ",\"binds\":{},\"event\":{}}";
        var post = new HttpRequestMessage(HttpMethod.Post, "/call") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        post.Headers.Add("X-KScript-Live", Attr("data-ks-route"));
        var answer = await site.Client.SendAsync(post);
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        // A single entry in the list shows the argument ran once; two runs would have left two
        // appends.
        Assert.Equal("[{\"target\":\"log\",\"content\":\"hi\",\"mode\":\"append\"}]",
            Uri.UnescapeDataString(answer.Headers.GetValues("X-KScript-Stream").Single()));
    }

    [Fact]
    public async Task LivePostWithAForgedStateIsExpired()
    {
        await using var site = await Site();
        var page = await (await site.Client.GetAsync("/counter")).Content.ReadAsStringAsync();
        var route = WebUtility.HtmlDecode(Regex.Match(page, "data-ks-route=\"([^\"]*)\"").Groups[1].Value);
        // The state is not one the server produced, and the body has no page or args. The server
        // answers 409 Conflict instead of running the handler.
        var post = new HttpRequestMessage(HttpMethod.Post, "/counter")
        {
            Content = new StringContent("{\"block\":\"counter\",\"state\":\"e30.forged\",\"handler\":0,\"binds\":{},\"event\":{}}", Encoding.UTF8, "application/json"),
        };
        post.Headers.Add("X-KScript-Live", route);
        Assert.Equal(HttpStatusCode.Conflict, (await site.Client.SendAsync(post)).StatusCode);
    }

    [Fact]
    public async Task MissingPageIsNotFound()
    {
        await using var site = await Site();
        var response = await site.Client.GetAsync("/nowhere");
        // A path with no page behind it gets 404.
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        // Files whose names start with _ are never served.
        Assert.Equal(HttpStatusCode.NotFound, (await site.Client.GetAsync("/_layout.html")).StatusCode);
    }

    /// <summary>
    /// Serializes the text as a JSON string literal, with quotes and escapes, so scraped attribute
    /// values can be spliced into the hand-built bodies.
    /// </summary>
    private static string Json(string text) => System.Text.Json.JsonSerializer.Serialize(text);

    [Fact]
    public async Task AddressThatWouldRunScriptIsBlocked()
    {
        await using var site = await new ServedSite()
            .Write("link.html", "<a href=\"{$request.query.to}\">go</a>")
            .Write("handler.html", "<button onclick=\"{$request.query.to}\">go</button>")
            .StartAsync();
        // A javascript: address put into href is replaced by about:blank#blocked, while a plain
        // path such as /home passes through unchanged.
        Assert.Contains("href=\"about:blank#blocked\"", await site.Client.GetStringAsync("/link?to=javascript:alert(1)"));
        Assert.Contains("href=\"/home\"", await site.Client.GetStringAsync("/link?to=/home"));
        // A value in an attribute the browser runs as script is refused outright.
        Assert.Equal(HttpStatusCode.InternalServerError, (await site.Client.GetAsync("/handler?to=x")).StatusCode);
    }

    [Fact]
    public async Task ChangedFileTellsTheBrowserToReload()
    {
        // With liveReload on, pages get the reload script, and that script listens through
        // EventSource.
        await using var site = await new ServedSite().Write("index.html", "<p>one</p>").StartAsync(liveReload: true);
        Assert.Contains("/_kscript/reload.js", await site.Client.GetStringAsync("/"));
        Assert.Contains("EventSource", await site.Client.GetStringAsync("/_kscript/reload.js"));
        // Reads the server-sent event stream line by line. The first line is the current data
        // line, and the second read consumes the blank line that ends an event. After index.html
        // is rewritten, the next data line must differ, and it is awaited for up to 20 seconds.
        using var events = new StreamReader(await site.Client.GetStreamAsync("/_kscript/reload"));
        var first = await events.ReadLineAsync();
        await events.ReadLineAsync();
        File.WriteAllText(Path.Combine(site.Folder, "index.html"), "<p>two</p>");
        var next = await events.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20));
        Assert.StartsWith("data: ", first);
        Assert.NotEqual(first, next);
    }

    [Fact]
    public void ScriptVisitsAPageAndClicksItsLiveButton()
    {
        // The site is never started: the host's working directory is set to the site folder, and
        // the script's @visit reaches counter.html from there.
        var site = new ServedSite().Write("counter.html", "<live id=\"counter\"><state name=\"count\" value=\"0\" /><button on-click=\"$count += 1\">Count {$count}</button></live>");
        var output = new StringWriter();
        var host = KScript.Runtime.KScriptHost.ForText(output);
        host.WorkingDirectory = site.Folder;
        // Each click finds the button by its label, so the second click must see the label already
        // updated to Count 1. Two clicks leave Count 2.
        new KScript.Runtime.Interpreter(host).RunText("import KScript.Web\n$page = @visit('/counter')\necho $page->click('Count 0')->click('Count 1').text\n", Path.Combine(site.Folder, "visit.kscript"));
        Assert.Equal("Count 2", output.ToString().Trim());
        // Visiting a page that does not exist escapes RunText as a KScriptException.
        Assert.Throws<KScript.Runtime.KScriptException>(() => new KScript.Runtime.Interpreter(host).RunText("import KScript.Web\n@visit('/nowhere')\n", Path.Combine(site.Folder, "missing.kscript")));
    }

    [Fact]
    public async Task AutosaveFormSavesInTheBackgroundAndAnswers204()
    {
        // The project turns on the Data package and auth with User as the users model. api.kscript
        // signs a user up, logs them in and creates their first note. routes.kscript serves the
        // note page behind auth and declares the edit_note model update, limited to the owner's
        // records through user_id and to the title field.
        await using var site = await new ServedSite()
            .Write("kscript.json", "{\"name\": \"autosave\", \"packages\": [\"KScript.Data\"], \"http\": {\"auth\": {\"users\": \"User\"}}}")
            .Write("models/user.kscript", "import KScript.Data\nmodel User(unique: [email], auto_create) {\n  email: email\n  password: password\n}\n")
            .Write("models/note.kscript", "import KScript.Data\nmodel Note(auto_create) {\n  title: string\n  user_id: int\n}\n")
            .Write("views/note.html", "<form model-update=\"edit_note\" key=\"{$note.id}\" autosave><input name=\"title\" value=\"{$note.title}\"></form>")
            .Write("api.kscript", """
                import KScript.Http
                import KScript.Auth
                import KScript.Data
                import "models/note.kscript"

                fn signup(json) {
                  $user = @register($json.email, $json.password)
                  @login($user)
                  Note->create(title: 'First', user_id: $user.id)
                  return @response({}, status: 201)
                }

                Routes {
                  Post(path: /signup, to: @signup)
                }
                """)
            .Write("routes.kscript", """
                import KScript.Http
                import KScript.Data
                import "models/note.kscript"

                fn edit() {
                  return @view('note', note: Note->first())
                }

                Routes {
                  Get(path: /note, to: @edit, middleware: [auth])
                  ModelUpdate(name: edit_note, model: Note, owner: user_id, fields: [title])
                }
                """).StartAsync();
        // Signup answers 201. The later /note requests pass the auth middleware, so the login from
        // signup stays with site.Client.
        Assert.Equal(HttpStatusCode.Created, (await site.PostJson("/api/signup", "{\"email\":\"ada@example.com\",\"password\":\"correct horse battery\"}")).StatusCode);
        var page = await site.Client.GetStringAsync("/note");
        // The bare autosave attribute renders as data-ks-autosave="500", and the page loads the
        // live script that performs the saves.
        Assert.Contains("data-ks-autosave=\"500\"", page);
        Assert.Contains("/_ks/live.js", page);
        // What the page's script posts after an edit: the form's fields, marked as a background save.
        Task<HttpResponseMessage> Save(string key)
        {
            // Builds the post from the record key, the form token scraped from the page, a return
            // path and the new title. The X-KScript-Model-Form header marks it as a background
            // save.
            var save = new HttpRequestMessage(HttpMethod.Post, "/_model-forms/edit_note") { Content = new FormUrlEncodedContent([
                new("_key", key), new("_token", WebUtility.HtmlDecode(Regex.Match(page, "name=\"_token\" value=\"([^\"]*)\"").Groups[1].Value)),
                new("_return", "/note"), new("title", "Saved as typed")]) };
            save.Headers.Add("X-KScript-Model-Form", "save");
            return site.Client.SendAsync(save);
        }
        // With the page's own key, the save answers 204 No Content, and reloading the page shows
        // the new title.
        Assert.Equal(HttpStatusCode.NoContent, (await Save(Regex.Match(page, "name=\"_key\" value=\"([^\"]*)\"").Groups[1].Value)).StatusCode);
        Assert.Contains("value=\"Saved as typed\"", await site.Client.GetStringAsync("/note"));
        // A refusal is plain text the script shows beside the form, not a redirect or an error page.
        var refused = await Save("999");
        // Key 999 matches no record this user may edit, so the answer is 404 with a plain text
        // message.
        Assert.Equal(HttpStatusCode.NotFound, refused.StatusCode);
        Assert.Equal("No editable record matches this form.", await refused.Content.ReadAsStringAsync());
    }
}

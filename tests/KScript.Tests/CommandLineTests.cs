/*
 * Drives the kscript command line in-process through CommandLine.Run, giving it text writers and
 * memory streams in place of the console and collecting the exit code, output and error text. Each
 * test instance works in its own temp folder, which it fills with scripts and projects through
 * Write and deletes in Dispose. Tests that need a changed PATH or HOME, or network traffic through
 * a proxy, start kscript as a real dotnet process through Process. WithGitHubStandIn wraps those
 * tests in a Python stub that acts as an HTTPS proxy. The LSP and debug tests frame their requests
 * with Content-Length headers, while the MCP test sends one JSON request per line.
 */
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace KScript.Tests;

/// <summary>kscript's commands, each started once through CommandLine.Run on input made here.</summary>
public class CommandLineTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh, empty folder.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("kscript-cli-").FullName;

    public void Dispose()
    {
        // An IOException, such as a file still held open, is ignored so cleanup can't fail a test
        // that passed. Any other exception still propagates.
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Creates missing parent folders first, so nested names such as "site/blog/[slug].html" work.
    /// Returns the full path for passing to kscript.
    /// </summary>
    private string Write(string name, string text)
    {
        var path = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private static (int Code, string Out, string Error) Kscript(params string[] args) => KscriptWithInput(null, args);

    /// <summary>
    /// Commands that write text use Out, and those that stream bytes use the StandardOutput stream.
    /// The result joins both: writer text first, then the stream decoded as UTF-8. The delegates
    /// hand back the same stream every time, so all reads share one position in the stdin bytes.
    /// </summary>
    private static (int Code, string Out, string Error) KscriptWithInput(string? stdin, params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var input = new MemoryStream(Encoding.UTF8.GetBytes(stdin ?? ""));
        var stdout = new MemoryStream();
        var cli = new CommandLine
        {
            Out = output, Error = error, In = new StringReader(""),
            StandardInput = () => input, StandardOutput = () => stdout,
        };
        var code = cli.Run(args);
        return (code, output + Encoding.UTF8.GetString(stdout.ToArray()), error.ToString());
    }

    /// <summary>One LSP/DAP/MCP message as the Content-Length framing sends it.</summary>
    private static string Framed(JsonObject message)
    {
        var body = message.ToJsonString();
        // The header counts UTF-8 bytes, not characters. For example, {"a":"é"} is 9 characters
        // but 10 bytes, so a character count would cut the body short.
        return $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}";
    }

    [Fact]
    public void HelpListsTheCommands()
    {
        var (code, output, error) = Kscript("--help");
        // Passing the error text as the message shows kscript's complaint when the exit code isn't
        // 0.
        Assert.True(code == 0, error);
        Assert.Contains("Available commands:", output);
        Assert.Contains("serve", output);
    }

    [Fact]
    public void HelpForOneCommandShowsItsOptions()
    {
        var (code, output, _) = Kscript("help", "fmt");
        Assert.Equal(0, code);
        Assert.Contains("--check", output);
    }

    [Fact]
    public void UnknownCommandIsAUsageError()
    {
        var (code, _, error) = Kscript("frobnicate");
        // Exit code 2 marks a usage error, and the message repeats the unknown word.
        Assert.Equal(2, code);
        Assert.Contains("frobnicate", error);
    }

    [Fact]
    public void UnknownOptionIsAUsageError()
    {
        Assert.Equal(2, Kscript("--frobnicate").Code);
        // Unknown options are rejected both before any command and after one.
        Assert.Equal(2, Kscript("routes", dir, "--frobnicate").Code);
    }

    [Fact]
    public void RunsAScriptWithItsArguments()
    {
        var script = Write("hello.kscript", "echo \"Hello, {$args[0]}!\"\n");
        var (code, output, error) = Kscript(script, "Joan");
        Assert.True(code == 0, error);
        Assert.Equal("Hello, Joan!", output.Trim());
        // A bare script path and "run" plus a path behave the same, and later arguments become
        // $args.
        Assert.Equal("Hello, Ada!", Kscript("run", script, "Ada").Out.Trim());
    }

    [Fact]
    public void RunsAFoldersMainScript()
    {
        Write("app/main.kscript", "echo 'main here'\n");
        // Given a folder instead of a file, kscript runs the main.kscript inside it.
        var (code, output, _) = Kscript(Path.Combine(dir, "app"));
        Assert.Equal(0, code);
        Assert.Equal("main here", output.Trim());
    }

    [Fact]
    public void AScriptErrorIsReportedWithExitCode3()
    {
        // A script in the XML syntax. Output echoed before the throw is kept, and the failure is
        // reported with the file name and exit code 3.
        var script = Write("fails.ks.xml", "<kscript>\n  <echo>before</echo>\n  <throw message=\"it broke\" />\n</kscript>\n");
        var (code, output, error) = Kscript(script);
        Assert.Equal(3, code);
        Assert.Contains("before", output);
        Assert.Contains("it broke", error);
        Assert.Contains("fails.ks.xml", error);
    }

    [Fact]
    public void EnvNeedsAName()
    {
        // --stack-trace is given, yet a usage error must still show only the short argument
        // message.
        var (code, _, error) = Kscript("--stack-trace", "--env");
        Assert.Equal(2, code);
        Assert.Contains("Argument error: --env needs a name", error);
        Assert.DoesNotContain("System.ArgumentException", error);   // a usage error shows no .NET trace, --stack-trace or not
    }

    [Fact]
    public void VersionPrintsTheVersion()
    {
        var (code, output, _) = Kscript("version");
        Assert.Equal(0, code);
        Assert.Contains("KScript", output);
    }

    [Fact]
    public void CheckFindsAnError()
    {
        var good = Write("good.kscript", "echo 'fine'\n");
        var bad = Write("bad.kscript", "if {\n}\n");
        Assert.Equal(0, Kscript("check", good).Code);
        var (code, output, _) = Kscript("check", bad);
        Assert.Equal(1, code);
        Assert.Contains("bad.kscript", output);
    }

    [Fact]
    public void FmtTidiesAFile()
    {
        var file = Write("messy.kscript", "echo 'a'   \n\n\n\n\necho 'b'");
        // The file has trailing spaces, a run of blank lines and no final newline, so --check
        // fails with 1. Formatting then rewrites it, and a second --check passes, which shows the
        // file was written.
        Assert.Equal(1, Kscript("fmt", file, "--check").Code);
        Assert.Equal(0, Kscript("fmt", file).Code);
        Assert.Equal(0, Kscript("fmt", file, "--check").Code);
    }

    [Fact]
    public void CssCompilesAStylesheet()
    {
        Write("styles/site.ks.scss", ".a { color: { $vars.brand }; }\n");
        Write("styles/bad.ks.css", "a { }\nb { c: { $vars.x ;\n");
        var (code, _, error) = Kscript("css", Path.Combine(dir, "styles"), "--out", Path.Combine(dir, "public"), "--var", "brand=#3355ff");
        Assert.Equal(1, code);   // the folder's good sheet is written, the bad one named with its line
        Assert.Equal(".a { color: #3355ff; }\n", File.ReadAllText(Path.Combine(dir, "public", "site.scss")));
        Assert.Contains("line 2", error);
    }

    [Fact]
    public void ConvertPrintsTheOtherSyntax()
    {
        var script = Write("hello.kscript", "echo 'hi'\n");
        var (code, output, error) = Kscript("convert", script, "--syntax", "xml", "--stdout");
        Assert.True(code == 0, error);
        Assert.Contains("<echo", output);
    }

    [Fact]
    public void AgentsPrintsTheGeneratedSection()
    {
        Write("kscript.json", "{ \"name\": \"shop\" }");
        Write("main.kscript", "import KScript.Http\n\nfn with_tax(price: number) => $price * 1.2\n");
        // The summary counts main.kscript as the one script and with_tax as the one function, and
        // it lists the imported module.
        var (code, output, _) = Kscript("agents", dir, "--print");
        Assert.Equal(0, code);
        Assert.Contains("This project (shop) is written in KScript", output);
        Assert.Contains("- 1 script, 0 test files. The index lists 1 function", output);
        Assert.Contains("`KScript.Http`:", output);
        Assert.False(File.Exists(Path.Combine(dir, "AGENTS.md")));   // --print writes nothing
    }

    [Fact]
    public void WatchOnceBuildsAndStops()
    {
        Write("kscript.json", "{}");
        Write("main.kscript", "echo 'hi'\n");
        // The first watch run is expected to exit 2. It exits 0 only after "agents" has run on the
        // folder without --print.
        Assert.Equal(2, Kscript("watch", dir, "--once").Code);   // nothing to build yet
        Assert.Equal(0, Kscript("agents", dir).Code);
        var (code, output, _) = Kscript("watch", dir, "--once");
        Assert.True(code == 0, output);
    }

    [Fact]
    public void TestRunsATestFile()
    {
        // The ".test" in the file name marks it for the test runner, and the test's name appears
        // in the report.
        var file = Write("sum.test.ks.xml", "<kscript>\n  <test name=\"adds\">\n    <expect value=\"1 + 1\" equals=\"2\" />\n  </test>\n</kscript>\n");
        var (code, output, error) = Kscript("test", file);
        Assert.True(code == 0, output + error);
        Assert.Contains("adds", output);
    }

    [Fact]
    public void MakeProjectWritesAProject()
    {
        // The project is written into a folder that doesn't exist yet, with the bare template.
        var (code, _, error) = Kscript("make", "project", Path.Combine(dir, "site"), "--template", "bare", "-n");
        Assert.True(code == 0, error);
        Assert.True(File.Exists(Path.Combine(dir, "site", "kscript.json")));
    }

    [Fact]
    public void RoutesListsASitesRoutes()
    {
        Write("site/index.html", "<h1>Home</h1>\n");
        Write("site/blog/[slug].html", "<h1>Post</h1>\n");
        // Routes come from page files and from routes.kscript. index.html maps to "/", a [slug]
        // file name becomes a {slug} parameter, and Get declares a named GET route.
        Write("site/routes.kscript", "import KScript.Http\n\nfn show(id: int) => { id: $id }\n\nRoutes {\n  Get(path: /people/{id}, to: @show, name: \"people.show\")\n}\n");
        var (code, output, error) = Kscript("routes", Path.Combine(dir, "site"), "--output", "json");
        Assert.True(code == 0, error);
        // ToDictionary throws on a repeated path, so each route must be listed once.
        var routes = JsonNode.Parse(output)!.AsArray().ToDictionary(r => (string)r!["path"]!);
        // Order sorts the paths ordinally, which fixes their order whatever order kscript lists
        // them in.
        Assert.Equal(["/", "/blog/{slug}", "/people/{id}"], routes.Keys.Order());
        Assert.Equal("page", (string?)routes["/"]!["kind"]);
        Assert.Equal("slug", (string?)routes["/blog/{slug}"]!["parameters"]![0]);
        Assert.Equal("people.show", (string?)routes["/people/{id}"]!["name"]);
        Assert.Equal("GET", (string?)routes["/people/{id}"]!["methods"]![0]);
    }

    [Fact]
    public void OpenApiWritesTheDocument()
    {
        // The where constraint { id: int } is what gives the path parameter its integer schema.
        Write("site/routes.kscript", "import KScript.Http\n\nfn show(id: int) {\n  return { id: $id }\n}\n\nRoutes {\n  Get(path: /people/{id}, to: @show, where: { id: int }, name: \"people.show\")\n}\n");
        var (code, output, error) = Kscript("openapi", Path.Combine(dir, "site"));
        Assert.True(code == 0, error);
        var document = JsonNode.Parse(output)!;
        Assert.StartsWith("3.", (string?)document["openapi"]);
        var show = document["paths"]!["/people/{id}"]!["get"]!;
        Assert.Equal("people.show", (string?)show["operationId"]);
        Assert.Equal("integer", (string?)show["parameters"]![0]!["schema"]!["type"]);
    }

    [Fact]
    public void ServeServesUntilStopped()
    {
        Write("site/index.html", "<h1>Home</h1>\n");
        // The server runs on a background task until the token is cancelled, while this thread
        // polls the page. Polling allows up to 100 tries 100 ms apart. It stops early if the task
        // has ended, for example when the server failed to start, so GetResult then reports that
        // exit code.
        var port = ServedSite.FreePort();
        using var stop = new CancellationTokenSource();
        var output = new StringWriter();
        var cli = new CommandLine { Out = output, Error = new StringWriter(), Cancellation = stop.Token };
        var serving = Task.Run(() => cli.Run(["serve", Path.Combine(dir, "site"), "--port", port.ToString(), "--no-reload"]));
        using var client = new HttpClient();
        string? page = null;
        for (var i = 0; i < 100 && page is null && !serving.IsCompleted; i++)
        {
            try { page = client.GetStringAsync($"http://localhost:{port}/").GetAwaiter().GetResult(); }
            catch (HttpRequestException) { Thread.Sleep(100); }
        }
        stop.Cancel();
        // Cancelling is expected to shut the server down with exit code 0.
        Assert.Equal(0, serving.GetAwaiter().GetResult());
        Assert.Contains("Home", page);
    }

    [Fact]
    public void ServeWithDockerRunsComposeThroughTheStandIn()
    {
        Write("kscript.json", "{}");
        Write("compose.yaml", "services:\n  app:\n    image: kscript\n");
        // The Stubs folder goes ahead of the inherited PATH, so its docker is found before any
        // installed one. That needs a child process, which is why Process is used instead of
        // Kscript.
        var path = ToolsTests.Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        var (code, output) = Process(dir, new Dictionary<string, string> { ["PATH"] = path }, "serve", ".", "--docker");
        Assert.True(code == 0, output);
        // the stand-in prints the compose command it was given: the service run with the project's source mounted
        Assert.Contains($"compose run of service app (compose --file {dir}/compose.yaml run --rm --service-ports --name kscript-serve-", output);
        // The project folder is mounted read-only (:ro) at /app, and the development environment
        // is passed in.
        Assert.Contains($"--env KSCRIPT_SERVE_IN_DOCKER=1 --env KSCRIPT_SERVE_MIGRATE=1 --build --volume {dir}:/app:ro --env KSCRIPT_ENV=development app)", output);
    }

    [Fact]
    public void QueueStatusShowsTheQueues()
    {
        Write("kscript.json", "{}");
        // With an empty kscript.json, the status still lists a "default" queue.
        var (code, output, error) = Kscript("queue", "status", "--project", dir);
        Assert.True(code == 0, error);
        Assert.Contains("default", output);
    }

    [Fact]
    public void WorkerRunsTheWaitingJobsAndStops()
    {
        // the default file driver, its jobs kept in the project
        Write("kscript.json", "{ \"queue\": { \"connections\": { \"file\": { \"driver\": \"file\", \"path\": \"queue\" } } } }");
        Write("jobs/greet.kscript", "import KScript.Queue\n\njob Greet {\n  name: string\n  fn handle() {\n    echo \"Hello { $name }\"\n  }\n}\n");
        // Running this script only dispatches the two jobs into the project's queue folder.
        // Nothing runs them until the worker starts.
        var send = Write("send.kscript", "import KScript.Queue\nimport \"jobs/greet.kscript\"\n\nGreet(name: 'Ada')->dispatch()\nGreet(name: 'Joan')->dispatch()\n");
        Assert.Equal(0, Kscript(send).Code);
        // --stop-when-empty makes the worker exit once the queue is drained instead of waiting for
        // more jobs.
        var (code, output, error) = Kscript("worker", "--stop-when-empty", "--project", dir);
        Assert.True(code == 0, error);
        // each job's line ends DONE (what a job echoes goes to the console, as in a terminal)
        Assert.Equal(2, output.Split('\n').Count(line => line.Contains("Greet #") && line.TrimEnd().EndsWith("DONE")));
        // The worker's summary counts both dispatched jobs.
        Assert.Contains("Ran 2 jobs", output);
    }

    [Fact]
    public void ScheduleListsAndRunsATask()
    {
        Write("kscript.json", "{}");
        // The list shows the interval, and "run --task" runs the task by its name at once, so its
        // echo reaches Out.
        Write("schedule.kscript", "import KScript.Queue\n\nfn tick() {\n  echo 'tick'\n}\n\nSchedule {\n  Task(every: 5m, run: @tick, name: 'tick')\n}\n");
        var (code, output, error) = Kscript("schedule", "list", "--project", dir);
        Assert.True(code == 0, error);
        Assert.Contains("every 5m", output);
        Assert.Contains("tick", Kscript("schedule", "run", "--task", "tick", "--project", dir).Out);
    }

    [Fact]
    public void DbStatusNamesTheDatabase()
    {
        Write("kscript.json", "{}");
        var (code, output, error) = Kscript("db", "status", "--project", dir);
        Assert.True(code == 0, error);
        // A project with no database settings is expected to report sqlite.
        Assert.Contains("sqlite", output);
    }

    [Fact]
    public void PublishDryRunSaysWhereTheCopyGoes()
    {
        Write("kscript.json", "{}");
        // --dry-run only reports where the queue files would be copied.
        var (code, output, error) = Kscript("publish", "queue", "--dry-run", "--dir", dir);
        Assert.True(code == 0, error);
        Assert.Contains("database/migrations", output);
    }

    [Fact]
    public void DocsExportWritesTheSite()
    {
        var docs = Path.Combine(dir, "docs");
        // The docs are exported as static HTML in the KScript syntax, along with a search index.
        var (code, _, error) = Kscript("docs", "--export-to", docs, "--syntax", "kscript");
        Assert.True(code == 0, error);
        Assert.Contains("Your first script", File.ReadAllText(Path.Combine(docs, "guide", "getting-started.html")));
        Assert.True(File.Exists(Path.Combine(docs, "index.html")));
        Assert.True(File.Exists(Path.Combine(docs, "assets", "docs.css")));
        var search = File.ReadAllText(Path.Combine(docs, "assets", "search.js"));
        Assert.StartsWith("window.KScriptDocsSearch = [", search);
        // Every entry leads to a written page and an anchor on it: money[] has a page of its own, not money's.
        var pages = new Dictionary<string, string>();
        // search.js is a JavaScript assignment. Cutting off the prefix and the trailing ';' leaves
        // the JSON array of entries.
        foreach (var entry in JsonNode.Parse(search["window.KScriptDocsSearch = ".Length..].TrimEnd().TrimEnd(';'))!.AsArray())
        {
            // Each entry's "u" is a page path, optionally followed by '#' and an anchor.
            var url = ((string)entry!["u"]!).Split('#');
            var page = Path.Combine(docs, url[0]);
            Assert.True(File.Exists(page), url[0]);
            // Each page is read once and cached. The assignment inside the conditional both stores
            // the text and yields it, so the anchor is looked for as an id attribute in that page.
            if (url.Length > 1) Assert.Contains($"id=\"{url[1]}\"", pages.TryGetValue(page, out var text) ? text : pages[page] = File.ReadAllText(page));
        }
    }

    [Fact]
    public void McpAnswersOnStdio()
    {
        // MCP on stdio takes one JSON-RPC request per line, with no Content-Length framing.
        // Request 5 names a missing tool, and the test expects a protocol error with the standard
        // JSON-RPC invalid-params code -32602, not a result with isError set.
        var requests = string.Join("\n",
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18"}}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"search_docs","arguments":{"query":"install"}}}""",
            """{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"lookup","arguments":{"name":"echo"}}}""",
            """{"jsonrpc":"2.0","id":5,"method":"tools/call","params":{"name":"no_such_tool","arguments":{}}}""") + "\n";
        var (code, output, _) = KscriptWithInput(requests, "mcp");
        Assert.Equal(0, code);
        // Replies are keyed by id so their order doesn't matter. A missing id fails the lookup,
        // and a repeated id throws in ToDictionary.
        var replies = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonNode.Parse(line)!).ToDictionary(reply => (int)reply["id"]!);
        Assert.Equal("2025-06-18", (string?)replies[1]["result"]!["protocolVersion"]);
        var tools = replies[2]["result"]!["tools"]!.AsArray().Select(t => (string?)t!["name"]).ToList();
        Assert.Contains("search_docs", tools);
        Assert.Contains("lookup", tools);
        Assert.False((bool)replies[3]["result"]!["isError"]!);
        Assert.Contains("/guide/install", (string?)replies[3]["result"]!["content"]![0]!["text"]);
        Assert.False((bool)replies[4]["result"]!["isError"]!);
        Assert.Contains("echo", (string?)replies[4]["result"]!["content"]![0]!["text"]);
        Assert.Equal(-32602, (int)replies[5]["error"]!["code"]!);
    }

    [Fact]
    public void IdeConfigPrintsAnEditorsSettings()
    {
        // "neovim" picks which editor's settings are printed.
        var (code, output, _) = Kscript("ide", "config", "neovim");
        Assert.Equal(0, code);
        Assert.Contains("kscript", output);
    }

    [Fact]
    public void LibRestoreWithNothingToRestore()
    {
        Write("kscript.json", "{}");
        // lib restore works on the current directory, which is process-wide. The finally restores
        // it so later code doesn't run inside a folder Dispose deletes.
        var old = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(dir);
        try
        {
            var (code, output, error) = Kscript("lib", "restore");
            Assert.True(code == 0, error);
            Assert.Contains("no libraries", output);
        }
        finally { Directory.SetCurrentDirectory(old); }
    }

    /// <summary>kscript itself as a process (dotnet kscript.dll), for what reaches past the process: GitHub and docker through their stand-ins.</summary>
    private static (int Code, string Out) Process(string folder, IDictionary<string, string> environment, params string[] args)
    {
        // Starts the built kscript.dll under dotnet in the given folder, with the given variables
        // added to the inherited environment.
        var start = new System.Diagnostics.ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(typeof(CliReference).Assembly.Location);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in environment) start.Environment[name] = value;
        using var process = System.Diagnostics.Process.Start(start)!;
        // Both pipes are drained asynchronously before WaitForExit, so a child filling one pipe
        // can't block while this thread waits. The result returns stdout followed by stderr.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error.Result);
    }

    /// <summary>Runs the job with the GitHub stand-in serving the folder github as an HTTPS proxy, and the environment that sends kscript's requests to it.</summary>
    private void WithGitHubStandIn(Action<Dictionary<string, string>> job)
    {
        var github = Path.Combine(dir, "github");
        Directory.CreateDirectory(github);
        // Runs github_stub.py with the github folder in proxy mode. Everything Write puts under
        // github/ is what the stub can serve.
        var serve = new System.Diagnostics.ProcessStartInfo("python3") { RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(ToolsTests.Stubs, "github_stub.py"), github, "0", "--proxy" }) serve.ArgumentList.Add(arg);
        using var stub = System.Diagnostics.Process.Start(serve)!;
        try
        {
            // The stub's first line of output is read as its port, and this blocks until the stub
            // prints it.
            var port = stub.StandardOutput.ReadLine();
            // HTTPS_PROXY routes kscript's requests to the stub, and SSL_CERT_FILE points at the
            // ca.pem expected in the github folder. HOME is set to the temp folder so per-user
            // files land there.
            job(new Dictionary<string, string>
            {
                ["HTTPS_PROXY"] = "http://127.0.0.1:" + port, ["SSL_CERT_FILE"] = Path.Combine(github, "ca.pem"), ["HOME"] = dir,
            });
        }
        finally { stub.Kill(); }
    }

    [Fact]
    public void UpdateCheckAndRepoAddReachGitHubsStandIn()
    {
        // A v9.0.0 release file makes "update --check" report a newer version.
        Write("github/releases/jallenix/kscript/v9.0.0/kscript-linux-x64.tar.gz", "release");
        Write("github/repos/acme/tools/README.md", "tools");
        Write("app/kscript.json", "{}");
        var app = Path.Combine(dir, "app");
        WithGitHubStandIn(environment =>
        {
            var (code, output) = Process(dir, environment, "update", "--check");
            Assert.True(code == 0, output);
            Assert.Contains("kscript 9.0.0 is available (you have ", output);
            (code, output) = Process(app, environment, "repo", "add", "acme/tools");
            Assert.True(code == 0, output);
            Assert.Contains("Registered acme/tools", output);
            // Registering a repository leaves an owner@name entry under the app's .kscript/repos.
            Assert.True(File.Exists(Path.Combine(app, ".kscript", "repos", "acme@tools")));
            // Adding the same repository again is reported instead of failing.
            Assert.Contains("acme/tools is already available", Process(app, environment, "repo", "add", "acme/tools").Out);
            // A name that isn't owner/name is a usage error.
            Assert.Equal(2, Process(app, environment, "repo", "add", "not a repo").Code);
        });
    }

    [Fact]
    public void CompilePacksAScriptIntoTheRuntime()
    {
        // a runtime as a release ships it, in miniature: a launcher with the bundle marker, and the
        // deps, runtimeconfig and kscript.dll (which knows the compiled-app property) inside
        var host = new byte[64];
        // The launcher is 64 plain bytes carrying SingleFileBundle.Signature at offset 16.
        KScript.Compile.SingleFileBundle.Signature.CopyTo(host, 16);
        var runtime = new KScript.Compile.SingleFileBundle { Host = host };
        runtime.Entries.Add(KScript.Compile.BundleEntry.FromBytes("kscript.deps.json", KScript.Compile.BundleFileType.DepsJson,
            Encoding.UTF8.GetBytes("{\"targets\":{\"net10.0/linux-x64\":{\"kscript/1.0.0\":{}}},\"libraries\":{\"kscript/1.0.0\":{\"type\":\"project\"}}}")));
        runtime.Entries.Add(KScript.Compile.BundleEntry.FromBytes("kscript.runtimeconfig.json", KScript.Compile.BundleFileType.RuntimeConfigJson,
            Encoding.UTF8.GetBytes("{\"runtimeOptions\":{}}")));
        // The assembly entry holds only ConfigProperty as UTF-16 text.
        runtime.Entries.Add(KScript.Compile.BundleEntry.FromBytes("kscript.dll", KScript.Compile.BundleFileType.Assembly,
            Encoding.Unicode.GetBytes(CompiledApp.ConfigProperty)));
        var runtimeFile = Path.Combine(dir, "runtime", "kscript");
        Directory.CreateDirectory(Path.GetDirectoryName(runtimeFile)!);
        File.WriteAllBytes(runtimeFile, runtime.ToBytes());
        var script = Write("app/hi.kscript", "echo 'hi'\n");

        // --runtime gives a local bundle, so nothing is downloaded.
        var (code, output, error) = Kscript("compile", script, "--runtime", runtimeFile, "--target", "linux-x64");
        Assert.True(code == 0, error);
        // The compiled program is written under dist/<target>/ next to the script and named after
        // it without the extension.
        var program = KScript.Compile.SingleFileBundle.Read(Path.Combine(dir, "app", "dist", "linux-x64", "hi"));
        // The script is stored as written, under the kscript-app/ prefix with its path relative to
        // the project.
        Assert.Equal("echo 'hi'\n", Encoding.UTF8.GetString(program.Find("kscript-app/app/hi.kscript")!.Content()));
        var manifest = JsonNode.Parse(program.Find("kscript-app/kscript-app.json")!.Content())!;
        Assert.Equal("script", (string?)manifest["kind"]);
        Assert.Equal("app/hi.kscript", (string?)manifest["main"]);
        // An unknown target is a usage error, caught before any runtime is fetched.
        Assert.Equal(2, Kscript("compile", script, "--target", "amiga").Code);
    }

    [Fact]
    public void CompileReportsAFailedDownloadWithoutATrace()
    {
        Write("app/hi.kscript", "echo 'hi'\n");
        // this version's release on the stand-in has kscript itself but not the runtime that compile downloads
        var version = typeof(CliReference).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];
        Write($"github/releases/acme/kscript/v{version}/kscript-osx-arm64.tar.gz", "release");
        WithGitHubStandIn(environment =>
        {
            // KSCRIPT_REPO sends release lookups to that repository on the stub.
            environment["KSCRIPT_REPO"] = "acme/kscript";
            var (code, output) = Process(Path.Combine(dir, "app"), environment, "compile", "hi.kscript", "--target", "mac-arm64");
            // The missing runtime download ends with exit code 1 and a short network error that
            // carries the 404, with no .NET exception name.
            Assert.Equal(1, code);
            Assert.Contains("Network error: ", output);
            Assert.Contains("404", output);
            Assert.DoesNotContain("HttpRequestException", output);
        });
    }

    [Fact]
    public void LspAnswersInitializeOnStdio()
    {
        // LSP messages go in Content-Length frames. The closing "exit" has no id because it is a
        // notification and ends the server, which lets Run return.
        var stdin = Framed(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "initialize", ["params"] = new JsonObject() })
            + Framed(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 2, ["method"] = "shutdown" })
            + Framed(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "exit" });
        var (code, output, _) = KscriptWithInput(stdin, "lsp");
        Assert.Equal(0, code);
        Assert.Contains("capabilities", output);
    }

    [Fact]
    public void DebugAnswersInitializeOnStdio()
    {
        // Debug Adapter requests carry seq, type and command. "disconnect" ends the session so Run
        // returns, and the output is expected to include the "initialized" event.
        var stdin = Framed(new JsonObject { ["seq"] = 1, ["type"] = "request", ["command"] = "initialize", ["arguments"] = new JsonObject() })
            + Framed(new JsonObject { ["seq"] = 2, ["type"] = "request", ["command"] = "disconnect", ["arguments"] = new JsonObject() });
        var (code, output, _) = KscriptWithInput(stdin, "debug");
        Assert.Equal(0, code);
        Assert.Contains("\"initialized\"", output);
    }
}

using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace KScript.Tests;

/// <summary>kscript's commands, each started once through CommandLine.Run on input made here.</summary>
public class CommandLineTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("kscript-cli-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    private string Write(string name, string text)
    {
        var path = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private static (int Code, string Out, string Error) Kscript(params string[] args) => KscriptWithInput(null, args);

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
        return $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}";
    }

    [Fact]
    public void HelpListsTheCommands()
    {
        var (code, output, error) = Kscript("--help");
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
        Assert.Equal(2, code);
        Assert.Contains("frobnicate", error);
    }

    [Fact]
    public void UnknownOptionIsAUsageError()
    {
        Assert.Equal(2, Kscript("--frobnicate").Code);
        Assert.Equal(2, Kscript("routes", dir, "--frobnicate").Code);
    }

    [Fact]
    public void RunsAScriptWithItsArguments()
    {
        var script = Write("hello.kscript", "echo \"Hello, {$args[0]}!\"\n");
        var (code, output, error) = Kscript(script, "Joan");
        Assert.True(code == 0, error);
        Assert.Equal("Hello, Joan!", output.Trim());
        Assert.Equal("Hello, Ada!", Kscript("run", script, "Ada").Out.Trim());
    }

    [Fact]
    public void RunsAFoldersMainScript()
    {
        Write("app/main.kscript", "echo 'main here'\n");
        var (code, output, _) = Kscript(Path.Combine(dir, "app"));
        Assert.Equal(0, code);
        Assert.Equal("main here", output.Trim());
    }

    [Fact]
    public void AScriptErrorIsReportedWithExitCode3()
    {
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
        Assert.Equal(1, Kscript("fmt", file, "--check").Code);
        Assert.Equal(0, Kscript("fmt", file).Code);
        Assert.Equal(0, Kscript("fmt", file, "--check").Code);
    }

    [Fact]
    public void CssCompilesAStylesheet()
    {
        var sheet = Write("styles/site.ks.css", "body { color: red; }\n");
        var (code, _, error) = Kscript("css", sheet, "--out", Path.Combine(dir, "public"));
        Assert.True(code == 0, error);
        Assert.Contains("color", File.ReadAllText(Path.Combine(dir, "public", "site.css")));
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
        Write("kscript.json", "{}");
        Write("main.kscript", "echo 'hi'\n");
        var (code, output, _) = Kscript("agents", dir, "--print");
        Assert.Equal(0, code);
        Assert.False(string.IsNullOrWhiteSpace(output));
    }

    [Fact]
    public void WatchOnceBuildsAndStops()
    {
        Write("kscript.json", "{}");
        Write("main.kscript", "echo 'hi'\n");
        Assert.Equal(2, Kscript("watch", dir, "--once").Code);   // nothing to build yet
        Assert.Equal(0, Kscript("agents", dir).Code);
        var (code, output, _) = Kscript("watch", dir, "--once");
        Assert.True(code == 0, output);
    }

    [Fact]
    public void TestRunsATestFile()
    {
        var file = Write("sum.test.ks.xml", "<kscript>\n  <test name=\"adds\">\n    <expect value=\"1 + 1\" equals=\"2\" />\n  </test>\n</kscript>\n");
        var (code, output, error) = Kscript("test", file);
        Assert.True(code == 0, output + error);
        Assert.Contains("adds", output);
    }

    [Fact]
    public void MakeProjectWritesAProject()
    {
        var (code, _, error) = Kscript("make", "project", Path.Combine(dir, "site"), "--template", "bare", "-n");
        Assert.True(code == 0, error);
        Assert.True(File.Exists(Path.Combine(dir, "site", "kscript.json")));
    }

    [Fact]
    public void RoutesListsASitesRoutes()
    {
        Write("site/index.html", "<h1>Home</h1>\n");
        var (code, output, error) = Kscript("routes", Path.Combine(dir, "site"), "--output", "json");
        Assert.True(code == 0, error);
        Assert.NotNull(JsonNode.Parse(output));
    }

    [Fact]
    public void OpenApiWritesTheDocument()
    {
        Write("site/api.kscript", "import KScript.Http\n\nfn hello(request: map) {\n  return { message: 'hi' }\n}\n\nRoutes {\n  Get(path: '/hello', to: @hello)\n}\n");
        var (code, output, error) = Kscript("openapi", Path.Combine(dir, "site"));
        Assert.True(code == 0, error);
        Assert.Contains("openapi", output);
    }

    [Fact]
    public void ServeServesUntilStopped()
    {
        Write("site/index.html", "<h1>Home</h1>\n");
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
        Assert.Equal(0, serving.GetAwaiter().GetResult());
        Assert.Contains("Home", page);
    }

    [Fact]
    public void ServeWithDockerRunsComposeThroughTheStandIn()
    {
        var stubs = ToolsTests.Stubs;
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        try
        {
            Write("kscript.json", "{}");
            Write("compose.yaml", "services:\n  app:\n    image: kscript\n");
            var (code, _, error) = Kscript("serve", dir, "--docker");
            Assert.True(code == 0, error);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void QueueStatusShowsTheQueues()
    {
        Write("kscript.json", "{}");
        var (code, output, error) = Kscript("queue", "status", "--project", dir);
        Assert.True(code == 0, error);
        Assert.Contains("default", output);
    }

    [Fact]
    public void WorkerRunsTheWaitingJobsAndStops()
    {
        Write("kscript.json", "{}");
        var (code, output, error) = Kscript("worker", "--stop-when-empty", "--project", dir);
        Assert.True(code == 0, error);
        Assert.Contains("Ran 0 jobs", output);
    }

    [Fact]
    public void ScheduleListsAndRunsATask()
    {
        Write("kscript.json", "{}");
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
        Assert.Contains("sqlite", output);
    }

    [Fact]
    public void PublishDryRunSaysWhereTheCopyGoes()
    {
        Write("kscript.json", "{}");
        var (code, output, error) = Kscript("publish", "queue", "--dry-run", "--dir", dir);
        Assert.True(code == 0, error);
        Assert.Contains("database/migrations", output);
    }

    [Fact]
    public void DocsExportWritesTheSite()
    {
        var (code, _, error) = Kscript("docs", "--export-to", Path.Combine(dir, "docs"));
        Assert.True(code == 0, error);
        Assert.True(File.Exists(Path.Combine(dir, "docs", "index.html")));
    }

    [Fact]
    public void McpAnswersOnStdio()
    {
        var (code, output, _) = KscriptWithInput("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}\n", "mcp");
        Assert.Equal(0, code);
        Assert.Contains("search_docs", output);
    }

    [Fact]
    public void IdeConfigPrintsAnEditorsSettings()
    {
        var (code, output, _) = Kscript("ide", "config", "neovim");
        Assert.Equal(0, code);
        Assert.Contains("kscript", output);
    }

    [Fact]
    public void LibRestoreWithNothingToRestore()
    {
        Write("kscript.json", "{}");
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

    /// <summary>kscript itself as a process (dotnet kscript.dll), for what reaches past the process: GitHub through its stand-in.</summary>
    private static (int Code, string Out) Process(string folder, IDictionary<string, string> environment, params string[] args)
    {
        var start = new System.Diagnostics.ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(typeof(CliReference).Assembly.Location);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in environment) start.Environment[name] = value;
        using var process = System.Diagnostics.Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error.Result);
    }

    [Fact]
    public void UpdateCheckAndRepoAddReachGitHubsStandIn()
    {
        var github = Path.Combine(dir, "github");
        Write("github/releases/jallenix/kscript/v9.0.0/kscript-linux-x64.tar.gz", "release");
        Write("github/repos/acme/tools/README.md", "tools");
        Write("app/kscript.json", "{}");
        var stubs = ToolsTests.Stubs;
        var serve = new System.Diagnostics.ProcessStartInfo("python3") { RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(stubs, "github_stub.py"), github, "0", "--proxy" }) serve.ArgumentList.Add(arg);
        using var stub = System.Diagnostics.Process.Start(serve)!;
        try
        {
            var port = stub.StandardOutput.ReadLine();
            var environment = new Dictionary<string, string>
            {
                ["HTTPS_PROXY"] = "http://127.0.0.1:" + port, ["SSL_CERT_FILE"] = Path.Combine(github, "ca.pem"),
            };
            var (code, output) = Process(dir, environment, "update", "--check");
            Assert.True(code == 0, output);
            Assert.Contains("9.0.0", output);
            (code, output) = Process(Path.Combine(dir, "app"), environment, "repo", "add", "acme/tools");
            Assert.True(code == 0, output);
            Assert.True(Directory.Exists(Path.Combine(dir, "app", ".kscript", "repos")));
        }
        finally { stub.Kill(); }
    }

    [Fact]
    public void CompilePacksAScriptIntoTheRuntime()
    {
        // a runtime as a release ships it, in miniature: a launcher with the bundle marker, and the
        // deps, runtimeconfig and kscript.dll (which knows the compiled-app property) inside
        var host = new byte[64];
        KScript.Compile.SingleFileBundle.Signature.CopyTo(host, 16);
        var runtime = new KScript.Compile.SingleFileBundle { Host = host };
        runtime.Entries.Add(KScript.Compile.BundleEntry.FromBytes("kscript.deps.json", KScript.Compile.BundleFileType.DepsJson,
            Encoding.UTF8.GetBytes("{\"targets\":{\"net10.0/linux-x64\":{\"kscript/1.0.0\":{}}},\"libraries\":{\"kscript/1.0.0\":{\"type\":\"project\"}}}")));
        runtime.Entries.Add(KScript.Compile.BundleEntry.FromBytes("kscript.runtimeconfig.json", KScript.Compile.BundleFileType.RuntimeConfigJson,
            Encoding.UTF8.GetBytes("{\"runtimeOptions\":{}}")));
        runtime.Entries.Add(KScript.Compile.BundleEntry.FromBytes("kscript.dll", KScript.Compile.BundleFileType.Assembly,
            Encoding.Unicode.GetBytes(CompiledApp.ConfigProperty)));
        var runtimeFile = Path.Combine(dir, "runtime", "kscript");
        Directory.CreateDirectory(Path.GetDirectoryName(runtimeFile)!);
        File.WriteAllBytes(runtimeFile, runtime.ToBytes());
        var script = Write("app/hi.kscript", "echo 'hi'\n");

        var (code, output, error) = Kscript("compile", script, "--runtime", runtimeFile, "--target", "linux-x64");
        Assert.True(code == 0, error);
        var program = KScript.Compile.SingleFileBundle.Read(Path.Combine(dir, "app", "dist", "linux-x64", "hi"));
        Assert.Equal("echo 'hi'\n", Encoding.UTF8.GetString(program.Find("kscript-app/app/hi.kscript")!.Content()));
        var manifest = JsonNode.Parse(program.Find("kscript-app/kscript-app.json")!.Content())!;
        Assert.Equal("script", (string?)manifest["kind"]);
        Assert.Equal("app/hi.kscript", (string?)manifest["main"]);
        Assert.Equal(2, Kscript("compile", script, "--target", "amiga").Code);
    }

    [Fact]
    public void CompileReportsAFailedDownloadWithoutATrace()
    {
        var script = Write("app/hi.kscript", "echo 'hi'\n");
        // a repository that has no releases, so no runtime is fetched even with a network
        Environment.SetEnvironmentVariable("KSCRIPT_REPO", "kscript-tests/no-such-repository");
        try
        {
            var (code, _, error) = Kscript("compile", script, "--target", "mac-arm64");
            Assert.Equal(1, code);
            Assert.Contains("Network error: ", error);
            Assert.DoesNotContain("HttpRequestException", error);
        }
        finally { Environment.SetEnvironmentVariable("KSCRIPT_REPO", null); }
    }

    [Fact]
    public void LspAnswersInitializeOnStdio()
    {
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
        var stdin = Framed(new JsonObject { ["seq"] = 1, ["type"] = "request", ["command"] = "initialize", ["arguments"] = new JsonObject() })
            + Framed(new JsonObject { ["seq"] = 2, ["type"] = "request", ["command"] = "disconnect", ["arguments"] = new JsonObject() });
        var (code, output, _) = KscriptWithInput(stdin, "debug");
        Assert.Equal(0, code);
        Assert.Contains("\"initialized\"", output);
    }
}

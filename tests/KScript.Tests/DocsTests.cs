using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using KScript.Docs;
using KScript.Docs.Mcp;
using Xunit;

namespace KScript.Tests;

/// <summary>009's jobs: the docs site served and exported, the project's docs page, and the docs over MCP.</summary>
public sealed class DocsTests
{
    [Fact]
    public void DocsServesPagesAndTheSearchOnLocalhost()
    {
        var port = DocsCommand.AnyFreePort();
        using var stop = new CancellationTokenSource();
        var output = new StringWriter();
        var error = new StringWriter();
        var server = Task.Run(() => DocsCommand.Run(["--port", port.ToString(), "--no-open"], output, error, stop.Token, _ => { }));
        using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}") };
        try
        {
            var home = Get(http, "/guide/install");
            Assert.Contains("Editor support", home);
            Assert.Contains("/assets/docs.css", home);
            Assert.Contains("\"u\":\"/guide/getting-started\"", Get(http, "/assets/search.json"));
            var refused = http.PostAsync("/api/run", new StringContent("{\"code\":\"echo 1\"}", Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        }
        finally
        {
            stop.Cancel();
            server.Wait(TimeSpan.FromSeconds(30));
        }
    }

    [Fact]
    public void TranslationReadsTheExportedPages()
    {
        // kscript docs --translate reads each exported page with HtmlTree; its tag pattern must compile.
        Assert.NotNull(KScript.Docs.Translation.HtmlTree.Parse("<p>Hi <b>there</b></p>", false, false));
    }

    [Fact]
    public void DocsExportWritesPagesAssetsAndTheSearchScript()
    {
        var folder = Path.Combine(Path.GetTempPath(), "kscript-docs-" + Guid.NewGuid().ToString("N"));
        var (code, _, error) = Capture((o, e) => DocsCommand.Run(["--export-to", folder, "--syntax", "kscript"], o, e));
        Assert.True(code == 0, error);
        Assert.Contains("Your first script", File.ReadAllText(Path.Combine(folder, "guide", "getting-started.html")));
        Assert.True(File.Exists(Path.Combine(folder, "index.html")));
        Assert.True(File.Exists(Path.Combine(folder, "assets", "docs.css")));
        var search = File.ReadAllText(Path.Combine(folder, "assets", "search.js"));
        Assert.StartsWith("window.KScriptDocsSearch = [", search);
        // Every entry leads to a written page and an anchor on it: money[] has a page of its own, not money's.
        var pages = new Dictionary<string, string>();
        foreach (var entry in JsonNode.Parse(search["window.KScriptDocsSearch = ".Length..].TrimEnd().TrimEnd(';'))!.AsArray())
        {
            var url = ((string)entry!["u"]!).Split('#');
            var page = Path.Combine(folder, url[0]);
            Assert.True(File.Exists(page), url[0]);
            if (url.Length > 1) Assert.Contains($"id=\"{url[1]}\"", pages.TryGetValue(page, out var text) ? text : pages[page] = File.ReadAllText(page));
        }
    }

    [Fact]
    public void EveryExampleAGuideOffersToTryRuns()
    {
        foreach (var guide in DocsSite.Guides)
            foreach (Match block in Regex.Matches(DocsSite.ReadEmbeddedGuide(guide.File) ?? "", "```(kscript|xml) try\n(.*?)```", RegexOptions.Singleline))
            {
                var (code, output) = Scripts.Run(block.Groups[2].Value, Path.Combine(Path.GetTempPath(), "guide" + (block.Groups[1].Value == "xml" ? ".ks.xml" : ".kscript")));
                Assert.True(code == 0, guide.File + ": " + output);
            }
    }

    [Fact]
    public void DocsExportRefusesAFileForAFolder()
    {
        var file = Path.GetTempFileName();
        var (code, _, error) = Capture((o, e) => DocsCommand.Run(["--export-to", file], o, e));
        Assert.Equal(1, code);
        Assert.Contains("is a file", error);
    }

    [Fact]
    public void ProjectDocsListWhatTheScriptsDeclare()
    {
        var folder = Path.Combine(Path.GetTempPath(), "kscript-project-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "kscript.json"), "{ \"name\": \"shop\" }\n");
        File.WriteAllText(Path.Combine(folder, "prices.kscript"), "/// The price with tax.\nfn with_tax(price: number) => $price * 1.2\n");
        var (code, _, error) = Capture((o, e) => ProjectDocsOutput.Start(folder, o, e));
        Assert.True(code == 0, error);
        var page = File.ReadAllText(Path.Combine(folder, ProjectDocsOutput.File));
        Assert.Contains("## prices.kscript", page);
        Assert.Contains("The price with tax.", page);
    }

    [Fact]
    public void McpAnswersInitializeToolsSearchLookupAndAnUnknownTool()
    {
        var requests = string.Join("\n",
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18"}}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"search_docs","arguments":{"query":"install"}}}""",
            """{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"lookup","arguments":{"name":"echo"}}}""",
            """{"jsonrpc":"2.0","id":5,"method":"tools/call","params":{"name":"no_such_tool","arguments":{}}}""") + "\n";
        using var input = new MemoryStream(Encoding.UTF8.GetBytes(requests));
        using var output = new MemoryStream();
        var log = new StringWriter();
        Assert.Equal(0, McpCommand.Run([], input, output, log));

        var replies = Encoding.UTF8.GetString(output.ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonNode.Parse(line)!).ToDictionary(reply => (int)reply["id"]!);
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

    static string Get(HttpClient http, string path)
    {
        for (var tries = 0; ; tries++)
        {
            try { return http.GetStringAsync(path).GetAwaiter().GetResult(); }
            catch (HttpRequestException) when (tries < 100) { Thread.Sleep(200); }
        }
    }

    static (int Code, string Output, string Error) Capture(Func<TextWriter, TextWriter, int> run)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var code = run(output, error);
        return (code, output.ToString(), error.ToString());
    }
}

using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using KScript.Docs;
using Xunit;

namespace KScript.Tests;

/// <summary>009's jobs: the docs site served, the export's refusal, the project's docs page and the translation's reading of pages; the export and MCP run through kscript in CommandLineTests.</summary>
public sealed class DocsTests
{
    [Fact]
    public void DocsServesPagesAndTheSearchOnLocalhost()
    {
        // The port is picked before the server starts so the client's base address can name it.
        var port = DocsCommand.AnyFreePort();
        using var stop = new CancellationTokenSource();
        var output = new StringWriter();
        var error = new StringWriter();
        // Run gets the token that the finally block cancels. It runs on a pool thread so this test
        // can make requests while it serves.
        var server = Task.Run(() => DocsCommand.Run(["--port", port.ToString(), "--no-open"], output, error, stop.Token, _ => { }));
        using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}") };
        try
        {
            // Get retries, because the server may not be listening yet when the first request goes
            // out.
            var home = Get(http, "/guide/install");
            Assert.Contains("Editor support", home);
            Assert.Contains("/assets/docs.css", home);
            Assert.Contains("\"u\":\"/guide/getting-started\"", Get(http, "/assets/search.json"));
            // The docs site must answer a POST to /api/run with 403, not run the code.
            var refused = http.PostAsync("/api/run", new StringContent("{\"code\":\"echo 1\"}", Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        }
        finally
        {
            stop.Cancel();
            // The wait is bounded so a server that ignores the cancel can't hang the run. Its exit
            // code isn't checked.
            server.Wait(TimeSpan.FromSeconds(30));
        }
    }

    [Fact]
    public void TranslationReadsTheExportedPages()
    {
        // kscript docs --translate reads each exported page with HtmlTree, finds the pieces to translate, and writes the page back.
        var page = "<html><head><title>Install</title></head><body><p class=\"lead\">Hi <b>there</b> &amp; you</p><!-- kept --></body></html>";
        var root = KScript.Docs.Translation.HtmlTree.Parse(page, comments: true, page: true);
        Assert.Equal("Hi there & you", root.Find(".lead")!.Text);
        Assert.Equal("there", root.Find("body")!.Find("b")!.Text);
        // With comments: true the tree keeps the comment and the &amp; entity, so printing it
        // gives back the page exactly.
        Assert.Equal(page, root.ToString());
    }

    [Fact]
    public void EveryExampleAGuideOffersToTryRuns()
    {
        // A guide with no embedded text reads as "" and offers no blocks. Singleline lets (.*?)
        // span lines, and the lazy match stops each block at its first closing fence.
        foreach (var guide in DocsSite.Guides)
            foreach (Match block in Regex.Matches(DocsSite.ReadEmbeddedGuide(guide.File) ?? "", "```(kscript|xml) try\n(.*?)```", RegexOptions.Singleline))
            {
                // The temp file's extension follows the block's language: xml blocks end in
                // .ks.xml, the rest in .kscript.
                var (code, output) = Scripts.Run(block.Groups[2].Value, Path.Combine(Path.GetTempPath(), "guide" + (block.Groups[1].Value == "xml" ? ".ks.xml" : ".kscript")));
                Assert.True(code == 0, guide.File + ": " + output);
            }
    }

    [Fact]
    public void DocsExportRefusesAFileForAFolder()
    {
        // GetTempFileName creates an empty file, so the export target already exists as a file and
        // must be refused with exit code 1.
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

    static string Get(HttpClient http, string path)
    {
        // It gives up after 100 failures 200 ms apart, about 20 seconds. On the 101st failure the
        // filter is false, so that exception escapes.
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

/*
 * Exercises the KScript.Net package against real sockets on loopback. NetServer starts a Kestrel
 * app on a port chosen by the OS, and xUnit shares one instance across NetTests through
 * IClassFixture. Each test splices the server's Url into a script, runs it, and checks the exit
 * code and output. Some tests open raw TcpListeners instead, either to get a port with no listener
 * or to act as a JSON-lines peer. The policy test replaces the process-wide OutboundPolicy.Current
 * and restores the previous value in a finally block.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using KScript.Runtime;
using Xunit;

namespace KScript.Tests;

/// <summary>A small Kestrel app on 127.0.0.1 the scripts talk to.</summary>
public sealed class NetServer : IAsyncLifetime
{
    /// <summary>
    /// Null until InitializeAsync builds the app; DisposeAsync checks for that.
    /// </summary>
    WebApplication? app;
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // With no logging providers, the app writes no log output into the test run.
        builder.Logging.ClearProviders();
        // Port 0 asks the OS for any free loopback port, so concurrent runs do not collide.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        app = builder.Build();
        // Echoes the X-Name header and the page query value, so one response shows whether both
        // were sent.
        app.MapGet("/hello", (HttpRequest r) => Results.Text($"hello {r.Headers["X-Name"]} {r.Query["page"]}"));
        app.MapPost("/json", async (HttpRequest r) =>
        {
            var body = await System.Text.Json.JsonDocument.ParseAsync(r.Body);
            // Returns the uppercased name together with the content type the request carried,
            // letting a test see that the script posted JSON.
            return Results.Json(new { upper = body.RootElement.GetProperty("name").GetString()!.ToUpperInvariant(), type = r.ContentType });
        });
        // Echoes form fields a and b joined by '+'.
        app.MapPost("/form", async (HttpRequest r) => { var form = await r.ReadFormAsync(); return Results.Text($"{form["a"]}+{form["b"]}"); });
        app.MapGet("/file.txt", () => Results.Text("line one\nline two"));
        await app.StartAsync();
        // The real address, with its chosen port, is known only after StartAsync, so Url is read
        // here.
        Url = app.Urls.First();
    }

    public async Task DisposeAsync() { if (app is not null) await app.DisposeAsync(); }
}

public class NetTests(NetServer server) : IClassFixture<NetServer>
{
    /// <summary>
    /// The import line is prepended to every script. A fresh temp subdirectory per run keeps
    /// relative paths such as 'out/file.txt' apart between tests.
    /// </summary>
    static (int Code, string Output) Run(string script) =>
        Scripts.Run("import KScript.Net\n" + script, Path.Combine(Directory.CreateTempSubdirectory("kscript-net-").FullName, "net.kscript"));

    /// <summary>
    /// Doubled braces in the C# interpolated string become single braces in the script, so script
    /// maps and interpolations survive.
    /// </summary>
    [Fact]
    public void GetWithHeadersAndQuery() =>
        Assert.Equal((0, "200 hello Ada 2"), Run($"$r = @api('{server.Url}/hello', options: {{ headers: {{ 'X-Name': 'Ada' }} }}, query: {{ page: 2 }})\necho \"{{ $r.status }} {{ $r.text }}\""));

    [Fact]
    public void PostJsonAndForm() =>
        Assert.Equal((0, "ADA application/json|1+two"),
            Run($"$j = @api('{server.Url}/json', post: {{ name: 'Ada' }})->check()->convert(from: json)\n$f = @api('{server.Url}/form', post: {{ a: 1, b: 'two' }}, encoding: form)\necho \"{{ $j.upper }} {{ $j.type }}|{{ $f.text }}\""));

    [Fact]
    public void DownloadsToAFile()
    {
        // @download returns the path it wrote, and the script only checks its ending because the
        // folder is a temp one.
        var (code, output) = Run($"$path = @download('{server.Url}/file.txt', 'out/file.txt')\necho \"{{ $path->ends_with('file.txt') }}\"");
        Assert.Equal((0, "true"), (code, output));
    }

    [Fact]
    public void NotFoundIsANetworkErrorOnCheck()
    {
        // @api hands back the 404 response without failing, so the status is echoed. Only
        // ->check() raises the Network error, which the catch prints, and the exit code stays 0.
        var (code, output) = Run($"$r = @api('{server.Url}/missing')\necho \"{{ $r.status }}\"\ntry {{\n  $r->check()\n}} catch err {{\n  echo \"{{ $err.type }}: {{ $err.message }}\"\n}}");
        Assert.Equal(0, code);
        Assert.Equal($"404\nNetwork: {server.Url}/missing answered 404 Not Found.", output);
    }

    [Fact]
    public void RefusedConnectionIsANetworkError()
    {
        // Binding to port 0, reading the assigned port and stopping again leaves a port with
        // nothing listening, so the connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var (code, output) = Run($"try {{\n  @api('http://127.0.0.1:{port}/x')\n}} catch err {{\n  echo \"{{ $err.type }}: {{ $err.message }}\"\n}}");
        Assert.Equal(0, code);
        Assert.StartsWith($"Network: Couldn't reach http://127.0.0.1:{port}/x", output);
    }

    [Fact]
    public void OutboundPolicyBlocksInternalHostsUnlessAllowed()
    {
        var previous = OutboundPolicy.Current;
        try
        {
            // A policy built with no arguments blocks the loopback server as internal. The one
            // built with the server's Url lets the same call through.
            OutboundPolicy.Current = new OutboundPolicy();
            var (code, output) = Run($"@api('{server.Url}/hello')");
            Assert.NotEqual(0, code);
            Assert.Contains("are blocked: it is an internal address", output);
            OutboundPolicy.Current = new OutboundPolicy([server.Url]);
            Assert.Equal((0, "200"), Run($"echo \"{{ @api('{server.Url}/hello').status }}\""));
        }
        finally { OutboundPolicy.Current = previous; }
    }

    [Fact]
    public void JsonLinesOverLoopback()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Plays the peer for one connection: it reads a single line, takes its command field and
        // answers with that command plus "-ok" on one line.
        var served = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            var reader = new StreamReader(stream);
            var line = await reader.ReadLineAsync();
            var command = System.Text.Json.JsonDocument.Parse(line!).RootElement.GetProperty("command").GetString();
            await stream.WriteAsync(Encoding.UTF8.GetBytes($"{{\"status\":\"{command}-ok\"}}\n"));
        });
        // The script's talk function sends the ping and reads the reply inside a transaction on
        // the connection that @with_loopback_json opens to the port.
        var (code, output) = Run($"fn talk(stream) {{\n  $stream->send({{ command: 'ping' }})\n  return $stream->read()\n}}\n$reply = @with_loopback_json({port}, fn(connection) => $connection->transaction(fn(stream) => @talk($stream)))\necho \"{{ $reply.status }}\"");
        // The wait is bounded, so a peer that never finishes cannot hang the test run.
        served.Wait(TimeSpan.FromSeconds(10));
        listener.Stop();
        Assert.Equal((0, "ping-ok"), (code, output));
    }
}

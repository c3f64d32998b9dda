using KScript.Output;
using KScript.Runtime;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace KScript.Docs.Mcp;

/// <summary>
/// MCP (Model Context Protocol) over JSON-RPC: tools to search and read the docs,
/// <c>kscript://docs</c> resources, and Streamable-HTTP transport.
/// </summary>
public sealed class McpServer
{
    /// <summary>The protocol versions this speaks; we answer the requested one, else the first.</summary>
    public static readonly IReadOnlyList<string> ProtocolVersions = ["2025-11-25", "2025-06-18", "2025-03-26", "2024-11-05"];

    /// <summary>The server name in the initialize handshake.</summary>
    public const string ServerName = "kscript-docs";

    /// <summary>The doc URI templates: guides by slug, packages by name.</summary>
    private const string GuideTemplate = "kscript://docs/guide/{slug}";
    private const string PackageTemplate = "kscript://docs/reference/{package}";

    /// <summary>A protocol error with its JSON-RPC code.</summary>
    private sealed class McpException(int code, string message) : Exception(message)
    {
        public int Code { get; } = code;
    }

    /// <summary>Builds the server behind an existing docs site: the same pages, layout and syntax dialect.</summary>
    public McpServer(DocsSite site = null, string format = "kscript", string workingDirectory = null)
    {
        Docs = new DocsMarkdown(site ?? DocsSite.Build(null, null, null, true));
        Tools = new DocsTools(Docs, format ?? "kscript", workingDirectory ?? WorkingFolder.Current);
    }

    /// <summary>The markdown views of the docs pages.</summary>
    public DocsMarkdown Docs { get; }

    /// <summary>The tool set the server offers.</summary>
    public DocsTools Tools { get; }

    /// <summary>The instructions sent in the initialize handshake.</summary>
    public string Instructions => $"Docs for KScript {Docs.Site.Version}, the version installed here. KScript scripts are XML (.ks.xml) or the .kscript format; "
        + $"examples are shown as {(Tools.Format == "xml" ? "XML" : ".kscript")} unless a call passes format. "
        + "Before writing KScript, look names up (lookup) rather than guessing: method and command names, parameters and packages differ from other languages. "
        + "search_docs finds guides and reference entries, read_doc reads a whole page. Run check_code on code before giving it to the user, "
        + "and run_code to try small scripts.";

    /// <summary>Handles one line of JSON-RPC; null for a notification (no reply wanted).</summary>
    public string HandleLine(string line)
    {
        JsonNode message;
        // Malformed JSON yields no id, so the parse error goes out with a null id. An empty HTTP
        // body also lands here; stdio skips blank lines before this point.
        try { message = JsonNode.Parse(line); }
        catch (JsonException)
        {
            return Error(null, -32700, "Parse error: each message must be one line of JSON.").ToJsonString();
        }
        return Handle(message)?.ToJsonString();
    }

    /// <summary>Routes a parsed message, or an array of them; null when nothing's to be sent back.</summary>
    public JsonNode Handle(JsonNode message)
    {
        // Each item is handled on its own, and notifications and client responses drop out. A
        // batch made only of those, or an empty batch, gets no reply.
        if (message is JsonArray batch)
        {
            var replies = new JsonArray();
            foreach (var item in batch)
                if (Handle(item) is { } reply) replies.Add(reply);
            return replies.Count > 0 ? replies : null;
        }
        // Lands here for a non-object, or for an object without a string method.
        if (message is not JsonObject request || DocsTools.Text(request, "method") is not { } method)
        {
            // A response from the client: nothing here awaits one.
            return (message as JsonObject)?.ContainsKey("result") == true || (message as JsonObject)?.ContainsKey("error") == true
                ? null : Error(null, -32600, "Invalid request.");
        }

        // Cloned because a JsonNode can have only one parent; putting the request's own node into
        // the reply would throw.
        var id = request["id"]?.DeepClone();
        // Only a missing id makes a notification. "id": null is still a request and is answered
        // with a null id.
        var notification = !request.ContainsKey("id");
        // Missing or non-object params read as empty, so handlers see absent fields as null.
        var parameters = request["params"] as JsonObject ?? [];

        try
        {
            // Only McpException becomes a JSON-RPC error; anything else thrown here propagates out
            // of Handle.
            var result = method switch
            {
                "initialize" => Initialize(parameters),
                "ping" => new JsonObject(),
                "tools/list" => ListTools(),
                "tools/call" => CallTool(parameters),
                "resources/list" => ListResources(),
                "resources/templates/list" => ListResourceTemplates(),
                "resources/read" => ReadResource(parameters),
                "prompts/list" => new JsonObject { ["prompts"] = new JsonArray() },
                _ when notification => null, // unknown notifications: say nothing
                _ => throw new McpException(-32601, "Method not found: " + method + ".")
            };
            // A notification that names a known method still runs; only its result is dropped.
            return notification ? null : new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
        }
        catch (McpException e)
        {
            return notification ? null : Error(id, e.Code, e.Message);
        }
    }

    private static JsonObject Error(JsonNode id, int code, string message) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id,
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message }
    };

    private JsonObject Initialize(JsonObject parameters)
    {
        // A missing or unlisted version gets the first, newest entry.
        var requested = DocsTools.Text(parameters, "protocolVersion");
        return new JsonObject
        {
            ["protocolVersion"] = ProtocolVersions.Contains(requested) ? requested : ProtocolVersions[0],
            ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false }, ["resources"] = new JsonObject { ["listChanged"] = false, ["subscribe"] = false } },
            ["serverInfo"] = new JsonObject { ["name"] = ServerName, ["title"] = "KScript docs", ["version"] = Docs.Site.Version },
            ["instructions"] = Instructions
        };
    }

    private JsonObject ListTools()
    {
        var tools = new JsonArray();
        foreach (var tool in Tools.All)
            tools.Add(new JsonObject
            {
                ["name"] = tool.Name,
                ["title"] = tool.Title,
                ["description"] = tool.Description,
                ["inputSchema"] = tool.InputSchema.DeepClone(),
                ["annotations"] = new JsonObject { ["title"] = tool.Title, ["readOnlyHint"] = tool.ReadOnly, ["openWorldHint"] = false }
            });
        return new JsonObject { ["tools"] = tools };
    }

    /// <summary>Runs a tool call. An unknown tool is a protocol error; a failed action is <c>isError</c>.</summary>
    private JsonObject CallTool(JsonObject parameters)
    {
        var name = DocsTools.Text(parameters, "name");
        // An unknown or missing name is an invalid-params error (-32602). Failures inside a tool
        // come back as isError content that the model can read.
        var tool = Tools.All.FirstOrDefault(t => t.Name == name) ?? throw new McpException(-32602, "Unknown tool: " + name + ". tools/list names them.");
        var args = parameters["arguments"] as JsonObject ?? [];
        var outcome = tool.Run(args);
        return new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = outcome.Text }),
            ["isError"] = outcome.IsError
        };
    }

    private JsonObject ListResources()
    {
        var resources = new JsonArray();
        foreach (var page in Docs.Pages)
            resources.Add(new JsonObject
            {
                ["uri"] = DocsMarkdown.UriOf(page.Path),
                ["name"] = page.Path == "/" ? "home" : page.Path.Trim('/'),
                ["title"] = page.Title,
                ["description"] = page.Description,
                ["mimeType"] = "text/markdown"
            });
        return new JsonObject { ["resources"] = resources };
    }

    /// <summary>The parametric resources: any guide by slug, any package by name.</summary>
    private static JsonObject ListResourceTemplates() => new()
    {
        ["resourceTemplates"] = new JsonArray
        {
            new JsonObject { ["uriTemplate"] = GuideTemplate, ["name"] = "guide", ["title"] = "A KScript guide",
                ["description"] = "A guide by its slug: language, code-format, web, http, testing...", ["mimeType"] = "text/markdown" },
            new JsonObject { ["uriTemplate"] = PackageTemplate, ["name"] = "package", ["title"] = "A KScript package",
                ["description"] = "A package's reference by its name without KScript.: core, io, math, net...", ["mimeType"] = "text/markdown" }
        }
    };

    /// <summary>Serves a docs page by its URI, in the server's doc syntax.</summary>
    private JsonObject ReadResource(JsonObject parameters)
    {
        var uri = DocsTools.Text(parameters, "uri");
        var path = uri != null && uri.StartsWith("kscript://docs", StringComparison.OrdinalIgnoreCase) ? Docs.Resolve(uri) : null;
        var text = Docs.Page(path, Tools.Format) ?? throw new McpException(-32002, "Resource not found: " + uri + ".");
        return new JsonObject { ["contents"] = new JsonArray(new JsonObject { ["uri"] = uri, ["mimeType"] = "text/markdown", ["text"] = text }) };
    }

    /// <summary>Serves over stdin/stdout until stdin closes, one JSON message per line.</summary>
    public async Task RunStdioAsync(TextReader input, TextWriter output, CancellationToken stop = default)
    {
        string line;
        // ReadLineAsync returns null at end of input. Cancelling stop throws instead, and Run
        // catches that.
        while ((line = await input.ReadLineAsync(stop)) != null)
        {
            // Blank lines are skipped rather than answered with parse errors.
            if (line.Trim().Length == 0) continue;
            var reply = HandleLine(line);
            if (reply == null) continue;
            // Written with an explicit "\n" and flushed after each reply, so the client gets every
            // message at once whatever the writer buffers.
            await output.WriteAsync(reply + "\n");
            await output.FlushAsync();
        }
    }

    /// <summary>True when an HTTP request didn't come from a browser running elsewhere (no Origin, or local): the guard against DNS rebinding.</summary>
    internal static bool IsLocalOrigin(HttpRequest request)
    {
        var origin = request.Headers.Origin.ToString();
        // && binds tighter than ||, so a missing Origin passes on its own. Uri.Host keeps the
        // brackets of an IPv6 literal. Any port on these hosts passes, and unparsable origins such
        // as "null" fail.
        return origin.Length == 0 || Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            && (uri.Host == "localhost" || uri.Host == "127.0.0.1" || uri.Host == "[::1]");
    }

    /// <summary>One Streamable-HTTP request: a JSON-RPC message in the body, its reply (or 202 Accepted for notifications) out.</summary>
    internal async Task HandleHttpAsync(HttpContext http)
    {
        var response = http.Response;
        response.Headers.Server = "kscript";
        // The path is checked first, so other paths get 404 whatever their origin.
        if (http.Request.Path != "/mcp")
        {
            response.StatusCode = StatusCodes.Status404NotFound;
            await response.WriteAsync("The MCP endpoint is /mcp.");
            return;
        }
        // Origin is checked before method, so a foreign page is refused on every method.
        if (!IsLocalOrigin(http.Request))
        {
            response.StatusCode = StatusCodes.Status403Forbidden;
            await response.WriteAsync("Only local clients can use this server.");
            return;
        }
        if (!HttpMethods.IsPost(http.Request.Method))
        {
            response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            response.Headers.Allow = "POST"; // no GET listening endpoint
            return;
        }

        // The whole body is one message or batch, so unlike stdio it may span several lines.
        using var reader = new StreamReader(http.Request.Body, Encoding.UTF8);
        var body = await reader.ReadToEndAsync();
        var reply = HandleLine(body);
        if (reply == null)
        {
            response.StatusCode = StatusCodes.Status202Accepted; // a notification or response was accepted
            return;
        }
        response.ContentType = "application/json";
        await response.WriteAsync(reply, Encoding.UTF8);
    }

    /// <summary>Serves MCP over HTTP on <c>http://localhost:{port}/mcp</c> until <paramref name="stop"/> is cancelled; <paramref name="started"/> gets the URL once listening.</summary>
    public async Task RunHttpAsync(int port, CancellationToken stop, Action<string> started = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Cleared so the host writes no logs of its own.
        builder.Logging.ClearProviders();
        // ListenLocalhost binds only the loopback addresses. Kestrel's Server header is turned off
        // here and set on each response instead.
        builder.WebHost.UseKestrel(o => { o.AddServerHeader = false; o.ListenLocalhost(port); });
        await using var app = builder.Build();
        // Every request reaches HandleHttpAsync, whatever its path.
        app.Run(HandleHttpAsync);
        try
        {
            await app.StartAsync(stop);
            // Reported only once Kestrel is listening.
            started?.Invoke($"http://localhost:{port}/mcp");
            // Returns when stop is cancelled or the host is told to shut down.
            await app.WaitForShutdownAsync(stop);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }
}

/*
 * Drives the KScript language server and the debug adapter in process over anonymous pipes, with
 * the test playing the editor's side of the wire. EditorEnd holds the test's ends of two pipes and
 * frames messages with JsonRpcConnection. It keeps every message it reads, so WaitFor can still
 * match a reply that arrived while the test waited for something else. LanguageServerTests sends
 * LSP requests with chosen ids and matches answers by id. DebugAdapterTests numbers DAP requests
 * with a counter and matches responses by request_seq. Each test ends the server the way its
 * protocol asks, then checks the exit code or that it stopped within 30 seconds.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using KScript.Debugging;
using KScript.LanguageServer;
using Xunit;

namespace KScript.Tests;

/// <summary>An editor's end of a stdio connection: the server runs on pipes, the test reads and writes the other ends.</summary>
internal sealed class EditorEnd : IDisposable
{
    /// <summary>
    /// The test writes to this pipe and the server reads from it; ServerInput is built from its
    /// client handle.
    /// </summary>
    private readonly AnonymousPipeServerStream toServer = new(PipeDirection.Out);
    /// <summary>
    /// The server writes to this pipe and the test reads from it, through ServerOutput.
    /// </summary>
    private readonly AnonymousPipeServerStream fromServer = new(PipeDirection.In);
    public readonly Stream ServerInput, ServerOutput;
    public readonly JsonRpcConnection Rpc;
    /// <summary>
    /// Every message read so far, in arrival order. Nothing is ever removed, so a later wait can
    /// match an old message again; DebugAdapterTests.Event uses a seq floor to get past this.
    /// </summary>
    private readonly List<JsonObject> seen = [];

    public EditorEnd()
    {
        ServerInput = new AnonymousPipeClientStream(PipeDirection.In, toServer.ClientSafePipeHandle);
        ServerOutput = new AnonymousPipeClientStream(PipeDirection.Out, fromServer.ClientSafePipeHandle);
        // The test reads what the server writes and writes what the server reads, so the
        // connection reads from fromServer and writes to toServer.
        Rpc = new JsonRpcConnection(fromServer, toServer);
    }

    public void Send(JsonObject message) => Rpc.Write(message);

    public void SendRaw(string text)
    {
        // The bytes go to the pipe with no framing, so a test can send a header and body of its
        // own, including malformed JSON.
        toServer.Write(Encoding.UTF8.GetBytes(text));
        toServer.Flush();
    }

    /// <summary>The first message, kept or new, that passes the test.</summary>
    public JsonObject WaitFor(Func<JsonObject, bool> wanted)
    {
        // Kept messages are searched first, and when several match, the earliest one wins.
        if (seen.FirstOrDefault(wanted) is { } already) return already;
        // One token, cancelled after 30 seconds, is passed to every read, so the budget covers the
        // whole wait rather than each read.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        while (true)
        {
            // A null read means the stream ended; turning it into EndOfStreamException fails the
            // test instead of looping. A message that does not match is still kept for later
            // waits.
            var message = Rpc.ReadAsync(timeout.Token).GetAwaiter().GetResult() ?? throw new EndOfStreamException();
            seen.Add(message);
            if (wanted(message)) return message;
        }
    }

    public void Dispose()
    {
        // Only the test's pipe ends are disposed here; the client streams handed to the server are
        // not.
        toServer.Dispose();
        fromServer.Dispose();
    }
}

public class LanguageServerTests
{
    /// <summary>
    /// Every request carries params, an empty object when none is given.
    /// </summary>
    private static JsonObject Request(int id, string method, JsonObject? parameters = null) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters ?? new JsonObject() };

    private static JsonObject Notification(string method, JsonObject parameters) =>
        new() { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters };

    /// <summary>
    /// A message with this id but no method is the answer, which tells it apart from a request the
    /// server might send using the same id.
    /// </summary>
    private static JsonObject Answer(EditorEnd editor, int id) => editor.WaitFor(m => (int?)m["id"] == id && m["method"] is null);

    private static (EditorEnd Editor, Task<int> Running) Start()
    {
        var editor = new EditorEnd();
        var server = new KScriptLanguageServer(editor.ServerInput, editor.ServerOutput);
        // RunAsync runs on the thread pool so the test thread can keep writing and reading. Its
        // int result is the server's exit code.
        return (editor, Task.Run(() => server.RunAsync()));
    }

    private static void Initialize(EditorEnd editor)
    {
        // The answer must list capabilities before the initialized notification goes out.
        editor.Send(Request(1, "initialize"));
        Assert.NotNull(Answer(editor, 1)["result"]!["capabilities"]);
        editor.Send(Notification("initialized", new JsonObject()));
    }

    private static int Stop(EditorEnd editor, Task<int> running)
    {
        // The test waits for the shutdown answer before sending exit. Stop returns -1 if the
        // server has not ended within 30 seconds.
        editor.Send(Request(99, "shutdown"));
        Answer(editor, 99);
        editor.Send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "exit" });
        return running.Wait(TimeSpan.FromSeconds(30)) ? running.Result : -1;
    }

    private static JsonObject Open(string uri, string text) => Notification("textDocument/didOpen", new JsonObject
    {
        ["textDocument"] = new JsonObject { ["uri"] = uri, ["languageId"] = "kscript-code", ["version"] = 1, ["text"] = text },
    });

    /// <summary>
    /// Builds the params of a position request; line and character count from zero, as in LSP.
    /// </summary>
    private static JsonObject At(string uri, int line, int character) => new()
    {
        ["textDocument"] = new JsonObject { ["uri"] = uri },
        ["position"] = new JsonObject { ["line"] = line, ["character"] = character },
    };

    [Fact]
    public void OpenedScriptGetsItsDiagnostics()
    {
        var (editor, running) = Start();
        using var _ = editor;
        Initialize(editor);
        var uri = "file:///tmp/kscript-lsp-test/bad.kscript";
        // 'if {' with no condition is a syntax error. The wait skips any publish for this uri
        // whose diagnostics list is empty.
        editor.Send(Open(uri, "if {\n}\n"));
        var published = editor.WaitFor(m => (string?)m["method"] == "textDocument/publishDiagnostics"
            && (string?)m["params"]!["uri"] == uri && m["params"]!["diagnostics"]!.AsArray().Count > 0);
        Assert.Equal(0, (int)published["params"]!["diagnostics"]![0]!["range"]!["start"]!["line"]!);
        Assert.Equal(0, Stop(editor, running));
    }

    [Fact]
    public void CompletionHoverAndRename()
    {
        var (editor, running) = Start();
        using var _ = editor;
        editor.Send(Request(1, "initialize"));
        // The semantic-token legend is kept so a token type name can be turned into the index that
        // the token data uses.
        var legend = Answer(editor, 1)["result"]!["capabilities"]!["semanticTokensProvider"]!["legend"]!["tokenTypes"]!.AsArray().Select(t => (string?)t).ToList();
        editor.Send(Notification("initialized", new JsonObject()));
        var uri = "file:///tmp/kscript-lsp-test/greet.kscript";
        editor.Send(Open(uri, "fn greet(name: string) => 'Hi ' + $name\n$who = 'Ada'\necho @greet($who)\n"));
        editor.Send(Request(2, "textDocument/completion", At(uri, 2, 14)));
        var completion = Answer(editor, 2)["result"];
        // Completion may come back as a bare array or as a list holding items; in either shape,
        // some label must mention who.
        var items = completion is JsonArray list ? list : completion!["items"]!.AsArray();
        Assert.Contains(items, i => ((string?)i!["label"])!.Contains("who"));
        editor.Send(Request(3, "textDocument/hover", At(uri, 2, 7)));
        Assert.Contains("greet", Answer(editor, 3)["result"]!["contents"]!.ToJsonString());
        editor.Send(Request(4, "textDocument/definition", At(uri, 2, 7)));
        var definition = Answer(editor, 4)["result"]!;
        var start = (definition is JsonArray found ? Assert.Single(found)! : definition)["range"]!["start"]!;
        Assert.Equal((0, 3), ((int)start["line"]!, (int)start["character"]!));
        var rename = At(uri, 2, 15);
        rename["newName"] = "person";
        editor.Send(Request(5, "textDocument/rename", rename));
        Assert.Equal(2, Answer(editor, 5)["result"]!["changes"]![uri]!.AsArray().Count);
        // a rename where no name is gets the request's failure, not a crash
        var nowhere = At(uri, 0, 27);
        nowhere["newName"] = "who";
        editor.Send(Request(6, "textDocument/rename", nowhere));
        Assert.Equal(ErrorCodes.RequestFailed, (int)Answer(editor, 6)["error"]!["code"]!);
        editor.Send(Request(7, "textDocument/documentSymbol", new JsonObject { ["textDocument"] = new JsonObject { ["uri"] = uri } }));
        Assert.Contains(Answer(editor, 7)["result"]!.AsArray(), s => (string?)s!["name"] == "greet");
        editor.Send(Request(8, "textDocument/semanticTokens/full", new JsonObject { ["textDocument"] = new JsonObject { ["uri"] = uri } }));
        var data = Answer(editor, 8)["result"]!["data"]!.AsArray().Select(n => (int)n!).ToList();
        // Semantic tokens come as five integers each, and the fourth is the token type. So the
        // values at indexes 3, 8, 13 and so on are searched for the function type's index.
        Assert.Contains(legend.IndexOf("function"), data.Where((_, i) => i % 5 == 3));
        Assert.Equal(0, Stop(editor, running));
    }

    [Fact]
    public void RequestBeforeInitializeIsRefused()
    {
        var (editor, running) = Start();
        using var _ = editor;
        // The hover is refused, but the server keeps running, so initialize and a clean stop still
        // work afterwards.
        editor.Send(Request(5, "textDocument/hover", At("file:///tmp/x.kscript", 0, 0)));
        Assert.Equal(ErrorCodes.ServerNotInitialized, (int)Answer(editor, 5)["error"]!["code"]!);
        Initialize(editor);
        Assert.Equal(0, Stop(editor, running));
    }

    [Fact]
    public void UnknownMethodAndBadJsonGetJsonRpcErrors()
    {
        var (editor, running) = Start();
        using var _ = editor;
        Initialize(editor);
        editor.Send(Request(6, "kscript/noSuchThing"));
        Assert.Equal(ErrorCodes.MethodNotFound, (int)Answer(editor, 6)["error"]!["code"]!);
        // Content-Length 5 matches the five bytes of '{bad}', so the frame is read whole and only
        // its JSON fails to parse. The error that comes back has a null id.
        editor.SendRaw("Content-Length: 5\r\n\r\n{bad}");
        var parseError = editor.WaitFor(m => m["error"] is not null && (int)m["error"]!["code"]! == ErrorCodes.ParseError);
        Assert.Null(parseError["id"]);
        Assert.Equal(0, Stop(editor, running));
    }

    [Fact]
    public void ExitWithoutShutdownEndsWithOne()
    {
        var (editor, running) = Start();
        using var _ = editor;
        // Sending exit with no shutdown first makes the server end with code 1 instead of 0.
        editor.Send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "exit" });
        Assert.True(running.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(1, running.Result);
    }
}

public class DebugAdapterTests
{
    /// <summary>
    /// Seq counter for requests. xUnit creates a new instance for each test, so each test's
    /// requests start at 1.
    /// </summary>
    private int seq;

    private JsonObject Request(string command, JsonObject? arguments = null) =>
        new() { ["seq"] = ++seq, ["type"] = "request", ["command"] = command, ["arguments"] = arguments ?? new JsonObject() };

    /// <summary>
    /// A response is matched by request_seq, which is the seq of the request it answers.
    /// </summary>
    private static JsonObject Response(EditorEnd editor, JsonObject request) =>
        editor.WaitFor(m => (string?)m["type"] == "response" && (int?)m["request_seq"] == (int)request["seq"]!);

    /// <summary>
    /// after skips events the test has already handled; otherwise the kept first stopped event
    /// would match again when waiting for the second.
    /// </summary>
    private static JsonObject Event(EditorEnd editor, string name, int after = 0) =>
        editor.WaitFor(m => (string?)m["type"] == "event" && (string?)m["event"] == name && (int?)m["seq"] > after);

    [Fact]
    public void StopsAtABreakpointShowsVariablesStepsAndRunsToTheEnd()
    {
        var dir = Directory.CreateTempSubdirectory("kscript-dap-").FullName;
        var script = Path.Combine(dir, "count.kscript");
        File.WriteAllText(script, "$a = 1\n$b = $a + 1\necho \"b is {$b}\"\n");
        using var editor = new EditorEnd();
        var adapter = new DebugAdapter(editor.ServerInput, editor.ServerOutput);
        var running = Task.Run(() => adapter.RunAsync());

        var initialize = Request("initialize");
        editor.Send(initialize);
        Assert.True((bool)Response(editor, initialize)["success"]!);
        // The test waits for initialized before sending launch. After that, launch, setBreakpoints
        // and configurationDone go out without waiting for their responses.
        Event(editor, "initialized");
        editor.Send(Request("launch", new JsonObject { ["program"] = script }));
        editor.Send(Request("setBreakpoints", new JsonObject
        {
            ["source"] = new JsonObject { ["path"] = script },
            ["breakpoints"] = new JsonArray(new JsonObject { ["line"] = 2 }),
        }));
        editor.Send(Request("configurationDone"));

        var stopped = Event(editor, "stopped");
        Assert.Equal("breakpoint", (string?)stopped["body"]!["reason"]);
        var frames = Request("stackTrace", new JsonObject { ["threadId"] = DebugAdapter.ThreadId });
        editor.Send(frames);
        Assert.Equal(2, (int)Response(editor, frames)["body"]!["stackFrames"]![0]!["line"]!);
        // Frame id 1 is used for the frame just listed. The first scope's variablesReference leads
        // to the variables, where $a shows as "1".
        var scopes = Request("scopes", new JsonObject { ["frameId"] = 1 });
        editor.Send(scopes);
        var reference = (int)Response(editor, scopes)["body"]!["scopes"]![0]!["variablesReference"]!;
        var variables = Request("variables", new JsonObject { ["variablesReference"] = reference });
        editor.Send(variables);
        Assert.Contains("\"1\"", Response(editor, variables)["body"]!["variables"]!.ToJsonString());

        editor.Send(Request("next", new JsonObject { ["threadId"] = DebugAdapter.ThreadId }));
        // The step's stopped event is looked for only above the breakpoint event's seq, and its
        // reason must be step.
        var stepped = Event(editor, "stopped", (int)stopped["seq"]!);
        Assert.Equal("step", (string?)stepped["body"]!["reason"]);
        editor.Send(Request("continue", new JsonObject { ["threadId"] = DebugAdapter.ThreadId }));
        // The exited event and the output event can arrive in either order; kept messages let both
        // waits succeed.
        Assert.Equal(0, (int)Event(editor, "exited")["body"]!["exitCode"]!);
        editor.WaitFor(m => (string?)m["event"] == "output" && ((string?)m["body"]!["output"])?.Contains("b is 2") == true);

        // disconnect ends the adapter's run, and the temp folder is deleted only after that.
        editor.Send(Request("disconnect"));
        Assert.True(running.Wait(TimeSpan.FromSeconds(30)));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void UnknownCommandFails()
    {
        using var editor = new EditorEnd();
        var running = Task.Run(() => new DebugAdapter(editor.ServerInput, editor.ServerOutput).RunAsync());
        // An unknown command gets a response with success false, and the adapter still handles the
        // disconnect that follows.
        var request = Request("frobnicate");
        editor.Send(request);
        var response = Response(editor, request);
        Assert.False((bool)response["success"]!);
        editor.Send(Request("disconnect"));
        Assert.True(running.Wait(TimeSpan.FromSeconds(30)));
    }
}

/*
 * Serves the Debug Adapter Protocol over one JSON connection: RunAsync reads messages one at a
 * time and passes each request to Handle, which dispatches on the command name and answers through
 * Respond or Fail. The script starts only after both a launch request and configurationDone have
 * arrived; StartWhenReady then creates the two output writers and a background thread. That thread
 * and the reading loop share the DebugSession. Its Stopped and Logged events, raised while the
 * script runs, become DAP events, while stackTrace, scopes, variables and evaluate read the
 * session's current frames. Every outgoing message goes through Send and draws its sequence number
 * from one shared counter.
 */
using KScript.LanguageServer;
using KScript.Projects;
using KScript.Runtime;
using KScript.Runtime.Debugging;
using KScript.Syntax;
using System.Text.Json.Nodes;

namespace KScript.Debugging;

/// <summary>
/// Serves the Debug Adapter Protocol, so Visual Studio Code can show a script's lines and
/// variables while it runs. <c>kscript debug</c> starts one; the extension talks to it through
/// standard input and output, and the script itself runs on a second thread of this same process.
/// </summary>
public sealed partial class DebugAdapter
{
    /// <summary>
    /// The only thread id ever reported, in threads responses and stopped events alike, so the
    /// client sees a single thread.
    /// </summary>
    public const int ThreadId = 1;

    private readonly JsonRpcConnection connection;
    /// <summary>
    /// Outgoing sequence counter, bumped with Interlocked because both the reading loop and the
    /// script thread send messages; the first message gets 1.
    /// </summary>
    private int seq;

    /// <summary>
    /// Arguments of the launch request, kept so RunScript can read program, cwd, env, args and
    /// environment; null means no launch yet.
    /// </summary>
    private JsonObject? launch;
    private bool configured;
    /// <summary>
    /// Non-null once the script thread exists, which stops StartWhenReady from starting a second
    /// one.
    /// </summary>
    private Thread? runner;
    /// <summary>
    /// Created only when the script starts; before that the Stopped handler's null-conditional
    /// calls skip flushing.
    /// </summary>
    private OutputEvents? stdout, stderr;

    private readonly DebugSession session = new();
    /// <summary>
    /// Cancelled by End; its token becomes the interpreter's Cancellation option.
    /// </summary>
    private readonly CancellationTokenSource stop = new();

    public DebugAdapter(Stream input, Stream output)
    {
        connection = new JsonRpcConnection(input, output);
        // Pending script output is flushed before the stopped event, so lines printed before the
        // pause reach the client ahead of it. Any reason not named below maps to "step", and a
        // null description is dropped by WithoutNulls.
        session.Stopped += (reason, text) =>
        {
            stdout?.Flush();
            stderr?.Flush();
            var body = new JsonObject
            {
                ["reason"] = reason switch
                {
                    StopReason.Entry => "entry",
                    StopReason.Breakpoint => "breakpoint",
                    StopReason.Exception => "exception",
                    StopReason.Pause => "pause",
                    _ => "step",
                },
                ["description"] = reason == StopReason.Exception ? "Paused on an error" : null,
                ["text"] = text,
                ["threadId"] = ThreadId,
                ["allThreadsStopped"] = true,
            };
            Event("stopped", body);
        };
        // Session log messages go out as console output with a newline appended.
        session.Logged += message => Output("console", message + "\n");
    }

    /// <summary>
    /// Falls back to the process's standard input and output when no streams are given.
    /// </summary>
    public static Task<int> RunStdioAsync(Stream? input = null, Stream? output = null)
        => new DebugAdapter(input ?? Console.OpenStandardInput(),
            output ?? Console.OpenStandardOutput()).RunAsync();

    public async Task<int> RunAsync()
    {
        while (true)
        {
            JsonObject? message;
            // Malformed JSON is skipped and the loop reads on rather than ending.
            try { message = await connection.ReadAsync().ConfigureAwait(false); }
            catch (System.Text.Json.JsonException) { continue; }
            // A null message means the input has ended, so the session is ended and 0 returned.
            if (message is null) { End(); return 0; }
            // Responses and events from the client are ignored; only requests are handled.
            if ((string?)message["type"] != "request") continue;
            if (Handle(message)) break;
        }
        return 0;
    }

    /// <returns><c>true</c> when the client has asked to shut the adapter down.</returns>
    private bool Handle(JsonObject request)
    {
        var command = (string?)request["command"];
        // Missing or non-object arguments become an empty object, so handlers can index into it
        // without null checks.
        var args = request["arguments"] as JsonObject ?? new JsonObject();
        try
        {
            switch (command)
            {
                // The response goes out before the initialized event, after which the client sends
                // breakpoints and then configurationDone.
                case "initialize":
                    Respond(request, Capabilities());
                    Event("initialized", null);
                    return false;

                case "launch":
                    launch = args;
                    // Stop-on-entry is set before StartWhenReady can start the thread.
                    if ((bool?)args["stopOnEntry"] == true) session.StopOnEntry();
                    Respond(request, null);
                    // Launch and configurationDone can come in either order; whichever arrives
                    // second starts the script.
                    StartWhenReady();
                    return false;

                case "setBreakpoints":
                    Respond(request, SetBreakpoints(args));
                    return false;

                case "setExceptionBreakpoints":
                    // Only the "errors" filter advertised in Capabilities is recognised; a missing
                    // or empty filters list turns pausing on errors off.
                    session.StopOnErrors = (args["filters"] as JsonArray)?.Any(f => (string?)f == "errors") == true;
                    Respond(request, null);
                    return false;

                case "configurationDone":
                    configured = true;
                    Respond(request, null);
                    StartWhenReady();
                    return false;

                case "threads":
                    Respond(request, new JsonObject
                    {
                        ["threads"] = new JsonArray(new JsonObject { ["id"] = ThreadId, ["name"] = "main" }),
                    });
                    return false;

                case "stackTrace":
                    Respond(request, StackTrace());
                    return false;

                case "scopes":
                    Respond(request, Scopes(args));
                    return false;

                case "variables":
                    // A missing variablesReference is passed on as 0.
                    Respond(request, new JsonObject { ["variables"] = Rows(session.Variables.Get((int?)args["variablesReference"] ?? 0)) });
                    return false;

                case "exceptionInfo":
                    Respond(request, ExceptionInfo());
                    return false;

                case "evaluate":
                    Respond(request, Evaluate(args));
                    return false;

                case "continue":
                    Respond(request, new JsonObject { ["allThreadsContinued"] = true });
                    // Each resume command responds before resuming, so the response is sent ahead
                    // of any stopped event the resumed script raises.
                    session.Resume(ResumeMode.Continue);
                    return false;

                case "next":
                    Respond(request, null);
                    session.Resume(ResumeMode.StepOver);
                    return false;

                case "stepIn":
                    Respond(request, null);
                    session.Resume(ResumeMode.StepIn);
                    return false;

                case "stepOut":
                    Respond(request, null);
                    session.Resume(ResumeMode.StepOut);
                    return false;

                case "pause":
                    Respond(request, null);
                    session.Pause();
                    return false;

                case "terminate":
                    Respond(request, null);
                    // Ends the script but keeps the loop reading, so a later disconnect is still
                    // answered.
                    End();
                    return false;

                case "disconnect":
                    // Ends the session, waits up to five seconds for the script thread, then
                    // responds; returning true ends RunAsync's loop.
                    End();
                    runner?.Join(TimeSpan.FromSeconds(5));
                    Respond(request, null);
                    return true;

                default:
                    // Unknown commands get a failed response naming the command.
                    Fail(request, $"kscript debug can't do '{command}'.");
                    return false;
            }
        }
        catch (KScriptException error)
        {
            // A KScriptException from any handler, such as ExceptionInfo or Evaluate, becomes a
            // failed response carrying its message, and the loop goes on.
            Fail(request, error.Message);
            return false;
        }
    }

    /// <summary>
    /// The single exception filter, "errors", is on by default.
    /// </summary>
    private static JsonObject Capabilities() => new()
    {
        ["supportsConfigurationDoneRequest"] = true,
        ["supportsConditionalBreakpoints"] = true,
        ["supportsHitConditionalBreakpoints"] = true,
        ["supportsLogPoints"] = true,
        ["supportsEvaluateForHovers"] = true,
        ["supportsTerminateRequest"] = true,
        ["supportsExceptionInfoRequest"] = true,
        ["exceptionBreakpointFilters"] = new JsonArray(new JsonObject
        {
            ["filter"] = "errors",
            ["label"] = "Errors",
            ["description"] = "Pause where an error is thrown, before anything catches it.",
            ["default"] = true,
        }),
    };

    /// <summary>
    /// Replaces the breakpoints of one file. A missing line becomes 0, and without a source path
    /// the requested list is reported back as it came, without going through the session.
    /// </summary>
    private JsonObject SetBreakpoints(JsonObject args)
    {
        var path = (string?)args["source"]?["path"];
        var requested = (args["breakpoints"] as JsonArray) ?? [];
        var wanted = requested.OfType<JsonObject>()
            .Select(b => new LineBreakpoint((int?)b["line"] ?? 0,
                (string?)b["condition"], (string?)b["logMessage"], (string?)b["hitCondition"]))
            .ToList();
        var placed = path is null ? wanted : session.SetBreakpoints(path, wanted);

        // Lines come from what the session returned, so the client shows the placed line rather
        // than the one it asked for.
        var verified = new JsonArray(placed.Select(b => (JsonNode)new JsonObject
        {
            // 0 means nothing on or after the asked-for line: an empty statement line, say.
            ["verified"] = b.Line > 0,
            ["line"] = b.Line > 0 ? b.Line : null,
            ["message"] = b.Line > 0 ? null : "No statement starts on or after this line.",
        }).ToArray());
        return new JsonObject { ["breakpoints"] = verified };
    }

    private JsonObject StackTrace()
    {
        var frames = session.Frames;
        return new JsonObject
        {
            ["stackFrames"] = new JsonArray(frames.Select((f, i) => (JsonNode)new JsonObject
            {
                // Frame ids are 1-based positions in session.Frames, which is how Frame maps them
                // back: id 1 is frames[0]. Frames at depth 0 show their name alone, deeper ones
                // get "()", and source is left out when the module has no path.
                ["id"] = i + 1,
                ["name"] = f.Depth == 0 ? f.Name : f.Name + "()",
                ["source"] = f.Module.Path is null ? null : new JsonObject
                {
                    ["name"] = Path.GetFileName(f.Module.Path),
                    ["path"] = f.Module.Path,
                },
                ["line"] = f.Line,
                ["column"] = f.Column,
            }).ToArray()),
            ["totalFrames"] = frames.Count,
        };
    }

    private DebugFrame? Frame(JsonObject args)
    {
        var frames = session.Frames;
        // A missing frameId means the first frame. With three frames, id 2 gives frames[1], while
        // id 0 or 4 gives null.
        var id = (int?)args["frameId"] ?? 1;
        return id < 1 || id > frames.Count ? null : frames[id - 1];
    }

    private JsonObject Scopes(JsonObject args)
    {
        var frame = Frame(args);
        // An unknown frame yields an empty scope list rather than a failure.
        var scopes = frame is not null ? session.Variables.ScopesOf(frame) : Array.Empty<(string Name, int Reference)>();
        return new JsonObject
        {
            ["scopes"] = new JsonArray(scopes.Select(s => (JsonNode)new JsonObject
            {
                ["name"] = s.Name,
                ["presentationHint"] = s.Name == "Locals" ? "locals" : null,
                ["variablesReference"] = s.Reference,
                ["expensive"] = false,
            }).ToArray()),
        };
    }

    private JsonObject ExceptionInfo()
    {
        // Valid only while paused on an error; otherwise the throw reaches Handle and becomes a
        // failed response.
        var error = session.PausedOn ?? throw new KScriptException("The script isn't paused on an error.", "Name");
        return new JsonObject
        {
            ["exceptionId"] = error.Type,
            ["description"] = error.Message,
            ["breakMode"] = "always",
        };
    }

    private JsonObject Evaluate(JsonObject args)
    {
        var frame = Frame(args);
        // A missing expression is evaluated as an empty string.
        var expression = (string?)args["expression"] ?? string.Empty;
        if (frame is null || session.Interpreter is null)
            throw new KScriptException("The script isn't paused, so there's nothing to look at yet.", "Name");

        object? value;
        try
        {
            value = DebugVariables.Evaluate(session.Interpreter, frame, expression);
        }
        catch (ControlSignal)
        {
            // return, break or continue inside an evaluated expression surface as ControlSignal,
            // which is turned into an error the client can show.
            throw new KScriptException("That can't run here: return, break and continue only work in the script.", "Syntax");
        }
        // The row's reference lets the client expand a structured result through later variables
        // requests.
        var row = session.Variables.Row(expression, value);
        return new JsonObject { ["result"] = row.Value, ["type"] = row.Type, ["variablesReference"] = row.Reference };
    }

    /// <summary>
    /// Converts session rows to DAP variable objects, keeping their order.
    /// </summary>
    private static JsonArray Rows(IReadOnlyList<DebugVariable> rows)
        => new(rows.Select(r => (JsonNode)new JsonObject
        {
            ["name"] = r.Name,
            ["value"] = r.Value,
            ["type"] = r.Type,
            ["variablesReference"] = r.Reference,
        }).ToArray());

    /// <summary>
    /// Breakpoints can arrive before the program is launched, or after, and the editor sends
    /// its configuration at its own pace. The script starts once both are known.
    /// </summary>
    private void StartWhenReady()
    {
        // All three conditions are needed: arguments to run with, the client's configuration
        // finished, and no thread already started.
        if (launch is null || !configured || runner is not null) return;
        stdout = new OutputEvents(this, "stdout");
        stderr = new OutputEvents(this, "stderr");
        // A background thread, so a script still running does not keep the process alive once the
        // loop returns.
        runner = new Thread(Run) { IsBackground = true, Name = "kscript debug" };
        runner.Start();
    }

    private int RunScript()
    {
        // Relies on launch being set and on stdout and stderr existing, both of which
        // StartWhenReady ensures before the thread starts.
        var program = (string?)launch!["program"];
        if (string.IsNullOrWhiteSpace(program))
            throw new KScriptException("launch.json needs a \"program\": the script to debug, such as \"${file}\".", "Argument");

        // The working directory is changed for the whole process before the program path is
        // resolved, so a relative program is found under cwd.
        if ((string?)launch["cwd"] is { Length: > 0 } cwd) Directory.SetCurrentDirectory(cwd);
        if (launch["env"] is JsonObject env)
            foreach (var variable in env) Environment.SetEnvironmentVariable(variable.Key, variable.Value?.ToString());

        var source = Path.GetFullPath(program);
        if (!File.Exists(source))
            throw new KScriptException($"There is no script at {program}.", "FileNotFound");
        if (TestSettings.IsTestFileName(source))
            throw new KScriptException($"{Path.GetFileName(source)} is a test file. kscript debug runs scripts; tests can't be debugged yet.", "Argument");

        var options = new InterpreterOptions { Debugger = session, Cancellation = stop.Token };
        // Project settings are searched for from the script's directory; their warnings go out as
        // stderr output events and their packages become default packages.
        var project = ProjectConfig.FindAndLoad(Path.GetDirectoryName(source));
        if (project is not null)
        {
            foreach (var warning in project.Warnings) stderr!.Write($"{project.FilePath}: {warning}\n");
            options.DefaultPackages.AddRange(project.Packages);
        }

        // Standard input is TextReader.Null, so the script reads no input. Missing launch args
        // give an empty array, and Config stays null without a project.
        var host = new KScriptHost(stdout!, stderr!, TextReader.Null, false)
        {
            Arguments = (launch["args"] as JsonArray)?.Select(a => a?.ToString() ?? string.Empty).ToArray() ?? [],
            Config = project?.ConfigOptions((string?)launch["environment"]),
        };
        return new Interpreter(host, null, options).RunFile(source);
    }

    private void End()
    {
        // The token is cancelled before the session ends. End can run more than once, from
        // terminate, disconnect or end of input; cancelling again does nothing.
        stop.Cancel();
        session.End();
    }

    private void Send(JsonObject message)
    {
        // Every message loses its null properties just before writing.
        connection.Write(WithoutNulls(message));
    }

    private static JsonNode? WithoutNulls(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                // Null-valued keys are collected first because removing entries while enumerating
                // the object would throw; then children are cleaned in place. {"body": null}
                // becomes {}. Null array items stay.
                foreach (var key in obj.Where(p => p.Value is null).Select(p => p.Key).ToList()) obj.Remove(key);
                foreach (var pair in obj) WithoutNulls(pair.Value);
                break;
            case JsonArray array:
                foreach (var item in array) WithoutNulls(item);
                break;
        }
        return node;
    }

    private void Respond(JsonObject request, JsonObject? body)
        => Send(new JsonObject
        {
            ["seq"] = Interlocked.Increment(ref seq),
            ["type"] = "response",
            ["request_seq"] = request["seq"]?.DeepClone(),
            ["success"] = true,
            ["command"] = (string?)request["command"],
            ["body"] = body,
        });

    /// <summary>
    /// The message is sent both as the top-level message and as body.error.format with showUser
    /// set, so the client shows it.
    /// </summary>
    private void Fail(JsonObject request, string message)
        => Send(new JsonObject
        {
            ["seq"] = Interlocked.Increment(ref seq),
            ["type"] = "response",
            ["request_seq"] = request["seq"]?.DeepClone(),
            ["success"] = false,
            ["command"] = (string?)request["command"],
            ["message"] = message,
            ["body"] = new JsonObject { ["error"] = new JsonObject { ["id"] = 1, ["format"] = message, ["showUser"] = true } },
        });

    private void Event(string name, JsonObject? body)
        => Send(new JsonObject { ["seq"] = Interlocked.Increment(ref seq), ["type"] = "event", ["event"] = name, ["body"] = body });

    private void Output(string category, string text)
        => Event("output", new JsonObject { ["category"] = category, ["output"] = text });

    /// <summary>
    /// Wraps the script's printing so it reaches the client from the same thread that prints,
    /// and in order with the rest of the conversation.
    /// </summary>
    private sealed class OutputEvents : TextWriter
    {
        /// <summary>
        /// Characters are held in pending until a newline arrives or Flush is called.
        /// </summary>
        private readonly DebugAdapter adapter;
        private readonly string category;
        private readonly System.Text.StringBuilder pending = new();

        public OutputEvents(DebugAdapter adapter, string category)
        {
            this.adapter = adapter;
            this.category = category;
            // WriteLine ends with a single "\n", which triggers a flush.
            NewLine = "\n";
        }

        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;

        public override void Write(char value)
        {
            // Flush runs while this lock is held, and the lock is re-entrant, so output from
            // competing writers is sent in the order it was appended.
            lock (pending)
            {
                pending.Append(value);
                if (value == '\n') Flush();
            }
        }

        public override void Write(string? value)
        {
            if (value is null) return;
            lock (pending)
            {
                pending.Append(value);
                // Any newline flushes the whole buffer, including text after it: Write("a\nb")
                // sends "a\nb" at once.
                if (value.Contains('\n')) Flush();
            }
        }

        public override void Flush()
        {
            string text;
            lock (pending)
            {
                // An empty buffer sends no event, so repeated flushes from the Stopped handler
                // cost nothing.
                if (pending.Length == 0) return;
                // CRLF pairs become LF before sending.
                text = pending.Replace("\r\n", "\n").ToString();
                pending.Clear();
            }
            // Sent outside this lock, though Write calls still hold their own lock at this point.
            adapter.Output(category, text);
        }
    }
}

/*
 * Runs a Language Server Protocol server for KScript over a JSON-RPC connection. A reader task
 * fills an inbox channel. The main loop drains that inbox into `received`, answers requests made
 * stale by a later cancellation or edit with an error, and sends every other message through
 * Handle, whose handlers turn LanguageService results into LSP JSON. When no message is waiting,
 * the loop publishes diagnostics once the post-edit timer fires; if no timer is pending, it checks
 * one queued unopened project file per pass. The open documents and their cached analyses, the
 * published-diagnostics map, the background queue and the manifest and symbol caches are shared
 * across all handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using KScript.Language.Agents;
using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Language.Features;
using KScript.Language.Outputs;
using KScript.Language.Rules;
using KScript.Language.Formatting;
using Markup = KScript.Syntax.Markup;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.LanguageServer;

/// <summary>
/// All state belongs to one client connection. It is changed only from RunAsync's main loop and the
/// handlers it calls. The reader task started there only reads the connection, writes the inbox and
/// logs read errors.
/// </summary>
public sealed class KScriptLanguageServer
{
    private readonly JsonRpcConnection connection;
    private readonly Workspace workspace;
    private readonly LanguageService service;
    /// <summary>
    /// `initialized` is set by `initialize` and gates every other method in Handle.
    /// `shutdownRequested` decides whether leaving the loop reports 0 or 1.
    /// </summary>
    private bool initialized, shutdownRequested;
    /// <summary>
    /// This is the settle timer that `didChange` starts. If it completes before the next message
    /// arrives, the loop publishes diagnostics. It is null when nothing is waiting to be published.
    /// </summary>
    private Task? diagnosticsDelay;
    /// <summary>
    /// The one outstanding WaitToReadAsync task. It is kept across loop passes so that racing it
    /// against the timer, or running a background check, reuses the same wait instead of starting a
    /// new one each pass.
    /// </summary>
    private Task<bool>? pendingMessage;
    /// <summary>
    /// This array is sent as the semantic token legend in `initialize`. SemanticTokens sends
    /// `(int)token.Type` as an index into it, so its order must match the token type values the
    /// service produces.
    /// </summary>
    public static readonly string[] TokenTypes = ["variable", "parameter", "function", "method", "property", "keyword", "operator", "string", "number", "namespace", "type", "regexp", "comment"];
    /// <summary>
    /// This array is the legend for token modifiers. SemanticTokens sends `(int)token.Modifiers`,
    /// which LSP reads as a bit set over these positions: bit 0 is the first entry, bit 1 the
    /// second, and so on.
    /// </summary>
    public static readonly string[] TokenModifiers = ["declaration", "readonly", "defaultLibrary", "oneOf", "signature", "key", "native"];
    // Messages taken from the inbox but not yet handled.
    private readonly List<Incoming> received = new();
    // Requests that go stale on a change to their document only when the client asks for them to be retried.
    internal static readonly HashSet<string> StaysOnScreen = new(StringComparer.Ordinal)
    {
        "textDocument/semanticTokens/full", "textDocument/inlayHint", "textDocument/codeLens", "textDocument/foldingRange",
        "textDocument/documentSymbol", "textDocument/documentLink"
    };
    /// <summary>
    /// These are requests about the cursor. Any later `didChange` to the same document makes them
    /// stale, whatever the client declared about retrying.
    /// </summary>
    private static readonly HashSet<string> AboutTheCaret = new(StringComparer.Ordinal) { "textDocument/completion", "textDocument/hover", "textDocument/signatureHelp", "textDocument/documentHighlight", "textDocument/codeAction" };
    /// <summary>
    /// Methods the client lists under `staleRequestSupport.retryOnContentModified`. The set is
    /// replaced on `initialize` and stays empty until then, so before that no StaysOnScreen request
    /// goes stale on an edit.
    /// </summary>
    private HashSet<string> retriedWhenModified = new(StringComparer.Ordinal);
    /// <summary>
    /// The service must be built before the checker, because the checker takes the service's
    /// catalog. When `docs` is null, the documentation requests answer null, an empty list or an
    /// error object instead of content.
    /// </summary>
    public KScriptLanguageServer(Stream input, Stream output, IFileSystem? disk = null, EditorDocsSource? docs = null)
    {
        this.docs = docs;
        connection = new JsonRpcConnection(input, output);
        workspace = new Workspace(disk);
        service = new LanguageService(LanguageCatalog.Default, workspace);
        checker = new ProjectChecker(workspace, service.Catalog);
    }
    /// <summary>
    /// Null streams fall back to the process's standard input and output.
    /// </summary>
    public static Task<int> RunStdioAsync(Stream? input = null, Stream? output = null, EditorDocsSource? docs = null)
        => new KScriptLanguageServer(input ?? Console.OpenStandardInput(), output ?? Console.OpenStandardOutput(), docs: docs).RunAsync();

    /// <summary>
    /// Returns the process exit code. Cancellation and `exit` after `shutdown` give 0. The end of
    /// input, or `exit` without `shutdown`, gives 1 unless shutdown was requested.
    /// </summary>
    public async Task<int> RunAsync(CancellationToken cancellation = default)
    {
        // Messages are read on a task of their own into an inbox, so a request can be checked
        // against what arrived after it before it is answered.
        var inbox = Channel.CreateUnbounded<Incoming>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
        // The reader runs with CancellationToken.None so it starts even if the token is already
        // cancelled; it checks the token itself. A message with Invalid false is a normal read,
        // one with a null message and Invalid true is malformed JSON and reading goes on, and one
        // with a null message and Invalid false stops the reader.
        _ = Task.Run(async () =>
        {
            while (!cancellation.IsCancellationRequested)
            {
                Incoming incoming;
                // Malformed JSON is queued as an Invalid entry rather than ending the reader. The
                // main loop then answers it with a ParseError, and the messages after it are still
                // read.
                try { incoming = new Incoming(await connection.ReadAsync(cancellation).ConfigureAwait(false), false); }
                catch (JsonException) { incoming = new Incoming(null, true); }
                catch (Exception) when (cancellation.IsCancellationRequested) { break; }
                catch (Exception error) { Log($"Error reading a message: {error.Message}"); incoming = new Incoming(null, false); }
                inbox.Writer.TryWrite(incoming);
                // A null message that is not Invalid means the read gave nothing or failed.
                // Nothing more can be read, so the reader stops after queueing that marker.
                if (incoming.Message is null && !incoming.Invalid) break;
            }
            // Completing the writer makes WaitToReadAsync return false once the inbox is drained.
            // The main loop takes that as the end of input.
            inbox.Writer.TryComplete();
        }, CancellationToken.None);

        while (!cancellation.IsCancellationRequested)
        {
        JsonObject? message;
        JsonNode? id;
        string? method;
        int reject;
        string? why;
        JsonNode? parameters;
        try
        {
            while (inbox.Reader.TryRead(out var waiting)) received.Add(waiting);
            if (received.Count == 0)
            {
                // A wait is created only when none is outstanding. A wait left over from a pass
                // that published or checked a file is reused.
                pendingMessage ??= inbox.Reader.WaitToReadAsync(cancellation).AsTask();
                if (diagnosticsDelay is not null)
                {
                    // If the timer wins the race, diagnostics are published and the loop goes
                    // round again. The stored wait stays pending for the next pass.
                    if (await Task.WhenAny(pendingMessage, diagnosticsDelay).ConfigureAwait(false) == diagnosticsDelay)
                    {
                        try
                        {
                            PublishDiagnostics();
                            continue;
                        }
                        catch (Exception error) { Log($"Error publishing diagnostics: {error}"); continue; }
                    }
                }
                else if (toCheck.Count > 0 && !pendingMessage.IsCompleted)
                {
                    // A background file is checked only when no settle timer is pending and no
                    // message has arrived. Only one file is checked per pass, so new messages are
                    // looked at between files.
                    try
                    {
                        CheckNextFile();
                        continue;
                    }
                    catch (Exception error) { Log($"Error checking a file: {error}"); continue; }
                }
                // The wait is cleared once it completes, so the next idle pass starts a fresh one.
                // False means the reader completed the channel and every message has been taken.
                var more = await pendingMessage.ConfigureAwait(false);
                pendingMessage = null;
                if (!more) return shutdownRequested ? 0 : 1;
                continue;
            }
            // Messages are handled oldest first. The entries still after it in `received` are the
            // later messages StaleReason compares against.
            var incomingMessage = received[0];
            received.RemoveAt(0);
            if (incomingMessage.Invalid)
            {
                // A message that could not be parsed has no id to answer, so the error goes out
                // with a null id.
                connection.SendError(null, ErrorCodes.ParseError, "Invalid JSON.");
                continue;
            }
            message = incomingMessage.Message;
        }
        catch (OperationCanceledException) { break; }
        // This is the reader's end-of-input or read-error marker. The exit code again depends on
        // whether shutdown was asked for.
        if (message is null) return shutdownRequested ? 0 : 1;
        id = message["id"];
        method = message["method"]?.GetValue<string>();
        // Only requests (an id and a method) are checked for staleness. For example, a completion
        // with id 7 that is followed in `received` by a `didChange` to the same URI is answered
        // with ContentModified and skipped. The `didChange` itself is still handled on a later
        // pass.
        if (id is not null && method is not null) { var stale = StaleReason(method, id, message["params"]); if (stale is not null) { (reject, why) = stale.Value; if (why is not null) { connection.SendError(id, reject, why); continue; } } }
        
        method = message["method"]?.GetValue<string>();
        var messageId = message["id"];
        parameters = message["params"];
        // `exit` ends the server even before `initialize`, because this check runs ahead of
        // Handle.
        if (method == "exit") return shutdownRequested ? 0 : 1;
        if (method is null) continue;
        try
        {
            bool handled;
            // Notifications have no id, so their results are dropped. For a request, `handled` is
            // false only when no case matched, and that becomes a MethodNotFound error.
            var result = Handle(method, parameters, messageId is not null, out handled);
            if (messageId is not null)
            {
                if (handled) connection.SendResponse(messageId, result);
                else connection.SendError(messageId, ErrorCodes.MethodNotFound, $"Unhandled method {method}.");
            }
        }
        catch (LspException error) { if (messageId is not null) connection.SendError(messageId, error.Code, error.Message); }
        catch (Exception error)
        {
            // A failure in a notification only reaches the log. A request also gets an
            // InternalError response with the exception's message.
            if (messageId is not null) connection.SendError(messageId, ErrorCodes.InternalError, error.Message);
            Log($"Error handling {method}: {error}");
        }
        }
        return 0;
    }

    // Whether a message received after the request `id` makes it one nobody is waiting on, and how to say so:
    // a cancellation of it, or a change to the document it is about.
    private (int Code, string? Reason)? StaleReason(string method, JsonNode id, JsonNode? parameters) => StaleReason(method, id, parameters, received.Select(r => r.Message), retriedWhenModified);
    /// <summary>
    /// Returns null when nothing later makes the request stale. Ids are compared as JSON text, so a
    /// cancellation naming the number 5 matches only a request whose id is the number 5, not the
    /// string "5". Entries in `later` that are null (unparsable messages) are skipped through the
    /// null-conditional reads.
    /// </summary>
    internal static (int Code, string? Reason)? StaleReason(string method, JsonNode id, JsonNode? parameters, IEnumerable<JsonObject?> later, ISet<string> retried)
    {
        var key = id.ToJsonString();
        var uri = parameters?["textDocument"]?["uri"]?.GetValue<string>();
        // Cursor requests are always subject to edits. StaysOnScreen methods are subject only when
        // the client asked to retry them. Any other request, such as a definition, goes stale only
        // through a `$/cancelRequest`.
        bool aboutTheDocumentBeingEdited = AboutTheCaret.Contains(method) || (StaysOnScreen.Contains(method) && retried.Contains(method));
        foreach (var request in later)
        {
            var sent = request?["method"]?.GetValue<string>();
            if (sent == "$/cancelRequest")
            {
                if (request!["params"]?["id"]?.ToJsonString() == key) return (ErrorCodes.RequestCancelled, "Cancelled.");
            }
            else if (sent == "textDocument/didChange" && uri is not null && aboutTheDocumentBeingEdited)
            {
                if (request!["params"]?["textDocument"]?["uri"]?.GetValue<string>() == uri) return (ErrorCodes.ContentModified, "The document has changed since this was asked.");
            }
        }
        return null;
    }

    /// <summary>
    /// Dispatches one message by method name. `handled` stays true for every named method; only an
    /// unknown request clears it.
    /// </summary>
    private JsonNode? Handle(string method, JsonNode? p, bool isRequest, out bool handled)
    {
        handled = true;
        // Before `initialize`, a request gets ServerNotInitialized and a notification is silently
        // dropped.
        if (!initialized && method != "initialize")
        {
            if (isRequest) throw new LspException(ErrorCodes.ServerNotInitialized, "The server has not been initialized.");
            return null;
        }
        switch (method)
        {
            case "initialize":
                initialized = true;
                // Reads the editor's initialization options. `workspaceDiagnostics` is on unless
                // it is explicitly false, so a missing option leaves the background scan enabled.
                // Code lenses are advertised only when the option is explicitly true.
                service.DocsCommand = p?["initializationOptions"]?["docsCommand"]?.GetValue<string?>();
                docsPopupCommand = p?["initializationOptions"]?["docsPopupCommand"]?.GetValue<string?>();
                RememberFolders(p);
                RememberClientCapabilities(p);
                workspaceProblems = p?["initializationOptions"]?["workspaceDiagnostics"]?.GetValue<bool>() != false;
                return Initialize(p?["initializationOptions"]?["codeLens"]?.GetValue<bool>() == true);
            case "initialized":
                // `initialized` starts the first full workspace scan. The folders it scans were
                // recorded during `initialize`.
                CheckWorkspace();
                return null;
            case "$/setTrace":
            case "$/cancelRequest":
            case "workspace/didChangeConfiguration":
                return null;
            case "shutdown":
                // `shutdownRequested` later makes `exit` return 0. Clearing the timer and the
                // queue stops the idle branches of the main loop from publishing or checking
                // anything more.
                shutdownRequested = true;
                // Nothing will be published once the editor has asked us to stop.
                diagnosticsDelay = null;
                toCheck.Clear();
                return null;
            case "textDocument/didOpen":
            {
                // A missing version is stored as 0. RefreshAll then drops every open document's
                // cached analysis and republishes all of them, not only the new one.
                var document = p!["textDocument"]!;
                workspace.Open(
                    document["uri"]!.GetValue<string>(),
                    document["languageId"]?.GetValue<string>(),
                    document["text"]!.GetValue<string>(),
                    document["version"]?.GetValue<int>() ?? 0);
                RefreshAll();
                return null;
            }
            case "textDocument/didChange":
            {
                // Changes are applied in the order sent, each to the text the previous one left,
                // as incremental sync requires. A URI that is not open is ignored. Assigning a new
                // timer on every change means publishing waits until 150 ms after the last one.
                var document = Document(p);
                if (document != null)
                {
                    foreach (var change in p!["contentChanges"]!.AsArray())
                        document.Text = ApplyChange(document.Text, change!);
                    document.Version = p["textDocument"]!["version"]?.GetValue<int>() ?? document.Version;
                    InvalidateAnalyses();
                    // Don't publish until the editor has stopped typing for a moment.
                    diagnosticsDelay = Task.Delay(150);
                }
                return null;
            }
            case "textDocument/didClose":
                // After the document is closed, RefreshAll republishes the remaining open
                // documents. Its CheckWorkspace pass clears the closed file's diagnostics, unless
                // the file is still part of a scanned project, in which case it is queued for the
                // background check instead.
                workspace.Close(p!["textDocument"]!["uri"]!.GetValue<string>());
                RefreshAll();
                return null;
            case "textDocument/didSave":
                // Publish now rather than waiting for the settle timer, and rebuild the project's outputs.
                RefreshAll();
                // RefreshAll publishes at once, clearing any pending timer. The outputs rebuild is
                // then run for the saved file's URI.
                RefreshOutputs(p?["textDocument"]?["uri"]?.GetValue<string>());
                return null;
            case "workspace/didChangeWatchedFiles":
                // Anything derived from what's on disk may be stale now.
                RefreshAll();
                return null;
            case "workspace/didChangeWorkspaceFolders":
            {
                // The folder list is all the background scan has to go on, so take the change before
                // asking it to look again.
                var change = p?["event"];
                // Removed folders are taken out before added ones go in, so a folder that appears
                // in both lists stays. The symbol cache is cleared, and a new scan is started over
                // the changed folder set.
                folders.ExceptWith(FolderPaths(change?["removed"]));
                folders.UnionWith(FolderPaths(change?["added"]));
                symbolCache.Clear();
                CheckWorkspace();
                return null;
            }
            case "textDocument/completion":
                return Completion(p);
            case "textDocument/hover":
                return Hover(p);
            case "textDocument/signatureHelp":
                return SignatureHelp(p);
            case "textDocument/definition":
                return Definition(p);
            case "textDocument/references":
                return References(p);
            case "textDocument/documentHighlight":
                return Highlights(p);
            case "textDocument/prepareRename":
                return PrepareRename(p);
            case "textDocument/rename":
                return Rename(p);
            case "textDocument/documentSymbol":
                return DocumentSymbols(p);
            case "textDocument/semanticTokens/full":
                return SemanticTokens(p);
            case "textDocument/inlayHint":
                return InlayHints(p);
            case "textDocument/foldingRange":
                return FoldingRanges(p);
            case "kscript/manifestOptions":
                return ManifestOptions(p);
            case "kscript/formatWithFences":
                return Formatting(p, includeFences: true);
            case "kscript/blocks":
                return Blocks(p);
            case "kscript/tests":
                return Tests(p);
            case "textDocument/codeLens":
                return CodeLenses(p);
            case "workspace/symbol":
                return WorkspaceSymbols(p);
            case "textDocument/codeAction":
                return CodeActions(p);
            case "workspace/willRenameFiles":
                return WillRenameFiles(p);
            case "textDocument/documentLink":
                return DocumentLinks(p);
            case "kscript/docsAt":
                return DocsAt(p);
            case "kscript/docs":
                return DocsEntry(p);
            case "kscript/searchDocs":
                return SearchDocs(p);
            case "kscript/runExample":
                return RunExample(p);
            case "kscript/convertExample":
                return ConvertExample(p);
            case "kscript/docsAssets":
                return DocsAssets(p);
            case "textDocument/formatting":
                return Formatting(p);
            default:
                // Requests are unanswered, notifications may be ignored.
                handled = !isRequest;
                return null;
        }
    }

    /// <summary>
    /// Builds the capability reply. A code lens provider is added only when the editor opted in.
    /// </summary>
    private static JsonObject Initialize(bool codeLens = false)
    {
        var result = InitializeResult();
        if (codeLens) result["capabilities"]!["codeLensProvider"] = new JsonObject { ["resolveProvider"] = false };
        return result;
    }

    /// <summary>
    /// Sync kind 2 is incremental, which is what ApplyChange expects, and it still accepts
    /// whole-text changes that have no range. The position encoding is declared as UTF-16, so
    /// `character` values count UTF-16 code units.
    /// </summary>
    private static JsonObject InitializeResult() => new()
    {
        ["capabilities"] = new JsonObject
        {
            ["positionEncoding"] = "utf-16",
            ["textDocumentSync"] = new JsonObject
            {
                ["openClose"] = true,
                ["change"] = 2, // incremental
                ["save"] = true
            },
            ["completionProvider"] = new JsonObject
            {
                ["triggerCharacters"] = new JsonArray("<", "$", "@", ">", "!", ".", "\"", "'", "/", "{", "(", ",", "[", " "),
                ["resolveProvider"] = false
            },
            ["hoverProvider"] = true,
            ["signatureHelpProvider"] = new JsonObject
            {
                ["triggerCharacters"] = new JsonArray("(", ",", ":"),
                ["retriggerCharacters"] = new JsonArray(",", ":", " ")
            },
            ["definitionProvider"] = true,
            ["referencesProvider"] = true,
            ["documentHighlightProvider"] = true,
            ["renameProvider"] = new JsonObject { ["prepareProvider"] = true },
            ["documentSymbolProvider"] = true,
            ["workspaceSymbolProvider"] = true,
            ["workspace"] = new JsonObject
            {
                ["workspaceFolders"] = new JsonObject { ["supported"] = true, ["changeNotifications"] = true },
                ["fileOperations"] = FileOperationFilters()
            },
            ["codeActionProvider"] = new JsonObject { ["codeActionKinds"] = new JsonArray("quickfix", "refactor.rewrite", "refactor.move") },
            ["documentLinkProvider"] = new JsonObject { ["resolveProvider"] = false },
            ["inlayHintProvider"] = new JsonObject { ["resolveProvider"] = false },
            ["foldingRangeProvider"] = true,
            ["documentFormattingProvider"] = true,
            ["experimental"] = new JsonObject { ["kscriptFormatWithFences"] = true },
            ["semanticTokensProvider"] = new JsonObject
            {
                ["legend"] = new JsonObject { ["tokenTypes"] = new JsonArray(TokenTypes.Select(t => (JsonNode)t).ToArray()), ["tokenModifiers"] = new JsonArray(TokenModifiers.Select(t => (JsonNode)t).ToArray()) },
                ["full"] = true
            }
        },
        ["serverInfo"] = new JsonObject { ["name"] = "kscript-lsp", ["version"] = ServerVersion() }
    };

    /// <summary>
    /// Looks up the open document named by the request's `textDocument.uri`.
    /// </summary>
    private OpenDocument? Document(JsonNode? p) => workspace.Get(p?["textDocument"]?["uri"]?.GetValue<string>());

    /// <summary>
    /// The analysis is computed on first use and cached on the document. It is reused by every
    /// request until InvalidateAnalyses clears it after an open, change, close, save or
    /// watched-file event. Returns null, with `doc` null, when the document is not open.
    /// </summary>
    private DocumentAnalysis? Analysis(JsonNode? p, out OpenDocument? doc)
    {
        doc = Document(p);
        if (doc is null) return null;
        return doc.Analysis ??= Analyze(doc);
    }

    /// <summary>
    /// Analyzes the open text in the context of the project that contains the document's path.
    /// </summary>
    private DocumentAnalysis Analyze(OpenDocument doc)
        => checker.Analyze(doc.Text, doc.AnalysisPath, ProjectFor(doc.Path), doc.Kind, doc.Path);

    /// <summary>The project a file in this workspace belongs to: the nearest `kscript.json`
    /// on its directory's path. Manifests already read are kept, keyed on their text and on the
    /// text of every standard library the manifest read.</summary>
    internal ProjectConfig? ProjectFor(string? path)
    {
        if (path == null) return null;
        string? directory;
        // A path that cannot be made absolute yields no project instead of an exception.
        try { directory = Path.GetDirectoryName(Path.GetFullPath(path)); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        // Walks up one directory at a time. For `/a/b/c.kscript` it tries `/a/b/kscript.json`,
        // then `/a/kscript.json`, then `/kscript.json`, and stops at the first one that exists.
        for (; !string.IsNullOrEmpty(directory); directory = Path.GetDirectoryName(directory))
        {
            var manifest = Path.Combine(directory!, "kscript.json");
            if (!workspace.FileExists(manifest)) continue;
            string text;
            // An unreadable manifest ends the search with no project. Manifests further up are not
            // tried.
            try { text = workspace.ReadText(manifest); }
            catch (IOException) { return null; }
            // The cached config is reused only if the manifest text is identical and every
            // standard library it read is unchanged. Otherwise it is parsed again.
            if (projectConfigs.TryGetValue(manifest, out var cached) && cached.Text == text && StandardsUnchanged(cached.Standards)) return cached.Config;
            ProjectConfig? config = null;
            var standards = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                // The callback records the text of each file the parser reads, so that
                // StandardsUnchanged can later tell whether those files changed.
                config = ProjectConfig.Parse(text, manifest, workspace.FileExists, file => standards[file] = workspace.ReadText(file));
                foreach (var warning in config.Warnings) Log($"{manifest}: {warning}", LogLevel.Warning);
            }
            catch (ProjectConfigException error)
            {
                // Logged only when the error changes.
                if (!configErrors.TryGetValue(manifest, out var reported) || reported != error.Message)
                    Log($"{error.Message} Using the default lint settings until it is fixed.", LogLevel.Warning);
                configErrors[manifest] = error.Message;
                // Dropping the cached entry forces a re-parse on the next call. The file then
                // falls back to having no project.
                projectConfigs.Remove(manifest);
                return null;
            }
            configErrors.Remove(manifest);
            // A successful parse clears the remembered error, so the same error appearing again
            // later is logged anew.
            projectConfigs[manifest] = (text, config, standards);
            return config;
        }
        return null;
    }

    /// <summary>Whether every standard library a cached manifest read still reads as it did.</summary>
    private bool StandardsUnchanged(Dictionary<string, string> standards)
    {
        foreach (var (file, text) in standards)
        {
            try
            {
                if (!workspace.FileExists(file) || workspace.ReadText(file) != text) return false;
            }
            catch (IOException) { return false; }
        }
        return true;
    }

    /// <summary>
    /// Applies one LSP content change. With no range, the change is the whole new text. For
    /// example, "abc" with a range from offset 1 to 2 and text "X" gives "aXc". An end before the
    /// start removes nothing and inserts at the start.
    /// </summary>
    private static string ApplyChange(string text, JsonNode change)
    {
        var rangeNode = change["range"];
        var replacement = change["text"]!.GetValue<string>();
        if (rangeNode is null) return replacement; // full document sync
        var source = new SourceText(text);
        int start = Offset(source, rangeNode["start"]!), end = Offset(source, rangeNode["end"]!);
        return text[..start] + replacement + text[Math.Max(start, end)..];
    }

    /// <summary>
    /// Drops every cached analysis, then republishes at once.
    /// </summary>
    private void RefreshAll()
    {
        InvalidateAnalyses();
        PublishDiagnostics();
    }

    /// <summary>
    /// Only cached analyses are cleared. Each one is rebuilt the next time a request or
    /// PublishDiagnostics needs it.
    /// </summary>
    private void InvalidateAnalyses()
    {
        foreach (var document in workspace.Documents) document.Analysis = null;
    }

    /// <summary>
    /// Clearing the timer first keeps the main loop from publishing the same state a second time.
    /// Every open document is published with its version, and CheckWorkspace then rebuilds the
    /// background queue.
    /// </summary>
    private void PublishDiagnostics()
    {
        diagnosticsDelay = null;
        foreach (var document in workspace.Documents)
        {
            document.Analysis ??= Analyze(document);
            Publish(document.Uri, document.Analysis.Source, document.Analysis.Diagnostics, document.Version);
        }
        CheckWorkspace();
    }

    /// <summary>
    /// Each item replaces its ReplaceSpan with InsertText, or with its label when InsertText is
    /// missing. Snippets use format 2 and plain text uses 1. `isIncomplete` is false, so the client
    /// filters the list itself as the user types instead of asking again.
    /// </summary>
    private JsonNode? Completion(JsonNode? p)
    {
        var analysis = Analysis(p, out _);
        if (analysis is null) return null;
        var offset = Offset(analysis.Source, p!["position"]!);
        var items = new JsonArray();
        foreach (var item in service.GetCompletions(analysis, offset, p["context"]?["triggerCharacter"]?.GetValue<string>()))
        {
            var entry = new JsonObject
            {
                ["label"] = item.Label,
                ["kind"] = CompletionKindToLsp(item.Kind),
                ["textEdit"] = new JsonObject
                {
                    ["range"] = Range(analysis.Source, item.ReplaceSpan),
                    ["newText"] = item.InsertText ?? item.Label
                },
                ["insertTextFormat"] = item.IsSnippet ? 2 : 1
            };
            if (item.Detail != null) entry["detail"] = item.Detail;
            if (item.Documentation != null)
                entry["documentation"] = new JsonObject { ["kind"] = "markdown", ["value"] = item.Documentation };
            if (item.SortText != null) entry["sortText"] = item.SortText;
            if (item.FilterText != null) entry["filterText"] = item.FilterText;
            if (item.Deprecated) entry["tags"] = new JsonArray { 1 }; // CompletionItemTag.Deprecated
            // If an item both asks to suggest again and shows a signature, only the suggest
            // command is attached.
            if (item.SuggestAgain) entry["command"] = new JsonObject { ["title"] = "Suggest", ["command"] = "editor.action.triggerSuggest" };
            else if (item.ShowsSignature) entry["command"] = new JsonObject { ["title"] = "Show signature", ["command"] = "editor.action.triggerParameterHints" };
            if (item.Preselect) entry["preselect"] = true;
            if (item.AdditionalEdits != null)
                entry["additionalTextEdits"] = new JsonArray(item.AdditionalEdits.Select(e => (JsonNode)new JsonObject
                {
                    ["range"] = Range(analysis.Source, e.Span),
                    ["newText"] = e.NewText
                }).ToArray());
            items.Add(entry);
        }
        return new JsonObject { ["isIncomplete"] = false, ["items"] = items };
    }

    /// <summary>
    /// Returns null when the document is not open or there is nothing to show. The range tells the
    /// editor which text the hover covers.
    /// </summary>
    private JsonNode? Hover(JsonNode? p)
    {
        var analysis = Analysis(p, out _);
        var hover = analysis is null ? null : service.GetHover(analysis, Offset(analysis.Source, p!["position"]!));
        if (hover is null) return null;
        return new JsonObject
        {
            ["contents"] = new JsonObject { ["kind"] = "markdown", ["value"] = hover.Markdown },
            ["range"] = Range(analysis!.Source, hover.Span)
        };
    }

    /// <summary>
    /// Each parameter label is sent as start and end offsets into the signature label when its text
    /// can be found, and as a plain string otherwise. Searching begins just after the first `(` and
    /// moves past each match. For "f(x, y)", x gets [2,3] and y gets [5,6].
    /// </summary>
    private JsonNode? SignatureHelp(JsonNode? p)
    {
        var analysis = Analysis(p, out _);
        var help = analysis is null ? null : service.GetSignatureHelp(analysis, Offset(analysis.Source, p!["position"]!));
        if (help is null) return null;
        var signatures = new JsonArray();
        foreach (var candidate in help.Signatures)
        {
            var parameters = new JsonArray();
            // Walk the parameters in order so a repeated name highlights its own occurrence.
            int search = Math.Max(0, candidate.Label.IndexOf('(') + 1);
            string? lastName = null;
            int lastOffset = -1;
            for (int i = 0; i < candidate.Parameters.Count; i++)
            {
                var (name, parameterDocs) = candidate.Parameters[i];
                var visible = candidate.Highlights?[i] ?? name;

                // A parameter whose visible text equals the previous parameter's gets the same
                // offsets. A parameter that is not found gets a string label and leaves the search
                // point where it was.
                int at = visible == lastName ? lastOffset : candidate.Label.IndexOf(visible, search, StringComparison.Ordinal);
                JsonObject parameter = new() { ["label"] = at < 0 ? visible : new JsonArray(at, at + visible.Length) };
                if (at >= 0) search = at + visible.Length;
                lastName = visible; lastOffset = at;
                if (parameterDocs != null) parameter["documentation"] = parameterDocs;
                parameters.Add(parameter);
            }
            var node = new JsonObject { ["label"] = candidate.Label, ["parameters"] = parameters, ["activeParameter"] = help.ActiveParameter };
            if (candidate.Documentation != null)
                node["documentation"] = new JsonObject { ["kind"] = "markdown", ["value"] = candidate.Documentation };
            signatures.Add(node);
        }
        return new JsonObject { ["signatures"] = signatures, ["activeSignature"] = help.ActiveSignature, ["activeParameter"] = help.ActiveParameter };
    }

    /// <summary>
    /// Definitions in the same document are positioned with its analysis. Those in other files use
    /// their own line positions; see Location.
    /// </summary>
    private JsonNode? Definition(JsonNode? p)
    {
        var analysis = Analysis(p, out var doc);
        if (analysis is null) return null;
        var locations = new JsonArray();
        foreach (var location in service.GetDefinition(analysis, Offset(analysis.Source, p!["position"]!)))
            locations.Add(Location(doc!, analysis, location));
        return locations;
    }

    private JsonNode? References(JsonNode? p)
    {
        var analysis = Analysis(p, out var doc);
        if (analysis is null) return null;
        // The declaration is included unless the client explicitly says otherwise. The search
        // covers the whole project, not just this document.
        var includeDeclaration = p!["context"]?["includeDeclaration"]?.GetValue<bool>() ?? true;
        var locations = new JsonArray();
        foreach (var location in service.GetProjectReferences(analysis, Offset(analysis.Source, p["position"]!), includeDeclaration))
            locations.Add(Location(doc!, analysis, location));
        return locations;
    }

    /// <summary>Where a symbol is read or written within the one document, with writes told apart
    /// from plain reads.</summary>
    private JsonNode? Highlights(JsonNode? p)
    {
        var analysis = Analysis(p, out _);
        if (analysis is null) return null;
        var highlights = new JsonArray();
        // Asks for references including the declaration, so the symbol's own name is highlighted
        // too.
        foreach (var reference in service.GetReferences(analysis, Offset(analysis.Source, p!["position"]!), true))
            highlights.Add(new JsonObject { ["range"] = Range(analysis.Source, reference.Span), ["kind"] = reference.IsWrite ? 3 /* Write */ : 2 /* Read */ });
        return highlights;
    }

    /// <summary>The running server's version: the entry assembly's informational version, or its
    /// assembly version when it has none.</summary>
    internal static string ServerVersion()
    {
        var assembly = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(KScriptLanguageServer).Assembly;
        // Everything after `+` is the build's metadata and isn't part of the version.
        var informational = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString(3);
        var plus = informational?.IndexOf('+') ?? -1;
        return plus < 0 ? informational! : informational![..plus];
    }

    /// <summary>
    /// Returns the range of the name to be renamed, or null when nothing renameable is under the
    /// cursor.
    /// </summary>
    private JsonNode? PrepareRename(JsonNode? p)
    {
        var analysis = Analysis(p, out _);
        var span = analysis is null ? null : service.PrepareRename(analysis, Offset(analysis.Source, p!["position"]!));
        return span is null ? null : Range(analysis!.Source, span.Value);
    }

    /// <summary>
    /// A rename the service refuses is sent back as a RequestFailed error with the service's
    /// message. Otherwise the edits are grouped per file by RenameEdit.
    /// </summary>
    private JsonNode? Rename(JsonNode? p)
    {
        var analysis = Analysis(p, out var doc);
        if (analysis is null) return null;
        var result = service.Rename(analysis, Offset(analysis.Source, p!["position"]!), p["newName"]?.GetValue<string>());
        if (result.Error != null) throw new LspException(ErrorCodes.RequestFailed, result.Error); // RequestFailed — shown as-is
        return RenameEdit(doc!, analysis, result);
    }

    /// <summary>
    /// Folds are sent as whole lines only. Comment folds are marked so the editor can fold them on
    /// its own.
    /// </summary>
    private JsonNode? FoldingRanges(JsonNode? p)
    {
        var analysis = Analysis(p, out _);
        if (analysis is null) return null;
        var ranges = new JsonArray();
        foreach (var fold in service.GetFoldingRegions(analysis))
        {
            var node = new JsonObject { ["startLine"] = fold.StartLine, ["endLine"] = fold.EndLine };
            if (fold.IsComment) node["kind"] = "comment";
            ranges.Add(node);
        }
        return ranges;
    }

    /// <summary>
    /// Answers with an empty block list, never null, when the document is not open.
    /// </summary>
    private JsonNode? Blocks(JsonNode? p)
    {
        var analysis = Analysis(p, out _);
        var blocks = new JsonArray();
        if (analysis is not null)
            foreach (var block in service.GetBlocks(analysis))
                blocks.Add(new JsonObject { ["range"] = Range(analysis.Source, block.Span), ["label"] = block.Label });
        return new JsonObject { ["blocks"] = blocks };
    }

    /// <summary>
    /// Each lens command gets the document URI, then the start of its target when it has one, then
    /// the lens's own arguments. Debug lenses are left out for documents that have no file path.
    /// </summary>
    private JsonNode? CodeLenses(JsonNode? p)
    {
        var analysis = Analysis(p, out var doc);
        var lenses = new JsonArray();
        if (analysis is not null)
        {
            foreach (var lens in service.GetCodeLenses(analysis))
            {
                // Debugging needs a file on disk.
                if (lens.Command == "kscript.debug" && doc!.Path == null) continue;
                var arguments = new JsonArray(JsonValue.Create(doc!.Uri));
                if (lens.Target is { } target) arguments.Add(Range(analysis.Source, target)["start"]!.DeepClone());
                foreach (var argument in lens.Arguments) arguments.Add(JsonValue.Create(argument));
                lenses.Add(new JsonObject
                {
                    ["range"] = Range(analysis.Source, lens.Span),
                    ["command"] = new JsonObject { ["title"] = lens.Title, ["command"] = lens.Command, ["arguments"] = arguments }
                });
            }
        }
        return lenses;
    }

    /// <summary>The `kscript/manifestOptions` request: the attributes each declarable type may carry
    /// and the installed libraries providing each package, for a `kscript.json`; null for any other file.</summary>
    private JsonNode? ManifestOptions(JsonNode? parameters)
    {
        // Any file not named `kscript.json` (compared case-insensitively) gets null.
        var path = Workspace.UriToPath(parameters?["textDocument"]?["uri"]?.GetValue<string>());
        if (!string.Equals(Path.GetFileName(path), "kscript.json", StringComparison.OrdinalIgnoreCase)) return null;

        var types = new JsonObject();
        // Which attributes a member of each declarable type may carry.
        foreach (var type in Values.DeclarableTypes.Where(type => type is not ("any" or "fn")).OrderBy(type => type, StringComparer.Ordinal))
        {
            // Every attribute rule, plus the type's own options, with duplicates removed. Types
            // are sorted ordinally, `any` and `fn` are left out, and `password` is not offered
            // `one_of` or `not`.
            var rules = (type == "password"
                ? TypeRules.Attributes.Where(rule => rule is not ("one_of" or "not"))
                : TypeRules.Attributes)
                .Concat(SemanticTypes.OptionsOf(type)).Distinct().Select(rule => (JsonNode)rule).ToArray();
            types[type] = new JsonArray(rules);
        }
        var requiredPackages = new JsonObject();
        var project = ProjectFor(path);
        if (project?.Libraries.Count > 0)
        {
            // Installed libraries are looked for under the project's `lib` folder, resolved
            // against the site root. Each library's receipt lists the packages it provides.
            var lib = Path.GetFullPath(project.PathFor("lib"), project.SiteRoot);
            foreach (var dependency in project.Libraries.Values)
            {
                var receipt = Path.Combine(lib, dependency.Name, ".kscript-lib.json");
                foreach (var package in ReceiptPackages(receipt, dependency))
                {
                    // Packages the catalog does not know, and the core runtime, are skipped. Each
                    // library name is listed once per runtime package, even if several of its
                    // packages map to the same runtime name.
                    var runtimeName = service.Catalog.FindPackage(package);
                    if (runtimeName is null || runtimeName == "KScript.Core") continue;

                    if (requiredPackages[runtimeName] is not JsonArray names)
                        requiredPackages[runtimeName] = names = new JsonArray();
                    if (!names.Any(name => name!.GetValue<string>() == dependency.Name))
                        names.Add(dependency.Name);
                }
            }
        }
        return new JsonObject { ["types"] = types, ["requiredPackages"] = requiredPackages };
    }

    /// <summary>
    /// A receipt counts only if it is an object whose `commit` and `source` match the dependency
    /// and which has a `packages` array. Non-string entries are dropped. A missing, unreadable or
    /// invalid receipt gives no packages.
    /// </summary>
    private IEnumerable<string> ReceiptPackages(string path, LibraryDependency dependency)
    {
        try
        {
            var text = workspace.ReadText(path);
            if (text is null) return Array.Empty<string>();
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("commit", out var commit) || commit.ValueKind != JsonValueKind.String || commit.GetString() != dependency.Commit
                || !root.TryGetProperty("source", out var source) || source.ValueKind != JsonValueKind.String || source.GetString() != dependency.Source
                || !root.TryGetProperty("packages", out var values) || values.ValueKind != JsonValueKind.Array)
                return Array.Empty<string>();
            return values.EnumerateArray().Where(package => package.ValueKind == JsonValueKind.String)
                .Select(package => package.GetString()!).ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Analyzes a file from disk, outside any open-document cache. Gives null when the URI has no
    /// path or the file does not exist.
    /// </summary>
    private DocumentAnalysis? AnalyzeClosed(string uri)
    {
        var path = Workspace.UriToPath(uri);
        if (path is null || !workspace.FileExists(path)) return null;
        return Analyzer.AnalyzeFile(
            workspace.ReadText(path)!, path, workspace, service.Catalog);
    }

    private JsonNode? Tests(JsonNode? p)
    {
        // Tests can be listed for a file that is not open; it is then read and analyzed from disk
        // each time it is asked for.
        var analysis = Analysis(p, out _) ?? AnalyzeClosed(p?["textDocument"]?["uri"]?.GetValue<string>()!);
        return new JsonObject { ["tests"] = analysis is null ? new JsonArray() : TestsJson(analysis, service.GetTests(analysis)) };
    }

    /// <summary>
    /// Converts the test tree recursively, so groups carry their nested tests as `children`.
    /// </summary>
    private static JsonArray TestsJson(DocumentAnalysis analysis, List<TestItem> tests)
    {
        var array = new JsonArray();
        foreach (var test in tests)
        {
            array.Add(new JsonObject
            {
                ["name"] = test.Name,
                ["fullName"] = test.FullName,
                ["group"] = test.IsGroup,
                ["template"] = test.IsTemplate,
                ["range"] = Range(analysis.Source, test.Span),
                ["selectionRange"] = Range(analysis.Source, test.NameSpan),
                ["children"] = TestsJson(analysis, test.Children)
            });
        }
        return array;
    }

    private JsonNode? InlayHints(JsonNode? p)
    {
        var analysis = Analysis(p, out _);
        if (analysis is null) return null;
        // The editor only asks about the part of the text it is showing, and the request names it.
        TextSpan? visible = null;
        var range = p!["range"];
        if (range is not null) visible = TextSpan.FromBounds(Offset(analysis.Source, range["start"]!), Offset(analysis.Source, range["end"]!));
        var hints = new JsonArray();
        foreach (var hint in service.GetInlayHints(analysis, visible))
        {
            var item = new JsonObject
            {
                ["position"] = Position(analysis.Source.GetPosition(hint.Offset)),
                ["label"] = hint.Label,
                ["kind"] = 1, // Type
                ["paddingLeft"] = false
            };
            if (hint.Tooltip is not null) item["tooltip"] = new JsonObject { ["kind"] = "markdown", ["value"] = hint.Tooltip };
            hints.Add(item);
        }
        return hints;
    }

    /// <summary>
    /// Returns a hierarchy in which each item's children are converted recursively. Returns null
    /// when the document is not open.
    /// </summary>
    private JsonNode? DocumentSymbols(JsonNode? p)
    {
        var analysis = Analysis(p, out _);
        JsonArray Convert(IEnumerable<OutlineItem> items)
        {
            var result = new JsonArray();
            foreach (var item in items)
            {
                var node = new JsonObject
                {
                    ["name"] = item.Name,
                    ["kind"] = OutlineKindToLsp(item.Kind),
                    ["range"] = Range(analysis!.Source, item.Span),
                    ["selectionRange"] = Range(analysis.Source, item.SelectionSpan),
                    ["children"] = Convert(item.Children)
                };
                if (item.Detail != null) node["detail"] = item.Detail;
                result.Add(node);
            }
            return result;
        }

        return analysis is null ? null : Convert(service.GetOutline(analysis));
    }

    /// <summary>
    /// Workspace folder paths, set on `initialize` and updated when the folders change. Both
    /// WorkspaceSymbols and the background scan search only these folders.
    /// </summary>
    private readonly HashSet<string> folders = new(StringComparer.Ordinal);

    private void RememberFolders(JsonNode? p)
    {
        // The folder set is rebuilt, not merged. `workspaceFolders` takes precedence over
        // `rootUri`, and with neither the set stays empty.
        this.folders.Clear();
        // The workspace folders when the client sends them, else its root.
        if (p?["workspaceFolders"] is JsonArray folders) this.folders.UnionWith(FolderPaths(folders));
        else if (Workspace.UriToPath(p?["rootUri"]?.GetValue<string>()) is { } root) this.folders.Add(root);
    }

    /// <summary>The most results a `workspace/symbol` search returns.</summary>
    internal const int MaxWorkspaceSymbols = 200;
    /// <summary>The most files the background scan of the workspace checks.</summary>
    internal const int MaxWorkspaceFiles = 5000;

    private JsonNode? WorkspaceSymbols(JsonNode? p)
    {
        // A leading `@` or `$` is stripped so a search for `@name` or `$name` still matches the
        // bare name. An empty query matches every symbol, because IndexOf finds an empty string at
        // 0.
        var query = p?["query"]?.GetValue<string>()?.Trim().TrimStart('@', '$') ?? string.Empty;
        var result = new JsonArray();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Every `.kscript` under a workspace folder, and every open document.
        var files = folders.SelectMany(f => ProjectUsage.FilesUnder(f, workspace))
            .Concat(workspace.Documents.Where(d => d.Path != null).Select(d => d.Path!));
        foreach (var file in files)
        {
            var path = Path.GetFullPath(file);
            // Each file is handled once by its full path, even if it is both under a folder and
            // open. Only script documents are searched.
            if (!seen.Add(path) || Markup.MarkupParser.KindFromPath(path) != Markup.DocumentKind.Script) continue;
            var text = workspace.ReadText(path);
            // A cheap check on the whole file text skips files that cannot contain a match before
            // any analysis is run.
            if (text is null || text.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;

            // Each symbol's selection range is where its name is, which is all a workspace symbol needs.
            foreach (var (item, selection) in SymbolsOf(path, text))
            {
                if (item.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;
                result.Add(new JsonObject
                {
                    ["name"] = item.Name,
                    ["kind"] = OutlineKindToLsp(item.Kind), // the same LSP kinds the document outline uses
                    ["containerName"] = Path.GetFileName(path),
                    ["location"] = new JsonObject { ["uri"] = Workspace.PathToUri(path), ["range"] = selection!.DeepClone() }
                });
                // The search stops as soon as MaxWorkspaceSymbols results are collected, so later
                // files are not read.
                if (result.Count >= MaxWorkspaceSymbols) return result;
            }
        }
        return result;
    }

    /// <summary>`textDocument/formatting`, or with <paramref name="includeFences"/> the formatted text,
    /// its version and the embeddable blocks inside it.</summary>
    private JsonNode? Formatting(JsonNode? p, bool includeFences = false)
    {
        var doc = Document(p);
        if (doc is null) return null;
        var options = p?["options"];
        // A tab size or spaces flag of the wrong JSON type is treated as not given, so the
        // project's settings decide.
        var tabSize = options?["tabSize"] is JsonValue tabSizeValue && tabSizeValue.TryGetValue<int>(out var size) ? size : (int?)null;
        var insertSpaces = options?["insertSpaces"] is JsonValue spaces && spaces.TryGetValue<bool>(out var useSpaces) ? useSpaces : (bool?)null;
        var project = ProjectFor(doc.Path);

        // A project that turns formatting off, or excludes this file, gets nothing.
        if (project is not null && (!project.Format.Enabled || project.IsFormatExcluded(doc.Path)))
            return includeFences ? null : new JsonArray();
        var rules = DocumentRules.ForProject(project?.Directory, workspace);
        var formatOptions = FormatOptions.From(project, tabSize, insertSpaces, rules);
        // A document without a path is treated as code only when the editor says its language is
        // `kscript-code`.
        bool asCode = Markup.MarkupParser.IsCodePath(doc.Path) || (doc.Path == null && doc.LanguageId == "kscript-code");
        var result = Formatter.FormatDocument(doc.Text, doc.Path, doc.Kind, asCode, formatOptions, rules);
        if (!result.Succeeded)
        {
            // Formatting failures for Markdown documents are not logged. Either way, the document
            // is left unchanged.
            if (doc.Kind != Markup.DocumentKind.Markdown) Log($"{doc.Path ?? doc.Uri}: {result.Error}");
            return includeFences ? null : new JsonArray();
        }
        if (result.Warning != null) Log($"{doc.Path ?? doc.Uri}: {result.Warning}");

        if (includeFences)
        {
            var embedded = new JsonArray();
            if (asCode)
            {
                // For each embeddable block, `indent` is the run of tabs and spaces that follows
                // its content, and `length` counts the backticks at its start. A block opened with
                // three backticks has length 3.
                foreach (var block in CodeFormatter.EmbeddableFences(result.Text))
                {
                    // The block travels with the indentation after it and the length of its fence.
                    int first = block.ContentEnd;
                    while (result.Text[first] is '\t' or ' ') first++;
                    int lineStart = block.Start;
                    while (result.Text[lineStart] == '`') lineStart++;

                    embedded.Add(new JsonObject
                    {
                        ["language"] = block.Language ?? (block.TypeName == null ? "markdown" : "json"),
                        ["text"] = block.Value,
                        ["indent"] = result.Text[block.ContentEnd..first],
                        ["length"] = lineStart - block.Start,
                        ["start"] = block.ContentStart,
                        ["end"] = block.ContentEnd
                    });
                }
            }
            return new JsonObject { ["text"] = result.Text, ["version"] = doc.Version, ["fences"] = embedded };
        }
        // Sends at most one edit, covering only the rewritten stretch. An unchanged document gives
        // an empty list.
        var change = MinimalChange(doc.Text, result.Text);
        return change is null ? new JsonArray() : Edits(new SourceText(doc.Text), [change]);
    }

    /// <summary>The single text change that turns <paramref name="before"/> into <paramref name="after"/>:
    /// what was rewritten, with the text either side of it kept. Returning the whole document instead
    /// empties the file's entire undo history the first time it is saved.</summary>
    internal static TextChange? MinimalChange(string before, string after)
    {
        if (before == after) return null;
        // Trims the common prefix, then the common suffix. For "abcXdef" to "abcYYdef", start is 3
        // and end is 3, so the span [3,4) is replaced by "YY". The suffix loop stops at `limit -
        // start`, so the two never overlap: "aa" to "aaa" inserts "a" at 2.
        int start = 0, limit = Math.Min(before.Length, after.Length);
        while (start < limit && before[start] == after[start]) start++;
        // A change never falls inside a surrogate pair or a `\r\n`.
        while (start > 0 && (char.IsHighSurrogate(before[start - 1]) ||
               before[start - 1] == '\r' && start < before.Length && before[start] == '\n')) start--;
        int end = 0;
        while (end < limit - start && before[^(end + 1)] == after[^(end + 1)]) end++;
        // Backing off keeps both ends of the span off the middle of a surrogate pair or a CRLF
        // pair. This way neither half is edited alone.
        while (end > 0 && (char.IsLowSurrogate(before[^end]) ||
               before[^end] == '\n' && before.Length - end > 0 && before[^(end + 1)] == '\r')) end--;
        return new TextChange(TextSpan.FromBounds(start, before.Length - end), after.Substring(start, after.Length - end - start));
    }

    /// <summary>Folder paths out of a list of `WorkspaceFolder` values, in the editor's order.</summary>
    private static IEnumerable<string> FolderPaths(JsonNode? list) => list is not JsonArray array ? [] :
        array.Select(f => Workspace.UriToPath(f?["uri"]?.GetValue<string>())).Where(path => path != null)!;

    private JsonNode? DocumentLinks(JsonNode? p)
    {
        var analysis = Analysis(p, out var doc);
        if (analysis is null) return null;
        var links = new JsonArray();
        // File links come from the analysis and open their target file. Documentation links come
        // after them.
        foreach (var link in analysis.Links)
            links.Add(new JsonObject
            {
                ["range"] = Range(analysis.Source, link.Span),
                ["target"] = Workspace.PathToUri(link.TargetPath),
                ["tooltip"] = $"Open {link.Kind}"
            });
        // Documentation names become links of their own, opened in the editor.
        foreach (var docs in DocsLinks(analysis, p!["textDocument"]!["uri"]!.GetValue<string>())) links.Add(docs);
        return links;
    }

    /// <summary>
    /// Converts an LSP line and character into an offset in the text, using SourceText's own line
    /// mapping.
    /// </summary>
    private static int Offset(SourceText source, JsonNode position) =>
        source.GetOffset(position["line"]!.GetValue<int>(), position["character"]!.GetValue<int>());

    private static JsonObject Position(LinePosition p) => new() { ["line"] = p.Line, ["character"] = p.Character };

    private static JsonObject Range(SourceText source, TextSpan span) => new()
    {
        ["start"] = Position(source.GetPosition(span.Start)),
        ["end"] = Position(source.GetPosition(span.End))
    };

    private static JsonArray Edits(SourceText source, IEnumerable<TextChange> changes)
    {
        var edits = new JsonArray();
        foreach (var change in changes)
            edits.Add(new JsonObject { ["range"] = Range(source, change.Span), ["newText"] = change.NewText });
        return edits;
    }

    /// <summary>
    /// Locations without a path are in the requesting document and are positioned with its text.
    /// Others carry their own line positions, since their file's text is not at hand here.
    /// </summary>
    private static JsonObject Location(OpenDocument doc, DocumentAnalysis a, SourceLocation location)
    {
        if (location.Path is null)
            return new() { ["uri"] = doc.Uri, ["range"] = Range(a.Source, location.Span) };
        return new()
        {
            ["uri"] = Workspace.PathToUri(location.Path),
            ["range"] = new JsonObject
            {
                ["start"] = Position(location.Start),
                ["end"] = Position(location.End)
            }
        };
    }

    /// <summary>
    /// Maps outline kinds to LSP SymbolKind numbers. Every unlisted kind becomes Variable.
    /// </summary>
    internal static int OutlineKindToLsp(OutlineKind kind) => kind switch
    {
        OutlineKind.Function => 12,  // Function
        OutlineKind.Constant => 14,  // Constant
        OutlineKind.Module => 2,     // Module
        OutlineKind.Element => 8,    // Field
        _ => 13                       // Variable
    };

    /// <summary>
    /// Maps completion kinds to LSP CompletionItemKind numbers. Several KScript kinds share one LSP
    /// kind, and any unlisted kind shows as a snippet.
    /// </summary>
    internal static int CompletionKindToLsp(CompletionKind kind) => kind switch
    {
        CompletionKind.Attribute => 10,  // Property
        CompletionKind.Field => 5,       // Field
        CompletionKind.Value => 12,      // Value
        CompletionKind.Parameter => 6,   // Variable
        CompletionKind.Variable => 6,    // Variable
        CompletionKind.Constant => 21,   // Constant
        CompletionKind.Function => 3,    // Function
        CompletionKind.Command => 3,     // Function
        CompletionKind.Method => 2,      // Method
        CompletionKind.Element => 14,    // Keyword
        CompletionKind.Keyword => 14,    // Keyword
        CompletionKind.Module => 9,      // Module
        CompletionKind.File => 17,       // File
        CompletionKind.Folder => 19,     // Folder
        _ => 15                          // Snippet
    };

    // ----- outputs --------------------------------------

    /// <summary>Saving a document rebuilds the outputs of the project it belongs to. A failed
    /// rebuild never denies the save; it just shows in the output panel.</summary>
    private void RefreshOutputs(string? uri)
    {
        var path = uri is null ? null : Workspace.UriToPath(uri);
        // Markdown saves and URIs without a local path rebuild nothing.
        if (path is null || path.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) return;
        var dir = AgentDocs.FindRoot(path);
        // Builds outputs from the root that AgentDocs finds for the saved file. Each result is
        // described and logged on its own, at Error level only when it failed.
        foreach (var result in ProjectOutputs.Build(dir))
        {
            // Only a failure is logged as an error.
            foreach (var line in ProjectOutputs.Describe([result])) Log(line, result.Error is null ? LogLevel.Info : LogLevel.Error);
        }
    }

    // ----- documentation ---------

    private readonly EditorDocsSource? docs;

    /// <summary>The editor's command that shows documentation in a popup, from its initialize request.</summary>
    private string? docsPopupCommand;

    /// <summary>The message types of `window/logMessage`.</summary>
    private enum LogLevel { Error = 1, Warning = 2, Info = 3 }

    /// <summary>Writes to the editor's output channel for this server.</summary>
    private void Log(string message, LogLevel level = LogLevel.Error)
        => connection.SendNotification("window/logMessage", new JsonObject { ["type"] = (int)level, ["message"] = message });

    /// <summary>Links on every documented name in the document, running the editor's popup command
    /// with the name, the document and where the name is. None when the editor gave no such command.</summary>
    private IEnumerable<JsonNode> DocsLinks(DocumentAnalysis a, string uri)
    {
        if (docs is null) yield break;
        if (docsPopupCommand is null) yield break;
        foreach (var docsTarget in service.GetDocsTargets(a))
        {
            var span = Range(a.Source, docsTarget.Span);
            var arguments = new JsonArray(docsTarget.Name, uri, span["start"]!["line"]!.DeepClone(), span["start"]!["character"]!.DeepClone());
            yield return new JsonObject
            {
                ["range"] = span,
                ["target"] = $"command:{docsPopupCommand}?{Uri.EscapeDataString(arguments.ToJsonString())}",
                ["tooltip"] = $"Show the KScript docs for {docsTarget.Name}"
            };
        }
    }

    /// <summary>The documentation name at a position in one of the open documents, or null.</summary>
    private JsonNode? DocsAt(JsonNode? p)
    {
        var analysis = Analysis(p, out _);
        if (analysis is null || docs is null) return null;
        var target = service.GetDocsTarget(analysis, Offset(analysis.Source, p!["position"]!));
        return target is null ? null : new JsonObject { ["name"] = target.Name, ["range"] = Range(analysis.Source, target.Span) };
    }

    /// <summary>
    /// Reads a string parameter. A missing value, or one of another JSON type, gives null.
    /// </summary>
    private static string? Text(JsonNode? p, string name) => p?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    private JsonNode? DocsEntry(JsonNode? p) => docs?.Entry?.Invoke(Text(p, "name"), Text(p, "format"));
    /// <summary>
    /// The limit defaults to 30 when it is missing or not an integer. An empty array is returned
    /// when there is no search callback.
    /// </summary>
    private JsonNode? SearchDocs(JsonNode? p)
        => docs?.Search?.Invoke(Text(p, "query"),
            p?["limit"] is JsonValue limit && limit.TryGetValue<int>(out var n) ? n : 30)
        ?? new JsonArray();
    /// <summary>
    /// Without a run callback, the client gets an error object rather than an LSP error, so it can
    /// show the message inline.
    /// </summary>
    private JsonNode? RunExample(JsonNode? p)
        => docs?.Run?.Invoke(Text(p, "code"), Text(p, "format"), Text(p, "input"))
        ?? new JsonObject { ["error"] = "This kscript can't run examples in the editor." };
    private JsonNode? ConvertExample(JsonNode? p)
        => docs?.Convert?.Invoke(Text(p, "code"), Text(p, "to"))
        ?? new JsonObject { ["error"] = "This kscript can't convert examples in the editor." };

    private JsonNode? DocsAssets(JsonNode? p) => docs?.Assets?.Invoke();

    /// <summary>Whether the client applies file creations and renames in workspace edits.</summary>
    private bool fileOperations;

    private void RememberClientCapabilities(JsonNode? p)
    {
        var edit = p?["capabilities"]?["workspace"]?["workspaceEdit"];
        // File operations need both `documentChanges` support and both the `create` and `rename`
        // resource operations. A client that offers only one of them gets edits without
        // operations.
        var offered = edit?["resourceOperations"]?.AsArray().Select(o => o?.GetValue<string>()).ToHashSet() ?? [];
        fileOperations = edit?["documentChanges"]?.GetValue<bool>() == true
            && offered.Contains("create") && offered.Contains("rename");
        retriedWhenModified = p?["capabilities"]?["general"]?["staleRequestSupport"]?["retryOnContentModified"] is JsonArray methods
            ? methods.Select(m => m?.GetValue<string>()).Where(m => m is not null).ToHashSet(StringComparer.Ordinal)!
            : new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Asks to be told before files matching the glob, or any folder, are renamed. That gives
    /// WillRenameFiles the chance to update other files' references first.
    /// </summary>
    private static JsonObject FileOperationFilters() => new()
    {
        ["willRename"] = new JsonObject
        {
            ["filters"] = new JsonArray(
                new JsonObject { ["pattern"] = new JsonObject { ["glob"] = "**/*.{kscript,ks.xml,html,md}", ["matches"] = "file" } },
                // A folder being moved has to be asked about too.
                new JsonObject { ["pattern"] = new JsonObject { ["glob"] = "**", ["matches"] = "folder" } })
        }
    };

    /// <summary>The text of a workspace file a pair edit has to reach into but the editor doesn't have
    /// open — read fresh, because a stale copy would be spliced back over what the save wrote.</summary>
    private SourceText? TextOf(string path) => workspace.ReadText(path) is { } text ? new SourceText(text) : null;

    /// <summary>The edits and file operations a client is given as <c>documentChanges</c>. A fix
    /// that touches other files needs a client that applies file operations; any other gets
    /// <c>null</c>.</summary>
    private JsonObject? WorkspaceEdit(OpenDocument doc, SourceText source, QuickFix fix)
    {
        if (fix.Files.Count == 0) return new JsonObject { ["changes"] = new JsonObject { [doc.Uri] = Edits(source, fix.Changes) } };
        if (!fileOperations) return null;

        var operations = new JsonArray();
        // Moves are filed after every edit.
        var moves = new JsonArray();
        foreach (var file in fix.Files)
        {
            var uri = Workspace.PathToUri(file.Path);
            switch (file.Kind)
            {
                case FileChangeKind.Create:
                    operations.Add(new JsonObject
                    {
                        ["kind"] = "create",
                        ["uri"] = uri,
                        ["options"] = new JsonObject { ["ignoreIfExists"] = true }
                    });
                    operations.Add(DocumentEdit(uri, new JsonArray
                    {
                        new JsonObject
                        {
                            ["range"] = new JsonObject { ["start"] = Position(new(0, 0)), ["end"] = Position(new(0, 0)) },
                            ["newText"] = file.Contents!
                        }
                    }));
                    break;
                case FileChangeKind.Edit:
                    // An edited file that can't be read is left out, and the rest of the fix is
                    // still sent.
                    var other = TextOf(file.Path);
                    if (other != null) operations.Add(DocumentEdit(uri, Edits(other, file.Changes)));
                    break;
                case FileChangeKind.Rename:
                    moves.Add(new JsonObject { ["kind"] = "rename", ["oldUri"] = uri, ["newUri"] = Workspace.PathToUri(file.NewPath!) });
                    break;
            }
        }
        if (fix.Changes.Count > 0) operations.Add(DocumentEdit(doc.Uri, Edits(source, fix.Changes)));
        // Appends the queued renames after every edit, so no edit is aimed at a URI that has
        // already been moved.
        foreach (var move in moves.ToList())
        {
            moves.Remove(move);
            operations.Add(move);
        }

        return new JsonObject { ["documentChanges"] = operations };
    }

    // `version: null`: the edits apply to whichever version the client has.
    private static JsonObject DocumentEdit(string uri, JsonArray edits) => new()
    {
        ["textDocument"] = new JsonObject { ["uri"] = uri, ["version"] = null },
        ["edits"] = edits
    };

    // ----- rename --------------------------------------

    private JsonObject RenameEdit(OpenDocument doc, DocumentAnalysis a, RenameResult result)
    {
        var newName = result.NewName;
        var byFile = new Dictionary<string, JsonArray>(StringComparer.Ordinal)
        {
            [doc.Uri] = Edits(a.Source, result.Changes)
        };
        JsonArray For(string path)
        {
            var uri = Workspace.PathToUri(path);
            return byFile.TryGetValue(uri, out var edits) ? edits : byFile[uri] = new();
        }
        // Occurrences in other files, replaced by the new name.
        foreach (var location in result.OtherFiles)
            For(location.Path!).Add(new JsonObject { ["range"] = new JsonObject { ["start"] = Position(location.Start), ["end"] = Position(location.End) }, ["newText"] = newName ?? string.Empty });
        // Other changes in other files, positioned against each file's current text.
        foreach (var group in result.OtherFileChanges.GroupBy(c => c.Path))
            if (TextOf(group.Key) is { } other)
                foreach (var edit in Edits(other, group.Select(c => c.Change)))
                    For(group.Key).Add(edit.DeepClone());
        // File renames follow the edits, when the client applies them.
        return result.FileRenames.Count == 0 || !fileOperations
            ? new JsonObject { ["changes"] = new JsonObject(byFile.Select(e => new KeyValuePair<string, JsonNode?>(e.Key, e.Value))) }
            : new JsonObject
            {
                ["documentChanges"] = new JsonArray(byFile.Select(e => (JsonNode)DocumentEdit(e.Key, e.Value))
                    .Concat(result.FileRenames.Select(file => (JsonNode)new JsonObject { ["kind"] = "rename", ["oldUri"] = Workspace.PathToUri(file.Item1), ["newUri"] = Workspace.PathToUri(file.Item2) })).ToArray())
            };
    }

    /// <summary>The edits other files need before the client renames files, or null when there are none.</summary>
    private JsonNode? WillRenameFiles(JsonNode? p)
    {
        var renamed = new List<(string OldPath, string NewPath)>();
        foreach (var file in p?["files"]?.AsArray() ?? [])
        {
            var oldPath = Workspace.UriToPath(file?["oldUri"]?.GetValue<string>());
            var newPath = Workspace.UriToPath(file?["newUri"]?.GetValue<string>());
            if (oldPath is not null && newPath is not null) renamed.Add((oldPath, newPath));
        }
        var byFile = new JsonObject();
        foreach (var file in service.RenameFileEdits(renamed).GroupBy(c => c.Item1))
            if (TextOf(file.Key) is { } source)
                byFile[Workspace.PathToUri(file.Key)] = Edits(source, file.Select(c => c.Item2));
        return byFile.Count == 0 ? null : new JsonObject { ["changes"] = byFile };
    }

    /// <summary>
    /// Quick fixes are marked preferred when their diagnostic has exactly one fix. Fixes that need
    /// file operations the client can't apply are left out. Refactors that move code are labelled
    /// `refactor.move` and the rest `refactor.rewrite`.
    /// </summary>
    private JsonNode? CodeActions(JsonNode? p)
    {
        var doc = Document(p);
        var analysis = Analysis(p, out _);
        if (doc is null || analysis is null) return null;
        var range = TextSpan.FromBounds(Offset(analysis.Source, p!["range"]!["start"]!), Offset(analysis.Source, p["range"]!["end"]!));

        var actions = new JsonArray();
        // Quick fixes for the diagnostics the range touches.
        foreach (var (diagnostic, fix) in service.GetQuickFixes(analysis, range))
        {
            var workspaceEdit = WorkspaceEdit(doc, analysis.Source, fix);
            if (workspaceEdit is null) continue;
            actions.Add(new JsonObject
            {
                ["title"] = fix.Title,
                ["kind"] = "quickfix",
                ["isPreferred"] = diagnostic.Fixes.Count == 1,
                ["diagnostics"] = new JsonArray(DiagnosticJson(analysis.Source, diagnostic)),
                ["edit"] = workspaceEdit
            });
        }
        foreach (var fix in service.GetCodeActions(analysis, range))
        {
            var workspaceEdit = WorkspaceEdit(doc, analysis.Source, fix);
            if (workspaceEdit is null) continue;
            actions.Add(new JsonObject { ["title"] = fix.Title, ["kind"] = fix.Moves != null ? "refactor.move" : "refactor.rewrite", ["edit"] = workspaceEdit });
        }
        return actions;
    }

    /// <summary>A diagnostic as LSP sends it, with a help link for a built-in code and the
    /// `Unnecessary` tag where it applies.</summary>
    private static JsonObject DiagnosticJson(SourceText source, Diagnostic d)
    {
        var diagnostic = new JsonObject
        {
            ["range"] = Range(source, d.Span),
            ["severity"] = (int)d.Severity,
            ["code"] = d.Code,
            ["source"] = "kscript",
            ["message"] = d.Message
        };
        if (KScript.Syntax.DiagnosticCodes.IsBuiltIn(d.Code))
            diagnostic["codeDescription"] = new JsonObject { ["href"] = KScript.Syntax.DiagnosticCodes.HelpUrl(d.Code) };
        if (KScript.Syntax.DiagnosticCodes.IsUnnecessary(d.Code))
            diagnostic["tags"] = new JsonArray { 1 /* DiagnosticTag.Unnecessary */ };
        return diagnostic;
    }

    /// <summary>
    /// Encodes tokens as LSP relative quintuples: line delta, start (relative only on the same
    /// line), length, type and modifiers. A token at 2:4 after one at 2:1 gives [0,3,len,...], and
    /// the next one at 5:2 gives [3,2,len,...].
    /// </summary>
    private JsonNode? SemanticTokens(JsonNode? p)
    {
        var analysis = Analysis(p, out _);
        if (analysis is null) return null;
        var data = new JsonArray();
        int previousLine = 0, previousCharacter = 0;
        foreach (var token in service.GetSemanticTokens(analysis))
        {
            // A token spanning lines is sent one line at a time, relative to the one before.
            for (int start = token.Span.Start; start < token.Span.End;)
            {
                var position = analysis.Source.GetPosition(start);
                // A token is cut at each line start. Line breaks are trimmed from each piece, and
                // empty pieces are skipped, so deltas always count from the last token actually
                // sent.
                int end = Math.Min(token.Span.End, analysis.Source.GetOffset(position.Line + 1, 0));
                var text = analysis.Source.Text.Substring(start, end - start).TrimEnd('\r', '\n');
                if (text.Length > 0)
                {
                    data.Add(position.Line - previousLine);
                    data.Add(position.Line == previousLine ? position.Character - previousCharacter : position.Character);
                    data.Add(text.Length);
                    data.Add((int)token.Type);
                    data.Add((int)token.Modifiers);
                    previousLine = position.Line;
                    previousCharacter = position.Character;
                }
                start = end;
            }
        }
        return new JsonObject { ["data"] = data };
    }


    // ----- client publication -------------------------------------------

    private void CheckWorkspace()
    {
        toCheck.Clear();
        checker.Refresh();
        var published = new HashSet<string>(StringComparer.Ordinal);
        if (workspaceProblems)
        {
            var seenDirs = new HashSet<string>(StringComparer.Ordinal);
            // Every project in each workspace folder; the manifest's own errors are published on it,
            // and the project's files that aren't open are queued for the background scan.
            foreach (var dir in folders.OrderBy(f => f, StringComparer.Ordinal).SelectMany(f => ProjectChecker.ProjectsIn(f, workspace)).Distinct())
            {
                var config = ProjectFor(Path.Combine(dir, "kscript.json"));
                if (config?.FilePath is { } configPath)
                {
                    var uri = Workspace.PathToUri(configPath);
                    published.Add(uri);
                    PublishSettingsErrors(uri, config);
                }
                foreach (var path in ProjectChecker.FilesIn(dir, subdirectory => ProjectFor(Path.Combine(subdirectory, "kscript.json")), workspace).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var filePath = Path.GetFullPath(path);
                    // `seenDirs` holds full file paths. Once MaxWorkspaceFiles of them are
                    // recorded, further files are neither published nor queued, and a file found
                    // twice is counted once.
                    if (seenDirs.Count >= MaxWorkspaceFiles || !seenDirs.Add(filePath)) continue;
                    published.Add(Workspace.PathToUri(filePath));
                    if (!workspace.IsOpen(filePath)) toCheck.Enqueue(filePath);
                }
            }
        }

        // Anything published before that is no longer checked (deleted, closed, project left behind) is
        // cleared, so a stale problem never outlives the thing it was about.
        var open = new HashSet<string>(workspace.Documents.Select(d => d.Uri), StringComparer.Ordinal);
        // Iterates over a copy, because clearing an entry removes it from `published`. Open
        // documents keep their diagnostics, since their own publication decides them.
        foreach (var uri in this.published.Keys.ToList())
        {
            if (open.Contains(uri) || published.Contains(uri)) continue;
            var path = Workspace.UriToPath(uri);
            if (path is not null && workspace.IsOpen(path)) continue; // the open document's own publication decides
            this.published.Remove(uri);
            connection.SendNotification("textDocument/publishDiagnostics", new JsonObject
            {
                ["uri"] = uri,
                ["diagnostics"] = new JsonArray()
            });
        }
        // With nothing queued, no CheckNextFile will run to save the checker, so it is saved here.
        if (toCheck.Count == 0) checker.Save(); // nothing deferred touched a project; keep its file current
    }

    private void CheckNextFile()
    {
        // Checks one queued file. Open files are skipped and unreadable ones are dropped. The
        // `finally` saves the checker once the queue empties, even when the check throws; the main
        // loop then logs the error.
        var path = toCheck.Dequeue();
        try
        {
            if (workspace.IsOpen(path)) return; // reported from its document while open
            var text = workspace.ReadText(path);
            if (text is null) return;
            var problems = checker.Problems(path, text, ProjectFor(path));
            Publish(Workspace.PathToUri(path), new SourceText(text), problems, null);
        }
        finally
        {
            // The scan has finished.
            if (toCheck.Count == 0) checker.Save();
        }
    }

    /// <summary>
    /// Versioned publications from open documents are always sent. Unversioned ones are compared as
    /// JSON text with the last publication for the URI, and skipped when identical.
    /// </summary>
    private void Publish(string uri, SourceText source, IEnumerable<Diagnostic> found, int? version)
    {
        var diagnostics = new JsonArray();
        foreach (var diagnostic in found) diagnostics.Add(DiagnosticJson(source, diagnostic));
        // An unversioned publication (the background scan's) is skipped when nothing in it has changed.
        var always = diagnostics.ToJsonString();
        if (version == null && published.TryGetValue(uri, out var previous) && previous == always) return;
        published[uri] = always;
        var payload = new JsonObject { ["uri"] = uri };
        if (version.HasValue) payload["version"] = version.Value;
        payload["diagnostics"] = diagnostics;
        connection.SendNotification("textDocument/publishDiagnostics", payload);
    }

    /// <summary>
    /// Each manifest error is placed at 0:0 with Error severity. A URI never published counts as
    /// having had an empty list, so a manifest without errors sends nothing.
    /// </summary>
    private void PublishSettingsErrors(string uri, ProjectConfig config)
    {
        var diagnostics = new JsonArray();
        foreach (var error in config.Errors)
            diagnostics.Add(new JsonObject
            {
                ["range"] = new JsonObject { ["start"] = new JsonObject { ["line"] = 0, ["character"] = 0 }, ["end"] = new JsonObject { ["line"] = 0, ["character"] = 0 } },
                ["severity"] = 1,
                ["source"] = "kscript",
                ["message"] = error
            });
        var always = diagnostics.ToJsonString();
        var previous = published.TryGetValue(uri, out var p) ? p : "[]";
        if (previous == always) return;
        published[uri] = always;
        connection.SendNotification("textDocument/publishDiagnostics", new JsonObject
        {
            ["uri"] = uri,
            ["diagnostics"] = diagnostics
        });
    }

    /// <summary>Files the background scan still has to check.</summary>
    private readonly Queue<string> toCheck = new();
    /// <summary>
    /// Keyed on the manifest path. Each entry holds the manifest text, the parsed config and the
    /// standard library texts it read, as checked by ProjectFor.
    /// </summary>
    private readonly Dictionary<string, (string Text, ProjectConfig Config, Dictionary<string, string> Standards)> projectConfigs = new(StringComparer.Ordinal);
    /// <summary>
    /// The last error message logged for each manifest path, so the same error is not logged again.
    /// </summary>
    private readonly Dictionary<string, string> configErrors = new(StringComparer.Ordinal);
    /// <summary>
    /// The last diagnostics sent for each URI, kept as JSON text. It is used both to skip repeats
    /// and to find URIs whose diagnostics must be cleared.
    /// </summary>
    private readonly Dictionary<string, string> published = new(StringComparer.Ordinal);
    private readonly ProjectChecker checker;
    private bool workspaceProblems = true;
    /// <summary>
    /// Workspace symbols per file path. An entry is reused while the file text is unchanged, and
    /// the cache is emptied when the workspace folders change.
    /// </summary>
    private readonly Dictionary<string, (string Text, List<(OutlineItem Item, JsonObject Selection)> Items)> symbolCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Analyzes the file without opening it. Only functions and constants are kept, each paired
    /// with the LSP range of its name.
    /// </summary>
    private List<(OutlineItem Item, JsonObject Selection)> SymbolsOf(string path, string text)
    {
        if (symbolCache.TryGetValue(path, out var cached) && cached.Text == text) return cached.Items;
        var analysis = Analyzer.AnalyzeFile(text, path, workspace, service.Catalog);
        // Only functions and constants are searchable as workspace symbols.
        var items = service.GetOutline(analysis)
            .Where(i => i.Kind is OutlineKind.Function or OutlineKind.Constant)
            .Select(i => (i, Range(analysis.Source, i.SelectionSpan)))
            .ToList();
        symbolCache[path] = (text, items);
        return items;
    }

    /// <summary>
    /// An inbox entry, in one of three forms: a parsed message, malformed JSON (Invalid), or the
    /// null marker that ends input.
    /// </summary>
    private sealed record Incoming(JsonObject? Message, bool Invalid);

    /// <summary>
    /// Carries an LSP error code out of a handler. RunAsync sends it as the request's error, or
    /// drops it for a notification.
    /// </summary>
    private sealed class LspException : Exception
    {
        public LspException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }
}

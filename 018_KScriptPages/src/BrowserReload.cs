/*
 * Serves a small reload script and a server-sent event stream, and adds that script to HTML pages,
 * so open pages learn when project files change. A FileSystemWatcher passes file events through a
 * path filter into a one-shot timer. When the timer fires after a quiet spell, the revision
 * counter rises and the shared TaskCompletionSource is completed and replaced. Each event-stream
 * connection writes the current revision, then awaits that task or a 15-second timeout, and loops.
 * The revision, the task and the disposed flag are read and written under one lock.
 */
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace KScript.Pages;

/// <summary>
/// Watches the project's files and tells open pages, through a server-sent event stream,
/// when one of them has changed so they can reload.
/// </summary>
internal sealed class BrowserReload : IDisposable
{
  /// <summary>The event stream the pages listen on.</summary>
  internal const string EventsPath = "/_kscript/reload";

  internal const string ScriptPath = "/_kscript/reload.js";

  /// <summary>
  /// Read once from the assembly's embedded resource on the first request for the script, then kept
  /// for the life of the process.
  /// </summary>
  private static readonly Lazy<string> Script = new(() =>
  {
    using var stream = typeof(BrowserReload).Assembly.GetManifestResourceStream("KScript.Pages.browser-reload.js")!;
    using var reader = new StreamReader(stream);
    return reader.ReadToEnd();
  });

  private static readonly HashSet<string> SourceExtensions = new(StringComparer.OrdinalIgnoreCase)
  {
    ".kscript", ".xml", ".html", ".htm", ".md",
    ".css", ".js", ".mjs", ".json", ".yaml", ".yml", ".svg",
    ".png", ".gif", ".jpeg", ".jpg", ".ico", ".webp", ".avif", ".woff", ".woff2", ".ttf",
  };

  /// <summary>Folders the build and the dependencies write into.</summary>
  private static readonly HashSet<string> GeneratedFolders = new(StringComparer.OrdinalIgnoreCase)
  {
    "bin", "obj", "node_modules",
  };

  private readonly string root;
  private readonly FileSystemWatcher watcher;
  private readonly Timer debounce;
  private long revision;
  private TaskCompletionSource change = NewChange();
  private bool disposed;
  private readonly object gate = new();
  /// <summary>Distinguishes one server process from the one that came before after a restart.</summary>
  private readonly string instance = Guid.NewGuid().ToString("N");

  internal BrowserReload(string root)
  {
    this.root = Path.GetFullPath(root);
    debounce = new Timer(_ => Advance());
    watcher = new FileSystemWatcher(this.root)
    {
      IncludeSubdirectories = true,
      NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
    };
    watcher.Changed += (_, e) => OnFile(e.FullPath);
    watcher.Created += (_, e) => OnFile(e.FullPath);
    watcher.Deleted += (_, e) => OnFile(e.FullPath);
    // A rename is checked under both names, so moving a file into or out of a skipped folder or
    // extension still reloads when either name qualifies.
    watcher.Renamed += (_, e) =>
    {
      OnFile(e.OldFullPath);
      OnFile(e.FullPath);
    };
    // An error from the watcher can mean its buffer overflowed and events were dropped, so a
    // reload is scheduled anyway.
    watcher.Error += (_, _) => Schedule();
    watcher.EnableRaisingEvents = true;
  }

  private void OnFile(string path)
  {
    // Any path segment that starts with a dot, or is bin, obj or node_modules, drops the event.
    // For example, src/.cache/a.css and obj/x.json never reload.
    var parts = Path.GetRelativePath(root, path).Replace('\\', '/').Split('/');
    foreach (var part in parts)
      if (part.StartsWith('.') || GeneratedFolders.Contains(part))
        return;
    var name = parts[^1];
    if (name.Equals("AGENTS.md", StringComparison.OrdinalIgnoreCase)
      || name.Equals("CLAUDE.md", StringComparison.OrdinalIgnoreCase))
      return;
    if (SourceExtensions.Contains(Path.GetExtension(name)))
      Schedule();
  }

  private void Schedule()
  {
    // Each call restarts the 150 ms one-shot countdown, so a burst of saves fires Advance once,
    // 150 ms after the last of them.
    lock (gate)
      if (!disposed)
        debounce.Change(150, Timeout.Infinite);
  }

  /// <summary>
  /// Continuations run asynchronously, so completing the task in Advance doesn't run the waiting
  /// connections' loops inline while the lock is held.
  /// </summary>
  private static TaskCompletionSource NewChange() =>
    new(TaskCreationOptions.RunContinuationsAsynchronously);

  /// <summary>Wakes every connection waiting since the last change and opens a new wait.</summary>
  private void Advance()
  {
    lock (gate)
    {
      if (disposed)
        return;
      revision++;
      change.TrySetResult();
      change = NewChange();
    }
  }

  /// <summary>
  /// Reads the revision and the wait task together, so a connection can't pair an old revision with
  /// a newer task.
  /// </summary>
  private (string Revision, Task Change) Snapshot()
  {
    lock (gate)
      return ($"{instance}-{revision}", change.Task);
  }

  internal string Revision => Snapshot().Revision;

  internal async Task<bool> TryHandleAsync(HttpContext http, CancellationToken stopping)
  {
    if (!HttpMethods.IsGet(http.Request.Method))
      return false;
    if (http.Request.Path == ScriptPath)
    {
      http.Response.ContentType = "text/javascript; charset=utf-8";
      http.Response.Headers.CacheControl = "no-store";
      await http.Response.WriteAsync(Script.Value, http.RequestAborted);
      return true;
    }
    if (http.Request.Path != EventsPath)
      return false;

    http.Response.ContentType = "text/event-stream";
    http.Response.Headers.CacheControl = "no-store";
    http.Response.Headers["X-Accel-Buffering"] = "no";
    using var stop = CancellationTokenSource.CreateLinkedTokenSource(stopping, http.RequestAborted);
    try
    {
      while (!stop.IsCancellationRequested)
      {
        // The task is taken before the write, so a change that lands during the write has already
        // completed it, and the loop goes round at once instead of missing that change.
        var (current, next) = Snapshot();
        await http.Response.WriteAsync($"data: {current}\n\n", stop.Token);
        await http.Response.Body.FlushAsync(stop.Token);
        // After 15 seconds without a change, the same revision is sent again and the connection
        // stays in use.
        try { await next.WaitAsync(TimeSpan.FromSeconds(15), stop.Token); }
        catch (TimeoutException) { }
      }
    }
    catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    return true;
  }

  /// <summary>Adds the reload script to a full HTML page sent in answer to a GET request.</summary>
  internal static void Inject(PageResult result, HttpRequest request, string revision)
  {
    // Only HTML text bodies with a 2xx, 4xx or 5xx status are changed. Files, byte bodies, empty
    // bodies, 1xx, 3xx, 204 and 205 are left alone, and so are responses that carry
    // Content-Encoding or Content-Disposition.
    if (
      !HttpMethods.IsGet(request.Method)
      || result.FilePath is not null
      || result.BodyBytes is not null
      || result.Body.Length == 0
      || result.Status < StatusCodes.Status200OK
      || result.Status is >= StatusCodes.Status300MultipleChoices and < StatusCodes.Status400BadRequest
      || result.Status is StatusCodes.Status204NoContent or StatusCodes.Status205ResetContent
      || !string.Equals(result.ContentType?.Split(';')[0].Trim(), "text/html", StringComparison.OrdinalIgnoreCase)
      || result.Headers.ContainsKey("Content-Encoding")
      || result.Headers.ContainsKey("Content-Disposition")
    )
      return;
    var snippet = $"<script src=\"{ScriptPath}\" data-revision=\"{revision}\" defer></script>";
    // The tag goes before the last </body>, matched without regard to case. A page without one
    // gets the tag appended at the end.
    int body = result.Body.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
    result.Body = body < 0 ? result.Body + snippet : result.Body.Insert(body, snippet);
    result.Headers.Remove("Content-Length");
    result.Headers.Remove("ETag");
    result.Headers["Cache-Control"] = "no-store";
  }

  public void Dispose()
  {
    // The flag is set under the lock first, so a pending Schedule or Advance returns without
    // touching the timer that is being disposed.
    lock (gate)
      disposed = true;
    watcher.Dispose();
    debounce.Dispose();
  }
}

using KScript.Runtime;
using KScript.Syntax;
using Microsoft.AspNetCore.Http;

namespace KScript.Pages;

/// <summary>
/// What a live action sends before it finishes (@stream_live): the updates for its live-stream targets, bound to
/// the request it runs for, and sent with the answer in the X-KScript-Stream header. The request's abort token
/// reaches the scripts through it, so an action stops when its browser goes away.
/// </summary>
public sealed class LiveActionStream : IAsyncDisposable
{
    private const string Key = "__kscriptLiveStream";
    private readonly HttpContext http;
    private readonly List<Dictionary<string, object?>> updates = new();

    private LiveActionStream(HttpContext http) => this.http = http;

    /// <summary>The stream of one served request; the request's values are bound to it when they are read.</summary>
    public static Task<LiveActionStream> BindAsync(HttpContext http)
    {
        var stream = new LiveActionStream(http);
        http.Items[Key] = stream;
        return Task.FromResult(stream);
    }

    /// <summary>Tie a request's values to the stream of the request they were read from.</summary>
    public static void Bind(HttpRequest request, Dictionary<string, object?> values)
    {
        if (request.HttpContext.Items.TryGetValue(Key, out var stream)) values[Key] = stream;
    }

    /// <summary>The token cancelled when the browser of this request goes away; none outside a served request.</summary>
    public static CancellationToken Cancellation(Dictionary<string, object?> request) =>
        request.GetValueOrDefault(Key) is LiveActionStream stream ? stream.http.RequestAborted : CancellationToken.None;

    /// <summary>Queue an update of a live-stream target: its text (or trusted HTML), appended or in place of what it holds.</summary>
    public static void Emit(Dictionary<string, object?> request, string target, string content, string mode, bool html)
    {
        if (request.GetValueOrDefault(Key) is not LiveActionStream stream)
            throw new KScriptException((Wording)"A live stream only works while kscript serve answers a live action.", "Context");
        lock (stream.updates)
            stream.updates.Add(new() { ["target"] = target, ["content"] = html ? content : Values.HtmlEscape(content), ["mode"] = mode });
    }

    /// <summary>Before the answer is written: the queued updates go with it, when it is a success.</summary>
    public Task CompleteAsync(int status, RequestDeadline? deadline)
    {
        lock (updates)
            if (updates.Count > 0 && status < 400 && !http.Response.HasStarted)
                http.Response.Headers["X-KScript-Stream"] = Uri.EscapeDataString(Values.ToJson(updates.ToList<object?>()));
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        http.Items.Remove(Key);
        return ValueTask.CompletedTask;
    }
}

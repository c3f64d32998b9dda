namespace KScript.Runtime;

/// <summary>
/// How long the request being answered may take. It's made where the request is answered, rather than read from a
/// setting in the global environment, which anyone's script can change while another request is passing through.
/// </summary>
public sealed class RequestDeadline : IDisposable
{
    readonly CancellationTokenSource source;

    RequestDeadline(TimeSpan limit, CancellationToken aborted)
    {
        Limit = limit;
        // Linked, so the client going away also cancels the token.
        source = CancellationTokenSource.CreateLinkedTokenSource(aborted);
        // The timer starts when the deadline is made, not when work starts waiting.
        source.CancelAfter(limit);
    }

    public TimeSpan Limit { get; }

    /// <summary>The cancellation token that's also cancelled when the client goes away, which runtime work waits on.</summary>
    public CancellationToken Token => source.Token;

    /// <summary>Whether the request ran out of its time, as opposed to the client going away.</summary>
    public bool Expired { get; private set; }

    public static RequestDeadline? Current => current.Value;

    /// <summary>The deadline started for a request: none when no positive limit is given.</summary>
    public static RequestDeadline? Start(TimeSpan? limit, CancellationToken aborted)
    {
        if (limit is not {} duration || duration <= TimeSpan.Zero) return null;

        var deadline = new RequestDeadline(duration, aborted);
        // If the client had already gone away, cancelling runs this callback at once and Expired
        // stays false.
        deadline.source.Token.Register(() => deadline.Expired = !aborted.IsCancellationRequested);
        // Start isn't async, so the value stays set in the caller's context and flows to the work
        // it starts after this.
        current.Value = deadline;
        return deadline;
    }

    /// <summary>The token to wait on: the request's deadline where it has one, so it reaches whoever started the work.</summary>
    public static CancellationToken TokenOr(CancellationToken fallback) => current.Value?.Token ?? fallback;

    public void Dispose()
    {
        // A later step must not inherit this deadline, and disposing frees its timer.
        if (current.Value == this) current.Value = null;
        source.Dispose();
    }

    /// <summary>
    /// A limit of 2.5 seconds reads "2.5"; one of 30 reads "30".
    /// </summary>
    public string Message => $"The request took longer than {Limit.TotalSeconds:0.#} seconds (http.timeout), so it was stopped.";

    /// <summary>It's set by the task the request is answered in and flows on to the work it starts.</summary>
    static readonly AsyncLocal<RequestDeadline?> current = new();
}

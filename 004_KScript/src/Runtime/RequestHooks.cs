using System.Runtime.CompilerServices;

namespace KScript.Runtime;

/// <summary>
/// Hooks the HTTP server runs around a request's work: checks that run just before the response's headers are written out,
/// and steps that run once the request's work is finished.
/// </summary>
public static class RequestHooks
{
    /// <summary>
    /// Keyed by the request dictionary's identity; entries go when that dictionary is collected.
    /// </summary>
    static readonly ConditionalWeakTable<Dictionary<string, object?>, List<Func<IEnumerable<string>>>> Steps = new();

    /// <summary>Whether the response's status line and headers have been written out, and the checks to run just before that.</summary>
    static readonly ConditionalWeakTable<Dictionary<string, object?>, ResponseHeaders> Headers = new();

    sealed class ResponseHeaders
    {
        public bool Committed;
        public List<Action> Checks { get; } = [];
    }

    /// <summary>Adds a check to run just before the response's headers are written out.</summary>
    public static void BeforeCommitHeaders(Dictionary<string, object?> request, Action check)
    {
        var state = Headers.GetValue(request, _ => new ResponseHeaders());
        lock (state) { state.Checks.Add(check); }
    }

    /// <summary>Runs the checks once, just before the headers are written out; later calls do nothing.</summary>
    public static void CommitHeaders(Dictionary<string, object?> request)
    {
        var state = Headers.GetValue(request, _ => new ResponseHeaders());
        lock (state)
        {
            if (state.Committed) return;
            // Committed is set only after every check returns, so a throwing check leaves the
            // headers uncommitted and a later call runs all the checks again.
            foreach (var check in state.Checks) check();
            state.Committed = true;
        }
    }

    /// <summary>Setting a cookie writes a 'set-cookie' header, which can't be done once the headers have been committed.</summary>
    public static void RequireWritableCookies(Dictionary<string, object?>? request)
    {
        // With no state, no check was added and no commit was made, so a cookie may still be set.
        if (request is null || !Headers.TryGetValue(request, out var state)) return;
        lock (state)
        {
            if (state.Committed)
                throw new KScriptException(
                    "This action already started streaming and cannot change a response cookie.", "Context", null);
        }
    }

    /// <summary>Holds a step back until the request's work is finished, when Finish runs it.</summary>
    public static void OnFinish(Dictionary<string, object?> request, Func<IEnumerable<string>> step)
    {
        var steps = Steps.GetOrCreateValue(request);
        lock (steps) { steps.Add(step); }
    }

    /// <summary>Runs the steps held for the request, once, and gathers the errors they return.</summary>
    public static List<string> Finish(Dictionary<string, object?>? request)
    {
        var errors = new List<string>();
        if (request is null || !Steps.TryGetValue(request, out var steps)) return errors;
        // Removed before the steps run, so a second Finish runs nothing. A step added after this
        // point is never run, and an exception from a step skips the steps after it.
        Steps.Remove(request);
        // A step that returns null counts as having no errors.
        foreach (var step in steps) errors.AddRange(step() ?? Enumerable.Empty<string>());
        return errors;
    }
}

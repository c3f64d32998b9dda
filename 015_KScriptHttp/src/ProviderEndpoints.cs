namespace KScript.Http;

using System.Globalization;
using System.IO;
using KScript.Auth;
using KScript.Auth.Provider;
using KScript.Pages;
using KScript.Runtime;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

/// <summary>
/// The provider's protocol endpoints, answered before the routes do.
/// </summary>
/// <remarks>
/// These endpoints exist exactly when <c>Auth.Provider</c> is configured. A site that never
/// configures a provider gets the same behaviour it always had — the provider core is unreachable
/// from it.
/// </remarks>
internal static class ProviderEndpoints
{
    /// <summary>Form bodies are tiny; this is a safety limit and leaves the ordinary one untouched.</summary>
    private const int MaxBodyBytes = 65536;

    /// <summary>
    /// Sends the queued account deletion notices, once a minute, for as long as the site runs.
    /// </summary>
    /// <remarks>
    /// Nothing is started when no client registered an account deletion endpoint. A failed round
    /// is logged and the next one runs a minute later.
    /// </remarks>
    internal static void Start(HttpApp app, TextWriter? log, CancellationToken stop)
    {
        // The clients are checked once, at start. A round that was not started here is never
        // started later.
        OidcProvider provider = OidcProvider.For(app.Auth);
        if (!provider.Clients.Values.Any(c => c.AccountDeletionUri != null))
        {
            return;
        }
        // The loop is never awaited. Only the three exception types below are caught; any other
        // ends the loop.
        _ = Task.Run(
            async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    try
                    {
                        // Delivery comes before the wait, so the first round runs as soon as the
                        // site starts.
                        provider.DeliverNotices(m => log?.WriteLine("  " + m));
                    }
                    catch (Exception ex) when (ex is KScriptException or IOException or InvalidOperationException)
                    {
                        log?.WriteLine("  account deletion notices: " + ex.Message);
                    }
                    try
                    {
                        await Task.Delay(TimeSpan.FromMinutes(1), stop);
                    }
                    catch (TaskCanceledException)
                    {
                        // Task.Delay throws when stop is cancelled, and that is the loop's only
                        // other exit.
                        break; // the site is shutting down.
                    }
                }
            },
            stop);
    }

    /// <summary>True when this URL is one of the provider's endpoints, whatever method it uses.</summary>
    internal static bool Handles(HttpApp app, string path) =>
        app.Settings.Auth.Provider != null && OidcProvider.Handles(path);

    /// <summary>
    /// The async path: bounds the request, buffers a form post under that bound, then answers.
    /// </summary>
    /// <remarks>
    /// The endpoints are dispatched synchronously, so the body is read here. Reading the form with
    /// <c>ReadPageRequestAsync</c>, the same call the pages use, gives them the binder's grammar
    /// and one cap: a bound is set when none is, and a site's tighter bound is never raised.
    /// </remarks>
    internal static async Task<PageResult> HandleAsync(HttpApp app, HttpRequest request)
    {
        // A request without a declared length is not refused here. It is held to the lowered
        // server bound while the form is read.
        if (request.ContentLength > MaxBodyBytes)
        {
            return Plain(413, "The request is too large.");
        }
        IHttpMaxRequestBodySizeFeature? limit = request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (limit != null && !limit.IsReadOnly && (limit.MaxRequestBodySize is null or > MaxBodyBytes))
        {
            limit.MaxRequestBodySize = MaxBodyBytes;
        }
        (Dictionary<string, object?> fields, PageResult? refused) = await PageServer.ReadPageRequestAsync(request, live: false, bodyLimit: MaxBodyBytes);
        // A refusal from the form reader, such as a body over its cap, is returned as it is.
        if (refused != null)
        {
            return refused;
        }
        // The peer address rides the request the way a route's does — as RouteRequestFields.Ip,
        // "ip" — resolved by HttpApp.ClientIp.
        fields[RouteRequestFields.Ip.Name] = app.ClientIp(request);
        return Handle(app, fields);
    }

    /// <summary>Answers one protocol request, or says it is not one this provider serves.</summary>
    internal static PageResult Handle(HttpApp app, Dictionary<string, object?> request)
    {
        OidcProvider provider = OidcProvider.For(app.Auth);
        string path = Values.ToStr(request["path"]);
        string method = Values.ToStr(request["method"]);
        // The header map is string-keyed with object values (PageServer.BuildRequestAsync).
        Dictionary<string, object?> headers = request["headers"] as Dictionary<string, object?> ?? [];

        // The logout confirmation is the protocol's one form post, and one a third party can
        // forge. A page cannot set Origin itself, so its presence is the answer: none is let
        // through, one from this origin is our own confirm page, and anything else is submitted
        // by a page that is not the site and does not get to sign anyone out.
        if (path == "/session/end/confirm" && method == "POST" && Values.ToStr(headers.GetValueOrDefault("origin")) is { Length: > 0 } origin && !string.Equals(origin, provider.Issuer, StringComparison.Ordinal))
        {
            return Plain(403, "Forbidden");
        }

        // The throttle runs after the logout origin check and before the provider sees the
        // request. A throttled request never reaches the provider.
        if (TooMany(app, path, request) is { } throttled)
        {
            return throttled;
        }

        AuthRequest auth = AuthRequest.For(request, app.Auth);
        ProviderAnswer answer = provider.Handle(auth);

        // A ProviderAnswer page is a site page; the core cannot run one, so the host does,
        // with the answer's values in the page's request.values. A site without the page gets
        // a plain body instead.
        PageResult result = answer.Page != null ? Render(app, request, answer) : Convert(answer);
        // The answer's headers are applied after rendering, so they replace any header of the same
        // name that the page set. Location is applied last and wins over an answer header of that
        // name.
        foreach (KeyValuePair<string, string> pair in answer.Headers)
        {
            result.Headers[pair.Key] = pair.Value;
        }
        if (answer.Location != null)
        {
            result.Headers["Location"] = answer.Location;
        }
        // The answer's cookies go first and the finisher's follow them.
        result.Cookies.AddRange(answer.Cookies);

        // The finisher still runs, so the session the provider read — and any it opened — is
        // what the response carries, the same as for a page.
        result.Cookies.AddRange(RequestHooks.Finish(request));
        return result;
    }

    /// <summary>The answer for a request over the auth rate limit, or <c>null</c> for one under it.</summary>
    /// <remarks>
    /// Only <c>/auth</c> and the paths under it are counted, against one counter per address
    /// group, over a minute.
    /// </remarks>
    private static PageResult? TooMany(HttpApp app, string path, Dictionary<string, object?> request)
    {
        int limit = app.Settings.Auth.Provider!.AuthLimit;
        // A limit of zero or below turns throttling off. Because && binds tighter than ||, only
        // "/auth" and paths under "/auth/" are counted. "/authorize", for example, is not counted.
        if (limit <= 0 || path != "/auth" && !path.StartsWith("/auth/", StringComparison.Ordinal))
        {
            return null;
        }
        // Addresses in the same group share one counter, so neighbouring addresses use up the same
        // limit.
        string address = ClientAddress.Group(Values.ToStr(request.GetValueOrDefault(RouteRequestFields.Ip.Name)));
        // The " /auth" suffix keeps this counter apart from other keys on the same throttle. The
        // window is 60 seconds.
        if (app.Throttle(address + " /auth", limit, 60, out _, out double retry))
        {
            return null;
        }
        PageResult refused = Plain(429, "Too many requests. Try again in a moment.");
        // The wait is rounded up so the client never retries early. For example, 12.3 seconds
        // becomes "13".
        refused.Headers["Retry-After"] = Math.Ceiling(retry).ToString(CultureInfo.InvariantCulture);
        return refused;
    }

    /// <summary>The answer as a plain body, when nothing is wired to show it.</summary>
    private static PageResult Convert(ProviderAnswer answer)
    {
        // Json is chosen first, then Html, then Text. A missing Text gives an empty plain body.
        if (answer.Json != null)
        {
            return new PageResult { Status = answer.Status, ContentType = "application/json; charset=utf-8", Body = Values.ToJson(answer.Json, indented: false) };
        }
        if (answer.Html != null)
        {
            return new PageResult { Status = answer.Status, Body = answer.Html };
        }
        return new PageResult { Status = answer.Status, ContentType = "text/plain; charset=utf-8", Body = answer.Text ?? string.Empty };
    }

    /// <summary>Renders the answer's page, or a plain body saying why the page was not there.</summary>
    private static PageResult Render(HttpApp app, Dictionary<string, object?> request, ProviderAnswer answer)
    {
        if (File.Exists(Path.Combine(app.SiteRoot, answer.Page!)))
        {
            PageResult page = app.RenderProviderPage(answer.Page!, request, answer.Values);
            // Only an ordinary 200 takes the provider's status. Any other status from rendering is
            // kept.
            if (page.Status == 200)
            {
                page.Status = answer.Status;
            }
            return page;
        }
        // A site without the page gets one that says what went wrong — the code, when there is
        // one — and still does not invent the site. An answer that carries its own form gets a
        // sign-out confirmation built on it instead.
        string raw = Values.ToStr(answer.Values.GetValueOrDefault("code") ?? string.Empty);
        // The code comes from the answer's values, so it is escaped before it is placed in markup.
        string code = Values.HtmlEscape(raw);
        // A form takes precedence over a code, and a code over the signed-out page.
        string html = answer.Values.GetValueOrDefault("form") is string form
            ? "<!doctype html><meta charset=\"utf-8\"><title>Sign out</title>" + form + "<p>Sign out?</p><button form=\"op.logoutForm\" name=\"logout\" value=\"yes\">Sign out</button>"
            : code.Length != 0
                ? "<!doctype html><meta charset=\"utf-8\"><title>Something went wrong</title><h1>Something went wrong</h1><p><code>" + code + "</code></p>"
                : "<!doctype html><meta charset=\"utf-8\"><title>Signed out</title><h1>You're signed out</h1>";
        return new PageResult { Status = answer.Status, Body = html };
    }

    /// <summary>A small plain-text answer, for the codes the endpoints themselves produce.</summary>
    private static PageResult Plain(int status, string text) =>
        new() { Status = status, ContentType = "text/plain; charset=utf-8", Body = text };
}

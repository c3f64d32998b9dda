using System.Globalization;
using KScript.Auth;
using KScript.Pages;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Http;

/// <summary>The frameworky middleware a route's pipeline can name: log, cors, auth, guest, csrf, signed, verified, throttle, and the HTTP caching ones.</summary>
internal static class BuiltInMiddleware
{
    public static HttpResponse Run(MiddlewareRef middleware, RequestContext ctx, Dictionary<string, object?> request, System.Func<HttpResponse> next)
    {
        // An unknown name throws rather than being skipped, so a misspelt middleware fails loudly
        // instead of silently dropping a check.
        return middleware.Name switch
        {
            "log" => Log(ctx, request, next),
            "cors" => Cors(ctx, request, next),
            "auth" => Auth(middleware.Argument, ctx, request, next),
            "guest" => Guest(ctx, request, next),
            "csrf" => Csrf(ctx, next),
            "signed" => Signed(ctx, request, next),
            "verified" => Verified(ctx, request, next),
            "throttle" => Throttle(middleware.Argument, ctx, request, next),
            "etag" => HttpCaching.Etag(middleware.Argument, request, next),
            "cache_control" => HttpCaching.SetCacheControl(middleware.Argument, request, next),
            "cache_response" => HttpCaching.CacheResponse(middleware.Argument, ctx, request, next),
            _ => throw new KScriptException($"There is no built-in middleware '{middleware.Name}'.", package: "Http")
        };
    }

    /// <summary>One header off the request record presented to middleware and routing: `headers` is a name->value map, lower-cased names.</summary>
    internal static string? Header(Dictionary<string, object?> request, string name)
    {
        // Header names are stored lower-cased, so callers must pass lower-case names such as
        // "origin" or "accept".
        if (request.TryGetValue("headers", out var h) && h is Dictionary<string, object?> headers && headers.TryGetValue(name, out var v)) return Values.ToStr(v);
        return null;
    }

    /// <summary>Announce every request, with how long it took.</summary>
    private static HttpResponse Log(RequestContext ctx, Dictionary<string, object?> request, System.Func<HttpResponse> next)
    {
        var started = System.Diagnostics.Stopwatch.StartNew();
        // The timing covers everything downstream, including later middleware and the handler. If
        // next throws, no log line is written.
        var response = next();
        var route = ctx.Route;
        var out_ = ctx.App.Log;
        out_?.WriteLine($"  {request["method"]} {PageServer.LogText(Values.ToStr(request["url"]))} -> {route?.Target ?? "-"}{(route?.Name != null ? " (" + route.Name + ")" : string.Empty)}: {response.Status} in {started.Elapsed.TotalMilliseconds:0.0} ms");
        return response;
    }

    /// <summary>Read and answer the config's CORS rules: preflight gets its answer, anything else gets the origin headers stamped on the way out.</summary>
    private static HttpResponse Cors(RequestContext ctx, Dictionary<string, object?> request, System.Func<HttpResponse> next)
    {
        var cors = ctx.Settings;
        var origin = Header(request, "origin");
        var open = cors.CorsOrigins.Contains("*");
        var allowed = origin != null && (open || cors.CorsOrigins.Contains(origin, System.StringComparer.OrdinalIgnoreCase));
        var isPreflight = Values.ToStr(request["method"]) == "OPTIONS" && Header(request, "access-control-request-method") != null;
        // A preflight is answered here with 204 and never reaches the route handler. A preflight
        // from an origin that isn't allowed still gets 204, just without CORS headers.
        var response = isPreflight ? new HttpResponse(204, string.Empty) : next();
        if (allowed)
        {
            if (isPreflight)
            {
                response.Headers["Access-Control-Allow-Methods"] = string.Join(", ", cors.CorsMethods);
                response.Headers["Access-Control-Allow-Headers"] = string.Join(", ", cors.CorsHeaders);
                response.Headers["Access-Control-Max-Age"] = "600";
            }
            // With "*" configured, the wildcard is sent rather than the caller's origin.
            response.Headers["Access-Control-Allow-Origin"] = open ? "*" : origin!;
            // The header now depends on the request's origin, so caches must keep one copy per
            // origin.
            if (!open) response.Headers["Vary"] = "Origin";
            // Credentials are only allowed alongside a named origin, because browsers refuse them
            // together with "*".
            if (cors.CorsCredentials && !open) response.Headers["Access-Control-Allow-Credentials"] = "true";
        }
        return response;
    }

    /// <summary>Read the Bearer token or the session, set request.user and request.authenticated — what the rest is trusted on — or answer 401 (HTML routes go to sign-in instead).</summary>
    private static HttpResponse Auth(string? argument, RequestContext ctx, Dictionary<string, object?> request, System.Func<HttpResponse> next)
    {
        var mode = string.IsNullOrWhiteSpace(argument) ? null : argument.Trim();
        // Any argument other than session or token is read as the name of an environment variable
        // holding a shared token.
        if (mode != null && mode != "session" && mode != "token") return SharedToken(mode, ctx, request, next);
        var auth = ctx.Auth;
        var user = mode == "session" ? auth.SessionUser : mode == "token" ? auth.TokenUser : auth.User;
        if (user != null)
        {
            request["user"] = user;
            request["authenticated"] = true;
            return next();
        }
        var presented = auth.BearerToken;
        // In session mode the shared API token is never consulted.
        var expected = mode == "session" ? null : ctx.App.Environment(ctx.Settings.AuthTokenEnv);
        if (presented != null && !string.IsNullOrEmpty(expected) && AuthApp.SameSecret(presented, expected))
        {
            /* The shared API token: trusted for the job, not a named person. */
            request["authenticated"] = true;
            return next();
        }
        // Token mode never redirects, so callers always get the 401.
        if (mode != "token" && SignIn(ctx, request) is { } signedOut) return signedOut;
        // The message depends on whether a token was sent at all.
        var denied = ctx.ErrorResponse(401, presented == null ? "Sign in first, or send an Authorization: Bearer token." : "The token isn't right.");
        denied.Headers["WWW-Authenticate"] = "Bearer";
        return denied;
    }

    /// <summary>For page requests: send the visitor to the configured sign-in route (302); null when there's no sign-in route or the request wants JSON / is the sign-in route itself.</summary>
    internal static HttpResponse? SignIn(RequestContext ctx, Dictionary<string, object?> request)
    {
        var login = ctx.Settings.Auth.Login;
        // When the request is already for the sign-in path, returning null stops a redirect loop.
        if (WantsJson(ctx, request) || string.IsNullOrEmpty(login) || Values.ToStr(request["path"]) == login) return null;
        // Only a GET is remembered as the intended page, since the later redirect back can only
        // replay it as a GET.
        if (Values.ToStr(request["method"]) == "GET") ctx.Auth.RememberIntended(Values.ToStr(request["url"]));
        return HttpPackage.Redirect(login!);
    }

    private static bool WantsJson(RequestContext ctx, Dictionary<string, object?> request)
    {
        if (ctx.Route?.Api == true) return true;
        if (Header(request, "authorization") != null) return true;
        var accept = Header(request, "accept") ?? string.Empty;
        // An Accept header that lists both JSON and HTML counts as a page request.
        return accept.Contains("application/json", System.StringComparison.OrdinalIgnoreCase)
            && !accept.Contains("text/html", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>auth:NAME — a shared API token read from the environment variable NAME names; 500, not an open endpoint, when that isn't set.</summary>
    private static HttpResponse SharedToken(string variable, RequestContext ctx, Dictionary<string, object?> request, System.Func<HttpResponse> next)
    {
        var expected = ctx.App.Environment(variable);
        // A missing variable gives 500, so the route isn't left open.
        if (string.IsNullOrEmpty(expected)) return ctx.ErrorResponse(500, $"The auth:{variable} middleware needs the {variable} environment variable to hold the API token.");
        var presented = ctx.Auth.BearerToken;
        if (presented == null || !AuthApp.SameSecret(presented, expected))
        {
            var denied = ctx.ErrorResponse(401, presented == null ? "This needs an Authorization: Bearer token." : "The token isn't right.");
            denied.Headers["WWW-Authenticate"] = "Bearer";
            return denied;
        }
        request["authenticated"] = true;
        return next();
    }

    /// <summary>VerificationNotice is the route reserved for telling a signed-in person their email address isn't verified yet — verified: sends them there when it can.</summary>
    internal const string VerificationNotice = "verification.notice";

    /// <summary>Guests only (signed-in users get 302 home, or 403 when the request wants JSON): keep signed-in users off the sign-in and sign-up pages.</summary>
    private static HttpResponse Guest(RequestContext ctx, Dictionary<string, object?> request, System.Func<HttpResponse> next)
    {
        if (ctx.Auth.User == null) return next();
        if (WantsJson(ctx, request)) return ctx.ErrorResponse(403, "You're already signed in.");
        return HttpPackage.Redirect(ctx.Settings.Auth.Home);
    }

    /// <summary>Only users whose email is verified (302 to verification.notice when there is one and this is a page request; else 403). Nobody signed in is handled as auth would.</summary>
    private static HttpResponse Verified(RequestContext ctx, Dictionary<string, object?> request, System.Func<HttpResponse> next)
    {
        // With nobody signed in, the same checks run as for auth with no mode.
        if (ctx.Auth.User is not { } user) return Auth(null, ctx, request, next);
        if (AuthPackage.IsVerified(user)) return next();
        // A page request is only redirected when the app defines the notice route. Otherwise it
        // gets the same 403 as JSON callers.
        if (!WantsJson(ctx, request) && ctx.Table.Has(VerificationNotice)) return HttpPackage.Redirect(ctx.Table.Url(VerificationNotice, new Dictionary<string, object?>()));
        return ctx.ErrorResponse(403, "Your email address isn't verified yet.");
    }

    /// <summary>Only requests whose ?signature= actually signed this exact link (403 otherwise): the route behind a link anyone may see — an emailed unsubscribe for one, an emailed invoice for another.</summary>
    private static HttpResponse Signed(RequestContext ctx, Dictionary<string, object?> request, System.Func<HttpResponse> next)
        => request.GetValueOrDefault(RouteRequestFields.HasValidSignature.Name) is true ? next() : ctx.ErrorResponse(403, "This link isn't valid or has run out.");

    /// <summary>Refuse a state-changing request whose CSRF token didn't come from this server (419).</summary>
    private static HttpResponse Csrf(RequestContext ctx, System.Func<HttpResponse> next)
        => ctx.Auth.CsrfValid() ? next() : ctx.ErrorResponse(419, "This form has expired. Go back, reload the page and try again.");

    /// <summary>The signed-in user's id, or null when nobody is signed in.</summary>
    private static string? UserId(RequestContext ctx) => ctx.Auth?.User?.GetValueOrDefault("id") is { } id ? Values.ToStr(id) : null;

    /// <summary>Cap requests per window, keyed on the client address by default — or on the signed-in user with throttle:user (throttle:user couples with a number, throttle:45:user). 429 with Retry-After when over.</summary>
    private static HttpResponse Throttle(string? argument, RequestContext ctx, Dictionary<string, object?> request, System.Func<HttpResponse> next)
    {
        var limit = ctx.Settings.ThrottleLimit;
        var byUser = false;
        // Parts may come in either order. For example, "45:user" sets the limit to 45 and counts
        // per user. A later number replaces an earlier one.
        foreach (var part in (argument ?? string.Empty).Split(':', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == "user") byUser = true;
            else if (!int.TryParse(part, out limit) || limit <= 0)
                throw new KScriptException($"throttle:{argument}: give a whole number of requests (throttle:30), user to count per signed-in user (throttle:user), or both (throttle:30:user).", package: "Http");
        }
        // Per-user counting falls back to the client address group when nobody is signed in.
        var who = byUser && UserId(ctx) is { } userId ? "user " + userId : ClientAddress.Group(Values.ToStr(request["ip"]));
        // The bucket uses the route's pattern, not the concrete path, so every URL matching one
        // route shares a count. For example, user 7 on a route has the key "user 7 " followed by
        // that route's pattern. The raw path is used only when no route matched.
        var bucket = who + " " + (ctx.Route?.Pattern.Path ?? Values.ToStr(request["path"]));
        var allowed = ctx.App.Throttle(bucket, limit, ctx.Settings.ThrottleSeconds, out var remaining, out var waitSeconds);
        var response = allowed ? next() : ctx.ErrorResponse(429, "Too many requests. Try again in a moment.");
        // The limit headers go on both passed and refused responses.
        response.Headers["X-RateLimit-Limit"] = limit.ToString(CultureInfo.InvariantCulture);
        response.Headers["X-RateLimit-Remaining"] = remaining.ToString(CultureInfo.InvariantCulture);
        // The wait is rounded up, so 2.3 seconds becomes 3 and a client following it never retries
        // early.
        if (!allowed) response.Headers["Retry-After"] = System.Math.Ceiling(waitSeconds).ToString(CultureInfo.InvariantCulture);
        return response;
    }
}

using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Http;

/// <summary>The response a route handler returns: a status, a body, a Content-Type and headers.</summary>
public sealed class HttpResponse : IKObject
{
    public HttpResponse(int status = 200, string body = "", string? contentType = "text/html; charset=utf-8")
    {
        // A null body is stored as an empty string, so Body is never null.
        Status = status; Body = body ?? string.Empty; ContentType = contentType;
    }

    public int Status { get; set; }
    /// <summary>The body as text.</summary>
    public string Body { get; set; }
    /// <summary>The body as bytes, when they are not text (images, downloads).</summary>
    public byte[]? BodyBytes { get; init; }
    /// <summary>The Content-Type to send with it.</summary>
    public string? ContentType { get; set; }
    public Dictionary<string, object?> Headers { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public string TypeName => "http_response";

    /// <summary>The response body as text.</summary>
    public string ToText() => Body;

    public override string ToString() => $"{Status} {ContentType}";

    // --- cross-module factories: so other modules don't re-invent with the same status + headers ---

    /// <summary>A JSON response (status 200 unless said otherwise).</summary>
    public static HttpResponse Json(object? value, int status = 200)
        => new(status, Values.ToJson(value), "application/json; charset=utf-8");

    /// <summary>Plain text.</summary>
    public static HttpResponse Text(string text, int status = 200)
        => new(status, text, "text/plain; charset=utf-8");

    /// <summary>Turns a controller's return value into a <see cref="HttpResponse"/>:
    /// a <see cref="HttpResponse"/> is used as is; null is a <c>204</c>; a string or another script object
    /// is HTML text; a function is an error; anything else is JSON.</summary>
    public static HttpResponse From(object? value)
    {
        object? unwrapped = Values.Unwrap(value);
        if (unwrapped is HttpResponse response) return response;
        // Null becomes 204 No Content with no body and no Content-Type.
        if (unwrapped is null) return new HttpResponse(204, string.Empty, null);
        if (unwrapped is string text) return new HttpResponse(200, text, "text/html; charset=utf-8");
        if (unwrapped is IKObject k) return new HttpResponse(200, k.ToText(), "text/html; charset=utf-8");
        if (unwrapped is ICallable)
            throw new KScriptException(
                "A controller returned a function. Return a value, a map (sent as JSON) or @view(...).",
                "Http");
        return Json(value);
    }

    /// <summary>
    /// Documents the members TryGetMember answers, so the two lists must name the same fields.
    /// </summary>
    internal static readonly (string Name, string ValueName, string Description)[] Fields =
    [
        new("status", "number", "The HTTP status code, such as 200 or 404."),
        new("body", "string", "The body as text."),
        new("type", "string", "The Content-Type."),
        new("headers", "map", "The headers as a map."),
        new("is_ok", "bool", "True when the status is 2xx.")
    ];

    public bool TryGetMember(string name, out object? value)
    {
        value = name switch
        {
            "status" => (double)Status,
            "body" => Body,
            "type" => ContentType,
            "headers" => Headers,
            "is_ok" => Status is >= 200 and < 300,
            _ => null
        };
        // A member whose value is null reads as missing, so "type" on a response without a
        // Content-Type (such as a 204) returns false.
        return value is not null;
    }

    /// <summary>
    /// Documents the methods TryCallMethod answers; keep both in step when one is added or renamed.
    /// </summary>
    internal static readonly (string Name, string Params, string Description, string Returns)[] Methods =
    [
        ("header", "name", "One header (or null). For Set-Cookie set more than once, the first; .headers has them all.", "string"),
        ("with_status", "code", "Changes the status code and returns the response.", "http_response"),
        ("with_header", "name, value",
            "Sets a header and returns the response: $next($request)->with_header('X-Frame-Options', 'DENY'). " +
            "Set-Cookie adds a cookie each time instead of replacing the last.", "http_response"),
        ("with_type", "type", "Changes the Content-Type and returns the response.", "http_response"),
        ("with_cookie", "name, value, expires?: duration, path?, domain?, http_only?: bool, secure?: bool, same_site?: lax|strict|none",
            "Sets a cookie and returns the response. The cookie is HttpOnly and SameSite=Lax unless " +
            "told otherwise, Secure on https, and lasts for the browser session unless expires: is " +
            "given (such as 30d).", "http_response"),
        ("without_cookie", "name, path?, domain?",
            "Tells the browser to delete a cookie and returns the response. Give the path and " +
            "domain it was set with.", "http_response"),
        ("with_etag", "value?, weak?: bool",
            "Sets the ETag: a hash of the value, or of the body without one. Add the etag middleware " +
            "(or etag=\"true\") to answer If-None-Match with 304.", "http_response"),
        ("with_cache", "directives",
            "Sets Cache-Control: ->with_cache('public, max-age=300'), or a number of seconds: ->with_cache(300).", "http_response"),
    ];

    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        switch (name)
        {
            case "header":
                {
                    // Headers compares names ignoring case, so header('set-cookie') finds
                    // Set-Cookie.
                    object? raw = Headers.GetValueOrDefault(call.Str(0));
                    // A repeated header (with_cookie adds one per cookie) yields its first.
                    result = Values.Unwrap(raw) is List<object?> many ? many.FirstOrDefault() : raw;
                    return true;
                }
            case "with_status":
                Status = call.Int(0);
                result = this;
                return true;
            case "with_header":
                string headerName = call.Str(0), headerValue = Values.ToStr(call.Arg(1));
                // A repeated Set-Cookie must reach the browser as several headers (Headers is a
                // dictionary, where the last would win); other headers stay single.
                if (string.Equals(headerName, "Set-Cookie", StringComparison.OrdinalIgnoreCase)
                    && Headers.TryGetValue(headerName, out var existing))
                    Headers[headerName] = Values.Unwrap(existing) is List<object?> cookies
                        ? new List<object?>(cookies) { headerValue }
                        : new List<object?> { existing, headerValue };
                else
                    Headers[headerName] = headerValue;
                result = this;
                return true;
            case "with_cookie":
                // The value is required; a missing value is an error rather than an empty cookie.
                AddCookie(CookieHeader(call, call.Str(0), Values.ToStr(call.Need(1)), clear: false));
                result = this;
                return true;
            case "without_cookie":
                // A cleared cookie has an empty value; the expiry added in CookieHeader makes the
                // browser drop it.
                AddCookie(CookieHeader(call, call.Str(0), string.Empty, clear: true));
                result = this;
                return true;
            case "with_etag":
                bool weak = Values.Truthy(call.Arg(1, "weak"));
                // An explicit value is hashed on its own; without one the tag is computed from
                // this response.
                Headers["ETag"] = call.Arg(0, "value") is { } tagged
                    ? HttpCaching.TagFor(tagged, weak) : HttpCaching.Tag(this, weak);
                result = this;
                return true;
            case "with_cache":
                Headers["Cache-Control"] = HttpCaching.CacheControl(call.Str(0));
                result = this;
                return true;
            case "with_type":
                ContentType = call.Str(0);
                result = this;
                return true;
            default: result = null; return false;
        }
    }

    /// <summary>Adds a Set-Cookie header, keeping earlier ones: each cookie is its own header.</summary>
    private void AddCookie(string cookie)
    {
        // The stored list is copied rather than added to, so a list that was read earlier through
        // .headers does not change.
        if (Headers.TryGetValue("Set-Cookie", out var existing))
            Headers["Set-Cookie"] = Values.Unwrap(existing) is List<object?> cookies
                ? new List<object?>(cookies) { cookie } : new List<object?> { existing, cookie };
        else
            Headers["Set-Cookie"] = cookie;
    }

    /// <summary>Builds a cookie's Set-Cookie header. The name, path and domain cannot carry
    /// separators or control characters (that would let a value inject cookies or headers);
    /// the value is percent-encoded. HttpOnly, SameSite=Lax and Secure on https by default.</summary>
    private static string CookieHeader(CallContext call, string name, string value, bool clear)
    {
        // An empty name is rejected, as are spaces, control characters, non-ASCII characters and
        // the token separators, so the name cannot end the cookie or start a new one.
        if (name.Length == 0 || name.Any(c => c <= ' ' || c >= 127 || "()<>@,;:\\\"/[]?={}".Contains(c)))
            throw call.Error($"'{name}' can't be a cookie name. Use letters, digits, - and _.", "Argument");

        // Named options follow the positional arguments, counted from here: offset 0 expires, 1
        // path, 2 domain, 3 http_only, 4 secure, 5 same_site.
        int options = clear ? 0 : 2; // without_cookie takes no value and no expires
        object? Option(int offset, string option) => call.Arg(options + offset, option);

        // The value is percent-encoded, so "a b;c" is sent as "a%20b%3Bc" and cannot add
        // attributes.
        var header = new System.Text.StringBuilder(name).Append('=').Append(Uri.EscapeDataString(value));

        // With no path the cookie covers the whole site ("/").
        string path = Option(1, "path") is { } p ? Values.ToStr(p) : "/";
        string? domain = Option(2, "domain") is { } d ? Values.ToStr(d) : null;
        if (path.Any(char.IsControl) || path.Contains(';')
            || domain is not null && (domain.Any(char.IsControl) || domain.Contains(';')))
            throw call.Error("A cookie's path and domain can't hold ; or control characters.", "Argument");
        header.Append("; Path=").Append(path);
        if (domain is not null) header.Append("; Domain=").Append(domain);

        if (clear)
        {
            // Max-Age=0 and an Expires date in the past both tell the browser to delete the cookie
            // at once.
            header.Append("; Max-Age=0; Expires=Thu, 01 Jan 1970 00:00:00 GMT");
            return header.ToString();
        }
        if (Option(0, "expires") is { } expires)
        {
            // A negative duration is clamped to 0 and fractions are truncated, so 90.7 seconds
            // gives Max-Age=90.
            double seconds = Duration.Seconds(expires, "expires");
            header.Append("; Max-Age=").Append(((long)Math.Max(0, seconds))
                .ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        // HttpOnly is left out only when http_only is given and falsy.
        if (Option(3, "http_only") is not { } httpOnly || Values.Truthy(httpOnly))
            header.Append("; HttpOnly");
        // The value is trimmed and lower-cased, so " Strict " is accepted and written as
        // SameSite=Strict.
        string sameSite = Option(5, "same_site") is { } s ? Values.ToStr(s).Trim().ToLowerInvariant() : "lax";
        if (sameSite is not ("lax" or "strict" or "none"))
            throw call.Error($"same_site must be lax, strict or none, not '{sameSite}'.", "Argument");
        // SameSite=None must ride on Secure whatever else is set, or the browser drops the cookie.
        header.Append("; SameSite=").Append(char.ToUpperInvariant(sameSite[0])).Append(sameSite, 1, sameSite.Length - 1);
        // Outside a request, or on plain http, the default is not Secure.
        bool secure = RequestContext.Current(call.Host)?.Request?.GetValueOrDefault("scheme") as string == "https";
        // An explicit secure: overrides the scheme, but same_site none always adds Secure.
        if ((Option(4, "secure") is { } sec ? Values.Truthy(sec) : secure) || sameSite == "none")
            header.Append("; Secure");
        return header.ToString();
    }
}

/// <summary>The "abort" control signal: ends the request with <see cref="Response"/>.</summary>
public sealed class HttpAbortSignal(HttpResponse response) : ControlSignal("abort")
{
    public HttpResponse Response { get; } = response;
}

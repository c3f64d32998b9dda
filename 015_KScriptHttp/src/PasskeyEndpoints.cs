namespace KScript.Http;

using System.Net.Http.Headers;
using KScript.Pages;
using KScript.Runtime;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

/// <summary>
/// The passkey endpoints under <c>/_ks/passkeys/</c>: <c>login</c>, <c>register</c> and
/// <c>signup</c>, each with <c>options</c> and <c>verify</c>, answered in JSON.
/// </summary>
/// <remarks>
/// They report a rejection in their own body rather than over HTTP, so the browser's
/// <c>navigator.credentials</c> can hand the verdict straight back. The refusal order is fixed and
/// worth reading in order:
///
/// 1. A site without <c>Auth.PasskeyOrigin</c> answers none of them, and <c>signup</c> is answered
///    only when <c>Auth.PasskeySignup</c> is set; anything else here is a <c>404</c>.
/// 2. Only <c>POST</c> exists, so any other method is <c>405</c> naming it.
/// 3. The <c>Origin</c> header, before the body is read. The check is a string compare against the
///    configured origin, not a host parse, because an endpoint that compared hosts could be handed
///    the site's other origins; the browser cannot be made to send a wrong <c>Origin</c> value for
///    a page it wrote itself, which is why this is not a token.
/// 4. The content type, which must be <c>application/json</c>.
///
/// Content-length is refused before the body is read and the body is read under this family's own
/// cap, which is set only where the server's bound is missing or larger.
/// </remarks>
internal static partial class PasskeyEndpoints
{
    /// <summary>Everything under here is the passkey API's and nothing else's.</summary>
    internal const string Prefix = "/_ks/passkeys/";

    /// <summary>
    /// The body cap this family of request needs: a challenge and an assertion are a few kilobytes
    /// of base64, so 128 KiB is ample for what the client may send.
    /// </summary>
    private const int MaxBodyBytes = 1 << 17;

    /// <summary>The async path: refuse from the headers, read the body under the cap, then answer.</summary>
    internal static async Task<PageResult> HandleAsync(HttpApp app, HttpRequest request)
    {
        // Every refusal is decided from the path, the method and two headers, so a refused request
        // never has its body read.
        if (Refusal(app, request.Path.Value!, request.Method, request.ContentType, request.Headers.Origin.ToString()) is { } refused)
        {
            return refused;
        }
        // A request without a declared length has a null ContentLength, which compares false here.
        // It passes this check and is held to the cap only while its body is read.
        if (request.ContentLength > MaxBodyBytes)
        {
            return TooLarge();
        }
        IHttpMaxRequestBodySizeFeature? limit = request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // The server bound is only ever lowered. Null means no bound, so it is replaced. A
        // read-only feature cannot be changed, so the server's own bound stays.
        if (limit != null && !limit.IsReadOnly && (limit.MaxRequestBodySize is null or > MaxBodyBytes))
        {
            limit.MaxRequestBodySize = MaxBodyBytes;
        }
        try
        {
            Dictionary<string, object> fields = await PageServer.BuildRequestAsync(request);
            fields["ip"] = app.ClientIp(request);
            return Finish(app, fields);
        }
        catch (BadHttpRequestException ex) when (ex.StatusCode == 413)
        {
            return TooLarge();
        }
    }

    /// <summary>
    /// The synchronous path, for handlers whose dispatch is synchronous and which have already
    /// buffered the body themselves: the same refusals, against what they already hold — the
    /// method, the two headers and the bytes they have.
    /// </summary>
    internal static PageResult Handle(HttpApp app, Dictionary<string, object?> request)
    {
        // The caller must supply a headers dictionary. Content type and origin are looked up by
        // lowercase name.
        Dictionary<string, object?> headers = (Dictionary<string, object?>)request["headers"]!;
        return Refusal(
            app,
            Values.ToStr(request["path"]),
            Values.ToStr(request["method"]),
            Values.ToStr(headers.GetValueOrDefault("content-type")),
            Values.ToStr(headers.GetValueOrDefault("origin"))) ?? Finish(app, request);
    }

    /// <summary>The refusals, in the contract's order: 404, then 405, then 403, then 415.</summary>
    private static PageResult? Refusal(HttpApp app, string path, string method, string? contentType, string? origin)
    {
        // The path must start with Prefix, or the slice throws. For example,
        // "/_ks/passkeys/login/options" splits into ["login", "options"], while a trailing slash
        // gives three parts and a 404.
        string[] parts = path[Prefix.Length..].Split('/');
        // A disabled signup is a 404 rather than a 403, so it looks the same as an endpoint that
        // does not exist.
        if (app.Settings.Auth.PasskeyOrigin == null
            || parts.Length != 2
            || parts[0] is not ("login" or "register" or "signup")
            || (parts[0] == "signup" && !app.Settings.Auth.PasskeySignup)
            || parts[1] is not ("options" or "verify"))
        {
            return Error(404, "Passkey endpoint not found.");
        }
        if (method != "POST")
        {
            PageResult refused = Error(405, "Use POST for passkeys.");
            refused.Headers["Allow"] = "POST";
            return refused;
        }
        // The comparison is ordinal, so scheme, host, port and letter case must all match the
        // configured origin exactly.
        if (!string.Equals(origin, app.Settings.Auth.PasskeyOrigin, StringComparison.Ordinal))
        {
            return Error(403, "The request must come from the site's passkey origin.");
        }
        // A missing content type fails to parse and gets a 415. Parameters such as charset are
        // allowed, because only the media type is compared.
        if (!MediaTypeHeaderValue.TryParse(contentType, out MediaTypeHeaderValue? media) || !string.Equals(media.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
        {
            return Error(415, "Send an application/json body.");
        }
        return null;
    }

    /// <summary>The answer for an oversized passkey body.</summary>
    private static PageResult TooLarge() => Error(413, "Passkey response is too large.");

    /// <summary>One error the client can key off without knowing which ceremony it is in.</summary>
    private static PageResult Error(int status, string message) =>
        Json(status, Values.ToJson(new Dictionary<string, object> { ["error"] = message }, false));

    /// <summary>A JSON answer the browser is meant to read, so it is never cached.</summary>
    private static PageResult Json(int status, string body) => new()
    {
        Status = status,
        ContentType = "application/json; charset=utf-8",
        Body = body,
        Headers = { ["Cache-Control"] = "no-store" },
    };
}

internal static partial class PasskeyEndpoints
{
    /// <summary>Run the ceremony step the path names for the request's session, and answer its JSON; the session's cookies ride the answer.</summary>
    private static PageResult Finish(HttpApp app, Dictionary<string, object?> request)
    {
        string[] parts = Values.ToStr(request["path"])[Prefix.Length..].Split('/');
        var auth = KScript.Auth.AuthRequest.For(request, app.Auth);
        PageResult result;
        try
        {
            result = Json(200, KScript.Auth.Passkeys.Handle(auth, parts[0], parts[1], Values.ToStr(request.GetValueOrDefault("body") ?? string.Empty)));
        }
        catch (KScriptException ex)
        {
            result = Error(ErrorTypes.StatusOf(ex) ?? 400, ex.Message);
            if (ex.Fields.TryGetValue("retry_after", out var retry)) result.Headers["Retry-After"] = Values.ToStr(retry);
        }
        result.Cookies.AddRange(RequestHooks.Finish(request));
        return result;
    }
}

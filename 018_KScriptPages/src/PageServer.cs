using System.Globalization;
using System.Net;
using System.Text;
using KScript.Output;
using KScript.Runtime;
using KScript.Runtime.Timing;
using KScript.Style;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace KScript.Pages;

/// <summary>A small HTTP server that serves a <see cref="PageSite"/>.</summary>
public static class PageServer
{
    /// <summary>The largest JSON body the live protocol accepts.</summary>
    public const int MaxLiveBodyBytes = 1 << 20;

    /// <summary>The default upload size limit: 8 MB.</summary>
    public const long DefaultUploadLimit = 8L << 20;

    /// <summary>The default JSON and form body size limit: 1 MB.</summary>
    public const long DefaultBodyLimit = 1L << 20;

    /// <summary>The request variable that carries uploaded files to the live protocol.</summary>
    public const string LiveFilesKey = "__kscriptLiveFiles";

    /// <summary>What the browser sees instead of a page's real error when hide_error_details is on.</summary>
    public const string HiddenErrorMessage = "Something went wrong on our side. Please try again later.";

    /// <summary>Run the server for a folder, until <paramref name="stop"/> is cancelled.</summary>
    public static Task<int> RunAsync(string siteFolder, int port, string host, TextWriter log, CancellationToken stop = default)
    {
        return RunAsync(new PageSite(siteFolder), port, host, log, handler: null, onStarted: null, stop: stop);
    }

    /// <summary>Run the server for a site, using <paramref name="handler" /> instead of the built-in page engine.</summary>
    public static async Task<int> RunAsync(PageSite site, int port, string host, TextWriter? log,
        Func<HttpRequest, Task<PageResult>>? handler, CancellationToken stop = default,
        Action<string>? onStarted = null, string? reloadRoot = null)
    {
        var cli = log is null ? null : new CliOutput(log);
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = site.Root });
        // Host logging is cleared, so request lines reach the console only through cli.
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(o =>
        {
            o.AddServerHeader = false;          // don't advertise Kestrel
            // "localhost" listens on the loopback interfaces and "*" on every IPv4 interface.
            // Anything else must parse as an IP address, or IPAddress.Parse throws before the
            // server starts.
            if (host == "localhost") o.ListenLocalhost(port);
            else o.Listen(IPAddress.Parse(host == "*" ? "0.0.0.0" : host), port);
        });
        var app = builder.Build();
        // A project server hands run_server a reload root, so saving a page reloads its browser tabs.
        BrowserReload? reload = reloadRoot is null ? null : new BrowserReload(reloadRoot);
        string url;
        try
        {
            var types = new FileExtensionContentTypeProvider();
            app.Run(async http =>
            {
                // With live reload on, its script and its event stream are answered here.
                if (reload is not null && await reload.TryHandleAsync(http, stop)) return;
                // Scripts run for this request fetch only where http.outbound.allow lets them.
                OutboundPolicy.Current = site.Outbound;
                var start = DateTime.UtcNow;
                // One deadline covers the whole request.
                using var deadline = RequestDeadline.Start(site.RequestTimeout, http.RequestAborted);
                // The live stream is bound before the page runs and completed only after errors
                // and response problems have become a reply. That way it sees the same status the
                // browser gets.
                await using var live = await LiveActionStream.BindAsync(http);
                PageResult result;
                try
                {
                    // A handler that leaves the request (null) lets the pages answer it.
                    result = (handler is not null ? await handler(http.Request) : null)
                        ?? await HandleAsync(site, http.Request, types);
                }
                catch (Exception ex) when (deadline?.Expired == true && ex is OperationCanceledException or KScriptException)
                {
                    // Only a deadline that has really run out becomes a 503.
                    result = TimedOut(deadline, !site.HideErrorDetails);
                }
                catch (LiveExpiredException ex)
                {
                    // The post let the page move on without waiting for an earlier post's reply.
                    result = new PageResult { Status = 409, ContentType = "text/plain; charset=utf-8", Body = ex.Message };
                }
                catch (OperationCanceledException)
                {
                    return;     // the client went away; there is nobody to answer
                }
                catch (PageException ex)
                {
                    cli?.Error(ex.ToString());
                    result = ErrorPage(ex, details: !site.HideErrorDetails);
                }
                // A static file's headers are built by StaticFile itself. Only page results are
                // checked before being written.
                if (result.FilePath is null)
                {
                    var responseProblem = ResponseProblem(result);
                    if (responseProblem is not null)
                    {
                        cli?.Error(responseProblem);
                        result = new PageResult
                        {
                            Status = 500,
                            Body = site.HideErrorDetails ? HiddenErrorMessage : responseProblem,
                        };
                    }
                }
                if (reload is not null) BrowserReload.Inject(result, http.Request, reload.Revision);
                await live.CompleteAsync(result.Status, deadline);
                http.Response.StatusCode = result.Status;
                http.Response.ContentType = result.ContentType;
                // Headers replace any value already set. Cookies are appended, so several
                // Set-Cookie lines all go out.
                foreach (var header in result.Headers) http.Response.Headers[header.Key] = header.Value;
                foreach (var cookie in result.Cookies) http.Response.Headers.Append("Set-Cookie", cookie);
                // A static file sends Content-Length and lets the host answer the request's Range header.
                if (result.FilePath is not null)
                {
                    await http.Response.SendFileAsync(result.FilePath);
                    cli?.Line($"{http.Request.Path} {http.Response.StatusCode} {(DateTime.UtcNow - start).TotalMilliseconds:0}ms");
                    return;
                }
                // A client that goes away cancels the write through RequestAborted.
                if (result.BodyBytes is not null) await http.Response.Body.WriteAsync(result.BodyBytes, http.RequestAborted);
                else await http.Response.WriteAsync(result.Body, http.RequestAborted);
                cli?.Line($"{http.Request.Path} {http.Response.StatusCode} {(DateTime.UtcNow - start).TotalMilliseconds:0}ms");
            });
            url = host == "localhost" ? $"http://localhost:{port}" : $"http://{host}:{port}";
            // A slot that is already taken fails in StartAsync, before anything is printed.
            try
            {
                await app.StartAsync(stop);         // returns once the socket is bound
                if (onStarted is null && cli is not null)
                {
                    cli.NewLine();
                    cli.Info($"Serving [{site.Root}] on [{url}].");
                    cli.NewLine();
                    cli.Comment("  Press Ctrl+C to stop the server");
                    cli.NewLine();
                }
                onStarted?.Invoke(url);
                await app.WaitForShutdownAsync(stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            await app.StopAsync();
            return 0;
        }
        finally { reload?.Dispose(); }
    }

    /// <summary>Text made safe for a log line: control characters become %XX.</summary>
    public static string LogText(string text)
    {
        // Text with no control character is returned as the same string, with no copy. "a\nb"
        // becomes "a%0Ab".
        if (!text.Any(char.IsControl)) return text;
        var made = new StringBuilder(text.Length + 8);
        foreach (var c in text) made.Append(char.IsControl(c) ? "%" + ((int)c).ToString("X2", CultureInfo.InvariantCulture) : c);
        return made.ToString();
    }

    /// <summary>What is sent back when the request's timeout runs out: 503, how long there was, and a Retry-After for the next try.</summary>
    internal static PageResult TimedOut(RequestDeadline deadline, bool details)
    {
        // The 500 page is reused and turned into a 503. Retry-After asks the client to wait 5
        // seconds.
        var result = ErrorPage(new PageException(deadline.Message), details);
        result.Status = 503;
        result.Headers["Retry-After"] = "5";
        return result;
    }

    // A file on disk: a conditional GET (If-None-Match, then If-Modified-Since) answered with 304, else handed to
    // the host to stream. The reply pins an ETag from the size and time changed, second resolution, so the
    // header text reproduces it; the host still answers the Range header on top.
    internal static PageResult StaticFile(HttpRequest request, string full, string contentType)
    {
        var info = new FileInfo(full);
        // Last-Modified and If-Modified-Since carry whole seconds only, so the time is cut to the
        // second. Without it, a file changed at 12:30:05.700 would never be <= the 12:30:05 date
        // the client echoes back, and would never get a 304.
        var changed = new DateTimeOffset(info.LastWriteTimeUtc.Ticks - info.LastWriteTimeUtc.Ticks % TimeSpan.TicksPerSecond, TimeSpan.Zero);
        // The ETag is the size and the Unix seconds in hex, quotes included. A 4096-byte file
        // changed at 1,700,000,000 s gives "1000-6553f100", so the client's quoted text compares
        // to it directly.
        var tag = $"\"{info.Length:x}-{changed.ToUnixTimeSeconds():x}\"";
        var result = new PageResult { ContentType = contentType, FilePath = full };
        result.Headers["Last-Modified"] = changed.ToString("R", CultureInfo.InvariantCulture);
        result.Headers["ETag"] = tag;
        // The client's tags match by their text; a leading W/ doesn't count.
        var match = request.Headers.IfNoneMatch.ToString();
        // When If-None-Match is present it decides alone, and If-Modified-Since is ignored even if
        // no tag matches. "*" matches any file. TrimStart drops every leading W and / character,
        // so W/"1000-6553f100" compares as "1000-6553f100".
        var unchanged = match.Length > 0
            ? match.Split(',').Any(t => t.Trim() == "*" || t.Trim().TrimStart('W', '/') == tag)
            : DateTimeOffset.TryParse(request.Headers.IfModifiedSince.ToString(),
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var since)
              && changed <= since;
        // Only GET and HEAD are answered with 304. Any other method still gets the file and its
        // validators.
        if (unchanged && (HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method)))
        {
            result.Status = 304;
            // With no file path the server writes Body instead of streaming the file, and the
            // reply goes through the response checks like any generated one.
            result.FilePath = null;
        }
        return result;
    }

    /// <summary>Handle one request and produce a response. This is what the server awaits for each request.</summary>
    public static async Task<PageResult> HandleAsync(PageSite site, HttpRequest request, FileExtensionContentTypeProvider? types = null)
    {
        types ??= new FileExtensionContentTypeProvider();

        // These fixed paths are checked before the site's routes, so a site file at either path is
        // never served.
        if (request.Path.Value == "/_ks/live.js")
        {
            return new PageResult { ContentType = "text/javascript; charset=utf-8", Body = PageLive.Script };
        }

        // A page's live posts arrive here, as JSON carrying the page's location, and only as POST.
        if (request.Path.Value == "/_ks/live")
        {
            if (!HttpMethods.IsPost(request.Method)) return new PageResult { Status = 405, Body = "POST only" };
            // A project in memory has no action to run, so the browser's post falls back to the form.
            if (site.RenderPage is not null) return new PageResult { Status = 409, Body = "Reload the page to continue." };
            var (liveValues, liveProblem) = await ReadPageRequestAsync(request, live: true, site.UploadLimit, site.BodyLimit);
            if (liveProblem is not null) return liveProblem;
            return HandleLive(site, (string)liveValues!["body"]!, liveValues);
        }

        var route = site.Resolve(request.Path.Value);
        // A live post from a project's page is answered only by a page, or by the project's own 404 page.
        var live = site.RenderPage is not null && IsLiveRequest(request);
        var notFoundPage = route.Kind == PageRoute.RouteKind.NotFound
            && site.RenderPage is not null
            && File.Exists(Path.Combine(site.Root, "_404.html"));
        if (live && route.Kind != PageRoute.RouteKind.Page && !notFoundPage)
        {
            return new PageResult { Status = 409 };
        }
        switch (route.Kind)
        {
            case PageRoute.RouteKind.Static:
            {
                var full = Path.Combine(route.Folder ?? site.Root, route.File);
                // A file with an unknown extension goes out as application/octet-stream.
                if (!types.TryGetContentType(full, out var type)) type = "application/octet-stream";
                return StaticFile(request, full, type);
            }
            case PageRoute.RouteKind.Stylesheet:
            {
                PageResult output;
                try
                {
                    // A stylesheet may read files from the site folder, but writes none.
                    var css = Stylesheets.Compile(Path.Combine(site.Root, route.File), null, host =>
                    {
                        host.FileRoot = site.Root;
                        host.FileRootName = "the site folder";
                        host.CanWriteFiles = false;
                    });
                    output = new PageResult { ContentType = "text/css; charset=utf-8", Body = css };
                }
                catch (KScriptException ex)
                {
                    // With details hidden, the error is rethrown, so the stylesheet comment never
                    // carries the report.
                    if (site.HideErrorDetails) throw;
                    output = new PageResult
                    {
                        Status = 500,
                        ContentType = "text/css; charset=utf-8",
                        Body = "/* " + ErrorReport.Format(ex).Replace("*/", "* /") + " */",
                    };
                }
                return output;
            }
            case PageRoute.RouteKind.Page:
            {
                var (values, responseProblem) = await ReadPageRequestAsync(request, live, site.UploadLimit, site.BodyLimit);
                if (responseProblem is not null) return responseProblem;
                // The route's locale overrides any value of that field taken from the request.
                if (route.Locale is not null) values![RequestFields.Locale.Name] = route.Locale;
                // A project renders its pages itself; a folder renders them from its files.
                var page = site.RenderPage is not null
                    ? site.RenderPage(route, values!)
                    : PageRenderer.RenderFile(new PageContext(site.Root, values!) { StartupConfig = site.StartupConfig }, route.File, route.Params);
                // Cookies from request hooks are added after the page renders, next to the page's
                // own.
                page.Cookies.AddRange(RequestHooks.Finish(values!));
                return page;
            }
            default:
                // A folder with its own _404.html gets that page back in place of a built-in error.
                if (File.Exists(Path.Combine(site.Root, "_404.html")))
                {
                    var (values, responseProblem) = await ReadPageRequestAsync(request, live, site.UploadLimit, site.BodyLimit);
                    if (responseProblem is not null) return responseProblem;
                    if (site.RenderPage is null)
                    {
                        var custom = PageRenderer.RenderFile(
                            new PageContext(site.Root, values!) { StartupConfig = site.StartupConfig },
                            "_404.html",
                            null);
                        // A folder's 404 page always answers 404, whatever status it set.
                        custom.Status = 404;
                        return custom;
                    }
                    var found = site.RenderPage(new PageRoute { Kind = PageRoute.RouteKind.Page, File = "_404.html" }, values!);
                    // For a live post the page's own status is kept. Otherwise a 200 becomes 404,
                    // and any other status the page set stays.
                    if (!live && found.Status == 200) found.Status = 404;
                    found.Cookies.AddRange(RequestHooks.Finish(values!));
                    return found;
                }
                return new PageResult { Status = 404, Body =
                    "<!doctype html><title>Not found</title><h1>Not found</h1><p>" +
                    Values.HtmlEscape(request.Path.Value ?? "") + "</p>" };
        }
    }

    /// <summary>Render and return the protocol's answer for a page at the location it names.</summary>
    public static PageResult HandleLive(PageSite site, string json, Dictionary<string, object?> request)
    {
        string path;
        LiveEvent? trigger;
        try
        {
            (path, trigger) = PageLive.ParseRequest(json, false);
        }
        catch (LiveExpiredException ex)
        {
            // The post named an action that no longer exists.
            return new PageResult { Status = 409, ContentType = "text/plain; charset=utf-8", Body = ex.Message };
        }
        // The page runs at the location the post names, so its path and query come from there.
        var location = new Uri(new Uri("http://localhost"), path);
        request[RequestFields.Path.Name] = location.AbsolutePath;
        request[RequestFields.Url.Name] = location.PathAndQuery;
        request[RequestFields.Query.Name] = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(location.Query)
            .ToDictionary(q => q.Key, q => (object?)q.Value.ToString());
        var route = site.Resolve(location.AbsolutePath);
        // Live posts are answered only by pages; any other route gives 404.
        if (route.Kind != PageRoute.RouteKind.Page) return new PageResult { Status = 404, Body = "Page not found." };
        if (route.Locale is not null) request[RequestFields.Locale.Name] = route.Locale;
        var context = new PageContext(site.Root, request) { Live = trigger, StartupConfig = site.StartupConfig };
        try
        {
            return PageRenderer.RenderFile(context, route.File, route.Params);
        }
        catch (LiveExpiredException ex)
        {
            return new PageResult { Status = 409, ContentType = "text/plain; charset=utf-8", Body = ex.Message };
        }
        catch (PageException ex)
        {
            return new PageResult { Status = 500, ContentType = "text/plain; charset=utf-8",
                Body = site.HideErrorDetails ? HiddenErrorMessage : ErrorReport.Format(ex) };
        }
    }

    /// <summary>Turn an HTTP request into a Request dictionary.</summary>
    public static Task<Dictionary<string, object?>> BuildRequestAsync(HttpRequest request) => BuildRequestAsync(request, null, DefaultUploadLimit, DefaultBodyLimit);

    /// <summary>True when the browser sent the live protocol's post.</summary>
    public static bool IsLiveRequest(HttpRequest request)
    {
        return HttpMethods.IsPost(request.Method) && request.Headers.ContainsKey("X-KScript-Live");
    }

    // The status line and the response headers come from the page and are written as-is, so a value the HTTP format
    // doesn't allow can't reach the wire: .NET would fail mid-response with one raw core-function message.
    internal static string? ResponseProblem(PageResult result)
    {
        // The status line carries exactly three digits, so 100 to 999 is the whole range; 42 or
        // 1000 is refused.
        if (result.Status < 100 || result.Status > 999)
        {
            return $"{result.Status} isn't an HTTP status. Use a status from 100 to 999, such as 200, 302 or 404.";
        }
        // A Location value may carry non-ASCII (an IRI), which .NET rejects when it writes the response headers,
        // so it goes out in its URI form: spaces, backslashes and non-ASCII bytes are %XX-encoded, the rest is
        // left alone, and a value already in URI form passes through untouched.
        if (result.Headers.TryGetValue("Location", out var location) && location is not null
            && !location.Any(char.IsControl))
        {
            // A Location holding a control character skips this encoding, so the control-character
            // check below still rejects it rather than sending it %XX-encoded.
            result.Headers["Location"] = EncodeNonAscii(location);
        }
        // Content-Type and each Set-Cookie are checked with the other headers, since they are
        // written to the response the same way.
        foreach (var header in result.Headers
            .Append(new KeyValuePair<string, string>("Content-Type", result.ContentType))
            .Concat(result.Cookies.Select(cookie => new KeyValuePair<string, string>("Set-Cookie", cookie))))
        {
            // A name fails on any character at or below space, above '~', or ':'. "X-Id" passes
            // and "X Id" fails.
            if (header.Key.Length == 0 || header.Key.Any(c => c <= 0x20 || c > 0x7E || c == ':'))
            {
                return $"'{header.Key}' can't be the name of a response header. Use letters, digits and hyphens.";
            }
            if (header.Value is not null)
            {
                if (header.Value.Any(char.IsControl))
                    return $"The {header.Key} response header has a line break or control character in its value, which HTTP doesn't allow.";
                if (header.Value.Any(c => c > 0x7E))
                    return $"The {header.Key} response header has a character outside ASCII in its value, which HTTP doesn't allow. Encode the value first, for example with ->url_encode().";
            }
        }
        return null;
    }

    // The URI form of a header value: printable ASCII passes through (% included, so anything already encoded
    // survives unchanged); everything else goes out as its UTF-8 bytes, each %XX-encoded.
    private static string EncodeNonAscii(string text)
    {
        // "/a%20b" comes back unchanged. "/café x" becomes "/caf%C3%A9%20x", and a backslash
        // becomes %5C.
        if (text.All(c => c is > ' ' and <= '~' and not '\\')) return text;
        var made = new StringBuilder(text.Length + 16);
        foreach (var b in Encoding.UTF8.GetBytes(text))
        {
            // Each byte of a multi-byte UTF-8 character is 0x80 or above, so every one gets its
            // own %XX.
            if (b is > 0x20 and <= 0x7E and not (byte)'\\') made.Append((char)b);
            else made.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return made.ToString();
    }

    /// <summary>Read a request's values, or the reply to send when its body can't be read.</summary>
    public static async Task<(Dictionary<string, object?>? Values, PageResult? Problem)> ReadPageRequestAsync(
        HttpRequest request, bool live, long uploadLimit = DefaultUploadLimit, long bodyLimit = DefaultBodyLimit)
    {
        try
        {
            return await ReadRequestAsync(request, live, uploadLimit, bodyLimit);
        }
        catch (Exception ex) when (BodyProblem(ex) is int status)
        {
            return (null, BodyError(status));
        }
    }

    // What a body read died of turns into the reply a browser gets instead of ours.
    internal static int? BodyProblem(Exception ex) => ex switch
    {
        BadHttpRequestException { StatusCode: var status } => status,
        InvalidDataException { Message: var message } => message.Contains("limit", StringComparison.OrdinalIgnoreCase) ? 413 : 400,
        IOException => 400,
        _ => null
    };

    /// <summary>The short reason sent when a request body can't be read.</summary>
    public static string BodyErrorMessage(int status) => status == 413
        ? "The request is too large."
        : "The request body could not be read.";

    // The short page sent back when a body can't be read: only the numbers this can produce.
    internal static PageResult BodyError(int status)
    {
        var reason = Microsoft.AspNetCore.WebUtilities.ReasonPhrases.GetReasonPhrase(status);
        var message = BodyErrorMessage(status);
        return new PageResult { Status = status, Body =
            $"<!doctype html><meta charset=\"utf-8\"><title>{status} {reason}</title><h1>{status} {reason}</h1><p>{message}</p>" };
    }

    private static async Task<(Dictionary<string, object?>? Values, PageResult? Problem)> ReadRequestAsync(HttpRequest request, bool live, long uploadLimit, long bodyLimit)
    {
        if (!live)
        {
            return (await BuildRequestAsync(request, null, uploadLimit, bodyLimit), null);
        }
        // A live post needs a parseable content type; a missing or malformed one gets 415.
        if (!System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(request.ContentType, out var contentType))
        {
            return (null, new PageResult { Status = 415 });
        }
        if (string.Equals(contentType.MediaType, "multipart/form-data", StringComparison.OrdinalIgnoreCase))
        {
            return await ReadLiveUploadAsync(request, uploadLimit);
        }
        if (!string.Equals(contentType.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
        {
            return (null, new PageResult { Status = 415 });
        }
        // Stream the body with a hard cap, so a request with no honest length can't grow
        // memory without limit.
        if (request.ContentLength > DefaultBodyLimit)
        {
            return (null, new PageResult { Status = 413 });
        }
        // The declared length is refused before any read. The loop then catches a body that
        // declared no length or sent more than it said.
        using var bytes = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await request.Body.ReadAsync(buffer, request.HttpContext.RequestAborted)) > 0)
        {
            // The size is checked before the write, so the buffer never grows past the cap.
            if (bytes.Length + read > DefaultBodyLimit) return (null, new PageResult { Status = 413 });
            bytes.Write(buffer, 0, read);
        }
        // GetBuffer avoids a copy, and only its first Length bytes are decoded.
        return (await BuildRequestAsync(request, Encoding.UTF8.GetString(bytes.GetBuffer(), 0, (int)bytes.Length), uploadLimit, bodyLimit), null);
    }

    // Read a request body as text, stopping at the limit instead of buffering the whole of it.
    private static async Task<string> ReadBodyAsync(HttpRequest request, long limit)
    {
        // A declared length over the limit is refused before any byte is read. With a 1 MB limit,
        // a 2 MB Content-Length gets 413 at once.
        if (request.ContentLength > limit) throw new BadHttpRequestException("The request is too large.", 413);
        // The host's own body limit is lowered to ours while it can still be changed; it is read-only once reading has begun.
        var capping = request.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        // The host limit is only ever lowered. A host limit already below ours stays as it is.
        if (capping is not null && !capping.IsReadOnly && (capping.MaxRequestBodySize is null || capping.MaxRequestBodySize > limit)) capping.MaxRequestBodySize = limit;
        using var bytes = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await request.Body.ReadAsync(buffer, request.HttpContext.RequestAborted)) > 0)
        {
            // The size is checked before the write, so memory stays within the limit even without
            // a Content-Length.
            if (bytes.Length + read > limit) throw new BadHttpRequestException("The request is too large.", 413);
            bytes.Write(buffer, 0, read);
        }
        using var reader = new StreamReader(new MemoryStream(bytes.GetBuffer(), 0, (int)bytes.Length), Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    // The cap on a multipart body: the upload limit plus room for the text fields and the parts' headers.
    // The host's own body limit is lowered to it while it can still be changed.
    private static long CapMultipartBody(HttpRequest request, long uploadLimit)
    {
        // With the defaults this is 8 MB + 1 MB + 64 KB = 9,502,720 bytes.
        var boundary = uploadLimit + DefaultBodyLimit + (64L << 10);
        var capping = request.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        if (capping is not null && !capping.IsReadOnly && (capping.MaxRequestBodySize is null || capping.MaxRequestBodySize > boundary)) capping.MaxRequestBodySize = boundary;
        return boundary;
    }

    // Uploaded files keep their input names; names repeat, so each name gets a list of files.
    private static async Task<Dictionary<string, object?>?> ReadFilesAsync(HttpRequest request, Microsoft.AspNetCore.Http.IFormCollection form)
    {
        var files = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var file in form.Files)
        {
            // A file part without an input name fails the whole read with null, which the callers
            // turn into 400.
            if (string.IsNullOrEmpty(file.Name)) return null;
            // A file input left empty sends a part with no bytes and no file name, and it is
            // skipped.
            if (file.Length == 0 && string.IsNullOrEmpty(file.FileName)) continue;      // an empty file input
            var bytes = new byte[(int)file.Length];
            using (var content = file.OpenReadStream())
            {
                await content.ReadExactlyAsync(bytes, request.HttpContext.RequestAborted);
            }
            if (!files.TryGetValue(file.Name, out var list)) files[file.Name] = list = new List<object?>();
            // A Windows client may send the path it was chosen from; only the file name is kept.
            ((List<object?>)list!).Add(UploadEntry(Path.GetFileName(file.FileName.Replace('\\', '/')), file.ContentType, bytes));
        }
        return files;
    }

    /// <summary>One uploaded file: name, type and size, plus the contents as a base64 string.</summary>
    public static Dictionary<string, object?> UploadEntry(string name, string? type, byte[] bytes) => new()
    {
        ["name"] = name,
        ["type"] = string.IsNullOrEmpty(type) ? "application/octet-stream" : type,
        ["size"] = (double)bytes.Length,
        ["bytes"] = Base64Type.EncodeBytes(bytes),
    };

    /// <summary>Build the Request a live post's page runs with: its JSON plus its uploaded files, capped together.</summary>
    private static async Task<(Dictionary<string, object?>? Values, PageResult? Problem)> ReadLiveUploadAsync(HttpRequest request, long uploadLimit)
    {
        var cap = CapMultipartBody(request, uploadLimit);
        // A declared length over the body cap is refused before the form is parsed.
        if (request.ContentLength > cap) return (null, new PageResult { Status = 413 });
        var form = await new Microsoft.AspNetCore.Http.Features.FormFeature(request,
                new Microsoft.AspNetCore.Http.Features.FormOptions { MultipartBodyLengthLimit = cap, ValueLengthLimit = MaxLiveBodyBytes })
            .ReadFormAsync(request.HttpContext.RequestAborted);
        // The body cap leaves room for fields, but the files alone must still fit the upload
        // limit.
        if (form.Files.Sum(file => file.Length) > uploadLimit) return (null, new PageResult { Status = 413 });
        // The post's JSON travels as the form's body field.
        var json = form["body"].ToString();
        var files = await ReadFilesAsync(request, form);
        if (files is null) return (null, new PageResult { Status = 400 });
        // The JSON is passed in as the body, so BuildRequestAsync doesn't try to read the
        // already-consumed stream again.
        var values = await BuildRequestAsync(request, json, uploadLimit, DefaultBodyLimit);
        // Uploaded files travel beside the fields, under a key the protocol reserves.
        values[LiveFilesKey] = files;
        return (values, null);
    }

    private static async Task<Dictionary<string, object?>> BuildRequestAsync(HttpRequest request, string? readBody, long uploadLimit, long bodyLimit)
    {
        // A query key that repeats becomes a list, so ?a=1&a=2 gives ["1","2"].
        var query = request.Query.ToDictionary(q => q.Key, q => RequestValue(q.Value));
        // Header names are lowercased so pages look them up without case. A repeated header's
        // values are joined with commas.
        var headers = request.Headers.ToDictionary(h => h.Key.ToLowerInvariant(), h => (object?)h.Value.ToString());
        var cookies = request.Cookies.ToDictionary(c => c.Key, c => (object?)c.Value);
        var form = new Dictionary<string, object?>();
        var files = new Dictionary<string, object?>(StringComparer.Ordinal);
        var body = readBody ?? string.Empty;
        // A body already read by the caller means nothing here reads the stream again.
        if (readBody is null && request.HasFormContentType && !IsUrlEncodedForm(request))
        {
            // A multipart body is capped before it is parsed, and its files again once they are known.
            var cap = CapMultipartBody(request, uploadLimit);
            if (request.ContentLength > cap) throw new BadHttpRequestException("The request is too large.", 413);
            var multipart = await new Microsoft.AspNetCore.Http.Features.FormFeature(request,
                    new Microsoft.AspNetCore.Http.Features.FormOptions { MultipartBodyLengthLimit = cap, ValueLengthLimit = MaxLiveBodyBytes })
                .ReadFormAsync(request.HttpContext.RequestAborted);
            foreach (var field in multipart) form[field.Key] = RequestValue(field.Value);
            if (multipart.Files.Sum(file => file.Length) > uploadLimit) throw new BadHttpRequestException("The request is too large.", 413);
            // A file without an input name makes the whole request a 400.
            files = await ReadFilesAsync(request, multipart) ?? throw new BadHttpRequestException("A file has no input name.", 400);
        }
        else if (readBody is null && request.HasFormContentType)
        {
            body = await ReadBodyAsync(request, bodyLimit);
            foreach (var field in UrlEncodedForm(body)) form[field.Key] = field.Value;
        }
        // Any other body, chunked or with a length, is kept as text under body.
        else if (readBody is null && (request.ContentLength > 0 || request.Headers.ContainsKey("Transfer-Encoding")
            || (request.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestBodyDetectionFeature>()?.CanHaveBody ?? false)))
        {
            // A body the host reports as present, without Content-Length or Transfer-Encoding, is
            // read here too.
            body = await ReadBodyAsync(request, bodyLimit);
        }
        var result = new Dictionary<string, object?>
        {
            [RequestFields.Method.Name] = request.Method,
            [RequestFields.Scheme.Name] = request.Scheme,
            [RequestFields.Path.Name] = request.Path.Value ?? "/",
            [RequestFields.Url.Name] = (request.Path.Value ?? "/") + request.QueryString.Value,
            [RequestFields.Query.Name] = query,
            [RequestFields.Form.Name] = form,
            [RequestFields.Files.Name] = files,
            [RequestFields.Headers.Name] = headers,
            [RequestFields.Cookies.Name] = cookies,
            [RequestFields.Body.Name] = body,
            [RequestFields.Params.Name] = new Dictionary<string, object?>(),
            [RequestFields.RouteInfo.Name] = null
        };
        LiveActionStream.Bind(request, result);
        return result;
    }

    private static bool IsUrlEncodedForm(HttpRequest request) => IsUrlEncodedForm(request.ContentType);

    // The URL-encoded form's media type: the check an HTTP framework and a browser share.
    public static bool IsUrlEncodedForm(string? contentType)
    {
        return System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(contentType, out var type)
            && string.Equals(type.MediaType, "application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A URL-encoded form body: one text field per name, and a name that repeats becomes a list.</summary>
    public static Dictionary<string, object?> UrlEncodedForm(string body)
    {
        var fields = new Dictionary<string, object?>();
        using var reader = new Microsoft.AspNetCore.WebUtilities.FormReader(body ?? string.Empty);
        foreach (var next in reader.ReadForm()) fields[next.Key] = RequestValue(next.Value);
        return fields;
    }

    // One request value: the text for a single value (empty for none), a list of texts for several.
    internal static object? RequestValue(Microsoft.Extensions.Primitives.StringValues values)
    {
        // A single value and no value both give text, "1" and "" respectively. Two or more give a
        // list, with null entries turned into "".
        if (values.Count <= 1) return values.ToString();
        return values.Select(v => (object?)(v ?? string.Empty)).ToList();
    }

    /// <summary>The HTTP 500 page that shows the error as KScript text.</summary>
    public static PageResult ErrorPage(Exception ex) => ErrorPage(ex, true);

    /// <summary>The HTTP 500 page; without details it is the fixed line a running server shows instead.</summary>
    public static PageResult ErrorPage(Exception ex, bool details)
    {
        if (!details)
        {
            // The hidden page carries no text from the exception.
            return new PageResult { Status = 500, Body =
                "<!doctype html><meta charset=\"utf-8\"><title>500 Internal Server Error</title><h1>500 Internal Server Error</h1><p>" + HiddenErrorMessage + "</p>" };
        }
        var report = ErrorReport.Format(ex);
        return new PageResult { Status = 500, Body =
            "<!doctype html><meta charset=\"utf-8\"><title>KScript error</title>" +
            "<style>body{font:15px/1.5 system-ui,sans-serif;margin:40px;color:#222}" +
            "pre{background:#f6f4f1;padding:16px;border-radius:8px;white-space:pre-wrap}</style>" +
            "<h1>KScript error</h1><pre>" + Values.HtmlEscape(report) + "</pre>" };
    }
}

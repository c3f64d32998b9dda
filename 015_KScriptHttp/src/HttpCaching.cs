using KScript.Auth;
using KScript.Caching;
using KScript.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace KScript.Http;

/// <summary>
/// Cache-Control and ETag. The pipeline works with whole `HttpResponse` values
/// declaratively: a middleware runs below the handler and gets the response back,
/// so setting a header afterwards is the natural shape and `@etag()` just throws a
/// 304 abort, the same way every other short answer is raised.
/// </summary>
internal static class HttpCaching
{
    /// <summary>
    /// The directives a `Cache-Control` header can carry. A number means
    /// `max-age=<number>`, so `@json body cache_control:300` reads the way it sounds;
    /// spelled directives (`public`, `private`, `no-store`, `max-age=60`) pass through.
    /// `private` and `no-store` keep a logged-in page out of a shared cache.
    /// </summary>
    public static string CacheControl(string? text)
    {
        var parts = new List<string>();
        var timed = false; // a max-age without a visibility says public
        foreach (var raw in (text ?? string.Empty).Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Lowercases and removes spaces, so "Max_Age = 60" becomes max-age=60 before it is
            // checked.
            var part = raw.ToLowerInvariant().Replace("max_age", "max-age").Replace(" ", "");
            // Only a bare number such as 300 turns into max-age=300 and sets timed. A spelled
            // max-age=60 is kept as written.
            if (part.All(char.IsDigit)) { parts.Add("max-age=" + part); timed = true; continue; }
            var equals = part.IndexOf('=');
            // Needs a name before the '=' and a non-empty all-digit value, so "=60" and "max-age="
            // are both rejected.
            var timedPart = equals > 0 && Timed.Contains(part[..equals]) && part[(equals + 1)..].Length > 0 && part[(equals + 1)..].All(char.IsDigit);
            if (!timedPart && !Flags.Contains(part))
                throw new KScriptException($"'{raw}' isn't a Cache-Control directive. Use a number of seconds (300), {string.Join(", ", Flags)}, or {string.Join(", ", Timed.Select(t => t + "=seconds"))}.", "Http");
            parts.Add(part);
        }
        // Text that is null, empty or only separators ends up here.
        if (parts.Count == 0) throw new KScriptException("Cache-Control needs at least one directive, such as 300 or no-store.", "Http");
        // a max-age with nothing else says the response is public; no-store already implies it
        if (timed && !parts.Any(p => p is "public" or "private" or "no-store")) parts.Insert(0, "public");
        // Repeats collapse, so "300, 300" gives "public, max-age=300".
        return string.Join(", ", parts.Distinct());
    }

    private static readonly string[] Flags = ["public", "private", "no-cache", "no-store", "no-transform", "must-revalidate", "proxy-revalidate", "must-understand", "immutable"];
    private static readonly string[] Timed = ["max-age", "s-maxage", "stale-while-revalidate", "stale-if-error"];

    /// <summary>Strong by default: the same bytes every time. `weak` is the honest answer for dynamic HTML that is not byte-stable.</summary>
    public static string Tag(string text, bool weak = false) => Tag(Encoding.UTF8.GetBytes(text ?? string.Empty), weak);

    private static string Tag(byte[] bytes, bool weak)
    {
        // SHA-256 over the body, cut to 27 URL-safe characters: stable for identical
        // bytes, changed by any difference, and short enough to read in a header
        var hash = SHA256.HashData(bytes);
        // SHA-256 gives 32 bytes, which is 44 Base64 characters with one '=' of padding. Trimming
        // leaves 43, and the first 27 carry 162 bits. '+' and '/' become '-' and '_' so the tag
        // stays URL-safe.
        var token = Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_')[..27];
        return (weak ? "W/" : string.Empty) + $"\"{token}\"";
    }

    public static string Tag(HttpResponse response, bool weak) => response.BodyBytes is { } bytes ? Tag(bytes, weak) : Tag(response.Body, weak);

    /// <summary>`@etag()`'s tag: a string is its own bytes, any other value is its JSON.</summary>
    public static string TagFor(object? value, bool weak) => Tag(value is string s ? s : Values.ToJson(value, false), weak);

    /// <summary>
    /// Whether the request's `If-None-Match` covers a tag. A weak validator is the
    /// same representation by revalidation rules, so a `W/` on either side is
    /// ignored; `*` matches anything that exists.
    /// </summary>
    public static bool Matches(string? ifNoneMatch, string? tag)
    {
        if (string.IsNullOrWhiteSpace(ifNoneMatch) || string.IsNullOrEmpty(tag)) return false;
        // Drops a leading W/ so that W/"abc" and "abc" compare equal, which is weak comparison.
        static string Bare(string t) => t.Trim().StartsWith("W/", StringComparison.Ordinal) ? t.Trim()[2..] : t.Trim();
        // Any comma-separated entry may match, so `"a", W/"b"` covers both tags.
        return ifNoneMatch.Split(',').Any(t => t.Trim() == "*" || Bare(t) == Bare(tag));
    }

    private static bool IsRead(Dictionary<string, object> request)
    {
        var m = Values.ToStr(request["method"]);
        return m is "GET" or "HEAD";
    }

    public static HttpResponse NotModified(HttpResponse response)
    {
        // a 304 keeps the validators the representation was going to carry
        var r = new HttpResponse(304, string.Empty);
        // Copies every header, ETag and Cache-Control included.
        foreach (var entry in response.Headers) r.Headers[entry.Key] = entry.Value;
        return r;
    }

    /// <summary>
    /// ETag: tag whatever comes back, and answer a request whose `If-None-Match`
    /// already holds the tag with `304 Not Modified` and nothing added. Runs below
    /// everything, so the body is the finished page -- what is sent. `etag` is the
    /// strong representation; `etag:weak` marks it as not byte-stable.
    /// </summary>
    public static HttpResponse Etag(string? argument, Dictionary<string, object> request, Func<HttpResponse> next)
    {
        // Trimmed and lowercased, so "Weak" works. An empty argument means strong.
        var weak = argument?.Trim().ToLowerInvariant() switch
        {
            null or "" or "strong" => false,
            "weak" => true,
            _ => throw new KScriptException($"etag:{argument}: use etag, etag:strong or etag:weak.", "Http"),
        };
        var response = next();
        // Only a successful GET or HEAD is tagged, and every other response passes through
        // untouched.
        if (!IsRead(request) || response.Status != 200) return response;
        // a handler that tagged itself (`@etag`) already committed to these bytes
        if (!response.Headers.ContainsKey("ETag")) response.Headers["ETag"] = Tag(response, weak);
        return Matches(BuiltInMiddleware.Header(request, "if-none-match"), Values.ToStr(response.Headers["ETag"])) ? NotModified(response) : response;
    }

    public static HttpResponse SetCacheControl(string? argument, Dictionary<string, object> request, Func<HttpResponse> next)
    {
        if (string.IsNullOrWhiteSpace(argument))
            throw new KScriptException("cache_control needs directives, such as cache_control:300 or cache_control:private;max-age=60.", "Http");
        var header = CacheControl(argument);
        var response = next();
        // cached only when the answer is: a `public` a shared cache is meant to keep
        var cacheable = response.Status is >= 200 and < 300 or 304;
        // A Cache-Control the handler set itself wins over this argument.
        if (IsRead(request) && cacheable && !response.Headers.ContainsKey("Cache-Control"))
            response.Headers["Cache-Control"] = header;
        return response;
    }

    // --- cache_response -------------------------------------------------

    public static HttpResponse CacheResponse(string? argument, RequestContext ctx, Dictionary<string, object> request, Func<HttpResponse> next)
    {
        // duration uses the same grammar as the cache functions: "30", "2min", "1h30m"
        var seconds = CachePackage.Seconds((string.IsNullOrWhiteSpace(argument) ? "60" : argument.Trim()))!.Value;

        // only for an answer shared by everyone: a live page (it tells them when it
        // will refresh) and a signed-in page (served from somebody's session) go down the
        // plain path, uncached and untouched
        if (ctx.Live is not null || !IsRead(request)) return next();
        // Credentials or any cookie skip the shared cache entirely, though the response is still
        // marked MISS.
        if (BuiltInMiddleware.Header(request, "authorization") is not null || BuiltInMiddleware.Header(request, "cookie") is not null
            || request.GetValueOrDefault("cookies") is Dictionary<string, object> cookies && cookies.Count > 0)
        {
            var uncached = next();
            uncached.Headers["X-Cache"] = "MISS";
            return uncached;
        }

        // Each site root gets its own named store, so two apps never share entries.
        var cache = MemoryCacheStore.Named("http:" + ctx.App.SiteRoot);
        // Path and query together form the key, so ?show=2 is stored apart from ?show=3.
        var key = Values.ToStr(request["url"]); // path + query: ?show=2 is its own entry
        if (cache.TryGet(key, out var hit, out _) && hit is Dictionary<string, object> stored)
        {
            // Status is stored as a double, so it goes back through double before becoming an int.
            var response = new HttpResponse((int)(double)stored["status"], (string)stored["body"], (string)stored["type"])
            {
                BodyBytes = stored.TryGetValue("body_bytes", out var raw) && raw is string encoded ? Convert.FromBase64String(encoded) : null,
            };
            foreach (var header in (Dictionary<string, object>)stored["headers"]) response.Headers[header.Key] = header.Value;
            response.Headers["X-Cache"] = "HIT";
            // A hit still honours If-None-Match against the ETag that was stored with it.
            return Matches(BuiltInMiddleware.Header(request, "if-none-match"), response.Headers.TryGetValue("ETag", out var tagged) ? Values.ToStr(tagged) : null)
                ? NotModified(response) : response;
        }

        var fresh = next();
        var cacheControl = fresh.Headers.TryGetValue("Cache-Control", out var raw2) ? Values.ToStr(raw2) : string.Empty;
        // A response that sets a cookie, or a request with a session, is served but never stored.
        var personal = fresh.Headers.ContainsKey("Set-Cookie") || ctx.Auth.SessionId is not null;
        // Only a 200 is stored. The substring test also catches spellings like "no-store" inside a
        // longer header value.
        if (fresh.Status == 200 && !personal
            && !cacheControl.Contains("no-store", StringComparison.OrdinalIgnoreCase) && !cacheControl.Contains("private", StringComparison.OrdinalIgnoreCase))
        {
            cache.Put(key, new Dictionary<string, object>
            {
                ["status"] = (double)fresh.Status,
                ["body"] = fresh.Body,
                ["body_bytes"] = fresh.BodyBytes is { } raw ? Convert.ToBase64String(raw) : null,
                ["type"] = fresh.ContentType,
                ["headers"] = fresh.Headers.ToDictionary(h => h.Key, h => (object)Values.ToStr(h.Value)),
            }, CacheStore.Clock() + TimeSpan.FromSeconds(seconds));
        }
        // The entry was stored before this header was added, so a stored entry never carries
        // X-Cache. A hit sets HIT itself.
        fresh.Headers["X-Cache"] = "MISS";
        return fresh;
    }

    /// <summary>`@etag(value)`: tag the response now, and turn a request that already holds the tag into a 304 at once.</summary>
    public static object? EtagCommand(CallContext c)
    {
        // Outside a request served by kscript serve there is nothing to tag, so this throws.
        var ctx = RequestContext.Current(c.Host) ?? throw c.Error("@etag() works while kscript serve handles a request.", "Http");
        var value = c.Arg(0, "value");
        var weak = c.Has(1, "weak") && Values.Truthy(c.Arg(1, "weak"));
        var tag = TagFor(value, weak);
        // Set before the check, so the 304 below carries the tag as well.
        ctx.ResponseHeaders["ETag"] = tag;
        if (IsRead(ctx.Request) && Matches(BuiltInMiddleware.Header(ctx.Request, "if-none-match"), tag))
        {
            var response = new HttpResponse(304, string.Empty);
            foreach (var entry in ctx.ResponseHeaders) response.Headers[entry.Key] = entry.Value;
            throw new HttpAbortSignal(response);
        }
        return tag;
    }
}

using System.Globalization;
using KScript.Runtime;

namespace KScript.Http;

/// <summary>Links only this app could have made (@signed_url, the signed middleware): the path and query, with an expiry when given, signed with the app's secret.</summary>
internal static class SignedUrls
{
    private const string Purpose = "signed_url";

    /// <summary>The URL with expires= (Unix seconds) when given, then signature= over everything before it.</summary>
    public static string Sign(string url, DateTime? expires)
    {
        if (expires is { } until)
            url += (url.Contains('?') ? "&" : "?") + "expires=" + new DateTimeOffset(until, TimeSpan.Zero).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        return url + (url.Contains('?') ? "&" : "?") + "signature=" + AppSecret.Sign(Purpose, url);
    }

    /// <summary>Whether the request's URL carries a signature that matches it and, when it has an expiry, hasn't run out.</summary>
    public static bool IsValid(Dictionary<string, object?> request, DateTime now)
    {
        var url = Values.ToStr(request.GetValueOrDefault("url"));
        var at = url.LastIndexOf("signature=", StringComparison.Ordinal);
        // The signature is the last query value, so what it signs is everything before its separator.
        if (at < 1 || url[at - 1] is not ('?' or '&')) return false;
        var signature = url[(at + "signature=".Length)..];
        if (signature.Contains('&') || !AppSecret.Verify(Purpose, url[..(at - 1)], signature)) return false;
        var query = request.GetValueOrDefault("query") as Dictionary<string, object?>;
        if (query?.GetValueOrDefault("expires") is { } expires)
            return long.TryParse(Values.ToStr(expires), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)
                && DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime > now;
        return true;
    }
}

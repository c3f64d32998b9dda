namespace KScript.Auth.Provider;

/// <summary>
/// Everything the provider can say, handed back as one value the host builds a
/// response from.
/// </summary>
public sealed class ProviderAnswer
{
    /// <summary>The response body as HTML, or null for none.</summary>
    public string? Html { get; init; }

    /// <summary>The response body as plain text, or null.</summary>
    public string? Text { get; init; }

    /// <summary>The response body to serialise as JSON, or null for none.</summary>
    public object? Json { get; init; }

    /// <summary>The HTTP status, 200 by default.</summary>
    public int Status { get; init; } = 200;

    /// <summary>A Location for a redirect, or null.</summary>
    public string? Location { get; init; }

    /// <summary>Extra response headers, keyed case-insensitively.</summary>
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>`Set-Cookie` values, one per cookie.</summary>
    public List<string> Cookies { get; } = [];

    /// <summary>The KScript page to show, or null when there is none.</summary>
    public string? Page { get; init; }

    /// <summary>This request's values for `Page`, or null.</summary>
    public Dictionary<string, object?>? Values { get; init; }
}

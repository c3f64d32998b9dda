namespace KScript.Auth.Provider;

/// <summary>
/// An application the provider signs in, as read from the clients file.
/// </summary>
public sealed class ProviderClient
{
    /// <summary>The client_id the applications present.</summary>
    public required string Id { get; init; }

    /// <summary>A label for the record; the loader defaults it to the ID.</summary>
    public string? Name { get; init; }

    /// <summary>The addresses code may be returned to.</summary>
    public List<string> RedirectUris { get; init; } = new();

    /// <summary>The addresses a sign-out may be returned to.</summary>
    public List<string> PostLogoutRedirectUris { get; init; } = new();

    /// <summary>`client_secret_basic`, `client_secret_post` or `private_key_jwt`.</summary>
    public required string AuthMethod { get; init; }

    /// <summary>The secret for the client_secret methods, read from the environment
    /// variable the file names; at least 32 characters. Null for private_key_jwt.</summary>
    public string? Secret { get; init; }

    /// <summary>The client's public keys, EC P-256 JWKs with a kid, for private_key_jwt.</summary>
    public List<Dictionary<string, object?>>? Jwks { get; init; }

    /// <summary>An address the client's keys are served at, on the origin of a
    /// redirect_uri. Exclusive with Jwks.</summary>
    public string? JwksUri { get; init; }

    /// <summary>An address asked before the client's account is deleted.</summary>
    public string? AccountDeletionUri { get; init; }

    /// <summary>An address asked for the client's subscription usage of an account.</summary>
    public string? SubscriptionsUri { get; init; }

    /// <summary>Whether subscription usage blocks deletion. Off by default.</summary>
    public bool BlockDeletionWithSubscriptions { get; init; }

    /// <summary>An address asked for the client's part of an account's data export.</summary>
    public string? DataExportUri { get; init; }

    /// <summary>The distinct origins of the redirect and post-logout addresses.</summary>
    public IEnumerable<string> Origins => RedirectUris.Concat(PostLogoutRedirectUris)
                                                        .Select(u => new Uri(u).GetLeftPart(UriPartial.Authority))
                                                        .Distinct();
}

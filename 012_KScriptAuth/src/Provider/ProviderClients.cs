using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Auth.Provider;

/// <summary>
/// Reads the clients file: a JSON list of `ProviderClient` entries, validated as a
/// whole at load so a mistake faults there rather than on some later request: a
/// duplicate client_id, an outbound address off a redirect_uri's origin, a secret
/// shorter than 32 characters, a private_key_jwt client without usable keys, an
/// outbound URL that is not https, &c.
/// </summary>
public static class ProviderClients
{
    /// <summary>Reads and validates the client list.</summary>
    /// <param name="path">The clients file.</param>
    /// <param name="localIssuer">When set, plain http is accepted besides https for
    /// the client's outbound URLs.</param>
    /// <param name="environment">Looks up an environment variable, so substitution is
    /// testable off the real process environment.</param>
    public static Dictionary<string, ProviderClient> Load(
        string path, bool localIssuer, Func<string, string?> environment)
    {
        // The file's absence is checked first so it faults with a config message naming the path
        // rather than an I/O exception.
        if (!File.Exists(path))
            throw new KScriptException($"The provider's clients file {path} isn't there. List the apps that sign in here in it.", "Config");

        object? document;

        // Only parse failures are rewrapped, now prefixed with the path; other exceptions from the
        // read pass through unchanged.
        try { document = Values.ParseJson(File.ReadAllText(path)); }
        catch (KScriptException ex) { throw new KScriptException($"{path} isn't valid JSON: {ex.Message}", "Config"); }

        if (document is not List<object?> entries)
            throw new KScriptException($"{path} must hold a JSON list of clients.", "Config");

        // Ordinal, so client_ids that differ only in case are separate clients.
        var clients = new Dictionary<string, ProviderClient>(StringComparer.Ordinal);

        foreach (var entry in entries)
        {
            if (entry is not Dictionary<string, object?> dict)
                throw new KScriptException($"{path}: each client must be an object.", "Config");

            var loaded = Read(dict, localIssuer, environment);

            // A repeated client_id faults the whole load rather than letting one entry replace the
            // other.
            if (!clients.TryAdd(loaded.Id, loaded))
                throw new KScriptException($"client {loaded.Id} is listed twice.", "Config");
        }

        return clients;
    }

    private static KScriptException Bad(string id, string message) =>
        new($"client {id}: {message}", "Config");

    /// <summary>A list-valued field: it must be a list of strings, and anything else,
    /// absence included, is this client's mistake and faults so.</summary>
    private static List<string> Strings(Dictionary<string, object?> entry, string field, string id)
    {
        // A missing field reads as null, not a list, so absence faults just like a wrong type.
        if (entry.GetValueOrDefault(field) is not List<object?> list || list.Any(v => v is not string))
            throw Bad(id, $"{field} must be a list of addresses.");

        return list.Cast<string>().ToList();
    }

    /// <summary>https, or plain http when the issuer is local.</summary>
    private static bool Http(Uri uri, bool localIssuer) =>
        uri.Scheme == Uri.UriSchemeHttps || (localIssuer && uri.Scheme == Uri.UriSchemeHttp);

    /// <summary>One of the client's own outbound URLs: optional, and when present on
    /// the origin of a registered redirect_uri, travelling https only.</summary>
    private static string? OwnUri(
        Dictionary<string, object?> entry, string field, string id,
        List<string> redirects, bool localIssuer)
    {
        if (entry.GetValueOrDefault(field) is not string raw)
            return null;

        // A malformed address and a wrong scheme give the same message.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || !Http(uri, localIssuer))
            throw Bad(id, $"{field} must be https.");

        // The origin is scheme, host and port, so an http or other-port address on a
        // redirect_uri's host is refused.
        if (!redirects.Any(r => Uri.TryCreate(r, UriKind.Absolute, out var reg) &&
                                reg.GetLeftPart(UriPartial.Authority)
                                == uri.GetLeftPart(UriPartial.Authority)))
            throw Bad(id, $"{field} must be on the same origin as a redirect_uri.");

        // The normalised form is stored, which may differ in spelling from the file's value.
        return uri.ToString();
    }

    private static ProviderClient Read(
        Dictionary<string, object?> e, bool localIssuer, Func<string, string?> environment)
    {
        // Checked before anything else because every later message names the client by this ID.
        if (e.GetValueOrDefault("client_id") is not string id || id.Length == 0)
            throw new KScriptException("Each client needs a client_id.", "Config");

        var redirects = Strings(e, "redirect_uris", id);

        if (redirects.Count == 0)
            throw Bad(id, "redirect_uris must list at least one address.");

        // Absent means an empty list, but a key that is present must still hold a list of strings.
        var postLogout = e.ContainsKey("post_logout_redirect_uris")
            ? Strings(e, "post_logout_redirect_uris", id)
            : new List<string>();

        // This loop is what guarantees that ProviderClient.Origins can build a Uri from every
        // stored address without throwing.
        foreach (var uri in redirects.Concat(postLogout))
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed) || parsed.Fragment.Length > 0)
                throw Bad(id, $"{uri} isn't an absolute address without a #fragment.");
        }

        // private_key_jwt is the default when the client registered public keys.
        var hasKeys = e.ContainsKey("jwks") || e.ContainsKey("jwks_uri");

        // An explicit method wins; without one, registered keys choose private_key_jwt and
        // otherwise client_secret_basic.
        var method = e.GetValueOrDefault("token_endpoint_auth_method") as string
                     ?? (hasKeys ? "private_key_jwt" : "client_secret_basic");

        if (method is not "client_secret_basic" and not "client_secret_post" and not "private_key_jwt")
            throw Bad(id, "token_endpoint_auth_method must be client_secret_basic, client_secret_post or private_key_jwt.");

        string? secret = null;
        string? jwksUri = null;
        List<Dictionary<string, object?>>? keys = null;

        if (method is "private_key_jwt")
        {
            // Conflicting fields are rejected before the keys are read, so each mistake gets its
            // own message.
            if (e.ContainsKey("client_secret_env"))
                throw Bad(id, "private_key_jwt takes jwks or jwks_uri, not client_secret_env.");

            if (e.ContainsKey("jwks") && e.ContainsKey("jwks_uri"))
                throw Bad(id, "give jwks or jwks_uri, not both.");

            if (!hasKeys)
                throw Bad(id, "private_key_jwt needs jwks or jwks_uri.");

            jwksUri = OwnUri(e, "jwks_uri", id, redirects, localIssuer);
            keys = jwksUri is null ? PublicKeys(id, e.GetValueOrDefault("jwks")) : null;
        }
        else
        {
            if (hasKeys)
                throw Bad(id, "jwks and jwks_uri only go with private_key_jwt.");

            var envName = e.GetValueOrDefault("client_secret_env") as string;
            // The file names only the variable. A missing name and an unset variable both fail the
            // length check below.
            secret = envName is null ? null : environment(envName);

            if (secret is null || secret.Length < 32)
                throw Bad(id, $"the environment variable {envName ?? "(client_secret_env)"} " +
                              "must hold a secret of at least 32 characters.");
        }

        // Read before the block flag, which depends on it.
        var subscriptions = OwnUri(e, "subscriptions_uri", id, redirects, localIssuer);

        // A present value that isn't a boolean, such as the string "true", faults instead of
        // silently counting as false.
        if (e.ContainsKey("block_deletion_with_subscriptions") &&
            e["block_deletion_with_subscriptions"] is not bool)
            throw Bad(id, "block_deletion_with_subscriptions must be true or false.");

        // Absent reads as false.
        var block = e.GetValueOrDefault("block_deletion_with_subscriptions") is true;

        if (block && subscriptions is null)
            throw Bad(id, "block_deletion_with_subscriptions needs a subscriptions_uri.");

        return new ProviderClient
        {
            Id = id,
            Name = e.GetValueOrDefault("client_name") as string ?? id,
            RedirectUris = redirects,
            PostLogoutRedirectUris = postLogout,
            AuthMethod = method,
            Secret = secret,
            Jwks = keys,
            JwksUri = jwksUri,
            AccountDeletionUri = OwnUri(e, "account_deletion_uri", id, redirects, localIssuer),
            SubscriptionsUri = subscriptions,
            BlockDeletionWithSubscriptions = block,
            DataExportUri = OwnUri(e, "data_export_uri", id, redirects, localIssuer),
        };
    }

    /// <summary>Checks the inline key set: a kty/crv/kid EC P-256 key with no private part.</summary>
    internal static List<Dictionary<string, object?>> PublicKeys(string id, object? jwks)
    {
        if (jwks is not Dictionary<string, object?> doc ||
            doc.GetValueOrDefault("keys") is not List<object?> { Count: > 0 } keys)
            throw Bad(id, "jwks must hold at least one key.");

        var result = new List<Dictionary<string, object?>>();

        foreach (var k in keys)
        {
            // Only the presence and shape of x and y are checked here; their values are not
            // decoded.
            if (k is not Dictionary<string, object?> key ||
                key.GetValueOrDefault("kty") as string != "EC" ||
                key.GetValueOrDefault("crv") as string != "P-256" ||
                key.GetValueOrDefault("kid") is not string ||
                key.GetValueOrDefault("x") is not string ||
                key.GetValueOrDefault("y") is not string)
                throw Bad(id, "jwks keys must be EC P-256 with a kid.");

            // Any "d" member, whatever its value, counts as a private key.
            if (key.ContainsKey("d"))
                throw Bad(id, "jwks holds a PRIVATE key; give only the public half.");

            // The key is kept as given, including any members beyond those checked.
            result.Add(key);
        }

        return result;
    }
}

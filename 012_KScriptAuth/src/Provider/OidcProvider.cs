/*
 * Serves one app as an OpenID provider. For builds one instance per AuthApp and caches it; the
 * instance reads the provider settings and clients file at once and the signing keys on first use.
 * Handle routes each request by path. Authorize stores a one-time code in provider_codes for the
 * signed-in visitor. Token exchanges that code, after checking the client, redirect_uri and PKCE
 * verifier, for an id_token signed with the first key and an access token kept in provider_tokens,
 * which UserInfo then answers with claims.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using KScript.Projects;
using KScript.Runtime;

namespace KScript.Auth.Provider;

/// <summary>
/// The app as an OpenID provider (http.auth.provider): the apps in the clients file sign their people in here
/// with the authorization code flow and PKCE. Discovery, the key set, /auth (for the signed-in visitor),
/// /token, /me, and signing out at /session/end.
/// </summary>
public sealed class OidcProvider
{
    /// <summary>
    /// One provider per AuthApp, so the settings, clients file and keys are read once per app
    /// rather than on each request.
    /// </summary>
    private static readonly ConcurrentDictionary<AuthApp, OidcProvider> Providers = new();
    private static readonly string[] Paths = ["/.well-known/openid-configuration", "/jwks", "/auth", "/token", "/me", "/session/end", "/session/end/confirm"];

    private readonly AuthApp app;
    private readonly ProviderSettings settings;
    /// <summary>
    /// The keys come from the environment variable that KeysEnv names and are read only when /jwks
    /// or /token first needs them, so construction doesn't depend on that variable.
    /// </summary>
    private readonly Lazy<List<EcKey>> keys;

    private OidcProvider(AuthApp app)
    {
        this.app = app;
        // Both settings checks throw Config errors, which Handle's Validation filter doesn't
        // catch, so For fails for an app without a provider or an issuer.
        settings = app.Settings.Provider ?? throw new KScriptException("The app isn't an OpenID provider: set http.auth.provider in kscript.json.", "Config");
        // Trailing slashes are trimmed so endpoints built as Issuer + "/auth" never get a double
        // slash.
        Issuer = (settings.Issuer ?? throw new KScriptException("http.auth.provider needs its issuer, the address the apps reach this site at.", "Config")).TrimEnd('/');
        // local is true only when the issuer parses as an absolute URI on a loopback host; it is
        // passed to ProviderClients.Load.
        var local = Uri.TryCreate(Issuer, UriKind.Absolute, out var issuer) && issuer.IsLoopback;
        // A relative clients path is resolved against the app's root.
        Clients = ProviderClients.Load(Path.GetFullPath(settings.Clients, app.Root), local, Environment.GetEnvironmentVariable);
        keys = new(() => Jose.PrivateKeys(Environment.GetEnvironmentVariable(settings.KeysEnv), "The environment variable " + settings.KeysEnv));
    }

    /// <summary>The provider of an app, made once.</summary>
    public static OidcProvider For(AuthApp app) => Providers.GetOrAdd(app, a => new OidcProvider(a));

    /// <summary>Whether a path is one of the provider's endpoints.</summary>
    public static bool Handles(string path) => Paths.Contains(path, StringComparer.Ordinal) || path.StartsWith("/auth/", StringComparison.Ordinal);

    public string Issuer { get; }
    public Dictionary<string, ProviderClient> Clients { get; }
    /// <summary>The origins the clients come back to, for the headers that name them.</summary>
    public IEnumerable<string> ClientOrigins => Clients.Values.SelectMany(c => c.Origins).Distinct(StringComparer.Ordinal);

    /// <summary>The account deletion notices waiting in the provider's notices store, sent to the clients that asked for them.</summary>
    public void DeliverNotices(Action<string> log)
    {
        var notices = app.Store("provider_notices");
        foreach (var (key, notice) in notices.All())
        {
            // A notice whose client is unknown or has no AccountDeletionUri has nowhere to go, so
            // it is deleted without being sent.
            if (Clients.GetValueOrDefault(AuthApp.Text(notice.GetValueOrDefault("client_id")) ?? string.Empty)?.AccountDeletionUri is not { } uri) { notices.Delete(key); continue; }
            // Each notice gets its own HttpClient with a ten-second timeout, and the POST is
            // waited on synchronously, so notices are tried one after another.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var sent = client.PostAsync(uri, new StringContent(Values.ToJson(notice), Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            // Only a success status removes the notice; any other status is logged and the notice
            // stays for the next call. An exception from the POST isn't caught here and ends the
            // loop, leaving that notice and the ones after it in the store.
            if (sent.IsSuccessStatusCode) notices.Delete(key);
            else log($"account deletion notice to {uri}: {(int)sent.StatusCode}");
        }
    }

    /// <summary>Answer one protocol request.</summary>
    public ProviderAnswer Handle(AuthRequest auth)
    {
        var path = Values.ToStr(auth.Request.GetValueOrDefault("path"));
        var method = Values.ToStr(auth.Request.GetValueOrDefault("method"));
        try
        {
            // /token and /session/end/confirm match only on POST. Any other method falls to the
            // 404 arm, as does any path not listed.
            return path switch
            {
                "/.well-known/openid-configuration" => Json(200, Discovery()),
                "/jwks" => Json(200, new Dictionary<string, object?> { ["keys"] = keys.Value.Select(k => (object?)k.PublicJwk()).ToList() }),
                "/auth" => Authorize(auth),
                "/token" when method == "POST" => Token(auth),
                "/me" => UserInfo(auth),
                "/session/end" => new ProviderAnswer { Html = LogoutForm(auth) },
                "/session/end/confirm" when method == "POST" => EndSession(auth),
                _ => Json(404, Error("invalid_request", "There is no such endpoint.")),
            };
        }
        catch (KScriptException ex) when (ex.Type == "Validation")
        {
            // Only Validation errors become a 400 invalid_request carrying their message; other
            // exceptions leave Handle.
            return Json(400, Error("invalid_request", ex.Message));
        }
    }

    /// <summary>
    /// scopes_supported is openid and email followed by each scope name configured in
    /// settings.Scopes.
    /// </summary>
    private Dictionary<string, object?> Discovery() => new()
    {
        ["issuer"] = Issuer,
        ["authorization_endpoint"] = Issuer + "/auth",
        ["token_endpoint"] = Issuer + "/token",
        ["userinfo_endpoint"] = Issuer + "/me",
        ["jwks_uri"] = Issuer + "/jwks",
        ["end_session_endpoint"] = Issuer + "/session/end",
        ["response_types_supported"] = new List<object?> { "code" },
        ["grant_types_supported"] = new List<object?> { "authorization_code" },
        ["subject_types_supported"] = new List<object?> { "public" },
        ["id_token_signing_alg_values_supported"] = new List<object?> { "ES256" },
        ["code_challenge_methods_supported"] = new List<object?> { "S256" },
        ["token_endpoint_auth_methods_supported"] = new List<object?> { "client_secret_basic", "client_secret_post", "private_key_jwt" },
        ["scopes_supported"] = new[] { "openid", "email" }.Concat(settings.Scopes.Keys).Cast<object?>().ToList(),
    };

    // The signed-in visitor is given a code for the client; anyone else signs in first and comes back here.
    private ProviderAnswer Authorize(AuthRequest auth)
    {
        // A missing or non-map query counts as empty, so every Q answers null.
        var query = auth.Request.GetValueOrDefault("query") as Dictionary<string, object?> ?? [];
        string? Q(string name) => AuthApp.Text(query.GetValueOrDefault(name));
        // The client and redirect_uri are checked before any redirect, so a bad one gets a 400
        // JSON error and the browser is never sent to an unregistered address.
        if (Q("client_id") is not { } clientId || !Clients.TryGetValue(clientId, out var client))
            return Json(400, Error("invalid_client", "The client_id names no app in the clients file."));
        if (Q("redirect_uri") is not { } redirect || !client.RedirectUris.Contains(redirect, StringComparer.Ordinal))
            return Json(400, Error("invalid_request", "The redirect_uri isn't one the app registered."));
        string Back(Dictionary<string, string?> values) => redirect + (redirect.Contains('?') ? "&" : "?")
            + string.Join("&", values.Where(v => v.Value != null).Select(v => v.Key + "=" + Uri.EscapeDataString(v.Value!)));
        // Only the code flow with an S256 challenge is accepted, and openid must appear among the
        // space-separated scopes. Any failure goes back to the client as error=invalid_request
        // with its state.
        if (Q("response_type") != "code" || Q("code_challenge_method") != "S256" || string.IsNullOrEmpty(Q("code_challenge"))
            || !(Q("scope") ?? string.Empty).Split(' ').Contains("openid"))
            return new ProviderAnswer { Status = 302, Location = Back(new() { ["error"] = "invalid_request", ["state"] = Q("state") }) };
        if (auth.SessionUser is not { } user)
        {
            // The full request URL is remembered, so after signing in the visitor can return to
            // this same /auth request.
            auth.RememberIntended(Values.ToStr(auth.Request.GetValueOrDefault("url")));
            return new ProviderAnswer { Status = 302, Location = app.Settings.Login };
        }
        // The code row keeps everything /token checks later: client, redirect_uri, user id, nonce,
        // PKCE challenge and scope. auth_time is the session's sign-in time or now, and the code
        // expires CodeLifetime from now.
        var code = AuthApp.NewSecret();
        app.Store("provider_codes").Put(AuthApp.KeyOf(code), new Dictionary<string, object?>
        {
            ["client_id"] = clientId, ["redirect_uri"] = redirect, ["user_id"] = AuthApp.Text(user.GetValueOrDefault("id")),
            ["nonce"] = Q("nonce"), ["challenge"] = Q("code_challenge"), ["scope"] = Q("scope"),
            ["auth_time"] = auth.SignedInAt ?? AuthApp.Now(), ["expires"] = AuthApp.Now() + settings.CodeLifetime,
        });
        return new ProviderAnswer { Status = 302, Location = Back(new() { ["code"] = code, ["state"] = Q("state"), ["iss"] = Issuer }) };
    }

    // The code, the PKCE verifier and the client's own credentials give the id_token and an access token.
    private ProviderAnswer Token(AuthRequest auth)
    {
        var form = auth.Request.GetValueOrDefault("form") as Dictionary<string, object?> ?? [];
        string? F(string name) => AuthApp.Text(form.GetValueOrDefault(name));
        // The client's credentials are checked before the grant type or code, so an unknown client
        // gets 401 whatever else it sent.
        if (Authenticate(auth, F) is not { } client) return Json(401, Error("invalid_client", "The client's credentials don't match."));
        if (F("grant_type") != "authorization_code") return Json(400, Error("unsupported_grant_type", "Only authorization_code is granted."));
        var codes = app.Store("provider_codes");
        var key = AuthApp.KeyOf(F("code") ?? string.Empty);
        var grant = codes.Get(key);
        if (grant != null) codes.Delete(key);  // a code is used once, right or wrong
        var verifier = F("code_verifier") ?? string.Empty;
        // The grant must still be in date, belong to the authenticated client and name the same
        // redirect_uri that /auth got. Its challenge must equal Jose.Encode of the SHA-256 of the
        // verifier's ASCII bytes, compared through SameSecret. Every failure gives the same
        // invalid_grant.
        if (grant is null || grant.GetValueOrDefault("expires") is not double until || until <= AuthApp.Now()
            || AuthApp.Text(grant.GetValueOrDefault("client_id")) != client.Id || AuthApp.Text(grant.GetValueOrDefault("redirect_uri")) != F("redirect_uri")
            || !AuthApp.SameSecret(Jose.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))), AuthApp.Text(grant.GetValueOrDefault("challenge"))))
            return Json(400, Error("invalid_grant", "The code is unknown, used, expired, or for another client."));
        var user = auth.Users.Find(AuthApp.Text(grant.GetValueOrDefault("user_id")));
        if (user is null) return Json(400, Error("invalid_grant", "The account is gone."));
        var now = AuthApp.Now();
        // A grant without a scope is treated as openid alone, so Claims adds email only when email
        // was asked for.
        var scope = AuthApp.Text(grant.GetValueOrDefault("scope")) ?? "openid";
        var claims = Claims(user, scope);
        // iat and exp are whole seconds: now at 1000.7 with an IdTokenLifetime of 300 gives iat
        // 1000 and exp 1300.
        claims["iss"] = Issuer; claims["aud"] = client.Id; claims["iat"] = Math.Floor(now); claims["exp"] = Math.Floor(now + settings.IdTokenLifetime);
        claims["auth_time"] = grant.GetValueOrDefault("auth_time");
        // nonce goes into the id_token only when /auth received one.
        if (grant.GetValueOrDefault("nonce") is { } nonce) claims["nonce"] = nonce;
        var access = AuthApp.NewSecret();
        app.Store("provider_tokens").Put(AuthApp.KeyOf(access), new Dictionary<string, object?>
        {
            ["user_id"] = grant.GetValueOrDefault("user_id"), ["client_id"] = client.Id, ["scope"] = scope, ["expires"] = now + settings.AccessTokenLifetime,
        });
        var answer = Json(200, new Dictionary<string, object?>
        {
            ["access_token"] = access, ["token_type"] = "Bearer", ["expires_in"] = settings.AccessTokenLifetime,
            ["id_token"] = Jose.Sign(keys.Value[0], new Dictionary<string, object?> { ["typ"] = "JWT" }, claims), ["scope"] = scope,
        });
        answer.Headers["Cache-Control"] = "no-store";
        return answer;
    }

    // client_secret_basic, client_secret_post, or a private_key_jwt assertion signed with one of the client's keys.
    private ProviderClient? Authenticate(AuthRequest auth, Func<string, string?> form)
    {
        // The form's values are the default, and a Basic header replaces both.
        string? id = form("client_id"), secret = form("client_secret");
        if (auth.Header("authorization") is { } header && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // The decoded text is split at the first colon and each half is URL-unescaped, so
                // "app:s%3Aret" gives id app and secret s:ret. A header without a colon gives a
                // null secret, and base64 that won't decode leaves the client unauthenticated.
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())).Split(':', 2);
                (id, secret) = (Uri.UnescapeDataString(pair[0]), pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : null);
            }
            catch (FormatException) { return null; }
        }
        // An id that names no client stops here, before any secret or assertion is looked at.
        if (id is null || !Clients.TryGetValue(id, out var client)) return null;
        if (client.AuthMethod == "private_key_jwt")
        {
            var assertion = form("client_assertion");
            // The assertion's iss must be the client id and its exp still ahead; only then is the
            // signature tried.
            if (assertion is null || Jose.Read(assertion) is not (_, var claims) || AuthApp.Text(claims.GetValueOrDefault("iss")) != id
                || claims.GetValueOrDefault("exp") is not double exp || exp <= AuthApp.Now()) return null;
            // The assertion passes when any of the client's JWKs verifies it, and each key is
            // disposed after its try. A client without JWKs is refused.
            return (client.Jwks ?? []).Any(jwk => { using var key = EcKey.FromJwk(jwk, false); return Jose.Verify(assertion, key); }) ? client : null;
        }
        // A client with no Secret can't authenticate by secret; otherwise the given secret must
        // match through SameSecret.
        return client.Secret is not null && AuthApp.SameSecret(secret, client.Secret) ? client : null;
    }

    private ProviderAnswer UserInfo(AuthRequest auth)
    {
        var token = auth.BearerToken;
        var row = token is null ? null : app.Store("provider_tokens").Get(AuthApp.KeyOf(token));
        // An unknown token, a missing or past expiry, or a user who no longer exists all give the
        // same 401.
        if (row is null || row.GetValueOrDefault("expires") is not double until || until <= AuthApp.Now()
            || auth.Users.Find(AuthApp.Text(row.GetValueOrDefault("user_id"))) is not { } user)
        {
            var refused = Json(401, Error("invalid_token", "The access token is unknown or expired."));
            refused.Headers["WWW-Authenticate"] = "Bearer error=\"invalid_token\"";
            return refused;
        }
        return Json(200, Claims(user, AuthApp.Text(row.GetValueOrDefault("scope")) ?? "openid"));
    }

    // sub from the subject field; email with the email scope; each other scope's fields as settings.Scopes names them.
    private Dictionary<string, object?> Claims(Dictionary<string, object?> user, string scope)
    {
        // Example: scope "openid email profile", with settings.Scopes mapping profile to [name],
        // gives sub, email, email_verified and, when the user has that field, name.
        var scopes = scope.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var claims = new Dictionary<string, object?>(StringComparer.Ordinal) { ["sub"] = AuthApp.Text(user.GetValueOrDefault(settings.Subject)) };
        // email_verified is true when the user has an email_verified_at stamp or a verified field
        // that is true.
        if (scopes.Contains("email")) { claims["email"] = user.GetValueOrDefault("email"); claims["email_verified"] = AuthPackage.IsVerified(user); }
        foreach (var name in scopes)
            foreach (var field in settings.Scopes.GetValueOrDefault(name) ?? [])
                if (user.TryGetValue(field, out var value)) claims[field] = value;
        return claims;
    }

    private string LogoutForm(AuthRequest auth)
    {
        var query = auth.Request.GetValueOrDefault("query") as Dictionary<string, object?> ?? [];
        // post_logout_redirect_uri, state and client_id are carried from the query into the POST
        // as HTML-escaped hidden inputs, and any not in the query are left out.
        string Hidden(string name) => query.GetValueOrDefault(name) is { } v
            ? $"<input type=\"hidden\" name=\"{name}\" value=\"{Values.HtmlEscape(Values.ToStr(v))}\">" : string.Empty;
        return "<!doctype html><meta charset=\"utf-8\"><title>Sign out</title><form method=\"post\" action=\"/session/end/confirm\">"
            + Hidden("post_logout_redirect_uri") + Hidden("state") + Hidden("client_id")
            + "<p>Sign out of " + Values.HtmlEscape(Issuer) + "?</p><button type=\"submit\">Sign out</button></form>";
    }

    private ProviderAnswer EndSession(AuthRequest auth)
    {
        var form = auth.Request.GetValueOrDefault("form") as Dictionary<string, object?> ?? [];
        // The session is ended only when there is one, and Logout(false) leaves the user's other
        // sessions alone.
        if (auth.SessionId is not null) auth.Logout(false);
        var back = AuthApp.Text(form.GetValueOrDefault("post_logout_redirect_uri"));
        // The redirect is followed only when some client registered it as a post-logout URI; the
        // form's client_id isn't consulted. Otherwise a plain signed-out page is shown.
        if (back is not null && Clients.Values.Any(c => c.PostLogoutRedirectUris.Contains(back, StringComparer.Ordinal)))
            return new ProviderAnswer { Status = 302, Location = back + (form.GetValueOrDefault("state") is { } state ? (back.Contains('?') ? "&" : "?") + "state=" + Uri.EscapeDataString(Values.ToStr(state)) : string.Empty) };
        return new ProviderAnswer { Html = "<!doctype html><meta charset=\"utf-8\"><title>Signed out</title><p>You're signed out.</p>" };
    }

    private static ProviderAnswer Json(int status, object value) => new() { Status = status, Json = value };

    /// <summary>
    /// Error bodies carry the error and error_description fields.
    /// </summary>
    private static Dictionary<string, object?> Error(string code, string description) =>
        new() { ["error"] = code, ["error_description"] = description };
}

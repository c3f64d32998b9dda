using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using KScript.Projects;
using KScript.Runtime;

namespace KScript.Auth;

/// <summary>
/// "Sign in with …": the OpenID Connect Relying Party. This is where the app talks to
/// the sign-in provider over the network: discovery, the provider's keys, the token
/// exchange, and the signed messages the provider sends back.
///
/// Signatures are checked with <c>Jose</c> against the keys the provider publishes,
/// so a provider is configured, not coded.
/// </summary>
internal sealed class OpenIdClient
{
    private readonly SignInWithSettings settings;
    private readonly object gate = new();
    /// <summary>
    /// Both caches are read and written under gate. At is the Now() of the fetch.
    /// </summary>
    private (double At, Dictionary<string, object>? Doc) discovery;
    private (double At, List<EcKey>? Keys) keys;

    private OpenIdClient(SignInWithSettings settings) => this.settings = settings;

    /// <summary>One per app and configuration, so the keys it has cached belong to
    /// that provider and not to whichever app asked first. The key is over the whole
    /// config, not the issuer alone.</summary>
    private static readonly ConcurrentDictionary<string, OpenIdClient> Clients = new();

    public static OpenIdClient For(AuthApp app)
    {
        var s = app.Settings.SignInWith
            ?? throw new KScriptException(
                "The app doesn't sign people in with another site: set " +
                "http.auth.sign_in_with in kscript.json (issuer, client_id, " +
                "redirect_uri).", "Config");
        if (s.Issuer == null || string.IsNullOrWhiteSpace(s.ClientId) ||
            s.RedirectUri == null)
        {
            throw new KScriptException(
                "http.auth.sign_in_with needs issuer, client_id and redirect_uri.", "Config");
        }
        // Fields are joined with newlines and scopes with spaces. Changing any of them gives a new
        // client with empty caches, while the old one stays in Clients.
        var identity =
            $"{s.Issuer}\n{s.ClientId}\n{s.SecretEnv}\n{s.RedirectUri}\n" +
            $"{s.LogoutRedirectUri}\n{string.Join(" ", s.Scopes)}\n{s.Lifetime}";
        return Clients.GetOrAdd(identity, _ => new OpenIdClient(s));
    }

    /// <summary>
    /// Drops every client and with it every cached document and key set, so the next For starts
    /// cold.
    /// </summary>
    internal static void Reset() => Clients.Clear();

    /// <summary>
    /// Where to send the browser. <c>state</c>, <c>nonce</c> and the PKCE pair are
    /// kept in the session with an expiry — <c>Finish</c> refuses anything that
    /// doesn't line up, so a replayed callback or one from another attempt goes
    /// nowhere. There is no client secret on this path.
    /// </summary>
    public string Start(AuthRequest auth, string returnTo, Dictionary<string, object?>? extra)
    {
        // Resolved before anything goes into the session, so an unreachable provider throws and
        // leaves no pending attempt.
        var authorizeUrl = Endpoint(Discovery(), "authorization_endpoint");
        var state = AuthApp.NewSecret();
        var nonce = AuthApp.NewSecret();
        // The verifier stays in the session. Only its SHA-256, encoded by Jose.Encode, goes into
        // the URL as the S256 challenge, and Exchange later sends the verifier itself.
        var verifier = AuthApp.NewSecret();
        // return_to is made safe here, so Finish can redirect to it as stored.
        auth.Put(PendingKey, new Dictionary<string, object?>
        {
            ["state"] = state,
            ["nonce"] = nonce,
            ["verifier"] = verifier,
            ["return_to"] = SafePath(returnTo),
            ["expires"] = Now() + settings.Lifetime,
        });
        // The authorization code flow only; extra parameters can't override these.
        var parameters = new List<KeyValuePair<string, string>>
        {
            new("response_type", "code"),
            new("client_id", settings.ClientId),
            new("redirect_uri", settings.RedirectUri),
            new("scope", string.Join(" ", new[] { "openid" }.Concat(settings.Scopes))),
            new("state", state),
            new("nonce", nonce),
            new("code_challenge", Jose.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))),
            new("code_challenge_method", "S256"),
        };
        foreach (var item in extra ?? new Dictionary<string, object?>())
        {
            // Null values are dropped. An extra can add parameters but cannot replace the flow's
            // own.
            if (item.Value == null || item.Key is "response_type" or "client_id" or
                "redirect_uri" or "scope" or "state" or "nonce" or "code_challenge" or
                "code_challenge_method")
            {
                continue;
            }
            parameters.Add(new KeyValuePair<string, string>(item.Key, Values.ToStr(item.Value)));
        }
        // Keys and values are percent-encoded one by one. A query already on the endpoint is kept
        // and extended with '&'.
        var query = string.Join("&", parameters.Select(
            p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        return authorizeUrl + (authorizeUrl.Contains('?') ? "&" : "?") + query;
    }

    /// <summary>
    /// The callback: state is checked, the code is exchanged with the PKCE verifier,
    /// and the id_token is verified against the provider's keys with its nonce,
    /// issuer and audience.
    /// </summary>
    public Dictionary<string, object?> Finish(AuthRequest auth)
    {
        var query = auth.Request.GetValueOrDefault("query") as Dictionary<string, object?> ?? new();
        // The pending attempt leaves the session before any check, so every callback uses it up. A
        // second callback, even after a failed one, finds nothing and reports expired.
        var pending = (auth.Get(PendingKey) as Dictionary<string, object?>)!;
        if (pending != null)
        {
            auth.Forget(PendingKey);
        }
        var returnTo = pending?.GetValueOrDefault("return_to") as string ?? "/";

        string? Text(string name) => AuthApp.Text(query.GetValueOrDefault(name));
        Dictionary<string, object?> Outcome(string status, string? error = null,
            Dictionary<string, object?>? claims = null) => new()
        {
            ["status"] = status,
            ["return_to"] = returnTo,
            ["error"] = error,
            ["sub"] = claims?.GetValueOrDefault("sub"),
            ["name"] = claims?.GetValueOrDefault("name") as string,
            ["email"] = claims?.GetValueOrDefault("email") as string,
            ["claims"] = claims,
        };

        // A missing pending attempt and an expired one give the same outcome.
        if (pending?.GetValueOrDefault("expires") is not double expires || expires <= Now())
        {
            return Outcome("expired", null, null);
        }
        // State is checked before the provider's error, so only a callback carrying this attempt's
        // state can report a decline or an error.
        if (!FixedEquals(Text("state"), pending!.GetValueOrDefault("state") as string))
        {
            return Outcome("failed", "state_mismatch", null);
        }
        // access_denied is the person walking away, not a broken provider.
        if (Text("error") is { } oauthError)
        {
            return Outcome(oauthError == "access_denied" ? "declined" : "failed", oauthError, null);
        }
        var code = Text("code");
        if (string.IsNullOrEmpty(code))
        {
            return Outcome("failed", "no_code", null);
        }
        try
        {
            var doc = Discovery();
            var tokens = Exchange(doc, code, (string)pending["verifier"]!);
            if (tokens.GetValueOrDefault("id_token") is not string idToken)
            {
                return Outcome("failed", "no_id_token", null);
            }
            var claims = Verified(doc, idToken, "JWT", out var problem);
            if (claims == null)
            {
                return Outcome("failed", problem, null);
            }
            // The nonce is the only thing binding this id_token to THIS attempt.
            if (!FixedEquals(claims.GetValueOrDefault("nonce") as string,
                    pending!.GetValueOrDefault("nonce") as string))
            {
                return Outcome("failed", "nonce_mismatch", null);
            }
            // exp is required, with ClockSkew of grace: with exp 1000 the token passes at 1059 and
            // fails at 1060.
            if (claims.GetValueOrDefault("exp") is not double tokenExp || tokenExp + ClockSkew <= Now())
            {
                return Outcome("failed", "id_token_expired", null);
            }
            if (claims.GetValueOrDefault("sub") is not string { Length: > 0 })
            {
                return Outcome("failed", "no_sub", null);
            }
            return Outcome("signed_in", null, claims);
        }
        catch (ProviderUnavailable unavailable)
        {
            // The exception's message is its short code, which becomes the outcome's error. The
            // missing-secret KScriptException from Exchange is not caught here.
            return Outcome("failed", unavailable.Message, null);
        }
    }

    /// <summary>
    /// A security event from the provider: a JWT it signed, verified with the ordinary
    /// machinery and bound to neither a browser nor a pending attempt.
    /// </summary>
    public Dictionary<string, object?> Notice(string? body)
    {
        body = body?.Trim();
        Dictionary<string, object?> Refused(string error, string description) => new()
        {
            ["event"] = null, ["sub"] = null, ["error"] = error, ["description"] = description,
        };
        if (string.IsNullOrEmpty(body) || Jose.Read(body) == null)
        {
            return Refused("invalid_request", "Expected a signed security event token.");
        }
        Dictionary<string, object?> doc;
        try
        {
            doc = Discovery();
        }
        catch (ProviderUnavailable)
        {
            // An unreachable provider is an error for the caller, not a refusal. Only messages
            // that reach verification are refused.
            throw new KScriptException("The sign-in provider couldn't be reached to check the notice.", "Network");
        }
        Dictionary<string, object?>? claims;
        try
        {
            claims = Verified(doc, body, "secevent+jwt", out var problem);
        }
        catch (ProviderUnavailable)
        {
            throw new KScriptException("The sign-in provider's keys couldn't be fetched to check the notice.", "Network");
        }
        if (claims == null)
        {
            // The signature decides who this is from, so anything else cannot be trusted
            // and must not be acted on.
            return Refused("authentication_failed", "The notice is not signed by the provider.");
        }
        // Verified checks iss and aud only for id_tokens, so a notice checks them here.
        if (claims.GetValueOrDefault("iss") as string != Issuer(doc))
        {
            return Refused("invalid_issuer", "The notice is from another issuer.");
        }
        var audiences = claims.GetValueOrDefault("aud") is string a ? new List<object?> { a }
            : claims.GetValueOrDefault("aud") as List<object?> ?? new List<object?>();
        // There must be exactly one audience, and it must be this client_id. A list naming this
        // client among others is refused, unlike for an id_token.
        if (audiences.Count != 1 || audiences[0] as string != settings.ClientId)
        {
            return Refused("invalid_audience", "The notice is for another app.");
        }
        // iat is required and may be off by up to NoticeMaxAge in either direction: at now 1000,
        // iat 400 through 1600 passes.
        if (claims.GetValueOrDefault("iat") is not double issued ||
            Math.Abs(Now() - issued) > NoticeMaxAge)
        {
            return Refused("invalid_request", "The notice is too old.");
        }
        // A security event token names no login and no expiry.
        if (claims.ContainsKey("nonce") || claims.ContainsKey("exp"))
        {
            return Refused("invalid_request", "Not a security event token.");
        }
        if (claims.GetValueOrDefault("events") is not Dictionary<string, object?> { Count: 1 } events)
        {
            return Refused("invalid_request", "The notice must carry exactly one event.");
        }
        var name = events.Keys.First();
        if (name == Verification)
        {
            // A verification event names no account, so sub_id is not read.
            return new() { ["event"] = "verification", ["sub"] = null, ["error"] = null, ["description"] = null };
        }
        if (name != AccountPurged)
        {
            return Refused("invalid_request", "Unknown event.");
        }
        // The purged subject is named by sub_id in the issuer-and-subject format,
        // and it must be an account of this issuer.
        if (claims.GetValueOrDefault("sub_id") is not Dictionary<string, object?> subId ||
            subId.GetValueOrDefault("format") as string != SubIssSub ||
            subId.GetValueOrDefault("iss") as string != Issuer(doc) ||
            subId.GetValueOrDefault("sub") is not string { Length: > 0 } purged)
        {
            return Refused("invalid_request", "The notice does not name an account of this issuer.");
        }
        return new() { ["event"] = "purged", ["sub"] = purged, ["error"] = null, ["description"] = null };
    }

    /// <summary>
    /// A signed question from the provider about one of its accounts. The token's typ
    /// names the question; the token is checked against the provider's keys, and its
    /// issuer, audience, expiry and age are checked before the subject it names is
    /// believed.
    /// </summary>
    public Dictionary<string, object?> Question(string? body)
    {
        body = body?.Trim();
        Dictionary<string, object?> Refused(string error, string description) => new()
        {
            ["question"] = null, ["sub"] = null, ["error"] = error, ["description"] = description,
        };
        Dictionary<string, object?> Unverified(string description) => Refused("authentication_failed", description);
        if (string.IsNullOrEmpty(body) || Jose.Read(body) == null)
        {
            return Refused("invalid_request", "Expected a signed question.");
        }
        // The media type may be written with or without the "application/" prefix.
        var typ = Jose.Read(body)!.Value.Item1.GetValueOrDefault("typ") as string ?? string.Empty;
        if (typ.StartsWith("application/", StringComparison.OrdinalIgnoreCase))
        {
            typ = typ["application/".Length..];
        }
        if (!Questions.TryGetValue(typ, out var question))
        {
            return Refused("invalid_request", "Not a question this app answers.");
        }
        Dictionary<string, object?> doc, claims;
        string problem;
        try
        {
            doc = Discovery();
            claims = Verified(doc, body, typ, out problem)!;
        }
        catch (ProviderUnavailable)
        {
            throw new KScriptException("The sign-in provider couldn't be reached to check the question.", "Network");
        }
        if (claims == null)
        {
            return Unverified("The question is not signed by the provider.");
        }
        if (claims.GetValueOrDefault("iss") as string != Issuer(doc))
        {
            return Refused("invalid_issuer", "The question is from another issuer.");
        }
        var audiences = claims.GetValueOrDefault("aud") is string s ? new List<object?> { s }
            : claims.GetValueOrDefault("aud") as List<object?> ?? new List<object?>();
        if (audiences.Count != 1 || audiences[0] as string != settings.ClientId)
        {
            return Refused("invalid_audience", "The question is for another app.");
        }
        // Unlike a notice, which must not carry exp, a question must.
        if (claims.GetValueOrDefault("exp") is not double expires || expires + ClockSkew <= Now())
        {
            return Unverified("The question has run out.");
        }
        // iat may be at most QuestionMaxAge old and at most ClockSkew ahead: at now 1000, iat 880
        // through 1060 passes.
        if (claims.GetValueOrDefault("iat") is not double asked ||
            Now() - asked > QuestionMaxAge || asked > Now() + ClockSkew)
        {
            return Unverified("The question is too old.");
        }
        // A question names neither a login nor a security event.
        if (claims.ContainsKey("nonce") || claims.ContainsKey("events"))
        {
            return Refused("invalid_request", "Not a question.");
        }
        if (claims.GetValueOrDefault("sub_id") is not Dictionary<string, object?> subId ||
            subId.GetValueOrDefault("format") as string != SubIssSub ||
            subId.GetValueOrDefault("iss") as string != Issuer(doc) ||
            subId.GetValueOrDefault("sub") is not string { Length: > 0 } sub)
        {
            // The subject is matched on the issuer and sub pair, not on sub alone —
            // the same rule as a notice.
            return Refused("invalid_request", "The question does not name an account of this issuer.");
        }
        return new() { ["question"] = question, ["sub"] = sub, ["error"] = null, ["description"] = null };
    }

    // -- internals (provider-facing, so every failure is the same thing: not reachable)

    private sealed class ProviderUnavailable : Exception
    {
        public ProviderUnavailable(string code) : base(code) { }
    }

    /// <summary>The security event types a notice may carry.</summary>
    public const string AccountPurged = "https://schemas.openid.net/secevent/risc/event-type/account-purged";
    public const string Verification = "https://schemas.openid.net/secevent/ssf/event-type/verification";
    private const string SubIssSub = "iss_sub";

    /// <summary>The name a question's typ maps to. Case-insensitive, as media types
    /// are; an unknown type is refused.</summary>
    private static readonly Dictionary<string, string> Questions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["data-export-query+jwt"] = "data_export",
            ["subscriptions-query+jwt"] = "subscriptions",
        };
    private const string PendingKey = "_openid";
    /// <summary>exp and iat are compared with a little room.</summary>
    private const double ClockSkew = 60;
    /// <summary>How far a notice's iat may be from now.</summary>
    private const double NoticeMaxAge = 600;
    /// <summary>How long after it was issued a question is still answered.</summary>
    private const double QuestionMaxAge = 120;
    /// <summary>
    /// Both the discovery document and the key set are reused for this long.
    /// </summary>
    private const double DiscoveryLifetime = 3600;
    /// <summary>How soon the keys may be fetched again for a kid that isn't known.</summary>
    private const double KeyRefetchGap = 60;

    /// <summary>
    /// With Handler set, each call wraps it in a new client that leaves the handler alive.
    /// Otherwise one shared client is built on first use and kept.
    /// </summary>
    private static HttpClient Http
    {
        get
        {
            // With a handler set, disposing the client must not dispose it.
            if (Handler is { } handler)
            {
                return new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(10) };
            }
            // Redirects are not followed.
            return http ??= new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                ConnectTimeout = TimeSpan.FromSeconds(5),
            })
            {
                // The shared client buffers at most 256 KiB of a body. A larger response fails the
                // request and is reported as unavailable.
                Timeout = TimeSpan.FromSeconds(10),
                MaxResponseContentBufferSize = 256 * 1024,
            };
        }
    }

    internal static HttpMessageHandler? Handler { get; set; }
    private static HttpClient? http;

    /// <summary>https, or loopback http.</summary>
    private static bool Secure(string? address)
    {
        return Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));
    }

    private static double Now() => AuthApp.Now();

    /// <summary>The issuer the provider publishes in its own discovery document.</summary>
    private static string Issuer(Dictionary<string, object?> doc) =>
        (string)doc["issuer"]!;

    private static string Endpoint(Dictionary<string, object?> doc, string name)
    {
        // Where the app sends a browser or a secret comes from the discovery
        // document, and only a secure address is accepted.
        if (doc.GetValueOrDefault(name) is not string address || !Secure(address))
        {
            // The code becomes the outcome's error, for example no_token_endpoint.
            throw new ProviderUnavailable("no_" + name);
        }
        return address;
    }

    private static Dictionary<string, object?> GetJson(string address, string what)
    {
        // As in Exchange, a ProviderUnavailable thrown in here passes the filter untouched. A body
        // that fails to parse surfaces as KScriptException and is reported as unavailable, not
        // invalid.
        try
        {
            using HttpResponseMessage response = Http.GetAsync(address).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                throw new ProviderUnavailable(what + "_unavailable");
            }
            string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return Values.ParseJson(text) as Dictionary<string, object?> ?? throw new ProviderUnavailable(what + "_invalid");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or KScriptException or IOException)
        {
            throw new ProviderUnavailable(what + "_unavailable");
        }
    }

    private Dictionary<string, object?> Discovery()
    {
        // The lock guards the cache, not the fetch. Two callers on a cold cache may both fetch,
        // and the later document is kept.
        lock (gate)
        {
            if (discovery.Doc != null && Now() - discovery.At < DiscoveryLifetime)
            {
                return discovery.Doc;
            }
        }
        if (!Secure(settings.Issuer))
        {
            throw new ProviderUnavailable("issuer_not_https");
        }
        // The path is appended to the configured issuer as it stands, and the published issuer is
        // compared with trailing slashes trimmed. So the configured issuer matches only without a
        // trailing slash. iss claims are held to the published form.
        var document = GetJson(settings.Issuer + "/.well-known/openid-configuration", "discovery");
        if ((document.GetValueOrDefault("issuer") as string)?.TrimEnd('/') != settings.Issuer)
        {
            // The published issuer must be the configured one.
            throw new ProviderUnavailable("issuer_mismatch");
        }
        lock (gate)
        {
            // Only a document that passed the issuer check is cached, so Issuer(doc) finds a
            // string.
            discovery = (Now(), document);
            return document;
        }
    }

    private List<EcKey>? Keys(Dictionary<string, object?> doc, string? kid)
    {
        lock (gate)
        {
            // A cached set is reused for up to DiscoveryLifetime. An unknown kid forces a new
            // fetch, but at most once per KeyRefetchGap: with the set fetched at t=0, an unknown
            // kid at t=30 gets the cached set and fails verification, while at t=90 it triggers a
            // fetch. A null kid counts as known.
            var cached = keys.Keys != null &&
                         (kid == null || keys.Keys.Any(k => k.Kid == kid));
            if (keys.Keys != null && (cached || Now() - keys.At < KeyRefetchGap))
            {
                if (Now() - keys.At < DiscoveryLifetime)
                {
                    return keys.Keys;
                }
                // Past the hour the set is fetched again.
            }
        }

        // A failed fetch throws before the cache is touched, so the previous set stays.
        var jwks = GetJson(Endpoint(doc, "jwks_uri"), "jwks");
        var found = new List<EcKey>();
        // A missing keys list gives an empty set, which still replaces the cache. A key with no
        // use is accepted.
        if (jwks.GetValueOrDefault("keys") is List<object?> list)
        {
            foreach (var entry in list)
            {
                if (entry is not Dictionary<string, object?> jwk)
                {
                    continue;
                }
                // A key published for encryption says nothing about the signatures
                // this accepts; a key this build cannot read is skipped rather than fatal.
                if (jwk.GetValueOrDefault("use") is string use && use != "sig")
                {
                    continue;
                }
                try
                {
                    found.Add(EcKey.FromJwk(jwk, false));
                }
                catch (Exception ex) when (ex is FormatException or CryptographicException)
                {
                }
            }
        }
        lock (gate)
        {
            keys = (Now(), found);
            return found;
        }
    }

    /// <summary>
    /// The one verification every signed message from the provider goes through.
    /// A <c>null</c> means the type is wrong or the signature is not from a key the
    /// provider has published — on an unknown kid the set is fetched again first.
    /// For an id_token the issuer, audience and issue time are checked too.
    /// </summary>
    private Dictionary<string, object?>? Verified(
        Dictionary<string, object?> doc, string jws, string typ, out string problem)
    {
        problem = "id_token_invalid";
        if (Jose.Read(jws) is not (var header, var claims))
        {
            return null;
        }
        var headerType = header.GetValueOrDefault("typ") as string;
        // For an id_token, typ may be absent or exactly JWT. For any other type it must equal typ
        // or application/typ, ignoring case, and a missing typ is refused.
        if (typ == "JWT" ? headerType != null && headerType != "JWT"
            : !string.Equals(headerType, typ, StringComparison.OrdinalIgnoreCase) &&
              !string.Equals(headerType, "application/" + typ, StringComparison.OrdinalIgnoreCase))
        {
            // A token must say what kind of token it is, and anything else is refused.
            problem = "wrong_token_type";
            return null;
        }
        var kid = header.GetValueOrDefault("kid") as string;
        // A key without a kid, or a header without one, makes every key a candidate. One key that
        // verifies is enough.
        var signed = Keys(doc, kid)?.Where(k => kid == null || k.Kid == null || k.Kid == kid)
            .ToList();
        if (signed?.Any(key => Jose.Verify(jws, key)) != true)
        {
            problem = "bad_signature";
            return null;
        }
        // Other types return here. Their callers check issuer, audience and times.
        if (typ != "JWT")
        {
            return claims;
        }
        if (claims.GetValueOrDefault("iss") as string != Issuer(doc))
        {
            problem = "wrong_issuer";
            return null;
        }
        var audiences = claims.GetValueOrDefault("aud") is string aud ? new List<object?> { aud }
            : claims.GetValueOrDefault("aud") as List<object?> ?? new List<object?>();
        // The client_id must be among the audiences, and with more than one audience azp must name
        // it.
        if (!audiences.Contains(settings.ClientId) ||
            (audiences.Count > 1 && claims.GetValueOrDefault("azp") as string != settings.ClientId))
        {
            problem = "wrong_audience";
            return null;
        }
        // iat is optional here, and only one more than ClockSkew ahead is refused. exp is checked
        // in Finish.
        if (claims.GetValueOrDefault("iat") is double issued && issued > Now() + ClockSkew)
        {
            problem = "issued_in_future";
            return null;
        }
        return claims;
    }

    /// <summary>
    /// The token exchange: the grant posted URL-encoded, the client authenticated
    /// with Basic.
    /// </summary>
    private Dictionary<string, object?> Exchange(Dictionary<string, object?> doc, string code, string verifier)
    {
        // Read on every exchange, so a changed variable applies without a new client.
        var secret = Environment.GetEnvironmentVariable(settings.SecretEnv);
        if (string.IsNullOrEmpty(secret))
        {
            throw new KScriptException($"The environment variable {settings.SecretEnv} is empty: it must hold the app's client secret for http.auth.sign_in_with.", "Config");
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint(doc, "token_endpoint"));
        request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = settings.RedirectUri!,
            ["code_verifier"] = verifier,
        });
        // Basic client authentication: both sides are encoded first, so a
        // client_secret that holds ':' doesn't break the join.
        var pair = Uri.EscapeDataString(settings.ClientId) + ":" + Uri.EscapeDataString(secret);
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(pair)));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // ProviderUnavailable is not in the filter below, so the specific codes thrown inside this
        // block reach Finish unchanged. Only transport, timeout and parse failures collapse to
        // token_request_failed.
        try
        {
            using HttpResponseMessage response = Http.SendAsync(request).GetAwaiter().GetResult();
            string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                // An OAuth error body carries no secret and is the difference
                // between "your redirect_uri is wrong" and that, so keep its name.
                string? oauthError = null;
                try
                {
                    oauthError = Values.ParseJson(text) is Dictionary<string, object?> e ? e.GetValueOrDefault("error") as string : null;
                }
                catch (KScriptException)
                {
                }
                // An error name of 1 to 63 characters becomes the code. Anything else becomes
                // token_request_failed.
                throw new ProviderUnavailable(oauthError is { Length: > 0 and < 64 } ? oauthError : "token_request_failed");
            }
            return Values.ParseJson(text) as Dictionary<string, object?> ?? throw new ProviderUnavailable("token_response_invalid");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or KScriptException or IOException)
        {
            throw new ProviderUnavailable("token_request_failed");
        }
    }

    /// <summary>The provider's end_session_endpoint with the id_token that names who is
    /// leaving and the address it may go back to — fixed in the configuration, not
    /// taken from the request.</summary>
    public string? LogoutUrl(string? idTokenHint)
    {
        // With no secure end_session_endpoint there is no provider logout, and the caller gets
        // null. A discovery failure still throws.
        if (Discovery().GetValueOrDefault("end_session_endpoint") is not string address ||
            !Secure(address))
        {
            return null;
        }
        var parameters = new List<string> { "client_id=" + Uri.EscapeDataString(settings.ClientId) };
        if (settings.LogoutRedirectUri != null)
        {
            parameters.Add("post_logout_redirect_uri=" + Uri.EscapeDataString(settings.LogoutRedirectUri));
        }
        if (!string.IsNullOrEmpty(idTokenHint))
        {
            parameters.Add("id_token_hint=" + Uri.EscapeDataString(idTokenHint!));
        }
        var query = string.Join("&", parameters);
        return address + (address.Contains('?') ? "&" : "?") + query;
    }

    /// <summary>A local redirect or nothing: an absolute URL or a "//host" here would make
    /// the callback an open redirect.</summary>
    internal static string SafePath(string? raw)
    {
        // Must start with a single '/' and hold no backslash or control character. Anything else
        // becomes '/'.
        if (string.IsNullOrEmpty(raw) || raw![0] != '/' || raw.StartsWith("//", StringComparison.Ordinal) ||
            raw.Contains('\\') || raw.Any(char.IsControl))
        {
            return "/";
        }
        // Resolving against a fixed base removes dot segments, and the host check catches anything
        // that would leave it: '/docs/../account?tab=2' comes back as '/account?tab=2'. The base
        // is never requested, and a fragment is dropped.
        if (!Uri.TryCreate(new Uri("https://x.invalid"), raw, out var resolved) ||
            resolved.Host != "x.invalid" || resolved.AbsolutePath.StartsWith("//", StringComparison.Ordinal))
        {
            return "/";
        }
        return resolved.PathAndQuery;
    }

    /// <summary>
    /// Time depends on the lengths, not on where the bytes differ. A null on either side is never
    /// equal, so a missing state or nonce fails.
    /// </summary>
    private static bool FixedEquals(string? a, string? b) =>
        a != null && b != null &&
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
}

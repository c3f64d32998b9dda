/*
 * Runs the two-step WebAuthn ceremonies (an "options" step, then a "verify" step) for signing in,
 * adding a passkey to the signed-in account, and creating an account with a passkey. It also lists
 * and revokes the account's passkeys. Handle issues a challenge at the options step and stores it
 * under a key built from the session, origin, relying party, action and user id. At the verify
 * step it takes that challenge back once and checks it has not expired. Attempt counters keyed by
 * client address group limit anonymous use, and a recent passkey confirmation gates register and
 * revoke.
 */
using System.Buffers.Text;
using Fido2NetLib;
using Fido2NetLib.Serialization;
using Fido2NetLib.Objects;
using KScript.Syntax;

namespace KScript.Auth;

/// <summary>WebAuthn registration, sign-in and revocation, identified operations inside the engine's
/// own session.</summary>
public static class Passkeys
{
    /// <summary>
    /// In seconds: it sets the stored challenge expiry and, times 1000, the Fido2 timeout in
    /// milliseconds (300 gives 300000).
    /// </summary>
    private const int Lifetime = 300;

    /// <summary>Largest JSON body, in bytes, the transport may read and pass on for a passkey
    /// request.</summary>
    public const int MaxBodyBytes = 131072;

    /// <summary>
    /// A missing PasskeyOrigin means passkeys are off, so every public entry point reports NotFound
    /// first. The RP id falls back to the origin's host in ASCII (IDN) form, without scheme or
    /// port.
    /// </summary>
    private static string RelyingParty(AuthRequest auth)
    {
        var origin = auth.App.Settings.PasskeyOrigin
            ?? throw new Runtime.KScriptException((Wording)"Passkeys are disabled for this site.", "NotFound");
        return auth.App.Settings.PasskeyRpId ?? new Uri(origin).IdnHost;
    }

    /// <summary>
    /// Having a session is not enough: the session user's id must still resolve to a record in the
    /// user store, otherwise the call fails as Unauthorized.
    /// </summary>
    private static Dictionary<string, object?> Account(AuthRequest auth)
    {
        if (auth.SessionUser is { } account && auth.Users.Record(UserStore.IdOf(account, "Passkeys")) is not null)
            return account;
        throw new Runtime.KScriptException((Wording)"Sign in to a registered account to manage passkeys.", "Unauthorized");
    }

    /// <summary>
    /// Calls RelyingParty before Account, so a site with passkeys off answers NotFound even to
    /// signed-out callers; no recent confirmation is needed just to read the list.
    /// </summary>
    public static List<object?> List(AuthRequest auth)
    {
        var rp = RelyingParty(auth);
        var user = UserStore.IdOf(Account(auth), "Passkeys");
        return auth.App.PasskeyStore.ForUser(rp, user).Select(key => (object?)new Dictionary<string, object?>
        {
            ["id"] = key.Id,
            ["created_at"] = key.Created,
            ["last_used_at"] = key.LastUsed,
            ["synced"] = key.BackupEligible,
        }).ToList();
    }

    /// <summary>
    /// The account check runs before the confirmation check, so a signed-out caller gets
    /// Unauthorized rather than Forbidden; a null id reaches the store as an empty string.
    /// </summary>
    public static bool Revoke(AuthRequest auth, string id)
    {
        var user = UserStore.IdOf(Account(auth), "Passkeys");
        RequireConfirmed(auth);
        return auth.App.PasskeyStore.Revoke(RelyingParty(auth), user, id ?? string.Empty, auth.Users.PasskeyOnly(user));
    }

    /// <summary>
    /// Only enforced when ConfirmWithin is configured; a passkey assertion made while already
    /// signed in (ConfirmPasskey in SignIn) is what satisfies it.
    /// </summary>
    private static void RequireConfirmed(AuthRequest auth)
    {
        if (auth.App.Settings.ConfirmWithin is {} confirm && !auth.ConfirmedWithin(confirm))
            throw new Runtime.KScriptException((Wording)"Confirm it's you with a passkey first.", "Forbidden");
    }

    /// <summary>The optional <c>name</c> member of a signup body: null when absent, else a sanitised name.</summary>
    internal static string? SignupName(string body)
    {
        Dictionary<string, object?>? request = null;
        // A blank body counts as an empty object; a parse error and JSON that is not an object
        // both end in the same Validation error below.
        try { request = Runtime.Values.ParseJson(string.IsNullOrWhiteSpace(body) ? "{}" : body) as Dictionary<string, object?>; }
        catch (Runtime.KScriptException) { }
        if (request is null)
            throw new Runtime.KScriptException((Wording)"Send a JSON passkey request.", "Validation");
        // An absent or null name returns null, and RegisterOptions then generates a name from the
        // user handle.
        if (!request.TryGetValue("name", out var raw) || raw is null) return null;
        // NFC-normalise the name, reject control and bidirectional formatting characters,
        // and count it by what a reader sees.
        var name = (raw as string)?.Normalize(System.Text.NormalizationForm.FormC).Trim();
        // A non-string name becomes null and length 0, so it is rejected; a letter plus combining
        // marks counts as one text element.
        var length = name is null ? 0 : new System.Globalization.StringInfo(name).LengthInTextElements;
        // For example, a name that is empty after trimming, or one of 41 text elements, fails here
        // with the error pointing at the name field.
        if (length < 1 || length > 40
            || name!.Any(ch => char.IsControl(ch) || ch is '\u061C' or '\u200E' or '\u200F' or '\u2028' or '\u2029'
                || ch is >= '\u202A' and <= '\u202E' || ch is >= '\u2066' and <= '\u2069'))
            throw new Runtime.KScriptException((Wording)"Give a name of 1 to 40 characters.", "Validation")
            { Fields = { ["field"] = "name" } };
        return name;
    }

    /// <summary>Options and verification for a passkey operation (action "login", "register" or "signup").</summary>
    public static string Handle(AuthRequest auth, string action, string step, string body)
    {
        var rp = RelyingParty(auth);
        var origin = auth.App.Settings.PasskeyOrigin!;
        // When signup is turned off it is reported as an unknown operation, the same as an invalid
        // action or step.
        if (!(action is "register" or "login" or "signup") || !(step is "options" or "verify")
            || action == "signup" && !auth.App.Settings.PasskeySignup)
            throw new Runtime.KScriptException((Wording)"Unknown passkey operation.", "NotFound");

        // The Origin header must equal the configured origin exactly, with case-sensitive ordinal
        // comparison.
        if (!string.Equals(auth.Header("origin"), origin, StringComparison.Ordinal))
            throw new Runtime.KScriptException((Wording)"This site's origin is required.", "Forbidden");
        // Only the media type before any ';' is compared, ignoring case; the size limit counts
        // UTF-8 bytes, not characters.
        if (auth.Request.GetValueOrDefault("method") as string != "POST"
            || !string.Equals(auth.Header("content-type")?.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase)
            || body is null || System.Text.Encoding.UTF8.GetByteCount(body) > MaxBodyBytes)
            throw new Runtime.KScriptException((Wording)"Send a JSON passkey request.", "Validation");
        if (action == "signup" && auth.SessionUser is not null)
            throw new Runtime.KScriptException((Wording)"Sign out before creating another account.", "Forbidden");

        var store = auth.App.PasskeyStore;
        var user = action == "register" ? Account(auth) : null;
        if (action == "register") RequireConfirmed(auth);
        // The name is read only at the options step; the verify step takes it from the
        // credential's user, which came from those stored options.
        var signupName = action == "signup" && step == "options" ? SignupName(body) : null;
        var user_id = user is null ? null : UserStore.IdOf(user, "Passkeys");
        var limit = "passkey|" + Runtime.ClientAddress.Group(AuthApp.Text(auth.Request.GetValueOrDefault("ip")));
        bool options_step = step == "options";
        // Register is exempt because it already requires a confirmed, signed-in account; login and
        // signup are checked against the per-address counter.
        if (action != "register") auth.App.CheckAttempts(limit);
        // Account creation is a bounded resource of its own: a public ceremony that was
        // abandoned, or rejected for any reason, still spends a review.
        if (action == "signup" && options_step) auth.App.ReserveAttempt(limit + "|signup");
        var session_key = auth.PasskeySessionKey();
        // Without a passkey session a verify step has no challenge it could match, so it is
        // rejected. An options step spends an attempt before a new session is created.
        if (session_key is null)
        {
            if (!options_step) throw Rejected();
            auth.App.ReserveAttempt(limit + "|new-session");
            session_key = auth.PasskeySessionKey(create: true);
        }
        // Any change to session, origin, RP, action or user between the two steps yields a
        // different key, so Take misses and the verify step is rejected. The user id is null for
        // login and signup.
        var pending_key = AuthApp.KeyOf(string.Join("\n", session_key, origin, rp, action, user_id));
        var fido = new Fido2(new Fido2Configuration
        {
            ServerDomain = rp,
            ServerName = auth.App.Name,
            Origins = new HashSet<string> { origin },
            Timeout = Lifetime * 1000,
            ChallengeSize = 32,
        });
        if (options_step)
        {
            // Login options require user verification and name no credentials, so the
            // authenticator offers its discoverable passkeys for this RP.
            string options = action == "login"
                ? fido.GetAssertionOptions(new GetAssertionOptionsParams { UserVerification = UserVerificationRequirement.Required }).ToJson()
                : RegisterOptions(fido, store, rp, user_id!, user, signupName);
            auth.App.Challenges.Put(pending_key, new Dictionary<string, object?> { ["options"] = options, ["expires"] = AuthApp.Now() + Lifetime });
            auth.App.Wrote();
            return options;
        }
        // Take removes the challenge, so each one can be verified at most once, even when
        // verification then fails.
        var pending = auth.App.Challenges.Take(pending_key);
        // A missing or non-numeric expiry counts as expired.
        string? pending_options = pending?.GetValueOrDefault("expires") is double exp && exp > AuthApp.Now()
            ? AuthApp.Text(pending.GetValueOrDefault("options"))
            : null;
        if (pending_options is null) throw Rejected();
        try
        {
            if (action == "login")
            {
                SignIn(fido, auth, rp, pending_options, body);
            }
            else
            {
                var result = VerifyRegistration(fido, store, rp, origin, pending_options, body);
                var credential_id = AuthApp.Base64Url(result.Id);
                if (action == "register")
                {
                    // A store refusal becomes a verification exception, so it ends in the generic
                    // Rejected below.
                    if (!store.Add(rp, credential_id, user_id, result.User.Id, result.PublicKey, result.SignCount, result.IsBackupEligible))
                        throw new Fido2VerificationException("Credential could not be added.");
                    return "{\"ok\":true}";
                }
                else if (auth.App.Users is ModelRecordStore records)
                {
                    var id = auth.App.Users.Add(new Dictionary<string, object?> { ["name"] = result.User.DisplayName });
                    if (!store.CreateAccount(rp, id!, result.User.Id, credential_id, result.PublicKey, result.SignCount, result.IsBackupEligible))
                    {
                        auth.App.Users.Delete(id!);
                        throw new Fido2VerificationException("Account could not be created.");
                    }
                    auth.LoginPasskey(id!);
                    auth.App.Succeeded(limit);
                    return Runtime.Values.ToJson(new Dictionary<string, object?> { ["ok"] = true, ["redirect"] = auth.Intended() }, false);
                }
                else
                {
                    var id = PasskeyStore.NewUserId();
                    var record = new Dictionary<string, object?> { ["id"] = id, ["name"] = result.User.DisplayName, ["created_at"] = AuthApp.Stamp() };
                    record["updated_at"] = record["created_at"];
                    // An id that already has a record is refused; CreateUser stores the record and
                    // the credential in one call.
                    if (auth.Users.Record(id) is not null || !store.CreateUser(rp, record, credential_id, result.User.Id, result.PublicKey, result.SignCount, result.IsBackupEligible))
                        throw new Fido2VerificationException("Account could not be created.");
                    auth.LoginPasskey(id);
                }
            }
            auth.App.Succeeded(limit);
            return Runtime.Values.ToJson(new Dictionary<string, object?> { ["ok"] = true, ["redirect"] = auth.Intended() }, false);
        }
        catch (Exception ex) when (ex is Fido2VerificationException or System.Text.Json.JsonException
            or FormatException or System.Formats.Cbor.CborContentException
            or System.Security.Cryptography.CryptographicException
            or ArgumentException or InvalidOperationException or OverflowException or IndexOutOfRangeException)
        {
            if (action != "register") auth.App.Failed(limit);
            throw Rejected();
        }
    }

    private static Runtime.KScriptException Rejected()
        => new((Wording)"Passkey verification failed. Start again and try your passkey.", "Unauthorized");

    private static string RegisterOptions(Fido2 fido, PasskeyStore store, string rp, string userId, Dictionary<string, object?>? user, string? signupName)
    {
        // Signup gets a fresh random 32-byte handle. The generated name is "Account " plus the
        // first 5 handle bytes as 10 hex digits.
        var handle = user is null ? System.Security.Cryptography.RandomNumberGenerator.GetBytes(32) : store.Handle(rp, userId);
        var generated = signupName ?? "Account " + Convert.ToHexString(handle.AsSpan(0, 5));
        var name = user is null
            ? generated
            : AuthApp.Text(user.GetValueOrDefault("email")) ?? AuthApp.Text(user.GetValueOrDefault("name")) ?? userId;

        var account = new Fido2User
        {
            Id = handle,
            Name = name,
            DisplayName = AuthApp.Text(user?.GetValueOrDefault("name")) ?? name,
        };
        // The stored base64url ids are decoded back to raw bytes so the authenticator will not
        // register a second passkey for this account.
        var exclude = user is null ? new List<PublicKeyCredentialDescriptor>()
            : store.ForUser(rp, userId).Select(key =>
                new PublicKeyCredentialDescriptor(Base64Url.DecodeFromChars(key.Id.AsSpan()))).ToList();
        return fido.RequestNewCredential(new RequestNewCredentialParams
        {
            User = account,
            ExcludeCredentials = exclude,
            AuthenticatorSelection = new AuthenticatorSelection
            {
                ResidentKey = ResidentKeyRequirement.Required,
                UserVerification = UserVerificationRequirement.Required,
            },
        }).ToJson();
    }

    /// <summary>Bind the runtime's origin field to the configured passkey origin.</summary>
    private static void CheckClientOrigin(byte[] clientData, string origin)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(clientData);
        var root = doc.RootElement;
        // A missing or different origin fails, and so does a topOrigin that differs from it. A
        // non-string value makes GetString throw InvalidOperationException, which Handle also
        // turns into Rejected.
        if (!root.TryGetProperty("origin", out var value) || value.GetString() != origin
            || (root.TryGetProperty("topOrigin", out var parent) && parent.GetString() != origin))
            throw new Fido2VerificationException("Unexpected client origin.");
    }

    private static RegisteredPublicKeyCredential VerifyRegistration(Fido2 fido, PasskeyStore store,
        string rp, string origin, string pending, string body)
    {
        var response = System.Text.Json.JsonSerializer.Deserialize(body, PasskeyJson.Default.AuthenticatorAttestationRawResponse);
        // Both parts must be present before the origin check reads the client data.
        if (response?.Response?.ClientDataJson is null || response.Response.AttestationObject is null)
            throw new Fido2VerificationException("Incomplete registration.");
        CheckClientOrigin(response.Response.ClientDataJson, origin);
        return fido.MakeNewCredentialAsync(new MakeNewCredentialParams
        {
            OriginalOptions = CredentialCreateOptions.FromJson(pending),
            AttestationResponse = response,
            IsCredentialIdUniqueToUserCallback = (args, _) =>
                Task.FromResult(store.Find(rp, AuthApp.Base64Url(args.CredentialId)) is null),
        }).GetAwaiter().GetResult();
    }

    private static void SignIn(Fido2 fido, AuthRequest auth, string rp, string pending, string body)
    {
        var response = System.Text.Json.JsonSerializer.Deserialize(body, FidoModelSerializerContext.Default.AuthenticatorAssertionRawResponse);
        // A user handle is required because login offers only discoverable credentials. 37 bytes
        // is the 32-byte RP id hash, the flags byte and the 4-byte counter. Assertions using the
        // AppID extension are refused.
        if (response?.RawId is null || response.Response?.UserHandle is not { Length: > 0 } user_handle
            || response.Response.ClientDataJson is null || response.Response.Signature is null
            || response.Response.AuthenticatorData is not { Length: >= 37 }
            || response.ClientExtensionResults?.AppID is true)
            throw new Fido2VerificationException("Incomplete assertion.");
        CheckClientOrigin(response.Response.ClientDataJson, auth.App.Settings.PasskeyOrigin!);

        var credential_id = AuthApp.Base64Url(response.RawId);
        var store = auth.App.PasskeyStore;
        var credential = store.Find(rp, credential_id) ?? throw new Fido2VerificationException("Unknown credential.");
        var result = fido.MakeAssertionAsync(new MakeAssertionParams
        {
            OriginalOptions = AssertionOptions.FromJson(pending),
            AssertionResponse = response,
            StoredPublicKey = credential.Key,
            StoredSignatureCounter = credential.Counter,
            IsUserHandleOwnerOfCredentialIdCallback = (args, _) =>
                Task.FromResult(args.UserHandle.AsSpan().SequenceEqual(credential.Handle)),
        }).GetAwaiter().GetResult();

        // Backup state must still match what is stored and the signature counter must
        // advance (rollback).
        var fresh_backup = (response.Response.AuthenticatorData[32] & 0x08) != 0;
        // The flags byte sits at offset 32, and 0x08 is the WebAuthn backup-eligibility bit.
        // Advance returning false, for example when the store does not accept the new counter,
        // also rejects.
        if (credential.BackupEligible != fresh_backup || !store.Advance(rp, credential_id, credential, result.SignCount))
            throw new Fido2VerificationException("Credential has changed.");
        // A credential can outlive its user record; signing in then fails instead of creating a
        // session for a missing account.
        if (auth.Users.Record(credential.User) is null)
            throw new Fido2VerificationException("Account has ended.");
        // When already signed in, the assertion only confirms the same account, which satisfies
        // RequireConfirmed; another account's passkey is refused rather than switching users.
        if (auth.SessionUser is { } current)
        {
            if (UserStore.IdOf(current, "Passkeys") != credential.User)
                throw new Fido2VerificationException("Another account's passkey.");
            auth.ConfirmPasskey();
            return;
        }
        auth.LoginPasskey(credential.User);
    }
}

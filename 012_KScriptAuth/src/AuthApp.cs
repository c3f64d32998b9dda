namespace KScript.Auth;

using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Data;
using Projects;
using Runtime;
using Syntax;

/// <summary>
/// One application's authentication and session state: its users, the sessions they
/// have signed in to, and the tokens for confirming an e-mail address and resetting a
/// password.
/// </summary>
/// <remarks>
/// One instance per project root and settings, shared by every request that names it.
/// </remarks>
public sealed class AuthApp
{
    /// <summary>
    /// Every application, by its full root and its settings.
    /// </summary>
    private static readonly ConcurrentDictionary<string, AuthApp> Apps = new(StringComparer.Ordinal);

    /// <summary>Under a test host every test runs in one process: an app registered by another test
    /// must not be reused, or its users and sessions leak between tests, so a test host keeps its
    /// apps among its own items.</summary>
    private const string TestAppsKey = "KScript.Auth.TestApps";

    /// <summary>Replaceable, so tests can put the clock forward without waiting it out.</summary>
    internal static Func<DateTime> Clock = () => DateTime.UtcNow;

    /// <summary>
    /// Starts at DateTime.MinValue, so the first Failed call sweeps stale keys straight away.
    /// </summary>
    private DateTime lastAttemptCleanup;

    private readonly string stateFolder;

    /// <summary>
    /// Set only in database mode; Store decides by it whether new kinds go into the shared table.
    /// </summary>
    private readonly KeyValueTable? sessionTable;

    private AuthApp(string root, string name, AuthSettings settings)
    {
        Root = root;
        Name = name;
        Settings = settings;

        var (data, state) = StorageFolders(root, name, settings);
        Users = settings.Users == null
            ? new FileRecordStore(Path.Combine(data, "users"))
            : new ModelRecordStore(ModelStore.Load(
                AppFolders.TestHost ?? KScriptHost.ForText(new StringWriter(), null), root,
                settings.Users, "http.auth.users"), passkeySignup: settings.PasskeySignup);

        stateFolder = state;
        if (settings.Sessions == "database")
        {
            // One table for all of it, each kind of record under its own scope,
            // so none of them sees another's rows.
            var table = sessionTable = new KeyValueTable(root, "kscript_sessions", settings.AutoCreate);
            // Each scope string names its kind's rows in the shared table; renaming one leaves the
            // rows already stored under the old scope unreachable.
            Sessions = new DatabaseRecordStore(table, "sessions");
            Tokens = new DatabaseRecordStore(table, "tokens");
            Resets = new DatabaseRecordStore(table, "resets");
            Challenges = new DatabaseRecordStore(table, "passkey_challenges");
        }
        else
        {
            // Memory mode covers only sessions and passkey challenges: confirmation and reset
            // tokens stay files in the state folder and outlive a restart.
            var memory = settings.Sessions == "memory";
            Sessions = memory ? new MemoryRecordStore() : new FileRecordStore(Path.Combine(state, "sessions"));
            Tokens = new FileRecordStore(Path.Combine(state, "tokens"));
            Resets = new FileRecordStore(Path.Combine(state, "resets"));
            Challenges = memory ? new MemoryRecordStore() : new FileRecordStore(Path.Combine(state, "passkey-challenges"));
        }

        PasskeyStore = settings.Passkeys == "database"
            ? new PasskeyStore(Database.For(AppFolders.TestHost ??
                new KScriptHost(null, null, null, false) { WorkingDirectory = root }, root, null), settings.AutoCreate)
            : new PasskeyStore(Path.Combine(data, "_passkeys", "passkeys.sqlite"));
    }

    /// <summary>Where the users and the state live: in the project's data folder the settings
    /// name, or else in the application's own data and state folders.</summary>
    public static (string Data, string State) StorageFolders(string root, string name, AuthSettings settings)
    {
        // A test host always uses the application's own folders
        var inApp = AppFolders.TestHost == null && settings.Folder != null;
        // With a folder setting outside a test host, data and state share one project folder;
        // otherwise they split into the app's own data and state folders, each under auth.
        var data = inApp ? AppFolders.ProjectDataPath(root, settings.Folder!) : null;
        return (data ?? Path.Combine(AppFolders.Folder(name, "data"), "auth"),
            data ?? Path.Combine(AppFolders.Folder(name, "state"), "auth"));
    }

    /// <summary>The project's root folder, where the database it shares with the application lives.</summary>
    public string Root { get; }

    /// <summary>The application's name.</summary>
    public string Name { get; }

    /// <summary>The configuration in effect.</summary>
    public AuthSettings Settings { get; }

    /// <summary>The users' accounts.</summary>
    public RecordStore Users { get; }

    /// <summary>The sessions the users are signed in with.</summary>
    public RecordStore Sessions { get; }

    /// <summary>The e-mail confirmation tokens.</summary>
    public RecordStore Tokens { get; }

    /// <summary>The password reset tokens.</summary>
    public RecordStore Resets { get; }

    /// <summary>WebAuthn challenges in flight.</summary>
    public RecordStore Challenges { get; }

    /// <summary>The passkeys, kept apart from <see cref="Users"/>, so a ceremony finds a user's
    /// own without scanning every account.</summary>
    internal PasskeyStore PasskeyStore { get; }

    /// <summary>Another kind of record, kept wherever this app keeps its state — a service
    /// that issues tokens of its own never sees the sessions, the passkeys or the confirm
    /// and reset tokens stored beside them.</summary>
    public RecordStore Store(string kind) => stores.GetOrAdd(kind, key =>
        sessionTable == null
            ? Settings.Sessions == "memory"
                ? new MemoryRecordStore()
                : new FileRecordStore(Path.Combine(stateFolder, key.Replace('_', '-')))
            : new DatabaseRecordStore(sessionTable, key));

    /// <summary>
    /// One store per kind, shared by every call naming it. File stores name the folder with hyphens
    /// for underscores, api_tokens as api-tokens; database scopes keep the kind as given.
    /// </summary>
    private readonly ConcurrentDictionary<string, RecordStore> stores = new(StringComparer.Ordinal);

    /// <summary>
    /// A sweep runs on the 200th, 400th, and so on, write, and the request that lands on it pays
    /// for walking every swept store.
    /// </summary>
    internal const int SweepEvery = 200;

    /// <summary>Shared and compared, so <see cref="Wrote"/> can be entered by two requests at once.</summary>
    private int written;

    /// <summary>Deletes what has run out: sessions, reset links, passkey challenges and the
    /// records of other kinds, past their time.</summary>
    /// <remarks>A token that is never followed — a reset link set aside, a session never signed
    /// out of — would otherwise accumulate for ever. The checks already ignore them; this
    /// deletes them too.</remarks>
    internal int Sweep()
    {
        var now = Now();
        var sweeping = new[] { Sessions, Resets, Challenges }.Concat(stores.Values);
        var removed = 0;
        foreach (var store in sweeping)
        {
            // Only a numeric expires at or before now removes a record: one with none, or with
            // text there, stays. Keys are collected first, so no delete runs while a store is
            // still being read.
            foreach (var key in store.All().Where(kv =>
                kv.Value.GetValueOrDefault("expires") is double time && time <= now)
                .Select(kv => kv.Key).ToList())
            {
                // Counted only when Delete found the record, so one already removed by a
                // concurrent Take isn't counted.
                if (store.Delete(key)) { removed++; }
            }
        }
        return removed;
    }

    /// <summary>Counts a write, sweeping one time in <see cref="SweepEvery"/> — cheap enough
    /// to ride on the requests that sign users in, and bounded, unlike sweeping on every one.</summary>
    internal void Wrote()
    {
        // Interlocked.Increment gives each concurrent call its own number, so exactly one in 200
        // sweeps. Past int.MaxValue the count wraps negative; the remainder still hits zero at
        // every multiple of 200, with one gap of 96 calls at the wrap.
        if (Interlocked.Increment(ref written) % SweepEvery == 0) { Sweep(); }
    }

    /// <summary>The application the request at the given root belongs to, with these settings.</summary>
    public static AuthApp For(string root, AuthSettings settings)
    {
        // Keyed by full path plus every setting, so two spellings of one root share an app, and
        // any changed setting gets another.
        var full = Path.GetFullPath(root);
        var key = full + '\n' + Values.ToJson(Describe(settings));
        if (AppFolders.TestHost is { } host)
        {
            // Created inside the lock, so under a test host one key never builds two apps.
            lock (host.Items)
            {
                if (!host.Items.TryGetValue(TestAppsKey, out var state))
                {
                    state = new Dictionary<string, AuthApp>(StringComparer.Ordinal);
                    host.Items[TestAppsKey] = state;
                }

                var apps = (Dictionary<string, AuthApp>)state;
                return apps.TryGetValue(key, out var existing) ? existing : apps[key] = Create();
            }
        }

        // GetOrAdd may run Create in two racing requests; only one app is kept, and both get that
        // one.
        return Apps.GetOrAdd(key, _ => Create());

        AuthApp Create() => new(full, AppFolders.CleanName(AppFolders.AppNameFor(full, null)), settings);
    }

    /// <summary>The application serving the given CGI folder, with the project's settings —
    /// what a service's CGI wants when it does not name one of its own. A broken project file
    /// must not stop the service that uses its users from running.</summary>
    public static AuthApp ForFolder(string folder)
    {
        ProjectConfig? project;
        // An unreadable project file counts as no project: the folder itself becomes the root,
        // with default settings.
        try { project = ProjectConfig.FindAndLoad(folder); }
        catch (ProjectConfigException) { project = null; }
        var file = project?.FilePath;
        return For(file != null ? Path.GetDirectoryName(file)! : folder, project?.Http.Auth ?? new());
    }

    /// <summary>What makes two applications registrations different — every setting, in a fixed order.</summary>
    private static Dictionary<string, object?> Describe(AuthSettings s) => new()
    {
        ["folder"] = s.Folder, ["users"] = s.Users, ["sessions"] = s.Sessions, ["auto_create"] = s.AutoCreate,
        ["login"] = s.Login, ["home"] = s.Home, ["lifetime"] = s.Lifetime,
        ["remember"] = s.Remember, ["cookie"] = s.Cookie, ["secure"] = s.Secure,
        ["same_site"] = s.SameSite, ["csrf"] = s.Csrf,
        ["attempts"] = (double)s.Attempts, ["lockout"] = s.Lockout,
        ["reset_lifetime"] = s.ResetLifetime,
        ["passkey_origin"] = s.PasskeyOrigin, ["passkey_signup"] = s.PasskeySignup,
        ["passkey_rp_id"] = s.PasskeyRpId, ["passkeys"] = s.Passkeys,
        ["confirm_within"] = s.ConfirmWithin, ["passkey_remember"] = s.PasskeyRemember,
        ["provider"] = s.Provider == null ? null : new Dictionary<string, object?>
        {
            ["issuer"] = s.Provider.Issuer, ["keys_env"] = s.Provider.KeysEnv,
            ["clients"] = s.Provider.Clients, ["interaction"] = s.Provider.Interaction,
            ["subject"] = s.Provider.Subject
        },
        ["sign_in_with"] = s.SignInWith == null ? null : new Dictionary<string, object?>
        {
            ["issuer"] = s.SignInWith.Issuer, ["client_id"] = s.SignInWith.ClientId,
            ["secret_env"] = s.SignInWith.SecretEnv, ["redirect_uri"] = s.SignInWith.RedirectUri,
            ["logout_redirect_uri"] = s.SignInWith.LogoutRedirectUri
        },
        ["guest_lifetime"] = s.GuestLifetime, ["guest_cookie"] = s.GuestCookie,
        ["adopt_guest"] = s.AdoptGuest
    };

    /// <summary>256 bits of randomness, in the URL-safe alphabet — a cookie, a link, a token.</summary>
    public static string NewSecret()
    {
        // 32 bytes make 43 base64url characters: 44 with one padding '=', trimmed.
        return Base64Url(RandomNumberGenerator.GetBytes(32));
    }

    /// <summary>The secret a session's cookie holds, joined by a signature of it, so that only
    /// the cookie that was issued ever names a session — guessing one is not possible, and neither
    /// is reconstructing one from another's by truncating or swapping its tail.</summary>
    public static string NewSessionId()
    {
        var secret = NewSecret();
        // Base64url never uses '.', so the dot can only be the separator.
        return secret + "." + SessionSignature(secret);
    }

    /// <summary>Whether a session cookie is genuine: 32 bytes of its randomness, and a signature of
    /// them made with the server's own secret.</summary>
    public static bool IsSessionId(string? id)
    {
        var dot = id?.IndexOf('.') ?? -1;
        // dot must be 43, the length of a NewSecret. A null id gives -1, so id! is only reached
        // when it isn't null; a further dot ends up in the tail and fails the comparison.
        return dot == 43 && SameSecret(id![(dot + 1)..], SessionSignature(id[..dot]));
    }

    /// <summary>The signature of a secret — HMAC-SHA256 under the server's own key, never the
    /// bare hash, which would be deterministic and publicly checkable with no secret to guess.
    /// Base64url in the URL-safe alphabet, the secret's <c>.</c> separator before it.</summary>
    private static string SessionSignature(string secret)
    {
        // The HMAC is 32 bytes, so the signature is 43 characters too, and a genuine id is 87 in
        // all.
        return Base64Url(HMACSHA256.HashData(AppSecret.For("session"),
            UTF8Encoding.UTF8.GetBytes(secret)));
    }

    /// <summary>The session's anti-forgery token, derived from the id so every page can send it
    /// back without storing anything per request — HMAC-SHA256 of the session id under the server's
    /// secret, base64url (never the bare SHA-256, which is deterministic and so guessable
    /// from the id alone).</summary>
    public static string CsrfFor(string sessionId) => Base64Url(
        HMACSHA256.HashData(AppSecret.For("session_csrf"), Encoding.UTF8.GetBytes(sessionId)));

    /// <summary>The key a token — a session's, a reset's, a confirmation's — is stored and
    /// found under, and the only thing that identifies it once it has been handed out.</summary>
    /// <remarks>Stored hashed, like a password: the file, or a row of a shared database table,
    /// is whatever a leaked backup is, so the tokens it held would otherwise still carry
    /// everyone's sessions. The hash is written in lowercase hex, so it is a valid record key.</remarks>
    public static string KeyOf(string secret) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret ?? string.Empty))).ToLowerInvariant();

    /// <summary>Unpadded, with <c>+</c> and <c>/</c> swapped for <c>-</c> and <c>_</c> — a
    /// token has to travel in a URL and a cookie unharmed.</summary>
    internal static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Whether two secrets are the same, compared in constant time.</summary>
    public static bool SameSecret(string? a, string? b) =>
        a != null && b != null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    /// <summary>A record's value of a field as text, for comparing an account with what was asked.</summary>
    internal static string? Text(object? value) => value == null ? null : Values.ToStr(value);

    /// <summary>Now, in seconds since the Unix epoch — the unit a session record's <c>expires</c> is stored in.</summary>
    internal static double Now() => (Clock() - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>A UTC time as an ISO 8601 instant, to the second.</summary>
    internal static string Stamp() => Clock().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    // (first failure, failures since)
    private readonly Dictionary<string, (DateTime, int)> failures = new(StringComparer.Ordinal);

    /// <summary>Raises <c>TooManyRequests</c> when this key already failed enough times to no longer be worth verifying.</summary>
    internal void CheckAttempts(string key)
    {
        // Monitor locks are re-entrant, so ReserveAttempt can call this while it already holds the
        // lock; a throw releases it.
        lock (failures)
        {
        if (!failures.TryGetValue(key, out var state)) { return; }
        // The window runs from the first failure, not the latest, so failures later in it don't
        // extend the lockout.
        var waited = (Clock() - state.Item1).TotalSeconds;
        if (waited >= Settings.Lockout) { failures.Remove(key); return; }
        if (state.Item2 < Settings.Attempts) { return; }
        // Rounded up, so the wait never shows as 0: with Lockout 300 and 299.2 seconds waited,
        // left is 1 and the text reads "1 second".
        var left = (int)Math.Ceiling(Settings.Lockout - waited);
        throw new KScriptException((Wording)$"Too many sign-in attempts. Try again in {left} second{(left == 1 ? "" : "s")}.",
            "TooManyRequests")
        { Fields = { ["retry_after"] = (double)left } };
        }
    }

    /// <summary>Checks a key and counts an attempt against it in one step, so attempts made
    /// at once cannot all pass the check.</summary>
    internal void ReserveAttempt(string key)
    {
        lock (failures)
        {
            // When CheckAttempts throws, Failed is skipped, so a locked-out key's count stops
            // growing; otherwise the attempt counts before it is verified, and Succeeded clears
            // it.
            CheckAttempts(key);
            Failed(key);
        }
    }

    /// <summary>Counts a failure against a key, starting a fresh window once the last one passed.</summary>
    internal void Failed(string key)
    {
        lock (failures)
        {
        var now = Clock();
        // Sweep the dictionary at most once per Lockout interval, in place
        // of walking the whole thing on every single failed attempt: a
        // stray nonexistent-username spraying thousands of distinct keys
        // would otherwise make this loop grow as O(keys) per attempt, all
        // serialised behind failures's one lock. Still bounded — nothing
        // larger than the keys failing within one Lockout window.
        if ((now - lastAttemptCleanup).TotalSeconds >= Settings.Lockout)
        {
            foreach (var stale in failures.Where(f => (now - f.Value.Item1).TotalSeconds >= Settings.Lockout).Select(f => f.Key).ToArray())
            {
                failures.Remove(stale);
            }
            lastAttemptCleanup = now;
        }
        // A first failure, or one after the window, starts a new window at now, at count 1 after
        // the increment below.
        if (!failures.TryGetValue(key, out var state) || (now - state.Item1).TotalSeconds >= Settings.Lockout)
        {
            state = (now, 0);
        }
        // With Attempts 5, the fifth failure within the window makes CheckAttempts refuse the
        // sixth attempt.
        failures[key] = (state.Item1, state.Item2 + 1);
        }
    }

    /// <summary>Clears the failures counted against a key once it signs in.</summary>
    internal void Succeeded(string key)
    {
        lock (failures) { failures.Remove(key); }
    }
}

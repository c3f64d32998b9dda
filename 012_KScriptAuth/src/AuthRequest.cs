using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using KScript.Data;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Auth;

// The per request auth state, found on the host items under HostKey. The session cookie is read the
// first time the session is needed, so handlers that never touch it never load one.
public sealed class AuthRequest
{
    public const string HostKey = "KScript.Auth.Request";

    // The reserved entries kept on each session, beside the chosen request data.
    private const string UserId = "user_id";
    private const string UserCopy = "user";
    private const string Csrf = "csrf";
    private const string Data = "data";
    private const string Flashed = "flash";
    private const string Remember = "remember";
    private const string Expires = "expires";
    private const string Seen = "last_seen";
    private const string AuthTime = "auth_time";
    private const string Methods = "amr";

    private bool loaded;
    private string? sessionId;
    private Dictionary<string, object?>? session;
    private bool dirty;
    private bool sendCookie;
    private bool clearCookie;
    private bool started;
    private bool kept;
    private bool tokenLoaded;
    private Dictionary<string, object?>? tokenUser;
    private Dictionary<string, object?>? freshUser;
    private bool freshLoaded;
    private string? guestId;
    private bool guestLoaded;
    private bool sendGuest;
    private bool clearGuest;
    private const string Adopt = "adopt_guest";
    private const string Adopted = "adopted";
    private List<string> aging = [];

    private AuthRequest(AuthApp app, Dictionary<string, object?> request) { App = app; Request = request; }

    public AuthApp App { get; }
    public Dictionary<string, object?> Request { get; }
    public UserStore Users => new(App);

    private static readonly ConditionalWeakTable<Dictionary<string, object?>, AuthRequest> Requests = new();

    // There is exactly one of these per request, so every @auth(...) in the handler and the template
    // shares one session. It is found again through the request map by a weak table, so the long
    // running server forgets the requests it has answered.
    public static AuthRequest For(Dictionary<string, object?> request, AuthApp app)
    {
        // The lookup and the Add must happen together, because ConditionalWeakTable.Add throws
        // when the key is already present.
        lock (Requests)
        {
            if (Requests.TryGetValue(request, out AuthRequest? existing)) return existing;
            AuthRequest created = new(app, request);
            Requests.Add(request, created);
            // The hooks are registered once, when the request's instance is first made, so Finish
            // and the streaming check run once per request.
            RequestHooks.OnFinish(request, created.Finish);
            RequestHooks.BeforeCommitHeaders(request, created.CheckPendingCookie);
            return created;
        }
    }

    public static AuthRequest? Current(KScriptHost host)
    {
        if (host.Items.TryGetValue(HostKey, out object? stored) && stored is AuthRequest auth) return auth;
        if (host.Items.TryGetValue("KScript.I18n.Request", out object? localized) && localized is Dictionary<string, object?> request)
            return For(request, AuthApp.ForFolder(host.FileRoot ?? host.WorkingDirectory));
        return null;
    }

    internal string? Header(string name) =>
        Request.TryGetValue("headers", out object? h) && h is Dictionary<string, object?> headers && headers.TryGetValue(name, out object? value)
            ? AuthApp.Text(value) : null;

    private string? Cookie(string name) =>
        Request.TryGetValue("cookies", out object? c) && c is Dictionary<string, object?> cookies && cookies.TryGetValue(name, out object? value)
            ? AuthApp.Text(value) : null;

    public string? BearerToken
    {
        get
        {
            string value = Header("authorization") ?? string.Empty;
            // "Bearer " is 7 characters long, and the prefix is matched without regard to case.
            return value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? value[7..].Trim() : null;
        }
    }

    private bool Https
    {
        get
        {
            // An explicit Secure setting overrides both the request scheme and the forwarded
            // header.
            if (App.Settings.Secure is bool secure) return secure;
            return string.Equals(AuthApp.Text(Request.GetValueOrDefault("scheme")), "https", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Header("x-forwarded-proto"), "https", StringComparison.OrdinalIgnoreCase);
        }
    }

    private Dictionary<string, object?>? Session(bool create)
    {
        if (!loaded)
        {
            loaded = true;
            string? given = Cookie(App.Settings.Cookie);
            // Only a non-empty cookie of at most 128 characters is looked up. The store is keyed
            // by KeyOf of the id, never by the raw cookie value.
            Dictionary<string, object?>? found = string.IsNullOrEmpty(given) || given.Length > 128 ? null : App.Sessions.Get(AuthApp.KeyOf(given));
            if (found is not null && Number(found, Expires) > AuthApp.Now())
            {
                sessionId = given;
                session = found;
                kept = true;
                aging = Keys(found);
                // This request's flash list starts empty. The keys flashed last time are now held
                // in aging and are pruned in Finish.
                found[Flashed] = new List<object?>();
                if (aging.Count > 0) dirty = true;   // so the pruning is persisted even on a handler that changes nothing
            }
            else if (found is not null)
            {
                // Expired. Forget it, so no dead row is left behind.
                App.Sessions.Delete(AuthApp.KeyOf(given!));
            }
            else if (AuthApp.IsSessionId(given))
            {
                // A well formed id the browser sent with nothing kept under it. It is used as is and
                // starts empty, so nothing is written until something is stored.
                sessionId = given;
                session = Empty(given!, new Dictionary<string, object?>(StringComparer.Ordinal));
            }
            // The browser sent a cookie that led to no usable session, so the response tells it to
            // drop that cookie.
            if (session is null && given is not null) clearCookie = true;
        }
        if (session is null && create) Start(new Dictionary<string, object?>(StringComparer.Ordinal));
        return session;
    }

    // The keys flashed by the previous request. They are removed from the data when this request
    // finishes, unless this request puts them again.
    private static List<string> Keys(Dictionary<string, object?> s) =>
        (s.TryGetValue(Flashed, out object? f) && f is List<object?> list) ? list.Select(Values.ToStr).ToList() : [];

    private static double Number(Dictionary<string, object?> map, string key) =>
        map.TryGetValue(key, out object? v) && v is double d ? d : 0;

    private void Start(Dictionary<string, object?> data)
    {
        RequestHooks.RequireWritableCookies(Request);
        // The row under the old id is deleted, so the id the browser held before cannot be used
        // again once a new one is issued.
        if (sessionId is not null && kept) App.Sessions.Delete(AuthApp.KeyOf(sessionId));
        sessionId = AuthApp.NewSessionId();
        session = Empty(sessionId, data);
        kept = false;
        // A fresh session with no data is not written, so merely starting one leaves no row
        // behind.
        dirty = data.Count > 0;
        sendCookie = started = true;
        clearCookie = false;
    }

    /// <summary>
    /// Every new session gets its own empty flash list, a CSRF token derived from its id, and a
    /// creation stamp.
    /// </summary>
    private static Dictionary<string, object?> Empty(string id, Dictionary<string, object?> data) => new(StringComparer.Ordinal)
    {
        [Data] = data,
        [Flashed] = new List<object?>(),
        [Csrf] = AuthApp.CsrfFor(id),
        ["created_at"] = AuthApp.Stamp()
    };

    private Dictionary<string, object?> DataOf(Dictionary<string, object?> s)
    {
        // A missing or malformed data entry is replaced with an empty map, so callers always get a
        // map.
        if (s[Data] is not Dictionary<string, object?> data) s[Data] = data = new Dictionary<string, object?>(StringComparer.Ordinal);
        return data;
    }

    public string? SessionId => Session(false) is null ? null : sessionId;

    public object? Get(string key) => Session(false) is { } s && DataOf(s).TryGetValue(key, out object? value) ? value : null;
    public bool Has(string key) => Session(false) is { } s && DataOf(s).ContainsKey(key);

    // Put and Flash store what a later request should read back, so the value is turned into plain
    // data through JSON. A value holding a password is refused.
    public void Put(string key, object? value)
    {
        Dictionary<string, object?> s = Session(true)!;
        DataOf(s)[key] = Stored(value);
        // A key that was flashed last request and is put again here survives this request's
        // pruning.
        aging.Remove(key);
        dirty = true;
    }
    public void Flash(string key, object? value)
    {
        Put(key, value);
        // Flash needs Put to have run first, because Put creates the session this cast relies on.
        List<object?> flashed = (List<object?>)session![Flashed]!;
        if (!flashed.Contains(key)) flashed.Add(key);
    }
    public bool Forget(string key)
    {
        if (Session(false) is not { } s || !DataOf(s).Remove(key)) return false;
        dirty = true;
        return true;
    }
    public int Clear()
    {
        if (Session(false) is not { } s) return 0;
        Dictionary<string, object?> data = DataOf(s);
        int removed = data.Count;
        if (removed == 0) return 0;
        data.Clear();
        aging.Clear();
        // The flash list is emptied too, so no key is left naming data that is gone.
        if (s.TryGetValue(Flashed, out object? flashed) && flashed is List<object?> kept) kept.Clear();
        dirty = true;
        return removed;
    }
    public Dictionary<string, object?> All() => Session(false) is { } s ? new Dictionary<string, object?>(DataOf(s), StringComparer.Ordinal) : [];

    private static object? Stored(object? value)
    {
        if (Contains(value, v => v is PasswordValue))
            throw new KScriptException("A password can't be kept in the session. Keep the fields you need without it.", "Argument");
        // The JSON round trip builds a new value from text, so later changes to the caller's value
        // never reach the session.
        return Values.ParseJson(Values.ToJson(value, false));
    }

    // Walks maps and lists for any value that passes the test.
    private static bool Contains(object? value, Func<object?, bool> test) => test(value) || value switch
    {
        Dictionary<string, object?> map => map.Values.Any(v => Contains(v, test)),
        List<object?> list => list.Any(v => Contains(v, test)),
        _ => false
    };

    public void Regenerate()
    {
        Dictionary<string, object?> s = Session(true)!;
        if (started) return;   // a session started in this request already has a fresh id
        Start(DataOf(s));
        foreach (string k in new[] { UserId, UserCopy, Remember, "stored", AuthTime, Methods })
        {
            if (s.TryGetValue(k, out object? v)) session![k] = v;
        }
        session![Flashed] = s[Flashed];   // the flashed keys carry over to the new id
        if (session.ContainsKey(UserId)) dirty = true;   // a new id must be written on a handler that changed nothing else
    }

    // The session the passkey handshake runs in, allowed to make a session for a guest that sent none.
    internal string? PasskeySessionKey(bool create = false) => Session(create) is not null ? AuthApp.KeyOf(sessionId!) : null;

    /// <summary>
    /// Reading the token creates a session if there is none, so a page that renders a form starts
    /// one.
    /// </summary>
    public string CsrfToken => AuthApp.Text(Session(true)![Csrf])!;

    // Every request other than GET, HEAD and OPTIONS checks the token a form or an AJAX call sends.
    // A request with a bearer token and no session cookie skips the check, so API calls do not have
    // to carry a session's token.
    public bool CsrfValid()
    {
        string method = AuthApp.Text(Request.GetValueOrDefault("method"))?.ToUpperInvariant() ?? string.Empty;
        if (method is "GET" or "HEAD" or "OPTIONS") return true;
        // The check is skipped only when there is no session cookie. With a cookie present, a
        // bearer header does not excuse a missing token.
        if (BearerToken is not null && Cookie(App.Settings.Cookie) is null) return true;
        string? token = Header("x-csrf-token") ?? Header("x-xsrf-token")
            ?? (Request.GetValueOrDefault("form") is Dictionary<string, object?> f && f.TryGetValue("_token", out object? ft) ? AuthApp.Text(ft) : null)
            ?? (Request.GetValueOrDefault("json") is Dictionary<string, object?> j && j.TryGetValue("_token", out object? jt) ? AuthApp.Text(jt) : null);
        Dictionary<string, object?>? s = Session(false);
        // With no session there is no token to match, so the check fails.
        return s is not null && AuthApp.SameSecret(token, AuthApp.Text(s.GetValueOrDefault(Csrf)));
    }

    // SessionUser and TokenUser each read their user once per request and keep the answer.
    public Dictionary<string, object?>? User => SessionUser ?? TokenUser;

    // A request may carry a user to act as. Every read of the current user looks here first.
    private bool Acting(out Dictionary<string, object?>? user)
    {
        user = null;
        if (!Request.TryGetValue("KScript.Auth.ActingAs", out object? value)) return false;
        user = Values.Unwrap(value) as Dictionary<string, object?>;
        return true;
    }

    public Dictionary<string, object?>? SessionUser
    {
        get
        {
            // An acting user is returned without being cached, and the session is never read.
            if (Acting(out Dictionary<string, object?>? forced)) return forced;
            if (freshLoaded) return freshUser;
            freshLoaded = true;
            Dictionary<string, object?>? s = Session(false);
            string? id = s is not null ? AuthApp.Text(s.GetValueOrDefault(UserId)) : null;
            if (id is null) return null;
            bool stored = Values.Truthy(s!.GetValueOrDefault("stored"));
            // A passkey user id is accepted only from a session whose user was found in the store
            // at sign in. Otherwise the session is signed out.
            if (!stored && PasskeyStore.IsUserId(id))
            {
                Logout(false);
                return null;
            }

            Dictionary<string, object?>? fresh = Users.Find(id);
            // The copy kept at sign in stands in only when the sign in used a given map. A stored
            // user who has since been removed is signed out.
            if (fresh is null && s!.GetValueOrDefault(UserCopy) is Dictionary<string, object?> copy && !stored) fresh = copy;
            if (fresh is null) { Logout(false); return null; }
            return freshUser = fresh;
        }
    }

    public Dictionary<string, object?>? TokenUser
    {
        get
        {
            if (Acting(out Dictionary<string, object?>? forced)) return forced;
            if (tokenLoaded) return tokenUser;
            tokenLoaded = true;
            string? token = BearerToken;
            // Empty or over-long tokens are refused before any hashing or store lookup.
            if (string.IsNullOrEmpty(token) || token.Length > 256) return null;
            string key = AuthApp.KeyOf(token);
            Dictionary<string, object?>? row = App.Tokens.Get(key);
            // A row without a numeric expiry is treated as never expiring.
            if (row is null || (row.GetValueOrDefault(Expires) is double at && at <= AuthApp.Now())) return null;
            tokenUser = Users.Find(AuthApp.Text(row.GetValueOrDefault(UserId)));
            // With last_used at 1000, a use at 1059 writes nothing, and a use at 1060 updates the
            // row.
            if (tokenUser is not null && AuthApp.Now() - Number(row!, "last_used") >= 60)
            {
                // The use of a token is recorded at most once a minute.
                row!["last_used"] = AuthApp.Now();
                row["last_used_at"] = AuthApp.Stamp();
                App.Tokens.Put(key, row);
            }
            return tokenUser;
        }
    }

    public Dictionary<string, object?> Login(object? user, bool remember) => Login(user, remember, false, []);

    // Sign ins that record how the user proved who they are. The passkey one is internal, as only a
    // verified assertion may call it.
    public Dictionary<string, object?> LoginPassword(object? user, bool remember) => Login(user, remember, false, PasswordMethods);
    internal Dictionary<string, object?> LoginPasskey(string id) => Login(id, App.Settings.PasskeyRemember, true, PasskeyMethods);
    public static readonly string[] PasskeyMethods = ["pop", "mfa"];
    private static readonly string[] PasswordMethods = ["pwd"];

    // The moment of the current sign in, in seconds, or null when nobody is signed in or it was not recorded.
    public double? SignedInAt
    {
        get
        {
            Dictionary<string, object?>? s = Session(false);
            if (s is null || s.GetValueOrDefault(UserId) is null) return null;
            double at = Number(s, AuthTime);
            // A stored time of 0 or none means the sign in was not recorded.
            return at > 0 ? at : null;
        }
    }

    // The methods that produced the current sign in, empty for a session that recorded none.
    public List<string> SignInMethods => Session(false) is { } s
        ? (s.GetValueOrDefault(Methods) is List<object?> list ? list.Select(Values.ToStr).ToList() : [])
        : [];

    // What `@auth()->confirmed(seconds)` reads: whether the sign in happened within that many seconds.
    public bool ConfirmedWithin(double seconds) => SignedInAt is { } at && AuthApp.Now() - at <= seconds;

    // Called once a passkey assertion is verified. It keeps who is signed in, as Regenerate does, and
    // records a fresh sign in time and the passkey methods.
    internal void ConfirmPasskey()
    {
        RequestHooks.RequireWritableCookies(Request);
        Regenerate();
        // Confirming a passkey counts as a fresh sign in for ConfirmedWithin.
        session![AuthTime] = AuthApp.Now();
        session[Methods] = PasskeyMethods.Cast<object?>().ToList();
        dirty = sendCookie = true;
    }

    private Dictionary<string, object?> Login(object? user, bool remember, bool passkeyVerified, string[] methods)
    {
        RequestHooks.RequireWritableCookies(Request);
        string id = UserStore.IdOf(user, "@login()");
        if (!passkeyVerified && Users.PasskeyOnly(id))
            throw new KScriptException("This account signs in with a verified passkey.", "Unauthorized");
        Dictionary<string, object?>? stored = Users.Find(id);
        Dictionary<string, object?>? out_ = stored ?? (user is Dictionary<string, object?> given ? UserStore.Public(given) : null)
            ?? throw new KScriptException($"There is no user with the id '{id}'. Give @login() a user map, such as what @register() or @users()->find() return.", "NotFound");

        // The id changes at sign in, so an id known before the sign in does not carry into it.
        Regenerate();
        session![UserId] = id;
        session[UserCopy] = Stored(out_);
        // This flag decides later whether the copy may stand in for a user the store no longer
        // has.
        session["stored"] = stored is not null;
        session[Remember] = remember;
        session[AuthTime] = AuthApp.Now();
        session[Methods] = methods.Cast<object?>().ToList();   // which credentials produced this sign-in
        // A fresh secret is set even when Regenerate returned early, so a token handed out before
        // the sign in stops working.
        session[Csrf] = AuthApp.NewSecret();
        // This must run after the session holds the user, because it writes onto that session.
        NoteAdoption();
        freshLoaded = true;
        freshUser = out_;
        dirty = sendCookie = true;
        return out_;
    }

    public void Logout(bool everywhere)
    {
        RequestHooks.RequireWritableCookies(Request);
        if (Session(false) is { } s)
        {
            string? id = AuthApp.Text(s.GetValueOrDefault(UserId));
            if (everywhere && id is not null) UserStore.Forget(App.Sessions, id, null);
            if (kept) App.Sessions.Delete(AuthApp.KeyOf(sessionId!));
        }
        session = null;
        sessionId = null;
        // freshLoaded stays true with a null user, so later reads in this request see nobody
        // without reloading the session.
        freshLoaded = true;
        freshUser = null;
        dirty = sendCookie = false;
        clearCookie = true;
    }

    // The visitor before they sign in, known by an id kept in a cookie of its own. `make` picks a new
    // id and `valid` checks one the browser sent, a GUID by default.
    public string? Guest(bool create, Func<string>? make = null, Func<string, bool>? valid = null)
    {
        if (Request.TryGetValue("KScript.Auth.ActingAsGuest", out object? forced) && forced is string acting) return acting;
        if (!guestLoaded)
        {
            guestLoaded = true;
            string? given = Cookie(App.Settings.GuestCookie);
            // A cookie that fails the check is ignored, and a new id is made only when create is
            // true.
            if (!string.IsNullOrEmpty(given) && given.Length <= 200) guestId = (valid ?? (t => Guid.TryParse(t, out _)))(given) ? given : null;
        }
        if (guestId is null && create)
        {
            RequestHooks.RequireWritableCookies(Request);
            guestId = make?.Invoke() ?? Guid.NewGuid().ToString("D");
            sendGuest = true;
            clearGuest = false;
        }
        return guestId;
    }

    // With AdoptGuest on, a sign in remembers the guest id, so the rows the guest owned can be taken
    // over, and the guest cookie is cleared.
    private void NoteAdoption()
    {
        // This does nothing unless the setting is on and the browser sent a valid guest id.
        if (!App.Settings.AdoptGuest || Guest(create: false) is not { } guest) return;
        session![Adopt] = guest;
        session[Adopted] = new List<object?>();
        guestId = null;   // the visit is this person now
        sendGuest = false;
        clearGuest = true;
    }

    // Hands the rows the remembered guest owned to the signed in user. The list of ids already moved
    // is kept on the session and written back when it changes.
    internal void AdoptGuestRows(CallContext call, string user)
    {
        if (Session(false) is not { } s || s.GetValueOrDefault(Adopt) is not string guest) return;
        if (s.GetValueOrDefault(Adopted) is not List<object?> done) s[Adopted] = done = [];
        List<string> bound = done.Select(Values.ToStr).ToList();
        // When Owners.Parse gives null, the raw guest id is used as the owner.
        double moved = ModelInfo.AdoptOwner(call, Owners.Parse(call, guest) ?? guest, user, bound);
        // The list is written back when rows moved or the set of bound ids changed, so a request
        // that adopts nothing costs no write.
        if (moved > 0 || bound.Count != done.Count)
        {
            s[Adopted] = bound.Cast<object?>().ToList();
            dirty = true;
        }
    }

    // @session()->intended reads this back: the local path a visitor was headed to before signing in.
    public void RememberIntended(string url) { if (Safe(url)) Put("_intended", url); }
    public string Intended(string? fallback = null)
    {
        string? url = AuthApp.Text(Get("_intended"));
        Forget("_intended");
        // The order is the remembered path, then the fallback, then the Home setting. Each of the
        // first two is used only if it passes Safe.
        return Safe(url) ? url! : (Safe(fallback) ? fallback : App.Settings.Home);
    }

    /// <summary>
    /// The path must start with one slash. "/account" passes, while "//host" and "/\host" are
    /// refused because browsers read them as another host. Control characters are refused too.
    /// </summary>
    internal static bool Safe(string? url) =>
        !string.IsNullOrEmpty(url) && url[0] == '/' && (url.Length == 1 || (url[1] != '/' && url[1] != '\\')) && !url.Any(char.IsControl);

    private void CheckPendingCookie()
    {
        // Cookies go out in the headers, which are committed when streaming starts, so a pending
        // cookie change at that point would be lost.
        if (sendCookie || clearCookie || sendGuest || clearGuest)
            throw new KScriptException("An action that changes the session cookie cannot start streaming.", "Context");
    }

    // Drops the entries flashed by the previous request, writes the session when it changed, and
    // returns the cookies to send with the response.
    public IEnumerable<string> Finish()
    {
        List<string> cookies = [];
        if (session is not null)
        {
            // This runs before the write, so the pruned keys are not persisted.
            foreach (string key in aging) DataOf(session).Remove(key);

            bool remember = Values.Truthy(session.GetValueOrDefault(Remember));
            double lifetime = remember ? App.Settings.Remember : App.Settings.Lifetime;
            double now = AuthApp.Now();
            // With last_seen at 1000, a view at 1030 writes nothing, and a view at 1060 writes and
            // sets expires to 1060 plus the lifetime.
            if (dirty || (kept && now - Number(session, Seen) >= 60))   // a steady trickle of page views keeps a session alive without a write on every one
            {
                session[Seen] = now;
                session[Expires] = now + lifetime;
                App.Sessions.Put(AuthApp.KeyOf(sessionId!), session);
                kept = true;
                App.Wrote();
            }
            // Without remember there is no Max-Age, so the cookie lasts only as long as the
            // browser session.
            if (sendCookie) cookies.Add(CookieHeader(sessionId!, remember ? lifetime : null));
        }
        else if (clearCookie)
        {
            // This empty value with Max-Age 0 removes a cookie the browser sent that no longer
            // leads to a session.
            cookies.Add(CookieHeader(string.Empty, 0));
        }

        if (clearGuest) cookies.Add(CookieHeader(string.Empty, 0, App.Settings.GuestCookie));
        else if (sendGuest) cookies.Add(CookieHeader(guestId!, App.Settings.GuestLifetime, App.Settings.GuestCookie));
        return cookies;
    }

    private string CookieHeader(string value, double? maxAge, string? name = null)
    {
        AuthSettings settings = App.Settings;
        string header = $"{name ?? settings.Cookie}={value}; Path=/; HttpOnly; SameSite={settings.SameSite}";
        // The cast drops any fraction, so 1209600.7 becomes Max-Age=1209600.
        if (maxAge is not null) header += "; Max-Age=" + ((long)maxAge!.Value).ToString(CultureInfo.InvariantCulture);
        // The past Expires date also clears the cookie in clients that ignore Max-Age.
        if (maxAge == 0) header += "; Expires=Thu, 01 Jan 1970 00:00:00 GMT";
        if (Https || settings.SameSite == "None") header += "; Secure";   // a browser takes a "None" cookie only over HTTPS
        return header;
    }
}

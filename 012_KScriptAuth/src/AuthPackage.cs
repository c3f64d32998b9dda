/*
 * Registers the KScript.Auth package: the policy element, the sign-in commands, the session
 * variable with its methods and fields, the users methods, and three replaceable model sources. It
 * then hooks Ownable and the current owner into KScript.Data. Most commands reach state through
 * two helpers. Request needs a request being served. Users and App fall back to the script
 * folder's app outside one. Attempt, CreateToken, PasswordReset and ResetPassword store their rows
 * in the app's stores under AuthApp.KeyOf of the secret they hand out, so a returned secret is
 * looked up by that same key.
 */
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Auth;

/// <summary>
/// Sign-in for kscript serve apps: users, sign-up and sign-in with passwords, sessions, API tokens, password
/// resets, policies (@can, @authorize), passkeys and sign-in with another site. The commands work on the
/// request being served (its session and its user); outside a request they work on the script folder's users.
/// </summary>
public sealed class AuthPackage : KScriptPackage
{
    public override string Name => "KScript.Auth";
    public override string Description => "Sign-in for kscript serve apps: users, sessions, the auth and guest middleware, CSRF, password resets and API tokens.";

    /// <summary>The sign-in system of the request being served, or else of the calling script's folder.</summary>
    public static AuthApp? App(CallContext call) =>
        AuthRequest.Current(call.Host)?.App ?? AuthApp.ForFolder(call.Module?.Directory ?? call.Host.WorkingDirectory);

    /// <summary>Whether a user's email address is verified: an email_verified_at stamp, or a true verified field.</summary>
    public static bool IsVerified(object? user) =>
        Values.Unwrap(user) is Dictionary<string, object?> fields
        && (fields.GetValueOrDefault("email_verified_at") is not null || fields.GetValueOrDefault("verified") is true);

    /// <summary>
    /// Throws a Context error naming the calling command, so commands that need a request (login,
    /// logout, csrf_token, the passkey and sign_in_with ones) fail with that message when no
    /// request is being served.
    /// </summary>
    private static AuthRequest Request(CallContext call) => AuthRequest.Current(call.Host)
        ?? throw call.Error($"@{call.Name}() works while kscript serve answers a request.", "Context");

    /// <summary>
    /// Inside a request this is the request's own user store. Outside one it is a new UserStore
    /// over App(call), which then comes from the module's folder or the host's working folder.
    /// </summary>
    private static UserStore Users(CallContext call) => AuthRequest.Current(call.Host)?.Users ?? new UserStore(App(call)!);

    protected override void Register(PackageBuilder p)
    {
        // The run delegate declares the policy through Policies.Declare and returns null.
        p.Element(new ElementInfo("policy", "Who may do what to a model's records: fn abilities taking the user and the record, answering true or false.", ContentKind.Markup,
                new AttributeInfo("for", AttributeKind.TypeName, "The model the policy is for.", true))
            { Context = ElementContext.Script, Role = ElementRole.Policy, Example = "<policy for=\"Post\">\n  <fn name=\"update\" params=\"user, post\"><return value=\"$post.user_id == $user.id\" /></fn>\n</policy>" },
            run => { Policies.Declare(run); return null; });

        p.Command("register", "email, password, fields...", "Signs a new user up: checks the email and the password, keeps the password as a hash, and returns the user (without the hash).", "map",
            c => Users(c).Register(c, c.Arg(0, "email"), c.Arg(1, "password"), UserStore.Fields(c, 2)));
        p.Command("attempt", "email, password, remember?: bool", "Signs in with an email and a password: the user when they match (and the session now holds them), null when they don't. Repeated failures from one address are locked out for a while.", "map",
            Attempt);
        // remember counts only when the second argument is present and truthy, so leaving it out
        // means false; logout's everywhere works the same way.
        p.Command("login", "user, remember?: bool", "Signs a user in to this session, giving the session a new id.", "map",
            c => Request(c).Login(c.Arg(0, "user"), c.Has(1, "remember") && Values.Truthy(c.Arg(1, "remember"))));
        p.Command("logout", "everywhere?: bool", "Signs the user out of this session, or of every session with everywhere: true.", "null",
            c => { Request(c).Logout(c.Has(0, "everywhere") && Values.Truthy(c.Arg(0, "everywhere"))); return null; });
        // The user goes through UserStore.Public, the step the register description says drops the
        // hash. When Public gives null, the unwrapped user is returned as it is instead.
        p.Command("user", "", "The signed-in user (from the session or an API token), or null.", "map",
            c => Policies.User(c.Host) is { } user ? UserStore.Public(Values.Unwrap(user) as Dictionary<string, object?>) ?? user : null);
        p.Command("is_signed_in", "", "True when someone is signed in.", "bool", c => Policies.User(c.Host) is not null);
        // users hands out the UserStore itself, and its methods are registered further down.
        p.Command("users", "", "The app's users: ->find(id), ->find_email(email), ->all(), ->update(id, ...), ->set_password(id, password), ->delete(id).", "users", c => Users(c));
        p.Command("csrf_token", "", "The session's CSRF token, which forms send back as _token.", "string", c => Request(c).CsrfToken);
        // KeepsBareWords lets a bare ability such as update reach Policies.AbilityName as written.
        // Only Verdict.Allowed answers true; every other verdict answers false.
        p.Command("can", "ability, target", "True when the model's policy lets the signed-in user do the ability to a record or the model: @can(update, $post).", "bool",
            c => Policies.Ask(c, Policies.AbilityName(c, c.Arg(0, "ability")), c.Arg(1, "target"), out _) == Verdict.Allowed).Info.KeepsBareWords = true;
        // The command returns null once Policies.Authorize returns; stopping the request is left
        // to Authorize.
        p.Command("authorize", "ability, target", "Stops the request unless the policy allows the ability: 403 for a user, 401 for a guest.", "null",
            c => { Policies.Authorize(c, Policies.AbilityName(c, c.Arg(0, "ability")), c.Arg(1, "target")); return null; }).Info.KeepsBareWords = true;
        p.Command("acting_as", "user", "The calls that follow see this user as signed in (for tests and jobs).", "any", c => Policies.ActAs(c.Host, c.Arg(0, "user")));
        p.Command("acting_as_guest", "id?", "The calls that follow act as a guest, with this guest's key or a new one.", "any", c => Policies.ActAsGuest(c, c.Arg(0, "id")));
        p.Command("create_token", "user?, expires?: duration", "A new API token for a user (the signed-in one by default), sent as Authorization: Bearer. Only its hash is kept, so show it once.", "string", CreateToken);
        p.Command("password_reset", "email", "Starts a password reset: a one-time token to send to the address, or null when nobody signed up with it.", "string", PasswordReset);
        p.Command("reset_password", "token, password", "Gives the user a reset token belongs to a new password, and uses the token up. Returns the user.", "map", ResetPassword);
        p.Command("passkeys", "", "The signed-in user's passkeys: id, created_at, last_used_at, synced.", "list", c => Passkeys.List(Request(c)));
        p.Command("revoke_passkey", "id", "Removes one of the signed-in user's passkeys. True when there was one.", "bool", c => Passkeys.Revoke(Request(c), c.Str(0)));
        // OpenIdClient.For picks the client from the request's app. return_to defaults to "/", and
        // options that aren't a map become null.
        p.Command("sign_in_with", "return_to?, options?: map", "Where to send the browser to sign in with the site http.auth.sign_in_with names; the visitor comes back to its redirect_uri.", "string",
            c => OpenIdClient.For(Request(c).App).Start(Request(c), c.Str(0, "/"), Values.Unwrap(c.Arg(1, "options")) as Dictionary<string, object?>));
        p.Command("signed_in_with", "", "At the redirect_uri: how signing in with the other site went: status (signed_in, declined, expired, failed), error, claims and return_to.", "map",
            c => OpenIdClient.For(Request(c).App).Finish(Request(c)));

        // Outside a request the variable is null, so the session methods registered below are only
        // reachable while serve answers one.
        p.Variable("session", "session", "The visitor's session: ->get, ->set, ->flash, ->pull, ->remove, ->all, ->regenerate.",
            (i, m) => AuthRequest.Current(i.Host) is { } auth ? new SessionValue(auth) : null);
        // name is a fresh variable on each foreach pass, so each registered lambda forwards to
        // SessionValue.Invoke with its own method's name.
        foreach (var (name, parameters, sentence, type) in SessionValue.Methods)
            p.Method("session", name, parameters, sentence, type, (t, c) => ((SessionValue)t).Invoke(c, name));
        foreach (var (name, type, sentence) in SessionValue.Fields)
            p.Field("session", name, type, sentence);
        // As with session, each users method is forwarded to UserStore.Invoke by the name captured
        // for it.
        foreach (var (name, parameters, summary, returns) in UserStore.Methods)
            p.Method("users", name, parameters, summary, returns, (t, c) => ((UserStore)t).Invoke(c, name));

        // The User model that http.auth.users: "User" names, and kscript publish User copies into a project.
        p.Source("user.kscript", UserModel, replaceable: true);
        // Guest and the Ownable mixin Owners reads, which kscript publish copies too; Ownable's models are owned.
        p.Source("guest.kscript", GuestModel, replaceable: true);
        p.Source("ownable.kscript", OwnableModel, replaceable: true);
        // Marks Ownable, declared by this package, as the owner mixin, and makes Owners.Of the
        // function KScript.Data calls for the current owner.
        KScript.Data.ModelInfo.OwnerMixin(Name, "Ownable");
        KScript.Data.ModelInfo.CurrentOwner = Owners.Of;
    }

    /// <summary>The people who sign in: the email and password fields <see cref="ModelRecordStore"/> needs, and the stamp <see cref="IsVerified"/> reads.</summary>
    private const string UserModel = """
        import KScript.Data

        /// The people who sign in to the app. Change its fields here; keep email and password.
        model User(unique: [email], auto_create) extends Timestamps {
          email: email
          password: password
          email_verified_at?: date
        }

        """;

    /// <summary>A visitor not signed in, by the id <see cref="Owners"/> keeps in the guest cookie: a uuid by default.</summary>
    private const string GuestModel = """
        import KScript.Data

        /// A visitor who hasn't signed in, known by the id in the guest cookie, who can own records until signing in.
        model Guest(key: 'id', auto_create) extends Timestamps {
          id: uuid = @uuid()
        }

        """;

    /// <summary>The owner's two relations <see cref="Owners"/> and ModelInfo.OwnerRelation read: user and guest.</summary>
    private const string OwnableModel = """
        import KScript.Data

        /// Gives a model an owner: the signed-in user who makes a record, or the guest before they sign in.
        model Ownable(mixin) {
          user?: User
          guest?: Guest
        }

        """;

    // The failures count per client address group and email, so one address can't guess on.
    private static object? Attempt(CallContext c)
    {
        // Request throws outside serve, so password sign-in only works while a request is being
        // answered.
        var auth = Request(c);
        var email = AuthApp.Text(Values.Unwrap(c.Arg(0, "email"))) ?? string.Empty;
        var key = "login|" + ClientAddress.Group(AuthApp.Text(auth.Request.GetValueOrDefault("ip"))) + "|" + email.Trim().ToLowerInvariant();
        // The attempt is reserved before the password is checked. Succeeded is reached only after
        // a match, so a wrong password returns null with the reservation left in place.
        auth.App.ReserveAttempt(key);
        // Verify gets the raw email argument, not the trimmed, lower-cased one built for the key.
        var user = auth.Users.Verify(c.Arg(0, "email"), c.Arg(1, "password"));
        if (user is null) return null;
        auth.App.Succeeded(key);
        // The remember flag is the third argument and counts only when present and truthy.
        return auth.LoginPassword(user, c.Has(2, "remember") && Values.Truthy(c.Arg(2, "remember")));
    }

    private static object? CreateToken(CallContext c)
    {
        var app = App(c)!;
        // ?? binds tighter than ?:, so the throw fires only when no user argument was passed and
        // nobody is signed in. A user argument that was passed is handed to UserStore.IdOf as
        // given.
        var user = c.Has(0, "user") ? c.Arg(0, "user") : Policies.User(c.Host)
            ?? throw c.Error("@create_token() needs a user: sign in first, or pass one.", "Unauthorized");
        var id = UserStore.IdOf(user, "@create_token()");
        var token = AuthApp.NewSecret();
        // A new token has not been used yet, so last_used starts at 0.
        var row = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["user_id"] = id,
            ["created_at"] = AuthApp.Stamp(),
            ["last_used"] = 0d,
        };
        // expires is set only when the argument is given, as now plus its seconds. With now at
        // 1000 and a duration of 3600 seconds it is 4600; without the argument the row has no
        // expires field.
        if (c.Arg(1, "expires") is { } expires) row["expires"] = AuthApp.Now() + Duration.Seconds(expires, "expires");
        app.Tokens.Put(AuthApp.KeyOf(token), row);
        return token;
    }

    private static object? PasswordReset(CallContext c)
    {
        var app = App(c)!;
        var users = Users(c);
        // The email is trimmed but not lower-cased here, and an address with no record returns
        // null rather than an error.
        if (users.RecordByEmail(AuthApp.Text(Values.Unwrap(c.Arg(0, "email")))?.Trim()) is not { } record) return null;
        var token = AuthApp.NewSecret();
        // The reset row holds the user's id as text and an expiry of now plus the ResetLifetime
        // setting, and is keyed through KeyOf just as API tokens are.
        app.Resets.Put(AuthApp.KeyOf(token), new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["user_id"] = AuthApp.Text(record.GetValueOrDefault("id")),
            ["expires"] = AuthApp.Now() + app.Settings.ResetLifetime,
        });
        return token;
    }

    private static object? ResetPassword(CallContext c)
    {
        var app = App(c)!;
        var key = AuthApp.KeyOf(AuthApp.Text(Values.Unwrap(c.Arg(0, "token"))) ?? string.Empty);
        var row = app.Resets.Get(key);
        // A token is used up whether or not the new password passes, so it can't be tried twice.
        if (row is not null) app.Resets.Delete(key);
        // The row must hold a double expires later than now. With expires at 1000, a reset at
        // 999.5 goes through and one at 1000 is refused; a non-double expires is refused too.
        if (row is null || row.GetValueOrDefault("expires") is not double until || until <= AuthApp.Now())
            throw c.Error("This password reset link has expired or was already used. Ask for a new one.", "Validation");
        // SetPassword gets the user id stored with the token, so the token alone decides whose
        // password changes.
        return Users(c).SetPassword(c, AuthApp.Text(row.GetValueOrDefault("user_id")), c.Arg(1, "password"));
    }
}

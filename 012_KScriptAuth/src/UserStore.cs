using System.Security.Cryptography;
using System.Text;
using KScript.Data;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Auth;

/// <summary>
/// <c>@users</c>: the people behind the app, stored like every other record. The password is stored as a hash, and
/// neither <c>password_hash</c> nor <c>password</c> is ever part of a record anyone can read.
/// </summary>
public sealed class UserStore : IKObject
{
    internal const string HashField = "password_hash";

    private static string? dummyHash;

    public UserStore(AuthApp app)
    {
        App = app;
    }

    public AuthApp App { get; }

    public string TypeName => "users";

    public string ToText() => "the users of " + App.Name;

    public override string ToString() => ToText();

    public bool TryGetMember(string name, out object value)
    {
        value = name == "count" ? (double)Count() : null!;
        return value != null;
    }

    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        result = null;
        return false;
    }

    /// <summary>A record without its password hash, so it can leave the app: listed, returned or saved to a file.</summary>
    public static Dictionary<string, object?>? Public(Dictionary<string, object?>? record)
    {
        if (record == null)
            return null;
        // This is a copy, so the stored record keeps its hash.
        var user = new Dictionary<string, object?>(record, StringComparer.Ordinal);
        foreach (var hidden in Private)
            user.Remove(hidden);
        return user;
    }

    /// <summary>The user with this id, including their hash (the modules use it directly).</summary>
    /// <remarks>A passkey account (<c>pass_…</c>) is answered from the passkey store.</remarks>
    public Dictionary<string, object?>? Record(string? id)
    {
        // Passkey ids are checked first: "pass_…" contains '_', which IsId rejects.
        if (PasskeyStore.IsUserId(id))
            return App.PasskeyStore.User(id!);
        // Only ids of at most 128 lowercase letters, digits and hyphens reach the store. Anything
        // else is answered with null.
        if (string.IsNullOrEmpty(id) || !IsId(id!))
            return null;
        return App.Users.Get(id!);
    }

    /// <summary>
    /// True when this account signs in with a passkey rather than an email and password: a passkey account, or an
    /// account in a model store without a <c>password_hash</c> that has a passkey saved.
    /// </summary>
    public bool PasskeyOnly(string? id)
    {
        if (PasskeyStore.IsUserId(id))
            return true;
        // Only a model store can hold an account without a hash. Other stores never report
        // passkey-only here.
        if ((App.Users is not ModelRecordStore) || string.IsNullOrEmpty(id))
            return false;
        var user = Record(id);
        return user != null && user.GetValueOrDefault(HashField) == null && App.PasskeyStore.HasCredentials(id!);
    }

    private static bool IsId(string id)
        => id.Length <= 128 && id.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-');

    /// <summary>The user with this id: a copy without the password hash.</summary>
    public Dictionary<string, object?>? Find(string? id) => Show(Record(id));

    /// <summary>A record, presented through its store.</summary>
    public Dictionary<string, object?>? Show(Dictionary<string, object?>? record)
        => record == null ? null : App.Users.Present(record, Public(record)!);

    /// <summary>
    /// The user with this email, the hash and all. Email is the account's name, so there are never two: <c>null</c>
    /// for a blank or unknown one.
    /// </summary>
    public Dictionary<string, object?>? RecordByEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return null;
        var user = App.Users.FindBy("email", email!.Trim());
        // No passkey account is returned here.
        return user == null || PasskeyStore.IsUserId(AuthApp.Text(user.GetValueOrDefault("id")))
            ? null
            : user;
    }

    /// <summary>An email in the <c>email</c> type's spelling.</summary>
    internal static string Email(CallContext c, object? value)
        => ((ISemanticText)Validate(c, value, "email", "The email", "email")).Text;

    /// <summary>The sign-in password, checked by the <c>password</c> type.</summary>
    internal static PasswordValue Password(CallContext c, object? value)
        => (PasswordValue)Validate(c, value, "password", "The password", "password");

    /// <summary>Checks a value against a semantic type, saying what's wrong in plain words with <c>field</c> in the reason. Raises <see cref="KScriptException"/>.</summary>
    private static object Validate(CallContext c, object? value, string type, string what, string field)
    {
        try
        {
            return Shapes.Convert(c.Interpreter, value, type, what, c.Scope, c.Module);
        }
        catch (KScriptException ex) when (ex.Type == "Shape" || ex.Type == "Type" || ex.Type == "Value" || ex.Type == "Argument")
        {
            throw Invalid(field, Sentence(field, ex));
        }
    }

    private static string Sentence(string field, KScriptException ex)
    {
        // The first listed problem's message is preferred, and the exception's own message is used
        // otherwise.
        string reason = ex.Fields.TryGetValue("problems", out var problems)
            && problems is List<object> { Count: > 0 } list
            && list[0] is Dictionary<string, object?> first
                ? AuthApp.Text(first.GetValueOrDefault("message")) ?? ex.Message
                : ex.Message;
        string custom = "The " + field + " ";
        // The prefix is dropped so the field name doesn't appear twice.
        if (reason.StartsWith(custom, StringComparison.Ordinal))
            reason = reason[custom.Length..];
        var colon = reason.IndexOf(": ", StringComparison.Ordinal);
        // For example, "The email needs an address: no @ sign" becomes "That isn't an email
        // address: no @ sign". Without ": " it becomes "That isn't a valid email."
        if (reason.StartsWith("needs ", StringComparison.Ordinal))
            return colon <= 0
                ? "That isn't a valid " + field + "."
                : "That isn't " + (field == "email" ? "an email address" : "a valid " + field) + ": " + reason[(colon + 2)..];
        return "The " + field + " " + reason;
    }

    /// <summary>A <c>Validation</c> error about one named field of a user.</summary>
    internal static KScriptException Invalid(string field, string message)
        => new(message, "Validation")
        {
            Fields = { ["field"] = field, ["problems"] = new List<object?> { new Dictionary<string, object?> { ["field"] = field, ["message"] = message } } }
        };

    public Dictionary<string, object?> Register(CallContext c, object? email, object? password,
        IReadOnlyDictionary<string, object?>? fields)
    {
        var address = Email(c, email);
        var checked_ = Password(c, password);
        // Hashing is slow, so it runs before taking the lock and never holds other writers up.
        var hash = checked_.Hash(checked_.Algorithm);
        // Gate is static, so every UserStore shares it. The email check and the Add sit under one
        // lock, so two sign-ups with the same email can't both pass the check.
        lock (Gate)
        {
            if (RecordByEmail(address) != null)
                throw Invalid("email", "Someone has already signed up with " + address + ".");

            var record = new Dictionary<string, object?>(StringComparer.Ordinal) { ["email"] = address };
            foreach (var pair in fields ?? new Dictionary<string, object?>())
                AddField(record, pair.Key, pair.Value);
            // The stamps and the hash are set after the caller's fields, so they always hold these
            // values.
            record["created_at"] = AuthApp.Stamp();
            record["updated_at"] = record["created_at"];
            record[HashField] = hash;
            App.Users.Add(record);
            return Show(record)!;
        }
    }

    private static void AddField(Dictionary<string, object?> record, string name, object? value)
    {
        // These names belong to the store. Rejecting them keeps a caller from planting a hash or
        // rewriting ids and stamps.
        if (Private.Contains(name) || name is "id" or "created_at" or "updated_at")
            throw new KScriptException("'" + name + "' is kept by KScript.Auth, so it can't be set. Change a password with @users()->set_password(id, password).", "Argument");
        // A password in any other field is refused, so no plain password is ever written to a
        // record.
        if (value is PasswordValue)
            throw new KScriptException("'" + name + "' is a password. Only the sign-in password is kept, and only as a hash.", "Argument");
        record[name] = value is ISemanticText semantic ? semantic.Text : value;
    }

    /// <summary>
    /// The user with this email and password (<c>null</c> when there's no such user or the password doesn't match) -
    /// the credential check behind <c>attempt()</c>, without touching any counter, session or token. An unknown email
    /// costs the same as a wrong password: still one verification.
    /// </summary>
    public Dictionary<string, object?>? Verify(object? email, object? password, string? algorithm = null)
    {
        var addressText = email is ISemanticText semantic ? semantic.Text : AuthApp.Text(email);
        // Text that can't become a password value returns null at once, before any lookup.
        if (password is not PasswordValue checked_ && !PasswordValue.TryCreate(AuthApp.Text(password) ?? string.Empty, out checked_, out _))
            return null;
        var user = RecordByEmail(addressText);
        // A hash that is absent or null counts the same as an unknown email.
        var hash = user != null && user.TryGetValue(HashField, out var stored) ? AuthApp.Text(stored) : null;
        if (hash == null)
        {
            // An unknown email, or an account with no hash such as a passkey-only one, still runs
            // one verification against a hash nobody owns. Its timing then matches a wrong
            // password.
            checked_.Verify(DummyHash());
            return null;
        }
        if (!checked_.Verify(hash))
            return null;
        // The password's own algorithm wins, then the project's, then argon2id. The name is
        // trimmed and lower-cased before comparing, so " Argon2id " counts as argon2id.
        algorithm = (checked_.Algorithm ?? algorithm ?? "argon2id").Trim().ToLowerInvariant();
        // This is the only place the plain password and a verified match are both at hand. So an
        // outdated hash is replaced here, and only after a successful check.
        if (PasswordValue.NeedsRehash(hash, algorithm))
        {
            user![HashField] = checked_.Hash(algorithm);
            App.Users.Put(AuthApp.Text(user["id"])!, user);
        }
        return Show(user);
    }

    /// <summary>A hash that isn't anyone's, so that asking about an email that has no account costs the same as a wrong password.</summary>
    private static string DummyHash()
    {
        // This hash is made once, from a fresh random secret, and reused for every later unknown
        // email.
        if (dummyHash == null)
        {
            PasswordValue.TryCreate(AuthApp.NewSecret(), out var checked_, out _);
            dummyHash = checked_.Hash(null);
        }
        return dummyHash;
    }

    /// <summary>Changes some fields of a user (null removes one) and returns the user. Email is looked at again when it changes.</summary>
    public Dictionary<string, object?> Update(CallContext c, string? id, IReadOnlyDictionary<string, object?> fields)
    {
        lock (Gate)
        {
            // Only a request that changes the email is refused. Other fields of a passkey-only
            // account can still change.
            if (PasskeyOnly(id) && fields.ContainsKey("email"))
                throw Invalid("email", "This account uses passkeys and has no sign-in email.");
            var record = Need(id);
            foreach (var pair in fields)
            {
                if (pair.Key == "email")
                {
                    var address = Email(c, pair.Value);
                    var taken = RecordByEmail(address);
                    // The same email on the same account is allowed, so saving one's own address
                    // again doesn't fail.
                    if (taken != null && AuthApp.Text(taken["id"]) != id)
                        throw Invalid("email", "Someone has already signed up with " + address + ".");
                    record["email"] = address;
                    continue;
                }
                // Null removes an ordinary field. For a reserved name it goes on to AddField,
                // which raises instead of dropping it.
                if (pair.Value == null && !Private.Contains(pair.Key) && pair.Key is not "id" and not "created_at" and not "updated_at")
                    record.Remove(pair.Key);
                else
                    AddField(record, pair.Key, pair.Value);
            }
            record["updated_at"] = AuthApp.Stamp();
            // Passkey accounts live in the passkey store. A false from UpdateUser means the
            // account is gone.
            if (!PasskeyStore.IsUserId(id))
                App.Users.Put(id!, record);
            else if (!App.PasskeyStore.UpdateUser(id!, record))
                throw new KScriptException("The account has ended.", "NotFound");
            return Show(record)!;
        }
    }

    /// <summary>Gives a user a new password. The password type decides whether it's good enough.</summary>
    public Dictionary<string, object?> SetPassword(CallContext c, string? id, object? password)
    {
        if (PasskeyOnly(id))
            throw Invalid("password", "This account signs in with a passkey.");
        var checked_ = Password(c, password);
        lock (Gate)
        {
            var record = Need(id);
            record[HashField] = checked_.Hash(checked_.Algorithm);
            record["updated_at"] = AuthApp.Stamp();
            App.Users.Put(id!, record);
            return Show(record)!;
        }
    }

    public bool Delete(string? id)
    {
        if (Record(id) == null)
            return false;
        // Passkey accounts aren't in App.Users. ForgetUser runs for both kinds, which also drops
        // passkeys a model account saved.
        if (!PasskeyStore.IsUserId(id))
            App.Users.Delete(id!);
        App.PasskeyStore.ForgetUser(id!);
        Forget(App.Sessions, id!);
        Forget(App.Tokens, id!);
        Forget(App.Resets, id!);
        return true;
    }

    /// <summary>Deletes every record a store keeps for this user (there are never many), apart from <paramref name="keep"/>.</summary>
    internal static int Forget(RecordStore store, string? userId, string? keep = null)
    {
        var n = 0;
        if (string.IsNullOrEmpty(userId))
            return n;
        // Deletes happen while walking, so the records are copied to a list first.
        foreach (var pair in store.All().ToList())
        {
            // A record matches when its user_id, as text, equals the id. The record named by keep
            // is spared, and only successful deletes are counted.
            if (pair.Key != keep && AuthApp.Text(pair.Value.TryGetValue("user_id", out var raw) ? raw : null) == userId && store.Delete(pair.Key))
                n++;
        }
        return n;
    }

    private Dictionary<string, object?> Need(string? id)
    {
        var user = Record(id);
        if (user == null)
            throw new KScriptException("There is no user with the id '" + id + "'.", "NotFound");
        return user;
    }

    /// <summary>
    /// Passkey accounts are counted alongside the store's users.
    /// </summary>
    private int Count() => App.Users.Count() + App.PasskeyStore.UserCount();

    public List<object> All() => App.Users.All().Select(kv => kv.Value)
        .Concat(App.PasskeyStore.Users())
        .OrderBy(u => AuthApp.Text(u.GetValueOrDefault("created_at")), StringComparer.Ordinal)
        .ThenBy(u => AuthApp.Text(u.GetValueOrDefault("email")), StringComparer.OrdinalIgnoreCase)
        .Select(u => (object)Show(u)!)
        .ToList();

    internal static string IdOf(object? user, string what)
    {
        // A model record gives its key field. A map gives "id". An empty string falls through to
        // the error.
        string? id = user switch
        {
            Record record when ModelInfo.Of(record) is { } model && record.TryGetValue(model.Key, out var key) && key != null => AuthApp.Text(key),
            Dictionary<string, object?> map when map.TryGetValue("id", out var raw) && raw != null => AuthApp.Text(raw),
            string text and not "" => text,
            UuidValue uuid => uuid.Text,
            double number => AuthApp.Text(number),
            _ => throw new KScriptException(what + " needs a user: a map with an id (such as what @register() or @users()->find() return), or the id itself, but got " + Values.Describe(user) + ".", "Argument")
        };
        return id!;
    }

    /// <summary>
    /// Any name not matched above runs delete, so only names from Methods may be passed.
    /// </summary>
    internal object? Invoke(CallContext c, string name) => name switch
    {
        "find" => Find(IdOf(c.Arg(0), "->find()")),
        "find_email" => Show(RecordByEmail(c.Arg(0) is ISemanticText email ? email.Text : c.Str(0))),
        "all" => All(),
        "count" => (double)Count(),
        "verify" => Verify(c.Arg(0), c.Arg(1), PasswordValue.ProjectAlgorithm(c.Module)),
        "update" => Update(c, IdOf(c.Arg(0), "->update()"), Fields(c, 1)),
        "set_password" => SetPassword(c, IdOf(c.Arg(0), "->set_password()"), c.Arg(1)),
        _ => Delete(IdOf(c.Arg(0), "->delete()"))
    };

    internal static Dictionary<string, object?> Fields(CallContext c, int index)
    {
        var map = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (c.Arg(index) is Dictionary<string, object?> dict)
            foreach (var pair in dict)
                map[pair.Key] = pair.Value;
        // Named arguments override the same keys from the positional map. Names that are the
        // method's declared parameters are left out.
        foreach (var pair in c.Named.Where(kv => c.ParameterNames?.Contains(kv.Key) != true))
            map[pair.Key] = pair.Value;
        return map;
    }

    internal static readonly string[] Private = { "password_hash", "password" };

    private static readonly object Gate = new();

    internal static readonly (string Name, string Parameters, string Summary, string Returns)[] Methods =
    {
        ("find", "id", "The user with this id, or null.", "map"),
        ("find_email", "email", "The user with this email (case doesn't matter), or null.", "map"),
        ("all", "", "Every user, oldest first.", "list"),
        ("count", "", "How many users there are.", "number"),
        ("verify", "email, password", "The user with this email and password, or null. Unlike @attempt(), it doesn't sign them in or count failures.", "map"),
        ("update", "id, fields...: User", "Changes a user's fields (null removes one) and returns the user. A new email is checked like @register()'s.", "map"),
        ("set_password", "id, password", "Gives a user a new password, checked by the password type, and returns the user.", "map"),
        ("delete", "id", "Deletes a user, with their sessions and tokens. True if there was one.", "bool")
    };
}

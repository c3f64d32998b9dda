/*
 * Gives scripts the current request's session as an object, backed by the AuthRequest holder.
 * Reading a member yields only the CSRF token, and TryCallMethod declines every name, so method
 * calls are served by Invoke instead. Invoke checks that a holder exists, validates the key
 * argument through Key, and forwards each method to the holder. The Methods and Fields tables
 * describe that surface as text.
 */
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Auth;

/// <summary>
/// $session — the session of the request being answered.
/// </summary>
public sealed class SessionValue : IKObject
{
    public SessionValue(AuthRequest auth)
    {
        Auth = auth;
    }

    /// <summary>The request's authentication holder.</summary>
    public AuthRequest Auth { get; }

    public string TypeName => "session";

    /// <summary>
    /// Reports only whether a session id exists; a null Auth also reads as "no session" instead of
    /// failing.
    /// </summary>
    public string ToText() => Auth?.SessionId is null ? "no session" : "a session";

    public override string ToString() => ToText();

    public bool TryGetMember(string name, out object value)
    {
        value = null;
        if (name != "token")
        {
            return false;
        }

        // Outside a served request there is no holder, so reading token throws a Context error
        // rather than returning null.
        value = (Auth ?? throw new KScriptException("$session.token works while kscript serve handles a request.", "Context")).CsrfToken;
        return true;
    }

    public bool TryCallMethod(CallContext call, string name, out object result)
    {
        result = null;
        return false;
    }

    /// <summary>Runs the named $session method.</summary>
    internal object Invoke(CallContext c, string name)
    {
        // The holder is checked before the name, so outside a request even an unknown method name
        // fails with this Context error, not the Name error below.
        var auth = Auth ?? throw c.Error($"$session{c.Display} works while kscript serve handles a request.", "Context");
        switch (name)
        {
            case "get":
                // A missing key returns the second argument: get('cart', 0) with no cart stored
                // returns 0.
                return auth.Has(Key(c)) ? auth.Get(Key(c)) : c.Arg(1);

            case "has":
                return auth.Has(Key(c));

            case "set":
                // Returns the stored value rather than null, so a set can be used inside an
                // expression.
                auth.Put(Key(c), c.Arg(1));
                return c.Arg(1);

            case "flash":
                auth.Flash(Key(c), c.Arg(1));
                return c.Arg(1);

            case "remove":
                return auth.Forget(Key(c));

            case "pull":
            {
                string key = Key(c);
                // Checking first means a missing key returns the default without calling Forget.
                if (!auth.Has(key))
                {
                    return c.Arg(1);
                }

                // The value is read before Forget removes it, so the caller still receives it.
                object value = auth.Get(key);
                auth.Forget(key);
                return value;
            }

            case "clear":
                // Cast to double to match the "number" type listed for clear in Methods.
                return (double)auth.Clear();

            case "all":
                return auth.All();

            case "regenerate":
                auth.Regenerate();
                return null;

            default:
                throw c.Error($"$session has no method ->{name}().", "Name");
        }
    }

    private static string Key(CallContext c)
    {
        string key = c.Str(0);
        // Rejects empty keys and keys starting with '_', keeping underscore names for
        // KScript.Auth's own entries; '_token' throws an Argument error.
        if (string.IsNullOrEmpty(key) || key.StartsWith('_'))
        {
            throw c.Error($"'{key}' can't be a session key. Use a name such as 'cart' (names starting with _ are kept for KScript.Auth).", "Argument");
        }

        return key;
    }

    /// <summary>Every $session method: name, params, sentence, compact type.</summary>
    internal static readonly (string Name, string Params, string Sentence, string Type)[] Methods =
    {
        ("get", "key, default?", "The value kept under a key, or default (null).", "any"),
        ("has", "key", "True when a value is kept under the key.", "bool"),
        ("set", "key, value", "Keeps a value in the session, for this request and the ones after it. It starts a session (and sends its cookie) if there isn't one.", "any"),
        ("flash", "key, value", "Keeps a value for this request and the next one only: a message to show after a redirect, or the form's input to fill it in again.", "any"),
        ("remove", "key", "Removes a value. True when it was there.", "bool"),
        ("pull", "key, default?", "The value kept under a key, which is then removed: a one-time value such as a code. default (null) when it isn't there.", "any"),
        ("clear", "", "Removes every value, keeping the session (and who is signed in). Returns how many there were.", "number"),
        ("all", "", "Every value in the session, as a map.", "map"),
        ("regenerate", "", "Gives the session a new id, keeping its values. @login() does this for you.", "null"),
    };

    /// <summary>Every $session field.</summary>
    internal static readonly (string Name, string Type, string Sentence)[] Fields =
    {
        ("token", "string", "The session's CSRF token, which forms send back as _token. Same as @csrf_token()."),
    };
}

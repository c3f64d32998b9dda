/*
 * Works out which owner a request acts as for Ownable records: a signed-in user, checked against
 * the configured users model, or else a guest. Guest ids come from an acting guest, or from the
 * current auth request, which can mint one with New and checks stored text with Parse. The Guest
 * model's key type decides the id's form, with a UUID when no such key exists. Finding a user also
 * hands over that request's earlier guest rows.
 */
using System;
using System.Collections.Generic;
using KScript.Data;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Auth;

internal static class Owners
{
    public const string GuestModel = "Guest";

    // The owner a request acts as, for records created without one.
    public static Owner? Of(CallContext call, ModelInfo model)
    {
        if (Policies.User(call.Host) is { } raw && Values.Unwrap(raw) is { } user)
        {
            // Config is checked before any id is taken, so a mismatched users model throws instead
            // of storing an owner of the wrong model.
            CheckUsers(call, model);
            var id = UserStore.IdOf(user, "Ownable");
            AuthRequest.Current(call.Host)?.AdoptGuestRows(call, id);
            return new Owner("user", id);
        }
        return Guest(call, true) is { } guest ? new Owner("guest", guest) : null;
    }

    // When a user signs in mid-request, their earlier guest rows come along.
    public static void Adopt(CallContext call)
    {
        if (Policies.User(call.Host) is { } raw && Values.Unwrap(raw) is { } user)
            AuthRequest.Current(call.Host)?.AdoptGuestRows(call, UserStore.IdOf(user, "Ownable"));
    }

    static void CheckUsers(CallContext call, ModelInfo model)
    {
        var users = model.OwnerRelation("user").Target.Name;
        var configured = AuthPackage.App(call)?.Users as ModelRecordStore;
        if (configured == null)
            throw new KScriptException($"{model.Name} is Ownable, so its user is a {users}, and the users need to be kept in that model. " +
                $"Add \"users\": \"{users}\" to http.auth in kscript.json (kscript make auth does this).", "Config", null);
        // Models are matched by name only; a differing name is a Config error naming both sides.
        if (configured.Store.Name != users)
            throw new KScriptException($"{model.Name}'s user is a {users}, but http.auth.users is {configured.Store.Name}. " +
                $"Publish Ownable (kscript publish Ownable) and make its user a {configured.Store.Name}, or set http.auth.users to {users}.", "Config", null);
    }

    public static object? Guest(CallContext call, bool create)
    {
        // An acting guest is returned before the signed-in check below, so it applies even with a
        // user present.
        if (Policies.ActingGuest(call.Host) is { } acting) return Parse(call, acting);
        var request = AuthRequest.Current(call.Host);
        if (request == null || Policies.User(call.Host) != null) return null;
        // The request receives a creator and a validator, and the returned text is parsed again to
        // yield a typed id.
        return request.Guest(create, () => New(call), text => Parse(call, text) != null) is { } id
            ? Parse(call, id) : null;
    }

    // A fresh Guest id: the model's own key works that out, whatever its type.
    public static string New(CallContext call)
    {
        var guests = Guests(call);
        // Without a Guest model, a UUID in "D" form is used, which Parse accepts through
        // UuidValue.
        if (guests == null) return Guid.NewGuid().ToString("D");
        var key = guests.Type.Field(guests.Key);
        // A key with a default goes through Prepare, any other through Create; either way only the
        // key's value is read back as a string.
        bool generated = key != null && (key.DefaultNode != null || key.DefaultText != null);
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        return Values.ToStr(Values.Unwrap((generated
            ? Records.Prepare(call, guests, values, true) : Records.Create(call, guests, values, true)).GetValueOrDefault(guests.Key)))!;
    }

    // What a cookie should be to be a Guest id: whatever the model's key is.
    public static object? Parse(CallContext call, string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        var guests = Guests(call);
        var key = guests?.Type.Field(guests.Key);
        if (key == null)
            return UuidValue.TryParse(id, out var guid, out _) ? guid : null;
        try
        {
            var type = guests!.Type;
            // The key's type is made non-optional, so empty ids are already refused above; a
            // failed conversion yields null, meaning no guest.
            return Shapes.Convert(call.Interpreter, id, key.Type.WithOptional(false).ToString(), $"Guest.{guests.Key}", type.Closure, type.Module);
        }
        catch (KScriptException)
        {
            return null;
        }
    }

    static ModelInfo? Guests(CallContext call)
    { var model = ModelInfo.Named(call.Interpreter, GuestModel); model?.Ready(); return model; }
}

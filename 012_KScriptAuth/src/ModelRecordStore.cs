using System.Runtime.CompilerServices;
using KScript.Data;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Auth;

/// A <see cref="RecordStore"/> that keeps its users in a scriptable model, so the auth
/// endpoints can read and write people without knowing what people are. It maps the
/// model's own names onto the names the session layer speaks: the model's password
/// field is stored as its hash and exposed as <c>password_hash</c>, its key is given
/// as text (which is what a session header carries), and the key and the audit stamps
/// are never written from a map - they aren't something a person sets.
public sealed class ModelRecordStore : RecordStore
{
    private static readonly string[] Kept = ["id", "created_at", "updated_at"];
    /// The record each map claimed to be. A read hands the map out as a `Record`; the
    /// endpoints then build on that map and save it, so a write must be able to find
    /// its record again by identity. The table holds a weak reference, so a map that's
    /// no longer reachable takes its entry with it.
    private readonly ConditionalWeakTable<Dictionary<string, object?>, Record> made = [];

    public ModelRecordStore(ModelStore store, bool passkeySignup = false)
    {
        Store = store;
        const string what = "http.auth.users";
        // These checks fail when the store is built rather than at the first signup.
        if (!store.Has("email")) throw new KScriptException($"{what} is {store.Name}, so {store.Name} needs an email field: email: email.", "Config");
        if (store.PasswordField is not { } passwordField) throw new KScriptException($"{what} is {store.Name}, so {store.Name} needs a password field: password: password.", "Config");
        Password = passwordField;
        // Passkey-only signup is the product of the two settings together, so it can only
        // be checked here, where both are. A model that demands them anyway couldn't be
        // signed up to at all, which is the one thing this option must not quietly do.
        if (passkeySignup && new[] { "email", Password }.FirstOrDefault(store.Requires) is { } demanded)
            throw new KScriptException($"http.auth.passkey_signup is on, so people can sign up with only a passkey, and {store.Name}.{demanded} must be optional: {demanded}?: {(demanded == Password ? "password" : "email")}.", "Config");
    }

    public ModelStore Store { get; }
    public string Password { get; }

    private Dictionary<string, object?>? Map(Record? record)
    {
        if (record == null) return null;
        var map = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var pair in record)
        {
            // The stored password value never leaves here, only its HashOf under password_hash.
            if (pair.Key == Password) map["password_hash"] = ModelStore.HashOf(pair.Value);
            else map[pair.Key] = pair.Key == Store.Key ? AuthApp.Text(pair.Value) : pair.Value;
        }
        made.AddOrUpdate(map, record);
        return map;
    }

    /// A person's fields as the model hears them: everything the person owns, and
    /// nothing that belongs elsewhere.
    private Dictionary<string, object?> Values(Dictionary<string, object?> map, bool all)
    {
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        // A full write first blanks every field but the password, so a field left out of the map
        // is cleared. The password is skipped, so a map without password_hash keeps the stored
        // hash.
        if (all) foreach (var field in Store.Fields.Where(f => f != Password)) values[field] = null;
        foreach (var pair in map)
        {
            // The key and audit stamps are dropped rather than rejected, so a map read back can be
            // saved unchanged.
            if (Kept.Contains(pair.Key) || pair.Key == Store.Key) continue;
            if (pair.Key == "password_hash")
            {
                // A null password_hash leaves the password as it is; any other value is passed
                // through ModelStore.Hash as text before it's stored.
                if (pair.Value != null) values[Password] = ModelStore.Hash(AuthApp.Text(pair.Value));
            }
            else
            {
                // The password field can't be set by its own name, only through password_hash.
                if (!Store.Has(pair.Key) || pair.Key == Password) throw new KScriptException($"{Store.Name} has no field '{pair.Key}', so a user can't have one. Add it to the {Store.Name} model.", "Argument");
                values[pair.Key] = pair.Value;
            }
        }
        return values;
    }

    public override Dictionary<string, object?>? Get(string key) => Map(Store.Find(key));

    public override void Put(string key, Dictionary<string, object?> record)
    {
        // The map's own record wins over the key; the key is only looked up for a map not handed
        // out here, and it throws only if that lookup finds nothing.
        var target = made.TryGetValue(record, out var own) ? own : Store.Find(key)
            ?? throw new KScriptException($"There is no {Store.Name} with the {Store.Key} '{key}'.", "NotFound");
        Store.Update(target, Values(record, all: true));
        made.AddOrUpdate(record, target);                                    // and a second edit finds the same record
    }

    public override string Add(Dictionary<string, object?> record)
    {
        var created = Store.Create(Values(record, all: false));
        var key = AuthApp.Text(created[Store.Key]);
        // The caller's map learns its new key as text under "id".
        record["id"] = key;
        made.AddOrUpdate(record, created);
        return key;
    }

    public override bool Delete(string key) => Store.Find(key) is { } target && Store.Delete(target);

    public override IEnumerable<KeyValuePair<string, Dictionary<string, object?>>> All() =>
        Store.All().Select(r => new KeyValuePair<string, Dictionary<string, object?>>(AuthApp.Text(r[Store.Key]), Map(r)!)).ToList();

    public override Dictionary<string, object?>? FindBy(string field, string value) => Map(Store.FindBy(field, value));

    public override int Count() => Store.Count();

    // A map that came from one of the model's records is presented as that record;
    // any other map is presented as it was shown.
    public override Dictionary<string, object?> Present(Dictionary<string, object?> record, Dictionary<string, object?> shown) =>
        made.TryGetValue(record, out var own) ? own : shown;
}

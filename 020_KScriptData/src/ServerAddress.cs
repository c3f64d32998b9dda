using System.Globalization;
using KScript.Runtime;

namespace KScript.Data;

/// <summary>
/// A database server connection as separate pieces: a url, or a dictionary on the way in, split
/// into host, port, database and the credentials, with the rest of the query carried as options.
/// </summary>
internal sealed class ServerAddress
{
    /// <summary>
    /// Port has no initializer; Parse and From always set it, from the default when none is given.
    /// </summary>
    public int Port { get; private init; }
    public string Host { get; private init; } = "localhost";
    public string? Database { get; private init; }
    public string? User { get; private init; }
    public string? Password { get; private init; }
    public Dictionary<string, string> Options { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>`scheme://[user[:pass]@]host[:port][/database][?key=value&amp;…]`</summary>
    public static ServerAddress Parse(string name, string rest, int defaultPort)
    {
        // The query is cut first and the path next, so the searches for `@` and `:` below see only
        // the authority.
        string text = rest.Trim();
        string? query = null;
        int q = text.IndexOf('?');
        if (q >= 0) { query = text[(q + 1)..]; text = text[..q]; }
        string? dbName = null;
        int slash = text.IndexOf('/');
        if (slash >= 0) { dbName = Decode(text[(slash + 1)..]); text = text[..slash]; }
        string? user = null, pass = null;
        int at = text.LastIndexOf('@');
        if (at >= 0)
        {
            // A password may itself hold an `@`; the last one closes the authority.
            var cred = text[..at]; text = text[(at + 1)..];
            // The first colon splits the user from the password, so a password may hold `:`.
            // "bob:a:b@h" gives user bob and password "a:b".
            int colon = cred.IndexOf(':');
            user = Decode(colon < 0 ? cred : cred[..colon]);
            if (colon >= 0) pass = Decode(cred[(colon + 1)..]);
        }
        string host = text; int port = defaultPort;
        // A ':' after the authority closes a port, unless it sits inside a bracketed IPv6 address.
        int portPos = text.StartsWith('[') ? text.IndexOf("]:", StringComparison.Ordinal) + 1 : text.LastIndexOf(':');
        if (portPos > 0)
        {
            string portText = text[(portPos + 1)..];
            // NumberStyles.None refuses a sign or space, and the range check refuses 0 and anything above 65535.
            if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port is < 1 or > 65535)
                throw new KScriptException(
                    $"The url of the '{name}' database connection has '{portText}' as its port: use a number such as {defaultPort}.",
                    "Config");
            host = text[..portPos];
        }
        // Brackets are dropped only after the port split, which needs them.
        host = host.Trim('[', ']');
        // An empty host becomes localhost, and an empty database or user becomes null. The
        // password is kept even when empty, so "bob:@h" differs from "bob@h".
        var addr = new ServerAddress
        {
            Host = host.Length > 0 ? Decode(host) : "localhost",
            Port = port,
            Database = string.IsNullOrEmpty(dbName) ? null : dbName,
            User = string.IsNullOrEmpty(user) ? null : user,
            Password = pass,
        };
        // A key with no `=` reads as "true". A repeated key keeps its last value, and keys match
        // ignoring case.
        if (query is not null) foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            string key = Decode(eq < 0 ? pair : pair[..eq]);
            addr.Options[key] = eq < 0 ? "true" : Decode(pair[(eq + 1)..]);
        }
        return addr;
    }

    /// <summary>The connection as a dictionary, whose `host`, `database`, `username` and `password`
    /// keys pull out the server's own settings, with the rest as options.</summary>
    public static ServerAddress From(string name, Dictionary<string, object?> options, int defaultPort)
    {
        // A missing, blank or whitespace-only entry counts as absent; any other value is trimmed.
        string? Text(string key) => options.GetValueOrDefault(key) is { } v && Values.ToStr(v).Trim().Length > 0
            ? Values.ToStr(v).Trim() : null;
        int port = defaultPort;
        // The same port rules as Parse: digits only, 1 to 65535.
        if (Text("port") is { } p && (!int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port is < 1 or > 65535))
            throw new KScriptException(
                $"The '{name}' database connection has '{p}' as its port: use a number such as {defaultPort}.", "Config");
        // "username" wins over "user". The password is neither trimmed nor dropped when empty.
        var addr = new ServerAddress
        {
            Host = Text("host") ?? "localhost",
            Port = port,
            Database = Text("database"),
            User = Text("username") ?? Text("user"),
            Password = options.GetValueOrDefault("password") is { } secret ? Values.ToStr(secret) : null,
        };
        // Only a nested dictionary under "options" becomes options; other top-level keys are
        // ignored.
        if (options.GetValueOrDefault("options") is Dictionary<string, object?> extra)
            foreach (var kv in extra) addr.Options[kv.Key] = Values.ToStr(kv.Value);
        return addr;
    }

    /// <summary>
    /// Percent escapes are decoded; Uri.UnescapeDataString leaves `+` as it is, not a space.
    /// </summary>
    private static string Decode(string text) => Uri.UnescapeDataString(text);
}

using System.Globalization;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax.Text;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Npgsql;

namespace KScript.Data;

/// <summary>
/// One database connection, from config's <c>database</c> section:
/// <code>
/// database = {
///     "default"     : "main",
///     "connections" : {
///         "main"  : { "driver": "sqlite", "file": "data/app.sqlite" },
///         "shop"  : "postgres://shop:secret@localhost:5432/shop",
///         "stock" : { "driver": "mariadb", "host": "localhost", "database": "stock", "username": "stock" }
///     }
/// }
/// </code>
/// With no section, or none for the default connection, it is SQLite in data/app.sqlite in the project folder.
/// </summary>
internal sealed class DatabaseSettings
{
    /// <summary>The connection's name in database.connections.</summary>
    public string Name { get; init; } = "main";

    public Dialect Dialect { get; init; } = SqliteDialect.Instance;

    public string ConnectionString { get; init; } = null!;

    /// <summary>Where the database is, for messages: the file, or the server and database.</summary>
    public string Where { get; init; } = null!;

    /// <summary>The SQLite file, or null.</summary>
    public string? File { get; init; }

    /// <summary>A memory database, gone once its last connection closes.</summary>
    public bool Memory { get; init; }

    /// <summary>The settings of the connection <paramref name="name"/> (null for the default one) for a file in <paramref name="folder"/>.</summary>
    public static DatabaseSettings Resolve(KScriptHost? host, string folder, string? name)
    {
        string project = ProjectConfig.FindAndLoad(folder)?.Directory ?? folder;
        Dictionary<string, object>? section = host == null ? null : Get(ConfigValue.For(host, folder).Values, "database") as Dictionary<string, object>;
        Dictionary<string, object>? connections = Get(section, "connections") as Dictionary<string, object>;
        string wanted = name ?? (Get(section, "default") is { } d ? Values.ToStr(d) : "main");
        object? connection = Get(connections, wanted);
        if (connection == null)
        {
            // The default connection needs no config: it is the project's SQLite file.
            if (wanted == "main" || name == null)
                return Sqlite(wanted, project, DataPackage.DefaultDatabaseFile);
            string? closest = Spelling.Closest(wanted, connections?.Keys ?? Enumerable.Empty<string>());
            throw new KScriptException($"There is no database connection '{wanted}'." + (closest != null ? $" Did you mean {closest}?" : string.Empty) + " Add it under database.connections in your config.", "Config");
        }
        return From(wanted, project, connection);
    }

    /// <summary>The SQLite files the project's connections use, the default one first.</summary>
    public static IEnumerable<string> LocalFiles(string folder, ConfigValue? config)
    {
        string project = ProjectConfig.FindAndLoad(folder)?.Directory ?? folder;
        var files = new List<string> { Sqlite("main", project, DataPackage.DefaultDatabaseFile).File! };
        if (Get(Get(config?.Values, "database") as Dictionary<string, object>, "connections") is Dictionary<string, object> connections)
            foreach (var (name, value) in connections)
                if (From(name, project, value) is { File: { } file } && !files.Contains(file))
                    files.Add(file);
        return files;
    }

    private static DatabaseSettings From(string name, string project, object connection)
    {
        if (connection is not Dictionary<string, object> map)
        {
            // A url: `driver://…`, or `sqlite:path`.
            string url = Values.ToStr(connection).Trim();
            int colon = url.IndexOf(':');
            string scheme = colon < 0 ? string.Empty : url[..colon].ToLowerInvariant();
            string rest = colon < 0 ? url : url[(colon + 1)..];
            if (rest.StartsWith("//", StringComparison.Ordinal)) rest = rest[2..];
            Dialect dialect = DialectNamed(name, scheme);
            return dialect is SqliteDialect ? Sqlite(name, project, rest) : Server(name, dialect, ServerAddress.Parse(name, rest, DefaultPort(dialect)));
        }
        if (Get(map, "url") is { } given)
            return From(name, project, given);
        Dialect driver = DialectNamed(name, Get(map, "driver") is { } dr ? Values.ToStr(dr).Trim().ToLowerInvariant() : "sqlite");
        if (driver is SqliteDialect)
            return Sqlite(name, project, Get(map, "file") is { } f ? Values.ToStr(f) : DataPackage.DefaultDatabaseFile);
        return Server(name, driver, ServerAddress.From(name, map!, DefaultPort(driver)));
    }

    private static Dialect DialectNamed(string name, string driver) => driver switch
    {
        "sqlite" or "sqlite3" => SqliteDialect.Instance,
        "postgres" or "postgresql" or "pgsql" => PostgresDialect.Instance,
        "mysql" => MySqlDialect.MySql,
        "mariadb" => MySqlDialect.MariaDb,
        _ => throw new KScriptException($"The '{name}' database connection has the driver '{driver}': use sqlite, postgres, mysql or mariadb.", "Config"),
    };

    private static int DefaultPort(Dialect dialect) => dialect is PostgresDialect ? 5432 : 3306;

    private static DatabaseSettings Sqlite(string name, string project, string file)
    {
        if (file.Trim() is ":memory:" or "memory")
            return new DatabaseSettings
            {
                Name = name,
                ConnectionString = "Data Source=kscript-" + name + "-" + Guid.NewGuid().ToString("N") + ";Mode=Memory;Cache=Shared",
                Where = "memory",
                Memory = true,
            };
        string path = AppFolders.ProjectDataPath(project, file.Trim());
        return new DatabaseSettings
        {
            Name = name,
            ConnectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString(),
            Where = Path.GetRelativePath(project, path),
            File = path,
        };
    }

    private static DatabaseSettings Server(string name, Dialect dialect, ServerAddress address)
    {
        string connectionString;
        if (dialect is PostgresDialect)
        {
            var builder = new NpgsqlConnectionStringBuilder { Host = address.Host, Port = address.Port, Database = address.Database, Username = address.User, Password = address.Password };
            foreach (var (key, value) in address.Options) builder[key] = value;
            connectionString = builder.ConnectionString;
        }
        else
        {
            var builder = new MySqlConnectionStringBuilder { Server = address.Host, Port = (uint)address.Port, Database = address.Database ?? string.Empty, UserID = address.User ?? string.Empty, Password = address.Password ?? string.Empty };
            foreach (var (key, value) in address.Options) builder[key] = value;
            connectionString = builder.ConnectionString;
        }
        return new DatabaseSettings
        {
            Name = name,
            Dialect = dialect,
            ConnectionString = connectionString,
            Where = address.Host + ":" + address.Port.ToString(CultureInfo.InvariantCulture) + (address.Database != null ? "/" + address.Database : string.Empty),
        };
    }

    private static object? Get(Dictionary<string, object>? map, string key) => map != null && map.TryGetValue(key, out object? value) ? value : null;
}

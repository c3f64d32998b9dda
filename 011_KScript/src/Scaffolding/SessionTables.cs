using System.Globalization;
using KScript.Cli;
using KScript.Language.Formatting;
using KScript.Projects;
using KScript.Syntax.Markup;

namespace KScript.Scaffolding;

/// <summary>
/// The migration a new project carries for the table the built-in <i>http.auth</i> keeps database's sessions in:
/// <c>kscript publish sessions</c> writes it — a table for the records, and the project's <i>http.auth</i>
/// configuration pointed at it (<i>security.md</i> §3.1, <i>data/sessions.md</i> §13.4).
/// </summary>
public static class SessionTables
{
    public const string Name = "sessions";
    public const string Summary = "The table database sessions, API tokens and passkey challenges are kept in, as a migration.";

    /// <summary>What the file's stem must end with: the day-stamped kScript it was written as, like every migration.</summary>
    private const string FileSuffix = "_create_sessions_table";

    /// <summary>
    /// This is the table the migration text creates. Renaming it changes the generated migration.
    /// </summary>
    private const string Table = "kscript_sessions";

    /// <summary>The migration's text.</summary>
    public static string Migration() => string.Join('\n',
        "// Written by kscript publish sessions: the table http.auth.sessions: database keeps sessions,",
        "// API tokens, password reset tokens and passkey challenges in. Run kscript db migrate.",
        "import KScript.Data",
        "",
        "Migration {",
        "  CreateTable(name: '" + Table + "') {",
        "    Field(name: 'id', type: string, key)",
        "    Field(name: 'scope', type: string)",
        "    Field(name: 'key', type: string)",
        "    Field(name: 'value', type: string)",
        "    Field(name: 'expires', type: int, optional)",
        "    Index(columns: [scope])",
        "  }",
        "}",
        "");

    /// <summary>
    /// The project's existing sessions-table migration, as a path relative to the project root — a file whose stem
    /// ends with <see cref="FileSuffix"/> under the migrations path, the name this command gives it.
    /// </summary>
    public static string? Existing(string root, ProjectConfig? project)
    {
        var directory = Path.Combine(root, project?.PathFor("migrations") ?? ProjectConfig.DefaultPaths["migrations"]);
        if (!Directory.Exists(directory)) return null;
        var file = Directory.EnumerateFiles(directory)
            .FirstOrDefault(f => Path.GetFileName(f).Split('.')[0].EndsWith(FileSuffix, StringComparison.Ordinal));
        // Forward slashes keep the reported path, and the one reused as the write target, the same
        // on every OS.
        return file == null ? null : Path.GetRelativePath(root, file).Replace('\\', '/');
    }

    /// <summary>
    /// Writes the sessions-table migration, and gives the project the table for its own sessions: `database` in
    /// <i>http.auth</i>, the configuration and not the outcome of one of its boots (<i>data/sessions.md</i> §1.1).
    /// Returns the path relative to the project, both for the report.
    /// </summary>
    public static (string Migration, string Configuration) Publish(
        string root, IReadOnlyDictionary<string, string> options, bool force, bool dryRun)
    {
        root = Path.GetFullPath(root);
        var project = ProjectConfig.FindAndLoad(root);
        var existing = Existing(root, project);
        if (existing != null && !force)
            throw new StubException("This project already has the sessions table's migration in " + existing + ". Use --force to write it again.");

        // Trimming the slashes avoids a doubled or leading slash when joined with "/" below.
        var migrations = (project.PathFor("migrations") ?? ProjectConfig.DefaultPaths["migrations"]).Replace('\\', '/').Trim('/');
        var path = existing
            ?? migrations + "/" + Scaffolder.Clock().ToString("yyyy_MM_dd_HHmmss", CultureInfo.InvariantCulture) + FileSuffix + ".kscript";
        // A rewritten migration keeps its existing form. A code path stays kScript and any other
        // path is written as markup, so --syntax is ignored.
        var format = existing != null
            ? (MarkupParser.IsCodePath(existing) ? ScriptFormat.KScript : ScriptFormat.Xml)
            : ScriptFormat.Resolve(options, project);
        (path, var text) = ScriptFormat.Apply("migration.kscript", path, Migration(), format, FormatOptions.From(project));

        var projectFile = project.FilePath;
        // Line endings are reduced to "\n" before editing, so the file is written back with LF
        // endings.
        var document = File.ReadAllText(projectFile).Replace("\r\n", "\n");
        Exception shape() => new StubException("http and http.auth in kscript.json must be objects.");
        // This sets http.auth.sessions, since Name is the key. shape is raised when http or
        // http.auth exists but is not an object.
        document = JsonConfigEdit.SetProperty(document, ["http", "auth", Name], JsonConfigEdit.Quote("database"), shape);
        document = JsonConfigEdit.SetProperty(document, ["http", "auth", "auto_create"], "false", shape);

        // A dry run computes the same paths and text for the report but writes nothing.
        if (!dryRun)
        {
            // The migration is written before the project file. If that write throws, kscript.json
            // is left unedited.
            var file = Path.Combine(root, path!);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, text);
            File.WriteAllText(projectFile, document);
        }
        return (path!, Path.GetRelativePath(root, projectFile).Replace('\\', '/'));
    }
}

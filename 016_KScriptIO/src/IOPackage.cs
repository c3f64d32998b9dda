/*
 * Registers the KScript.IO package: bindings for the file value's fields and methods, commands
 * that read, write, list, move, copy and delete files, then file formats, examples and agent
 * notes. Path arguments go through PathOf. PathOf checks a FileValue against the host and keeps
 * its stored path. It resolves any other value as text against the calling module's folder, or the
 * host's working directory when there is no module. The commands here that change the disk call
 * the host's CheckWrite before touching anything. Copy and move share Transfer, and known folders
 * are looked up per operating system.
 */
using KScript.Metadata;
using KScript.Runtime;
using KScript.Runtime.Dependencies;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace KScript.IO;

/// <summary>
/// The KScript.IO package: @file() and the commands that read, write and change the file system.
/// </summary>
public sealed class IOPackage : KScriptPackage
{
    public override string Name => "KScript.IO";
    public override string Description => "Files and folders: read, write, list, move, copy and delete.";

    /// <summary>
    /// The absolute path a file value or path text stands for. Relative paths are resolved
    /// against the script's folder, or against @cwd() for strings typed elsewhere.
    /// </summary>
    public static string PathOf(object? value, CallContext c) =>
        Resolve(value, c.Host, c.Module?.Directory ?? c.Host.WorkingDirectory);

    /// <summary>Joins path parts (file values, strings or lists).</summary>
    internal static string JoinPath(IEnumerable<object?> parts) =>
        Path.Combine(parts.SelectMany(Segments).ToArray());

    /// <summary>
    /// One path part as its texts. A file and a string are themselves, a list gives the parts
    /// in it, and anything else is text.
    /// </summary>
    private static IEnumerable<string> Segments(object? part) =>
        part is List<object?> list
            ? list.SelectMany(Segments)
            : new[] { part is FileValue file ? file.Path : Values.ToStr(part) };

    /// <summary>
    /// The base folder only matters for text. A FileValue skips the host's resolver and returns its
    /// stored path once Check has passed.
    /// </summary>
    private static string Resolve(object? value, KScriptHost host, string baseDirectory)
    {
        if (value is FileValue file)
        {
            file.Check(host);
            return file.Path;
        }
        // Non-file values, numbers included, are turned to text first, so @file(5) resolves a path
        // named 5.
        return host.ResolvePath(Values.ToStr(value), baseDirectory);
    }

    /// <summary>
    /// Registration order is: file value fields, file value methods, the commands, then
    /// FileFormats, the examples and the agent notes.
    /// </summary>
    protected override void Register(PackageBuilder p)
    {
        // ----- the file value's members -------------------------------------
        foreach (var (name, describe, result) in FileValue.Fields)
        {
            // The lambda captures this pass's name. C# gives each foreach pass its own variable,
            // so each binding reads its own field rather than the last one.
            p.Field("file", name, describe, result, (recv, interpreter) =>
            {
                var file = (FileValue)recv!;
                // The receiver is checked against the host on every field read, not only when the
                // value was made.
                file.Check(interpreter.Host);
                return file.Field(name);
            });
        }

        foreach (var (name, arguments, describe, result) in FileValue.Methods)
        {
            // When TryCallMethod reports no match, the call yields null rather than raising an
            // error.
            p.Method("file", name, arguments, describe, result,
                (recv, c) => ((FileValue)recv!).TryCallMethod(c, name, out var value)
                    ? value : null);
        }

        // ----- commands ----------------------------------------------------
        p.Command("file", "path: file_path",
            "A file value for a path, with fields like .name, .extension and .size, and methods " +
            "like ->read_text().",
            "file", c => new FileValue(PathOf(c.Need(0), c)),
            "<let name=\"report\" value=\"@file('out/report.pdf')\" />");

        // Reads through DependencyTrace rather than File directly. The other read commands below
        // use it too.
        p.Command("read_text", "path: file_path",
            "The text of a file. Relative paths are from the script's folder.",
            "string", c => DependencyTrace.ReadText(PathOf(c.Need(0), c)),
            "<do>@write_text('config.json', '{ \"port\": 8080 }')</do>\n" +
            "<let name=\"settings\" value=\"@read_text('config.json')->convert(from: json)\" />\n" +
            "<echo>$settings.port</echo>");

        // Cast to object? so the result is a List<object?>, the list shape that Segments and the
        // script runtime look for.
        p.Command("read_lines", "path: file_path", "The lines of a file.",
            "list", c => DependencyTrace.ReadLines(PathOf(c.Need(0), c)).Cast<object?>().ToList());

        p.Command("read_json", "path: file_path, as?: type", "A JSON file read into maps and lists. " +
            "With as: a <type>, the data is checked and turned into records.",
            "any", c => Shapes.MapJson(c, Values.ParseJson(DependencyTrace.ReadText(PathOf(c.Need(0), c))), 1));

        p.Command("read_yaml", "path: file_path", "A YAML file read into maps and lists.",
            "any", c =>
            {
                var path = PathOf(c.Need(0), c);
                // Yaml.Parse gets the file name only, not the full resolved path.
                return Yaml.Parse(DependencyTrace.ReadText(path), Path.GetFileName(path));
            });

        p.Command("read_env", "path: file_path",
            "A .env file (NAME=value lines) read into a map. ${NAME} uses earlier lines or the " +
            "environment.",
            "map", c =>
            {
                var path = PathOf(c.Need(0), c);
                // A plain dictionary indexer is used, so a name set twice in the file keeps its
                // later value.
                var map = new Dictionary<string, object?>();
                // The host's EnvironmentVariable lookup is handed to the parser for ${NAME}
                // references that earlier lines don't define.
                foreach (var pair in DotEnv.Parse(DependencyTrace.ReadText(path),
                    c.Host.EnvironmentVariable, Path.GetFileName(path)))
                    map[pair.Key] = pair.Value;
                return map;
            });

        // write_text and append_text differ only in the append flag passed to Write, which does
        // the host check, folder creation and the write.
        p.Command("write_text", "path: file_path, text",
            "Writes text to a file, replacing it. Folders are created as needed.",
            "null", c => Write(c, c.Str(1), append: false));

        p.Command("append_text", "path: file_path, text",
            "Adds text to the end of a file.",
            "null", c => Write(c, c.Str(1), append: true));

        // The true argument asks ToJson for the indented form the description promises.
        p.Command("write_json", "path: file_path, value",
            "Writes a value to a file as indented JSON.",
            "null", c => Write(c, Values.ToJson(c.Arg(1), true), append: false));

        p.Command("write_yaml", "path: file_path, value", "Writes a value to a file as YAML.",
            "null", c => Write(c, Yaml.Write(c.Arg(1)), append: false));

        // True for either kind of entry, unlike is_file and is_folder below, which each test one
        // kind.
        p.Command("exists", "path: file_path", "True if a file or folder is at the path.",
            "bool", c => { var t = PathOf(c.Need(0), c); return File.Exists(t) || Directory.Exists(t); });

        p.Command("is_file", "path: file_path", "True if a file is at the path.",
            "bool", c => File.Exists(PathOf(c.Need(0), c)));

        p.Command("is_folder", "path: file_path", "True if a folder is at the path.",
            "bool", c => Directory.Exists(PathOf(c.Need(0), c)));

        // The enumerator is passed as a method group, so files and folders share List's checks,
        // defaults and sorting.
        p.Command("files", "folder: file_path, pattern?, recursive?: bool",
            "The files in a folder, as file values. pattern is a wildcard like '*.txt'.",
            "list", c => List(c, Directory.EnumerateFiles),
            "<for each=\"f\" in=\"@files('.', '*.log')\"><echo>{$f.name}</echo></for>");

        p.Command("folders", "folder: file_path, pattern?, recursive?: bool",
            "The folders in a folder, as file values.",
            "list", c => List(c, Directory.EnumerateDirectories));

        // Unlike most path commands here, the parts are not resolved, so the result stays relative
        // when the first part is. Path.Combine drops earlier parts when a later one is rooted:
        // @join_path('a', '/b') gives /b.
        p.Command("join_path", "base, parts...",
            "Joins a folder and the parts below it with the right separator. Parts may be a " +
            "list: @join_path(base: $folder, ['archive', $name]).",
            "string", c => JoinPath(c.Args));

        // Gives the same absolute path the other commands would use for this argument.
        p.Command("full_path", "path: file_path", "The absolute path.",
            "string", c => PathOf(c.Need(0), c));

        p.Command("cwd", "", "The folder kscript was run from.",
            "string", c => c.Host.WorkingDirectory);

        p.Command("home", "", "The user's home folder.",
            "string", _ => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

        p.Command("temp_folder", "", "The folder for temporary files.",
            "string", _ => Path.GetTempPath());

        // Any name that isn't listed, temp included, falls through to the temp folder in
        // KnownFolder.
        p.Command("known_folder", "name: home|desktop|documents|downloads|music|pictures|videos|appdata|temp",
            "A standard folder: home, desktop, documents, downloads, music, pictures, videos, " +
            "appdata or temp.",
            "string", c => KnownFolder(c, c.Str(0)));

        // move and copy differ only in the move flag. Transfer reads from, to and overwrite from
        // positions 0 to 2.
        p.Command("move", "from: file_path, to: file_path, overwrite?: bool",
            "Moves (or renames) a file or folder, and returns it as a file value. to is a full " +
            "path, or an existing folder to move it into. overwrite: true replaces a file that " +
            "is already there.", "file", c => Transfer(c, move: true));

        p.Command("copy", "from: file_path, to: file_path, overwrite?: bool",
            "Copies a file or folder, and returns the copy as a file value. to is a full path, or an " +
            "existing folder to copy it into. overwrite: true replaces files that are already " +
            "there.", "file", c => Transfer(c, move: false));

        p.Command("delete", "path: file_path",
            "Deletes a file, or a folder and everything in it. Does nothing if it isn't there.",
            "null", c =>
            {
                // The write check comes before the path is resolved or anything is looked at on
                // disk.
                c.Host.CheckWrite("@delete()");
                var path = PathOf(c.Need(0), c);
                // A file is tried first, then a folder, which is deleted with everything under it.
                // A missing path falls through both tests and returns null without error.
                if (File.Exists(path)) File.Delete(path);
                else if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
                return null;
            });

        p.Command("create_folder", "path: file_path",
            "Creates a folder (and any folders above it), and returns it as a file value. " +
            "Does nothing if it is already there.", "file", c =>
            {
                // Directory.CreateDirectory also makes missing parents and does nothing for a
                // folder already there, so calling this twice is harmless.
                c.Host.CheckWrite("@create_folder()");
                var path = PathOf(c.Need(0), c);
                Directory.CreateDirectory(path);
                return new FileValue(path);
            });

        // File format handlers are registered after the core commands, on the same builder.
        FileFormats.Register(p);
        RegisterExamples(p);

        p.AgentNotes(
            ("@join_path", new AgentNotes(null, "@join_path(base: $dir, ['reports', 'a.txt']) over joining text with / or \\.", null, null)),
            ("@read_json", new AgentNotes(null, "@read_json($path, as: Type) checks the data's shape.", null,
                "A missing file throws FileNotFound: check @exists($path) or catch it.")),
            ("@read_text", new AgentNotes(null, null, null, "A missing file throws FileNotFound: check @exists($path) or catch it.")),
            ("@known_folder", new AgentNotes(null, "@known_folder(downloads) over building paths from $env.HOME.", null, null)));
    }

    /// <summary>
    /// Examples are keyed by command name with @, by field as file.name, or by method as
    /// file-&gt;name, matching the bindings registered above.
    /// </summary>
    private static void RegisterExamples(KScriptPackage.PackageBuilder p) => p.Examples(
            ("@read_lines", "<do>@write_text('todo.txt', 'milk' + @char_of(10) + 'eggs')</do>\n<echo>{ @read_lines('todo.txt') }</echo>"),
            ("@read_json", "<do>@write_json('people.json', [{ name: 'Joan', age: 82 }])</do>\n<echo>{ @read_json('people.json')->first().name }</echo>"),
            ("@read_yaml", "<do>@write_text('app.yaml', 'name: Shop' + @char_of(10) + 'port: 8080')</do>\n<echo>{ @read_yaml('app.yaml').port }</echo>"),
            ("@read_env", "<do>@write_text('.env', 'PORT=8080' + @char_of(10) + 'URL=http://localhost:${PORT}')</do>\n<echo>{ @read_env('.env').URL }</echo>"),
            ("@write_text", "<do>@write_text('hello.txt', 'Hello!')</do>\n<echo>{ @read_text('hello.txt') }</echo>"),
            ("@append_text", "<do>@write_text('log.txt', 'one;'); @append_text('log.txt', 'two;')</do>\n<echo>{ @read_text('log.txt') }</echo>"),
            ("@write_json", "<do>@write_json('settings.json', { theme: 'dark', size: 14 })</do>\n<echo>{ @read_text('settings.json') }</echo>"),
            ("@write_yaml", "<do>@write_yaml('settings.yaml', { theme: 'dark', size: 14 })</do>\n<echo>{ @read_text('settings.yaml') }</echo>"),
            ("@exists", "<do>@write_text('a.txt', 'a')</do>\n<echo>{ @exists('a.txt') } { @exists('b.txt') }</echo>"),
            ("@is_file", "<do>@write_text('a.txt', 'a')</do>\n<echo>{ @is_file('a.txt') } { @is_file('.') }</echo>"),
            ("@is_folder", "<do>@create_folder('photos')</do>\n<echo>{ @is_folder('photos') }</echo>"),
            ("@folders", "<do>@create_folder('2025'); @create_folder('2026')</do>\n<echo>{ @folders('.')->map(fn(f) => $f.name)->sort() }</echo>"),
            ("@move", "<do>@write_text('report.txt', 'Q3')</do>\n<do>@create_folder('archive')</do>\n<let name=\"file\" value=\"@file('report.txt')\" />\n<do>@move($file, @join_path('archive', $file.name))</do>\n<echo>{ @exists('archive/report.txt') } { @exists('report.txt') }</echo>"),
            ("@copy", "<do>@write_text('a.txt', 'a')</do>\n<echo>{ @copy('a.txt', 'b.txt').name }</echo>"),
            ("@delete", "<do>@write_text('old.txt', 'x')</do>\n<do>@delete('old.txt')</do>\n<echo>{ @exists('old.txt') }</echo>"),
            ("@create_folder", "<echo>{ @create_folder('out/reports').name }</echo>"),
            ("@join_path", "@join_path('reports', '2026', 'november.pdf')"),
            ("@full_path", "@full_path('notes.txt')->ends_with('notes.txt')"),
            ("@cwd", "@cwd()->count() > 0"),
            ("@home", "@home()->count() > 0"),
            ("@temp_folder", "@temp_folder()->count() > 0"),
            ("@known_folder", "@known_folder(downloads)->count() > 0"),
            ("file.path", "@file('notes.txt').path->ends_with('notes.txt')"),
            ("file.name", "@file('reports/q3.pdf').name"),
            ("file.stem", "@file('reports/q3.pdf').stem"),
            ("file.extension", "@file('reports/q3.pdf').extension"),
            ("file.directory", "@file('reports/q3.pdf').directory.name"),
            ("file.exists", "@file('missing.txt').exists"),
            ("file.is_file", "<do>@write_text('a.txt', 'a')</do>\n<echo>{ @file('a.txt').is_file }</echo>"),
            ("file.is_folder", "<do>@create_folder('photos')</do>\n<echo>{ @file('photos').is_folder }</echo>"),
            ("file.size", "<do>@write_text('a.txt', 'hello')</do>\n<echo>{ @file('a.txt').size } bytes</echo>"),
            ("file.modified", "<do>@write_text('a.txt', 'hello')</do>\n<echo>{ @file('a.txt').modified.year ge 2026 }</echo>"),
            ("file.created", "<do>@write_text('a.txt', 'hello')</do>\n<echo>{ @file('a.txt').created.year ge 2000 }</echo>"),
            ("file->read_text", "<do>@write_text('a.txt', 'hello')</do>\n<echo>{ @file('a.txt')->read_text() }</echo>"),
            ("file->read_lines", "<do>@write_text('a.txt', 'one' + @char_of(10) + 'two')</do>\n<echo>{ @file('a.txt')->read_lines() }</echo>"),
            ("file->join", "@file('reports')->join('2026', 'q3.pdf').name"),
            ("file->relative_to", "@file('reports/2026/q3.pdf')->relative_to('reports')"),
            ("file.mime", "@file('photos/cat.png').mime"),
            ("file->read_bytes", "<do>@write_text('a.txt', 'hi')</do>\n<echo>{ @file('a.txt')->read_bytes() }</echo>"),
            ("file->read_json", "<do>@write_json('settings.json', { theme: 'dark' })</do>\n<echo>{ @file('settings.json')->read_json().theme }</echo>"),
            ("file->sha256", "<do>@write_text('a.txt', 'hello')</do>\n<echo>{ @file('a.txt')->sha256() }</echo>"),
            ("file->write_text", "<echo>{ @file('notes/today.txt')->write_text('Buy milk')->read_text() }</echo>"),
            ("file->copy_to", "<do>@write_text('a.txt', 'a')</do>\n<echo>{ @file('a.txt')->copy_to('b.txt').name }</echo>"),
            ("file->move_to", "<do>@write_text('draft.txt', 'a')</do>\n<echo>{ @file('draft.txt')->move_to('final.txt').name } { @exists('draft.txt') }</echo>"),
            ("file->delete", "<do>@write_text('old.txt', 'x')</do>\n<echo>{ @file('old.txt')->delete() } { @exists('old.txt') }</echo>"));

    private static object? Write(CallContext c, string text, bool append)
    {
        c.Host.CheckWrite($"@{c.Name}()");
        var path = PathOf(c.Need(0), c);
        // The parent folder is made even when appending; File.AppendAllText then creates the file
        // if it's missing.
        EnsureFolder(path);

        if (append) File.AppendAllText(path, text);
        else File.WriteAllText(path, text);
        return null;
    }

    /// <summary>Creates the folder a path sits in, if it doesn't already exist.</summary>
    private static void EnsureFolder(string path)
    {
        // GetDirectoryName gives null for a root path and empty text for a bare file name. Both
        // are skipped, since there is no folder to create.
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
    }

    /// <summary>
    /// The files or folders in a folder, as file values, sorted by path. `pattern` is a
    /// wildcard, and `recursive` also looks in the folders below.
    /// </summary>
    private static object? List(CallContext c, Func<string, string, SearchOption, IEnumerable<string>> enumerate)
    {
        var folder = PathOf(c.Need(0), c);
        // A missing folder is reported as FileNotFound here, rather than left to the enumerator's
        // own exception.
        if (!Directory.Exists(folder))
            throw new KScriptException($"There is no folder at '{folder}'.", "FileNotFound");

        // A missing or null pattern becomes "*", so every entry is listed.
        var pattern = c.Has(1) && c.Arg(1) is not null ? c.Str(1) : "*";
        // Without a third argument recursive is read as false, and only the folder's own entries
        // are listed.
        var option = c.Bool(2) ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

        // Sorting ignores case, so the order doesn't depend on the file system: B.txt lands
        // between a.txt and c.txt.
        return enumerate(folder, pattern, option)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .Select(x => (object?)new FileValue(x))
            .ToList();
    }

    /// <summary>Copies or moves a file or folder, to a full path or into a folder.</summary>
    private static object? Transfer(CallContext c, bool move) =>
        Transfer(c, PathOf(c.Need(0), c), PathOf(c.Need(1), c), c.Bool(2), move);

    /// <summary>
    /// Copies or moves `from` to `to`. `to` is a full path, or an existing folder to put the file in.
    /// </summary>
    internal static object Transfer(CallContext c, string from, string to, bool overwrite, bool move)
    {
        // Names ending in _to are file value methods such as copy_to, so the write check is
        // labelled ->copy_to() instead of @copy().
        c.Host.CheckWrite(c.Name.EndsWith("_to", StringComparison.Ordinal)
            ? $"->{c.Name}()" : $"@{c.Name}()");

        // Whether the source is a folder is settled once, before the destination is rewritten, and
        // picks the branch further down.
        var isFolder = Directory.Exists(from);
        if (!isFolder && !File.Exists(from))
            throw new KScriptException($"There is no file or folder at '{from}'.", "FileNotFound");

        // Into an existing folder means into it, keeping the name
        if (Directory.Exists(to)) to = Path.Combine(to, Path.GetFileName(from.TrimEnd(Path.DirectorySeparatorChar)));

        // An exact match after the folder adjustment is a no-op and returns the path without
        // checking overwrite. The test is case-sensitive, so paths that differ only in case go on.
        if (string.Equals(from, to, StringComparison.Ordinal)) return new FileValue(to);   // nothing to do
        // The separator is appended before the prefix test, so from /data/a rejects /data/a/b but
        // allows /data/ab.
        if (isFolder && to.StartsWith(from.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new KScriptException($"'{from}' can't be {(move ? "moved" : "copied")} into itself ('{to}'). Choose a folder outside it.", "Argument");

        // An existing file or folder at the target blocks the call unless overwrite is true.
        if (!overwrite && (File.Exists(to) || Directory.Exists(to)))
            throw new KScriptException($"'{to}' already exists. Add overwrite: true to replace it.", "IO");

        // Makes the destination's parent folder so the move or copy below has somewhere to land.
        EnsureFolder(to);

        if (!isFolder)
        {
            // The overwrite flag goes straight to File.Move or File.Copy, which replace an
            // existing file only when it is true.
            if (move) File.Move(from, to, overwrite);
            else File.Copy(from, to, overwrite);
        }
        else if (move)
        {
            // Directory.Move fails when the target exists, so with overwrite the old folder is
            // deleted first. Without overwrite the earlier check has already refused.
            if (overwrite && Directory.Exists(to)) Directory.Delete(to, recursive: true);
            Directory.Move(from, to);
        }
        else
        {
            // Copying a folder merges into any folder already at the target, and overwrite applies
            // to each file.
            CopyFolder(from, to, overwrite);
        }

        return new FileValue(to);
    }

    /// <summary>
    /// Recursive copy: make the target, copy this level's files, then recurse into each subfolder
    /// under the same name. An existing target file makes File.Copy throw unless overwrite is true.
    /// </summary>
    private static void CopyFolder(string from, string to, bool overwrite)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite);
        foreach (var folder in Directory.GetDirectories(from))
            CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)), overwrite);
    }

    /// <summary>The user's standard folders, @known_folder()'s names.</summary>
    private static string KnownFolder(CallContext c, string name)
    {
        // Trimmed and lower-cased, so ' Downloads ' and 'DOWNLOADS' both match.
        var key = name.Trim().ToLowerInvariant();
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Order: on Linux the XDG setting, then .NET's folder if it is non-empty and not just
        // home, then home joined with the fallback name. Example: an empty MyMusic result gives
        // home/Music.
        string Special(Environment.SpecialFolder folder, string xdg, string fallback) =>
            (OperatingSystem.IsLinux() ? XdgUserDir(home, xdg) : null)
                ?? (Environment.GetFolderPath(folder) is { Length: > 0 } dir && dir != home
                    ? dir : Path.Combine(home, fallback));
        return key switch
        {
            "home" => home,
            "desktop" => Special(Environment.SpecialFolder.DesktopDirectory, "DESKTOP", "Desktop"),
            "documents" => Special(Environment.SpecialFolder.MyDocuments, "DOCUMENTS", "Documents"),
            "downloads" => (OperatingSystem.IsLinux() ? XdgUserDir(home, "DOWNLOAD") : null)
                ?? (OperatingSystem.IsWindows() ? WindowsDownloads() : null)
                ?? Path.Combine(home, "Downloads"),
            "music" => Special(Environment.SpecialFolder.MyMusic, "MUSIC", "Music"),
            "pictures" => Special(Environment.SpecialFolder.MyPictures, "PICTURES", "Pictures"),
            "videos" => Special(Environment.SpecialFolder.MyVideos, "VIDEOS",
                OperatingSystem.IsMacOS() ? "Movies" : "Videos"),
            "appdata" => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            _ => Path.GetTempPath()
        };
    }

    /// <summary>A folder the user set in user-dirs.dirs, on Linux and WSL.</summary>
    private static string? XdgUserDir(string home, string key)
    {
        // An environment variable such as XDG_DOWNLOAD_DIR takes priority over the settings file.
        var set = Environment.GetEnvironmentVariable("XDG_" + key + "_DIR");
        if (string.IsNullOrEmpty(set))
        {
            // The settings file sits in XDG_CONFIG_HOME when that is set and non-empty, otherwise
            // in home/.config.
            var file = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")
                is { Length: > 0 } dir ? dir : Path.Combine(home, ".config"), "user-dirs.dirs");
            if (!File.Exists(file)) return null;
            var prefix = "XDG_" + key + "_DIR=";
            // The first trimmed line starting with the prefix wins, and its value loses its
            // quotes. Example: XDG_MUSIC_DIR="$HOME/Music" gives $HOME/Music.
            set = File.ReadLines(file).Select(l => l.Trim())
                .FirstOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal))
                ?[prefix.Length..].Trim('"');
        }
        if (string.IsNullOrEmpty(set)) return null;
        // $HOME is swapped for the real home, so $HOME/Music becomes /home/u/Music when home is
        // /home/u.
        set = set.Replace("$HOME", home);
        // Only rooted paths count. A setting that points at home itself is treated as unset, so
        // the caller's fallbacks decide, and trailing slashes are trimmed before comparing.
        return Path.IsPathRooted(set) && Path.GetFullPath(set).TrimEnd('/') != home.TrimEnd('/') ? set : null;
    }

    [SupportedOSPlatform("windows")]
    [ExcludeFromCodeCoverage]
    private static string? WindowsDownloads()
    {
        // A nonzero return from the shell call means failure, and null lets the caller fall back
        // to home/Downloads.
        if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, 0, out var ptr) != 0) return null;
        // The text is copied out of the buffer before finally frees it with FreeCoTaskMem.
        try { return Marshal.PtrToStringUni(ptr); }
        finally { Marshal.FreeCoTaskMem(ptr); }
    }

    /// <summary>
    /// Windows shell entry point for known folders, used only by WindowsDownloads. The path comes
    /// back in memory the caller must free.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out nint path);
}

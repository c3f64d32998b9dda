/*
 * Wraps one app folder as a script value of type storage and carries out each file operation a
 * script asks of it. The Fields and Methods tables describe what scripts can use; the package
 * registers them, and each registered method call lands in Invoke, which maps the method name to a
 * helper. Names a script passes go through Resolve first, so the paths used stay under Path.
 * Writes, moves, deletes and clear call the host's CheckWrite before touching disk, and whole-file
 * writes go to a temporary sibling that is then moved over the target.
 */
using System.Runtime.CompilerServices;
using KScript.IO;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Storage;

/// A folder of the app — its config, data, cache, state or logs — as a script value.
public sealed class StorageFolder : IKObject
{
    /// The tagged reply of an unknown method — a fixed object, since `null` means "null result".
    static readonly object NoMethod = new();

    /// <summary>
    /// Field table read by StoragePackage.Register; each name here must also be answered by
    /// TryGetMember, which returns the matching property.
    /// </summary>
    internal static readonly (string Name, string Type, string Help)[] Fields =
    {
        ("path", "string", "The folder's full path."),
        ("app", "string", "The app the folder belongs to."),
        ("kind", "string", "Which of the app's folders it is: config, data, cache, state or logs."),
    };

    /// <summary>
    /// Method table read by StoragePackage.Register, which routes each entry to Invoke by its Name;
    /// a Name here with no arm in Invoke's switch makes the registered handler return null.
    /// </summary>
    internal static readonly (string Name, string Parameters, string Help, string Returns)[] Methods =
    {
        ("path_of", "name", "The full path of a file in the folder. The folder's own path is the field .path.", "string"),
        ("exists", "name?", "True if the file (or, without a name, the folder) is there.", "bool"),
        ("read", "name, default?", "A file's text, or default (null) when it isn't there yet.", "string"),
        ("read_json", "name, default?, as?: type", "Reads JSON and checks it against the optional as type, mapping a list item by item. A missing file returns default (null if omitted) as supplied.", "any"),
        ("read_bytes", "name, default?", "Every byte of a file as a base64 value, or default (null) when it isn't there yet.", "base64"),
        ("write_bytes", "name, bytes: base64", "Writes the exact bytes of a base64 value (an upload's .bytes, say) to a file, replacing it safely.", "null"),
        ("file", "name", "A file in the folder as a file value, with .size, .modified, .mime and the file methods.", "file"),
        ("move", "from, to, overwrite?: bool", "Moves (or renames) a file or folder inside the folder. overwrite replaces what is at to.", "null"),
        ("copy", "from, to, overwrite?: bool", "Copies a file or folder inside the folder. overwrite replaces what is at to.", "null"),
        ("write", "name, text", "Writes text to a file, replacing it safely. Folders are created as needed.", "null"),
        ("append", "name, text", "Adds text to the end of a file.", "null"),
        ("write_json", "name, value", "Writes a value to a file as indented JSON, replacing it safely.", "null"),
        ("delete", "name", "Deletes a file, or a folder and everything in it. True if something was deleted.", "bool"),
        ("list", "pattern?, recursive?: bool", "The names of the files in the folder, such as ['notes/a.txt', 'settings.json']. pattern is a wildcard like '*.json', or a regex like /^notes\\/.*\\.md$/ matched against the whole name.", "list"),
        ("folder", "name", "A folder inside this one, with the same methods.", "storage"),
        ("clear", "", "Deletes everything in the folder. Returns how many files were deleted.", "number"),
    };

    public StorageFolder(string app, string kind, string path)
    {
        App = app;
        Kind = kind;
        // The path is made absolute once here, so Resolve, Equals and the containment checks in
        // Transfer all compare full paths.
        Path = System.IO.Path.GetFullPath(path);
    }

    public string App { get; }
    public string Kind { get; }

    public string Path { get; }

    public string TypeName => "storage";
    public string ToText() => Path;
    public override string ToString() => Path;

    /// <summary>
    /// Two values are equal when their full paths match exactly as strings; app and kind play no
    /// part.
    /// </summary>
    public override bool Equals(object? obj) => obj is StorageFolder f && f.Path == Path;
    public override int GetHashCode() => Path.GetHashCode();

    public bool TryGetMember(string name, out object? value)
    {
        value = name switch
        {
            "path" => Path,
            "app" => App,
            "kind" => Kind,
            _ => null,
        };
        // The known fields are strings set by the constructor, so null here stands for an unknown
        // name.
        return value != null;
    }

    // --- Paths ---

    /// A file's path inside the folder — nested folders in the name are allowed, anything that
    /// climbs out of the folder (or is absolute) is refused.
    public string Resolve(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new KScriptException("The file name is empty. Give a name inside the folder, such as 'settings.json'.", "Argument");

        // Backslashes become slashes so '..' is caught whichever separator the script used; for
        // example notes\..\x splits into notes, .., x and is refused.
        string relative = name.Trim().Replace('\\', '/');
        if (System.IO.Path.IsPathRooted(relative) || relative.Split('/').Contains(".."))
            throw new KScriptException($"'{name}' isn't inside the app's {Kind} folder. Use a name such as 'settings.json' or 'notes/today.txt'.",
                "Permission");

        // A name such as 'notes/today.txt' is combined under Path, and GetFullPath then normalizes
        // separators and any '.' segments.
        return System.IO.Path.GetFullPath(System.IO.Path.Combine(Path, relative));
    }

    /// <summary>
    /// Answers no method itself; the package's registered handlers call Invoke instead.
    /// </summary>
    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        result = null;
        return false;
    }

    /// <summary>
    /// True for a file or a folder at the path.
    /// </summary>
    static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    /// Invokes `name` on this folder; false if the name is not a method on it.
    internal bool Invoke(CallContext call, string name, out object? result)
    {
        // exists with no name, or a null one, reports whether the folder itself is there without
        // calling Resolve, which would refuse an empty name. read_json passes 2, the position of
        // as in its Methods parameters.
        result = name switch
        {
            "path_of" => Resolve(call.Str(0)),
            "exists" => call.Has(0) && call.Arg(0) != null ? Exists(Resolve(call.Str(0))) : Directory.Exists(Path),
            "read" => Read(call, File.ReadAllText),
            "read_json" => Read(call, path => Shapes.MapJson(call, Values.ParseJson(File.ReadAllText(path)), 2)),
            "read_bytes" => Read(call, path => Base64Type.EncodeBytes(File.ReadAllBytes(path))),
            "write_bytes" => WriteBytes(call),
            "file" => new FileValue(Resolve(call.Str(0)), Path),
            "move" => Transfer(call, move: true),
            "copy" => Transfer(call, move: false),
            "write" => Write(call, call.Str(1), append: false),
            "append" => Write(call, call.Str(1), append: true),
            "write_json" => Write(call, Values.ToJson(call.Arg(1), true), append: false),
            "delete" => Delete(call),
            "list" => List(call),
            "folder" => new StorageFolder(App, Kind, Resolve(call.Str(0))),
            "clear" => Clear(call),
            _ => NoMethod,
        };
        // The sentinel separates an unknown name from methods such as write or move whose real
        // result is null.
        if (ReferenceEquals(result, NoMethod))
        {
            result = null;
            return false;
        }
        return true;
    }

    object? Read(CallContext call, Func<string, object?> read)
    {
        string path = Resolve(call.Str(0));
        // A missing file yields argument 1, the caller's default, and the reader never runs.
        return File.Exists(path) ? read(path) : call.Arg(1);
    }

    object? Write(CallContext call, string text, bool append)
    {
        // The host's write check runs before the name is resolved or any folder is created;
        // call.Name keeps the message specific to write, append or write_json.
        call.Host.CheckWrite("->" + call.Name + "()");
        string path = Resolve(call.Str(0));
        // Parent folders of a nested name like 'notes/today.txt' are created first.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        if (append)
            File.AppendAllText(path, text);
        else
        {
            // Write whole, then swap in — a crash mid-write never leaves half a file behind.
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
            // The temp file sits beside the target, named like settings.json.tmp-1a2b3c4d from
            // eight hex digits of a new GUID, so the move stays within one folder.
            try
            {
                File.WriteAllText(temp, text);
                File.Move(temp, path, overwrite: true);
            }
            finally
            {
                // Idempotent: a no-op when the temp file was already renamed.
                File.Delete(temp);
            }
        }
        return null;
    }

    object? WriteBytes(CallContext call)
    {
        call.Host.CheckWrite("->write_bytes()");
        // The bytes argument is required and decoded before anything else; a value that isn't
        // base64 fails with this script error and nothing is written.
        if (!Base64Type.TryDecodeBytes(call.Need(1), out byte[]? bytes))
            throw call.Error("bytes must be a base64 value, such as an upload's .bytes or @read_bytes(path).");
        string path = Resolve(call.Str(0));
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);

        // Write whole under a temp name, then swap in — a crash never leaves half a file behind.
        string temp = path + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // Removes the temp file if WriteAllBytes or the move failed; after a successful move
            // there is nothing left to delete.
            File.Delete(temp);
        }
        return null;
    }

    // --- move(from, to, [overwrite]) and copy(from, to, [overwrite]), inside the folder ---

    /// Move or copy a file or folder to another place in the same folder. Both paths go through
    /// Resolve, so nothing can reach outside the folder, and the writability check runs once.
    object? Transfer(CallContext call, bool move)
    {
        // The write check comes first, then both names are resolved, then every refusal is raised
        // before anything on disk changes.
        call.Host.CheckWrite("->" + call.Name + "()");
        string from = Resolve(call.Str(0));
        string to = Resolve(call.Str(1));
        // from is classed as a folder or a file before any change; a name that is neither is
        // reported with the script's own spelling.
        bool isFolder = Directory.Exists(from);
        if (!isFolder && !File.Exists(from))
            throw new KScriptException($"There is no '{call.Str(0)}' in the app's {Kind} folder.", "FileNotFound");
        // The same resolved path is a no-op, checked before the overwrite test so moving a file
        // onto itself doesn't ask for overwrite.
        if (string.Equals(from, to, StringComparison.Ordinal))
            return null;
        // The separator is appended so a sibling sharing a prefix passes: from '/d/a' refuses
        // '/d/a/b' but allows '/d/ab'.
        if (isFolder && to.StartsWith(from.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar,
                StringComparison.Ordinal))
            throw new KScriptException($"'{call.Str(0)}' can't be {(move ? "moved" : "copied")} into itself.", "Argument");

        // overwrite is argument 2 and defaults to false; without it any file or folder already at
        // to stops the call.
        bool overwrite = call.Bool(2, false);
        if (!overwrite && (File.Exists(to) || Directory.Exists(to)))
            throw new KScriptException($"'{call.Str(1)}' is already in the app's {Kind} folder. Add overwrite to replace it.", "IO");

        // The parent of to is created so a target like 'archive/old/x.txt' needs no earlier folder
        // call.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(to)!);
        if (!isFolder)
        {
            // Files use the library's own overwrite flag for both move and copy.
            if (move)
                File.Move(from, to, overwrite);
            else
                File.Copy(from, to, overwrite);
            return null;
        }

        // Folders have no overwrite flag of their own: replace the target first when allowed.
        if (Directory.Exists(to))
        {
            // A target folder that holds the source can't be replaced, or the source goes with it.
            if (from.StartsWith(to.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar,
                    StringComparison.Ordinal))
                throw new KScriptException($"'{call.Str(0)}' can't be {(move ? "moved" : "copied")} onto a folder that contains it.", "Argument");
            // The old target and everything in it are removed before the source takes its place.
            Directory.Delete(to, recursive: true);
        }
        else if (File.Exists(to))
            File.Delete(to);
        if (move)
            Directory.Move(from, to);
        else
            CopyFolder(from, to);
        return null;
    }

    /// <summary>
    /// Recreates the tree depth first: the files of each level are copied with overwrite, then each
    /// subfolder recurses under the same name beneath to.
    /// </summary>
    static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
            File.Copy(file, System.IO.Path.Combine(to, System.IO.Path.GetFileName(file)), overwrite: true);
        foreach (string folder in Directory.GetDirectories(from))
            CopyFolder(folder, System.IO.Path.Combine(to, System.IO.Path.GetFileName(folder)));
    }

    object Delete(CallContext call)
    {
        // Files are checked first; a folder is removed with all its contents, and a name that is
        // neither returns false rather than failing.
        call.Host.CheckWrite("->delete()");
        string path = Resolve(call.Str(0));
        if (File.Exists(path))
        {
            File.Delete(path);
            return true;
        }
        if (!Directory.Exists(path))
            return false;
        Directory.Delete(path, recursive: true);
        return true;
    }

    object List(CallContext call)
    {
        // A folder not yet created lists as empty.
        if (!Directory.Exists(Path))
            return new List<object?>();

        // A regex argument filters by matching against the relative path (separators as '/').
        // Without one, the single-pattern syntax works:
        //   @storage()->list('*.json')           -> files in the root matching the wildcard
        //   @storage()->list('notes/*.txt')      -> files in a subfolder matching the wildcard
        RegexValue? regex = Values.Unwrap(call.Arg(0)) as RegexValue;
        // With a regex the wildcard is '*' and the regex does the filtering; a missing or null
        // argument also means '*'.
        string pattern = regex == null && call.Has(0) && call.Arg(0) != null ? call.Str(0) : "*";

        string[] parts = pattern.Replace('\\', '/').Split('/');
        // The containment rule of Resolve, applied to the pattern, plus a refusal of a leading
        // slash of either kind.
        if (System.IO.Path.IsPathRooted(pattern) || pattern.StartsWith('/') || pattern.StartsWith('\\') || parts.Contains(".."))
            throw new KScriptException($"'{pattern}' isn't inside the app's {Kind} folder. Use a pattern such as '*.json' or 'notes/*.txt'.",
                "Permission");
        if (parts.Length > 1)
        {
            string sub = System.IO.Path.Combine(Path, string.Join('/', parts[..^1]));
            if (!Directory.Exists(sub))
                return new List<object?>(); // nothing yet — the app hasn't written that subfolder
        }

        // Argument 1 turns on recursion; the wildcard itself goes to the library as given.
        var option = call.Bool(1, false) ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        // Results are relative names with '/' separators, sorted case-insensitively, e.g.
        // ['notes/a.txt', 'Settings.json'].
        return Directory.EnumerateFiles(Path, pattern, option)
            .Select(f => System.IO.Path.GetRelativePath(Path, f).Replace('\\', '/'))
            .Where(f => regex == null || RegexValue.Run(regex, r => r.IsMatch(f)))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .Cast<object?>()
            .ToList();
    }

    object Clear(CallContext call)
    {
        call.Host.CheckWrite("->clear()");
        // A missing folder clears nothing and returns 0.
        if (!Directory.Exists(Path))
            return 0.0;
        // The count is files only: two root files plus a subfolder holding three files in nested
        // folders gives 5; empty folders add nothing.
        int deleted = 0;
        foreach (string file in Directory.GetFiles(Path))
        {
            File.Delete(file);
            deleted++;
        }
        foreach (string folder in Directory.GetDirectories(Path))
        {
            deleted += Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length;
            Directory.Delete(folder, recursive: true);
        }
        // Returned as a double to match the number return declared in Methods.
        return (double)deleted;
    }
}

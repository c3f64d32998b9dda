/*
 * Wraps a full local path as a script value, with read-only fields served by Field and script
 * methods by TryCallMethod. Every method call first runs Check, which lets paths inside the
 * optional Root pass and sends all others to the host's CheckPath; the writing methods also ask
 * CheckWrite. Run dispatches by name and returns the private NoMethod sentinel for unknown names,
 * so TryCallMethod can tell a missing method from one that returned null. Values made from this
 * one, such as its directory or a joined path, carry the same Root.
 */
using System.Linq;
using System.Security.Cryptography;
using KScript.Runtime;
using KScript.Runtime.Dependencies;
using KScript.Syntax;

namespace KScript.IO;

/// <summary>
/// A real file on the local disk. Methods read, write, copy and so on. When the value carries a
/// root folder, paths inside that root are allowed; any other path is checked against the host's
/// file rules.
/// </summary>
public sealed class FileValue : IKObject
{
    /// <summary>
    /// A fresh object compared by reference, so no method result can ever equal it.
    /// </summary>
    private static readonly object NoMethod = new();

    /// <summary>The fields, as <c>($name, $type, $description)</c>.</summary>
    internal static readonly (string Name, string Type, string Description)[] Fields =
    [
        ("path", "string", "The full path as text."),
        ("name", "string", "The file name with its extension: report.pdf."),
        ("stem", "string", "The file name without its extension: report."),
        ("extension", "string", "The extension without the dot: pdf (empty if there isn't one)."),
        ("mime", "mime", "The media type its extension names, such as image/png; application/octet-stream when the extension isn't a known one."),
        ("directory", "file", "The folder the file is in."),
        ("exists", "bool", "True when a file or folder is there."),
        ("is_file", "bool", "True when it is a file."),
        ("is_folder", "bool", "True when it is a folder."),
        ("size", "number", "The size in bytes (0 for folders)."),
        ("modified", "date", "When the file was last changed."),
        ("created", "date", "When the file was created."),
    ];

    /// <summary>The methods, as <c>($name, $parameters, $description, $returns)</c>.</summary>
    internal static readonly (string Name, string Parameters, string Description, string Type)[] Methods =
    [
        ("read_text", "", "The file's text.", "string"),
        ("read_lines", "", "The file's lines.", "list"),
        ("join", "parts...", "A file value for the joined path. Parts can be separate arguments or a list, as in $dir->join(['a', 'b.txt']).", "file"),
        ("relative_to", "folder", "The path relative to a folder.", "string"),
        ("read_bytes", "", "Every byte of the file as a base64 value, including binary data.", "base64"),
        ("read_json", "as?: type", "The file read as JSON. With as: a type, the data is checked and turned into records.", "any"),
        ("sha256", "", "The SHA-256 hash of the file's bytes, in hex.", "string"),
        ("write_text", "text", "Writes text to the file, replacing it. Folders are created as needed. Returns the file.", "file"),
        ("copy_to", "to, overwrite?: bool", "Copies the file or folder and returns the copy. to is a full path, or an existing folder to copy it into.", "file"),
        ("move_to", "to, overwrite?: bool", "Moves (or renames) the file or folder and returns it at its new place. to is a full path, or an existing folder to move it into.", "file"),
        ("delete", "", "Deletes the file, or the folder and everything in it. True if something was deleted.", "bool"),
    ];

    /// <summary>The full path of the file. Also the text it prints as.</summary>
    public string Path { get; }

    /// <summary>
    /// The folder whose paths are allowed without the host's file rules, or null when only those
    /// rules apply. Joined paths and folders made from the value keep their file's root.
    /// </summary>
    public string? Root { get; }

    /// <summary>Creates a file value from a path, on ordinary file rules.</summary>
    public FileValue(string path) => Path = System.IO.Path.GetFullPath(path);

    /// <summary>Creates a file value from a path that carries a root folder.</summary>
    public FileValue(string path, string? root)
        : this(path) => Root = root is null ? null : System.IO.Path.GetFullPath(root);

    /// <summary>Allows the value when it lies inside its root; otherwise checks it against the host's file rules.</summary>
    internal void Check(KScriptHost host)
    {
        // Example: Root "C:\data" lets "C:\data\a.txt" pass without the host, but "C:\database\x"
        // fails the prefix test because a separator is added after trimming. The comparison is
        // ordinal, so letter case must match exactly.
        if (Root is null || !(Path == Root || Path.StartsWith(Root.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal)))
            host.CheckPath(Path);
    }

    public string TypeName => "file";
    public string ToText() => Path;
    public override string ToString() => Path;
    /// <summary>
    /// Equality and hashing use only Path, so two values with the same path and different roots are
    /// equal.
    /// </summary>
    public override bool Equals(object? obj) => obj is FileValue file && file.Path == Path;
    public override int GetHashCode() => Path.GetHashCode();
    /// <summary>
    /// Reports no member for every name; fields are looked up through Field instead.
    /// </summary>
    public bool TryGetMember(string name, out object? value) { value = null; return false; }

    /// <summary>
    /// Field runs no Check and reads the disk each time, so exists, size and dates reflect the file
    /// at that moment. size is 0 for folders and missing paths, and "directory" falls back to the
    /// path itself when there is no parent, as for a drive root.
    /// </summary>
    internal object? Field(string name) => name switch
    {
        "path" => Path,
        "name" => System.IO.Path.GetFileName(Path),
        "stem" => System.IO.Path.GetFileNameWithoutExtension(Path),
        "extension" => Extension(),
        "mime" => MimeType.ForFile(Path),
        "directory" => new FileValue(System.IO.Path.GetDirectoryName(Path) ?? Path, Root),
        "exists" => File.Exists(Path) || Directory.Exists(Path),
        "is_file" => File.Exists(Path),
        "is_folder" => Directory.Exists(Path),
        "size" => File.Exists(Path) ? (double)new FileInfo(Path).Length : 0,
        "modified" => File.GetLastWriteTime(Path),
        "created" => File.GetCreationTime(Path),
        _ => null
    };

    /// <summary>
    /// "report.tar.gz" gives "gz"; a name with no extension gives an empty string.
    /// </summary>
    private string Extension() => System.IO.Path.GetExtension(Path).TrimStart('.');

    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        // The path check runs before the name is looked up, so it applies even when the name turns
        // out not to be a method.
        Check(call.Host);
        result = Run(call, name);
        if (result != NoMethod) return true;
        result = null;
        return false;
    }

    /// <summary>
    /// GetFullPath in the constructor resolves "..", so a join that climbs out of the root yields a
    /// path outside it, which this check then sends to the host's rules.
    /// </summary>
    private static FileValue Checked(CallContext call, FileValue file)
    {
        file.Check(call.Host);
        return file;
    }

    /// <summary>
    /// join prepends this path to all the call's arguments; relative_to, copy_to and move_to
    /// resolve their target through PathOf. to_string is also answered, giving the path.
    /// </summary>
    private object? Run(CallContext call, string name) => name switch
    {
        "read_text" => DependencyTrace.ReadText(Path),
        "read_lines" => DependencyTrace.ReadLines(Path).Cast<object>().ToList(),
        "join" => Checked(call, new FileValue(IOPackage.JoinPath(call.Args.Prepend(Path)), Root)),
        "relative_to" => System.IO.Path.GetRelativePath(IOPackage.PathOf(call.Arg(0), call), Path),
        "read_bytes" => Base64Type.EncodeBytes(DependencyTrace.ReadBytes(Path)),
        "read_json" => Shapes.MapJson(call, Values.ParseJson(DependencyTrace.ReadText(Path)), 0),
        "sha256" => Sha256(),
        "write_text" => WriteText(call),
        "copy_to" => IOPackage.Transfer(call, Path, IOPackage.PathOf(call.Need(0), call), call.Bool(1), false),
        "move_to" => IOPackage.Transfer(call, Path, IOPackage.PathOf(call.Need(0), call), call.Bool(1), true),
        "delete" => Delete(call),
        "to_string" => Path,
        _ => NoMethod
    };

    private object Sha256()
    {
        // A missing file, or a folder, raises a FileNotFound script error; the result is 64
        // lowercase hex digits.
        if (!File.Exists(Path))
            throw new KScriptException($"There is no file at '{Path}'.", "FileNotFound");
        using var stream = File.OpenRead(Path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }

    private object WriteText(CallContext call)
    {
        call.Host.CheckWrite("->write_text()");
        string? directory = System.IO.Path.GetDirectoryName(Path);
        // A bare file name has no directory part, so nothing is created; otherwise missing folders
        // are made. Returning this lets calls chain.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(Path, call.Str(0));
        return this;
    }

    private object Delete(CallContext call)
    {
        call.Host.CheckWrite("->delete()");
        // A file is tried first, then a folder with everything in it; when nothing is there the
        // result is false and no error is raised.
        if (File.Exists(Path)) { File.Delete(Path); return true; }
        if (!Directory.Exists(Path)) return false;
        Directory.Delete(Path, recursive: true); return true;
    }
}

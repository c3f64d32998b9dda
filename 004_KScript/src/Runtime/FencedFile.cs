/*
 * Holds a tagged block of source text as an immutable script value, with its text and extension as
 * members and find, replace, insert and save as registered methods. Register adds the two fields
 * under three type names and the plain methods on formatted_file, while RegisterDocumentMethods
 * attaches the same methods to markdown and latex with a caller-supplied save. Replace and Insert
 * build new instances with the same tag instead of changing this one. Saving runs through Write,
 * which checks write permission and the path's shape before resolving and writing.
 */
using System.Runtime.CompilerServices;

namespace KScript.Runtime;

/// <summary>A fenced block: its own type, holding source text.</summary>
public sealed class FencedFile : IKObject
{
    private readonly string tag;
    private readonly string text;
    internal FencedFile(string tag, string text)
    {
        this.tag = tag;
        this.text = text;
    }
    /// <summary>Wraps Markdown or LaTeX source text as a value of that format's type.</summary>
    public static FencedFile Source(string text, bool latex = false)
        => new(latex ? "latex" : "markdown", text);
    /// <summary>
    /// Both are derived from the tag on every read, so the type name and extension always match the
    /// format the value was built with.
    /// </summary>
    public string TypeName => Syntax.Text.StringBlock.ValueType(tag);
    public string Extension => Syntax.Text.StringBlock.FileExtension(tag);
    public string ToText() => text;
    public bool TryGetMember(string name, out object? value)
    {
        // Only "text" and "extension" are members; any other name yields null and false.
        value = name switch { "text" => text, "extension" => Extension, _ => null };
        return value is not null;
    }
    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        // Answers no call here; the script methods come from RegisterMethods instead.
        result = null;
        return false;
    }

    internal static void Register(KScriptPackage.PackageBuilder p)
    {
        // Fields go on all three type names, but the methods registered just after go only on
        // formatted_file; markdown and latex get theirs through RegisterDocumentMethods.
        foreach (var type in new[] { "formatted_file", "markdown", "latex" })
        {
            p.Field(type, "text", "string", "The source text of the fenced value.");
            p.Field(type, "extension", "string", "The source file extension without the dot.");
        }
        RegisterMethods(p, "formatted_file");
        p.Examples(
            ("formatted_file->find", "<let name=\"source_file\" value=\"```ps1\n  Write-Output 'before'\n  ```\" />\n<echo>{ $source_file->find('before') }</echo>"),
            ("formatted_file->replace", "<let name=\"source_file\" value=\"```ps1\n  Write-Output 'before'\n  ```\" />\n<echo>{ $source_file->replace('before', 'after').text }</echo>"),
            ("formatted_file->insert", "<let name=\"source_file\" value=\"```ps1\n  Write-Output 'before'\n  ```\" />\n<echo>{ $source_file->insert('# Example ', at: 0).text }</echo>"),
            ("formatted_file->save", "<let name=\"source_file\" value=\"```ps1\n  Write-Output 'before'\n  ```\" />\n<do>$source_file->save('example.ps1')</do>"));
    }

    /// <summary>Registers the source methods a document part shares with plain source text.
    /// <c>save</c> is the document's own, which renders it into a real file.</summary>
    public static void RegisterDocumentMethods(KScriptPackage.PackageBuilder p, MethodHandler save)
    {
        RegisterMethods(p, "markdown", save);
        RegisterMethods(p, "latex", save);
    }

    /// <summary>
    /// A null save means the default save, which writes the raw source; a supplied handler replaces
    /// it, and its description depends on whether the type is markdown.
    /// </summary>
    private static void RegisterMethods(KScriptPackage.PackageBuilder p, string type, MethodHandler? save = null)
    {
        p.Method(type, "find", "text: string",
            "The zero-based source offset of the first literal match, or -1.", "number",
            (value, call) => (double)((FencedFile)value).Find(call.Str(0)));
        p.Method(type, "replace", "search: string, replacement: string",
            "Returns a copy with every literal match replaced.", type,
            (value, call) => ((FencedFile)value).Replace(call.Str(0), call.Str(1)));
        p.Method(type, "insert", "content, at?: int",
            "Returns a copy with text or source of the same format inserted at a zero-based offset. With no offset, appends.", type,
            (value, call) =>
            {
                var file = (FencedFile)value;
                object inserted = call.Arg(0);
                // A missing second argument passes null, which Insert treats as appending at the
                // end.
                return file.Insert(inserted, call.Has(1) ? call.Num(1) : null);
            });
        if (save is not null)
            p.Method(type, "save", "path: string, as?: pdf|docx|'latex'|'markdown'|html",
                type == "markdown"
                    ? "Writes the document to a file. The filename extension (or as:) picks the format: .md keeps the source, and .pdf, .docx, .tex or .html renders it. With no extension, .md."
                    : "Writes the document to a file. The filename extension (or as:) picks the format: .tex keeps the source, and .pdf, .docx, .md or .html renders the LaTeX a document part reads. With no extension, .tex.", "null", save);
        else
            p.Method(type, "save", "path: string", "Writes the source to a file. Adds the fence extension when the path has no extension.", "null",
                (value, call) => { ((FencedFile)value).Save(call.Host, call.Str(0), call.Module?.Directory); return null; });
    }

    public int Find(string search) => text.IndexOf(search, StringComparison.Ordinal);
    public FencedFile Replace(string search, string replacement)
    {
        // An empty search is refused here, so the script sees an Argument error rather than the
        // exception string.Replace raises for an empty old value.
        if (search.Length == 0) throw new KScriptException("The text to replace can't be empty.", "Argument");
        return new(tag, text.Replace(search, replacement, StringComparison.Ordinal));
    }
    public FencedFile Insert(object value, double? at = null)
    {
        // With text "abc", an offset of 0 through 3 is accepted; 1.5, -1, 4, NaN and infinity are
        // all refused.
        double offset = at ?? text.Length;
        if (!double.IsFinite(offset) || offset != Math.Truncate(offset) || offset < 0 || offset > text.Length)
            throw new KScriptException($"The insertion offset must be a whole number from 0 through {text.Length}.", "Argument");
        string inserted = value switch
        {
            string plain => plain,
            FencedFile file when file.Extension == Extension => file.ToText(),
            _ => throw new KScriptException($"Insert text or source with the same .{Extension} extension.", "Argument"),
        };
        // The cast is exact because the offset was checked to be a whole number within the text's
        // length.
        return new(tag, text.Insert((int)offset, inserted));
    }
    public void Save(KScriptHost host, string path, string? baseDirectory) => Write(host, path, baseDirectory, Extension, text);
    internal static void Write(KScriptHost host, string path, string? baseDirectory, string extension, string text)
    {
        // Permission is checked first, so a read-only host refuses the save before the path is
        // even examined.
        host.CheckWrite("Saving fenced source");
        if (string.IsNullOrWhiteSpace(path))
            throw new KScriptException("Give the file a name to save it.", "Argument");
        if (Path.EndsInDirectorySeparator(path))
            throw new KScriptException("Give the file a name inside the folder.", "Argument");
        // A path such as "out" gains a dot and the extension, while "out.txt" is kept as written
        // even if it differs from the extension.
        if (Path.GetExtension(path).Length == 0)
            path += "." + extension;
        // ResolvePath applies any file-root confinement and throws a Permission error for a path
        // outside it.
        var full = host.ResolvePath(path, baseDirectory);
        // Any missing parent folders are created before the text is written.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }
}

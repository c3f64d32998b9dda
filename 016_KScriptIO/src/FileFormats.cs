/*
 * Registers script commands that read and write raw bytes, replace files atomically, lend a
 * temporary file or folder to a callback, and read and write CSV. Writing commands first ask the
 * host to allow the write, then resolve their path argument through IOPackage.PathOf. write_atomic
 * and write_csv both end in Atomic, which writes a sibling temporary file and moves it over the
 * target. with_temp_file and with_temp_folder share WithTemporary, which removes its scratch
 * folder in a finally block however the callback ends.
 */
using System.Linq;
using KScript.Runtime;
using KScript.Runtime.Dependencies;
using KScript.Syntax;

namespace KScript.IO;

/// <summary>Raw bytes, atomic writes, scoped temporary files and CSV.</summary>
internal static class FileFormats
{
    /// <summary>Registers the file format commands.</summary>
    internal static void Register(KScriptPackage.PackageBuilder p)
    {
        p.Command("read_bytes", "path: file_path",
            "Reads every byte of a file as a base64 value, including binary data.",
            "base64", c => Base64Type.EncodeBytes(DependencyTrace.ReadBytes(IOPackage.PathOf(c.Need(0), c))));
        p.Command("write_bytes", "path: file_path, bytes: base64",
            "Writes the exact bytes held by a base64 value.", "null", c =>
            {
                // The write check runs before anything is created on disk, so a refused write
                // leaves the file system untouched.
                c.Host.CheckWrite("@write_bytes()");
                string target = IOPackage.PathOf(c.Need(0), c);
                if (!Base64Type.TryDecodeBytes(c.Need(1), out byte[] bytes))
                    throw c.Error("bytes must be a base64 value.", "Type");
                // Parent folders are made first because File.WriteAllBytes does not create missing
                // folders.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllBytes(target, bytes);
                return null;
            });
        p.Command("write_atomic", "path: file_path, value",
            "Replaces a file atomically with text or the bytes of a base64 value.", "null", c =>
            {
                c.Host.CheckWrite("@write_atomic()");
                string target = IOPackage.PathOf(c.Need(0), c);
                object value = c.Need(1);
                // Any value that TryDecodeBytes accepts is written as its raw bytes; every other
                // value goes through Values.ToStr and is written as UTF-8 text.
                if (!Base64Type.TryDecodeBytes(value, out byte[] bytes))
                    bytes = System.Text.Encoding.UTF8.GetBytes(Values.ToStr(value));
                Atomic(target, bytes);
                return null;
            });
        p.Command("with_temp_file", "use: fn",
            "Calls a function with a temporary file, then removes the file when the call ends.",
            "any", c => WithTemporary(c, file: true));
        p.Command("with_temp_folder", "use: fn",
            "Calls a function with a temporary folder, then removes it when the call ends.",
            "any", c => WithTemporary(c, file: false));
        p.Command("read_csv", "path: file_path, header?: bool, as?: type",
            "Reads CSV as rows of maps (or rows of lists with header: false). An optional type validates the rows.",
            "list", ReadCsv);
        p.Command("write_csv", "path: file_path, rows: list, headers?: list",
            "Writes maps as CSV with a header, or lists as rows. Optional headers select and order columns.",
            "null", WriteCsv);
        p.Examples(
            ("@read_bytes", "<do>@write_text('sample.txt', 'Hello')</do>\n<echo>{ @read_bytes('sample.txt') }</echo>"),
            ("@write_bytes", "<let name=\"data\" type=\"base64\" value=\"'AAE='\" />\n<do>@write_bytes('sample.bin', $data)</do>\n<echo>{ @read_bytes('sample.bin') }</echo>"),
            ("@write_atomic", "<do>@write_atomic('notes.txt', 'Saved')</do>\n<echo>{ @read_text('notes.txt') }</echo>"),
            ("@with_temp_file", "<echo>{ @with_temp_file(fn(file) => @exists($file)) }</echo>"),
            ("@with_temp_folder", "<echo>{ @with_temp_folder(fn(folder) => @exists($folder)) }</echo>"),
            ("@read_csv", "<do>@write_csv('people.csv', [{ name: 'Joan' }])</do>\n<echo>{ @read_csv('people.csv')->first().name }</echo>"),
            ("@write_csv", "<do>@write_csv('people.csv', [{ name: 'Joan' }])</do>\n<echo>{ @read_text('people.csv') }</echo>"));
    }

    private static void Atomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits in the target's own folder so the final move stays on one
        // volume; the leading dot and a 32-hex-digit GUID ("N" format has no hyphens) keep it from
        // clashing with existing names.
        string temp = Path.Combine(Path.GetDirectoryName(path)!,
            ".kscript-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // FileMode.CreateNew fails if the name already exists, so this step never overwrites
            // anything, and the using block closes the stream before the move.
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            {
                output.Write(bytes);
            }
            // overwrite: true lets the finished file replace an existing target in one move, so
            // readers see either the old file or the whole new one.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary name is gone and File.Delete does nothing for
            // a missing file; after a failure this removes the partly written temporary file.
            File.Delete(temp);
        }
    }

    private static object? WithTemporary(CallContext call, bool file)
    {
        // call.Name puts whichever of the two commands was called into the message of the write
        // check.
        call.Host.CheckWrite("@" + call.Name + "()");
        var code = call.Fn(0);
        // The scratch folder goes under the host's file root when one is set, otherwise under the
        // system temp folder, and is checked before it is made. The file variant also gets this
        // folder, with an empty file named "file" inside, so cleanup is one recursive folder
        // delete either way.
        string path = Path.Combine(call.Host.FileRoot ?? Path.GetTempPath(),
            "kscript-" + Guid.NewGuid().ToString("N"));
        call.Host.CheckPath(path);
        Directory.CreateDirectory(path);
        try
        {
            string target = file ? Path.Combine(path, "file") : path;
            if (file) File.Create(target).Dispose();
            // The callback receives a FileValue with no root, so its methods are checked against
            // the host's path rules; whatever it returns becomes the command's result.
            return call.Call(code, new FileValue(target));
        }
        finally
        {
            // The Exists test covers a callback that has already deleted or moved the folder;
            // anything it left inside goes with the recursive delete.
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
    }

    private static object? ReadCsv(CallContext call)
    {
        using var reader = new StreamReader(IOPackage.PathOf(call.Need(0), call));
        // header defaults to true when argument 1 is absent, and argument index 2, the optional
        // type, is handed to Shapes.MapJson to validate the rows.
        return Shapes.MapJson(call, Csv.Read(call, reader, call.Bool(1, true), false), 2);
    }

    private static object? WriteCsv(CallContext call)
    {
        call.Host.CheckWrite("@write_csv()");
        string target = IOPackage.PathOf(call.Need(0), call);
        var rows = call.List(1);
        // Header values of any kind are turned to text; null means none were given.
        string[]? headers = call.Has(2)
            ? call.List(2).Select(Values.ToStr).ToArray() : null;
        // The whole CSV text is built in memory and written through Atomic, so a failure while
        // writing leaves any earlier file as it was.
        Atomic(target, System.Text.Encoding.UTF8.GetBytes(Csv.Write(call, rows, headers)));
        return null;
    }
}

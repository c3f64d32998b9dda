/*
 * Runs KScript scripts that import KScript.IO, each in a throwaway folder, and checks their exit
 * code and printed output. Where the result on disk matters, the test also checks the files left
 * in that folder. Run gives the folder back so a test can inspect it afterwards. Result drops the
 * folder when only the code and output count.
 */
using Xunit;

namespace KScript.Tests;

public class IOTests
{
    // Each script runs from a fresh folder of its own; relative paths are from there.
    static (int Code, string Output, string Folder) Run(string script)
    {
        string folder = Directory.CreateTempSubdirectory("kscript-io-").FullName;
        // Prepending the import lets each test body call the IO functions without an import line
        // of its own; the script path sits in the new folder, so the script's relative paths land
        // there.
        var (code, output) = Scripts.Run("import KScript.IO\n" + script, Path.Combine(folder, "io.kscript"));
        return (code, output, folder);
    }

    static (int Code, string Output) Result(string script)
    {
        var (code, output, _) = Run(script);
        return (code, output);
    }

    [Fact]
    public void WritesAndReadsText()
    {
        // The appended text starts with a newline, so reading back gives 'one\ntwo' and read_lines
        // counts 2. The last assert also shows that write_text created the notes subfolder.
        var (code, output, folder) = Run("@write_text('notes/a.txt', 'one')\n@append_text('notes/a.txt', '\ntwo')\necho \"{ @read_text('notes/a.txt') }|{ @read_lines('notes/a.txt')->count() }\"");
        Assert.Equal((0, "one\ntwo|2"), (code, output));
        Assert.Equal("one\ntwo", File.ReadAllText(Path.Combine(folder, "notes", "a.txt")));
    }

    [Fact]
    public void ListsCopiesMovesAndDeletes()
    {
        // After the copy and the move, a.txt and sub/c.txt are the only .txt files, so the
        // recursive listing counts 2. b.txt is gone because move took it, and deleting sub removes
        // the folder together with c.txt.
        var (code, output, folder) = Run("@write_text('a.txt', 'x')\n@copy('a.txt', 'b.txt')\n@move('b.txt', 'sub/c.txt')\necho \"{ @files('.', '*.txt', recursive)->count() } { @exists('b.txt') } { @is_file('sub/c.txt') } { @is_folder('sub') }\"\n@delete('sub')\necho \"{ @exists('sub') }\"");
        Assert.Equal((0, "2 false true true\nfalse"), (code, output));
        Assert.False(Directory.Exists(Path.Combine(folder, "sub")));
    }

    /// <summary>
    /// The JSON written from a map is read back and written again as YAML. The CSV rows come back
    /// with their header names as fields, so the first row's name is Joan and there are 2 rows.
    /// </summary>
    [Fact]
    public void JsonYamlAndCsvRoundTrip() =>
        Assert.Equal((0, "Ada 36 Ada|Joan 2"),
            Result("@write_json('p.json', { name: 'Ada', age: 36 })\n$p = @read_json('p.json')\n@write_yaml('p.yaml', $p)\n@write_csv('p.csv', [{ name: 'Joan', n: 1 }, { name: 'Ann', n: 2 }])\n$rows = @read_csv('p.csv')\necho \"{ $p.name } { $p.age } { @read_yaml('p.yaml').name }|{ $rows[0].name } { $rows->count() }\""));

    /// <summary>
    /// write_bytes takes base64 text, read_bytes prints the bytes as base64 again, and read_text
    /// shows the same file as text. The temp-file callback sees a size of 0, so the file it is
    /// given is empty.
    /// </summary>
    [Fact]
    public void BytesAtomicWritesAndTemporaryFolders() =>
        Assert.Equal((0, "aGk= hi Saved true 0"),
            Result("@write_bytes('b.bin', 'hi'->to_base64())\n@write_atomic('n.txt', 'Saved')\necho \"{ @read_bytes('b.bin') } { @read_text('b.bin') } { @read_text('n.txt') } { @with_temp_folder(fn(folder) => @exists($folder)) } { @with_temp_file(fn(file) => $file.size) }\""));

    /// <summary>
    /// write_text on a file value returns a value for that file, so its name, stem, extension, mime
    /// type and size (the 7 bytes of '[1,2,3]') are read straight from it.
    /// </summary>
    [Fact]
    public void FileValueHasFieldsAndMethods() =>
        Assert.Equal((0, "report.json report json application/json 7 true"),
            Result("$f = @file('report.json')->write_text('[1,2,3]')\necho \"{ $f.name } { $f.stem } { $f.extension } { $f.mime } { $f.size } { $f->read_json()->count() == 3 }\""));

    [Fact]
    public void MissingFileIsAScriptError()
    {
        // A missing file ends the script with exit code 3 and a message naming the full path
        // inside the script's folder. This holds whether the file is read as text or through a
        // file value's read_json.
        var (code, output, folder) = Run("@read_text('nope.txt')");
        Assert.Equal((3, $"There is no file at '{Path.Combine(folder, "nope.txt")}'."), (code, output));
        (code, output, folder) = Run("$f = @file('gone.json')\n$f->read_json()");
        Assert.Equal((3, $"There is no file at '{Path.Combine(folder, "gone.json")}'."), (code, output));
    }
}

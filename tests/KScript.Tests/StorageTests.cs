/*
 * Runs Storage-package scripts through the shared script runner with the XDG variables pointed
 * into one temporary home, so every app folder the scripts resolve, create or write lands under
 * that home. The static constructor sets those variables before any test runs. Each test uses its
 * own app name, so the folder it touches starts out absent.
 */
using Xunit;

namespace KScript.Tests;

public class StorageTests
{
    // The XDG folders point into a temporary home, so the app folders land there (the Linux layout).
    static readonly string Home = Directory.CreateTempSubdirectory("kscript-storage-").FullName;

    /// <summary>
    /// Field initialisers run before this body, so Home already exists when the variables are
    /// pointed into it.
    /// </summary>
    static StorageTests()
    {
        foreach (var (variable, folder) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data"), ("XDG_CACHE_HOME", "cache"), ("XDG_STATE_HOME", "state") })
            Environment.SetEnvironmentVariable(variable, Path.Combine(Home, folder));
    }

    /// <summary>
    /// Every script gets the Storage import prefixed and a path inside Home.
    /// </summary>
    static (int Code, string Output) Run(string script) => Scripts.Run("import KScript.Storage\n" + script, Path.Combine(Home, "storage.kscript"));

    [Fact]
    public void FoldersFollowThePlatformLayout()
    {
        // The two spaces in 'My  Notes' still yield the single hyphen of my-notes, and the name is
        // lowercased.
        var (code, output) = Run("$f = @app_folders(app: 'My  Notes')\necho \"{ $f.config }|{ $f.data }|{ $f.cache }|{ $f.state }|{ $f.logs }\"");
        Assert.Equal(0, code);
        // logs is the only folder nested in another one: state/my-notes/logs.
        Assert.Equal(string.Join("|", Path.Combine(Home, "config", "my-notes"), Path.Combine(Home, "data", "my-notes"), Path.Combine(Home, "cache", "my-notes"),
            Path.Combine(Home, "state", "my-notes"), Path.Combine(Home, "state", "my-notes", "logs")), output);
    }

    [Fact]
    public void FolderIsCreatedOnFirstWrite()
    {
        string folder = Path.Combine(Home, "data", "first-use");
        // Checked first, so the test shows that the write itself made the folder.
        Assert.False(Directory.Exists(folder));
        // exists() prints false before the write, and list gives the path relative to the app
        // folder, with forward slashes.
        var (code, output) = Run("$d = @storage(data, app: 'First Use')\necho \"{ $d->exists() }\"\n$d->write('notes/today.txt', 'Buy milk')\necho \"{ $d->read('notes/today.txt') } { $d->list('*.txt', recursive) }\"");
        Assert.Equal((0, "false\nBuy milk notes/today.txt"), (code, output.ReplaceLineEndings("\n")));
        Assert.True(File.Exists(Path.Combine(folder, "notes", "today.txt")));
    }

    [Fact]
    public void JsonRoundTripsAndMissingFileGivesDefault() =>
        Assert.Equal((0, "dark 14 none"), Run("$c = @storage(config, app: 'Json Trip')\n$c->write_json('settings.json', { theme: 'dark', size: 14 })\n$s = $c->read_json('settings.json')\necho \"{ $s.theme } { $s.size } { $c->read('missing.txt', default: 'none') }\""));

    [Fact]
    public void NameOutsideTheFolderIsRefused()
    {
        var (code, output) = Run("@storage(data, app: 'Escape')->write('../other/x.txt', 'no')");
        Assert.NotEqual(0, code);
        Assert.Contains("isn't inside the app's data folder", output);
    }

    [Fact]
    public void FolderMovedOntoItsParentKeepsItsFiles()
    {
        // Overwriting a with a/b would remove the folder that holds the source, so the move must
        // fail and note.txt must stay where it was.
        var (code, output) = Run("$d = @storage(data, app: 'Onto Parent')\n$d->write('a/b/note.txt', 'keep')\n$d->move('a/b', 'a', overwrite: true)");
        Assert.NotEqual(0, code);
        Assert.Contains("can't be moved onto a folder that contains it", output);
        Assert.True(File.Exists(Path.Combine(Home, "data", "onto-parent", "a", "b", "note.txt")));
    }

    [Fact]
    public void UnknownKindIsRefused()
    {
        var (code, output) = Run("@storage('music', app: 'Kinds')");
        Assert.NotEqual(0, code);
        Assert.Contains("music", output);
    }
}

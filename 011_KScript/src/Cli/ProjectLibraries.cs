/*
 * Records a library dependency under "libraries" in the project's kscript.json, creating that file
 * in the given root when no project config is found. Record validates the dependency and resolves
 * the file. It then holds an exclusive lock on .kscript/libraries.lock while RecordUnderLock
 * reads, checks and rewrites the JSON, so concurrent runs cannot interleave their edits. The new
 * text is written to a temporary file in the same folder, which then replaces the config or
 * becomes it. The file's detected encoding is kept, and on Unix so is its permission mode.
 */
using System.Text;
using System.Text.Json;
using KScript.Projects;

namespace KScript.Cli;

internal static class ProjectLibraries
{
    internal static void Record(string root, LibraryDependency dependency)
    {
        dependency.Validate();
        var file = ProjectConfig.Find(root) ?? Path.GetFullPath(Path.Combine(root, "kscript.json"));
        var projectRoot = Path.GetDirectoryName(file)!;
        LibCommand.CheckDestination(projectRoot, file);
        var lockFile = Path.Combine(projectRoot, ".kscript", "libraries.lock");
        LibCommand.CheckDestination(projectRoot, lockFile);
        Directory.CreateDirectory(Path.GetDirectoryName(lockFile)!);
        // The lock stream stays open until Record returns. Because it is opened with
        // FileShare.None, other callers fail to open it and retry.
        using var _ = Acquire(lockFile);
        RecordUnderLock(file, dependency);
    }

    private static FileStream Acquire(string lockFile)
    {
        var waited = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            // Retries every 20 ms for up to 10 seconds. After that, or if the lock file has
            // vanished, the IOException propagates to the caller.
            try { return new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (File.Exists(lockFile) && waited.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(20);
            }
        }
    }

    private static void RecordUnderLock(string file, LibraryDependency dependency)
    {
        var existing = File.Exists(file);
        Encoding encoding = new UTF8Encoding(false);
        var json = "{}" + Environment.NewLine;
        if (existing)
        {
            // Encoding detection honours a byte order mark, and CurrentEncoding is reused for
            // writing, so a file that starts with a BOM keeps it.
            using var reader = new StreamReader(file, encoding, true);
            json = reader.ReadToEnd();
            encoding = reader.CurrentEncoding;
        }
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
            if (LibraryDependency.ReadAll(document.RootElement).TryGetValue(dependency.Name, out var current))
            {
                // An identical existing entry is a no-op with no write. A different entry under
                // the same name is an error rather than an overwrite.
                if (current == dependency) return;
                throw new ProjectConfigException(
                    $"{file} already records '{current.Name}' from {current.Source} at {current.Commit}. Resolve the conflicting dependency before adding '{dependency.Name}'.");
            }
        }
        catch (JsonException error) { throw new ProjectConfigException(file + ": invalid JSON: " + error.Message); }
        var payload = "{ \"source\": " + JsonConfigEdit.Quote(dependency.Source) +
                      ", \"commit\": " + JsonConfigEdit.Quote(dependency.Commit) + " }";
        json = JsonConfigEdit.SetProperty(json, new[] { "libraries", dependency.Name }, payload);
        // The finally block deletes this path. After a successful replace or move the temporary
        // file no longer exists, and File.Delete ignores a missing file.
        var temporary = Path.Combine(Path.GetDirectoryName(file)!, ".kscript-libraries-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write
            };
            if (existing && !OperatingSystem.IsWindows()) options.UnixCreateMode = File.GetUnixFileMode(file);
            using (var stream = new FileStream(temporary, options))
            using (var writer = new StreamWriter(stream, encoding))
                writer.Write(json);
            // The mode is set again explicitly because a create mode can be narrowed by the
            // process umask.
            if (!OperatingSystem.IsWindows() && options.UnixCreateMode is { } mode) File.SetUnixFileMode(temporary, mode);
            if (existing) File.Replace(temporary, file, null);
            else File.Move(temporary, file);
        }
        finally { File.Delete(temporary); }
    }
}

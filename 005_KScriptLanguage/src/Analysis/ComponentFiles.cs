namespace KScript.Language.Analysis
{
    using KScript.Projects;
    using KScript.Syntax.Markup;

    /// <summary>The component sources of the enclosing project, if any: the same directory the runtime search uses. That is the configured <c>components</c> path when it exists, and otherwise the nearest <c>_components</c> folder found searching upwards.</summary>
    internal static class ComponentFiles
    {
        /// <summary>The folder the runtime would search, or null when there is none. Directories are walked upwards, nearest first, and the walk stops at the first <c>kscript.json</c>. A configured <c>components</c> path is used when it exists. Otherwise the nearest <c>_components</c> folder seen so far is used, and that folder is also used when the manifest cannot be read.</summary>
        internal static string? Folder(string? path, IFileSystem files)
        {
            if (path is null) return null;

            string? folder = null;
            // The walk starts at the file's own directory and climbs until GetDirectoryName
            // returns null at the root.
            for (string? directory = Path.GetDirectoryName(Path.GetFullPath(path)); directory is not null; directory = Path.GetDirectoryName(directory))
            {
                string folderIn = Path.Combine(directory, "_components");
                // Only the first hit is kept, so the nearest _components wins and any farther one
                // is ignored.
                if (folder is null && files.DirectoryExists(folderIn))
                    folder = folderIn;

                string manifest = Path.Combine(directory, "kscript.json");
                // The first manifest found ends the walk, whether or not its components path
                // exists or it can be parsed.
                if (files.ReadText(manifest) is { } text)
                {
                    try
                    {
                        var project = ProjectConfig.Parse(text, manifest);
                        string configured = Path.GetFullPath(Path.Combine(project.SiteRoot, project.PathFor("components")));
                        // The configured path is resolved against the site root; when it is
                        // missing, the fallback is a _components folder at or below this
                        // manifest's directory.
                        return files.DirectoryExists(configured) ? configured : folder;
                    }
                    catch (ProjectConfigException)
                    {
                        return folder;
                    }
                }
            }

            // No manifest up to the root, so only the nearest _components folder, or null, is
            // left.
            return folder;
        }

        /// <summary>The files of the folder that hold components, once per tag: each tag is resolved to its file the same way the runtime finds components.</summary>
        internal static IEnumerable<string> List(string dir, IFileSystem files) =>
            ComponentScript.Extensions.SelectMany(ext => files.ListFiles(dir, "*" + ext))
                .Select(ComponentScript.Tag)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(tag => ComponentScript.FindFile(dir, tag, files.FileExists, files.ReadText))
                .Where(path => path is not null)!;
    }
}

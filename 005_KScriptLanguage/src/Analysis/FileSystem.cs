namespace KScript.Language.Analysis {
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>Abstraction over the file system so `use` directive logic is testable.</summary>
    public interface IFileSystem {
        bool FileExists(string path);
        bool DirectoryExists(string path);
        /// <summary>
        /// The implementations here return null for a missing or unreadable file, and callers such
        /// as EmittedEvents.Find skip a null.
        /// </summary>
        string ReadText(string path);
        /// <summary>Files in <paramref name="directory"/> matching a glob pattern (no recursion).
        /// Returns full paths; returns empty if the directory doesn't exist or can't be read.</summary>
        IEnumerable<string> ListFiles(string directory, string pattern);

        /// <summary>Immediate subdirectory paths of <paramref name="directory"/>.
        /// The default returns nothing rather than throwing: a file system that cannot list
        /// directories simply contributes none.</summary>
        IEnumerable<string> ListDirectories(string directory) => Array.Empty<string>();

        /// <summary>Read a file the directive resolver is about to scan for use-imports.</summary>
        string ReadToScan(string path) => ReadText(path);

        // Both default to nothing, so adopting them costs a file system nothing.

        void Scanned(string path, string name, bool found) { }

        /// <summary>`path` is open in the editor — its buffer decides it now.</summary>
        void Used(string path, string text) { }
    }

    /// <summary>Real file system implementation.</summary>
    public sealed class DiskFileSystem : IFileSystem {
        public static readonly DiskFileSystem Instance = new DiskFileSystem();
        /// <summary>
        /// A null or empty path answers false without touching the disk.
        /// </summary>
        public bool FileExists(string path) => !string.IsNullOrEmpty(path) && File.Exists(path);
        public bool DirectoryExists(string path) => !string.IsNullOrEmpty(path) && Directory.Exists(path);
        public string ReadText(string path) {
            // A file removed between the check and the read throws an IOException, which also
            // yields null.
            try { return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
        }
        public IEnumerable<string> ListFiles(string directory, string pattern) {
            // The pattern is matched by Directory.GetFiles in the top directory only.
            try { return Directory.Exists(directory) ? Directory.GetFiles(directory, pattern) : Array.Empty<string>(); }
            catch (IOException) { return Array.Empty<string>(); } catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
        }
        public IEnumerable<string> ListDirectories(string directory) {
            try { return Directory.Exists(directory) ? Directory.GetDirectories(directory) : Array.Empty<string>(); }
            catch (IOException) { return Array.Empty<string>(); } catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
        }
    }

    /// <summary>Serves package files from the catalog it belongs to, before the inner file
    /// system sees the path. Per-catalog rather than one shared: a shared registry answers
    /// whichever catalog asked last; this answers inside the catalog that asked.</summary>
    internal sealed class PackageSourceFiles : IFileSystem {
        private readonly IFileSystem inner;
        private readonly KScript.Language.Catalog.LanguageCatalog catalog;
        public PackageSourceFiles(IFileSystem inner, KScript.Language.Catalog.LanguageCatalog catalog) { this.inner = inner; this.catalog = catalog; }

        public static IFileSystem Over(IFileSystem files, KScript.Language.Catalog.LanguageCatalog catalog)
            => files is PackageSourceFiles ? files : new PackageSourceFiles(files, catalog);

        /// <summary>
        /// A package source at a path wins over any disk file at the same path.
        /// </summary>
        public bool FileExists(string path) => catalog.SourceAt(path) != null || inner.FileExists(path);
        /// <summary>
        /// Directories and listings come only from the inner system, so package files never appear
        /// in a listing.
        /// </summary>
        public bool DirectoryExists(string path) => inner.DirectoryExists(path);
        public string ReadText(string path) => catalog.SourceAt(path)?.Text ?? inner.ReadText(path);
        public IEnumerable<string> ListFiles(string directory, string pattern) => inner.ListFiles(directory, pattern);
        public IEnumerable<string> ListDirectories(string directory) => inner.ListDirectories(directory);

        /// <summary>
        /// Falls through to the inner ReadToScan, not ReadText, so an inner override still applies
        /// to non-package paths.
        /// </summary>
        public string ReadToScan(string path) => catalog.SourceAt(path)?.Text ?? inner.ReadToScan(path);
        /// <summary>
        /// Notifications are forwarded, so the wrapper leaves the inner system's bookkeeping as it
        /// was.
        /// </summary>
        public void Scanned(string path, string name, bool found) => inner.Scanned(path, name, found);
        public void Used(string path, string text) => inner.Used(path, text);
    }

    /// <summary>No-op file system (lone editing with no project loaded).</summary>
    public sealed class EmptyFileSystem : IFileSystem {
        public static readonly EmptyFileSystem Instance = new EmptyFileSystem();
        /// <summary>
        /// ListDirectories, ReadToScan and the notifications keep their defaults: nothing, null and
        /// no-op.
        /// </summary>
        public bool FileExists(string path) => false;
        public bool DirectoryExists(string path) => false;
        public string ReadText(string path) => null;
        public IEnumerable<string> ListFiles(string directory, string pattern) => Array.Empty<string>();
    }
}

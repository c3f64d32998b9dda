using System.IO.Compression;

namespace KScript.Updates;

/// <summary>
/// The versions kept on this computer, one per folder under a shared versions folder. What's on
/// disk is the truth: nothing tracks it separately, so a version is known once its binary is there,
/// and goes away with it, which is how remove and a failed download clean up. The folder each
/// version's binary sits in has the same companions a release extracts beside it, so a folder can
/// stand on its own.
/// </summary>
internal sealed class VersionStore(string folder, bool windows)
{
    /// <summary>Which version runs kscript anywhere on this computer without one chosen: a one-line file at the versions folder's top, named default.</summary>
    public const string DefaultFile = "default";

    public string Folder { get; } = folder;
    public bool Windows { get; } = windows;

    /// <summary>
    /// The versions folder for a binary: the one it already sits in at .../versions/{version}/{binary},
    /// one beside a flat copy at .../bin/{binary}, and anywhere else one in the binary's own folder.
    /// </summary>
    public static string FolderFor(string binary)
    {
        // GetFullPath resolves a relative path first. /x/versions/0.50.0/kscript and
        // /x/bin/kscript both give /x/versions; /x/kscript gives /x/versions too.
        var directory = Path.GetDirectoryName(Path.GetFullPath(binary))!;
        var parent = Path.GetDirectoryName(directory);
        if (parent != null && Path.GetFileName(parent) == "versions") return parent;
        if (parent != null && Path.GetFileName(directory) == "bin") return Path.Combine(parent, "versions");

        return Path.Combine(directory, "versions");
    }

    public string FolderOf(string version) => Path.Combine(Folder, version);

    public string Binary(string version) => Path.Combine(FolderOf(version), Windows ? "kscript.exe" : "kscript");

    /// <summary>Kept with its binary, since that's what runs and what existing is for; a folder part-way through an install doesn't count.</summary>
    public bool Has(string version) => File.Exists(Binary(version));

    public List<string> Installed()
        => !Directory.Exists(Folder) ? [] : Directory.EnumerateDirectories(Folder).Select(Path.GetFileName).Where(name => KScriptVersions.IsExact(name!) && Has(name!)).OrderByDescending(KScriptVersions.Order!).ToList()!;

    /// <summary>The version kscript runs without one chosen, on any project, or null while this computer has no choice of its own. What `version use` records.</summary>
    public string? Default
    {
        get
        {
            var file = Path.Combine(Folder, DefaultFile);
            if (!File.Exists(file)) return null;

            // A series, latest or unreadable text in the file reads as no default.
            var version = KScriptVersions.Normalize(File.ReadAllText(file));
            return KScriptVersions.IsExact(version) ? version : null;
        }
        set
        {
            var file = Path.Combine(Folder, DefaultFile);
            if (value == null)
            {
                if (File.Exists(file)) File.Delete(file);
                return;
            }

            Directory.CreateDirectory(Folder);
            File.WriteAllText(file, value + "\n");
        }
    }

    /// <summary>
    /// Downloads a release's archive, extracts the binary with its libraries into a folder of its
    /// own, checks the binary starts, and only then puts the folder under its name: a download that
    /// fails leaves nothing behind, and a name only ever holds a whole version.
    /// </summary>
    public async Task<string> InstallAsync(Releases releases, Release release, string rid, Func<string, string?> runVersion, Action<string>? say)
    {
        var version = release.Version;
        // A version already kept returns its binary without downloading.
        if (Has(version)) return Binary(version);

        var asset = SelfUpdater.AssetName(rid);
        var archive = await releases.DownloadAsync(release, asset, say);

        Directory.CreateDirectory(Folder);
        // Made inside the versions folder so Directory.Move stays on the same volume. Its name
        // isn't an exact version, so Installed() never lists it.
        var construction = Path.Combine(Folder, $".install-{Guid.NewGuid():N}");
        Directory.CreateDirectory(construction);
        try
        {
            var binary = Path.Combine(construction, Windows ? "kscript.exe" : "kscript");
            using (var stream = new MemoryStream(archive)) SelfUpdater.ExtractBinary(stream, asset, binary);
            // Windows describes the target binary, while the chmod depends on the host; it gives
            // mode 755.
            if (!Windows && !OperatingSystem.IsWindows()) File.SetUnixFileMode(binary, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            using (var stream = new MemoryStream(archive)) SelfUpdater.ExtractCompanions(stream, asset, construction);

            // A null from runVersion means the binary didn't start; the finally block removes the
            // folder.
            if (runVersion(binary) == null) throw new ReleaseException($"KScript {version} was downloaded, but it didn't start on this computer, so it wasn't kept.");

            var destination = FolderOf(version);
            // Has was false above, so any folder here lacks its binary and is a leftover that can
            // be replaced.
            if (Directory.Exists(destination)) Directory.Delete(destination, recursive: true);
            Directory.Move(construction, destination);

            return Binary(version);
        }
        finally
        {
            // After a successful Move the construction folder no longer exists, so this deletes
            // only on failure.
            if (Directory.Exists(construction)) Directory.Delete(construction, recursive: true);
        }
    }

    /// <summary>
    /// Throws if the folder is missing; callers check Has first.
    /// </summary>
    public void Remove(string version) => Directory.Delete(FolderOf(version), recursive: true);
}

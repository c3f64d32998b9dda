/*
 * Installs KScript libraries from GitHub into a project's library folder and prints the import
 * line for each one. A request is parsed into a Source made of owner, repository, optional ref and
 * folder. A tree URL whose branch may contain slashes can have several readings, and Add tries
 * each of them. Add first reuses pins already in kscript.json, then folders installed earlier, and
 * only then searches publishers or downloads. Install fetches a commit's zip, following a catalog
 * submodule when there is one, and extracts the chosen folder into a staging directory. It writes
 * a receipt there and moves the stage into place; Existing later reads that receipt to recognise
 * an install it made and to refuse any folder it did not make.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax.Markup;

namespace KScript.Cli;

public static partial class LibCommand
{
    /// <summary>
    /// Install writes this file into every library folder, and Existing depends on it to recognise
    /// that folder. Extract refuses any archive entry whose top-level name equals it, ignoring
    /// case, so a library cannot ship a receipt of its own.
    /// </summary>
    const string Receipt = ".kscript-lib.json";
    /// <summary>
    /// A 64 MiB cap, applied both to the total bytes extracted for one library and to a single
    /// manifest before it is read.
    /// </summary>
    const long SizeLimit = 64L * 1024 * 1024;
    const string Usage = "Usage: kscript lib add <library | owner/repo@library | owner/repo | GitHub URL> or kscript lib restore";

    /// <summary>
    /// Forwards to the fuller overload with the current working folder and a handler that does not
    /// follow redirects. Any redirect from a GitHub endpoint therefore comes back as a non-success
    /// response instead of being followed.
    /// </summary>
    public static int Run(string[] args, TextWriter output, TextWriter error)
        => Run(args, output, error, WorkingFolder.Current,
               new HttpClientHandler { AllowAutoRedirect = false });

    /// <summary>
    /// Accepts only a bare owner/repo or a GitHub URL without a tree part. For example,
    /// "Acme/Tools.git" gives "acme/tools", while ".../acme/tools/tree/main" fails because its Ref
    /// is set.
    /// </summary>
    internal static bool TryParseRepository(string input, out string repository)
    {
        repository = null;
        if (!Source.TryParseDirect(input, out var source) || source.Ref != null)
            return false;
        repository = source.Repository;
        return true;
    }

    /// <summary>
    /// Ref is the branch, tag or commit taken from a /tree/ URL, or null when none was given.
    /// Folder is the path below that ref, and "" stands for the whole repository.
    /// </summary>
    sealed record Source(string Owner, string Repo, string Ref, string Folder)
    {
        internal string Repository => Owner + "/" + Repo;
        /// <summary>
        /// Only TryParse's "name" and "owner/repo@name" forms produce this state, because
        /// TryParseDirect sets a folder only after a ref.
        /// </summary>
        internal bool Named => Ref == null && Folder.Length > 0;
        /// <summary>
        /// The URL alone cannot tell a branch "release/v2" apart from a folder "v2". For example,
        /// tree/release/v2/libs parses as Ref "release" with Folder "v2/libs", which marks the
        /// source as ambiguous.
        /// </summary>
        internal bool Ambiguous => Folder.Length > 0 && Ref != null && !Ref.Contains('/');
        /// <summary>
        /// True only for exactly one segment below "libraries". "libraries/json" passes, while
        /// "libraries/json/src" fails because its last slash comes later.
        /// </summary>
        internal bool CatalogEntry => Folder.StartsWith("libraries/", StringComparison.Ordinal)
                                      && Folder.LastIndexOf('/') == "libraries".Length;
        internal string RootPackageName { get; init; }
        /// <summary>
        /// The name of the install folder: RootPackageName when set, else the last folder segment,
        /// else the repository name.
        /// </summary>
        internal string Name => RootPackageName
            ?? (Folder.Length > 0 ? Folder.Split('/')[^1] : Repo);
        internal bool CanInstall => Folder.Length > 0 || RootPackageName != null || IsLibraryName(Repo);

        internal string Url
        {
            get
            {
                var url = "https://github.com/" + Repository;
                if (Ref == null && !Named)
                    return url;
                var tree = url + "/tree/" + Uri.EscapeDataString(Ref ?? "HEAD");
                return Folder.Length == 0 ? tree : tree + "/" + string.Join('/', Folder.Split('/').Select(Uri.EscapeDataString));
            }
        }

        /// <summary>
        /// Moves the first folder segment onto the ref. For example, Ref "release" with Folder
        /// "v2/libs" becomes Ref "release/v2" with Folder "libs", and the next call leaves Folder
        /// "".
        /// </summary>
        internal Source LongerRef()
        {
            var split = Folder.IndexOf('/');
            return this with
            {
                Ref = Ref + "/" + (split < 0 ? Folder : Folder[..split]),
                Folder = split < 0 ? "" : Folder[(split + 1)..]
            };
        }

        /// <summary>
        /// Yields the literal reading first. For an ambiguous source it then yields each longer-ref
        /// reading that CanInstall accepts, from the shortest ref to the longest, and Add tries
        /// them in that order.
        /// </summary>
        internal IEnumerable<Source> Interpretations()
        {
            yield return this;
            if (!Ambiguous)
                yield break;
            var candidate = this;
            while (candidate.Folder.Length > 0)
            {
                candidate = candidate.LongerRef();
                if (candidate.CanInstall)
                    yield return candidate;
            }
        }

        /// <summary>
        /// Rebuilds a Source from a kscript.json entry. It needs a 40-hex commit and a source
        /// string that already equals its own canonical Url. A root repository may be pinned under
        /// a different library name, which becomes RootPackageName. Any other entry throws.
        /// </summary>
        internal static Source FromDependency(LibraryDependency dependency)
        {
            if (IsCommit(dependency.Commit)
                && TryParseDirect(dependency.Source, out var source) && source.Url == dependency.Source)
            {
                if (source.Name == dependency.Name && source.CanInstall)
                    return source;
                if (source.IsRoot && IsLibraryName(dependency.Name))
                    return source with { RootPackageName = dependency.Name };
            }
            throw new ProjectConfigException("Invalid dependency '" + dependency.Name +
                "' in kscript.json. Use its canonical GitHub source URL, matching library name, and full commit SHA.");
        }

        internal bool IsRoot => Ref == null && Folder.Length == 0;

        /// <summary>
        /// Maps a receipt's saved URL to a Source, or returns null. The URL must be canonical and
        /// its repository must pass eligible. It must also be either the repository root, which
        /// then takes the given name, or the HEAD catalog folder for exactly this name.
        /// </summary>
        internal static Source Published(string url, string name, Func<string, bool> eligible)
        {
            return TryParseDirect(url, out var source) && source.Url == url && eligible(source.Repository)
                ? source.IsRoot ? source with { RootPackageName = name }
                : source.Ref == "HEAD" && source.Folder == "libraries/" + name ? source
                : null : null;
        }

        /// <summary>
        /// Direct forms come first, and an uninstallable direct parse fails outright instead of
        /// falling back. Otherwise "name" or "owner/repo@name" becomes Folder "libraries/name" with
        /// no ref. For example, "acme/tools@json" gives acme/tools with Folder libraries/json, and
        /// a bare name uses a fixed default repository.
        /// </summary>
        internal static bool TryParse(string input, out Source source)
        {
            if (TryParseDirect(input, out source))
                return source.CanInstall;
            if (string.IsNullOrEmpty(input) || input.Contains("://"))
                return false;
            var split = input.IndexOf('@');
            var bareName = split < 0 ? input : input[(split + 1)..];
            if (!IsLibraryName(bareName))
                return false;
            var repository = split < 0 ? "jallenix/kscript" : input[..split];
            // The trailing-slash check is needed because TryParseDirect trims trailing slashes and
            // would otherwise accept "acme/tools/@json". The repository part may not carry a ref
            // either.
            if (repository.EndsWith('/') || !TryParseDirect(repository, out var parsed) || parsed.Ref != null)
                return false;
            source = parsed with { Folder = "libraries/" + bareName };
            return true;
        }
        internal static bool TryParseDirect(string input, out Source source)
        {
            source = null;
            if (string.IsNullOrEmpty(input) || input.Contains('#') || input.Contains('?'))
                return false;
            var url = input.StartsWith("https://github.com/", StringComparison.OrdinalIgnoreCase);
            var parts = (url ? input["https://github.com/".Length..] : input).TrimEnd('/').Split('/');
            // Exactly two parts pass. Otherwise the input must be a URL with at least four parts
            // whose third part is "tree". A bare "a/b/c" and a URL ".../a/b/blob/x" both fail.
            if (parts.Length < 2 || parts.Length != 2 && (!url || parts.Length < 4 || parts[2] != "tree"))
                return false;
            var owner = parts[0].ToLowerInvariant();
            var repository = parts[1].ToLowerInvariant();
            if (repository.EndsWith(".git", StringComparison.Ordinal))
                repository = repository[..^4];
            if (!Regex.IsMatch(owner, "\\A[a-z0-9][a-z0-9-]*\\z") || !IsRepositorySlug(repository))
                return false;
            string requested = null;
            if (parts.Length > 2)
            {
                // The ref is a single URL segment, unescaped, so "%2F" is the only way to put a
                // slash in it. A ref with a slash is never Ambiguous.
                requested = Uri.UnescapeDataString(parts[3]);
                if (!requested.Split('/').All(LibraryDependency.IsSafePathComponent))
                    return false;
            }
            var folderParts = parts.Skip(4).Select(Uri.UnescapeDataString).ToArray();
            // The final folder segment cannot start with '.', so ".../tree/main/.github" is
            // rejected and an install folder name never begins with a dot.
            if (!folderParts.All(LibraryDependency.IsSafePathComponent) || folderParts.LastOrDefault()?.StartsWith('.') == true)
                return false;
            source = new Source(owner, repository, requested, string.Join('/', folderParts));
            return true;
        }
    }

    /// <summary>
    /// Must start with an ASCII letter or digit, followed only by letters, digits, '.', '_' or '-',
    /// and must also pass IsSafePathComponent.
    /// </summary>
    static bool IsLibraryName(string name)
        => Regex.IsMatch(name, "\\A[A-Za-z0-9][A-Za-z0-9._-]*\\z")
           && LibraryDependency.IsSafePathComponent(name);

    /// <summary>
    /// A slug may not end in '.' and may not be ".git". ArchivePath also uses this check to
    /// validate the top folder of a zip.
    /// </summary>
    static bool IsRepositorySlug(string name)
        => Regex.IsMatch(name, "\\A[a-zA-Z0-9._-]+\\z")
           && !name.EndsWith('.') && !name.Equals(".git", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks every segment from root to destination. A destination outside root yields ".."
    /// segments, and these must pass IsSafePathComponent like any other segment. Any existing
    /// prefix that is a symbolic link throws, so writes cannot be sent elsewhere through a link.
    /// Equal paths return at once.
    /// </summary>
    internal static void CheckDestination(string root, string destination)
    {
        if (Path.GetRelativePath(root, destination) == ".")
            return;
        var parent = root;
        foreach (var item in Path.GetRelativePath(root, destination).Split(Path.DirectorySeparatorChar))
        {
            if (!LibraryDependency.IsSafePathComponent(item))
                throw new IOException("Choose a library folder inside the project.");
            parent = Path.Combine(parent, item);
            if (new DirectoryInfo(parent).LinkTarget != null)
                throw new IOException("The library path includes a symbolic link: " + parent);
        }
    }

    /// <summary>
    /// The repository and commit that a catalog submodule points to.
    /// </summary>
    sealed record Submodule(string Repository, string Commit);

    /// <summary>
    /// Thrown only when the contents API returns 404 for a catalog folder. LocateLibrary catches
    /// exactly this type and falls back to the root layout, while other errors still propagate.
    /// </summary>
    sealed class MissingCatalogEntry : IOException
    {
        public MissingCatalogEntry(Source source, Exception cause)
            : base("Folder " + source.Folder + "/ was not found in " + source.Repository + ".", cause) { }
    }

    /// <summary>
    /// bareName means the user typed only a library name. A pin whose name matches but whose source
    /// does not is skipped, and the next reading is tried. Only when no pin matches does the search
    /// move on to installed folders and then to the network.
    /// </summary>
    static async Task<LibraryDependency> Add(HttpClient client, Source source, bool bareName,
                                             ProjectConfig project, string libraryFolder, TextWriter output)
    {
        var candidates = source.Interpretations().ToArray();
        foreach (var candidate in candidates)
        {
            if (project.Libraries.TryGetValue(candidate.Name, out var definition))
            {
                var pinned = Source.FromDependency(definition);
                // A pin is reused when the request was a bare name, when the URLs are equal, or
                // when a named request meets a root pin of the same repository. It is also reused
                // when the root's own kscript.json points at the pinned catalog folder.
                if (bareName || pinned.Url == candidate.Url
                        || source.Named && pinned.IsRoot && pinned.Repository == source.Repository
                        || await RootReferencesPin(client, candidate, pinned, definition.Commit))
                {
                    // Setting RootPackageName makes Install insist that the manifest declares this
                    // name.
                    if (!bareName && source.Named && pinned.IsRoot)
                        pinned = pinned with { RootPackageName = candidate.Name };
                    return await Install(client, pinned, definition.Commit, libraryFolder,
                                         project.SiteRoot, output, pinned.Url, requireCommit: true);
                }
                definition = null;
            }
        }
        if (source.Named && !LibraryRepositories.Contains(project.Directory, source.Repository))
            throw new ProjectConfigException("Library repository " + source.Repository +
                " is not registered for this project. Run kscript repo add " + source.Repository + " first.");
        // When every reading's name is already held by a pin that did not match, no folder name is
        // left to install under.
        if (candidates.All(c => project.Libraries.ContainsKey(c.Name)))
            throw Conflict(source.Name);

        // Readings can share a folder name. Ref "a" with Folder "b/c" and Ref "a/b" with Folder
        // "c" are both named "c", so each destination is checked once against all of them.
        foreach (var group in candidates.GroupBy(c => c.Name))
        {
            if (project.Libraries.ContainsKey(group.Key))
                continue;
            var destination = Path.Combine(libraryFolder, group.Key);
            // While probing an ambiguous source, a link at the destination is skipped instead of
            // failing inside CheckDestination.
            if (source.Ambiguous && new DirectoryInfo(destination).LinkTarget != null)
                continue;
            CheckDestination(libraryFolder, destination);
            // published lets a receipt whose URL matches none of the candidates still count when
            // it records the root or catalog form of this library. For a bare name any registered
            // repository qualifies; otherwise only the requested repository does.
            var installed = Existing(group, null, destination, project.SiteRoot, output, probe: source.Ambiguous,
                                     published: source.Named ? url => Source.Published(url, source.Name,
                                         repo => bareName ? LibraryRepositories.Contains(project.Directory, repo)
                                                          : repo == source.Repository) : null);
            if (installed != null)
                return installed;
        }
        if (bareName)
        {
            // Nothing is pinned or installed, so the one publisher match decides both the source
            // and the commit that gets pinned.
            var found = await FindPublisherLibrary(client, source.Name, project.Directory);
            return await Install(client, found.Root, found.Commit, libraryFolder,
                                 project.SiteRoot, output, found.Root.Url, requireCommit: true);
        }
        return await Download(client, source, project, libraryFolder, output);
    }

    /// <summary>
    /// Asks the GitHub commits API about Ref, or HEAD when there is none. It accepts the answer
    /// only if "sha" is a 40-character lowercase hex string.
    /// </summary>
    static async Task<string> ResolveCommit(HttpClient client, Source source)
    {
        var requestUrl = "https://api.github.com/repos/" + source.Repository + "/commits/" +
                         Uri.EscapeDataString(source.Ref ?? "HEAD");
        using var json = JsonDocument.Parse(await client.GetByteArrayAsync(requestUrl));
        if (json.RootElement.ValueKind != JsonValueKind.Object ||
            !json.RootElement.TryGetProperty("sha", out var shaElement) ||
            shaElement.ValueKind != JsonValueKind.String || !IsCommit(shaElement.GetString()))
        {
            throw new InvalidDataException("GitHub did not return a commit SHA.");
        }
        return shaElement.GetString();
    }

    static IOException Conflict(string name) =>
        new("A dependency named '" + name + "' already exists in kscript.json with a different source.");

    /// <summary>
    /// requested is stored in the receipt only when it differs from the canonical Url.
    /// requireCommit makes an earlier install count only if it sits at this exact commit.
    /// </summary>
    static async Task<LibraryDependency> Install(HttpClient client, Source source, string commit,
                                                 string libraryFolder, string site, TextWriter output,
                                                 string requested, bool requireCommit)
    {
        var destination = Path.Combine(libraryFolder, source.Name);
        CheckDestination(libraryFolder, destination);
        // An install that matches returns here, before any network request.
        if (Existing([source], requireCommit ? commit : null, destination, site, output) is { } existing)
            return existing;

        // A catalog entry may be a submodule rather than a plain folder.
        // When it is, fetch the commit the submodule actually records.
        var submodule = source.CatalogEntry
            ? await ResolveSubmodule(client, source, commit) : null;
        // The archive comes from the submodule's repository and commit when present. The receipt
        // and the returned dependency still record the host repository's commit.
        var archiveRepo = submodule?.Repository ?? source.Repository;
        var archiveCommit = submodule?.Commit ?? commit;
        using var archiveStream = new MemoryStream(
            await client.GetByteArrayAsync("https://codeload.github.com/" + archiveRepo + "/zip/" + archiveCommit));
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read);
        var folder = source.Folder;
        // A submodule's files sit at its own root. When the archive has
        // no such folder path, take the whole submodule.
        if (submodule != null && !archive.Entries.Any(e => ArchivePath(e).StartsWith(folder + "/", StringComparison.Ordinal)))
            folder = "";
        var parent = Path.GetDirectoryName(destination);
        Directory.CreateDirectory(parent);
        // The stage sits beside the destination, so Directory.Move is a rename on the same volume.
        // A GUID name keeps separate installs into one folder from colliding.
        var stage = Path.Combine(parent, ".kscript-install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            // When the manifest names a package folder, extraction moves there, and that folder's
            // own manifest becomes mandatory. For example, folder "" with a root kscript.json
            // naming "pkg" switches to "pkg" and reads pkg/kscript.json.
            var manifest = ArchiveManifest(archive, folder, out var rootManifestName);
            if (rootManifestName != null)
            {
                folder = folder.Length == 0 ? rootManifestName : folder + "/" + rootManifestName;
                manifest = ArchiveManifest(archive, folder, out _) ?? throw new InvalidDataException(
                    folder + "/kscript.json must declare the package entry and version.");
            }
            var scripts = Extract(archive, folder, archiveRepo, stage);
            // A root repository can only be installed under a name its own manifest declares.
            if (source.RootPackageName != null && manifest?.Name != source.RootPackageName)
                throw new InvalidDataException(
                    $"The manifest in {source.Repository} must declare the library name '" + source.RootPackageName + "'.");
            var entry = EntryFor(stage, scripts, manifest);
            // Existing depends on these fields: source must equal a candidate Url, commit must be
            // 40 hex characters, and entry must be a safe relative path to an existing file.
            var receipt = new JsonObject { ["source"] = source.Url, ["commit"] = commit, ["entry"] = entry };
            if (manifest != null)
            {
                receipt["name"] = manifest.Name;
                receipt["version"] = manifest.Version;
                receipt["packages"] = new JsonArray(manifest.Packages.Select(p => (JsonNode)p).ToArray());
            }
            if (submodule != null)
                receipt["submodule"] = new JsonObject { ["repository"] = archiveRepo, ["commit"] = archiveCommit };
            if (requested != source.Url)
                receipt["requested"] = requested;
            File.WriteAllText(Path.Combine(stage, Receipt), receipt.ToJsonString() + "\n");
            try
            {
                // The move only succeeds if the destination is absent. The catch handles another
                // process that finished the same install first.
                Directory.Move(stage, destination);
            }
            catch (IOException) when (Directory.Exists(destination))
            {
                // This exact library may already be installed. Any other
                // folder state still fails rather than being overwritten.
                if (Existing([source], requireCommit ? commit : null, destination, site, output)
                        is { } preExisting)
                    return preExisting;
                throw;
            }
            // The report shows the commit the files came from, which is the submodule's when
            // present. The dependency keeps the host commit, so restore fetches the same catalog
            // state.
            Report(output, "Installed", archiveCommit, site, destination, entry, manifest?.Version);
            return new LibraryDependency(source.Name, source.Url, commit);
        }
        catch (ProjectConfigException failure)
        {
            // Manifest parse errors from ProjectConfigException are rethrown as archive data
            // errors that include the original message.
            throw new InvalidDataException("Invalid library manifest: " + failure.Message, failure);
        }
        finally
        {
            // After a successful move the stage no longer exists, so this deletes only leftovers
            // from a failed install.
            if (Directory.Exists(stage))
                Directory.Delete(stage, recursive: true);
        }
    }

    /// <summary>
    /// Exactly 40 lowercase hex characters, so an uppercase SHA is rejected.
    /// </summary>
    static bool IsCommit(string value) => value != null && Regex.IsMatch(value, "\\A[0-9a-f]{40}\\z");

    /// <summary>
    /// Queries the contents API for libraries/&lt;Name&gt; at the given commit. An array is a plain
    /// directory, which returns null. A single object must be a submodule or file entry with a SHA
    /// and a submodule URL. SSH forms and "../" relative URLs are turned into https GitHub URLs.
    /// </summary>
    static async Task<Submodule> ResolveSubmodule(HttpClient client, Source source, string commit)
    {
        var folderApi = "https://api.github.com/repos/" + source.Repository + "/contents/libraries/" +
                        Uri.EscapeDataString(source.Name) + "?ref=" + commit;
        byte[] json;
        try
        {
            json = await client.GetByteArrayAsync(folderApi);
        }
        catch (HttpRequestException cause) when (cause.StatusCode == HttpStatusCode.NotFound)
        {
            throw new MissingCatalogEntry(source, cause);
        }
        using var listing = JsonDocument.Parse(json);
        // The contents API returns an array when it lists an ordinary directory, so this is not a
        // submodule.
        if (listing.RootElement.ValueKind == JsonValueKind.Array)
            return null;
        static string Field(JsonElement e, string key) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
        var entrySha = Field(listing.RootElement, "sha");
        var rawUrl = Field(listing.RootElement, "submodule_git_url");
        var type = Field(listing.RootElement, "type");
        if ((type != "submodule" && type != "file") || !IsCommit(entrySha) || string.IsNullOrEmpty(rawUrl))
            throw new InvalidDataException(source.Folder + " must be a source directory or a Git submodule pinned to a commit.");
        // GitHub reports relative submodule URLs as they appear in
        // .gitmodules ("../Name.git"), to be resolved against the host
        // repository's own URL. Anything else must be an explicit URL.
        if (rawUrl.StartsWith("git@github.com:", StringComparison.OrdinalIgnoreCase))
            rawUrl = "https://github.com/" + rawUrl["git@github.com:".Length..];
        else if (rawUrl.StartsWith("ssh://git@github.com/", StringComparison.OrdinalIgnoreCase))
            rawUrl = "https://github.com/" + rawUrl["ssh://git@github.com/".Length..];
        else if (rawUrl.StartsWith("../", StringComparison.Ordinal) && !rawUrl.Contains('\\')
                 && Uri.TryCreate(new Uri("https://github.com/" + source.Repository + "/"), rawUrl, out var joined))
            rawUrl = joined.AbsoluteUri;
        if (!rawUrl.StartsWith("https://github.com/", StringComparison.OrdinalIgnoreCase)
            || !TryParseRepository(rawUrl, out var repository))
        {
            throw new InvalidDataException("The submodule at " + source.Folder +
                " must point to a public GitHub repository.");
        }
        return new Submodule(repository, entrySha);
    }

    /// <summary>
    /// Returns null when nothing exists at the destination. When probing, it also returns null for
    /// a folder it cannot recognise; otherwise it throws, so a foreign folder is never overwritten.
    /// A recognised install returns a dependency built from the matching Source and the commit in
    /// the receipt.
    /// </summary>
    static LibraryDependency Existing(IEnumerable<Source> candidates, string expectedCommit,
                                      string destination, string site, TextWriter output, bool probe = false,
                                      Func<string, Source> published = null)
    {
        var receiptPath = Path.Combine(destination, Receipt);
        if (!Directory.Exists(destination) && !File.Exists(destination))
            return null;
        // A missing receipt, or one that is a symbolic link, marks the folder as not made by this
        // code.
        if (!File.Exists(receiptPath) || new FileInfo(receiptPath).LinkTarget != null)
        {
            if (probe)
                return null;
            throw new IOException(destination + " already exists. Move it before installing this library.");
        }
        JsonObject receipt;
        try
        {
            receipt = JsonNode.Parse(File.ReadAllText(receiptPath)) as JsonObject;
        }
        catch (JsonException)
        {
            // An existing folder is normally ours to restore. While probing an
            // ambiguous source it may instead be a folder that merely shares
            // the name; never touch it and let the search move on.
            if (probe)
                return null;
            throw;
        }
        var relative = receipt?["entry"]?.ToString();
        var installedCommit = receipt?["commit"]?.ToString();
        var savedUrl = receipt?["source"]?.ToString();
        // A null savedUrl falls through both lookups, because TryParseDirect rejects empty input.
        var recorded = candidates.FirstOrDefault(c => c.Url == savedUrl) ?? published?.Invoke(savedUrl);
        // A root-package receipt also has to record the expected library name, so another library
        // from the same root is not mistaken for this one.
        if (recorded?.RootPackageName != null && receipt?["name"]?.ToString() != recorded.RootPackageName)
            recorded = null;
        if (recorded != null && IsCommit(installedCommit) && relative != null &&
            relative.Split('/').All(LibraryDependency.IsSafePathComponent))
        {
            if (expectedCommit != null && expectedCommit != installedCommit)
                throw new IOException($"{destination} is installed at {installedCommit}, but kscript.json pins {expectedCommit}. Move the installed folder before restoring.");
            // The entry path is checked against the installed folder, so it cannot reach through a
            // link inside it.
            CheckDestination(destination, Path.Combine(destination, relative));
            if (!File.Exists(Path.Combine(destination, relative)))
                throw new IOException("The installed library is missing " + relative + ".");
            var submodule = receipt["submodule"] as JsonObject;
            var deployed = submodule?["commit"]?.ToString();
            Report(output, "Already installed", IsCommit(deployed) ? deployed : installedCommit,
                   site, destination, relative, receipt?["version"]?.ToString());
            return new LibraryDependency(recorded.Name, recorded.Url, installedCommit);
        }
        if (probe)
            return null;
        throw new IOException(destination + " already exists. Move it before installing this library.");
    }

    /// <summary>
    /// The version is appended only when it uses ASCII letters, digits, '.', '-' or '+', so
    /// "1.2.0-beta+3" is shown and "1.0 rc" is left out. For example, with site /p/site,
    /// destination /p/lib/json and entry main.kscript, the import is "../lib/json/main.kscript".
    /// </summary>
    static void Report(TextWriter output, string action, string commit, string site, string destination, string entry, string version)
    {
        var label = Path.GetFileName(destination);
        if (!string.IsNullOrEmpty(version) &&
            version.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '+'))
            label += " " + version;
        output.WriteLine($"{action} {label} at {commit}.");
        output.WriteLine($"From a script in {site}: import \"{Path.GetRelativePath(site, Path.Combine(destination, entry)).Replace('\\', '/')}\"");
    }

    /// <summary>
    /// Strips the single leading folder of a GitHub zip, so "tools-main/src/a.kscript" becomes
    /// "src/a.kscript". A missing or invalid leading folder throws.
    /// </summary>
    static string ArchivePath(ZipArchiveEntry file)
    {
        var firstSlash = file.FullName.IndexOf('/');
        if (firstSlash < 1 || !IsRepositorySlug(file.FullName[..firstSlash]))
            throw new InvalidDataException("Invalid GitHub archive root.");
        return file.FullName[(firstSlash + 1)..];
    }

    /// <summary>
    /// Looks for exactly one kscript.json directly in folder, and more than one throws. The size is
    /// checked before reading, and null means the folder has no manifest.
    /// </summary>
    static LibraryManifest ArchiveManifest(ZipArchive archive, string folder, out string packageFolder)
    {
        packageFolder = null;
        var relative = folder.Length == 0 ? "kscript.json" : folder + "/" + "kscript.json";
        ZipArchiveEntry found = null;
        foreach (var file in archive.Entries)
        {
            if (ArchivePath(file) != relative)
                continue;
            if (found != null)
                throw new InvalidDataException("Duplicate library manifest: " + relative);
            CheckArchiveEntry(file, relative);
            found = file;
        }
        if (found == null)
            return null;
        if (found.Length > SizeLimit)
            throw new InvalidDataException("The library exceeds 64 MiB.");
        using var source = new MemoryStream();
        CopyEntry(found, source, new byte[81920]);
        source.Position = 0;
        using var reader = new StreamReader(source);
        return LibraryManifest.Parse(reader.ReadToEnd(), relative, out packageFolder);
    }

    // Regular files and directories only. Symbolic links and special
    // files could reach outside the library folder.
    static void CheckArchiveEntry(ZipArchiveEntry file, string relative)
    {
        // The high 16 bits of ExternalAttributes hold a Unix mode, masked here to its file-type
        // field. Zero, meaning no Unix type was recorded, passes along with the two types allowed
        // above, and any entry carrying the 0x400 flag is refused.
        var kind = file.ExternalAttributes >> 16 & 0xF000;
        if ((file.ExternalAttributes & 0x400) != 0 || kind is not (0 or 0x8000 or 0x4000))
            throw new InvalidDataException("Unsupported link or special file: " + relative);
    }

    /// <summary>
    /// Copies exactly the declared Length and fails on a short or overlong stream. The size limit
    /// is charged by Length, so the real data must agree with it.
    /// </summary>
    static void CopyEntry(ZipArchiveEntry file, Stream output, byte[] buffer)
    {
        using var input = file.Open();
        var remaining = file.Length;
        while (remaining > 0)
        {
            var count = input.Read(buffer, 0, (int)Math.Min(remaining, buffer.Length));
            if (count == 0)
                throw new InvalidDataException("Incomplete library file: " + file.FullName);
            output.Write(buffer, 0, count);
            remaining -= count;
        }
        if (input.ReadByte() != -1)
            throw new InvalidDataException("Incorrect size for library file: " + file.FullName);
    }

    /// <summary>
    /// Copies every entry under folder into the stage and returns the script paths relative to it.
    /// The prefix includes a trailing slash, so "lib" never matches "library/...".
    /// FileMode.CreateNew makes a second entry for the same path throw instead of overwriting the
    /// first.
    /// </summary>
    static List<string> Extract(ZipArchive archive, string folder, string repository, string stage)
    {
        var scripts = new List<string>();
        var relativeRoot = folder.Length == 0 ? "" : folder + "/";
        var buffer = new byte[81920];
        long total = 0;
        var hasMatch = false;
        foreach (var file in archive.Entries)
        {
            var path = ArchivePath(file);
            if (!path.StartsWith(relativeRoot, StringComparison.Ordinal))
                continue;
            hasMatch = true;
            // Trimming turns the folder's own directory entry into "", which is then skipped.
            var relative = path[relativeRoot.Length..].TrimEnd('/');
            if (relative.Length == 0)
                continue;
            var segments = relative.Split('/');
            if (!segments.All(LibraryDependency.IsSafePathComponent) || segments[0].Equals(Receipt, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid library path: " + relative);
            CheckArchiveEntry(file, relative);
            if (file.FullName.EndsWith('/'))
                continue;
            // Comparing with SizeLimit - total, instead of adding to total first, keeps the check
            // from overflowing on a huge declared length.
            if (file.Length > SizeLimit - total)
                throw new InvalidDataException("The library exceeds 64 MiB.");
            total += file.Length;
            var destination = Path.Combine(stage, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write);
            CopyEntry(file, output, buffer);
            if (ScriptFiles.IsScript(relative))
                scripts.Add(relative);
        }
        // Without a manifest at folder, this is the first place a missing catalog folder is
        // reported.
        if (!hasMatch && folder.Length > 0)
            throw new InvalidDataException($"Folder {folder}/ was not found in {repository}.");
        return scripts;
    }

    /// <summary>
    /// A manifest entry must name an extracted script. Otherwise EntryScript.Pick chooses one.
    /// Without a manifest, the shallowest script wins and ordinal order breaks ties, so
    /// [b/x.kscript, z.kscript, a.ks.xml] gives a.ks.xml.
    /// </summary>
    static string EntryFor(string stage, List<string> scripts, LibraryManifest manifest)
    {
        if (manifest?.Entry != null)
        {
            if (!scripts.Contains(manifest.Entry, StringComparer.Ordinal))
                throw new InvalidDataException("kscript.json: library.entry '" + manifest.Entry + "' does not name a script in this library.");
            CheckDestination(stage, Path.Combine(stage, manifest.Entry));
            return manifest.Entry;
        }

        var conventional = EntryScript.Pick(scripts);
        if (conventional != null)
            return conventional;
        if (manifest != null)
            throw new InvalidDataException("kscript.json: the library has no library.entry and no " + EntryScript.NamesText + " at its top level.");
        return scripts
            .OrderBy(s => s.Count(c => c == '/'))
            .ThenBy(s => s, StringComparer.Ordinal)
            .FirstOrDefault()
            ?? throw new InvalidDataException("The selected library contains no .kscript or .ks.xml files.");
    }

    /// <summary>
    /// Inspects the default repository, then registered repositories, then public repositories of
    /// each publisher owner, deduplicated without regard to case. A single match wins, while zero
    /// or several throw, and the several case lists sorted owner/repo@name choices.
    /// </summary>
    static async Task<(Source Root, string Commit)> FindPublisherLibrary(
        HttpClient client, string name, string projectDirectory)
    {
        var matches = new List<(Source Root, string Commit)>();
        // Repositories the user registered with 'kscript repo add' are
        // searched in addition to the publisher owners below.
        var repositories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        async Task Inspect(string repository, bool listed)
        {
            if (!repositories.Add(repository))
                return;
            Source.TryParseDirect(repository, out var root);
            // Listed repositories are probed at HEAD first, which saves a commit lookup for each
            // repository that lacks the library.
            if (listed && await LocateLibrary(client, root, name, "HEAD") == null)
                return;
            // The library is located again at the resolved commit, so the pin matches the content
            // that will be fetched.
            var commit = await ResolveCommit(client, root);
            var found = await LocateLibrary(client, root, name, commit);
            if (found != null)
                matches.Add((found, commit));
        }
        await Inspect("jallenix/kscript", false);
        foreach (var repository in LibraryRepositories.Registered(projectDirectory))
            await Inspect(repository, false);
        foreach (var publisher in LibraryRepositories.PublisherOwners)
        {
            await foreach (var repository in PublicRepositories(client, publisher))
                await Inspect(repository, listed: true);
        }
        if (matches.Count == 1)
            return matches[0];
        if (matches.Count == 0)
            throw new InvalidDataException(
                "No library named '" + name + "' was found in the built-in publishers or this project's registered repositories.");
        var choices = matches.Select(m => m.Root.Repository + "@" + name).Order(StringComparer.Ordinal);
        throw new InvalidDataException($"There are {matches.Count} libraries named '{name}'. Did you mean?" +
                                       Environment.NewLine + string.Join(Environment.NewLine,
                                           choices.Select(choice => "  " + choice)) + Environment.NewLine +
                                       "Run kscript lib add with one of these names.");
    }

    /// <summary>
    /// Pages through 100 repositories at a time, and a 404 on the first page yields nothing. Any
    /// malformed entry throws, while private or disabled ones are skipped. A page with exactly 100
    /// entries triggers one more request, which stops the loop once it comes back short.
    /// </summary>
    static async IAsyncEnumerable<string> PublicRepositories(HttpClient client, string owner)
    {
        for (var page = 1; ; page++)
        {
            var request = "https://api.github.com/users/" + owner + "/repos?per_page=" + 100 + "&page=" + page;
            using HttpResponseMessage response = await client.GetAsync(request);
            if (page == 1 && response.StatusCode == HttpStatusCode.NotFound)
                yield break;
            response.EnsureSuccessStatusCode();
            using var encoded = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
            var repositories = encoded.RootElement;
            if (repositories.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("GitHub did not return a repository list for " + owner + ".");
            foreach (var repository in repositories.EnumerateArray())
            {
                if (repository.ValueKind != JsonValueKind.Object ||
                    !repository.TryGetProperty("full_name", out var repositoryName) ||
                    repositoryName.ValueKind != JsonValueKind.String ||
                    !repositoryName.GetString().StartsWith(owner + "/", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("GitHub returned an invalid repository in the listing for " + owner + ".");
                if (repository.TryGetProperty("private", out var isPrivate) && isPrivate.ValueKind == JsonValueKind.True ||
                    repository.TryGetProperty("disabled", out var isDisabled) && isDisabled.ValueKind == JsonValueKind.True)
                    continue;
                if (TryParseRepository(repositoryName.GetString(), out var parsed))
                    yield return parsed;
            }
            if (repositories.GetArrayLength() < 100)
                break;
        }
    }

    /// <summary>
    /// Tries the catalog slot first, and only a 404 there falls through. On a match the returned
    /// Source carries either the catalog folder or the root with RootPackageName set.
    /// </summary>
    static async Task<Source> LocateLibrary(HttpClient client, Source root, string name, string revision)
    {
        var folder = root with { Folder = "libraries/" + name };
        try
        {
            await ResolveSubmodule(client, folder, revision);
            return folder;
        }
        catch (MissingCatalogEntry)
        {
        }
        // The conventional slot is empty: the publisher's root may itself
        // be the library, under whatever path its kscript.json declares.
        return await PublisherRootMatches(client, root, name, revision, discovering: true)
            ? root with { RootPackageName = name } : null;
    }

    /// <summary>
    /// Reads kscript.json through raw.githubusercontent.com, optionally from a folder whose
    /// segments are escaped. A 404 returns null. Comments and trailing commas are accepted, and the
    /// caller disposes the document.
    /// </summary>
    static async Task<JsonDocument> ReadPublisherConfig(HttpClient client, string repository, string revision,
                                                        string folder = null)
    {
        var prefix = folder == null ? ""
            : string.Join('/', folder.Split('/').Select(Uri.EscapeDataString)) + "/";
        var url = "https://raw.githubusercontent.com/" + repository + "/" + revision + "/" +
                  prefix + "kscript.json";
        using var response = await client.GetAsync(url);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(), new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        });
    }

    // A root references a pin when, at the pinned commit, its own
    // kscript.json names the pinned catalog folder and that folder
    // holds a library manifest.
    static async Task<bool> RootReferencesPin(HttpClient client, Source root, Source pinned, string commit)
    {
        // This applies only to a root request meeting a HEAD catalog pin of the same repository.
        if (!root.IsRoot || pinned.Repository != root.Repository || pinned.Ref != "HEAD" || !pinned.CatalogEntry)
            return false;
        using var project = await ReadPublisherConfig(client, root.Repository, commit);
        if (project == null || LibraryManifest.ReferencedFolder(project.RootElement) != pinned.Folder)
            return false;
        using var referenced = await ReadPublisherConfig(client, root.Repository, commit, pinned.Folder);
        return referenced != null && LibraryManifest.Read(referenced.RootElement) != null;
    }

    /// <summary>
    /// The root's kscript.json either is the library itself or names a folder whose kscript.json
    /// must match. When discovering, unreadable or rejected configs count as no match instead of an
    /// error.
    /// </summary>
    static async Task<bool> PublisherRootMatches(HttpClient client, Source root, string name, string revision,
                                                 bool discovering = false)
    {
        try
        {
            using var project = await ReadPublisherConfig(client, root.Repository, revision);
            if (project == null || project.RootElement.ValueKind != JsonValueKind.Object)
                return false;
            string referenced;
            try
            {
                referenced = LibraryManifest.ReferencedFolder(project.RootElement);
            }
            catch (ProjectConfigException) when (discovering)
            {
                // A discovered repository's unrelated kscript.json may be
                // rejected here. Such a root is not this library's layout,
                // and the next candidate is tried.
                return false;
            }
            if (referenced == null)
                return ProjectMatches(project, name);
            using var package = await ReadPublisherConfig(client, root.Repository, revision, referenced);
            return ProjectMatches(package, name);
        }
        catch (JsonException) when (discovering)
        {
            return false;
        }
    }

    /// <summary>
    /// The "name" string must equal name exactly and the config must also read as a library
    /// manifest, so a project config with a matching name alone is not enough.
    /// </summary>
    internal static bool ProjectMatches(JsonDocument config, string name)
    {
        if (config == null || config.RootElement.ValueKind != JsonValueKind.Object)
            return false;
        var root = config.RootElement;
        return root.TryGetProperty("name", out var exportedName) &&
               exportedName.ValueKind == JsonValueKind.String && exportedName.GetString() == name &&
               LibraryManifest.Read(root) != null;
    }
}

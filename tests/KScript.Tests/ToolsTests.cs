/*
 * Drives the project commands in-process, captures their output and error writers as strings, and
 * checks their exit codes, messages and the files they write in fresh temporary folders. Commands
 * that use the network get an HttpMessageHandler from the GitHub class fixture, which xUnit
 * creates once for the class. The fixture lays out repositories and releases in a folder, starts
 * github_stub.py on that folder and sends every request to it on the loopback address. The ide
 * test also puts the editor script first on PATH under a lock, because environment variables are
 * shared by the whole process.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using KScript.Cli;
using KScript.Conversion;
using KScript.Ide;
using KScript.Scaffolding;
using KScript.Updates;
using Xunit;

namespace KScript.Tests;

/// <summary>
/// 011's project tools (ide, update, version, repo, lib) against the GitHub stand-in
/// (stubs/github_stub.py) and the editor stand-in (stubs/code).
/// </summary>
public sealed class ToolsTests : IClassFixture<ToolsTests.GitHub>
{
    /// <summary>
    /// Shared by every test in the class, so one server process serves them all.
    /// </summary>
    readonly GitHub github;

    /// <summary>
    /// xUnit passes the single fixture instance to each instance of the test class.
    /// </summary>
    public ToolsTests(GitHub github) => this.github = github;

    [Fact]
    public void IdeInstallPutsTheReleaseExtensionInTheEditor()
    {
        var editors = Temp();
        // The editor script is copied into a folder of its own, so only that folder is put on
        // PATH.
        File.Copy(Path.Combine(Stubs, "code"), Path.Combine(editors, "code"));
        // The copy is given this Unix file mode before the command looks for it on PATH.
        File.SetUnixFileMode(Path.Combine(editors, "code"), (UnixFileMode)0b111_101_101);
        var home = Temp();
        // The host reaches the server through the fixture's handler and is given the repository
        // name and a current version.
        var host = new SystemIdeHost(github.Handler(), "jallenix/kscript", "9.9.0", null);
        // The install runs with the editor folder first on PATH and EDITOR_STUB_HOME set to home,
        // whose extensions.json is read below.
        var (code, output, error) = WithPath(editors, home, () => Capture((o, e) => IdeCommand.Run(["install", "vscode"], o, e, host)));

        // Passing error as the message puts the command's error text into the test failure.
        Assert.True(code == 0, error);
        Assert.Contains("Downloaded the KScript extension from release v9.9.0.", output);
        Assert.Contains("Installed the KScript extension in Visual Studio Code.", output);
        var installed = JsonNode.Parse(File.ReadAllText(Path.Combine(home, "extensions.json")))!;
        // The key is publisher.name from the release's package.json, and its value is the tag
        // without its v.
        Assert.Equal("9.9.0", (string?)installed["jallenix.kscript"]);
    }

    [Fact]
    public void IdeInstallRefusesAnUnknownEditor()
    {
        var host = new SystemIdeHost(github.Handler(), "jallenix/kscript", "9.9.0", null);
        var (code, _, error) = Capture((o, e) => IdeCommand.Run(["install", "notepad"], o, e, host));
        Assert.Equal(1, code);
        Assert.Contains("Unknown editor 'notepad'", error);
    }

    [Fact]
    public void UpdateSaysWhenTheRepositoryHasNoRelease()
    {
        // The fixture has no releases folder for this repository, so the check reports that it has
        // none.
        var (code, _, error) = Capture((o, e) => SelfUpdater.Run(["--check", "--no-ide"], o, e, Environment("nobody/nothing")));
        Assert.Equal(1, code);
        Assert.Contains("nobody/nothing has no release yet.", error);
    }

    [Fact]
    public void VersionListAvailableListsTheReleasesNewestFirst()
    {
        var (code, output, error) = Capture((o, e) => VersionCommand.Run(["list", "--available"], o, e, Environment("jallenix/kscript")));
        Assert.True(code == 0, error);
        // Newest first: the later tag's version appears before the earlier one.
        Assert.True(output.IndexOf("9.9.0", StringComparison.Ordinal) < output.IndexOf("1.0.0", StringComparison.Ordinal));
        Assert.Contains("on this computer", output);
    }

    [Fact]
    public void VersionRefusesWhatIsNoVersion()
    {
        var (code, _, error) = Capture((o, e) => VersionCommand.Run(["use", "banana"], o, e, Environment("jallenix/kscript")));
        Assert.Equal(2, code);
        Assert.Contains("'banana' isn't a KScript version", error);
    }

    [Fact]
    public void LibAddInstallsAndPinsTheLibraryAndRestoreBringsItBack()
    {
        var project = Project();
        // The repository is added to the project first, and the library is then named
        // repository@library.
        Assert.Equal(0, Capture((o, e) => RepoCommand.Run(["add", "acme/libs"], o, e, project)).Code);
        var (code, output, error) = Capture((o, e) => LibCommand.Run(["add", "acme/libs@json"], o, e, project, github.Handler()));
        Assert.True(code == 0, error);
        Assert.Contains("Installed json 1.0.0", output);
        Assert.True(File.Exists(Path.Combine(project, "lib", "json", "json.kscript")));
        var pinned = JsonNode.Parse(File.ReadAllText(Path.Combine(project, "kscript.json")))!["libraries"]!["json"]!;
        // The pin is the commit hash that the fixture computes from the repository's files.
        Assert.Equal(github.Commit("acme", "libs"), (string?)pinned["commit"]);

        // With lib gone, restore can rebuild only from the pinned entries in kscript.json.
        Directory.Delete(Path.Combine(project, "lib"), recursive: true);
        (code, _, error) = Capture((o, e) => LibCommand.Run(["restore"], o, e, project, github.Handler()));
        Assert.True(code == 0, error);
        Assert.True(File.Exists(Path.Combine(project, "lib", "json", "json.kscript")));
    }

    [Fact]
    public void LibAddFindsABareNameInTheTrustedOwnersRepositories()
    {
        var project = Project();
        // No repository is added here, yet the bare name is found in a repository that the command
        // searches on its own.
        var (code, _, error) = Capture((o, e) => LibCommand.Run(["add", "slug"], o, e, project, github.Handler()));
        Assert.True(code == 0, error);
        // The recorded source points at the libraries/slug folder of the repository that holds it.
        Assert.Contains("https://github.com/sydarel/kit/tree/HEAD/libraries/slug", File.ReadAllText(Path.Combine(project, "kscript.json")));
    }

    [Fact]
    public void LibAddSaysWhenTheLibraryIsNotThere()
    {
        var project = Project();
        Assert.Equal(0, Capture((o, e) => RepoCommand.Run(["add", "acme/libs"], o, e, project)).Code);
        var (code, _, error) = Capture((o, e) => LibCommand.Run(["add", "acme/libs@nothing"], o, e, project, github.Handler()));
        Assert.Equal(1, code);
        // The error names the folder the command looked for.
        Assert.Contains("libraries/nothing", error);
    }

    [Fact]
    public void MakeProjectWritesTheTemplatesFiles()
    {
        var parent = Temp();
        var (code, _, error) = Capture((o, e) => MakeCommand.Run(["project", "shop", "--template", "api", "--db", "postgres", "--dir", parent, "-n"], o, e));
        Assert.True(code == 0, error);
        var shop = Path.Combine(parent, "shop");
        Assert.Contains("\"name\": \"shop\"", File.ReadAllText(Path.Combine(shop, "kscript.json")));
        // The --db choice shows up as a main connection entry built from the project name.
        Assert.Contains("\"main\": \"postgres://shop@localhost/shop\"", File.ReadAllText(Path.Combine(shop, "kscript.json")));
        Assert.Contains("Routes", File.ReadAllText(Path.Combine(shop, "api.kscript")));
        Assert.True(File.Exists(Path.Combine(shop, "controllers", "health.kscript")));
        Assert.True(File.Exists(Path.Combine(shop, ".gitignore")));
    }

    [Fact]
    public void MakeProjectWithAuthWritesTheAuthKit()
    {
        var parent = Temp();
        var (code, _, error) = Capture((o, e) => MakeCommand.Run(["project", "site", "--template", "web", "--db", "sqlite", "--auth", "--dir", parent, "-n"], o, e));
        Assert.True(code == 0, error);
        var site = Path.Combine(parent, "site");
        // --auth adds the login view and a users entry in kscript.json.
        Assert.True(File.Exists(Path.Combine(site, "views", "login.html")));
        Assert.Contains("\"users\": \"User\"", File.ReadAllText(Path.Combine(site, "kscript.json")));
    }

    [Fact]
    public void MakeProjectFullstackWithExamplesChecksClean()
    {
        var parent = Temp();
        var (code, _, error) = Capture((o, e) => MakeCommand.Run(["project", "jot", "--template", "fullstack", "--examples", "--dir", parent, "-n"], o, e));
        Assert.True(code == 0, error);
        var jot = Path.Combine(parent, "jot");
        Assert.Contains("@notes.store", File.ReadAllText(Path.Combine(jot, "api.kscript")));
        // notes.html and api.kscript name each other's files, which the check follows once each.
        var output = new StringWriter();
        // The check runs over the whole project with warnings as errors, and its output becomes
        // the failure message.
        Assert.True(KScript.LanguageServer.CheckCommand.Run([jot], output, warningsAsErrors: true) == 0, output.ToString());
    }

    [Fact]
    public void MakeRouteAddsToAConvertedXmlRoutesFile()
    {
        var site = Temp();
        File.WriteAllText(Path.Combine(site, "routes.kscript"), "import KScript.Http\n\nRoutes {\n    Get(path: '/', view: 'home.html')\n}\n");
        // Conversion writes routes.ks.xml beside the script; deleting the script leaves the XML
        // file as the only routes file.
        Assert.Equal(0, Capture((o, e) => ConvertCommand.Run([Path.Combine(site, "routes.kscript")], o, e)).Code);
        File.Delete(Path.Combine(site, "routes.kscript"));
        var (code, _, error) = Capture((o, e) => MakeCommand.Run(["route", "/people", "--view", "people.html", "--dir", site], o, e));
        Assert.True(code == 0, error);
        // The new route is appended after the existing one, and the file stays XML.
        Assert.Equal("<KScript.Routes>\n  <Get path=\"/\" view=\"home.html\" />\n  <Get path=\"/people\" view=\"people.html\" />\n</KScript.Routes>\n", File.ReadAllText(Path.Combine(site, "routes.ks.xml")));
    }

    [Fact]
    public void MakeRouteWritesANewListedXmlRoutesFileAsXml()
    {
        var site = Temp();
        // The config lists web.ks.xml, which doesn't exist yet, so make route creates it as XML.
        File.WriteAllText(Path.Combine(site, "kscript.json"), "{ \"name\": \"site\", \"http\": { \"routes\": [ { \"file\": \"web.ks.xml\" } ] } }");
        var (code, _, error) = Capture((o, e) => MakeCommand.Run(["route", "/people", "--view", "people.html", "--dir", site], o, e));
        Assert.True(code == 0, error);
        Assert.Contains("<Get path=\"/people\" view=\"people.html\" />", File.ReadAllText(Path.Combine(site, "web.ks.xml")));
    }

    [Fact]
    public void MakeProjectRefusesAnUnknownTemplate()
    {
        var (code, _, error) = Capture((o, e) => MakeCommand.Run(["project", "shop", "--template", "nope", "--dir", Temp(), "-n"], o, e));
        Assert.Equal(2, code);
        Assert.Contains("There is no 'nope' project template", error);
    }

    [Fact]
    public void MakePageAddsThePageAndItsLayout()
    {
        var project = Project();
        var (code, _, error) = Capture((o, e) => MakeCommand.Run(["page", "blog/[slug]", "--dir", project, "-n"], o, e));
        Assert.True(code == 0, error);
        // A layout's path is read from the site root, however deep the page is.
        Assert.Contains("<layout path=\"_layout.html\">", File.ReadAllText(Path.Combine(project, "blog", "[slug].html")));
        // The layout is written at the project root.
        Assert.Contains("<slot />", File.ReadAllText(Path.Combine(project, "_layout.html")));
    }

    [Fact]
    public void MakeModelWritesTheFieldsGiven()
    {
        var project = Project();
        // Fields are given as name: type pairs, and a trailing ? on a name is kept as written.
        var (code, _, error) = Capture((o, e) => MakeCommand.Run(["model", "Post", "--fields", "title: string, views?: int", "--dir", project, "-n"], o, e));
        Assert.True(code == 0, error);
        var model = File.ReadAllText(Path.Combine(project, "models", "post.kscript"));
        Assert.Contains("views?: int", model);
        // No field beyond those given is written, so name: string is absent.
        Assert.DoesNotContain("name: string", model);
    }

    [Fact]
    public void MakeModelAllWritesItsPolicyControllerSeederAndMigration()
    {
        var project = Project();
        var (code, _, error) = Capture((o, e) => MakeCommand.Run(["model", "Comment", "--fields", "body: string", "--all", "--dir", project, "-n"], o, e));
        Assert.True(code == 0, error);
        Assert.Contains("policy for Comment", File.ReadAllText(Path.Combine(project, "policies", "comment.kscript")));
        Assert.Contains("Comment->paginate()", File.ReadAllText(Path.Combine(project, "controllers", "comments.kscript")));
        Assert.Contains("Comment->fake_many(", File.ReadAllText(Path.Combine(project, "database", "seeders", "comments.kscript")));
        // The migration's name has a prefix before _create_comments, which the wildcard matches.
        Assert.Single(Directory.GetFiles(Path.Combine(project, "database", "migrations"), "*_create_comments.kscript"));
        // Every template name listed under Scaffolder.Categories has a built-in template, so no
        // category offers a type that can't be made.
        Assert.Empty(Scaffolder.Categories.SelectMany(c => c.Names).Except(Scaffolder.BuiltInTemplates().Select(t => t.Type)));
    }

    [Fact]
    public void MakeMiddlewareCallsTheNextStep()
    {
        var project = Project();
        var (code, _, error) = Capture((o, e) => MakeCommand.Run(["middleware", "stamp", "--dir", project, "-n"], o, e));
        Assert.True(code == 0, error);
        Assert.Contains("return $next($request)", File.ReadAllText(Path.Combine(project, "middleware", "stamp.kscript")));
    }

    [Fact]
    public void CompiledProgramKeepsWhatItsPackagesNeed()
    {
        // A minimal deps document: the kscript target depends on Avalonia, which has no entries of
        // its own.
        var deps = JsonNode.Parse("""{ "targets": { "net10.0": { "kscript/1.0.0": { "dependencies": { "Avalonia": "11.3.0" } }, "Avalonia/11.3.0": {} } }, "libraries": {} }""")!.AsObject();
        // Asking for KScript.UI keeps Avalonia among the libraries.
        Assert.Contains("Avalonia", KScript.Compile.ProgramPackager.KeptLibraries(deps, "kscript", ["KScript.UI"]));
    }

    [Fact]
    public void ConvertTurnsAScriptIntoXmlAndBack()
    {
        var script = Path.Combine(Temp(), "hello.kscript");
        File.WriteAllText(script, "$name = 'Ada'\necho \"Hello, { $name }\"\n");
        var (code, _, error) = Capture((o, e) => ConvertCommand.Run([script], o, e));
        Assert.True(code == 0, error);
        // ChangeExtension with null strips .kscript, so hello.kscript becomes hello.ks.xml.
        var xml = Path.ChangeExtension(script, null) + ".ks.xml";
        Assert.Contains("<echo", File.ReadAllText(xml));
        // --stdout sends the converted code to the output, which is then checked for echo.
        var (back, text, _) = Capture((o, e) => ConvertCommand.Run([xml, "--stdout"], o, e));
        Assert.Equal(0, back);
        Assert.Contains("echo", text);
        // Converting the same script a second time returns a non-zero code.
        Assert.NotEqual(0, Capture((o, e) => ConvertCommand.Run([script], o, e)).Code);
    }

    [Fact]
    public void ConvertLeavesTheDocsAloneWhenAScriptFailsToConvert()
    {
        var folder = Temp();
        File.WriteAllText(Path.Combine(folder, "a.kscript"), "echo 'a'\n");
        // fn x( { can't be parsed, so the folder conversion fails as a whole.
        File.WriteAllText(Path.Combine(folder, "b.kscript"), "fn x( {\n");
        File.WriteAllText(Path.Combine(folder, "README.md"), "Run a.kscript and b.kscript.\n");
        Assert.Equal(1, Capture((o, e) => ConvertCommand.Run([folder], o, e)).Code);
        // The README names both scripts and must come out unchanged, byte for byte.
        Assert.Equal("Run a.kscript and b.kscript.\n", File.ReadAllText(Path.Combine(folder, "README.md")));
    }

    [Fact]
    public void PublishWritesTheQueueTablesMigration()
    {
        var project = Project();
        var (code, output, error) = Capture((o, e) => PublishCommand.Run(["queue", "--dir", project], o, e));
        Assert.True(code == 0, error);
        Assert.Contains("queue tables' migration", output);
        Assert.Single(Directory.GetFiles(Path.Combine(project, "database", "migrations"), "*_create_queue_tables.kscript"));
        // An unknown publish name gives exit code 2.
        Assert.Equal(2, Capture((o, e) => PublishCommand.Run(["Nothing", "--dir", project], o, e)).Code);
    }

    [Fact]
    public void CompileRefusesARuntimeThatIsNoSingleFileKscript()
    {
        var file = Path.Combine(Temp(), "kscript");
        // A file of 4096 zero bytes has none of a single-file bundle's structure.
        File.WriteAllBytes(file, new byte[4096]);
        var refused = Assert.Throws<KScript.Compile.CompileException>(() => KScript.Compile.SingleFileBundle.Read(file));
        Assert.Contains("isn't a single-file kscript", refused.Message);
    }

    /// <summary>
    /// The update commands reach only this repository through the fixture's handler, as version
    /// 1.0.0 on linux-x64, with no target path and no token.
    /// </summary>
    UpdateEnvironment Environment(string repository) => new()
    {
        Repository = repository, Handler = github.Handler(), CurrentVersion = "1.0.0", RuntimeId = "linux-x64", TargetPath = null, Token = null,
    };

    /// <summary>
    /// Five folders up from the test binary's folder is where the stubs folder, with the editor
    /// script and github_stub.py, sits.
    /// </summary>
    internal static string Stubs => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));

    static string Temp()
    {
        // The N format gives 32 hex digits with no hyphens, so each call gets a new folder.
        var folder = Path.Combine(Path.GetTempPath(), "kscript-tools-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    static string Project()
    {
        var folder = Temp();
        // The project is only a kscript.json that gives its name.
        File.WriteAllText(Path.Combine(folder, "kscript.json"), "{\n  \"name\": \"shop\"\n}\n");
        return folder;
    }

    static (int Code, string Output, string Error) Capture(Func<TextWriter, TextWriter, int> run)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        // Both writers are read only after run returns.
        var code = run(output, error);
        return (code, output.ToString(), error.ToString());
    }

    /// <summary>
    /// Guards PATH and EDITOR_STUB_HOME, which every test in the process shares.
    /// </summary>
    static readonly object PathLock = new();

    static T WithPath<T>(string folder, string editorHome, Func<T> run)
    {
        lock (PathLock)
        {
            var path = System.Environment.GetEnvironmentVariable("PATH");
            // The folder goes first, so its code script is found before any other one on PATH.
            System.Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
            System.Environment.SetEnvironmentVariable("EDITOR_STUB_HOME", editorHome);
            try { return run(); }
            finally
            {
                // Both variables are restored even when run throws, and setting EDITOR_STUB_HOME
                // to null removes it.
                System.Environment.SetEnvironmentVariable("PATH", path);
                System.Environment.SetEnvironmentVariable("EDITOR_STUB_HOME", null);
            }
        }
    }

    /// <summary>The GitHub stand-in with two releases of kscript and one library repository.</summary>
    public sealed class GitHub : IDisposable
    {
        /// <summary>
        /// The server process, which Dispose kills.
        /// </summary>
        readonly Process process;
        /// <summary>
        /// Root of the served tree: repos/owner/repo holds repository files, and
        /// releases/owner/repo/tag holds release assets.
        /// </summary>
        readonly string root = Temp();
        /// <summary>
        /// Read from the first line the server prints.
        /// </summary>
        readonly int port;

        public GitHub()
        {
            // The first repository holds one library, whose kscript.json names its entry file.
            var library = Path.Combine(root, "repos", "acme", "libs", "libraries", "json");
            Directory.CreateDirectory(library);
            File.WriteAllText(Path.Combine(library, "kscript.json"), "{ \"name\": \"json\", \"library\": { \"version\": \"1.0.0\", \"entry\": \"json.kscript\" } }\n");
            File.WriteAllText(Path.Combine(library, "json.kscript"), "fn encode(value: any) => $value->to_json()\n");
            // A library in a repository of sydarel's, one of the owners a bare name searches, beside the built-in catalog.
            var slug = Path.Combine(root, "repos", "sydarel", "kit", "libraries", "slug");
            Directory.CreateDirectory(slug);
            File.WriteAllText(Path.Combine(slug, "kscript.json"), "{ \"name\": \"slug\", \"library\": { \"version\": \"1.0.0\", \"entry\": \"slug.kscript\" } }\n");
            File.WriteAllText(Path.Combine(slug, "slug.kscript"), "fn make(text: string) => $text->lower()\n");
            Directory.CreateDirectory(Path.Combine(root, "repos", "jallenix", "kscript"));
            File.WriteAllText(Path.Combine(root, "repos", "jallenix", "kscript", "README.md"), "# kscript\n");
            // Two releases, each with one asset named IdeCommand.AssetName: a zip holding
            // extension/package.json.
            foreach (var tag in new[] { "v1.0.0", "v9.9.0" })
            {
                var release = Path.Combine(root, "releases", "jallenix", "kscript", tag);
                Directory.CreateDirectory(release);
                using var vsix = ZipFile.Open(Path.Combine(release, IdeCommand.AssetName), ZipArchiveMode.Create);
                using var writer = new StreamWriter(vsix.CreateEntry("extension/package.json").Open());
                // tag[1..] drops the leading v, so v9.9.0 gives the version 9.9.0.
                writer.Write($"{{ \"publisher\": \"jallenix\", \"name\": \"kscript\", \"version\": \"{tag[1..]}\" }}");
            }
            // Stdout is redirected so the port can be read; ReadLine blocks until the server
            // prints it.
            process = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(Stubs, "github_stub.py"), root }, RedirectStandardOutput = true })!;
            port = int.Parse(process.StandardOutput.ReadLine()!);
        }

        /// <summary>Sends https://host/path to the stand-in at http://127.0.0.1:port/host/path.</summary>
        public HttpMessageHandler Handler() => new ToStandIn(port);

        /// <summary>The commit the stand-in gives a repository: the SHA-1 of its files' paths and bytes.</summary>
        public string Commit(string owner, string repo)
        {
            var folder = Path.Combine(root, "repos", owner, repo);
            using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA1);
            // Paths are made relative, use / separators and are sorted ordinally, so the hash
            // depends on neither the platform nor the enumeration order; in the json library,
            // libraries/json/json.kscript comes before libraries/json/kscript.json.
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal))
            {
                // Each file adds its path's UTF-8 bytes and then its content.
                sha.AppendData(System.Text.Encoding.UTF8.GetBytes(file));
                sha.AppendData(File.ReadAllBytes(Path.Combine(folder, file)));
            }
            // The hex digits are in lower case, the form the pinned commit is compared against.
            return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
            // Removes the served tree once the server has been stopped.
            Directory.Delete(root, recursive: true);
        }

        /// <summary>
        /// The inner handler doesn't follow redirects, so a redirect response reaches the calling
        /// code instead of being followed without this rewrite.
        /// </summary>
        sealed class ToStandIn(int port) : DelegatingHandler(new HttpClientHandler { AllowAutoRedirect = false })
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var uri = request.RequestUri!;
                request.RequestUri = new Uri($"http://127.0.0.1:{port}/{uri.Host}{uri.PathAndQuery}");
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using KScript.Http;
using KScript.Pages;
using KScript.Output;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Docs;

/// <summary>
/// <c>kscript docs</c>: open the docs in the browser, or write them to a folder.
/// </summary>
public static class DocsCommand
{
    /// <summary>The port the docs prefer; if it is taken another free one is used.</summary>
    public const int DefaultPort = 4180;

    // The header a browser sends with "Run" and "Convert": the server only compiles code sent
    // from one of its own pages.
    public const string RunHeader = "X-KScript-Docs";

    /// <summary><c>kscript docs --translate</c>: export the pages for translating, or fill them back in.</summary>
    private static int Translate(CliArgs options, TextWriter output, TextWriter error)
    {
        var here = WorkingFolder.Current;
        string Path_(string name)
        {
            var raw = options.Value(name);
            // A flag given without a value parses as "true" and counts as missing here, the same
            // as a blank value. Paths are resolved against the working folder.
            return string.IsNullOrWhiteSpace(raw) || raw == "true" ? null : System.IO.Path.GetFullPath(raw, here);
        }

        var folder = Path_("translate");
        var locales = Path_("locales");
        if (folder == null || locales == null)
        {
            error.WriteLine("--translate needs the exported docs and --locales the translations, e.g. kscript docs --translate kscript-docs --locales locales");
            return 2;
        }

        // --missing, --import and --check pick the mode, so at most one may be given. Without any
        // of them the pages are published.
        if (new[] { "missing", "import", "check" }.Count(options.Has) > 1 || options.Has("prune") && !options.Has("import"))
        {
            error.WriteLine("Use one of --missing, --import and --check at a time, and --prune only with --import.");
            return 2;
        }

        var translator = new KScript.Docs.Translation.DocsTranslator { Folder = folder, Locales = locales, Output = output };
        if (options.Has("langs")) translator.Languages = options.Value("langs").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        try
        {
            foreach (var flag in new[] { "missing", "import" })
                if (options.Has(flag) && Path_(flag) == null)
                {
                    error.WriteLine($"--{flag} needs a file, e.g. --{flag} translations.todo.json");
                    return 2;
                }

            if (options.Has("missing")) return translator.WriteMissing(Path_("missing"));
            if (options.Has("import")) return translator.Import(Path_("import"), options.Flag("prune") ?? false);
            if (options.Flag("check") ?? false)
            {
                var command = $"kscript docs --translate {options.Value("translate")} --locales {options.Value("locales")}";
                return translator.Check($"Translate them: {command} --missing todo.json, fill in each \"t\", then {command} --import todo.json.");
            }
            return translator.Publish();
        }
        catch (Exception translate) when (translate is ArgumentException || translate is FormatException || translate is IOException || translate is UnauthorizedAccessException || translate is JsonException)
        {
            error.WriteLine(translate.Message);
            // Argument problems are usage errors and exit with 2. File and JSON problems exit with
            // 1.
            return translate is ArgumentException ? 2 : 1;
        }
    }

    /// <summary>The compiler's <c>kscript docs</c>: the docs server.</summary>
    public static int Run(string[] args, TextWriter output, TextWriter error, CancellationToken stop = default, Action<string> open = null)
    {
        // Search terms start with "->". They are held back from the option parser so they can't be
        // read as options, and are picked up again for the query below.
        var options = CliReference.Parse("docs", args.Where(arg => !arg.StartsWith("->", StringComparison.Ordinal)));
        if (options.Has("help"))
        {
            output.WriteLine(CliReference.Usage("docs"));
            output.WriteLine("Opens the KScript docs in your browser: guides, the reference for every package, and examples you can run.");
            output.WriteLine("Examples show in the project's make.syntax (kscript.json), or .kscript outside a project; --syntax picks one.");
            output.WriteLine("kscript docs --project writes .kscript/docs/project.md, the docs of this project's own code, and keeps it up to date from then on.");
            output.WriteLine("kscript docs --export-to <folder> writes the docs as plain files that work offline: open the folder's index.html in a browser.");
            output.WriteLine("--published, --hide and --config shape that copy for a website: what to leave out, add or replace.");
            return 0;
        }

        var problem = CliReference.OptionProblem("docs", options);
        if (problem is not null)
        {
            error.WriteLine(problem);
            return 2;
        }

        int? port = null;
        if (options.Has("port"))
        {
            if (!int.TryParse(options.Value("port"), out var given) || given < 1 || given > 65535)
            {
                error.WriteLine("--port needs a number, e.g. --port 4180");
                return 2;
            }
            port = given;
        }

        string syntax = null;
        if (options.Has("syntax") && (syntax = NormalizeFormat(options.Value("syntax"))) == null)
        {
            error.WriteLine("--syntax needs kscript or xml, e.g. --syntax xml");
            return 2;
        }

        // --port and --syntax are checked before this, so a bad value fails even with --translate.
        if (options.Has("translate")) return Translate(options, output, error);

        foreach (var flag in new[] { "locales", "langs", "missing", "import", "prune", "check" })
            if (options.Has(flag))
            {
                error.WriteLine($"--{flag} goes with --translate, e.g. kscript docs --translate kscript-docs --locales locales --{flag} ...");
                return 2;
            }

        // These only shape an exported copy, so without --export-to they are refused rather than
        // ignored.
        foreach (var flag in new[] { "versions", "stylesheet", "config", "hide", "published" })
            if (options.Has(flag) && !options.Has("export-to"))
            {
                error.WriteLine($"--{flag} goes with --export-to, e.g. kscript docs --export-to kscript-docs --{flag} ...");
                return 2;
            }

        if (options.Has("export-to"))
        {
            var folder = options.Value("export-to");
            if (string.IsNullOrWhiteSpace(folder) || folder == "true")
            {
                error.WriteLine("--export-to needs a folder, e.g. --export-to kscript-docs");
                return 2;
            }
            if (options.Has("project"))
            {
                error.WriteLine("--export-to writes the KScript docs and --project writes this project's docs: use one at a time.");
                return 2;
            }

            var here = WorkingFolder.Current;
            DocsExportOptions exportOptions;
            try
            {
                exportOptions = options.Has("config")
                    ? DocsExportOptions.Read(System.IO.Path.GetFullPath(options.Value("config"), here))
                    : new DocsExportOptions();
            }
            catch (Exception config) when (config is FormatException || config is IOException || config is UnauthorizedAccessException)
            {
                error.WriteLine(config is FormatException ? config.Message : "Could not read " + options.Value("config") + ": " + config.Message);
                return 2;
            }
            // --hide adds to the config's list instead of replacing it.
            if (options.Has("hide")) exportOptions.Hide.AddRange(options.Value("hide").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            // Flag is null when --published is absent, so the config's value stays.
            if (options.Flag("published") is { } published) exportOptions.Published = published;
            if (options.Has("versions")) exportOptions.VersionsUrl = options.Value("versions");
            if (options.Has("stylesheet")) exportOptions.Stylesheet = options.Value("stylesheet");
            // A --syntax on the command line wins. The config's syntax is only read and checked
            // when none was given.
            if (syntax == null && exportOptions.Syntax != null && (syntax = NormalizeFormat(exportOptions.Syntax)) == null)
            {
                error.WriteLine("\"syntax\" in the config needs kscript or xml.");
                return 2;
            }

            // With no syntax chosen anywhere, the project's make.syntax decides, or "kscript"
            // outside a project.
            return Export(System.IO.Path.GetFullPath(folder, here), syntax ?? ProjectFormat(here), output, error, exportOptions);
        }

        if (options.Flag("project") ?? false) return ProjectDocsOutput.Start(WorkingFolder.Current, output, error);

        // The browser opens when --open is absent or set to anything but false.
        var openBrowser = !((options.Flag("open") ?? true) == false); // only --open=false keeps the browser closed
        // The query keeps the arguments' order. For example, "->map" and "sort" become
        // "/?q=-%3Emap%20sort".
        var terms = args.Where(arg => arg.StartsWith("->", StringComparison.Ordinal) || options.Positional.Contains(arg)).ToList();

        // The server keeps running until you stop it, and each run fills a fresh folder with
        // the site. Sweep out what earlier runs left behind.
        var chosen = port ?? FreePort(DefaultPort);
        // Only a port the user named is checked here, because FreePort has already tested the
        // preferred one.
        if (port != null && !IsFree(chosen))
        {
            error.WriteLine($"Port {chosen} is in use. Pick another with --port, or leave it out to use a free one.");
            return 1;
        }
        CleanUpOldSites();

        // A fresh folder per run keeps two servers running at once from sharing or deleting each
        // other's files.
        var site = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "kscript-docs-" + Guid.NewGuid().ToString("N"));
        try
        {
            var built = DocsSite.Build();
            built.Format = syntax ?? ProjectFormat(WorkingFolder.Current);
            built.WriteTo(site);
            var query = terms.Count == 0 ? string.Empty : "/?q=" + Uri.EscapeDataString(string.Join(" ", terms));

            // The host listens before it returns, so there is no window where the address isn't answering.
            var server = HttpServer.RunAsync(site, null, chosen, "localhost", error: null, stop: stop,
                handle: request => HandleApiAsync(request, chosen), report: url =>
                {
                    var docs = new CliOutput(output);
                    docs.NewLine();
                    docs.Info("KScript docs: " + url + query);
                    docs.NewLine();
                    docs.Comment("  Press Ctrl+C to stop.");
                    if (openBrowser) (open ?? OpenBrowser)(url + query);
                });
            return server.GetAwaiter().GetResult();
        }
        catch (IOException started)
        {
            ErrorReport.Write(error, "Could not start the docs server.", started);
            return 1;
        }
        finally { TryDelete(site); }
    }

    /// <summary>
    /// Writes the KScript docs as plain files into <paramref name="folder"/>: open its
    /// <c>index.html</c> in a browser, no server and no internet. Files already in the folder
    /// are replaced, and examples can't run there. <paramref name="format"/> chooses the syntax the
    /// examples are written in ("kscript" or "xml"); null means "kscript".
    /// <c>files</c> copies a folder's files next to the docs, and what
    /// <paramref name="options"/> says is what <c>--config</c> and <c>--hide</c> add up to.
    /// </summary>
    public static int Export(string folder, string format, TextWriter output, TextWriter error, DocsExportOptions options = null)
    {
        // A missing folder is fine because the export makes it. Only an existing file in the way
        // is refused.
        if (File.Exists(folder))
        {
            error.WriteLine(folder + " is a file. --export-to needs a folder (it is made if it doesn't exist).");
            return 1;
        }

        try
        {
            var site = DocsSite.Build();
            site.Format = format ?? "kscript";
            var customization = options ?? new DocsExportOptions();
            // Customize lists the hidden or replaced paths the docs don't have. If there are any,
            // nothing is written, so a typo can't leave a half-customized copy.
            var missing = site.Customize(customization);
            if (missing.Count > 0)
            {
                error.WriteLine("The docs have no " + string.Join(", ", missing) + ", so nothing was written. Check the paths: a page is /guide/editor, an entry /reference/ai#ask, and /reference/methods/* is every page under a path.");
                return 2;
            }

            var written = site.Export(folder);
            // The files are copied after the export and overwrite docs files at the same relative
            // path.
            if (customization.Files is { } files) CopyFolder(files, folder);
            var notice = new CliOutput(output);
            notice.NewLine();
            notice.Info($"Wrote {written} pages of KScript docs to {folder}");
            notice.NewLine();
            notice.Comment(customization.Published
                ? "  Put " + folder + " on your website, or open its index.html in a browser."
                : "  Open " + System.IO.Path.Combine(folder, "index.html") + " in a browser. They work offline; examples can't run there.");
            return 0;
        }
        catch (Exception export) when (export is IOException || export is UnauthorizedAccessException)
        {
            ErrorReport.Write(error, "Could not write the docs to " + folder + ".", export);
            return 1;
        }
    }

    // Copies the files folder the options name next to the docs. Anything under a name that
    // starts with a dot is left out.
    private static void CopyFolder(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var relative = System.IO.Path.GetRelativePath(from, file);
            var parts = relative.Split(System.IO.Path.DirectorySeparatorChar);
            // A dot on any segment skips the file, e.g. ".git/config" and also "img/.hidden.png".
            if (parts.Any(part => part.StartsWith('.'))) continue;
            var target = System.IO.Path.Combine(to, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
            File.Copy(file, target, overwrite: true);
        }
    }

    /// <summary>
    /// The docs for one project, for <c>kscript serve</c>: the same site as <c>kscript docs</c>
    /// plus a page about this project, kept up to date. The <c>Run</c> button and <c>Convert</c>
    /// work here too.
    /// </summary>
    public static async Task<int> ServeProjectAsync(string folder, ProjectConfig project, int? port, int sitePort, TextWriter output, TextWriter error, CancellationToken stop)
    {
        // When the project site already holds the preferred port (for example sitePort 4180), the
        // docs take a port the system picks, instead of asking for 4180 and falling back.
        var chosen = port ?? (DefaultPort == sitePort ? AnyFreePort() : FreePort(DefaultPort));
        // An explicit docs port equal to the site port is refused even if nothing is listening on
        // it yet.
        if (port != null && (port == sitePort || !IsFree(chosen)))
        {
            error.WriteLine($"Docs: port {chosen} is in use, so the docs aren't served. Pick another with --docs-port (or serve.docs_port in kscript.json).");
            return 1;
        }
        CleanUpOldSites();

        var site = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "kscript-docs-" + Guid.NewGuid().ToString("N"));
        try
        {
            var docs = new ProjectDocs(DocsSite.Build(), folder, project, site);
            return await HttpServer.RunAsync(site, null, chosen, "localhost", error: null, stop: stop,
                handle: request => { docs.Refresh(request.Path.Value); return HandleApiAsync(request, chosen); },
                report: url => output.WriteLine($"Docs for {docs.Guide.Name}: {url}/project (the KScript docs, with a page about this project)"));
        }
        catch (IOException started)
        {
            ErrorReport.Write(error, "Could not start the docs server.", started);
            return 1;
        }
        finally { TryDelete(site); }
    }

    /// <summary>The notation a string names ("kscript" or "xml"), or null for one it doesn't.</summary>
    internal static string NormalizeFormat(string format) => (format ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "kscript" => "kscript",
        "xml" => "xml",
        _ => null
    };

    /// <summary>The notation this project's make.syntax selects, or "kscript" with no project or none it names.</summary>
    internal static string ProjectFormat(string folder)
    {
        // A kscript.json that can't be read falls back to "kscript" rather than stopping the docs.
        try { return NormalizeFormat(ProjectConfig.FindAndLoad(folder)?.Make.Format) ?? "kscript"; }
        catch (ProjectConfigException) { return "kscript"; }
    }

    /// <summary>True when nothing is listening on the loopback port.</summary>
    internal static bool IsFree(int port)
    {
        try
        {
            // Only loopback binding is tried, so a port held only on another interface can still
            // count as free.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException) { return false; }
    }

    /// <summary>The preferred port if it is free, otherwise any free one.</summary>
    internal static int FreePort(int preferred) => IsFree(preferred) ? preferred : AnyFreePort();

    /// <summary>Lets the operating system pick a free port.</summary>
    internal static int AnyFreePort()
    {
        // Port 0 asks the operating system for an unused port, which is read back before the
        // listener stops.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Deletes the sites of earlier runs that are older than a day; a younger one may still be served.</summary>
    internal static void CleanUpOldSites()
    {
        try
        {
            foreach (var folder in Directory.EnumerateDirectories(System.IO.Path.GetTempPath(), "kscript-docs-*"))
                if (Directory.GetLastWriteTimeUtc(folder) < DateTime.UtcNow.AddDays(-1)) TryDelete(folder);
        }
        catch (Exception swept) when (swept is IOException || swept is UnauthorizedAccessException) { }
    }

    /// <summary>
    /// This is a replaceable field, so the delete step can be swapped without touching TryDelete.
    /// </summary>
    internal static Action<string> DeleteFolder = folder => Directory.Delete(folder, recursive: true);

    private static void TryDelete(string folder)
    {
        // A folder that can't be deleted is left in place. CleanUpOldSites retries it after a day.
        try { if (Directory.Exists(folder)) DeleteFolder(folder); }
        catch (Exception removed) when (removed is IOException || removed is UnauthorizedAccessException) { }
    }

    /// <summary>The process for the platform's "open this in the browser" command, one that returns right away.</summary>
    internal static ProcessStartInfo BrowserCommand(string url, bool windows, bool mac)
    {
        // On macOS and Linux the URL is an argument to open or xdg-open. Without the shell the URL
        // is not treated as a command.
        if (!windows) return new ProcessStartInfo(mac ? "open" : "xdg-open", url) { UseShellExecute = false };

        // On Windows the shell opens the URL itself.
        return new ProcessStartInfo(url) { UseShellExecute = true };
    }

    /// <summary>Opens a URL in the default browser and returns; the server keeps running.</summary>
    internal static void OpenBrowser(string url)
    {
        // Only the Process handle is disposed; the browser keeps running. A failure to start is
        // ignored so the server still serves the printed URL.
        try { StartProcess(BrowserCommand(url, OperatingSystem.IsWindows(), OperatingSystem.IsMacOS()))?.Dispose(); }
        catch (Exception started) when (started is System.ComponentModel.Win32Exception || started is InvalidOperationException || started is FileNotFoundException) { }
    }

    /// <summary>
    /// This is a replaceable field, used by OpenBrowser for every start.
    /// </summary>
    internal static Func<ProcessStartInfo, Process> StartProcess = Process.Start;

    /// <summary>
    /// <c>POST /api/run</c> and <c>POST /api/convert</c>: compile code sent in the page's own
    /// JSON body. <c>/run</c> gets back the output, the errors, the exit code and the time it
    /// took. <c>/convert</c> gets back the same program written in the other notation (the
    /// playground's Convert). <c>null</c> leaves every other request to the folder.
    /// </summary>
    internal static async Task<PageResult> HandleApiAsync(HttpRequest request, int port)
    {
        var path = request.Path.Value ?? "/";
        // Returning null lets the folder serve every non-API path. Only /api/ paths get JSON
        // answers, including 404 and 405.
        if (!path.StartsWith("/api/", StringComparison.Ordinal)) return null;
        if (path != "/api/run" && path != "/api/convert") return Json(404, new JsonObject { ["error"] = "There is no such API." });
        if (!HttpMethods.IsPost(request.Method)) return Json(405, new JsonObject { ["error"] = "POST only." });
        // Both checks must pass. The header has to be exactly "1", and a host or origin outside
        // this machine's loopback names is refused even when the header is present.
        if (!IsLocal(request, port) || request.Headers[RunHeader].ToString() != "1")
            return Json(403, new JsonObject { ["error"] = "Examples can only be run from the docs pages." });

        JsonElement body;
        try
        {
            using var reader = new StreamReader(request.Body, Encoding.UTF8);
            // The buffer holds 128 KiB plus 1 KiB of characters (132,096). ReadBlockAsync fills it
            // completely whenever the body is at least that long, so a full buffer means "too
            // long". A body of exactly 132,096 characters is refused as well, because nothing
            // shows whether more would have followed.
            var buffer = new char[128 * 1024 + 1024];
            var length = await reader.ReadBlockAsync(buffer, 0, buffer.Length);
            if (length == buffer.Length) return Json(413, new JsonObject { ["error"] = "The example is too long to run here." });
            body = JsonDocument.Parse(new string(buffer, 0, length)).RootElement;
        }
        catch (JsonException)
        {
            return Json(400, new JsonObject { ["error"] = "Send JSON: { \"code\": \"...\" }." });
        }

        var code = Field(body, "code");
        if (code == null) return Json(400, new JsonObject { ["error"] = "Send JSON: { \"code\": \"...\" }." });

        if (path == "/api/convert")
        {
            // The playground's Convert, in the docs: write the fields in the other notation.
            var to = Field(body, "to") == "kscript" ? "kscript" : "xml";
            var converted = Playground.Convert(code, to);
            return converted == null
                ? Json(422, new JsonObject { ["error"] = "This code can't be converted to " + (to == "kscript" ? ".kscript" : "XML") + " until it parses. Run it to see the problem." })
                : Json(200, new JsonObject { ["code"] = converted });
        }

        // Playground.Run is synchronous. Running it on the thread pool keeps the request handler
        // from blocking while the code compiles and runs.
        var result = await Task.Run(() => Playground.Run(code, Field(body, "format"), Field(body, "input")));
        return Json(200, new JsonObject
        {
            ["output"] = result.Output,
            ["error"] = result.Error,
            ["exit_code"] = result.ExitCode,
            ["ms"] = result.Milliseconds,
            ["truncated"] = result.Truncated
        });
    }

    // A POST counts only when it is addressed to a loopback host and, if it names an origin,
    // comes from a page on this server's port. The loopback hosts are the same machine, named
    // different ways.
    internal static bool IsLocal(HttpRequest request, int port)
    {
        var host = request.Host.Host;
        // Both the bracketed and the bare IPv6 loopback forms are accepted. Any other host name,
        // including a LAN address of this machine, is refused.
        if (host != "localhost" && host != "127.0.0.1" && host != "[::1]" && host != "::1") return false;
        var origin = request.Headers.Origin.ToString();
        // An empty Origin is accepted, because requests sent without that header carry none.
        // Otherwise the origin must be plain http on this server's own port, so an https origin or
        // one on another port (the project site's, say) is refused.
        return origin.Length == 0 || origin == $"http://localhost:{port}" || origin == $"http://127.0.0.1:{port}" || origin == $"http://[::1]:{port}";
    }

    /// <summary>
    /// A field that is missing or not a JSON string reads as null, so a numeric "code" is treated
    /// like no code.
    /// </summary>
    private static string Field(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    private static PageResult Json(int status, JsonObject value) => new()
    {
        Status = status,
        ContentType = "application/json; charset=utf-8",
        Body = value.ToJsonString(),
        Headers = { ["Cache-Control"] = "no-store" }
    };

    // The docs site of one project: its page about the project is written again when the
    // project's code changes.
    internal sealed class ProjectDocs
    {
        private readonly DocsSite site;
        private readonly string folder;
        private readonly ProjectConfig project;
        private readonly string output;
        private readonly object gate = new();

        public ProjectDocs(DocsSite site, string folder, ProjectConfig project, string output)
        {
            this.site = site;
            this.folder = folder;
            this.project = project;
            this.output = output;
            Guide = ProjectGuide.Read(folder, project);
            // The site uses the notation the project's guide records, not the --syntax option.
            site.Format = Guide.Format;
            site.SetProject(Guide);
            site.WriteTo(output);
        }

        public ProjectGuide Guide { get; private set; }

        /// <summary>Regenerates the page and its search entry when the code behind it changed; later requests reload both.</summary>
        public bool Refresh(string path)
        {
            // Only the project page and the search index depend on the project's code, so other
            // requests never trigger a rescan.
            if (path != "/project" && path != "/assets/search.json") return false;
            // The lock makes the stamp check and the two file writes one step, so concurrent
            // requests can't write the same files at once.
            lock (gate)
            {
                // An unchanged stamp means the files on disk are current.
                if (ProjectGuide.Changes(folder, project) == Guide.Stamp) return false;
                Guide = ProjectGuide.Read(folder, project);
                site.SetProject(Guide);
                // The page and the search index are rewritten together, so search never points at
                // a stale project page.
                File.WriteAllText(System.IO.Path.Combine(output, "_pages", DocsSite.PageFile("/project")), site.Render(site.Find("/project")));
                File.WriteAllText(System.IO.Path.Combine(output, "assets", "search.json"), site.SearchJson());
                return true;
            }
        }
    }
}

/*
 * Implements the 'kscript ide' subcommands. It finds each editor's command line launcher on PATH
 * or in per-OS install folders, then installs, removes or updates the extension by running that
 * launcher with --install-extension, --uninstall-extension or --list-extensions. Every
 * environment, file, process and network access goes through an IIdeHost, so Run, Detect and
 * UpdateInstalledAsync can be driven by another host; SystemIdeHost is the real one. The .vsix
 * comes either from a --vsix path or from a GitHub release that is downloaded to the temp folder
 * and deleted once the launchers have run. Exit codes are 0 for success, 1 for a failed editor or
 * download, and 2 for bad arguments.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using KScript.Runtime;
using KScript.Updates;

namespace KScript.Ide;

// Connects the KScript language service to an editor.
//
// VS Code based editors get the KScript extension. Any other editor with LSP support runs the
// language server by launching 'kscript lsp' (see 'kscript ide config' for each one's settings).
// VS Code, Cursor, VSCodium and Windsurf share one extension model, so the same .vsix works in
// each of them.
public static class IdeCommand
{
  // The publisher plus the extension name. Extension ids are compared case insensitively.
  public const string ExtensionId = "jallenix.kscript";
  /// <summary>
  /// Name of the release asset DownloadExtensionAsync looks for; only an asset whose name equals
  /// this exactly is downloaded.
  /// </summary>
  public const string AssetName = "kscript-vscode.vsix";

  /// <summary>
  /// Each row gives the id, the display name and the launcher command, then the lists FindLauncher
  /// reads as MacApps, WindowsFolders and LinuxPaths, so the order of the arrays matters.
  /// </summary>
  public static readonly IReadOnlyList<Editor> Editors = new Editor[]
  {
    new(
      "vscode", "Visual Studio Code", "code",
      new[] { "Visual Studio Code.app" }, new[] { @"Microsoft VS Code" },
      new[] { "/usr/bin/code", "/usr/share/code/bin/code", "/snap/bin/code" },
      new[] { "code", "vs-code" }
    ),
    new(
      "insiders", "Visual Studio Code - Insiders", "code-insiders",
      new[] { "Visual Studio Code - Insiders.app" }, new[] { @"Microsoft VS Code Insiders" },
      new[] { "/usr/bin/code-insiders", "/snap/bin/code-insiders" },
      new[] { "vscode-insiders" }
    ),
    new(
      "cursor", "Cursor", "cursor",
      new[] { "Cursor.app" }, new[] { @"cursor\resources\app" },
      new[] { "/usr/bin/cursor", "/opt/Cursor/resources/app/bin/cursor" }, Array.Empty<string>()
    ),
    new(
      "vscodium", "VSCodium", "codium",
      new[] { "VSCodium.app" }, new[] { "VSCodium" },
      new[] { "/usr/bin/codium", "/snap/bin/codium" }, new[] { "codium" }
    ),
    new(
      "windsurf", "Windsurf", "windsurf",
      new[] { "Windsurf.app" }, new[] { "Windsurf" }, new[] { "/usr/bin/windsurf" },
      Array.Empty<string>()
    ),
  };

  // Editors that aren't VS Code based: 'kscript ide config <name>' prints each one's
  // language server settings.
  public static readonly IReadOnlyDictionary<string, string> OtherEditors =
    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
      ["neovim"] = """
      Neovim 0.11+ (add to init.lua):

      vim.filetype.add({ pattern = { ['.*%.ks%.xml'] = 'kscriptxml' }, extension = { kscript = 'kscript' } })
      vim.lsp.config('kscript', { cmd = { 'kscript', 'lsp' }, filetypes = { 'kscript', 'kscriptxml' }, root_markers = { 'kscript.json', '.git' } })
      vim.lsp.enable('kscript')
      -- Optional: XML highlighting for the XML form (.ks.xml)
      vim.treesitter.language.register('xml', 'kscriptxml')
      """,
      ["helix"] = """
      Helix (add to ~/.config/helix/languages.toml):

      [language-server.kscript]
      command = "kscript"
      args = ["lsp"]

      [[language]]
      name = "kscript"
      scope = "source.kscript"
      file-types = ["kscript"]
      roots = ["kscript.json", ".git"]
      language-servers = ["kscript"]

      [[language]]
      name = "kscript-xml"
      scope = "text.xml.kscript"
      file-types = [{ glob = "*.ks.xml" }]
      roots = ["kscript.json", ".git"]
      language-servers = ["kscript"]
      grammar = "xml"
      """,
      ["sublime"] = """
      Sublime Text (install the LSP package, then Preferences > Package Settings > LSP > Settings):

      {
        "clients": {
          "kscript": {
            "enabled": true,
            "command": ["kscript", "lsp"],
            "selector": "source.kscript | text.xml"
          }
        }
      }

      Sublime Text has no syntax for .kscript files, so the language server would not start for them. Save this as
      KScript.sublime-syntax in Packages/User (Preferences > Browse Packages):

      %YAML 1.2
      ---
      name: KScript
      file_extensions: [kscript]
      scope: source.kscript
      contexts:
        main: []
      """,
      ["emacs"] = """
      Emacs 29+ with Eglot (add to init.el):

      (define-derived-mode kscript-mode prog-mode "KScript")
      (define-derived-mode kscript-xml-mode nxml-mode "KScript XML")
      (add-to-list 'auto-mode-alist '("\\.kscript\\'" . kscript-mode))
      (add-to-list 'auto-mode-alist '("\\.ks\\.xml\\'" . kscript-xml-mode))
      (with-eval-after-load 'eglot
        (add-to-list 'eglot-server-programs '((kscript-mode kscript-xml-mode) "kscript" "lsp")))
      (add-hook 'kscript-mode-hook #'eglot-ensure)
      (add-hook 'kscript-xml-mode-hook #'eglot-ensure)
      """,
    };

  /// <summary>
  /// Dispatches on the first argument and falls back to list when there are no arguments; the
  /// remaining arguments go to the subcommand. Install is async and is blocked on here so that Run
  /// stays synchronous. A new SystemIdeHost is used when no host is passed.
  /// </summary>
  public static int Run(string[] args, TextWriter output, TextWriter error, IIdeHost? host = null)
  {
    host ??= new SystemIdeHost();
    var command = args.Length > 0 ? args[0] : "list";
    var rest = args.Skip(1).ToArray();

    switch (command)
    {
      case "list":
        return List(output, host);
      case "install":
        return Install(rest, output, error, host).GetAwaiter().GetResult();
      case "uninstall":
        return Uninstall(rest, output, error, host);
      case "config":
        return Config(rest, output, error);
      case "help":
      case "--help":
      case "-h":
        PrintUsage(output);
        return 0;
      // Unknown subcommands print the usage to the error writer and return 2, the same code as
      // other argument errors.
      default:
        error.WriteLine($"Unknown ide command '{command}'.");
        PrintUsage(error);
        return 2;
    }
  }

  static void PrintUsage(TextWriter output)
  {
    output.WriteLine("Usage: kscript ide [list]                                   Show the editors kscript can set up.");
    output.WriteLine("       kscript ide install [editor...] [--vsix <file>] [--version <tag>]");
    output.WriteLine("                                                        Install the KScript extension (all detected editors by default).");
    output.WriteLine("       kscript ide uninstall [editor...]                 Remove the KScript extension.");
    // The config line lists the OtherEditors keys, so adding a dictionary entry also updates this
    // help text.
    output.WriteLine($"       kscript ide config <editor>                       Print language server settings for {string.Join(", ", OtherEditors.Keys)}.");
    output.WriteLine($"Editors: {string.Join(", ", Editors.Select(e => e.Id))}");
  }

  // --- Listing and detecting ---

  static int List(TextWriter output, IIdeHost host)
  {
    // Detection runs once, and each table row then picks its own result out of that list by
    // comparing the Editor.
    var detected = Detect(host);
    output.WriteLine("Editors for the KScript extension:");
    foreach (var editor in Editors)
    {
      var found = detected.FirstOrDefault(d => d.Editor == editor);
      // Padding the id to 10 and the name to 31 characters lines up the launcher column; an editor
      // that wasn't detected shows 'not found'.
      output.WriteLine($"  {editor.Id,-10} {editor.Name,-31} {found?.Launcher ?? "not found"}");
    }

    output.WriteLine();
    output.WriteLine(detected.Count > 0
      ? "Run: kscript ide install"
      : "No supported editor found. Install VS Code, Cursor, VSCodium or Windsurf, or use kscript ide install --vsix with your editor.");
    output.WriteLine($"Other editors ({string.Join(", ", OtherEditors.Keys)}): kscript ide config <editor>");
    return 0;
  }

  // Prints the language server settings. There is no extension for these editors;
  // 'kscript lsp' speaks LSP over stdio.
  static int Config(string[] args, TextWriter output, TextWriter error)
  {
    // The first argument that doesn't start with '--' is the editor name and flags are ignored. If
    // no such argument is left, the usage is printed and 2 returned.
    var name = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));
    if (name is null)
    {
      error.WriteLine($"Usage: kscript ide config <{string.Join("|", OtherEditors.Keys)}>");
      return 2;
    }

    // nvim and vim, in any case, are accepted as names for the neovim entry.
    if (name.Equals("nvim", StringComparison.OrdinalIgnoreCase) || name.Equals("vim", StringComparison.OrdinalIgnoreCase))
    {
      name = "neovim";
    }

    // The lookup ignores case because the dictionary was built with OrdinalIgnoreCase.
    if (OtherEditors.TryGetValue(name, out var settings))
    {
      output.WriteLine(settings);
      return 0;
    }

    // For an extension-based editor the settings are not printed. Instead it points to the install
    // command and still returns 0.
    if (Editors.Any(e => e.Matches(name)))
    {
      output.WriteLine($"{name} uses the KScript extension. Run: kscript ide install {name}");
      return 0;
    }

    error.WriteLine($"No settings for '{name}'. Any editor with LSP support works: run \"kscript lsp\" as the language server over stdio for *.kscript and *.ks.xml files.");
    return 2;
  }

  /// <summary>
  /// Returns the editors whose launcher FindLauncher finds, in table order; an empty list means no
  /// editor was found.
  /// </summary>
  public static List<DetectedEditor> Detect(IIdeHost host)
  {
    var found = new List<DetectedEditor>();
    foreach (var editor in Editors)
    {
      var launcher = FindLauncher(editor, host);
      if (launcher is not null)
      {
        found.Add(new DetectedEditor(editor, launcher));
      }
    }

    return found;
  }

  internal static string? FindLauncher(Editor e, IIdeHost host)
  {
    // On Windows, PATH is split on ';' and the launcher is looked for as Cli.cmd and then Cli.exe.
    // Elsewhere PATH is split on ':' and the bare Cli name is used.
    var separator = host.IsWindows ? ';' : ':';
    var names = host.IsWindows ? new[] { e.Cli + ".cmd", e.Cli + ".exe" } : new[] { e.Cli };

    // On PATH first: this is how the launcher is supposed to be used, and it covers package managers and winget.
    foreach (var directory in (host.GetEnvironmentVariable("PATH") ?? string.Empty).Split(separator, StringSplitOptions.RemoveEmptyEntries))
    {
      foreach (var name in names)
      {
        // Quotes around a PATH entry are trimmed first. For example, with PATH 'C:\bin;"D:\tools"'
        // and Cli 'code', the checks go C:\bin\code.cmd, C:\bin\code.exe, D:\tools\code.cmd.
        var candidate = Path.Combine(directory.Trim('"'), name);
        if (host.FileExists(candidate))
        {
          return candidate;
        }
      }
    }

    // Then the editors' install folders, for launchers that aren't on PATH.
    IEnumerable<string> bundled;
    // On macOS each app bundle is looked for in /Applications and then in the user's own
    // Applications folder under HOME, with the launcher at Contents/Resources/app/bin.
    if (host.IsMacOS)
    {
      var home = host.GetEnvironmentVariable("HOME") ?? string.Empty;
      bundled = e.MacApps.SelectMany(app => new[] { "/Applications", Path.Combine(home, "Applications") }
        .Select(root => Path.Combine(root, app, "Contents", "Resources", "app", "bin", e.Cli)));
    }
    else if (host.IsWindows)
    {
      // The Windows roots are LOCALAPPDATA\Programs, ProgramFiles and ProgramFiles(x86), skipping
      // any that are unset or empty. Each editor folder is tried under every root in that order,
      // ending in bin\<Cli>.cmd.
      var roots = new[]
      {
        host.GetEnvironmentVariable("LOCALAPPDATA") is { } local ? Path.Combine(local, "Programs") : null,
        host.GetEnvironmentVariable("ProgramFiles"),
        host.GetEnvironmentVariable("ProgramFiles(x86)"),
      }.Where(r => !string.IsNullOrEmpty(r)).ToArray();
      bundled = e.WindowsFolders.SelectMany(folder => roots.Select(root => Path.Combine(root!, folder, "bin", e.Cli + ".cmd")));
    }
    else
    {
      // Other systems use the fixed absolute launcher paths from the table.
      bundled = e.LinuxPaths;
    }

    // The first candidate that exists wins; the sequence is lazy, so no paths are checked after
    // it.
    return bundled.FirstOrDefault(host.FileExists);
  }

  /// <summary>
  /// Turns the requested names into detected editors. With no names it returns every detected
  /// editor, or (null, 1) if there are none. With names, each one must match a table entry and be
  /// detected; otherwise the first problem is reported and (null, 1) is returned without acting on
  /// any editor. A name given twice adds its editor twice.
  /// </summary>
  static (List<DetectedEditor>? Targets, int ExitCode) ChooseEditors(IEnumerable<string> names, TextWriter error, IIdeHost host)
  {
    var detected = Detect(host);
    var requested = names.ToList();

    if (requested.Count == 0)
    {
      if (detected.Count == 0)
      {
        error.WriteLine("No supported editor found (VS Code, Cursor, VSCodium, Windsurf). Install one, or put its command line launcher (such as 'code') on your PATH.");
        error.WriteLine($"Other editors: kscript ide config <{string.Join("|", OtherEditors.Keys)}>");
        return (null, 1);
      }

      return (detected, 0);
    }

    var targets = new List<DetectedEditor>();
    foreach (var name in requested)
    {
      var editor = Editors.FirstOrDefault(e => e.Matches(name));
      if (editor is null)
      {
        // Names that belong to OtherEditors, or nvim and vim, get a pointer to 'kscript ide
        // config' instead of the unknown-editor message.
        error.WriteLine(OtherEditors.ContainsKey(name) || name is "nvim" or "vim"
          ? $"{name} doesn't use extensions. Run: kscript ide config {name}"
          : $"Unknown editor '{name}'. Supported: {string.Join(", ", Editors.Select(e => e.Id))}.");
        return (null, 1);
      }

      var found = detected.FirstOrDefault(d => d.Editor == editor);
      if (found is null)
      {
        error.WriteLine($"{editor.Name} wasn't found. Put its '{editor.Cli}' command on your PATH (in the editor: Command Palette > Shell Command: Install '{editor.Cli}' command in PATH).");
        return (null, 1);
      }

      targets.Add(found);
    }

    return (targets, 0);
  }

  // --- Installing ---

  static async Task<int> Install(string[] args, TextWriter output, TextWriter error, IIdeHost host)
  {
    string? vsix = null;
    string? tag = null;
    var names = new List<string>();
    for (var i = 0; i < args.Length; i++)
    {
      // --vsix, --version and --tag each take the next argument as their value, and anything else
      // is an editor name; --version and --tag are the same option.
      if (args[i] is "--vsix" or "--version" or "--tag")
      {
        // A flag given as the last argument has no value, which is a usage error (2).
        if (i + 1 >= args.Length)
        {
          error.WriteLine($"{args[i]} needs a value.");
          return 2;
        }

        if (args[i] == "--vsix")
        {
          vsix = args[++i];
        }
        else
        {
          tag = args[++i];
          // A tag without a leading 'v' gets one, so '1.2.0' becomes 'v1.2.0', matching the
          // release tag form DownloadExtensionAsync looks up.
          tag = tag.StartsWith("v", StringComparison.Ordinal) ? tag : "v" + tag;
        }
      }
      else
      {
        names.Add(args[i]);
      }
    }

    // Editors are chosen before any download, so an unknown or undetected editor fails without
    // touching the network.
    var (targets, stop) = ChooseEditors(names, error, host);
    if (targets is null)
    {
      return stop;
    }

    // Only a downloaded temp file is deleted afterward; a file given with --vsix is left in place.
    var cameFromGitHub = false;
    if (vsix is not null)
    {
      if (!host.FileExists(vsix))
      {
        error.WriteLine($"{vsix} doesn't exist.");
        return 2;
      }

      vsix = Path.GetFullPath(vsix);
    }
    else
    {
      (vsix, var releaseTag) = await host.DownloadExtensionAsync(tag, error);
      // DownloadExtensionAsync has already written its reason to error when it returns no file, so
      // only the exit code is left to give.
      if (vsix is null)
      {
        return 1;
      }

      output.WriteLine($"Downloaded the KScript extension from release {releaseTag}.");
      cameFromGitHub = true;
    }

    var failures = 0;
    try
    {
      foreach (var editor in targets)
      {
        // --force is passed so that an extension already installed in the editor is replaced.
        var (code, log) = host.Run(editor.Launcher, new[] { "--install-extension", vsix, "--force" });
        if (code == 0)
        {
          output.WriteLine($"Installed the KScript extension in {editor.Editor.Name}.");
        }
        else
        {
          // A failing editor doesn't stop the loop, so the rest are still tried; any failure makes
          // the exit code 1.
          failures++;
          error.WriteLine($"{editor.Editor.Name} couldn't install the extension (exit code {code}): {log.Trim()}");
        }
      }
    }
    finally
    {
      // The delete sits in a finally so the downloaded file is removed even when the loop ends
      // early by an exception.
      if (cameFromGitHub)
      {
        try
        {
          File.Delete(vsix);
        }
        catch
        {
          // The copy in the temp folder is kept; the editor has already read it.
        }
      }
    }

    // The reload hint is printed only when every editor succeeded.
    if (failures == 0)
    {
      output.WriteLine("Reload the editor window to start it. The extension uses this kscript for errors, completion and hover; keep it current with kscript update.");
    }

    return failures > 0 ? 1 : 0;
  }

  // --- Updating ---

  // The KScript extension installed for an editor, as its version, with the error text when the
  // editor's extension list couldn't be read.
  internal static (string? Version, string? Error) InstalledVersion(DetectedEditor editor, IIdeHost host)
  {
    // Reads the editor's extension list, one extension per line in the form id@version.
    var (code, log) = host.Run(editor.Launcher, new[] { "--list-extensions", "--show-versions" });
    if (code != 0)
    {
      return (null, $"{editor.Editor.Name} couldn't list its extensions (exit code {code}): {log.Trim()}");
    }

    var prefix = ExtensionId + "@";
    // Lines are trimmed, which also drops a trailing carriage return. The first line starting with
    // the extension id plus '@', in any case, gives the version after the '@', so a line ending in
    // '@0.3.1' yields '0.3.1'. No such line gives (null, null), meaning the extension isn't
    // installed.
    var line = log.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    return (line?[prefix.Length..], null);
  }

  // Reinstalls the extension in every editor that has it installed at a different version, or at
  // any version when forced. An editor without the extension installed isn't changed. With
  // checkOnly, only reports which editors would be updated.
  public static async Task<int> UpdateInstalledAsync(string tag, bool force, bool checkOnly, TextWriter output, TextWriter error, IIdeHost host)
  {
    // Leading 'v' characters are dropped so the tag compares with installed versions; 'v1.4.0' is
    // wanted as '1.4.0'.
    var wanted = tag.TrimStart('v');
    SelfUpdater.TryParseVersion(wanted, out var wantedVersion);

    var failures = 0;
    var stale = new List<(DetectedEditor Editor, string Installed)>();
    // An editor whose list can't be read counts as a failure but the others are still checked; an
    // editor without the extension is skipped.
    foreach (var editor in Detect(host))
    {
      var (installed, readError) = InstalledVersion(editor, host);
      if (readError is not null)
      {
        failures++;
        error.WriteLine(readError);
        continue;
      }

      if (installed is null)
      {
        continue;
      }

      // An editor is up to date only when its version parses, equals the wanted one and force is
      // off; anything else is stale. With wanted 1.5.0, an installed 1.4.0 is stale, and with
      // force an installed 1.5.0 is stale too.
      if (SelfUpdater.TryParseVersion(installed, out var installedVersion) && installedVersion == wantedVersion && !force)
      {
        output.WriteLine($"The KScript extension in {editor.Editor.Name} is up to date ({installed}).");
      }
      else
      {
        stale.Add((editor, installed));
      }
    }

    // With checkOnly nothing is downloaded and 0 is returned, even if some extension lists
    // couldn't be read.
    if (checkOnly)
    {
      foreach (var (editor, installed) in stale)
      {
        output.WriteLine($"The KScript extension in {editor.Editor.Name} is {installed}; kscript update will install {wanted}.");
      }

      return 0;
    }

    // When nothing is stale there is no download, but the exit code still reflects read failures.
    if (stale.Count == 0)
    {
      return failures > 0 ? 1 : 0;
    }

    // The release tag reported by the download is dropped; the messages use the wanted version.
    var (vsix, _) = await host.DownloadExtensionAsync(tag, error);
    if (vsix is null)
    {
      return 1;
    }

    var updated = 0;
    try
    {
      foreach (var (editor, installed) in stale)
      {
        var (code, log) = host.Run(editor.Launcher, new[] { "--install-extension", vsix, "--force" });
        if (code == 0)
        {
          updated++;
          // When the installed string equals the wanted one, the install was a forced reinstall
          // and is reported that way.
          output.WriteLine(installed == wanted
            ? $"Reinstalled the KScript extension {wanted} in {editor.Editor.Name}."
            : $"Updated the KScript extension in {editor.Editor.Name}: {installed} -> {wanted}");
        }
        else
        {
          failures++;
          error.WriteLine($"{editor.Editor.Name} couldn't update the extension (exit code {code}): {log.Trim()}");
        }
      }
    }
    finally
    {
      // Here the file always came from the download, so it is always deleted, even when a launcher
      // throws.
      try
      {
        File.Delete(vsix);
      }
      catch
      {
        // The copy in the temp folder is kept; the editor has already read it.
      }
    }

    if (updated > 0)
    {
      output.WriteLine("Reload the editor window to use the new extension.");
    }

    return failures > 0 ? 1 : 0;
  }

  static int Uninstall(string[] args, TextWriter output, TextWriter error, IIdeHost host)
  {
    // Flags are dropped so that only editor names reach ChooseEditors; with no names, every
    // detected editor is targeted.
    var (targets, stop) = ChooseEditors(args.Where(a => !a.StartsWith("--", StringComparison.Ordinal)), error, host);
    if (targets is null)
    {
      return stop;
    }

    var failures = 0;
    foreach (var editor in targets)
    {
      var (code, log) = host.Run(editor.Launcher, new[] { "--uninstall-extension", ExtensionId });
      if (code == 0)
      {
        output.WriteLine($"Removed the KScript extension from {editor.Editor.Name}.");
      }
      else if (log.Contains("not installed", StringComparison.OrdinalIgnoreCase))
      {
        output.WriteLine($"The KScript extension isn't installed in {editor.Editor.Name}.");
      }
      else
      {
        failures++;
        error.WriteLine($"{editor.Editor.Name} couldn't remove the extension (exit code {code}): {log.Trim()}");
      }
    }

    return failures > 0 ? 1 : 0;
  }
}

// The system implementation: real files, real processes, real GitHub.
public sealed class SystemIdeHost : IIdeHost
{
  /// <summary>
  /// Kept for every download. Each HttpClient is created with disposeHandler false, so disposing
  /// the client doesn't dispose this handler.
  /// </summary>
  readonly HttpMessageHandler handler;
  /// <summary>
  /// Owner/name path of the repository whose releases are searched; the public constructor reads
  /// KSCRIPT_REPO and falls back to a fixed default.
  /// </summary>
  readonly string repository;
  readonly string currentVersion;
  /// <summary>
  /// Optional bearer token, read from GITHUB_TOKEN by the public constructor; when it is set, it is
  /// sent with every request.
  /// </summary>
  readonly string? token;

  // 3 minutes.
  internal int RunTimeoutMilliseconds { get; set; } = 180_000;

  public SystemIdeHost()
    : this(new HttpClientHandler(), Environment.GetEnvironmentVariable("KSCRIPT_REPO") ?? "jallenix/kscript", SelfUpdater.CurrentVersion, Environment.GetEnvironmentVariable("GITHUB_TOKEN"))
  {
  }

  /// <summary>
  /// Takes every outside input as a parameter, so a caller can supply its own handler, repository,
  /// version and token instead of the process environment.
  /// </summary>
  internal SystemIdeHost(HttpMessageHandler handler, string repository, string currentVersion, string? token)
  {
    this.handler = handler;
    this.repository = repository;
    this.currentVersion = currentVersion;
    this.token = token;
  }

  public string? GetEnvironmentVariable(string name) => Environment.GetEnvironmentVariable(name);
  public bool FileExists(string path) => File.Exists(path);
  public bool IsWindows => OperatingSystem.IsWindows();
  public bool IsMacOS => OperatingSystem.IsMacOS();

  /// <summary>
  /// Runs a launcher and returns its exit code with its combined output. A start failure comes back
  /// as -1 with the exception message, so callers get a result instead of an exception.
  /// </summary>
  public (int ExitCode, string Output) Run(string fileName, IEnumerable<string> arguments)
  {
    // ArgumentList quotes every argument for the OS, so paths and flags go through as given.
    var startInfo = new ProcessStartInfo(fileName)
    {
      RedirectStandardOutput = true,
      RedirectStandardError = true,
      UseShellExecute = false,
      CreateNoWindow = true,
    };
    foreach (var argument in arguments)
    {
      startInfo.ArgumentList.Add(argument);
    }

    try
    {
      using var process = Process.Start(startInfo)!;
      // Both streams start being read before the wait, because a child that fills an unread pipe
      // would block and never exit.
      var stdout = process.StandardOutput.ReadToEndAsync();
      var stderr = process.StandardError.ReadToEndAsync();
      // After RunTimeoutMilliseconds the whole process tree is killed and -1 with 'Timed out.' is
      // returned.
      if (!process.WaitForExit(RunTimeoutMilliseconds))
      {
        try
        {
          process.Kill(entireProcessTree: true);
        }
        catch
        {
          // The process is already gone.
        }

        return (-1, "Timed out.");
      }

      // The output is all of stdout followed by all of stderr, not interleaved in time order.
      return (process.ExitCode, stdout.Result + stderr.Result);
    }
    catch (Exception ex)
    {
      return (-1, ex.Message);
    }
  }

  /// <summary>
  /// Finds a release that carries AssetName and downloads that asset into the temp folder,
  /// returning the file path and release tag. On failure it returns (null, null) after writing the
  /// reason to error.
  /// </summary>
  public async Task<(string? File, string? Tag)> DownloadExtensionAsync(string? tag, TextWriter error)
  {
    var repo = repository;
    using var http = new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromMinutes(5) };
    http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("kscript-ide", currentVersion));
    http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
    if (!string.IsNullOrEmpty(token))
    {
      http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    // Candidate releases, in order: only the given tag; or, without one, the tag for this
    // kscript's own version (when it parses and isn't a 0.0.0 build) and then the latest release,
    // shown as null. Version 1.2.0 tries v1.2.0 and then latest.
    var tags = new List<string?>();
    if (tag is not null)
    {
      tags.Add(tag);
    }
    else
    {
      if (SelfUpdater.TryParseVersion(currentVersion, out _) && !currentVersion.StartsWith("0.0.0", StringComparison.Ordinal))
      {
        tags.Add("v" + currentVersion);
      }

      tags.Add(null);
    }

    try
    {
      foreach (var candidate in tags)
      {
        var url = candidate is null
          ? $"https://api.github.com/repos/{repo}/releases/latest"
          : $"https://api.github.com/repos/{repo}/releases/tags/{Uri.EscapeDataString(candidate)}";
        using var response = await http.GetAsync(url);
        // A 404 moves on to the next candidate, so a missing version tag falls back to the latest
        // release.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
          continue;
        }

        // 403 and 429 are reported as rate limiting and end the search, with no fallback.
        if (response.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.TooManyRequests)
        {
          error.WriteLine("GitHub refused the request (rate limit). Try again later, or set GITHUB_TOKEN.");
          return (null, null);
        }

        // Any other non-success status throws HttpRequestException, which the catch below reports
        // as failing to reach GitHub.
        response.EnsureSuccessStatusCode();

        string? download;
        using (var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync()))
        {
          var releaseTag = json.RootElement.GetProperty("tag_name").GetString()!;
          download = json.RootElement.GetProperty("assets").EnumerateArray()
            .Where(a => a.GetProperty("name").GetString() == IdeCommand.AssetName)
            .Select(a => a.GetProperty("browser_download_url").GetString())
            .FirstOrDefault();
          // A release without the asset also moves on to the next candidate.
          if (download is null)
          {
            continue;
          }

          // The release tag plus a new GUID gives each download its own file name, so repeated
          // downloads don't overwrite one another.
          var file = Path.Combine(Path.GetTempPath(), $"kscript-{releaseTag}-{Guid.NewGuid():N}.vsix");
          await using var source = await http.GetStreamAsync(download);
          await using var target = File.Create(file);
          await source.CopyToAsync(target);
          return (file, releaseTag!);
        }
      }
    }
    catch (HttpRequestException exception)
    {
      ErrorReport.Write(error, "Could not reach GitHub.", exception);
      return (null, null);
    }

    // Reached when every candidate was a 404 or had no matching asset.
    error.WriteLine(tag is not null
      ? $"Release {tag} has no {IdeCommand.AssetName}."
      : $"No release of {repo} has the editor extension ({IdeCommand.AssetName}) yet. It ships with each release after v0.1.0.");
    return (null, null);
  }
}

using System.Text;
using KScript.Language.Outputs;
using KScript.Projects;
using KScript.Runtime;

namespace KScript.Docs;

/// <summary>writes what the project's own scripts declare to `.kscript/docs/project.md`; `kscript serve --with-docs`
/// shows the same as a page.</summary>
public sealed class ProjectDocsOutput : IProjectOutput
{
  /// <summary>the folder — `./.kscript/docs` — that opts a project in.</summary>
  public const string Folder = ".kscript/docs";

  /// <summary>the project-relative file the output writes. It lives under `.kscript/docs/` with the opt-in.</summary>
  public const string File = Folder + "/project.md";

  /// <summary>the output's name.</summary>
  public string Name => "docs";

  /// <summary>the folder is the opt-in.</summary>
  public bool IsEnabled(string root) => root != null && Directory.Exists(Path.Combine(root, Folder));

  /// <summary>every project-relative path under the folder.</summary>
  public bool Owns(string relative) => relative.StartsWith(Folder + "/", StringComparison.Ordinal);

  /// <summary>re-renders `.kscript/docs/project.md` from the project's own scripts. Returns the file's
  /// project-relative path once when writing it changed something (or would, when only checking), none when
  /// the docs were already up to date.</summary>
  public IReadOnlyList<string> Write(string root, bool check)
  {
    var project = ProjectConfig.FindAndLoad(root);
    var markdown = Markdown(ProjectGuide.Read(root, project));
    var path = Path.Combine(root, File);
    // A missing file reads as null, which never equals the rendered text, so a missing page always
    // counts as a change. An unchanged page is neither rewritten nor reported.
    if ((System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null) == markdown)
      return [];
    // In check mode the path is still returned, but nothing on disk is touched.
    if (!check)
    {
      // Creates the parent folder so writing works even when the opt-in folder is missing.
      Directory.CreateDirectory(Path.GetDirectoryName(path)!);
      System.IO.File.WriteAllText(path, markdown);
    }
    return [File];
  }

  /// <summary>opts the project at `folder` in and writes `.kscript/docs/project.md` once. Returns 0 when it
  /// was written or already up to date, 1 when it couldn't be written.</summary>
  /// <param name="folder">the folder the command ran in.</param>
  public static int Start(string folder, TextWriter output, TextWriter error)
  {
    // When a project file is found, its folder is the root. Otherwise the command's own folder is
    // the root.
    var projectFile = ProjectConfig.Find(Path.GetFullPath(folder));
    var root = projectFile != null ? Path.GetDirectoryName(projectFile)! : Path.GetFullPath(folder);
    try
    {
      // Creating the folder is the opt-in that IsEnabled tests, so later watch and serve runs keep
      // the page current.
      Directory.CreateDirectory(Path.Combine(root, Folder));
      // Write reports the path only when the content changed, so a non-empty result means the file
      // was written.
      var wrote = new ProjectDocsOutput().Write(root, false).Count > 0;
      output.WriteLine($"{(wrote ? "Wrote" : "Up to date:")} {Path.Combine(root, File)}. kscript watch, kscript serve and saving in the editor keep it up to date; delete {Folder} to stop.");
      return 0;
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ProjectConfigException)
    {
      // Only I/O, access and project-config failures become exit code 1; any other exception
      // propagates.
      ErrorReport.Write(error, "Could not write the project's docs.", exception);
      return 1;
    }
  }

  /// <summary>the docs page — how code is written in the project, its routes, and what its scripts declare,
  /// with each function's signature, summary and doc comment and each declaration's chunk in a fenced block in
  /// the project's format. One script's own file at a time, in the guide's order.</summary>
  public static string Markdown(ProjectGuide guide)
  {
    var markdown = new StringBuilder();
    markdown.Append($"# {guide.Name}\n\n");
    markdown.Append("The docs of this project's own code, written by kscript from its scripts and kept up to date by `kscript watch`, `kscript serve` and saving in the editor. Don't edit it: change the `///` doc comments in the scripts instead. `kscript serve --with-docs` shows the same as a page, next to the KScript docs.\n\n");
    markdown.Append("## How code is written here\n\n");
    var project = guide.Project;
    // Any format other than "xml" is treated as kscript.
    markdown.Append($"- New scripts, routes and tests are `{(guide.Format == "xml" ? ".ks.xml" : ".kscript")}` files.\n");
    if (project != null)
    {
      markdown.Append($"- Standard: {string.Join(", ", project.Standard.Select(s => "`" + s + "`"))}.\n");
      // Rules are sorted by key with ordinal comparison so the page renders the same every time
      // and the equality check in Write is not tripped by ordering.
      if (project.Lint.Rules.Count > 0)
        markdown.Append($"- Lint rules: {string.Join(", ", project.Lint.Rules.OrderBy(rule => rule.Key, StringComparer.Ordinal).Select(rule => "`" + rule.Key + "` " + rule.Value))}.\n");
      if (project.Packages.Count > 0)
        markdown.Append($"- Every script can use {string.Join(", ", project.Packages.Select(p => "`" + p + "`"))} without importing it.\n");
      string[] kinds = ["routes", "controllers", "lib", "types", "views", "components", "tests"];
      markdown.Append($"- Folders: {string.Join(", ", kinds.Select(k => k + " in `" + project.PathFor(k) + "/`"))}.\n");
    }
    markdown.Append('\n');
    if (guide.RoutesError != null)
      markdown.Append($"## Routes\n\nThe routes couldn't be read: {guide.RoutesError}\n\n");
    else if (guide.Routes.Count > 0)
    {
      markdown.Append("## Routes\n\n| Method | Path | Name | Answered by | Middleware | File |\n| --- | --- | --- | --- | --- | --- |\n");
      foreach (var row in guide.Routes)
        markdown.Append($"| {Cell(row.Methods)} | `{Cell(row.Path)}` | {(row.Name == null ? "" : "`" + Cell(row.Name) + "`")} | {Cell(row.Target)} | {Cell(row.Middleware)} | {Cell(row.File ?? "")} |\n");
      markdown.Append('\n');
    }
    if (guide.Files.Count == 0)
      markdown.Append("No script declares a function, type, enum or constant at its top level yet.\n");
    if (guide.Truncated)
      markdown.Append($"The project has more than {ProjectGuide.MaxFiles} scripts; these are the first {ProjectGuide.MaxFiles}.\n\n");
    var fence = guide.Format == "xml" ? "xml" : "kscript";
    foreach (var declaration in guide.Files)
    {
      markdown.Append($"## {declaration.Path}\n\n");
      // The import line is built as XML and then shown in the project's format.
      markdown.Append($"```{fence}\n{Shown($"<import path=\"{declaration.Path}\" />", guide.Format)}\n```\n\n");
      foreach (var symbol in declaration.Declarations)
      {
        // Functions are headed by their signature and marked "fn"; other kinds are headed by name.
        markdown.Append($"### {(symbol.Kind == "function" ? symbol.Signature : symbol.Name)} ({(symbol.Kind == "function" ? "fn" : symbol.Kind)})\n\n");
        if (symbol.Doc?.Deprecated is { } since)
          markdown.Append($"**Deprecated.** {since}\n\n");
        if (!string.IsNullOrWhiteSpace(symbol.Summary))
          markdown.Append(symbol.Summary.Trim()).Append("\n\n");
        foreach (var (name, text) in symbol.Doc?.Params ?? [])
          markdown.Append($"- `{name}`: {text}\n");
        // A blank line is added only after a non-empty parameter list, which closes the bullet
        // list.
        if (symbol.Doc != null && symbol.Doc.Params.Count > 0)
          markdown.Append('\n');
        if (!string.IsNullOrWhiteSpace(symbol.Doc?.Returns))
          markdown.Append($"Returns {symbol.Doc!.Returns!.Trim()}\n\n");
        if (symbol.Xml != null)
          markdown.Append($"```{fence}\n{Shown(symbol.Xml, guide.Format)}\n```\n\n");
        foreach (var example in symbol.Doc?.Examples ?? [])
          markdown.Append(example.Contains('\n') ? "Example:\n\n```\n" + example.Trim() + "\n```\n\n" : "Example: `" + example.Trim() + "`\n\n");
        markdown.Append($"In `{declaration.Path}`, line {symbol.Line}.\n\n");
      }
    }
    // The page always ends with exactly one newline, however the last section ended.
    return markdown.ToString().TrimEnd('\n') + "\n";
  }

  /// <summary>a chunk to show in the project's own format.</summary>
  private static string Shown(string xml, string format) => (format == "xml" ? xml : Playground.Convert(xml, "kscript") ?? xml).TrimEnd('\n');

  /// <summary>a cell of a markdown table (a `|` inside would end it).</summary>
  private static string Cell(string text) => text.Replace("|", "\\|");
}

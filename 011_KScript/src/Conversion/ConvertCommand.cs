using KScript.Language.Agents;
using KScript.Language.Catalog;
using KScript.Language.Formatting;
using KScript.Output;
using KScript.Projects;
using KScript.Runtime;
using KScript.Scaffolding;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using System.Text.RegularExpressions;

namespace KScript.Conversion;

/// <summary>
/// Writes a .kscript version of .ks.xml scripts and the XML version of .kscript ones, next to the originals.
///
/// The original stays where it was; imports and file mentions across the set are renamed to match.
/// </summary>
public static class ConvertCommand
{
    /// <summary>Returns 0 on success, 1 when any file fails to convert or to be written, 2 for usage problems.</summary>
    public static int Run(string[] args, TextWriter output, TextWriter error)
    {
        var options = CliReference.Parse("convert", args);
        if (options.Has("help"))
        {
            PrintUsage(output);
            return 0;
        }

        var problem = CliReference.OptionProblem("convert", options);
        if (problem is not null)
        {
            error.WriteLine(problem);
            return 2;
        }

        // With no --syntax, `to` is null and each file converts to the other form.
        var to = options.Value("syntax");
        if (options.Has("syntax") && to != "xml" && to != "kscript")
        {
            error.WriteLine("--syntax needs kscript or xml, e.g. --syntax kscript");
            return 2;
        }

        var toStdout = options.Flag("stdout") ?? false;
        var force = options.Flag("force") ?? false;
        string? outPath = options.Value("out");
        // A value of "true" is taken as --out given with no file name.
        if (options.Has("out") && outPath == "true")
        {
            error.WriteLine("--out needs a file name.");
            return 2;
        }

        var inputs = options.Positional;
        if (inputs.Count == 0)
        {
            PrintUsage(error);
            return 2;
        }

        var files = new List<string>();
        foreach (var input in inputs)
        {
            if (Directory.Exists(input))
            {
                // Both directions: with no target every script converts, else only the other form. Tests come along too.
                files.AddRange(Directory.EnumerateFiles(input, "*", SearchOption.AllDirectories)
                    .Where(f => to == "xml" ? MarkupParser.IsCodePath(f) : to == "kscript" ? IsXmlScript(f) : MarkupParser.IsCodePath(f) || IsXmlScript(f))
                    .OrderBy(f => f, StringComparer.Ordinal));
            }
            else if (File.Exists(input))
            {
                files.Add(input);
            }
            else
            {
                error.WriteLine($"There is no file or folder at '{input}'.");
                return 2;
            }
        }

        // --out names a single target, so it is refused for a folder or for several inputs.
        if (outPath is not null && files.Count != 1)
        {
            error.WriteLine("--out works with one file. For a folder, each file is written next to its original.");
            return 2;
        }

        // Incoming imports across the set are renamed to match.
        var converting = new HashSet<string>(files.Select(Path.GetFullPath), PathComparer);
        // Only folder inputs become roots. A file given on its own resolves mentions against its
        // own folder and adds nothing to the project-wide scan.
        var roots = inputs.Where(Directory.Exists).Select(Path.GetFullPath).ToList();

        var written = 0;
        var formats = new Dictionary<string, FormatOptions>(PathComparer);
        // Every folder's project config is loaded before any file is written. A bad config
        // therefore stops the run with 2 before anything is converted.
        try
        {
            foreach (var file in files)
            {
                FormatFor(file, formats);
            }
        }
        catch (ProjectConfigException caught)
        {
            ErrorReport.Write(error, caught);
            return 2;
        }
        foreach (var file in files)
        {
            // A non-script stops the whole run with 2. Files earlier in the list have already been
            // written by then.
            if (!ScriptFiles.IsScript(file))
            {
                var renamedFrom = ScriptFiles.RenamedFrom(file);
                error.WriteLine(
                    $"{file} is not a script: scripts end in {ScriptFiles.Code}, or {ScriptFiles.Xml} for the XML form."
                    + (renamedFrom is not null ? $" Rename it to {Path.GetFileName(renamedFrom)} first." : string.Empty));
                return 2;
            }
            var isCode = MarkupParser.IsCodePath(file);
            // Folder listings already hold only the other form, so this is reached only for files
            // named directly. A skip is not a failure.
            if ((to == "xml" && !isCode) || (to == "kscript" && isCode))
            {
                error.WriteLine($"{file} is already {(isCode ? ".kscript" : "XML")}; skipped.");
                continue;
            }

            var source = File.ReadAllText(file);
            var document = isCode ? CodeParser.Parse(source) : MarkupParser.Parse(source, DocumentKind.Script);
            if (document.Diagnostics.FirstOrDefault(d => d.Severity == DiagnosticSeverity.Error) is { } failure)
            {
                // Names the line and column of the first error.
                var at = document.Source.GetPosition(failure.Span.Start);
                // Positions are zero-based, so 1 is added to each for the message.
                error.WriteLine($"{file}({at.Line + 1},{at.Character + 1}): {failure.Message} Fix it before converting.");
                // `written` counts failures. A file that does not parse is left unwritten and
                // makes the exit code 1.
                written++;
                continue;
            }

            var notConverted = new List<string>();
            // Imports with no converted counterpart collect in notConverted and are reported once
            // each after conversion.
            string ImportFor(string src) => ImportPath(file, src, toCode: !isCode, converting, notConverted);
            var result = isCode
                ? ScriptConverter.ToXml(document, ImportFor, LanguageCatalog.Default.IsNameList)
                : ScriptConverter.ToCode(document, ImportFor, LanguageCatalog.Default.IsNameList);

            var outputPath = outPath ?? ScriptConverter.ConvertedPath(file);
            // Mentions of other scripts in comments and strings follow the rename too.
            var converted = RenameMentions(result.Text, file, toCode: !isCode, converting, roots);
            if (!isCode && converted is not null)
            {
                // Only the .kscript output goes through OwnFields.
                converted = KScript.Language.Analysis.Fixer.OwnFields(converted, outputPath);
            }
            // These options come from the cache filled before the loop, so no config is loaded
            // here.
            var written_ = ScriptFormat.Tidy(outputPath, converted, FormatFor(file, formats));
            foreach (var missing in notConverted.Distinct())
            {
                error.WriteLine($"{file}: imports {missing}, which has no {(isCode ? "XML" : ".kscript")} version yet, so the import is kept as it is. " +
                    $"Convert that file too, or the whole folder, to keep every import in one format.");
            }
            foreach (var warning in result.Warnings)
            {
                error.WriteLine($"{file}: {warning}");
            }

            if (toStdout)
            {
                // Stdout skips the existence check and the write, and later leaves project files
                // alone.
                output.Write(written_);
                continue;
            }
            // An existing target is replaced only with --force. Refusing counts as a failure.
            if (File.Exists(outputPath) && !force)
            {
                error.WriteLine($"{outputPath} already exists. Use --force to replace it, or --out to pick another name.");
                written++;
                continue;
            }
            var parent = Path.GetDirectoryName(Path.GetFullPath(outputPath));
            // This matters mainly for --out pointing into a folder that does not exist.
            if (!Directory.Exists(parent))
            {
                error.WriteLine($"Could not write {outputPath}: there is no folder at '{parent}'.");
                written++;
                continue;
            }
            try
            {
                File.WriteAllText(outputPath, written_);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                error.WriteLine($"Could not write {outputPath}: {exception.Message}");
                written++;
                continue;
            }
            output.WriteLine($"{file} -> {outputPath}");
        }

        // Project configs, docs and other scripts naming the old scripts follow the rename.
        if (!toStdout && outPath is null && written == 0)
        {
            // This is skipped for --stdout and --out because no file then sits at the converted
            // name beside the original. Renamed mentions would point at nothing.
            UpdateProjectFiles(files, converting, roots, output);
        }

        // Any counted failure makes the exit code 1, even when other files were written.
        return written > 0 ? 1 : 0;
    }

    /// <summary>Rewrites what names a renamed script in the project configs, docs, other scripts and agent docs.</summary>
    private static void UpdateProjectFiles(List<string> files, HashSet<string> converting, List<string> roots, TextWriter output)
    {
        // Each project config once, however many converted files sit under it.
        var configsDirs = files
            .Select(f => ProjectConfig.Find(Path.GetDirectoryName(Path.GetFullPath(f))!))
            .Where(p => p is not null).Distinct(PathComparer)
            .ToList();
        foreach (var configs in configsDirs)
        {
            var path = File.ReadAllText(configs!);
            // Any XML input makes the direction toward .kscript, so a mixed set renames toward
            // .kscript only.
            var toCode = files.Any(f => !MarkupParser.IsCodePath(f));
            var converted = RenameMentions(path, configs!, toCode, converting, roots);
            // Each quoted XML glob gains its .kscript counterpart.
            if (toCode)
            {
                converted = Glob.Replace(converted, m =>
                {
                    var renamed = m.Groups[1].Value + "*." + m.Groups[2].Value + "kscript";
                    return converted.Contains($"\"{renamed}\"", StringComparison.Ordinal) ? m.Value : m.Value + ", \"" + renamed + "\"";
                });
            }
            if (converted != path)
            {
                File.WriteAllText(configs!, converted);
                output.WriteLine($"{configs}: now names the converted files");
            }
        }

        // Scripts that are converting, and their new counterparts, are left out. Every other
        // matching file is rewritten in place.
        foreach (var file in roots
            .SelectMany(r => Directory.EnumerateFiles(r, "*", SearchOption.AllDirectories))
            // Pages, READMEs, Makefiles and other scripts all name scripts.
            .Where(f => f.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                || f.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileName(f), "Makefile", StringComparison.Ordinal)
                || (ScriptFiles.IsScript(f) && !converting.Contains(Path.GetFullPath(f)) && !IsConverted(f, converting)))
            // Skips dependency, repository and template folders.
            .Where(f => !f.Split(Path.DirectorySeparatorChar).Any(part => part is "node_modules" or ".git" or "_templates"))
            .Distinct(PathComparer)
            .OrderBy(f => f, StringComparer.Ordinal))
        {
            var content = File.ReadAllText(file);
            var updated = RenameMentions(content, file, toCode: files.Any(f => !MarkupParser.IsCodePath(f)), converting, roots);
            if (updated != content)
            {
                File.WriteAllText(file, updated);
                output.WriteLine($"{file}: now names the converted files");
            }
        }

        // Project folders with agent docs enabled get them refreshed for the converted files, in the form converted to.
        var defaultIsCode = files.Any(f => !MarkupParser.IsCodePath(f));
        // Only folders holding a project config found for a converted file are considered.
        foreach (var dir in configsDirs
            .Select(configs => Path.GetDirectoryName(configs!)!)
            .Where(AgentDocs.IsEnabled))
        {
            var refreshed = AgentDocs.Write(dir, check: false, format: defaultIsCode ? "kscript" : "xml", skip: converting);
            if (refreshed.Count > 0)
            {
                output.WriteLine($"{Path.Combine(dir, "AGENTS.md")}: updated for the converted files");
            }
        }
    }

    /// <summary>The style the written file is shaped to: the project setting, else the language defaults.</summary>
    private static FormatOptions FormatFor(string file, Dictionary<string, FormatOptions> formats)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(file))!;
        // This is cached per folder, so files sharing a folder load its project config once.
        if (!formats.TryGetValue(folder, out var options))
        {
            formats[folder] = options = FormatOptions.From(ProjectConfig.FindAndLoad(folder));
        }
        return options;
    }

    /// <summary>
    /// Windows and macOS compare paths ignoring case; other systems compare them exactly.
    /// </summary>
    static StringComparer PathComparer => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>An import of a script that is converting, or already has a converted file, is pointed at that file; others are noted.</summary>
    private static string ImportPath(string file, string src, bool toCode, HashSet<string> converting, List<string> notConverted)
    {
        // Empty sources, URLs and sources holding '{' or '$' are returned untouched.
        if (string.IsNullOrEmpty(src) || src.Contains("://", StringComparison.Ordinal) || src.Contains('{') || src.Contains('$'))
        {
            return src;
        }

        var isCode = MarkupParser.IsCodePath(src);
        // An import already in the target form, or naming neither form, stays as it is.
        if (isCode == toCode || (!isCode && !IsXmlScript(src)))
        {
            return src;
        }

        var dir = Path.GetDirectoryName(Path.GetFullPath(file))!;
        var local = Path.GetFullPath(Path.Combine(dir, src));
        // The import is redirected when its script converts in this run or already has a converted
        // file beside it.
        if (converting.Contains(local) || File.Exists(ScriptConverter.ConvertedPath(local)))
        {
            // The converted name is built from src, so the import stays relative as written.
            return ScriptConverter.ConvertedPath(src);
        }

        notConverted.Add(src);
        return src;
    }

    // Mentions that point at a converted script, renamed to match. The name has to resolve under the file's
    // folder or one of the folder roots before it is renamed.
    private static readonly Regex Mention = new(@"(?<![\w/.\-])((?:\.\.?/)*[\w\-]+(?:/[\w\-.]+)*?\.(?:ks\.xml|kscript))(?![\w\-/]|\.\w)");

    /// <summary>
    /// Mention matches lib/util.ks.xml in "see lib/util.ks.xml." but not inside a longer path, word
    /// or URL, nor when another extension follows.
    /// </summary>
    private static string RenameMentions(string text, string file, bool toCode, HashSet<string> converting, List<string> roots)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(file))!;
        return Mention.Replace(text, m =>
        {
            var name = m.Groups[1].Value;
            // Names already in the target form are left as they are.
            if (MarkupParser.IsCodePath(name) == toCode || (name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(ScriptFiles.Xml, StringComparison.OrdinalIgnoreCase)))
            {
                return name;
            }
            // The mentioning file's folder is tried first, then each root in order, and the first
            // that resolves wins.
            foreach (var root in roots.Prepend(dir))
            {
                var local = Path.GetFullPath(Path.Combine(root, name));
                if (converting.Contains(local) || File.Exists(ScriptConverter.ConvertedPath(local)))
                {
                    return ScriptConverter.ConvertedPath(name);
                }
            }
            return name;
        });
    }

    /// <summary>Whether a file name is an XML script.</summary>
    private static bool IsXmlScript(string path) => ScriptFiles.IsXml(path);

    /// <summary>Whether a file is the converted counterpart of a script that is converting.</summary>
    private static bool IsConverted(string path, HashSet<string> converting)
        => converting.Any(original => PathComparer.Equals(Path.GetFullPath(ScriptConverter.ConvertedPath(original)), Path.GetFullPath(path)));

    /// <summary>A quoted glob over XML scripts, tests included, as a project config lists it.</summary>
    private static readonly Regex Glob = new("\"([^\"\\s]*)\\*\\.((?:test\\.)?)ks\\.xml\"");
    private static void PrintUsage(TextWriter writer)
    {
        writer.WriteLine(CliReference.Usage("convert"));
        writer.WriteLine($"  Writes the {ScriptFiles.Code} version of an XML script (x{ScriptFiles.Xml} -> x{ScriptFiles.Code}), or the XML version of a {ScriptFiles.Code} file.");
        writer.WriteLine($"  The original is left as it is. A folder converts every script in it (*{ScriptFiles.Code} and *{ScriptFiles.Xml}, tests too).");
        writer.WriteLine($"  Imports, and file names in comments and strings, that point at a converted script are changed to its new name.");
    }
}

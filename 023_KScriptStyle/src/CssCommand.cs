using KScript.Runtime;

namespace KScript.Style;

/// <summary>
/// kscript css: compiles .ks.css, .ks.scss and .ks.sass stylesheets (files, or every one in a folder) into
/// .css, .scss and .sass files, next to each stylesheet or under --out.
/// </summary>
public static class CssCommand
{
    /// <summary>Returns 0 when every stylesheet compiled, 1 when one failed, 2 for a usage problem.</summary>
    public static int Run(string[] args, TextWriter output, TextWriter error)
    {
        var options = CliReference.Parse("css", args);
        if (options.Has("help"))
        {
            output.WriteLine(CliReference.Usage("css"));
            return 0;
        }
        if (CliReference.OptionProblem("css", options) is { } problem)
        {
            error.WriteLine(problem);
            return 2;
        }

        // --var repeats, and the parsed options keep only the last, so the values are read from the words themselves.
        var vars = new Dictionary<string, object>();
        for (var i = 0; i < args.Length; i++)
        {
            var pair = args[i] == "--var" && i + 1 < args.Length ? args[++i]
                : args[i].StartsWith("--var=", StringComparison.Ordinal) ? args[i][6..] : null;
            if (pair is null) continue;
            var equals = pair.IndexOf('=');
            if (equals <= 0)
            {
                error.WriteLine($"--var needs name=value, as in --var brand=#3355ff, not '{pair}'.");
                return 2;
            }
            vars[pair[..equals]] = pair[(equals + 1)..];
        }

        var outFolder = options.Value("out");
        var inputs = options.Positional.Count > 0 ? options.Positional : ["."];
        var failed = false;
        foreach (var input in inputs)
        {
            IEnumerable<(string File, string Relative)> files;
            if (Directory.Exists(input))
                files = Directory.EnumerateFiles(input, "*", SearchOption.AllDirectories).Where(Stylesheets.IsStylesheet)
                    .OrderBy(f => f, StringComparer.Ordinal).Select(f => (f, Path.GetRelativePath(input, f)));
            else if (File.Exists(input))
                files = [(input, Path.GetFileName(input))];
            else
            {
                error.WriteLine($"There is no file or folder at '{input}'.");
                failed = true;
                continue;
            }

            foreach (var (file, relative) in files)
            {
                try
                {
                    var css = Stylesheets.Compile(file, vars);
                    var target = Stylesheets.OutputPath(outFolder is null ? file : Path.Combine(outFolder, relative));
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
                    File.WriteAllText(target, css);
                    output.WriteLine(target);
                }
                catch (Exception failure) when (failure is KScriptException or IOException or UnauthorizedAccessException)
                {
                    // The report names the stylesheet and the line of the error.
                    ErrorReport.Write(error, failure);
                    failed = true;
                }
            }
        }
        return failed ? 1 : 0;
    }
}

using KScript.Language.Formatting;
using KScript.Projects;
using KScript.Syntax.Markup;

namespace KScript.Scaffolding;

/// <summary>
/// The two ways a source can be written on disk (<i>options.md</i> §A.4) — as kScript, with the standard
/// location and type-derived extensions, as the XML markup (<c>*.ks.xml</c>), with the element's nickname and any
/// explicit target — and therefore the two forms a template yields for one name (<i>scaffolding.md</i> §3, §5).
/// </summary>
public static class ScriptFormat
{
    /// <summary>
    /// The option name doubles as the template key for the chosen form. A command's options are
    /// looked up under it too.
    /// </summary>
    public const string KScript = "kscript";
    public const string Xml = "xml";
    public const string Option = "syntax";

    /// <summary>
    /// Which form a command should write: the <c>--syntax</c> option when the caller gave one, otherwise the project's
    /// <c>make.format</c> (<i>options.md</i> §D), otherwise kScript. Anything else is a stub error (§10).
    /// </summary>
    public static string Resolve(IReadOnlyDictionary<string, string>? options, ProjectConfig? project)
    {
        // A --syntax given with a blank value still counts as requested. It does not fall back to
        // the project setting, and it fails the check below.
        string? requested = options != null && options.TryGetValue(Option, out var asked) ? asked : null;
        // Trimming and lower-casing let " XML " resolve to "xml". The error message shows the
        // normalised value.
        var format = (requested ?? project?.Make.Format ?? KScript).Trim().ToLowerInvariant();
        return format is KScript or Xml
            ? format
            : throw new StubException("--syntax should be " + KScript + " or " + Xml + ", not '" + format + "'.");
    }

    /// <summary>Binds a template's <c>{{syntax}}</c>, <c>{{#is-xml}}</c>/<c>{{#is-kscript}}</c> and <c>{{ext}}</c>.</summary>
    public static void AddValues(IDictionary<string, string> values, string format)
    {
        var xml = format == Xml;
        values[Option] = format;
        values["ext"] = xml ? ".ks.xml" : ".kscript";
        // The two form names double as section flags, and exactly one of them is "true".
        values[Xml] = xml ? "true" : "false";
        values[KScript] = xml ? "false" : "true";
    }

    /// <summary>
    /// Turns a source a template produced as kScript into its XML form, when that is what was asked for: kScript is the
    /// form the templates are written in, and <c>InitScaffold</c> converts them all (<i>syntax/markup.md</i> §4.1). The
    /// path's extension changes with the form (§A), so the path goes out with it. A source whose template is not
    /// kScript is left alone.
    /// </summary>
    public static (string? Target, string Content) Apply(
        string? templateFile, string? path, string content, string format, FormatOptions? options = null)
    {
        // Conversion happens only for a kScript template going to a script path. Anything else
        // keeps its text and is only tidied.
        if (format == Xml && MarkupParser.IsCodePath(templateFile) && path != null && IsScript(path))
        {
            var converted = ScriptConverter.ToXml(CodeParser.Parse(content));
            // A path that is already in markup form keeps its name. Only a kScript path is
            // renamed.
            if (MarkupParser.IsCodePath(path)) path = ScriptConverter.ConvertedPath(path);
            content = converted.Text;
        }
        // Formatting uses the final path, so converted output is laid out as markup.
        return (path, Tidy(path, content, options));
    }

    /// <summary>
    /// A generated script, formatted the way the compiler will lay it out (<i>syntax/formatting.md</i>, FA7 — "tidy
    /// after generation"): a command writes one document, which kScript hands back formatted, so its output is already
    /// where format-on-save would leave it. When formatting does not succeed, the content is kept as written.
    /// </summary>
    public static string Tidy(string? path, string content, FormatOptions? options = null)
    {
        if (path == null || !IsScript(path)) return content;
        var result = Formatter.Format(content, path, options);
        // A formatter failure never fails the command; the unformatted text is written instead.
        return result.Succeeded ? result.Text : content;
    }

    /// <summary>
    /// The comparison ignores case, so ".KSCRIPT" counts as a script.
    /// </summary>
    private static bool IsScript(string path) => path.EndsWith(".kscript", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".ks.xml", StringComparison.OrdinalIgnoreCase);
}

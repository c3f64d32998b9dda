using KScript.Language.Rules;
using KScript.Projects;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Formatting;

public sealed class FormatOptions
{
    public int IndentSize { get; set; }
    public bool UseTabs { get; set; }
    public int PrintWidth { get; set; }
    public EndOfLine EndOfLine { get; set; }
    public int MaxBlankLines { get; set; }

    // The layout passes, each switched on or off by the rules.
    public bool Indent { get; set; }
    public bool StatementPerLine { get; set; }
    public bool TidyTags { get; set; }
    public bool WrapAttributes { get; set; }
    public bool TrimTrailingWhitespace { get; set; }
    public bool CollapseBlankLines { get; set; }
    public bool FinalNewline { get; set; }

    /// <summary>Whitespace inside a statement: one space after a comma or a
    /// colon, around an operator, none just inside a grouping.</summary>
    public bool Spacing { get; set; }

    /// <summary>Braces hanging after their opener, a body on its own lines.</summary>
    public bool BraceStyle { get; set; }

    /// <summary>Wrap a string longer than the print width.</summary>
    public bool WrapStrings { get; set; }

    /// <summary>Give a long member chain one call per indented line.</summary>
    public bool WrapChains { get; set; }

    /// <summary>Put a long function body on lines of its own, one statement
    /// per line.</summary>
    public bool WrapBodies { get; set; }

    /// <summary>Set a comment's paragraph to the print width.</summary>
    public bool WrapComments { get; set; }

    public FormatOptions()
    {
        // Every instance starts from the default rules, and From and Apply only write over them.
        DocumentRules.Default.ApplyStyle(this);
    }

    /// <summary>The options of the default rules.</summary>
    public static FormatOptions Default => new();

    /// <summary>The writer's options for a document in the project: the
    /// editor's session first, then the rules of the document's folder
    /// (or the ones given), then the project's format settings.</summary>
    public static FormatOptions From(ProjectConfig project,
        int? editorTabSize = null, bool? editorInsertSpaces = null, DocumentRules rules = null)
    {
        var o = new FormatOptions();
        // A tab size that is missing, zero or negative keeps the default.
        if (editorTabSize is > 0) o.IndentSize = editorTabSize.Value;
        // The editor reports whether it inserts spaces, so UseTabs is the opposite of that value.
        if (editorInsertSpaces is bool es) o.UseTabs = !es;
        rules ??= DocumentRules.ForProject(project?.Directory, null);
        // The constructor has already applied the default rules. Applying them again here could
        // undo the editor's choices above.
        if (rules != DocumentRules.Default)
            rules.ApplyStyle(o);
        // Project settings are applied last, so they win over both the editor and the folder
        // rules.
        if (project != null)
            o.Apply(project.Format, applyAutoEndOfLine: project.Sources.ContainsKey("format.end_of_line"));
        return o;
    }

    internal void Apply(FormatSettings f, bool applyAutoEndOfLine = true)
    {
        // A setting left null keeps the value already there.
        if (f.IndentSize is int i) IndentSize = i;
        if (f.UseTabs is bool b) UseTabs = b;
        if (f.PrintWidth is int w) PrintWidth = w;
        if (f.MaxBlankLines is int m) MaxBlankLines = m;
        // `auto` is only the program default; for a project, unset defers to the platform.
        if (f.EndOfLine != null && (f.EndOfLine != "auto" || applyAutoEndOfLine))
            EndOfLine = f.EndOfLine switch { "lf" => EndOfLine.Lf, "crlf" => EndOfLine.CrLf, _ => EndOfLine.Auto };
        // Preserve only grows. Names are added on every call, compared without regard to case, and
        // never removed.
        foreach (var p in f.Preserve) Preserve.Add(p);
        // Each pass named in the rules is set; an omitted key keeps its value.
        foreach (var (key, value) in f.Rules)
        {
            // A key not listed here is ignored.
            switch (key)
            {
                case "indent": Indent = value; break;
                case "statement_per_line": StatementPerLine = value; break;
                case "tidy_tags": TidyTags = value; break;
                case "wrap_attributes": WrapAttributes = value; break;
                case "trim_trailing_whitespace": TrimTrailingWhitespace = value; break;
                case "collapse_blank_lines": CollapseBlankLines = value; break;
                case "final_newline": FinalNewline = value; break;
                case "spacing": Spacing = value; break;
                case "brace_style": BraceStyle = value; break;
                case "wrap_strings": WrapStrings = value; break;
                case "wrap_chains": WrapChains = value; break;
                case "wrap_bodies": WrapBodies = value; break;
                case "wrap_comments": WrapComments = value; break;
            }
        }
    }

    public HashSet<string> Preserve { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>The outcome of a format attempt: the formatted text, or an
/// error and where it is, and any warning.</summary>
public sealed class FormatResult
{
    public string Text { get; init; }
    public string Error { get; init; }
    public TextSpan? ErrorSpan { get; init; }
    public string Warning { get; init; }
    /// <summary>
    /// Success depends on Text alone; Error and Warning do not affect it.
    /// </summary>
    public bool Succeeded => Text != null;
}

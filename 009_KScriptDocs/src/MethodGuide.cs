using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace KScript.Docs;

/// <summary>
/// One type's guide page, split into its intro and a section for each
/// <c>## -&gt;method()</c> heading.
/// </summary>
public sealed class MethodGuide
{
    /// <summary>The type this page documents.</summary>
    public string Type { get; private init; }

    /// <summary>Its title, the `# ` heading at the top.</summary>
    public string Title { get; private init; }

    /// <summary>Everything between the title and the first section.</summary>
    public string Intro { get; private init; }

    /// <summary>Each method's markdown, keyed by the method name.</summary>
    public IReadOnlyDictionary<string, string> Sections { get; private init; }

    /// <summary>Any `## ` heading that is not a new method line, returned verbatim so a bad page is visible.</summary>
    public IReadOnlyList<string> OtherHeadings { get; private init; }

    /// <summary>
    /// A method heading is exactly "## -&gt;name()" with a lowercase name. "## -&gt;Run()" does not
    /// match and lands in OtherHeadings.
    /// </summary>
    private static readonly Regex MethodHeading = new Regex(@"^## ->([a-z_][a-z0-9_]*)\(\)[ \t]*$", RegexOptions.Compiled | RegexOptions.Multiline);
    /// <summary>
    /// "###" never matches, since the third character must be a space or tab, so deeper headings
    /// stay inside their section.
    /// </summary>
    private static readonly Regex AnyHeading = new Regex(@"^##[ \t]", RegexOptions.Compiled | RegexOptions.Multiline);

    /// <summary>Splits one page. A `## ` heading inside a fenced block is code, not a section, so it never splits.</summary>
    public static MethodGuide Parse(string type, string markdown)
    {
        markdown = markdown.Replace("\r\n", "\n");
        Match titleMatch = Regex.Match(markdown, @"^# (.+)$", RegexOptions.Multiline);
        string title = titleMatch.Groups[1].Value.Trim();
        int introStart = titleMatch.Success ? Math.Min(titleMatch.Index + titleMatch.Length + 1, markdown.Length) : 0;

        List<Match> headings = AnyHeading.Matches(markdown).Cast<Match>().Where(m => !InFence(markdown, m.Index)).ToList();

        Dictionary<string, string> sections = new Dictionary<string, string>(StringComparer.Ordinal);
        List<string> others = new List<string>();
        for (int i = 0; i < headings.Count; i++)
        {
            int lineEnd = markdown.IndexOf('\n', headings[i].Index);
            if (lineEnd < 0)
            {
                lineEnd = markdown.Length;
            }
            string line = markdown.Substring(headings[i].Index, lineEnd - headings[i].Index);
            int next = i + 1 < headings.Count ? headings[i + 1].Index : markdown.Length;
            Match method = MethodHeading.Match(line);
            // A repeated method heading also goes to OtherHeadings. The first section is kept, and
            // the repeat's body belongs to no section.
            if (!method.Success || sections.ContainsKey(method.Groups[1].Value))
            {
                others.Add(line);
                continue;
            }
            // The body runs from the line after the heading to the next heading. When the heading
            // is the last line with no newline, Math.Min keeps the start at next, so the body is
            // empty and becomes "\n".
            sections[method.Groups[1].Value] = markdown.Substring(Math.Min(lineEnd + 1, next), next - Math.Min(lineEnd + 1, next)).Trim('\n') + "\n";
        }

        string intro = markdown.Substring(introStart, (headings.Count > 0 ? headings[0].Index : markdown.Length) - introStart).Trim('\n');
        return new MethodGuide { Type = type, Title = title, Intro = intro, Sections = sections, OtherHeadings = others };
    }

    private static bool InFence(string markdown, int index)
    {
        int open = 0;
        foreach (string line in markdown.Substring(0, index).Split('\n'))
        {
            int ticks = 0;
            while (ticks < line.Length && line[ticks] == '`')
            {
                ticks++;
            }
            // A fence opens on a line starting with at least three backticks. It closes only on a
            // line of backticks alone, at least as many as opened it, so inside "````" a "```"
            // line stays code.
            if (ticks >= 3)
            {
                if (open == 0)
                {
                    open = ticks;
                }
                else if (ticks >= open && line.Trim().Length == ticks)
                {
                    open = 0;
                }
            }
        }
        return open > 0;
    }

    /// <summary>Where the guide pages sit among the assembly's resources.</summary>
    private const string ResourcePrefix = "KScript.Docs.Methods.";
    private static readonly Dictionary<string, MethodGuide> Loaded = new Dictionary<string, MethodGuide>(StringComparer.Ordinal);

    /// <summary>
    /// "KScript.Docs.Methods.Text.md" lists as "Text".
    /// </summary>
    public static IEnumerable<string> Types => typeof(MethodGuide).Assembly.GetManifestResourceNames()
        .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal) && n.EndsWith(".md", StringComparison.Ordinal))
        .Select(n => n.Substring(ResourcePrefix.Length, n.Length - 3 - ResourcePrefix.Length));

    /// <summary>The guide for a type, or null when it has none. Read once from the page embedded in the assembly.</summary>
    public static MethodGuide For(string type)
    {
        lock (Loaded)
        {
            if (Loaded.TryGetValue(type, out MethodGuide guide))
            {
                return guide;
            }
            using System.IO.Stream stream = typeof(MethodGuide).Assembly.GetManifestResourceStream(ResourcePrefix + type + ".md");
            if (stream != null)
            {
                using System.IO.StreamReader reader = new System.IO.StreamReader(stream);
                guide = Parse(type, reader.ReadToEnd());
            }
            // A missing page is cached as null too, so its resource is looked up only once.
            return Loaded[type] = guide;
        }
    }
}

using System.Text;
using System.Text.RegularExpressions;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Syntax;

/// <summary>A diagnostic message that can be read either in the author's markup or in KScript's own code
/// terms.
///
/// It is built with an interpolated string. Each hole is recorded as it is appended, and a hole holding a
/// Wording is rendered in the same form as the message around it. <see cref="Xml"/> fills the holes
/// directly. <see cref="Code"/> also turns elements, tags, attribute pairs and the words "element" and
/// "attribute" into KScript's terms. <c>For(isCode)</c> picks one of the two, and <c>a + b</c> puts two
/// messages end to end.</summary>
[System.Runtime.CompilerServices.InterpolatedStringHandler]
public sealed class Wording
{
    // The marks keep a hole apart from an author's own words: PUA characters a message has never carried.
    private const char Open = '\uE000';
    private const char Close = '\uE001';

    /// <summary>
    /// A hole mark is the open mark, the hole's index in digits, then the close mark. A mark with
    /// anything before the digits is not a hole.
    /// </summary>
    private static readonly Regex Hole = new(Open + @"(\d+)" + Close, RegexOptions.Compiled);
    /// <summary>
    /// A tag's name may begin with or contain a hole mark, so a tag whose name was dropped in still
    /// matches. Values may be quoted either way, and a trailing ' ...' belongs to the tag.
    /// </summary>
    private static readonly Regex Tag = new(@"</?(?<name>[A-Za-z" + Open + @"][\w.:\-" + Open + Close + @"]*)(?<attrs>(?:\s+[\w:\-" + Open + Close + @"]+(?:=""[^""]*""|='[^']*')?)*)(?:\s+\.\.\.)?\s*/?>",
        RegexOptions.Compiled);
    /// <summary>
    /// Only an element whose body is plain text, with no hole and no nested tag, is taken whole.
    /// Anything else is left to the tag pass.
    /// </summary>
    private static readonly Regex Element = new(@"<(?<name>[A-Za-z][\w.\-]*)(?:\s+[\w:\-]+=""[^""]*"")*\s*>[^<>" + Open + @"]+</\k<name>>",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches '(in XML ...)' or '(in an XML ...)' with any white space before it, up to the first
    /// closing parenthesis.
    /// </summary>
    private static readonly Regex XmlAside = new(@"\s*\(in (?:an )?XML\b[^()]*\)",
        RegexOptions.Compiled);
    private static readonly Regex Attribute = new("(?<name>[\\w:\\-" + Open + Close + @"]+)(?:=(?:""(?<value>[^""]*)""|'(?<value>[^']*)'))?",
        RegexOptions.Compiled);
    /// <summary>
    /// The look-behind keeps a pair from starting inside a word or straight after a hole's close
    /// mark.
    /// </summary>
    private static readonly Regex Pair = new(@"(?<![\w" + Close + @"])(?<name>[A-Za-z" + Open + @"][\w\-" + Open + Close + @"]*)=""(?<value>[^""]*)""",
        RegexOptions.Compiled);
    /// <summary>
    /// The article is matched only as 'an'. A bare 'a' before either word stays as it is.
    /// </summary>
    private static readonly Regex Words = new(@"\b(?<article>[Aa]n )?(?<word>[Aa]ttribute|[Ee]lement)(?<plural>s?)\b", RegexOptions.Compiled);

    /// <summary>
    /// Cached renderings. Snippet is set only by Snippet, and makes Code read the snippet back
    /// instead of the template.
    /// </summary>
    private string? xml;
    private string? code;
    private string? snippet;

    // The message under construction, with a marked hole wherever a value was dropped in, and the values
    // themselves in order.
    private readonly StringBuilder template = new();
    private readonly List<object> holes = new();

    /// <summary>Begins a message assembled by an interpolated string; the handler calls back into the
    /// Append members as it goes. The lengths passed in are not used.</summary>
    public Wording(int literalLength, int formattedCount)
    {
    }

    // Fixed text that reads the same on either surface.
    private Wording(string final)
    {
        xml = final;
        code = final;
    }

    /// <summary>A message given both of its forms outright: the markup form and the code form.</summary>
    public Wording(string xml, string code)
    {
        this.xml = xml;
        this.code = code;
    }

    /// <summary>The message itself, as it is.</summary>
    public static Wording Of(Wording message) => message;

    /// <summary>A message built from plain text with no holes. Its markup form is the text. Its code form
    /// is derived from the text. Null for null.</summary>
    public static Wording Prose(string text)
    {
        if (text is null) return null!;
        var message = new Wording(text.Length, 0);
        message.AppendLiteral(text);
        return message;
    }

    /// <summary>A message that is one snippet of markup as a whole. Its code form is the snippet read back
    /// through the converter, or, where that fails, the snippet's prose form. Null for null.</summary>
    public static Wording Snippet(string xmlLine)
    {
        if (xmlLine is null) return null!;
        // The initializer runs after the constructor, so code goes back to null and Code is worked
        // out from the snippet on first read.
        return new Wording(xmlLine) { code = null, snippet = xmlLine };
    }

    /// <summary>Text that reads the same on either surface; null for null.</summary>
    public static Wording Final(string? text) => text is null ? null! : new Wording(text);

    /// <summary>A plain string becomes final text.</summary>
    public static implicit operator Wording(string? text) => Final(text);

    /// <summary>Two messages end to end, each kept whole as a hole of the new message. Where one side is
    /// null, the result is the other side.</summary>
    public static Wording operator +(Wording? a, Wording? b)
    {
        if (a is null) return b!;
        if (b is null) return a;
        var message = new Wording(0, 0);
        message.AppendFormatted(a);
        message.AppendFormatted(b);
        return message;
    }

    public void AppendLiteral(string text) => template.Append(text);

    public void AppendFormatted<T>(T value)
    {
        // The index is taken before the value is added, so mark n always names holes[n].
        template.Append(Open).Append(holes.Count).Append(Close);
        holes.Add(value!); // value fills the hole it was printed next to, at Xml time or Code time.
    }

    /// <summary>
    /// A value given a format becomes text here, so a Wording with a format fills both forms with
    /// its markup.
    /// </summary>
    public void AppendFormatted<T>(T value, string? format)
        => AppendFormatted(value is IFormattable f ? f.ToString(format, null) : value?.ToString());

    public void AppendFormatted<T>(T value, int alignment) => AppendFormatted(value, alignment, null);

    public void AppendFormatted<T>(T value, int alignment, string? format)
    {
        string text = value is IFormattable f ? f.ToString(format, null) : value?.ToString() ?? string.Empty;
        // A negative alignment pads on the right: -5 turns "ab" into "ab   ", and 5 gives "   ab".
        AppendFormatted(alignment < 0 ? text.PadRight(-alignment) : text.PadLeft(alignment));
    }

    /// <summary>The message in markup: each hole filled, a nested message in its markup form.</summary>
    public string Xml => xml ??= Fill(template.ToString(), false);

    /// <summary>The message in KScript's own terms. A snippet is read back through the converter. Otherwise
    /// the template's markup is turned into code and its holes are filled in their code form.</summary>
    public string Code => code ??= snippet != null ? SnippetAsCode(snippet) : ForCode();

    /// <summary><see cref="Code"/> where <paramref name="isCode"/> is set, <see cref="Xml"/> otherwise.</summary>
    public string For(bool isCode) => isCode ? Code : Xml;

    /// <summary>
    /// The markup form is also what a Wording gives when it is turned into text for a formatted
    /// hole.
    /// </summary>
    public override string ToString() => Xml;

    private string Fill(string text, bool isCode)
        => Hole.Replace(text, m =>
        {
            object value = holes[int.Parse(m.Groups[1].Value)];
            // A nested message follows the outer one's form. A null value fills with nothing.
            return value is Wording part ? part.For(isCode) : value?.ToString() ?? string.Empty;
        });

    private string ForCode()
    {
        // An aside naming XML ("(in XML, ...)") is explanation for an editor and is dropped.
        string writing = XmlAside.Replace(template.ToString(), string.Empty);
        var done = new List<string>();

        // A piece already turned into code waits behind a marked hole. This keeps it safe from the passes
        // below, and it is put back at the end.
        string k(string text)
        {
            done.Add(text);
            // The 'k' before the digits keeps these marks out of the hole pattern, so the Fill
            // below leaves them for the last step.
            return Open + "k" + (done.Count - 1) + Close;
        }

        string line = Element.Replace(writing, m =>
        {
            // Holes inside the element are filled in code form before the converter reads it.
            // Where it cannot, the markup stays for the tag pass.
            string code = WholeAsCode(Fill(m.Value, true));
            return code is null ? m.Value : k(code);
        });

        // Any other tag: its name, and its attributes as KScript reads them.
        line = Tag.Replace(line, m => k(TagAsCode(m)));
        // A bare attribute pair left over becomes 'name: value'.
        line = Pair.Replace(line, m => k(Fill(m.Groups["name"].Value, true) + ": "
            + ValueAsCode(Fill(m.Groups["value"].Value, true))));

        // The words 'attribute' and 'element' become 'argument' and 'statement'. Article, plural and
        // capitalisation are kept.
        line = Words.Replace(line, m =>
        {
            bool capital = char.IsUpper(m.Value[0]);
            string taken = char.ToLowerInvariant(m.Groups["word"].Value[0]) == 'a' ? "argument" : "statement";
            // The article follows the new word: 'an element' becomes 'a statement', and 'An
            // attribute' becomes 'An argument'.
            string code = (!m.Groups["article"].Success ? string.Empty
                : (taken == "statement" ? "a " : "an ")) + taken + m.Groups["plural"].Value;
            return capital ? char.ToUpperInvariant(code[0]) + code[1..] : code;
        });

        // Holes are filled only after every pass, so dropped-in values are never rewritten as
        // markup or as the two words.
        line = Fill(line, true);
        // Converted pieces go back last, in place of their k marks.
        return Regex.Replace(line, Open + @"k(\d+)" + Close, m => done[int.Parse(m.Groups[1].Value)]);
    }

    /// <summary>A markup tag read back into KScript's terms. With no attributes it is the bare name. Where
    /// no attribute has a value, it is the name with each attribute as 'name:'. Otherwise it is the
    /// converter's reading of the lone element, falling back to 'name: value' pairs.</summary>
    private string TagAsCode(Match tag)
    {
        string name = Fill(tag.Groups["name"].Value, true);
        var pairs = new List<(string Name, string Value)>();
        foreach (Match a in Attribute.Matches(tag.Groups["attrs"].Value))
            pairs.Add((Fill(a.Groups["name"].Value, true),
                a.Groups["value"].Success ? Fill(a.Groups["value"].Value, true) : null!));

        if (pairs.Count == 0) return name;
        // With no values the attributes are listed bare: <panel wide tall> gives 'panel wide:
        // tall:'.
        if (pairs.TrueForAll(p => p.Value is null))
            return name + " " + string.Join(" ", pairs.ConvertAll(p => p.Name + ":"));

        // Where the converter has no one-line reading of the element, each attribute is written as
        // 'name:' or 'name: value'.
        return Converted(name, pairs)
            ?? name + " " + string.Join(", ", pairs.ConvertAll(p =>
                p.Value is null ? p.Name + ":" : p.Name + ": " + ValueAsCode(p.Value)));
    }

    /// <summary>A whole snippet of markup in code form. It is read back through the converter where
    /// possible, and otherwise taken as prose.</summary>
    private static string? SnippetAsCode(string line) => WholeAsCode(line) ?? Prose(line).Code;

    /// <summary>Markup read back into code through the converter, wrapped in a script root. Null where it
    /// has diagnostics, converts to nothing, still holds markup, or fails.</summary>
    private static string? WholeAsCode(string xml)
    {
        try
        {
            // The root makes a fragment with several elements or bare text parse as one script
            // document.
            MarkupDocument document = MarkupParser.Parse("<kscript>" + xml + "</kscript>", DocumentKind.Script, true);
            if (document.Diagnostics.Count > 0) return null; // markup, but not markup KScript can read
            string? text = ScriptConverter.ToCode(document).Text?.Trim();
            // A '<' in the result means markup came through unconverted.
            if (string.IsNullOrEmpty(text) || text.Contains('<')) return null; // nothing the converter said
            // A conversion over several lines reads as one line in a message.
            return text.Replace("\r", string.Empty).Replace("\n", " ");
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The tag and its attribute values, converted as a lone element. The result is null where
    /// any attribute has no value. It is also null where the markup has diagnostics, or where the
    /// conversion warns, spans lines, still holds markup, or fails.</summary>
    private static string? Converted(string name, List<(string Name, string Value)> pairs)
    {
        // A mix of valued and bare attributes gets no converter reading, and TagAsCode then writes
        // the pairs itself.
        if (pairs.Exists(p => p.Value is null)) return null;
        try
        {
            var line = new StringBuilder("<kscript><").Append(name);
            // Escaping &, < and the double quote keeps each value inside its quoted attribute.
            foreach ((string attr, string value) in pairs)
                line.Append(' ').Append(attr).Append("=\"")
                    .Append(value.Replace("&", "&amp;").Replace("<", "&lt;").Replace("\"", "&quot;"))
                    .Append('"');
            line.Append(" /></kscript>");
            MarkupDocument document = MarkupParser.Parse(line.ToString(), DocumentKind.Script, true);
            if (document.Diagnostics.Count > 0) return null;
            ConversionResult result = ScriptConverter.ToCode(document);
            string? text = result.Text?.Trim();
            // A warning or a second line means the converter had no one-line reading.
            if (string.IsNullOrEmpty(text) || result.Warnings.Count > 0 || text.Contains('\n')) return null;
            // An element with no body the converter parks ' {}'; a message's line stands free of the brace.
            text = Regex.Replace(text, @"\s*\{\s*\}$", string.Empty);
            return text.Contains('<') ? null : text;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>A written value, left in its own words where KScript would read it as one. That covers a
    /// start of '$', a quote, '(', '-', '@', '[' or '{', a number, true, false or null, and a name or a
    /// call. Anything else is quoted, and an empty value becomes "".</summary>
    internal static string ValueAsCode(string value)
    {
        string spoken = value.Trim();
        // An empty or all-space value shows as an empty string literal.
        if (spoken.Length == 0) return "\"\"";
        // A collapsed marker is left as it stands.
        if (spoken == "..." || spoken == "…") return spoken;
        // 'count', 'f(x)' and '-3' stay as written, while 'hello world' becomes "hello world".
        bool keepsItsOwnWords = spoken[0] is '$' or '\'' or '(' or '-' or '@' or '[' or '{'
            || char.IsDigit(spoken[0]) || spoken is "true" or "false" or "null"
            || Regex.IsMatch(spoken, @"^[A-Za-z_][\w.]*(\(.*\))?$");
        // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        // are not doubled again.
        return keepsItsOwnWords ? spoken : "\"" + spoken.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}

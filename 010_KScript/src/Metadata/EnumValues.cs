using KScript.Syntax;
using KScript.Syntax.Text;

using Lexer = KScript.Syntax.Lexer;

namespace KScript.Metadata;

/// <summary>what is written in an <c>&lt;enum name="Tone" values="small, medium, large"/></c> element's <c>values</c> attribute</summary>
public static class EnumValues
{
    /// <summary>each value written in the text, in order, with what is wrong with it, if anything</summary>
    public static IEnumerable<Written> Check(string text)
    {
        // Duplicates are found without regard to case. In "Small, small" the first is kept and the
        // second is marked as listed twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, start) in NameList.Split(OnePerLine(text)))
        {
            // A value that is not a word is never added to seen, so it never makes a later value
            // count as a repeat.
            Wording? problem = IsWord(name) ? (seen.Add(name) ? null : Twice(name)) : BadWord(name);
            yield return new Written(name, start, problem);
        }
    }

    /// <summary>turns a line break after a value into a comma, so values written one per line read as a list</summary>
    static string OnePerLine(string text)
    {
        // null, or text on one line, is handed on as it is.
        if (text is null || text.IndexOf('\n') < 0) return text;

        var characters = text.ToCharArray();
        // Starting as ',' means leading blank lines add no empty values.
        var last = ',';
        for (var i = 0; i < characters.Length; i++)
        {
            // '\r' becomes a space, so CRLF text reads like LF text. Each character is replaced by
            // exactly one, so the Start offsets still point into the text as written.
            if (characters[i] == '\r') characters[i] = ' ';
            else if (characters[i] == '\n')
            {
                // A line already ending in ',' or '[' gets no second comma: "a,\nb" stays as it
                // is, while "a\nb" becomes "a,b". Resetting last keeps blank lines from adding
                // commas.
                characters[i] = last is ',' or '[' ? '\n' : ',';
                last = ',';
            }
            else if (!char.IsWhiteSpace(characters[i])) last = characters[i];
        }

        return new string(characters);
    }

    /// <summary>every value written in a values attribute, in order, without duplicates or anything else <see cref="IsWord"/> refuses</summary>
    public static List<string> Read(string text) => [.. Check(text).Where(v => v.Problem == null).Select(v => v.Name)];

    /// <summary>what a values attribute gets wrong: empty, a value that is not a word, or the same value twice</summary>
    public static Wording? Problem(string enumName, string text)
    {
        var values = Check(text).ToList();
        // An empty list is reported as missing values. Otherwise the first problem in written
        // order is reported, or null when there is none.
        return values.Count == 0 ? Missing(enumName) : values.Select(v => v.Problem).FirstOrDefault(p => p != null);
    }

    /// <summary>a value that reads as an identifier</summary>
    public static bool IsWord(string name) => name.Length > 0 && Lexer.IsIdentStart(name[0]) && name.All(Lexer.IsIdentChar);

    public static Wording Missing(string enumName) => new(
        $"<enum name=\"{enumName}\"> needs its values: values=\"a, b, c\".",
        $"enum {enumName} needs at least one value: enum {enumName} {{ small, large }}.");

    public static Wording BadWord(string name) => $"'{name}' can't be an enum value: use letters, digits and _, starting with a letter.";

    public static Wording Twice(string name) => $"'{name}' is listed twice.";

    public readonly record struct Written(string Name, int Start, Wording? Problem);
}

using System.Globalization;

namespace KScript.Syntax.Text;

/// <summary>Name case conventions shared by every surface that turns a name into another spelling:
/// snake_case, kebab-case, PascalCase, camelCase and a title.</summary>
public static class NameCase
{
    /// <summary>The words of the name, in its own order. Any character that is not a letter or digit
    /// separates words. A new word also starts at an upper-case letter after a lower-case one, at the last
    /// capital of a run that is followed by a lower-case letter, and at a capital after a digit.</summary>
    public static List<string> Words(string name)
    {
        var words = new List<string>();
        var current = new System.Text.StringBuilder();

        void Flush()
        {
            if (current.Length > 0) words.Add(current.ToString());
            current.Clear();
        }

        string s = name ?? string.Empty;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (!char.IsLetterOrDigit(c)) { Flush(); continue; }
            if (current.Length > 0)
            {
                char prev = current[^1];
                bool boundary =
                    (char.IsUpper(c) && !char.IsUpper(prev) && !char.IsDigit(prev))
                    || (char.IsUpper(c) && char.IsUpper(prev) && i + 1 < s.Length && char.IsLower(s[i + 1]))
                    || (char.IsDigit(prev) && char.IsUpper(c));
                if (boundary) Flush();
            }
            current.Append(c);
        }
        Flush();
        return words;
    }

    public static string Snake(string name)
    {
        // Leading underscores survive in snake case only: '_privateName' gives '_private_name'.
        // Words drops them, so Kebab gives 'private-name'.
        string head = new('_', (name ?? string.Empty).TakeWhile(c => c == '_').Count());
        return head + string.Join("_", Words(name).Select(Lower));
    }

    public static string Kebab(string name) => string.Join("-", Words(name).Select(Lower));

    public static string Pascal(string name) => string.Concat(Words(name).Select(Capitalise));

    public static string Camel(string name)
        => string.Concat(Words(name).Select((w, i) => i == 0 ? Lower(w) : Capitalise(w)));

    /// <summary>Words in title case: 'Dat Panel' from <c>dat_panel</c>, a word of more than one character
    /// written all in capitals kept as it is.</summary>
    public static string Title(string name) => string.Join(" ", Words(name).Select(w =>
        w.Length > 1 && w.All(c => !char.IsLetter(c) || char.IsUpper(c)) ? w : Capitalise(w)));

    private static string Lower(string w) => w.ToLowerInvariant();
    /// <summary>
    /// The rest is lowercased, so 'HTML' becomes 'Html' everywhere but Title.
    /// </summary>
    private static string Capitalise(string w) => w.Length == 0 ? w
        : char.ToUpper(w[0], CultureInfo.InvariantCulture) + w[1..].ToLowerInvariant();
}

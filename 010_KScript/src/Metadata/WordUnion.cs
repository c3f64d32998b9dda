using System.Linq;
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Metadata;

/// <summary>
/// Word-literal unions — <c>'draft'|'published'</c> — read and written in
/// one place.
/// </summary>
public static class WordUnion
{
    /// <summary>A union's member words, or null if <paramref name="type"/> is not one.</summary>
    /// <remarks>
    /// A member is a quoted word, or a bare word that is not a built-in
    /// type name; any other member means the type is not a union.
    /// </remarks>
    public static System.Collections.Generic.IReadOnlyList<string>? Words(string type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return null;

        // Only top-level | separators split the text, so a lone word gives one part.
        var parts = TopLevel(type.Trim(), '|');
        // One member is not a union, so 'draft' alone gives null.
        if (parts.Count < 2)
            return null;

        var words = new System.Collections.Generic.List<string>(parts.Count);
        foreach (var part in parts)
        {
            var t = part.Trim();
            var quoted = QuotedWord(t);
            if (quoted is not null)
            {
                words.Add(quoted);
                continue;
            }
            // A bare built-in name, as in string|number, makes this a union of types rather than
            // of words, so the result is null.
            if (!IsWord(t) || KType.IsBuiltInName(t))
                return null;
            words.Add(t);
        }
        return words;
    }

    /// <summary>The member words of a <c>(union)[]</c> component, or null for any other type.</summary>
    public static System.Collections.Generic.IReadOnlyList<string>? ListWords(string? type)
    {
        var text = type?.Trim();
        // For (a|b)[] this reads Words("a|b"). The slice drops the opening parenthesis and the
        // three closing characters ")[]".
        return text is not null && text.StartsWith('(') && text.EndsWith(")[]", System.StringComparison.Ordinal)
            ? Words(text[1..^3])
            : null;
    }

    /// <summary>Writes member words as a union; <c>Write(Words(t))</c> is the union's canonical spelling.</summary>
    public static string Write(System.Collections.Generic.IEnumerable<string> words)
        => string.Join("|", words.Select(w => KType.IsBuiltInName(w) || !IsWord(w) ? "'" + w + "'" : w));

    /// <summary>
    /// Whether <paramref name="text"/> can be a bare union member: a name,
    /// or a number-start token like <c>404</c>. A member that is a built-in
    /// type name or not a word is written quoted.
    /// </summary>
    public static bool IsWord(string text)
        => !string.IsNullOrEmpty(text) && (Lexer.IsIdentStart(text[0]) || char.IsDigit(text[0]))
           && text.All(c => Lexer.IsIdentChar(c) || c == '-');

    /// <summary>Whether <paramref name="text"/> is a quoted word, '<c>draft</c>'; the word inside the quotes, or null.</summary>
    public static string? QuotedWord(string text)
    {
        var t = text.Trim();
        // A quoted word needs a quote at each end, both the same kind, and at least one character
        // inside.
        if (t.Length < 3 || (t[0] is not ('\'' or '"')) || t[^1] != t[0])
            return null;
        var inner = t[1..^1];
        // A quote, a | or whitespace inside means it is not a word, so 'a b' gives null.
        return inner.Length > 0 && inner.All(c => c is not ('\'' or '"' or '|') && !char.IsWhiteSpace(c))
            ? inner
            : null;
    }

    /// <summary>
    /// Splits <paramref name="text"/> on <paramref name="separator"/> at the
    /// top level, keeping the pieces' text.
    /// </summary>
    public static System.Collections.Generic.List<string> TopLevel(string text, char separator)
        => KScript.Syntax.Text.TopLevel.Split(text, separator);
}

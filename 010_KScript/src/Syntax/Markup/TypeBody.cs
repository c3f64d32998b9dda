namespace KScript.Syntax.Markup;

using KScript.Syntax.Text;

/// <summary>Whether text at a point is a literal value - the boundary the word/literal
/// ambiguity turns on.</summary>
public static class TypeBody
{
    /// <summary>Whether the text at <paramref name="p"/> opens a literal - a quote, a backtick,
    /// <c>$</c>, <c>/</c>, a brace, a bracket, a number, or true/false/null as a whole word.
    /// Anything else reads through as an expression.</summary>
    public static bool ValueAt(string text, int p)
    {
        if (p >= text.Length) return false;

        char c = text[p];
        // '/' and '`' open a literal here just as quotes and brackets do.
        if (c is '"' or '$' or '\'' or '/' or '[' or '`' or '{' || char.IsDigit(c)) return true;

        // A negative number is a literal too; a bare '-' is not.
        if (c == '-' && p + 1 < text.Length && char.IsDigit(text[p + 1])) return true;

        // After a whole-word match the answer is final. "null;" is a literal, and "null + 1"
        // returns false without trying the other words.
        foreach (string word in new[] { "true", "false", "null" })
        {
            if (string.CompareOrdinal(text, p, word, 0, word.Length) != 0) continue;

            // The whole word, not the start of a longer name.
            int after = p + word.Length;
            // "nullable" or "trueName" are longer names, so the next word is tried.
            if (after < text.Length && Lexer.IsIdentChar(text[after])) continue;

            while (after < text.Length && text[after] is '\t' or ' ') after++;

            // Only the end of the text or of a line, a comment, ';' or '}' may follow the word.
            return after >= text.Length || text[after] is '\n' or '\r' or '/' or ';' or '}';
        }

        return false;
    }

    /// <summary>The constructor of a type's body, when it has one.</summary>
    public static MarkupElement? Constructor(MarkupElement? type) =>
        type?.ChildElements.FirstOrDefault(c => c.Name == "construct");

    /// <summary>A type's fields, in the order the body wrote them - top-level ones, and those
    /// declared inside its <c>construct</c> block.</summary>
    public static IEnumerable<MarkupElement> Fields(MarkupElement? type)
    {
        // A null type yields no fields.
        foreach (MarkupElement child in type?.ChildElements ?? Enumerable.Empty<MarkupElement>())
        {
            if (child.Name == "field")
            {
                yield return child;
                continue;
            }

            // Only one level is searched. A field nested deeper than a construct's direct children
            // is not yielded.
            if (child.Name != "construct") continue;

            // A construct's fields come out at the construct's place in the body, keeping written
            // order.
            foreach (MarkupElement inside in child.ChildElements.Where(c => c.Name == "field"))
                yield return inside;
        }
    }

    /// <summary><c>private</c> marks a member that only its own type's methods may use.</summary>
    public const string PrivateWord = "private";

    public static bool IsPrivate(MarkupElement? member) => FlagText.IsYes(member?.GetAttributeValue(PrivateWord));

    /// <summary>
    /// ("secret", "Account") gives "'secret' is private to Account. Only Account's own methods can
    /// use it."
    /// </summary>
    public static string PrivateMessage(string member, string type) =>
        $"'{member}' is private to {type}. Only {type}'s own methods can use it.";

    /// <summary>Whether a field is an input the caller has to supply: it has no value, is not
    /// private, and is either declared in the type's construct block or belongs to a type that has
    /// none.</summary>
    public static bool IsInput(MarkupElement field) =>
        field.GetAttribute("value") is null && !IsPrivate(field) &&
        (field.Parent?.Name == "construct" ||
         Constructor(field.Parent) is null);

    /// <summary>Every input of a type, in the order the body wrote them.</summary>
    public static IEnumerable<MarkupElement> Inputs(MarkupElement? type) => Fields(type).Where(IsInput);
}

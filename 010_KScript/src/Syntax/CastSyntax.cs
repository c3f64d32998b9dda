using KScript.Syntax.Text;

namespace KScript.Syntax;

/// <summary>
/// How <c>as</c> reads when casting a value to a type, shared by the syntax
/// highlighter, the signature help, and the parser.
/// </summary>
public static class CastSyntax
{
    /// <summary><paramref name="at"/> opens a cast: <c>as</c> at the start of a line, followed by a type.</summary>
    public static bool StartsLine(string text, int at)
    {
        // The type follows the keyword and a space. Anything else is a name.
        if (at + 2 >= text.Length || text[at] != 'a' || text[at + 1] != 's' || !char.IsWhiteSpace(text[at + 2]))
        {
            // "as" and one whitespace character must both fit before the end of the text. An "as"
            // at the very end is not a cast start.
            return false;
        }

        // Lexing starts at the whitespace after as, and only an identifier as the first token
        // counts. So "as int" opens a cast, and "as (" does not.
        return new Lexer(text, at + 2).Next().Kind == TokenKind.Identifier;
    }

    /// <summary>
    /// Whether a line says its cast continues on the next line: they end with
    /// <c>as</c> as the last word, or with <c>as</c> and a nullable type,
    /// because none of that is a complete expression on its own.
    /// </summary>
    public static bool? ContinuesAfter(string line)
    {
        // A cheap text test before lexing. "$x as int?" qualifies, but so does "has?", which the
        // token checks below reject.
        var endsWithNullableCast = line.Contains("as", StringComparison.Ordinal) && line.EndsWith('?');
        if (!line.EndsWith("as", StringComparison.Ordinal) && !endsWithNullableCast)
        {
            // Null means the line does not end in a cast. True and false come only from a trailing
            // as word or a complete nullable cast.
            return null;
        }

        var tokens = Lexer.Tokenize(line, 0);
        // last is `as`, second-to-last what it casts. A cast ending with
        // something that can be left open keeps going on the next line.
        if (!endsWithNullableCast && (tokens.Count < 2 || !tokens[^1].IsWord("as")))
        {
            return null;
        }

        if (endsWithNullableCast)
        {
            // Starts one before the last token. Each as found is reparsed as a cast on $value,
            // taking the rest of the line. A nullable type there means the cast is complete, so
            // the result is false: "$x as int?" becomes "$value as int?".
            for (var index = tokens.Count - 2; index >= 0; index--)
            {
                if (!tokens[index].IsWord("as"))
                {
                    continue;
                }

                var parsed = ExpressionParser.ParseExpression("$value " + line[tokens[index].Span.Start..]);
                if (parsed.Success && parsed.Root is CastNode cast && cast.TypeName.EndsWith('?'))
                {
                    return false;
                }
            }

            return null;
        }

        var subject = tokens[^2];
        // True means the line continues, because the token before as can be cast. That token is a
        // closing ), ] or }, a ?, a non-keyword name, true, false, null, or another kind of token
        // such as a number. Keywords and other punctuation, such as +, give false.
        var open = subject.Kind is TokenKind.Punctuation
            ? subject.Text is ")" or "]" or "}" or "?"
            : subject.Kind is not TokenKind.Identifier || !Lexer.Keywords.Contains(subject.Text)
               || subject.Text is "true" or "false" or "null";
        return open;
    }
}

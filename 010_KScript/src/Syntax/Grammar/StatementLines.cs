using System;
using System.Linq;

namespace KScript.Syntax.Grammar;

/// <summary>
/// How one line of a statement sequence joins the next. kscript has no statement terminator, so a line
/// keeps going when it was left unfinished, or when the next line opens with a continuation. The compiler
/// and the language server both decide joins here.
/// </summary>
public static class StatementLines
{
    /// <summary>
    /// True when the line, trailing whitespace ignored, is left unfinished so that the next line carries on
    /// it: its cast syntax says so, or it ends with a continuation operator or word from the lexicon. A line
    /// that ends in a regex literal is finished.
    /// </summary>
    public static bool EndsWithContinuation(string line)
    {
        line = line.TrimEnd();
        if (line.Length == 0)
            return false;

        // ContinuesAfter answers true, false or null. A non-null answer overrides every check
        // below, and null leaves the decision to them.
        if (CastSyntax.ContinuesAfter(line) is { } joins)
            return joins;

        // This is checked before the operator list, so a regex's closing slash is not taken for a
        // trailing divide.
        if (EndsWithRegex(line))
            return false;

        if (Lexicon.TrailingContinuations.Any(op => line.EndsWith(op, StringComparison.Ordinal)))
            return true;

        return Lexicon.WordContinuations.Any(w => line.EndsWith(" " + w, StringComparison.Ordinal));
    }

    /// <summary>
    /// True when the source at the given position, past spaces, tabs and full-line comments, continues the
    /// line before it: it opens a cast or an arrow catch, or a continuation operator or word from the lexicon.
    /// </summary>
    public static bool StartsWithContinuation(string text, int p)
    {
        while (true)
        {
            while (p < text.Length && text[p] is ' ' or '\t')
                p++;

            if (p + 1 >= text.Length || text[p] != '/' || text[p + 1] != '/')
                break;

            // A full-line comment is no part of the continuation it sits in: 'a\n\t// note\n\t&& b' is one
            // condition, as 'a\n\t|> b' is one pipeline.
            int lineEnd = text.IndexOf('\n', p);
            // A comment on the last line has nothing after it to continue with.
            if (lineEnd < 0)
                return false;

            p = lineEnd + 1;
        }

        if (CastSyntax.StartsLine(text, p) || ExpressionParser.StartsArrowCatch(text, p))
            return true;

        // A dot followed by a word does not continue the line before it.
        if (p + 1 < text.Length && text[p] == '.' && Lexer.IsIdentStart(text[p + 1]))
            return false;

        if (Lexicon.LeadingContinuations.Any(op => string.CompareOrdinal(text, p, op, 0, op.Length) == 0))
            return true;

        // A word continues only when a space follows it, so an identifier starting with the same
        // letters, or the word at the very end of the text, does not.
        foreach (var w in Lexicon.WordContinuations)
            if (string.CompareOrdinal(text, p, w, 0, w.Length) == 0 && p + w.Length < text.Length &&
                text[p + w.Length] == ' ')
                return true;

        return false;
    }

    /// <summary>
    /// True when the line ends in a regex literal: its closing slash belongs to the regex, so the line does
    /// not end on a divide and read as unfinished.
    /// </summary>
    public static bool EndsWithRegex(string line)
    {
        if (!line.EndsWith('/') || line.EndsWith("//", StringComparison.Ordinal))
            return false;
        // Only the lexer can tell a regex's closing slash from a divide, so the whole line is
        // tokenised.
        var tokens = Lexer.Tokenize(line);
        return tokens.Count > 0 && tokens[^1].Kind == TokenKind.Regex;
    }
}

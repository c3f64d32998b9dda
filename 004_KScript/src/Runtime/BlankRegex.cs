/*
 * Rewrites a .NET regex so that wherever the pattern would match one character or character class,
 * it also accepts the placeholder character that marks a blank field. RewritePattern scans the
 * pattern once, left to right, and sorts each construct into one of two kinds. Atoms such as
 * literals, escapes, classes and \p{...} are wrapped by Atom. Structural text such as anchors,
 * backreferences, group openers, quantifiers and operators is copied unchanged. Rewrite caches the
 * rebuilt Regex per source Regex and keeps its options and match timeout.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;

namespace KScript.Runtime;

/// <summary>
/// Rewrites a regex so a blank field in the text it runs on is matched: each atom of the pattern also accepts the placeholder character that stands for a blank field.
/// </summary>
internal static class BlankRegex
{
    public const char Placeholder = '\uE000';

    /// <summary>
    /// Keyed weakly on the source Regex, so a cached variant goes away with its source and repeated
    /// calls reuse one compiled rewrite.
    /// </summary>
    private static readonly ConditionalWeakTable<Regex, Regex> Cache = new ConditionalWeakTable<Regex, Regex>();

    /// <summary>The variant of a regex that does not require a blank field, cached per .NET regex.</summary>
    public static Regex Rewrite( Regex regex ) =>
        Cache.GetValue( regex, r => new Regex( RewritePattern( r.ToString(), ( r.Options & RegexOptions.IgnorePatternWhitespace ) != 0 ), r.Options, r.MatchTimeout ) );

    private static readonly string Accept = @"|\uE000)";

    internal static string RewritePattern( string pattern, bool spaced )
    {
        StringBuilder output = new StringBuilder();
        void Atom( string atom ) => output.Append( "(?:" ).Append( atom ).Append( Accept );

        int position = 0;
        while ( position < pattern.Length )
        {
            char current = pattern[ position ];
            switch ( current )
            {
                case '\\':
                {
                    int start = position;
                    // Advances past the backslash and its letter first. The bounds check below
                    // handles a trailing lone backslash by copying it and letting the loop end.
                    position += 2;
                    if ( start + 1 >= pattern.Length )
                    {
                        output.Append( pattern, start, pattern.Length - start );
                        continue;
                    }
                    char letter = pattern[ start + 1 ];
                    // Anchors and numbered backreferences match no character of their own, so they
                    // are copied unwrapped. For example, '\12' consumes both digits and stays
                    // '\12'.
                    if ( "bBAzZG".IndexOf( letter ) >= 0 || ( char.IsDigit( letter ) && letter != '0' ) )
                    {
                        while ( position < pattern.Length && char.IsDigit( pattern[ position ] ) && char.IsDigit( letter ) && letter != '0' )
                        {
                            position++;
                        }
                        output.Append( pattern, start, position - start );
                        continue;
                    }
                    // A named backreference such as \k<name> is copied through its closing
                    // delimiter. If the delimiter is missing, the rest of the pattern is taken.
                    if ( letter == 'k' && position < pattern.Length && ( pattern[ position ] is '\'' or '<' or '{' ) )
                    {
                        char close = pattern[ position ] == '<' ? '>' : pattern[ position ] == '{' ? '}' : '\'';
                        int end = pattern.IndexOf( close, position + 1 );
                        position = end < 0 ? pattern.Length : end + 1;
                        output.Append( pattern, start, position - start );
                        continue;
                    }
                    if ( ( letter == 'P' || letter == 'p' ) && position < pattern.Length && pattern[ position ] == '{' )
                    {
                        int end = pattern.IndexOf( '}', position );
                        position = end < 0 ? pattern.Length : end + 1;
                        Atom( pattern.Substring( start, position - start ) );
                        continue;
                    }
                    if ( letter == 'u' )
                    {
                        position = System.Math.Min( pattern.Length, position + 4 );
                    }
                    else if ( letter == 'x' )
                    {
                        position = System.Math.Min( pattern.Length, position + 2 );
                    }
                    else if ( letter == 'c' )
                    {
                        position = System.Math.Min( pattern.Length, position + 1 );
                    }
                    Atom( pattern.Substring( start, position - start ) );
                    continue;
                }
                case '[':
                {
                    int start = position++;
                    // A ']' right after '[' or '[^' is a literal member, so it is skipped before
                    // looking for the closing bracket. '[^]a]' becomes one atom.
                    if ( position < pattern.Length && pattern[ position ] == '^' )
                    {
                        position++;
                    }
                    if ( position < pattern.Length && pattern[ position ] == ']' )
                    {
                        position++;
                    }
                    while ( position < pattern.Length && pattern[ position ] != ']' )
                    {
                        // An escaped character inside the class is stepped over in one move, so
                        // '\]' does not end the class.
                        position += pattern[ position ] == '\\' ? 2 : 1;
                    }
                    position = System.Math.Min( pattern.Length, position + 1 );
                    Atom( pattern.Substring( start, position - start ) );
                    continue;
                }
                case '(':
                {
                    int start = position++;
                    // Only the group opener is copied, such as '(?:', '(?<=', '(?<name>' or an
                    // inline option like '(?i)'. The group's contents go through the loop like any
                    // other text.
                    if ( position < pattern.Length && pattern[ position ] == '?' )
                    {
                        position++;
                        if ( position < pattern.Length && pattern[ position ] == '<' && position + 1 < pattern.Length && ( pattern[ position + 1 ] == '!' || pattern[ position + 1 ] == '=' ) )
                        {
                            position += 2;
                        }
                        else if ( position < pattern.Length && ( pattern[ position ] == '\'' || pattern[ position ] == '<' ) )
                        {
                            int close = pattern.IndexOf( pattern[ position ] == '<' ? '>' : '\'', position + 1 );
                            position = close < 0 ? pattern.Length : close + 1;
                        }
                        else
                        {
                            // '!', ':', '=' and '>' each form a two-character opener with '?'.
                            // Anything else is read as option letters, ended by ')' or ':'.
                            bool condition = position < pattern.Length && pattern[ position ] is '!' or ':' or '=' or '>';
                            if ( condition )
                            {
                                position++;
                            }
                            else
                            {
                                while ( position < pattern.Length && ( char.IsLetter( pattern[ position ] ) || pattern[ position ] == '-' ) )
                                {
                                    position++;
                                }
                                if ( position < pattern.Length && pattern[ position ] is ')' or ':' )
                                {
                                    position++;
                                }
                            }
                        }
                    }
                    output.Append( pattern, start, position - start );
                    continue;
                }
                case '{':
                {
                    // A well-formed quantifier such as '{2,3}' is copied as is. A brace that
                    // starts none, such as '{x', is escaped and wrapped as a literal atom.
                    System.Text.RegularExpressions.Match quantifier = Regex.Match( pattern.Substring( position ), @"^\{\d+(,\d*)?\}" );
                    if ( quantifier.Success )
                    {
                        output.Append( quantifier.Value );
                        position += quantifier.Length;
                    }
                    else
                    {
                        Atom( @"\{" );
                        position++;
                    }
                    continue;
                }
                // With IgnorePatternWhitespace, a '#' comment runs to the end of the line and is
                // dropped. The newline itself is left to the whitespace case.
                case '#' when spaced:
                {
                    int end = pattern.IndexOf( '\n', position );
                    position = end < 0 ? pattern.Length : end;
                    continue;
                }
                case '$':
                case ')':
                case '*':
                case '+':
                // '.' is not wrapped because it already matches any character but a newline, and
                // that includes the placeholder.
                case '.':
                case '?':
                case '^':
                case '|':
                    output.Append( current );
                    position++;
                    continue;
                default:
                    // Unescaped whitespace is insignificant when the pattern is spaced, so it is
                    // dropped rather than turned into an atom.
                    if ( spaced && char.IsWhiteSpace( current ) )
                    {
                        position++;
                    }
                    else
                    {
                        Atom( current.ToString() );
                        position++;
                    }
                    continue;
            }
        }
        return output.ToString();
    }
}

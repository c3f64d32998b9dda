using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Syntax.Grammar;
using KScript.Syntax.Text;

namespace KScript.Syntax;

/// <summary>Breaks script text into tokens, a character at a time. Whether a '/' opens a path or a
/// regex rather than dividing depends on the token before it, so the lexer remembers the last
/// token it returned.</summary>
public sealed class Lexer
{
    private readonly string text;
    private readonly int end;
    private Token previous;

    /// <summary>Lexes from start up to end, or to the end of the text when end is negative,
    /// without copying the slice out.</summary>
    public Lexer(string text, int start = 0, int end = -1)
    {
        // Null text lexes as empty; start is not checked against the text.
        this.text = text ?? string.Empty;
        Position = start;
        this.end = end < 0 ? this.text.Length : end;
    }

    public int Position { get; private set; }

    public string Text => text;

    /// <summary>The next token. Once the input is used up, every call returns end of input.</summary>
    public Token Next()
    {
        var token = NextToken();
        // Every token is kept as the previous one, errors included, because ValueCanStart decides
        // from it.
        this.previous = token;
        return token;
    }

    /// <summary>True when a value can start here, judged by the previous token: at the start, after
    /// punctuation a regex can follow, or after a word that precedes a value.</summary>
    private bool ValueCanStart() => previous.Kind switch
    {
        TokenKind.EndOfInput => true,
        TokenKind.Punctuation => Lexicon.RegexCanFollow(previous.Text[^1]),
        TokenKind.Identifier => Lexicon.ValueWords.Contains(previous.Text),
        _ => false,
    };

    /// <summary>True when a '/' here could start a regex literal: nothing but whitespace before it,
    /// or after a punctuation mark or a word that only precedes a value.</summary>
    public static bool RegexCanStart(string text, int position, int start = 0)
    {
        var i = position - 1;
        while (i >= start && (text[i] == ' ' || text[i] == '\t')) i--;
        if (i < start) return true;
        var last = text[i];
        if (IsIdentChar(last))
        {
            var wordStart = i;
            while (wordStart >= start && IsIdentChar(text[wordStart])) wordStart--;
            return Lexicon.ValueWords.Contains(text.Substring(wordStart + 1, i - wordStart));
        }
        return Lexicon.RegexCanFollow(last);
    }

    private Token NextToken()
    {
        // Skip the spaces, and notice a comment while doing it: '//' to the end of the line,
        // '/*' … '*/' across as many lines as it needs.
        while (Position < end)
        {
            if (char.IsWhiteSpace(text[Position]))
            {
                Position++;
            }
            else if (text[Position] == '/' && Position + 1 < end && text[Position + 1] == '*')
            {
                var close = text.IndexOf("*/", Position + 2, end - Position - 2, StringComparison.Ordinal);
                if (close < 0)
                {
                    var commentStart = Position;
                    Position = end;
                    return new Token(TokenKind.EndOfInput, string.Empty, TextSpan.FromBounds(commentStart, end), "This comment is missing its closing */.");
                }
                Position = close + 2;
            }
            else if (text[Position] == '/' && Position + 1 < end && text[Position + 1] == '/' && !AfterUrlScheme(text, Position))
            {
                while (Position < end && text[Position] != '\n') Position++;
            }
            else break;
        }
        // Position stays at end, so every later call returns end of input again.
        if (Position >= end) return new Token(TokenKind.EndOfInput, string.Empty, new TextSpan(end, 0));

        var start = Position;
        var c = text[Position];

        // A path without a path's parentheses: './sql', '~/library.png'.
        if ((c == '.' || c == '~') && ValueCanStart())
        {
            var file = FilePathEnd(text, start, end);
            if (file > 0)
            {
                Position = file;
                return Make(TokenKind.FilePath, start);
            }
        }

        if (c == '/' && ValueCanStart())
        {
            var slash = SlashPathLiteralEnd(text, start, end);
            // A regex is tried only when no slash path stands here. If neither is found, Position
            // stays at the '/' and the operator table reads it.
            if (slash < 0 && ReadRegex(start) is { } regex) return regex;

            if (slash > 0) { Position = slash; return Make(TokenKind.SlashPath, start); }
            Position = start;
        }

        // After '.', '?.' or '->' a letter or digit begins a member name, so UUID, URL and e-mail
        // are not tried.
        if (char.IsLetterOrDigit(c) && !(previous.Kind == TokenKind.Punctuation && (previous.Text == "." || previous.Text == "?." || previous.Text == "->")))
        {
            // UUID comes before the number branch. Otherwise a UUID starting with digits would be
            // split into a number and what follows.
            var id = UuidEnd(start);
            if (id > 0) { Position = id; return Make(TokenKind.Uuid, start); }
            var url = UrlEnd(text, start, end);
            if (url > 0) { Position = url; return Make(TokenKind.Url, start); }
            var mail = EmailEnd(start);
            if (mail > 0) { Position = mail; return Make(TokenKind.Email, start); }
        }

        if (char.IsDigit(c))
        {
            // '90s', '1.5h' and '1h30m' are one token each, a duration.
            var duration = DurationEnd(text, start, end);
            if (duration > 0) { Position = duration; return Make(TokenKind.Duration, start); }

            while (Position < end && char.IsDigit(text[Position])) Position++;
            // A '.' keeps this a number only when a digit is what follows it: '1.', the way the
            // statement ends, is a number and then that full stop.
            if (Position + 1 < end && text[Position] == '.' && char.IsDigit(text[Position + 1]))
            {
                Position++;
                while (Position < end && char.IsDigit(text[Position])) Position++;
            }
            return Make(TokenKind.Number, start);
        }

        // A quote runs to its closing quote. One that never closes takes the rest of the input
        // and is reported as missing its close.
        if (c == '\'' || c == '"')
        {
            var close = Quotes.Close(text, start, end);
            if (close < 0)
            {
                Position = end;
                return new Token(TokenKind.String, Quotes.Decode(text, start + 1, end, c), TextSpan.FromBounds(start, end),
                    $"This string is missing its closing {c}.");
            }
            Position = close + 1;
            // The value is decoded without its quotes, but the span covers them.
            return new Token(TokenKind.String, Quotes.Decode(text, start + 1, close, c), TextSpan.FromBounds(start, Position));
        }

        // A backtick opens a string block, which carries its own tag and any error in reading it.
        if (c == '`')
        {
            var block = StringBlock.Read(text, start, end);
            if (block != null)
            {
                Position = block.End;
                return new Token(TokenKind.String, block.Value, TextSpan.FromBounds(start, block.End), block.Error, block.Tag,
                    block.Error == null ? null : block.ErrorSpan);
            }
        }

        //A variable is '$' or '$.' and a name; an ambient value is '@' and a name.
        var sigil = (c == '$' && Position + 1 < end && text[Position + 1] == '.') ? 2 : 1;
        // A sigil with no name start after it falls through to the checks below.
        if ((c == '$' || c == '@') && Position + sigil < end && IsIdentStart(text[Position + sigil]))
        {
            Position += sigil;
            var begin = Position;
            while (Position < end && IsIdentChar(text[Position])) Position++;
            // An ambient name runs on across its dotted fields: '@name.last.deep'.
            if (c == '@')
                while (Position + 1 < end && text[Position] == '.' && IsIdentStart(text[Position + 1]))
                {
                    Position += 2;
                    while (Position < end && IsIdentChar(text[Position])) Position++;
                }
            // The token's text is the bare name, without its sigil; the span still covers the
            // sigil.
            return new Token(c == '$' ? TokenKind.Variable : TokenKind.Command, text.Substring(begin, Position - begin), TextSpan.FromBounds(start, Position));
        }

        //'~name' once marked an array. Say what to write instead.
        if (c == '~' && Position + 1 < end && IsIdentStart(text[Position + 1]))
        {
            Position++;
            while (Position < end && IsIdentChar(text[Position])) Position++;
            //The token keeps the '~'.
            return new Token(TokenKind.Error, text.Substring(start, Position - start), TextSpan.FromBounds(start, Position),
                $"'~' is no longer used for arrays. Write ${text.Substring(start + 1, Position - start - 1)}.");
        }

        if (IsIdentStart(c))
        {
            while (Position < end && IsIdentChar(text[Position])) Position++;
            return Make(TokenKind.Identifier, start);
        }

        foreach (var op in Operators)
        {
            if (Position + op.Length <= end && string.CompareOrdinal(text, Position, op, 0, op.Length) == 0)
            {
                Position += op.Length;
                return Make(TokenKind.Punctuation, start);
            }
        }

        // A surrogate pair is taken whole, so the error names the full character.
        Position += char.IsHighSurrogate(c) && Position + 1 < end && char.IsLowSurrogate(text[Position + 1]) ? 2 : 1;
        var bad = text.Substring(start, Position - start);
        // A lone '~' reaches here only when it is not a file path and has no name after it.
        if (bad == "~") return new Token(TokenKind.Error, bad, new TextSpan(start, 1), "'~' on its own isn't an operator. Did you mean ~/ (whole-number division)?");
        if (bad == "^") return new Token(TokenKind.Error, bad, new TextSpan(start, 1), "'^' isn't power in KScript. Use **, as in 2 ** 10 (1024). For the bits only one side has, use $a->bits(xor: $b).");
        return new Token(TokenKind.Error, bad, new TextSpan(start, bad.Length), $"Unexpected character '{bad}'.");
    }

    /// <summary>Reads the regex at Position: /pattern/flags, out to its second slash and the lowercase
    /// flags after it. A pattern that never closes is backed out and '/' stands for a division.</summary>
    private Token? ReadRegex(int start)
    {
        var i = start + 1;
        var inClass = false;
        while (i < end && text[i] != '\n')
        {
            var ch = text[i];
            // A backslash skips the next character, so an escaped '/' or ']' doesn't end the
            // pattern. The jump may pass end; the check below catches that.
            if (ch == '\\') { i += 2; continue; }
            if (ch == '[') inClass = true;
            else if (ch == ']') inClass = false;
            else if (ch == '/' && !inClass) break;
            i++;
        }
        // No regex when the line or input ends first, or when the pattern is empty ('//').
        if (i >= end || text[i] != '/' || i == start + 1) return null;
        i++;
        while (i < end && char.IsAsciiLetterLower(text[i])) i++;
        Position = i;
        return Make(TokenKind.Regex, start);
    }

    /// <summary>Where a slash path literal ends: /word, /a/b, /a/$b. -1 when there is no path here,
    /// or when the text reads as a regex instead.</summary>
    public static int SlashPathLiteralEnd(string text, int start, int end)
    {
        var slash = SlashPathEnd(text, start, end);
        if (slash < 0) return -1;
        //A regex that closes at or past the path's end, with only real flags after it and not
        //closing inside a later quoted text, wins over the path.
        var pattern = RegexEnd(text, start, end);
        // A regex that ends at or past the path's end and has only real flags wins: '/a/i' reads
        // both ways to the same end and becomes a regex, while '/api/users' would be a regex with
        // flags 'users', so it stays a path.
        if (pattern > 0 && slash <= pattern && RegexFlagsAreReal(text.Substring(start, pattern - start))
            && !RegexClosesInsideLaterText(text, slash, pattern, end)) return -1;
        return slash;
    }

    /// <summary>True when the regex's closing slash falls inside a quoted text that opens after the
    /// path, so that slash belongs to the text and not to a regex.</summary>
    private static bool RegexClosesInsideLaterText(string text, int pathEnd, int regexEnd, int end)
    {
        // Example: in f(/a, "b/i") the text /a, "b/i also reads as a regex with flag i, but its
        // closing slash sits inside the quoted "b/i", so the path /a wins. This is only checked
        // when the path ends right at ')', ',', ']' or '}'.
        if (pathEnd >= end || text[pathEnd] is not (')' or ',' or ']' or '}')) return false;
        // Flags are lowercase letters, so the last '/' before the regex's end is its closing
        // slash.
        var lastSlash = text.LastIndexOf('/', regexEnd - 1);
        char quote = '\0';
        for (var i = pathEnd; i < end && text[i] != '\n'; i++)
        {
            var ch = text[i];
            if (quote != '\0')
            {
                if (ch == '\\') i++;
                else if (ch == quote) { if (i > lastSlash) return true; quote = '\0'; }
                continue;
            }
            // Reaching the regex's closing slash outside any quote means it doesn't belong to a
            // later text.
            if (i >= lastSlash) return false;
            if (ch == '"' || ch == '\'')
            {
                var opener = i - 1;
                while (opener > pathEnd && text[opener] is ' ' or '\t') opener--;
                // A quote counts as opening a later text only when it stands where a value starts.
                // Any other quote ends the check with no later text found.
                if (text[opener] is not ('(' or ',' or ':' or '=' or '[' or '{')) return false;
                quote = ch;
            }
        }
        return false;
    }

    /// <summary>Where a regex starting at the '/' ends, past its closing slash and lowercase flags,
    /// or -1 when it doesn't close on this line.</summary>
    public static int RegexEnd(string text, int start, int end)
    {
        // The same scan as ReadRegex, so a pattern accepted here is read the same way by
        // ReadRegex.
        var i = start + 1;
        var inClass = false;
        while (i < end && text[i] != '\n')
        {
            var c = text[i];
            if (c == '\\') { i += 2; continue; }
            if (c == '[') inClass = true;
            else if (c == ']') inClass = false;
            else if (c == '/' && !inClass) break;
            i++;
        }
        if (i >= end || text[i] != '/' || i == start + 1) return -1;
        i++;
        while (i < end && char.IsAsciiLetterLower(text[i])) i++;
        return i;
    }

    /// <summary>True when every character after the pattern's last slash is one of the flags
    /// i, m, s and x.</summary>
    private static bool RegexFlagsAreReal(string regex)
    {
        for (var i = regex.LastIndexOf('/') + 1; i < regex.Length; i++)
            if (regex[i] is not ('i' or 'm' or 's' or 'x')) return false;
        return true;
    }

    /// <summary>Where the path starting at a '/' stops, or -1 when there is no path here. A '/'
    /// before a space or a closing mark is a path on its own, and a segment stops where '->' begins.</summary>
    public static int SlashPathEnd(string text, int start, int end)
    {
        if (start >= end || text[start] != '/') return -1;
        // A lone '/' before whitespace, a closing mark, ',' or ';', or at the end, is the path '/'
        // on its own.
        if (start + 1 >= end || char.IsWhiteSpace(text[start + 1]) || text[start + 1] is ')' or ']' or '}' or ',' or ';') return start + 1;
        if (!SlashPathChar(text[start + 1]) && text[start + 1] != '{' && !FillsInAt(text, start + 1, end)) return -1;

        var i = start;
        while (i < end && text[i] == '/')
        {
            var from = i + 1;
            var to = from;
            // A segment stops where '->' begins, so in '/a/b->x' the '->' applies to the path.
            while (to < end && !(text[to] == '-' && to + 1 < end && text[to + 1] == '>'))
            {
                if (SlashPathChar(text[to])) { to++; continue; }
                if (FillsInAt(text, to, end)) { to += 2; continue; }
                if (text[to] == '{')
                {
                    var close = BraceEnd(text, to, end);
                    if (close <= 0) break;
                    to = close;
                    continue;
                }
                break;
            }
            // An empty segment means a trailing slash. When '*' or '/' follows, the path stops
            // before that slash so a comment opener stays whole: '/a//c' is '/a' and then a
            // comment. Otherwise the slash is kept: '/a/ ' ends as '/a/'.
            if (to == from) return from == start + 1 ? -1 : (to < end && text[to] is '*' or '/'
                ? i : to);
            i = to;
        }
        return i;
    }

    /// <summary>Where a file path starting with '~/', './' or '../' ends, or -1 when none
    /// starts here.</summary>
    public static int FilePathEnd(string text, int start, int end)
    {
        var i = start;
        if (i < end && text[i] == '~') i++;
        else { if (i < end && text[i] == '.') i++; if (i < end && text[i] == '.') i++; }
        // Only '~', '.' or '..' followed by '/' starts a file path.
        if (i == start || i >= end || text[i] != '/') return -1;
        if (i + 1 < end && text[i + 1] == '/') return -1;              //'//' opens a comment
        var end2 = SlashPathEnd(text, i, end);
        // './' or '~/' with no path after it still ends just past its slash.
        return end2 >= 0 ? end2 : i + 1;                               //'~/' on its own is still the thing
    }

    /// <summary>True when a slash path holds a fill-in: '$word', or a brace group that isn't a
    /// route parameter.</summary>
    public static bool SlashPathFillsIn(string path)
    {
        for (var i = 0; i < path.Length; i++)
        {
            if (FillsInAt(path, i, path.Length)) return true;
            //'{word}', '{word*}' and '{word?}' are route parameters; any other brace group is a fill-in.
            if (path[i] == '{')
            {
                var close = BraceEnd(path, i, path.Length);
                if (close > 0)
                {
                    if (!IsRouteParameter(path.Substring(i, close - i))) return true;
                    // Continue after the brace group, so nested braces are not checked again.
                    i = close - 1;
                }
            }
        }
        return false;
    }

    private static bool FillsInAt(string text, int i, int end)
        => text[i] == '$' && i + 1 < end && IsIdentStart(text[i + 1]);

    /// <summary>'{id}', '{name*}' or '{id?}': a word the way a variable's own name is made,
    /// then optionally a '*' that takes the rest or a '?' that leaves it optional.</summary>
    public static bool IsRouteParameter(string braces)
    {
        // The shortest route parameter is '{a}', three characters.
        if (braces.Length < 3 || braces[0] != '{' || braces[^1] != '}' || !IsIdentStart(braces[1])) return false;
        var i = 2;
        while (i < braces.Length - 1 && IsIdentChar(braces[i])) i++;
        if (i < braces.Length - 1 && braces[i] is '*' or '?') i++;
        return i == braces.Length - 1;
    }

    /// <summary>Where a brace group closes, skipping quoted text inside it and stopping at the line.</summary>
    private static int BraceEnd(string text, int open, int end)
    {
        var depth = 0;
        for (var i = open; i < end && text[i] != '\n'; i++)
        {
            var c = text[i];
            // A quote inside the group must close before end, or the group counts as unclosed.
            if (c == '"' || c == '\'') { var q = text.IndexOf(c, i + 1); if (q < 0 || q >= end) return -1; i = q; continue; }
            if (c == '{') depth++;
            else if (c == '}') { if (--depth == 0) return i + 1; }
        }
        return -1;
    }

    private static bool SlashPathChar(char c) => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' or '%' or '~';

    /// <summary>Where a UUID takes the text, if five hyphenated groups of hex stand here and nothing
    /// of an identifier, nor a '-' other than one opening '->', runs on past them.</summary>
    private int UuidEnd(int start)
    {
        int[] groups = { 8, 4, 4, 4, 12 };
        var i = start;
        for (var g = 0; g < groups.Length; g++)
        {
            if (g > 0) { if (i >= end || text[i] != '-') return -1; i++; }
            for (var k = 0; k < groups[g]; k++)
            {
                if (i >= end || !char.IsAsciiHexDigit(text[i])) return -1;
                i++;
            }
        }
        var arrow = i + 1 < end && text[i] == '-' && text[i + 1] == '>';
        // The UUID must end here: at the end, or before a character that is not part of an
        // identifier and is not a '-', unless that '-' opens '->'. A following '-1' or 'g' means
        // no UUID.
        if (i >= end || !IsIdentChar(text[i]) && (text[i] != '-' || arrow)) return i;
        return -1;
    }

    /// <summary>Where a URL in one of the known schemes ends, or -1. It must not follow a name, '$',
    /// '.' or '@', '://' must be followed by a host, and trailing punctuation is left out.</summary>
    public static int UrlEnd(string text, int start, int end)
    {
        //Not when glued to a name: 'get_http', '$x.https', '@http'.
        if (start > 0 && (IsIdentChar(text[start - 1]) || text[start - 1] == '$' || text[start - 1] == '.' || text[start - 1] == '@')) return -1;
        foreach (var scheme in UrlSchemes)
        {
            var slashes = start + scheme.Length;
            // At least one character must follow '://', and it can't be a '/'.
            if (slashes + 3 >= end || string.Compare(text, start, scheme, 0, scheme.Length, StringComparison.OrdinalIgnoreCase) != 0
                || string.CompareOrdinal(text, slashes, "://", 0, 3) != 0 || !UrlChar(text[slashes + 3]) || text[slashes + 3] == '/') continue;
            var after = slashes + 3;
            while (after < end && UrlChar(text[after]))
            {
                // The URL stops where '->' begins, so a call on it stays separate.
                if (text[after] == '-' && after + 1 < end && text[after + 1] == '>') break;
                after++;
            }
            while (after > slashes + 3 && text[after - 1] is '.' or ':' or '!' or '?') after--;
            return after;
        }
        return -1;
    }

    private static bool UrlChar(char c) => !char.IsWhiteSpace(c) && c is not ('"' or '\'' or '<' or '>' or '`' or '(' or ')' or '[' or ']' or '{' or '}' or ',' or ';');

    /// <summary>True when a slash here opens a URL after its scheme, so a comment must not take it.</summary>
    public static bool AfterUrlScheme(string text, int slashes)
    {
        if (slashes < 1 || text[slashes - 1] != ':') return false;
        foreach (var scheme in UrlSchemes)
        {
            var at = slashes - 1 - scheme.Length;
            // UrlEnd checks that the scheme name really stands there. Otherwise this '//' opens a
            // comment.
            if (at >= 0 && UrlEnd(text, at, text.Length) > 0) return true;
        }
        return false;
    }

    /// <summary>Where an e-mail address ends, if a local part, '@' and at least two dotted domain
    /// labels stand here and no '(' follows them.</summary>
    private int EmailEnd(int start)
    {
        //The local part: letters, digits and the marks an address is written with.
        var i = start;
        while (i < end && (char.IsLetterOrDigit(text[i]) || text[i] is '.' or '_' or '%' or '+' or '-')) i++;
        //A local part and then '@'; a local part ending in '.' doesn't count.
        if (i == start || i >= end || text[i] != '@' || text[i - 1] == '.') return -1;
        i++;
        //Dotted labels, none ending in '-'.
        var labels = 0;
        while (true)
        {
            var from = i;
            while (i < end && (char.IsLetterOrDigit(text[i]) || (text[i] == '-' && (i + 1 >= end || text[i + 1] != '>')))) i++;
            if (i == from || text[i - 1] == '-') return -1;
            labels++;
            // A '.' continues the domain only when a letter or digit follows it, so a final full
            // stop is left out.
            if (i + 1 < end && text[i] == '.' && char.IsLetterOrDigit(text[i + 1])) { i++; continue; }
            break;
        }
        //Fewer than two labels, or a '(' right after them, is no address.
        if (labels < 2 || (i < end && text[i] == '(')) return -1;
        return i;
    }

    /// <summary>Lexes text into its tokens, up to but not including the end of input.</summary>
    public static List<Token> Tokenize(string text, int start = 0, int end = -1)
    {
        var lexer = new Lexer(text, start, end);
        var tokens = new List<Token>();
        while (true)
        {
            var token = lexer.Next();
            // An unclosed block comment comes back as EndOfInput carrying its error, so it stops
            // the loop here and its message is not returned with the tokens.
            if (token.Kind == TokenKind.EndOfInput) return tokens;
            tokens.Add(token);
        }
    }

    /// <summary>Where a duration such as '90s', '1.5h' or '1h30m' ends: numbers, each followed by a
    /// lowercase unit word a duration is measured in. -1 where this is just a number.</summary>
    public static int DurationEnd(string text, int start, int end)
    {
        var i = start;
        var hasUnit = false;
        while (i < end && char.IsDigit(text[i]))
        {
            while (i < end && char.IsDigit(text[i])) i++;
            if (i + 1 < end && text[i] == '.' && char.IsDigit(text[i + 1]))
            {
                i++;
                while (i < end && char.IsDigit(text[i])) i++;
            }
            var unitStart = i;
            while (i < end && (text[i] >= 'a' && text[i] <= 'z')) i++;
            // Every number needs its own unit from the known words: '1h30m' is 1 with 'h', then 30
            // with 'm'.
            if (!DurationUnits.Contains(text.Substring(unitStart, i - unitStart))) return -1;
            hasUnit = true;
        }
        // A duration that runs on into an identifier character, as in '90s_', is no duration.
        // Neither is text that held no number.
        return i < end && IsIdentChar(text[i]) || !hasUnit ? -1 : i;
    }

    private Token Make(TokenKind kind, int start) =>
        new(kind, text.Substring(start, Position - start), TextSpan.FromBounds(start, Position));

    public static bool IsIdentStart(char c) => char.IsLetter(c) || c == '_';
    public static bool IsIdentChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// The first symbol that matches wins, so a longer operator is read whole only if it comes
    /// before every symbol that is its prefix.
    /// </summary>
    private static readonly string[] Operators = OperatorTable.Symbols.ToArray();

    // The words the grammar itself reserves.
    public static readonly HashSet<string> Keywords = new(StringComparer.Ordinal)
    {
        "and", "or", "not", "eq", "ne", "lt", "le", "gt", "ge", "in", "step", "true", "false", "null",
        "fn", "match", "catch",
    };

    //The URL schemes the grammar folds into one literal.
    public static readonly string[] UrlSchemes = { "https", "http", "wss", "ws", "ftp" };

    /// <summary>The unit words a duration's numbers are measured in.</summary>
    private static readonly HashSet<string> DurationUnits = Lexicon.DurationUnitWords.ToHashSet(StringComparer.Ordinal);
}

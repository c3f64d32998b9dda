using KScript.Syntax.Text;

namespace KScript.Syntax.Markup;

/// <summary><para>The rules for an arrow function block fn(x) { } (01l): whether a body holds a statement the function answers - return or throw (01p) - and the messages and fix-its around that, which the compiler offers when a block is passed straight to one of these names.</para></summary>
public static class BlockFunctions
{
    /// <summary><para>The wording that opens a fix-it handing the block to something - the same line wherever the form is refused.</para></summary>
    public const string Instead = "write fn(n) => value, or declare a <fn> and pass it as @name.";

    /// <summary><para>Opening with the wording the failures share.</para></summary>
    public const string OnlyInCode = "A fn block { } holds statements, so it works in .kscript files. Here, write fn(n) => value, or declare a <fn> and pass it as @name.";

    /// <summary><para>Whether the block answers with a value: a return with a value or a throw, perhaps one it returns early (01p), descending through the element bodies it holds. A <fn> declared here is not looked into: a return in one answers the declared function, not this block.</para></summary>
    public static bool GivesValue(MarkupElement body) =>
        body.Children.OfType<MarkupElement>().Any(e => e.Name switch
        {
            "return" => !string.IsNullOrWhiteSpace(e.GetAttributeValue("value")),
            "throw" => true,
            "fn" => false,
            _ => GivesValue(e),
        });

    /// <summary><para>The warning naming what the block does while it says nothing: with no elements it has no statement at all, so the first sentence says which this one is instead of "never returns a value" being wrong about an empty block.</para></summary>
    public static string NoValue(string parameter, MarkupElement body)
    {
        // Only element children count, so a body holding text alone still reads as empty.
        var says = body.Children.OfType<MarkupElement>().Any()
            ? "This fn block never returns a value"
            : "This fn block is empty";
        return $"{says}, so it gives null each time it is called, and '{parameter}' uses what it gives. Return a value: fn(item) {{ return ... }}, or write fn(item) => value.";
    }

    /// <summary><para>Whether a brace written right after => opens a body to run rather than a map. A map opens with a key - a name, a number or quoted text - followed by a single colon; comment lines after the brace are looked past.</para></summary>
    public static bool OpensArmBody(string text, int brace)
    {
        // Only tabs and spaces are looked past, so the => must sit on the brace's line.
        var e = brace - 1;
        while (e >= 0 && (text[e] is '\t' or ' ')) e--;
        // With e below 1 there is no room for the two characters of =>.
        if (e < 1 || text[e] != '>' || text[e - 1] != '=') return false;

        // After =>, a brace is a body unless it looks like a map.
        return !OpensMap(text, brace);
    }

    /// <summary><para>Whether the brace opens a map: the first thing after it, past blank space and // comments, is a key followed by one colon (not ::).</para></summary>
    static bool OpensMap(string text, int brace)
    {
        var i = brace + 1;
        while (true)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            // A // line is passed up to its line break, which the blank-space loop then consumes.
            if (i + 1 >= text.Length || text[i] != '/' || text[i + 1] != '/') break;
            while (i < text.Length && text[i] != '\n') i++;
        }

        // A brace with nothing after it is not a map.
        if (i >= text.Length) return false;
        var ch = text[i];
        if (ch is '"' or '\'')
        {
            // A quoted key runs to the next same quote mark. With none, the brace is not a map.
            var close = text.IndexOf(ch, i + 1);
            if (close < 0) return false;
            i = close + 1;
        }
        else if (Lexer.IsIdentStart(ch) || char.IsDigit(ch))
        {
            while (i < text.Length && Lexer.IsIdentChar(text[i])) i++;
        }
        else return false;

        while (i < text.Length && (text[i] is '\t' or ' ')) i++;
        // One colon makes a map, as in { a: 1 }, but { a::b } does not. A colon that ends the text
        // counts as one.
        return i < text.Length && text[i] == ':' && (i + 1 >= text.Length || text[i + 1] != ':');
    }

    /// <summary><para>Whether a match stands at bracket depth zero between from and the brace, with no line break, comma, semicolon, arrow or bracket after it.</para></summary>
    /// <param name="from">Where the search starts.</param>
    public static bool OpensMatchArms(string text, int from, int brace)
    {
        var depth = 0;
        var arm = -1;            // where the last match at depth zero starts; -1 once something after it ends it
        for (var i = Math.Max(0, from); i < brace; i++)
        {
            var ch = text[i];
            if (ch is '"' or '\'')
            {
                // Quoted text is stepped over, with a backslash taking the next character along.
                // The loop's i++ then moves past the closing quote.
                var end = i + 1;
                while (end < brace && text[end] != ch) end += text[end] == '\\' ? 2 : 1;
                i = end;
                continue;
            }

            // Any bracket after a match ends it, so match x { counts but match (x) { does not.
            if (ch is '(' or '[' or '{') { depth++; arm = -1; continue; }
            if (ch is ')' or ']' or '}') { depth--; arm = -1; continue; }

            if (depth != 0) continue;

            // A line break, comma, semicolon or arrow ends whatever match was open at this level.
            if (ch is '\n' or ',' or ';' || (ch == '=' && i + 1 < brace && text[i + 1] == '>')) { arm = -1; continue; }

            // match must be a whole word that does not follow $, ., > or @. So rematch, matches,
            // $match and a.match are not taken.
            if (ch == 'm' && string.CompareOrdinal(text, i, "match", 0, 5) == 0
                && (i + 5 >= text.Length || !Lexer.IsIdentChar(text[i + 5])) && (i == 0 || !Lexer.IsIdentChar(text[i - 1]) && text[i - 1] is not ('$' or '.' or '>' or '@')))
            { arm = i; i += 4; continue; }
        }
        return arm >= 0 && depth == 0;
    }

    /// <summary><para>Whether the brace follows `fn(params)`, so it opens a block to run. The parameter list may not hold a line break or a quote, and the `fn` may not be the tail of a longer name, follow $, ., @ or ->.</para></summary>
    public static bool OpensBody(string text, int brace)
    {
        var e = brace - 1;
        while (e >= 0 && (text[e] is '\t' or ' ')) e--;
        if (e < 0 || text[e] != ')') return false;

        // The parameter list's own paren: a line break or a quote before it is found means this is not a parameter list.
        var depth = 0;
        var p = e;
        // Walks back to the paren that opens the list, counting nested pairs on the way.
        for (; p >= 0; p--)
        {
            var c = text[p];
            if (c is '\n' or '"' or '\'') return false;
            if (c == ')') depth++;
            else if (c == '(' && --depth == 0) break;
        }
        // No opening paren was found before the start of the text.
        if (p < 0) return false;

        // What precedes the paren: `fn`, not the tail end of a longer name or a member, sigil or -> target.
        var f = p - 1;
        while (f >= 0 && (text[f] is '\t' or ' ')) f--;
        if (f < 1 || text[f] != 'n' || text[f - 1] != 'f') return false;
        var b = f - 2;
        // An fn at the very start of the text has nothing before it to rule it out.
        if (b < 0) return true;
        if (Lexer.IsIdentChar(text[b]) || text[b] is '$' or '.' or '@') return false;
        // A > rejects only as part of ->. After =>, the fn still opens a body.
        return text[b] != '>' || b <= 0 || text[b - 1] != '-';
    }
}

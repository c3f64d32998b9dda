using System.Linq;
using System.Text.RegularExpressions;

namespace KScript.Runtime;

/// <summary>
/// A regular expression value: the /pattern/flags literal. Patterns use the .NET engine (the same family as the JS one),
/// and every use runs under a timeout; a match that takes too long is stopped rather than hanging the machine.
/// </summary>
public sealed class RegexValue : ISemanticText, IKObject
{
    /// <summary>
    /// Built on the first whole-word test and reused after that.
    /// </summary>
    Regex? wholeWord;

    RegexValue(string pattern, string flags, Regex regex)
    {
        Pattern = pattern;
        Flags = flags;
        Regex = regex;
    }

    public string Pattern { get; }
    public string Flags { get; }
    public Regex Regex { get; }

    /// <summary>
    /// Whether the whole word matches, rather than finding it somewhere within: '<c>.class</c>' must not match in 'classes'.
    /// The anchors are put outside the pattern, so a pattern that's itself an alternation ('<c>ab|cd</c>') keeps its meaning.
    /// Where the pattern's end swallows the closing bracket, that bracket is put on a line of its own.
    /// </summary>
    internal bool MatchesWholeWord(string word) => Run(this, regex => (wholeWord ??= WholeWordPattern(regex)).IsMatch(word));

    static Regex WholeWordPattern(Regex regex)
    {
        // \A and \z anchor the whole input; unlike $, \z allows no trailing newline.
        var wrapped = @"\A(?:" + regex;

        // The same options and timeout, so the wrapped pattern matches like the original and is
        // still stopped.
        try { return new Regex(wrapped + @")\z", regex.Options, regex.MatchTimeout); }
        catch (RegexParseException parseError) when (parseError.Error == RegexParseError.InsufficientClosingParentheses)
        {
            // Covers a pattern whose end swallows the ')', such as a trailing '#' comment under
            // the x flag, which a newline ends. A second parse failure, or any other parse error,
            // is thrown.
            return new Regex(wrapped + "\n)\\z", regex.Options, regex.MatchTimeout);
        }
    }

    public string Text => "/" + Pattern + "/" + Flags;
    public string TypeName => "regex";

    public static RegexValue From(object? pattern, string where)
    {
        // A regex value is returned as it is, not parsed again.
        if (Values.Unwrap(pattern) is RegexValue regex) return regex;
        var text = Values.ToStr(pattern);
        if (TryParse(text, out regex, out var reason)) return regex;
        throw new KScriptException($"'{text}' isn't a regular expression for {where}: {reason}.", "Value", null);
    }

    /// <summary>Runs a match, and stops it when it takes a second: a pattern can be chosen by the user, and some patterns are slow to run no matter what they match.</summary>
    public static T Run<T>(RegexValue regex, Func<Regex, T> work)
    {
        // Only a timeout is reworded; any other exception from the work passes through.
        try { return work(regex.Regex); }
        catch (RegexMatchTimeoutException)
        {
            throw new KScriptException(
                $"The regular expression {regex.Text} took longer than a second to match, so it was stopped. "
                + "Simplify it, such as by removing nested repeats like (a+)+.", "Timeout", null);
        }
    }

    /// <summary>Accepts 'i m s x' as the flags: the JS 'g' and 'y' (state between matches) don't apply to one-shot matching.</summary>
    public static bool TryParse(string? text, out RegexValue? regex, out string reason)
    {
        regex = null;
        var input = text ?? string.Empty;
        var pattern = input;
        var flags = string.Empty;

        // A literal is /pattern/flags; a bare pattern with '/' in it is still a valid regex.
        var lastSlash = input.LastIndexOf('/');
        // "/a/b/i" gives pattern "a/b" with flags "i"; "/abc" has no second slash, so it's a bare
        // pattern; "/a/b" is read as pattern "a" with flag "b", and so fails.
        if (input.Length >= 2 && input[0] == '/' && lastSlash > 0 && input[(lastSlash + 1)..].All(char.IsAsciiLetterLower))
        {
            pattern = input[1..lastSlash];
            flags = input[(lastSlash + 1)..];
        }

        // Always culture-invariant, so the i flag folds case the same way whatever the thread's
        // culture.
        var options = RegexOptions.CultureInvariant;
        foreach (var flag in flags)
        {
            switch (flag)
            {
                case 'i': options |= RegexOptions.IgnoreCase; break;
                case 'm': options |= RegexOptions.Multiline; break;
                case 's': options |= RegexOptions.Singleline; break;
                case 'x': options |= RegexOptions.IgnorePatternWhitespace; break;
                default:
                    // Unknown letters are checked first, so the reason names the bad flag rather
                    // than a repeat.
                    reason = $"'{flag}' isn't a regex flag (use i, m, s and x)";
                    return false;
            }
        }

        // "ii" is rejected here, after every letter is known to be valid.
        if (flags.Distinct().Count() != flags.Length)
        {
            reason = "a flag is given twice";
            return false;
        }

        try
        {
            regex = new RegexValue(pattern, flags,
                new Regex(pattern, options, TimeSpan.FromSeconds(1)));
            reason = null!;
            return true;
        }
        catch (ArgumentException error)
        {
            // The pattern's message carries its own copy of the pattern, which the echo below already is.
            reason = error.Message
                .Replace($"Invalid pattern '{pattern}' at offset", "the pattern is invalid at character")
                .TrimEnd('.');
            return false;
        }
    }

    /// <summary>The possible match results' group names, in the order the pattern opens them. With explicit capture, plain '(x)' doesn't count.</summary>
    internal static List<string> GroupOrder(Regex regex)
    {
        var pattern = regex.ToString();
        var explicitCapture = (regex.Options & RegexOptions.ExplicitCapture) != 0;
        var order = new List<string>();
        var numbered = 0;
        var inClass = false;

        for (var i = 0; i < pattern.Length; i++)
        {
            var c = pattern[i];
            // Skips the escaped character, so \( and \[ open neither a group nor a class.
            if (c == '\\') { i++; continue; }

            // A '(' inside a character class is literal.
            if (inClass) { inClass = c != ']'; continue; }
            if (c == '[') { inClass = true; continue; }

            if (c != '(') continue;
            if (i + 1 < pattern.Length && pattern[i + 1] == '?')
            {
                // (?<name>...) or (?'name'...): a named group, but not the (?=..)/(?!..)/(?<=..)/(?<!..) lookarounds.
                if (i + 2 < pattern.Length && (pattern[i + 2] == '<' || pattern[i + 2] == '\'')
                    && i + 3 < pattern.Length && pattern[i + 3] is not ('=' or '!'))
                {
                    var close = pattern.IndexOf(pattern[i + 2] == '<' ? '>' : '\'', i + 3);
                    // "(?<year>\d+)" adds "year".
                    if (close > 0) order.Add(pattern[(i + 3)..close]);
                }
            }
            else if (!explicitCapture)
                order.Add((++numbered).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // Names the scan got wrong are dropped, and any group it missed goes at the end.
        order.RemoveAll(name => regex.GroupNumberFromName(name) < 0);
        foreach (var number in regex.GetGroupNumbers().Where(number => number > 0))
        {
            var name = regex.GroupNameFromNumber(number);
            if (!order.Contains(name)) order.Add(name);
        }
        return order;
    }

    /// <summary>A match result as a script value: the whole text and where it starts, then the captured groups under each name and in order.</summary>
    public static Dictionary<string, object?> MatchMap(Regex regex, Match m)
    {
        var groups = new Dictionary<string, object?>(StringComparer.Ordinal);
        var captures = new List<object?>();

        // The captures follow the order in the pattern, named groups included, so an argument pattern can mix both kinds
        // of group. A group that never matched is null, whichever way it's reached.
        foreach (var name in regex.GetGroupNames().Where(n => !int.TryParse(n, out _)))
            groups[name] = m.Groups[name].Success ? m.Groups[name].Value : null;

        foreach (var name in GroupOrder(regex))
        {
            var group = m.Groups[name];
            captures.Add(group.Success ? group.Value : null);
        }

        return new Dictionary<string, object?>
        {
            ["text"] = m.Value,
            ["index"] = (double) m.Index,
            ["groups"] = groups,
            ["captures"] = captures,
        };
    }

    public bool TryGetMember(string name, out object? value)
    {
        value = null;
        return false;
    }

    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        result = null;
        return false;
    }

    public string ToText() => Text;
    /// <summary>
    /// Equal by literal text: "/a/im" and "/a/mi" compare unequal.
    /// </summary>
    public override bool Equals(object? obj) => obj is RegexValue other && other.Text == Text;
    public override int GetHashCode() => Text.GetHashCode(StringComparison.Ordinal);
    public override string ToString() => Text;
}

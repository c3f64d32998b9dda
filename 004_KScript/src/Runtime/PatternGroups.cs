using System.Globalization;
using System.Text.RegularExpressions;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Runtime;

/// <summary>
/// `->group()` on an annotated value: the part its pattern captured,
/// for reading several things out of one string — a version's parts,
/// a card split into its digit sets.
/// </summary>
public static class PatternGroups
{
    public const string Method = "group";

    public const string Parameters = "which: int|string, raw?: bool";

    public const string Description = "A part of the value its pattern captured: ->group(1) for the first group, "
        + "->group('divisor') for a named one, ->group(0) for the whole match. raw reads the text as it was "
        + "given, before normalize changed it. Null when the group took no part in the match.";

    /// <summary>
    /// The names a group reads by: its own name when it has one,
    /// otherwise "0", "1"... — positions.
    /// </summary>
    public static IReadOnlyList<string> Keys(RegexValue pattern) => RegexValue.GroupOrder(pattern.Regex);

    /// <summary>
    /// What's wrong with asking a value's pattern for group `which`, or
    /// null when the read is fine: group 0 is the whole match, every
    /// group has a 1-based number, a named one has a name.
    /// </summary>
    public static string Problem(RegexValue pattern, string type, object which)
    {
        // Keys never includes group 0, so keys.Count is the highest valid position.
        var keys = Keys(pattern);
        var named = keys.Where(k => !IsNumber(k)).ToList();
        var shape = keys.Count == 0
            ? $"{type}'s pattern {pattern.Text} has no groups, so only .group(0), the whole match, can be read. Add ( ) around the part to read."
            : $"{type}'s pattern {pattern.Text} has {Count(keys.Count)}: .group(0) is the whole match, "
              + $"{(keys.Count > 1 ? $".group(1) to .group({keys.Count}) the groups" : ".group(1) the group")}"
              + (named.Count > 0 ? ", and " + string.Join(", ", named.Select(n => ".group('" + n + "')")) + " by name." : ".");

        switch (which)
        {
            case double number:
                // Numbers arrive as doubles, so fractions and negatives are rejected here. Group 0
                // is allowed even when the pattern has no groups.
                if (number != Math.Floor(number) || number < 0)
                {
                    return $".group({Values.ToStr(number)}) needs a whole number from 0 up. " + shape;
                }
                return number > keys.Count
                    ? $".group({Values.ToStr(number)}) is past the last group. " + shape
                    : null;

            // "2" is read the same as 2.
            case string text when IsNumber(text):
                return Problem(pattern, type, double.Parse(text, CultureInfo.InvariantCulture));

            case string text when named.Contains(text, StringComparer.Ordinal):
                return null;

            case string text:
                // Suggestions come only from named groups, never positions.
                var guess = Closest(pattern, text);
                return $"There is no group named '{text}'." + (guess != null ? $" Did you mean '{guess}'?" : string.Empty) + " " + shape;

            default:
                return ".group() takes a group's number or name, not " + Values.Describe(which) + ". " + shape;
        }
    }

    /// <summary>The named group a getter is asked for most like, for a hint.</summary>
    public static string Closest(RegexValue pattern, string name)
    {
        return Spelling.Closest(name, Keys(pattern).Where(k => !IsNumber(k)));
    }

    /// <summary>The text a group matched, or null when the group took no part.</summary>
    public static string Read(RegexValue pattern, string text, object which)
    {
        // Read indexes Keys without a bounds check, so `which` must already have passed Problem.
        Match match;
        try
        {
            match = pattern.Regex.Match(text ?? string.Empty);
        }
        catch (RegexMatchTimeoutException)
        {
            // A regex timeout surfaces as a Timeout error instead of escaping to the caller.
            throw new KScriptException(
                $"Matching {pattern.Text} took longer than a second, so its groups can't be read.",
                "Timeout");
        }
        if (!match.Success)
        {
            return null;
        }
        // A position is looked up as the key at that place in Keys, so numbering follows Keys'
        // order.
        Group group = which switch
        {
            double number when number == 0 => match.Groups[0],
            double number => match.Groups[Keys(pattern)[(int)number - 1]],
            string key when IsNumber(key) => Number(key) == 0 ? match.Groups[0] : match.Groups[Keys(pattern)[Number(key) - 1]],
            string name => match.Groups[name],
            _ => null
        };
        // An optional group that didn't take part gives null, not "".
        return group is { Success: true } ? group.Value : null;
    }

    internal static RegexValue PatternOf(RefinedType type)
    {
        // The nearest refinement with its own pattern wins over its bases.
        for (var check = type; check != null; check = check.BaseRefinement)
        {
            if (check.Rules.Pattern != null)
            {
                return check.Rules.Pattern;
            }
        }
        return null;
    }

    internal static object Call(RefinedValue value, RegexValue pattern, CallContext call)
    {
        var c = ArgumentBinder.Bind(Info, call);
        var which = Values.Unwrap(c.Arg(0));
        var problem = Problem(pattern, value.Type.Name, which);
        if (problem != null)
        {
            throw new KScriptException(problem, "Value");
        }
        // raw only when passed and truthy. Otherwise the checked text is read, which is after
        // normalize.
        var raw = c.Args.Count > 1 && Values.Truthy(c.Arg(1));
        return Read(pattern, raw ? value.Raw : TypeRules.TextOf(value.Checked), which);
    }

    private static bool IsNumber(string key) => key.Length > 0 && key.All(char.IsAsciiDigit);

    private static int Number(string key) => int.Parse(key, CultureInfo.InvariantCulture);

    private static string Count(int groups) => $"{groups} group{(groups == 1 ? "" : "s")}";

    public static readonly CallableInfo Info = new(CallableKind.Method, Method, Description,
        new[] { Signature.Parse(Parameters) })
    { ReceiverType = "any", ReturnType = "string" };
}

using System;
using System.Collections.Generic;
using System.Globalization;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Queueing
{
    /// <summary>
    /// Where job options meet values, reading a length of time like <c>'30s'</c> or <c>'5m'</c>,
    /// putting one into words, and reading a list of names.
    /// </summary>
    internal static class Durations
    {
        /// <summary>Reads the length of time in a duration argument, a quoted <c>'30s'</c> or a live number, or throws naming the argument.</summary>
        public static double Seconds(object value, string what)
        {
            // Strings are unquoted first, so a quoted '30s' reads like 30s.
            double seconds = Runtime.Duration.Seconds(value is string text ? Unquote(text) : value, what);
            // Zero is allowed and only negative lengths throw.
            if (seconds < 0)
                throw new KScriptException(what + " should be a length of time of 0 or more, such as 30s or 5m, not " + Values.ToStr(value) + ".", "Argument", null);
            return seconds;
        }

        /// <summary>A length of time shortly, in a single rounded unit: 90 as 90s, 300 as 5m.</summary>
        public static string Describe(double seconds)
        {
            // Below one second, up to two decimals are kept, so 0.5 gives 0.5s.
            if (seconds < 1) return seconds.ToString("0.##", CultureInfo.InvariantCulture) + "s";
            if (seconds < 120) return Math.Round(seconds).ToString(CultureInfo.InvariantCulture) + "s";
            // Each unit switches at two of the next unit, so 7199 gives 120m and 90000 gives 25h.
            if (seconds < 7200) return Math.Round(seconds / 60).ToString(CultureInfo.InvariantCulture) + "m";
            if (seconds < 172800) return Math.Round(seconds / 3600).ToString(CultureInfo.InvariantCulture) + "h";
            return Math.Round(seconds / 86400).ToString(CultureInfo.InvariantCulture) + "d";
        }

        /// <summary>The names in a comma-separated string.</summary>
        public static List<string> Items(string text) { return NameList.Names(text, true); }

        public static string Unquote(string text)
        {
            return Quotes.UnquoteWhole(text);
        }
    }
}

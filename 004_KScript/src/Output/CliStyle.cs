using System;
using System.IO;
using System.Text.RegularExpressions;

namespace KScript.Output
{
    // Terminal color for the CLI. Applying a code wraps text in "ESC[<code>m" and the reset sequence "ESC[0m".
    // `--color`/`--no-color` (Override) and FORCE_COLOR beat the environment, NO_COLOR (any non-empty value) asks for none, and TERM=dumb marks a terminal that can't render it. Plain paints nothing, Strip/VisibleLength ignore the codes when laying anything out.
    public sealed class CliStyle
    {
        // The CLI's `--color`/`--no-color` choice. When set, beats NO_COLOR/FORCE_COLOR and the terminal check both.
        public static bool? Override { get; set; } = null;

        /// <summary>
        /// Plain and For build instances; Enabled stays fixed for the life of each one.
        /// </summary>
        public CliStyle(bool enabled)
        {
            Enabled = enabled;
        }

        public bool Enabled { get; }

        // A style for what is written to `writer`.
        public static CliStyle For(TextWriter? writer)
        {
            return new CliStyle(Supports(writer));
        }

        // Whether `writer` gets color: FORCE_COLOR (any value but "0" or "false") and NO_COLOR (any non-empty value) settle it either way, TERM=dumb turns it off, and otherwise only the process's own stdout or stderr gets it, when not redirected.
        public static bool Supports(TextWriter? writer)
        {
            string? force_color = Environment.GetEnvironmentVariable("FORCE_COLOR");
            // Override is checked before FORCE_COLOR's value, even though that variable is read
            // first.
            if (Override != null)
            {
                return Override.GetValueOrDefault();
            }
            if (force_color != null)
            {
            
                // Any value but "0" or "false" turns color on: "" and "1" give true, "FALSE" gives
                // false. FORCE_COLOR is checked before NO_COLOR, so it wins when both are set.
                return force_color != "0" && !force_color.Equals("false", StringComparison.OrdinalIgnoreCase);
            }
            // An empty NO_COLOR is ignored.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NO_COLOR")))
            {
                return false;
            }
            if (Environment.GetEnvironmentVariable("TERM") == "dumb")
            {
                return false;
            }
            if (writer == null)
            {
                return false;
            }
            // An IOException here counts as no color.
            try
            {
                // Reference equality: only the console's own writers qualify, so a writer that
                // wraps Console.Out gets no color.
                if (ReferenceEquals(writer, Console.Out))
                {
                    return !Console.IsOutputRedirected;
                }
                if (ReferenceEquals(writer, Console.Error))
                {
                    return !Console.IsErrorRedirected;
                }
            }
            catch (IOException)
            {
            }
            return false;
        }

        // Whether decoration is allowed: the same overrides as Supports, else only when `interactive` and TERM isn't dumb.
        public static bool Allowed(bool interactive)
        {
            string? force_color = Environment.GetEnvironmentVariable("FORCE_COLOR");
            if (Override != null)
            {
                return Override.GetValueOrDefault();
            }
            if (force_color != null)
            {
                return force_color != "0" && !force_color.Equals("false", StringComparison.OrdinalIgnoreCase);
            }
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NO_COLOR")))
            {
                return false;
            }
            // Unlike Supports, this looks at no writer, only at the caller's interactive flag.
            return interactive && Environment.GetEnvironmentVariable("TERM") != "dumb";
        }

        // `text` in ESC[<code>m and reset, or unchanged when this style is off.
        public string Apply(string? text, string? code)
        {
            // Empty text or a null code gets no escape codes, so Bold("") stays "".
            if (!Enabled || string.IsNullOrEmpty(text) || code == null)
            {
                return text ?? string.Empty;
            }

            // Red("x") gives "\x1B[31mx\x1B[0m", 10 characters with a visible length of 1.
            return "\x1B[" + code + "m" + text + "\x1B[0m";
        }

        public string Bold(string? text) { return Apply(text, "1"); }
        public string Dim(string? text) { return Apply(text, "2"); }
        public string Italic(string? text) { return Apply(text, "3"); }
        public string Underline(string? text) { return Apply(text, "4"); }

        public string Red(string? text) { return Apply(text, "31"); }
        public string Green(string? text) { return Apply(text, "32"); }
        public string Yellow(string? text) { return Apply(text, "33"); }
        public string Blue(string? text) { return Apply(text, "34"); }
        public string Magenta(string? text) { return Apply(text, "35"); }
        public string Cyan(string? text) { return Apply(text, "36"); }
        public string Gray(string? text) { return Apply(text, "90"); }

        // `text` with every color code removed.
        public static string Strip(string? text)
        {
            // Only sequences ending in "m" are removed; any other escape still counts toward the
            // length.
            return text == null ? string.Empty : Escapes.Replace(text, string.Empty);
        }

        // What `text` looks like in a terminal, codes ignored.
        public static int VisibleLength(string? text)
        {
            return Strip(text).Length;
        }

        // Padding by printed size, never by how many color codes the text holds.
        public static string Pad(string? text, int width)
        {
            // Pad(Red("ok"), 5) adds 3 spaces even though the string is 11 characters long. Text
            // wider than width is never cut.
            return (text ?? string.Empty) + new string(' ', Math.Max(0, width - VisibleLength(text)));
        }

        public static string PadLeft(string? text, int width)
        {
            return new string(' ', Math.Max(0, width - VisibleLength(text))) + (text ?? string.Empty);
        }

        public static string PadBoth(string? text, int width)
        {
            int missing = Math.Max(0, width - VisibleLength(text));
            // An odd remainder goes to the right: 3 missing gives 1 space before and 2 after.
            return new string(' ', missing / 2) + (text ?? string.Empty) + new string(' ', missing - missing / 2);
        }

        private static readonly Regex Escapes = new Regex("\x1B\\[[0-9;]*m", RegexOptions.Compiled);

        /// <summary>
        /// Never paints anything, whatever the environment.
        /// </summary>
        public static readonly CliStyle Plain = new CliStyle(false);
    }
}

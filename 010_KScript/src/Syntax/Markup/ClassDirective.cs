/*
 * Parses the argument text of the class directives into entries that pair a condition with the
 * classes it controls, plus any problems found, all as spans into the text given to Read. Read
 * trims the text and detects the braced condition-first form, then hands the inner range to Pairs.
 * Pairs splits that range at top-level commas and colons using the lexer. Read then validates and
 * unquotes class names when names come first. Problems are collected rather than thrown, so one
 * call reports every bad entry and keeps the good ones.
 */
namespace KScript.Syntax.Markup
{
    using System.Collections.Generic;
    using System.Linq;

    using KScript.Syntax.Text;

    /// <summary>
    /// Reads the list on @class and @class-if, such as
    /// <c>@class(done: $todo.done, 'in-progress': $running)</c> or
    /// <c>@class-if({ $done: 'done' })</c>.
    /// </summary>
    public static class ClassDirective
    {
        public const string Attribute = "class-if";

        /// <summary>
        /// Reads the list between the parentheses. Usually each entry is a
        /// class name and the condition deciding it: <c>done: $todo.done</c>,
        /// with a quoted name when it holds characters outside
        /// [A-Za-z0-9_-]. The conditions may also be written first in braces:
        /// <c>@class({ $todo.done: 'done' })</c>.
        /// </summary>
        public static Reading Read(string text)
        {
            Reading reading = new Reading();
            // A null text is read as empty, so it ends up in the empty-list problem below.
            text ??= string.Empty;
            int start = 0;
            while (start < text.Length && char.IsWhiteSpace(text[start]))
            {
                start++;
            }
            int end = text.Length;
            while (end > start && char.IsWhiteSpace(text[end - 1]))
            {
                end--;
            }
            // Whitespace-only input lands here too; the problem then spans the whole untrimmed
            // text.
            if (start == end)
            {
                reading.Problems.Add((
                    new TextSpan(0, text.Length),
                    "@class needs classes and conditions, such as @class(done: $todo.done)."));
                return reading;
            }
            if (text[start] == '{')
            {
                if (text[end - 1] != '}')
                {
                    reading.Problems.Add((
                        TextSpan.FromBounds(start, end),
                        "This { is never closed."));
                    return reading;
                }
                // Moving start and end inward past the braces makes Pairs see only the entries
                // inside them.
                reading.ConditionFirst = true;
                start++;
                end--;
            }
            foreach ((TextSpan Left, TextSpan Right) pair in Pairs(text, start, end, reading))
            {
                // In the braced form the left side is the condition and the right the classes,
                // which are not checked as a class name, so ClassName stays null.
                if (reading.ConditionFirst)
                {
                    reading.Entries.Add(new Entry(pair.Left, pair.Right, null));
                    continue;
                }
                // Only a name with the same quote at both ends is unquoted: 'in-progress' becomes
                // in-progress, but 'done" is checked as written.
                string name = text.Substring(pair.Left.Start, pair.Left.Length);
                if (name.Length >= 2
                    && (name[0] is '"' or '\'')
                    && name[^1] == name[0])
                {
                    name = name[1..^1];
                }
                if (!IsClassName(name))
                {
                    reading.Problems.Add((
                        pair.Left,
                        $"'{name}' isn't a class name. Quote a name with other characters ('is-open': $open), or put conditions first: "
                        + "@class({ $open: 'open' })."));
                    continue;
                }
                // Condition and Classes swap sides here, so Entry holds the condition first in
                // both forms.
                reading.Entries.Add(new Entry(pair.Right, pair.Left, name));
            }
            return reading;
        }

        /// <summary>
        /// A class name: letters, digits, <c>-</c>, <c>_</c>, and not
        /// starting with a digit.
        /// </summary>
        public static bool IsClassName(string name)
        {
            return name.Length > 0
                && !char.IsDigit(name[0])
                && name.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');
        }

        /// <summary>
        /// Splits the text into pairs at top-level commas. Each entry splits
        /// at its first top-level colon that doesn't close a ternary; an
        /// entry without one, or with an empty side, is a problem.
        /// </summary>
        private static IEnumerable<(TextSpan Left, TextSpan Right)> Pairs(
            string text,
            int start,
            int end,
            Reading reading)
        {
            // The lexer is limited to the range, and the loop below also stops at any token
            // starting at or past end.
            Lexer lexer = new Lexer(text, start, end);
            int depth = 0;
            int entryStart = start;
            int colon = -1;
            List<(TextSpan Left, TextSpan Right)> pairs = new List<(TextSpan Left, TextSpan Right)>();

            // Close shares entryStart and colon with the loop, so it must run before they are
            // reset for the next entry.
            void Close(int at)
            {
                TextSpan span = Trim(text, entryStart, at);
                // A blank entry, such as one after a trailing comma, is skipped with no problem.
                if (span.Length == 0)
                {
                    return;
                }
                if (colon < 0)
                {
                    reading.Problems.Add((
                        span,
                        "Each entry is a class and a condition, such as done: $todo.done."));
                    return;
                }
                TextSpan left = Trim(text, entryStart, colon);
                TextSpan right = Trim(text, colon + 1, at);
                if (left.Length == 0 || right.Length == 0)
                {
                    reading.Problems.Add((
                        span,
                        "Each entry is a class and a condition, such as done: $todo.done."));
                    return;
                }
                pairs.Add((left, right));
            }

            // Each top-level ? is waiting for its own colon. In { $a ? 'x' : 'y' : 'cls' }, the
            // first colon closes the ternary and the second splits the entry.
            int ternary = 0;
            for (Token token = lexer.Next(); token.Kind != TokenKind.EndOfInput && token.Span.Start < end;
                 token = lexer.Next())
            {
                if (token.Is("(") || token.Is("[") || token.Is("{"))
                {
                    depth++;
                }
                else if (token.Is(")") || token.Is("]") || token.Is("}"))
                {
                    depth--;
                }
                else if (depth == 0 && token.Is("?"))
                {
                    ternary++;
                }
                else if (depth == 0 && token.Is(":"))
                {
                    // Only the first free colon is kept, so a later one stays inside the right
                    // side.
                    if (ternary > 0)
                    {
                        ternary--;
                    }
                    else if (colon < 0)
                    {
                        colon = token.Span.Start;
                    }
                }
                else if (depth == 0 && token.Is(","))
                {
                    // Clearing colon and ternary keeps an unmatched ? in one entry from swallowing
                    // a colon in the next.
                    Close(token.Span.Start);
                    entryStart = token.Span.End;
                    colon = -1;
                    ternary = 0;
                }
            }
            // The last entry has no comma after it, so it is closed at the end of the range.
            Close(end);

            return pairs;
        }

        /// <summary>
        /// Trimming can meet in the middle, which gives an empty span at that position rather than
        /// an error.
        /// </summary>
        private static TextSpan Trim(string text, int start, int end)
        {
            while (start < end && char.IsWhiteSpace(text[start]))
            {
                start++;
            }
            while (end > start && char.IsWhiteSpace(text[end - 1]))
            {
                end--;
            }
            return TextSpan.FromBounds(start, end);
        }

        /// <summary>
        /// Spans index into the text passed to Read. ClassName is the unquoted name, and it is set
        /// only when names come first.
        /// </summary>
        public sealed record Entry(TextSpan Condition, TextSpan Classes, string? ClassName);

        public sealed class Reading
        {
            /// <summary>
            /// True only for the braced form, where each entry reads condition: classes.
            /// </summary>
            public bool ConditionFirst { get; internal set; }
            public List<Entry> Entries { get; } = new List<Entry>();
            public List<(TextSpan, string)> Problems { get; } = new List<(TextSpan, string)>();
        }
    }
}

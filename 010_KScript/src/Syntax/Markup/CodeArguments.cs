namespace KScript.Syntax.Markup
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using KScript.Metadata;
    using KScript.Syntax.Text;

    /// <summary>
    /// The rules behind <c>markup: code</c>. Every element has one
    /// argument you may leave the name off, and every attribute one you may
    /// write as code. Argument attributes are read and rewritten once, so
    /// the rest of the tooling sees the written language.
    /// </summary>
    public static class CodeArguments
    {
        /// <summary>
        /// The message for a normalize callback that doesn't take exactly
        /// one parameter.
        /// </summary>
        public const string NormalizerArity = "A normalize callback takes exactly one parameter.";

        /// <summary>
        /// The message for a type with neither fields nor methods, worded for
        /// markup and for code.
        /// </summary>
        public static Wording TypeNeedsFields(string name)
        {
            return new Wording(
                $"<type name=\"{name}\"> needs fields or methods. "
                    + "Declare <field> or <fn> elements, give fields=\"name: string, age?: int\", or use path=\"sample.json\".",
                $"type {name} needs fields or methods. "
                    + "Declare fields in the body or with fields: [name: string, age?: int], declare a method with fn, or use path: \"sample.json\".");
        }

        /// <summary>
        /// The attribute an element takes without its name, or null when it
        /// has no such attribute: expect takes value.
        /// </summary>
        public static string Positional(string element)
        {
            // A null element reads as empty and gives null. Only expect has a positional
            // attribute.
            return KScript.Metadata.ElementInfo.BareName(element ?? string.Empty) switch
            {
                "expect" => "value",
                _ => null
            };
        }

        public static void Normalise(MarkupDocument document, System.Func<string, KScript.Metadata.ElementInfo> lookup)
        {
            // Only documents in code syntax are rewritten; documents in any other syntax are left
            // as they are.
            if (document == null || document.Syntax != SourceSyntax.Code)
            {
                return;
            }
            foreach (MarkupElement element in document.DescendantElements())
            {
                // Elements are looked up by bare name. A null info leaves every argument read as
                // Template.
                Normalise(element, lookup(KScript.Metadata.ElementInfo.BareName(element.Name)));
            }
        }

        /// <summary>
        /// Rewrites each argument attribute of the element as its kind reads
        /// it, from the element's info.
        /// </summary>
        public static void Normalise(MarkupElement e, KScript.Metadata.ElementInfo info)
        {
            // The lock makes checking and setting Normalised one step, so concurrent passes over
            // the same element can't both rewrite an argument.
            lock (e)
            {
                // Several passes may reach the same element; each argument
                // is rewritten once.
                foreach (MarkupAttribute a in e.Attributes)
                {
                    // A null value is skipped without being marked, so later passes look at it
                    // again.
                    if (!a.IsArgument || a.Normalised || a.Value == null)
                    {
                        continue;
                    }
                    AttributeInfo meta = info?.GetAttribute(a.Name);
                    // An attribute the info doesn't know is read as a template, which holds text.
                    KScript.Metadata.AttributeKind kind = meta?.Kind ?? KScript.Metadata.AttributeKind.Template;
                    // Double-quoted values go through Quoted, and any other quoting goes through
                    // Bare.
                    a.Value = a.Quote == '"'
                        ? Quoted(a, kind)
                        : Bare(a, kind, meta);
                    // Without this mark, a later pass would rewrite the value again, escaping or
                    // unwrapping it twice.
                    a.Normalised = true;
                }
            }
        }

        /// <summary>
        /// Whether the kind holds text rather than code.
        /// </summary>
        public static bool IsText(KScript.Metadata.AttributeKind kind) => kind switch
        {
            KScript.Metadata.AttributeKind.Template or KScript.Metadata.AttributeKind.Component
                or KScript.Metadata.AttributeKind.Html or KScript.Metadata.AttributeKind.Text => true,
            _ => false
        };

        /// <summary>
        /// An argument a scripting value can stand as: a string is written
        /// between double quotes. A template is markup, so it is not one of
        /// these.
        /// </summary>
        public static bool IsValue(KScript.Metadata.AttributeKind kind)
        {
            return kind is KScript.Metadata.AttributeKind.Expression or KScript.Metadata.AttributeKind.ExpressionList;
        }

        /// <summary>
        /// An argument a list can stand as: comma-separated entries.
        /// </summary>
        public static bool IsList(KScript.Metadata.AttributeKind kind, AttributeInfo a = null)
        {
            switch (kind)
            {
                case AttributeKind.ExpressionList:
                case AttributeKind.DeclareVariables:
                case AttributeKind.Parameters:
                case AttributeKind.FunctionReferences:
                case AttributeKind.TypeNames:
                case AttributeKind.Fields:
                    return true;
                default:
                    // Any other kind counts as a list only when the attribute is a name list.
                    return a?.IsNameList == true;
            }
        }

        /// <summary>
        /// Whether the attribute takes function references: a single one, or
        /// a list with no fixed options on any element but import.
        /// </summary>
        public static bool TakesFunctions(string element, KScript.Metadata.AttributeInfo a)
        {
            return a != null && (
                a.Kind == KScript.Metadata.AttributeKind.FunctionReference
                || (a.Kind == KScript.Metadata.AttributeKind.FunctionReferences && a.Options.Count == 0 && element != "import"));
        }

        /// <summary>
        /// Code for a function attribute the reader wrote as a bare name or a
        /// list of names, such as <c>fail: expectDelayed</c> or
        /// <c>fail: [a, b]</c>: they stand as function references. Anything
        /// else passes through untouched.
        /// </summary>
        public static string FunctionNames(string value, bool code)
        {
            var names = KScript.Metadata.NameList.Names(value, false)
                .Select(n => n.TrimStart('@')).ToList();
            // If any name isn't an identifier (dots allowed), the value stays as written, so code
            // such as a call passes through.
            if (names.Count == 0
                || names.Any(n => n.Length == 0 || !Lexer.IsIdentStart(n[0]) || !n.All(c => Lexer.IsIdentChar(c) || c == '.')))
            {
                return value;
            }
            if (!code)
            {
                // Outside code, the names are joined bare: "[a, b]" gives "a, b".
                return string.Join(", ", names);
            }
            // A single name gives a reference: "expectDelayed" gives "@expectDelayed". A bracketed
            // single name stays a list: "[a]" gives "[@a]".
            if (names.Count == 1 && !KScript.Metadata.NameList.IsArray(value))
            {
                return "@" + names[0];
            }
            return "[" + string.Join(", ", names.Select(n => "@" + n)) + "]";
        }

        /// <summary>
        /// Code for an attribute the reader wrote in double quotes: an
        /// expression attribute stands as a string literal of the same
        /// text; a statements attribute is flagged, since quotes make a
        /// string; anything else passes through.
        /// </summary>
        private static DecodedText Quoted(MarkupAttribute attr, KScript.Metadata.AttributeKind kind)
        {
            if (IsValue(kind))
            {
                attr.QuotedValue = true;
                return Literal(attr.Value);
            }
            if (kind == KScript.Metadata.AttributeKind.Statements)
            {
                attr.FormError = $"{attr.Name} takes statements, written in braces: {attr.Name}: {{ {attr.Value.Value.Trim()} }}. Double quotes always make a string.";
                // The value passes through unchanged, with the error recorded beside it.
                return attr.Value;
            }
            return attr.Value;
        }

        /// <summary>
        /// Code for an attribute the reader wrote bare: braced statements and
        /// bracketed lists lose their outer brackets, a Bool value that is
        /// neither a flag nor braced is wrapped as code, a single-quoted
        /// string becomes its text, and a template that reads as code is
        /// wrapped in braces. Anything else passes through.
        /// </summary>
        private static DecodedText Bare(MarkupAttribute attr, KScript.Metadata.AttributeKind kind, AttributeInfo a)
        {
            DecodedText value = attr.Value;
            string text = value.Value;
            int start = 0;
            int end = text.Length;
            while (start < text.Length && char.IsWhiteSpace(text[start]))
            {
                start++;
            }
            while (end > start && char.IsWhiteSpace(text[end - 1]))
            {
                end--;
            }
            // An empty or all-space value passes through untouched.
            if (end == start)
            {
                return value;
            }
            char first = text[start];
            char last = text[end - 1];

            // A name list's value passes through as written.
            if (a?.IsNameList == true)
            {
                return value;
            }

            // Statements lose their braces when the braces enclose the
            // whole value.
            if (kind == KScript.Metadata.AttributeKind.Statements)
            {
                // Closes requires the first brace to close at the last character, so "{a} {b}"
                // keeps its braces. Space outside the braces is dropped along with them.
                return first == '{' && last == '}' && Closes(text, start, end)
                    ? Slice(value, start + 1, end - 1)
                    : value;
            }
            if (kind == KScript.Metadata.AttributeKind.ExpressionList
                || (IsList(kind, a) && a?.IsNameList != true))
            {
                // The same rule applies to brackets: "[a, b]" gives "a, b", while "[a] + [b]"
                // stays as written.
                return first == '[' && last == ']' && Closes(text, start, end)
                    ? Slice(value, start + 1, end - 1)
                    : value;
            }
            // Bool attributes keep a flag word or braced code, and wrap
            // anything else as code.
            if (kind == KScript.Metadata.AttributeKind.Bool)
            {
                // "$open" becomes "{$open}", while "true" and "{ $open }" stay. Case matters, so
                // "True" is not a flag word and gets wrapped.
                return IsBoolWord(text.Substring(start, end - start)) || first == '{'
                    ? value
                    : Wrap(value, start, end);
            }
            // Expression attributes take the bare value as code.
            if (kind == KScript.Metadata.AttributeKind.Expression)
            {
                return value;
            }
            // A single-quoted string is its text, unless a template's text
            // would hold marks of its own.
            if (first == '\'' && Quotes.Close(text, start, end) == end - 1 && (kind != KScript.Metadata.AttributeKind.Template
                || text.IndexOfAny(TemplateMarks, start + 1, end - start - 2) < 0))
            {
                // The quote at start must close at the last character, so 'a' + 'b' is not taken
                // as one string. A template holding marks such as { or $ keeps its quotes and is
                // tried as code below.
                attr.QuotedValue = true;
                return Slice(value, start + 1, end - 1);
            }
            if (kind == KScript.Metadata.AttributeKind.Template && IsCode(text, start, end))
            {
                // Code that opens with a quote or backquote still stands as a string, so it stays
                // flagged as quoted.
                attr.QuotedValue = first is '\'' or '`';
                attr.CodeValue = true;
                return Wrap(value, start, end);
            }
            return value;
        }

        /// <summary>
        /// Whether a word is a flag, written in lower case without
        /// surrounding space.
        /// </summary>
        public static bool IsBoolWord(string word)
        {
            // The word must already be trimmed and in lower case: "true" can pass, but "True" and
            // " true" never do.
            return word != null && word.Length > 0
                && word == word.Trim().ToLowerInvariant()
                && FlagText.Read(word).HasValue;
        }

        /// <summary>
        /// Whether the text, opening with a quote, bracket, parenthesis,
        /// backquote, or <c>$</c> or <c>@</c> before a name, parses whole
        /// as an expression.
        /// </summary>
        private static bool IsCode(string text, int start, int end)
        {
            // Only values opening with these characters are parsed at all. A $ or @ must be
            // followed by a name start, and any parse error means the value is not code.
            if (text[start] is '\'' or '[' or '(' or '`' || ((text[start] is '$' or '@')
                && start + 1 < end && Lexer.IsIdentStart(text[start + 1])))
            {
                ParseResult result = ExpressionParser.ParseExpression(text[start..end]);
                return result.Errors.Count == 0 && result.Root != null;
            }
            return false;
        }

        /// <summary>
        /// Whether the bracket opened at <paramref name="start"/> closes
        /// right at <paramref name="end"/> rather than earlier.
        /// </summary>
        private static bool Closes(string text, int start, int end)
        {
            int depth = 0;
            for (int i = start; i < end; i++)
            {
                char c = text[i];
                if (c is '"' or '\'')
                {
                    // A quoted run is skipped whole, so brackets inside strings don't count. An
                    // unclosed quote means no match.
                    int close = Quotes.Close(text, i, end);
                    if (close < 0)
                    {
                        return false;
                    }
                    i = close;
                    continue;
                }
                if (c is '(' or '[' or '{')
                {
                    depth++;
                    continue;
                }
                if (c is ')' or ']' or '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        // The first return to depth zero decides the result. "[a][b]" closes at
                        // index 2 of 6, so it gives false. Bracket kinds aren't matched against
                        // each other.
                        return i == end - 1;
                    }
                }
            }
            return false;
        }

        private static DecodedText Slice(DecodedText value, int start, int end)
        {
            // The map is one entry longer than the text so that the end position also maps back.
            // Slicing "{ab}" at 1..3 gives "ab" with the sources of 1, 2 and 3.
            int[] map = new int[end - start + 1];
            for (int i = 0; i < map.Length; i++)
            {
                map[i] = value.ToSource(start + i);
            }
            return new DecodedText(value.Value.Substring(start, end - start), map);
        }

        private static DecodedText Wrap(DecodedText value, int start, int end)
        {
            StringBuilder sb = new StringBuilder();
            List<int> map = new List<int>();
            sb.Append('{');
            // The added opening brace maps to the first character of the value.
            map.Add(value.ToSource(start));
            for (int i = start; i < end; i++)
            {
                sb.Append(value.Value[i]);
                map.Add(value.ToSource(i));
            }
            sb.Append('}');
            // The added closing brace and the end position both map just past the last character.
            map.Add(value.ToSource(end));
            map.Add(value.ToSource(end));
            return new DecodedText(sb.ToString(), map.ToArray());
        }

        /// <summary>
        /// The value as a quoted string: a quote, and a backslash before a
        /// quote, a backslash or the end, gets a backslash before it; every
        /// other character stands as written. Every position maps back on;
        /// an inserted backslash maps to the character it escapes.
        /// </summary>
        private static DecodedText Literal(DecodedText value)
        {
            string text = value.Value;
            StringBuilder sb = new StringBuilder(text.Length + 2);
            List<int> map = new List<int>(text.Length + 3);
            // The opening quote maps one before the first character. Max keeps it at zero when the
            // value starts at zero.
            int at = System.Math.Max(0, value.ToSource(0) - 1);
            sb.Append('"');
            map.Add(at);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A backslash is escaped only before a quote, before another backslash, or at the
                // end. So a\b stays, a\ becomes "a\\", and say "hi" becomes "say \"hi\"".
                if (c == '"' || (c == '\\' && (i + 1 == text.Length || text[i + 1] == '"' || text[i + 1] == '\\')))
                {
                    sb.Append('\\');
                    map.Add(value.ToSource(i));
                }
                sb.Append(c);
                map.Add(value.ToSource(i));
            }
            sb.Append('"');
            map.Add(value.ToSource(text.Length));
            // The end position maps one past the source of the closing quote.
            map.Add(value.ToSource(text.Length) + 1);
            return new DecodedText(sb.ToString(), map.ToArray());
        }

        /// <summary>
        /// Characters that keep a single-quoted template value from being
        /// read as plain text.
        /// </summary>
        private static readonly char[] TemplateMarks = { '{', '}', '$', '\\', '\n', '\r' };
    }
}

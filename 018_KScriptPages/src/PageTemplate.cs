/*
 * Reads page markup into a tree of PageNode objects in one left-to-right scan that keeps a stack
 * of open elements and a buffer of pending text, while counting lines for node Line values and
 * error messages. Brace expressions stay inside the text unparsed. Comments, doctype-like
 * declarations, markdown code and script or style bodies become raw text copied verbatim. After
 * the scan, three passes rewrite the tree in a fixed order: directive wrapping, then dedenting of
 * control bodies, then tidying of layout whitespace around own-line control elements. Malformed
 * attributes and directives throw PageException with the element's line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Pages
{
    /// <summary>Reads a markup file into its elements. It parses no KScript itself: every
    /// expression is handed to the page program.</summary>
    static class PageTemplate
    {
        /// <summary>
        /// An element named here is marked Void and never pushed, so it takes no children and needs
        /// no closing tag, unless its name is also a control element.
        /// </summary>
        internal static readonly HashSet<string> VoidElements = new(StringComparer.OrdinalIgnoreCase)
        {
            "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta",
            "param", "source", "track", "wbr"
        };
        /// <summary>
        /// The body of these elements is taken as one text up to the matching closing tag, so tags
        /// and braces inside are not read as markup.
        /// </summary>
        static readonly HashSet<string> RawTextElements = new(StringComparer.OrdinalIgnoreCase)
        { "script", "style", "textarea" };
        /// <summary>
        /// Texts skips elements named here, so neither the dedent pass nor the whitespace pass
        /// rewrites their content.
        /// </summary>
        static readonly HashSet<string> KeepsWhitespace = new(RawTextElements, StringComparer.OrdinalIgnoreCase)
        { "pre" };

        /// <summary>The names of the elements evaluated in place of their markup, read from
        /// <c>PageElementNames</c>.</summary>
        public static readonly HashSet<string> ControlElements = new(
            from c in PageElementNames.Control where c.Value.HasFlag(PageControl.Statement) select c.Key,
            StringComparer.Ordinal);

        /// <summary>
        /// Only control elements flagged OwnLine get their surrounding line breaks and indentation
        /// removed by TidyWhitespace.
        /// </summary>
        static bool OwnLine(string name) => ControlElements.Contains(name)
            && PageElementNames.Has(name, PageControl.OwnLine);

        /// <summary>An element carrying an <c>@if</c> directive is wrapped in an <c>if</c>
        /// element that tests it, and one carrying <c>@each</c> in a <c>for</c> element that
        /// repeats it once per item. The optional <c>at</c> gives the position's name,
        /// e.g. <c>@each="product in products at i"</c>.</summary>
        static void WrapDirectives(List<PageNode> nodes)
        {
            // Nodes are replaced in place at the same index, so the order of siblings is kept
            // while elements gain wrappers.
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i] is not PageElement element)
                    continue;
                // Children are handled first, so a directive on a nested element is wrapped before
                // its parent is.
                WrapDirectives(element.Children);

                // @if wraps the element in an if element
                PageAttribute test = element.Attributes
                    .FirstOrDefault(a => a.Name == "if" && a.IsDirective && a.Value is not null);
                // The @if attribute is removed so it is not rendered as an attribute of the
                // element itself.
                if (test is not null)
                    element.Attributes.Remove(test);

                // @each wraps it in a for element
                PageAttribute loop = element.Attributes
                    .FirstOrDefault(a => a.Name == "each" && a.IsDirective && a.Value is not null);
                // Cuts a piece of the @each value by a span from ReadEach; called only when loop
                // is not null.
                string Part(TextSpan span) => loop.Value.Substring(span.Start, span.Length);

                // The wrappers nest outward: if around the element, then for around that, so on an
                // element with both directives the test runs once per item, giving for > if >
                // element.
                PageNode replacement = element;
                if (test is not null)
                    replacement = new PageElement
                    {
                        Name = "if", SourceName = "if", Line = element.Line, Offset = element.Offset,
                        Attributes = { new PageAttribute { Name = "test", SourceName = "test", Value = test.Value, Quote = '"' } },
                        Children = { replacement }
                    };
                if (loop is not null)
                {
                    element.Attributes.Remove(loop);
                    // Only the first problem ReadEach reports is thrown.
                    ElementDirectives.EachReading reading = ElementDirectives.ReadEach(loop.Value);
                    if (reading.Problems.Count > 0)
                        throw new PageException($"Line {element.Line}: {reading.Problems[0].Item2}");
                    var repeat = new PageElement { Name = "for", SourceName = "for", Line = element.Line, Offset = element.Offset };
                    // Each wrapper attribute is cut from the directive text, so "product in
                    // products at i" yields separate each, in and at values for the for element.
                    repeat.Attributes.Add(new PageAttribute { Name = "each", SourceName = "each", Value = Part(reading.As.Value), Quote = '"' });
                    repeat.Attributes.Add(new PageAttribute { Name = "in", SourceName = "in", Value = Part(reading.List), Quote = '"' });
                    if (reading.At is { } at)
                        repeat.Attributes.Add(new PageAttribute { Name = "at", SourceName = "at", Value = Part(at), Quote = '"' });
                    repeat.Children.Add(replacement);
                    replacement = repeat;
                }

                // The outermost wrapper takes the element's place in the list.
                nodes[i] = replacement;
            }
        }

        /// <summary>
        /// firstLine starts the line count at an offset; markdown turns on verbatim markdown code.
        /// Elements left open at the end stay in the tree as they are, and the children of a
        /// synthetic root are returned.
        /// </summary>
        public static List<PageNode> Parse(string text, int firstLine = 1, bool markdown = false)
        {
            // The root name starts with '#', while closing tag names start with a letter, so the
            // root is never popped and Peek always has an element.
            var root = new PageElement { Name = "#root" };
            var stack = new Stack<PageElement>();
            stack.Push(root);

            int i = 0, line = firstLine;
            var textBuf = new System.Text.StringBuilder();
            // The line the pending text run began on; each branch sets it only while the buffer is
            // empty.
            int textLine = line;

            // Called before any non-text node is added, so buffered text lands ahead of it in the
            // current open element.
            void FlushText()
            {
                if (textBuf.Length > 0)
                {
                    stack.Peek().Children.Add(new PageText { Text = textBuf.ToString(), Line = textLine });
                    textBuf.Clear();
                }
            }
            // Jumps the position forward and counts the line breaks skipped over.
            void Advance(int to)
            {
                for (int k = i; k < to && k < text.Length; k++)
                    if (text[k] == '\n') line++;
                i = to;
            }

            while (i < text.Length)
            {
                char c = text[i];

                // markdown code is kept verbatim, so the braces and tags written into it are
                // not read as markup.
                if (markdown && MarkdownCode.EndAt(text, i) is var codeEnd && codeEnd > i)
                {
                    // The code becomes its own Raw text, which the whitespace passes skip.
                    FlushText();
                    stack.Peek().Children.Add(new PageText
                    {
                        Text = text.Substring(i, codeEnd - i), Raw = true, Line = line
                    });
                    Advance(codeEnd);
                    continue;
                }

                // { expression } - braces may span lines. `{{` and `}}` stay literal, so
                // JavaScript templates and code examples pass through untouched; when the
                // braces hold no expression or no closing brace, they are literal too.
                if (c == '{' && i + 1 < text.Length && text[i + 1] != '{')
                {
                    // The index of the matching closing brace, or -1 when the braces are to stay
                    // literal text.
                    int end = FindExpressionEnd(text, i + 1);
                    if (end > 0)
                    {
                        // The whole {...}, braces included, joins the text buffer; the expression
                        // is expanded only while rendering.
                        if (textBuf.Length == 0) textLine = line;
                        string span = text.Substring(i, end - i + 1);
                        textBuf.Append(span);
                        line += span.Count(ch => ch == '\n');
                        i = end + 1;
                        continue;
                    }
                }
                // Both braces are appended and skipped together, so the second is not taken as the
                // start of an expression; in "{{x}}" the "}}" later passes as two ordinary
                // characters.
                if (c == '{' && i + 1 < text.Length && text[i + 1] == '{')
                {
                    if (textBuf.Length == 0) textLine = line;
                    textBuf.Append("{{");
                    i += 2;
                    continue;
                }

                // Every character other than '<' is plain text.
                if (c != '<')
                {
                    if (textBuf.Length == 0) textLine = line;
                    textBuf.Append(c);
                    if (c == '\n') line++;
                    i++;
                    continue;
                }

                // comments <!-- ... --> are copied verbatim
                if (string.CompareOrdinal(text, i, "<!--", 0, 4) == 0)
                {
                    FlushText();
                    // An unclosed comment runs to the end of the text.
                    int end = text.IndexOf("-->", i + 4, StringComparison.Ordinal);
                    end = end < 0 ? text.Length : end + 3;
                    // <!--- ... ---> is dropped and not sent to the client
                    if (string.CompareOrdinal(text, i, "<!---", 0, 5) != 0)
                        stack.Peek().Children.Add(new PageText { Text = text.Substring(i, end - i), Raw = true, Line = line });
                    Advance(end);
                    continue;
                }

                // <!DOCTYPE html>, <![CDATA[ ... ]]> and <?xml ... ?> are copied verbatim
                if (i + 1 < text.Length && (text[i + 1] == '!' || text[i + 1] == '?'))
                {
                    FlushText();
                    // The declaration ends at the first '>' after it, or at the end of the text.
                    int end = text.IndexOf('>', i);
                    end = end < 0 ? text.Length : end + 1;
                    stack.Peek().Children.Add(new PageText { Text = text.Substring(i, end - i), Raw = true, Line = line });
                    Advance(end);
                    continue;
                }

                // closing tag
                if (i + 1 < text.Length && text[i + 1] == '/' && i + 2 < text.Length && IsNameStart(text[i + 2]))
                {
                    // The name is lowercased so it matches the lowercased names of open elements.
                    int nameStart = i + 2, nameEnd = nameStart;
                    while (nameEnd < text.Length && IsNameChar(text[nameEnd])) nameEnd++;
                    string name = text.Substring(nameStart, nameEnd - nameStart).ToLowerInvariant();
                    int gt = text.IndexOf('>', nameEnd);
                    // Without a '>', the scan moves to the end of the text.
                    if (gt < 0) gt = text.Length - 1;

                    FlushText();
                    Advance(gt + 1);

                    // close down to the matching element; ignore stray closing tags
                    if (stack.Any(e => e.Name == name))
                    {
                        // Pops every element above the match, so "<div><p>x</div>" closes both p
                        // and div; a closing tag with no open match is only skipped.
                        while (stack.Peek().Name != name)
                            stack.Pop();
                        stack.Pop();
                    }
                    continue;
                }

                // opening tag
                if (i + 1 < text.Length && IsNameStart(text[i + 1]))
                {
                    // Taken before the attributes, which may span lines, so errors point at the
                    // tag's first line.
                    int elementLine = line;
                    int nameStart = i + 1, nameEnd = nameStart;
                    while (nameEnd < text.Length && IsNameChar(text[nameEnd])) nameEnd++;
                    // Name is lowercased for matching; SourceName keeps the spelling as written.
                    var element = new PageElement
                    {
                        Name = text.Substring(nameStart, nameEnd - nameStart).ToLowerInvariant(),
                        SourceName = text.Substring(nameStart, nameEnd - nameStart),
                        Line = elementLine,
                        Offset = i
                    };

                    // openClosed becomes true only when a '>' or '/>' ends the tag; otherwise the
                    // '<' is treated as text.
                    int p = nameEnd;
                    bool openClosed = false;
                    bool shorthandTag = false;
                    // <nav {condition}>: the condition in braces becomes the attribute that
                    // the element's name calls for, and the tag holds nothing else.
                    if (ShorthandCondition.AttributeFor(element.Name) is { } conditionName
                        && ShorthandCondition.Scan(text, nameEnd, out var shorthand))
                    {
                        // The braces' text becomes the value of the attribute the element name
                        // calls for.
                        element.Attributes.Add(new PageAttribute
                        {
                            Name = conditionName, SourceName = conditionName,
                            Value = text.Substring(shorthand.Start, shorthand.End - shorthand.Start), Quote = '"'
                        });
                        element.SelfClosing = shorthand.SelfClosing;
                        openClosed = shorthand.Closed;
                        p = shorthand.TagEnd;
                        shorthandTag = true;
                    }
                    // Skipped for the shorthand form, since Scan already found where the tag ends.
                    while (p < text.Length && shorthandTag is false)
                    {
                        while (p < text.Length && char.IsWhiteSpace(text[p])) p++;
                        // Reaching the end of the text here leaves openClosed false.
                        if (p >= text.Length) break;
                        if (text[p] == '>') { p++; openClosed = true; break; }
                        if (text[p] == '/' && p + 1 < text.Length && text[p + 1] == '>')
                        {
                            element.SelfClosing = true;
                            p += 2;
                            openClosed = true;
                            break;
                        }

                        // @live="expression" is a live attribute, checked and run with the page program
                        if (text[p] == '@' && LiveAttributeDirective.TryRead(text, p, out var directive))
                        {
                            // A malformed directive stops the parse instead of passing on as text.
                            if (directive.Error is { } problem)
                                throw new PageException($"Line {elementLine}: {problem}");
                            AddAttribute(element, new PageAttribute
                            {
                                Name = directive.Name, SourceName = directive.Name,
                                Value = directive.Value is { } valueSpan ? text.Substring(valueSpan.Start, valueSpan.Length) : null,
                                Quote = directive.Quote, IsDirective = true
                            });
                            // The directive reader reports where the directive ends, and the scan
                            // resumes there.
                            p = directive.End;
                            continue;
                        }

                        // An attribute name runs until whitespace, '=', '>' or '/>'.
                        int nameStart2 = p;
                        while (p < text.Length && !char.IsWhiteSpace(text[p]) && text[p] != '=' && text[p] != '>'
                               && !(text[p] == '/' && p + 1 < text.Length && text[p + 1] == '>'))
                            p++;
                        // With no name characters, as at a stray '=' or '/', one character is
                        // skipped so the loop still advances.
                        if (p == nameStart2) { p++; continue; }

                        string attrName = text.Substring(nameStart2, p - nameStart2);
                        var attr = new PageAttribute { Name = attrName.ToLowerInvariant(), SourceName = attrName };

                        // q looks ahead past whitespace for '='; without one the attribute keeps a
                        // null Value and p stays after the name.
                        int q = p;
                        while (q < text.Length && char.IsWhiteSpace(text[q])) q++;
                        if (q < text.Length && text[q] == '=')
                        {
                            q++;
                            while (q < text.Length && char.IsWhiteSpace(text[q])) q++;
                            if (q < text.Length && (text[q] == '"' || text[q] == '\''))
                            {
                                char quote = text[q];
                                // A quoted value runs to the next matching quote, across lines if
                                // needed, with no escapes.
                                int closeQuote = text.IndexOf(quote, q + 1);
                                if (closeQuote < 0)
                                    throw new PageException($"Line {elementLine}: unclosed {quote} in attribute '{attr.Name}' of <{element.Name}>.");
                                attr.Value = text.Substring(q + 1, closeQuote - q - 1);
                                attr.Quote = quote;
                                p = closeQuote + 1;
                            }
                            else if (q < text.Length && text[q] == '{' && (q + 1 == text.Length || text[q + 1] != '{'))
                            {
                                // a bare value may be a brace on its own, which reads like value="{expr}"
                                int valueStart = q + 1;
                                // A '!' after the brace is skipped for parsing only; the value
                                // still keeps it, e.g. href={!x} gives "{!x}".
                                if (valueStart < text.Length && text[valueStart] == '!') valueStart++;
                                // The parse serves here to find the closing brace.
                                ExpressionParser.ParseEmbedded(text, valueStart, out int closeBrace);
                                if (closeBrace < 0)
                                    throw new PageException($"Line {elementLine}: '{attr.Name}' is missing its closing brace.");
                                // The value keeps its braces and the attribute keeps the default
                                // Quote.
                                attr.Value = text.Substring(q, closeBrace - q + 1);
                                p = closeBrace + 1;
                            }
                            else
                            {
                                // An unquoted value ends at whitespace or '>'.
                                int valueStart = q;
                                while (q < text.Length && !char.IsWhiteSpace(text[q]) && text[q] != '>') q++;
                                attr.Value = text.Substring(valueStart, q - valueStart);
                                p = q;
                            }
                        }
                        // Plain attributes go through the same duplicate check as directives.
                        AddAttribute(element, attr);
                    }

                    // Without a closing '>', only the '<' is consumed, and the characters after it
                    // are read again as text.
                    if (!openClosed)
                    {
                        // not a tag after all - the "<" is text
                        if (textBuf.Length == 0) textLine = line;
                        textBuf.Append(c);
                        i++;
                        continue;
                    }

                    // Text is flushed and implied ends closed before the element is added, so it
                    // lands under the right parent.
                    FlushText();
                    Advance(p);
                    CloseImpliedEnd(stack, element.Name);

                    stack.Peek().Children.Add(element);
                    // Void elements are not pushed, so the markup that follows becomes their
                    // siblings.
                    if (VoidElements.Contains(element.Name) && !ControlElements.Contains(element.Name))
                        element.Void = true;
                    else if (!element.SelfClosing)
                    {
                        // A self-closing element is added without being pushed.
                        if (RawTextElements.Contains(element.Name))
                        {
                            // script, style and textarea bodies are not markup
                            string close = "</" + element.Name;
                            // The closing tag is searched case-insensitively; when it is missing
                            // the body runs to the end of the text.
                            int end = text.IndexOf(close, i, StringComparison.OrdinalIgnoreCase);
                            if (end < 0) end = text.Length;
                            // Script and style bodies are Raw; a textarea body is not, so its
                            // brace expressions are still expanded.
                            if (end > i)
                                element.Children.Add(new PageText
                                {
                                    Text = text.Substring(i, end - i),
                                    Raw = element.Name != "textarea",
                                    Line = line
                                });
                            // Skips the closing tag through its '>'.
                            Advance(end);
                            int gt = text.IndexOf('>', i);
                            Advance(gt < 0 ? text.Length : gt + 1);
                        }
                        else
                        {
                            // The element stays open until its closing tag or an implied end pops
                            // it.
                            stack.Push(element);
                        }
                    }
                    continue;
                }

                // A '<' not followed by a letter, '/', '!' or '?' is plain text.
                if (textBuf.Length == 0) textLine = line;
                textBuf.Append(c);
                i++;
            }
            // Text after the last tag is not flushed by any other branch.
            FlushText();

            // Dedenting runs before tidying because it measures a control element's indent from
            // the last line of the text before it, which tidying then cuts away.
            WrapDirectives(root.Children);
            DedentControlBodies(root.Children);
            TidyWhitespace(root.Children);
            return root.Children;
        }

        /// <summary>
        /// Only names that LiveAttributes treats as directives are refused twice; any other
        /// repeated attribute is kept, and Attr returns its first value.
        /// </summary>
        static void AddAttribute(PageElement element, PageAttribute attribute)
        {
            if (LiveAttributes.IsDirective(attribute.Name) && element.HasAttr(attribute.Name))
                throw new PageException($"Line {element.Line}: the attribute '{attribute.Name}' is set more than once.");
            element.Attributes.Add(attribute);
        }

        /// <summary>HTML lets some tags begin while their parent element is still open: an item
        /// needs no closing tag before the next item, and a table row closes the cell before it.
        /// The page template keeps its elements in its own tree, so it recognises those opening
        /// tags itself and closes the parent, so tables have their rows and cells where the
        /// browser expects them.</summary>
        static readonly HashSet<string> ClosesParagraph = new(StringComparer.Ordinal)
        {
            "address", "article", "aside", "blockquote", "details", "dialog", "div", "dl",
            "fieldset", "figcaption", "figure", "footer", "form", "h1", "h2", "h3", "h4", "h5",
            "h6", "header", "hgroup", "hr", "main", "menu", "nav", "ol", "p", "pre", "section",
            "table", "ul"
        };

        /// <summary>
        /// Only the top of the stack is compared with the opening name; e.g. opening thead with td
        /// on top pops td, then a tr, then a tbody below it.
        /// </summary>
        static void CloseImpliedEnd(Stack<PageElement> stack, string opening)
        {
            string open = stack.Peek().Name;
            bool close =
                opening switch
                {
                    "li" => open == "li",
                    "dt" or "dd" => open is "dt" or "dd",
                    "option" => open == "option",
                    "optgroup" => open is "option" or "optgroup",
                    "td" or "th" => open is "td" or "th",
                    "tr" => open is "td" or "th" or "tr",
                    "thead" or "tbody" or "tfoot" => open is "td" or "th" or "tr" or "thead" or "tbody",
                    _ => open == "p" && ClosesParagraph.Contains(opening)
                };
            // Most openings close nothing, and the stack is left as it is.
            if (!close)
                return;
            // The open element on top is closed first.
            stack.Pop();
            // A row or table section also closes the row whose cell was just closed.
            if (opening is "tr" or "thead" or "tbody" or "tfoot" && stack.Peek().Name == "tr")
                stack.Pop();
            // An optgroup after an option closes the enclosing optgroup too, so the new one
            // becomes its sibling.
            if (opening == "optgroup" && open == "option" && stack.Peek().Name == "optgroup")
                stack.Pop();
            // A new table section closes the open section as well.
            if (opening is "thead" or "tbody" or "tfoot" && stack.Peek().Name is "thead" or "tbody")
                stack.Pop();
        }

        /// <summary>The markup text runs in the nodes and inside their elements, each with
        /// whether an element follows it. <c>script</c>, <c>style</c>, <c>textarea</c> and
        /// <c>pre</c> keep their whitespace, so their text is never rewritten.</summary>
        static IEnumerable<(PageText Text, bool NextIsElement)> Texts(List<PageNode> nodes)
        {
            // Raw text is skipped, and whitespace-keeping elements are not descended into.
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i] is PageText text && text.Raw is false)
                    yield return (text, i + 1 < nodes.Count && nodes[i + 1] is PageElement);
                else if (nodes[i] is PageElement element && KeepsWhitespace.Contains(element.Name) is false)
                    foreach (var inside in Texts(element.Children))
                        yield return inside;
            }
        }

        /// <summary>
        /// The smallest leading indent over every line after the first line of each text, since a
        /// first line continues the line before it. E.g. text "\n    a\n  " before an element gives
        /// indents 4 and 2, so 2.
        /// </summary>
        static int MinLineIndent(List<PageNode> nodes)
        {
            int min = int.MaxValue;
            foreach (var (text, nextIsElement) in Texts(nodes))
            {
                string[] lines = text.Text.Split('\n');
                for (int i = 1; i < lines.Length; i++)
                {
                    string line = lines[i];
                    // Blank lines count only when they are the last line before an element, where
                    // their whitespace is that element's indent.
                    if (line.Trim().Length == 0 && (i != lines.Length - 1 || nextIsElement is false))
                        continue;
                    // Spaces and tabs count one each.
                    min = Math.Min(min, line.Length - line.TrimStart(' ', '\t').Length);
                }
            }
            // Zero when no line qualifies.
            return min == int.MaxValue ? 0 : min;
        }

        /// <summary>
        /// Removes up to delta spaces or tabs from every line but the first of each text; a line
        /// with less indent loses only what it has.
        /// </summary>
        static void RemoveIndent(List<PageNode> nodes, int delta)
        {
            foreach (var (text, _) in Texts(nodes))
            {
                string[] lines = text.Text.Split('\n');
                for (int i = 1; i < lines.Length; i++)
                {
                    int drop = 0;
                    while (drop < delta && drop < lines[i].Length && (lines[i][drop] == ' ' || lines[i][drop] == '\t'))
                        drop++;
                    lines[i] = lines[i].Substring(drop);
                }
                text.Text = string.Join("\n", lines);
            }
        }

        /// <summary>The body of a control element that stands on its own line and opens with a
        /// line break loses the indent its markup lines carry beyond the element's own.</summary>
        static void DedentControlBodies(List<PageNode> nodes)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i] is not PageElement element)
                    continue;
                DedentControlBodies(element.Children);
                // Only control elements flagged Dedent that have a node before them are handled.
                if (ControlElements.Contains(element.Name) is false || PageElementNames.Has(element.Name, PageControl.Dedent) is false || i == 0)
                    continue;
                if (nodes[i - 1] is not PageText before || before.Raw)
                    continue;
                // The element must start its line: the preceding text's last line is blank and the
                // text holds a line break.
                int lineStart = before.Text.LastIndexOf('\n');
                if (before.Text.Substring(lineStart + 1).Trim().Length > 0)
                    continue;
                if (lineStart < 0 || element.Children.Count == 0)
                    continue;
                if (element.Children[0] is not PageText body || body.Raw)
                    continue;
                // The body must open with a line break after nothing but whitespace.
                int bodyLineStart = body.Text.IndexOf('\n');
                if (bodyLineStart < 0 || body.Text.Substring(0, bodyLineStart).Trim().Length > 0)
                    continue;
                // E.g. an element indented 2 whose body lines carry 6 gives delta 4, so the body
                // lines move to an indent of 2.
                int delta = MinLineIndent(element.Children) - before.Text.Substring(lineStart + 1).Length;
                if (delta > 0)
                    RemoveIndent(element.Children, delta);
            }
        }

        /// <summary>Finds the closing <c>}</c> of a <c>{ ... }</c> expression, skipping strings
        /// and nested braces. Returns -1 when a markup tag or a line break inside a string comes
        /// first, or when there is no closing brace.</summary>
        static int FindExpressionEnd(string text, int from)
        {
            // depth counts nested braces; quote holds the open string's quote character.
            int depth = 0;
            char quote = '\0';
            for (int k = from; k < text.Length; k++)
            {
                char c = text[k];
                if (quote != '\0')
                {
                    // An escaped character is skipped, so an escaped quote does not end the
                    // string.
                    if (Quotes.IsEscape(text, k, text.Length, quote))
                    {
                        k++;
                        continue;
                    }
                    // A line break inside a string means no expression.
                    if (c == quote)
                        quote = '\0';
                    else if (c == '\n')
                        return -1;
                    continue;
                }
                if (c == '\'' || c == '"')
                {
                    quote = c;
                    continue;
                }
                if (c == '{')
                {
                    depth++;
                    continue;
                }
                if (c == '}')
                {
                    // Only a brace at depth zero closes the expression.
                    if (depth == 0)
                        return k;
                    depth--;
                    continue;
                }
                // a markup tag means the braces hold no expression
                if (c == '<' && k + 1 < text.Length && (text[k + 1] == '/' || char.IsLetter(text[k + 1])) && depth == 0 && quote == '\0')
                    return -1;
            }
            // Reached when the text ends first.
            return -1;
        }

        /// <summary>
        /// Names start with a letter, so "&lt; 3" or "&lt;/ " stay text.
        /// </summary>
        static bool IsNameStart(char c) => char.IsLetter(c);
        static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ':' || c == '.';

        /// <summary>Line breaks and indentation around control elements that stand on their own
        /// line are markup layout, not content, so they are removed: the line such an element
        /// stands on goes when nothing else is on it, and its body drops its opening line break
        /// and its trailing indentation.</summary>
        static void TidyWhitespace(List<PageNode> nodes)
        {
            // True only for an index inside the list that holds an own-line control element.
            bool IsControl(int index) => index >= 0 && index < nodes.Count && nodes[index] is PageElement e && OwnLine(e.Name);

            // gap[i] marks an own-line element standing alone on its line: it opens the list, or
            // the non-raw text before it ends in a blank line after a line break, or that text is
            // the list's first node.
            bool[] gap = new bool[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
                if (nodes[i] is PageElement e && OwnLine(e.Name))
                    gap[i] = i == 0 || (nodes[i - 1] is PageText before && before.Raw is false
                        && before.Text.Substring(before.Text.LastIndexOf('\n') + 1).Trim().Length == 0
                        && (before.Text.LastIndexOf('\n') >= 0 || i == 1));

            // blank lines between two own-line elements are layout
            for (int i = 0; i < nodes.Count; i++)
                if (nodes[i] is PageText { Raw: false } between && between.Text.Trim().Length == 0 && between.Text.Contains('\n')
                    && IsControl(i - 1) && IsControl(i + 1))
                {
                    // The blank text between two own-line elements is emptied, and the second one
                    // counts as standing alone.
                    between.Text = string.Empty;
                    if (IsControl(i + 1))
                        gap[i + 1] = true;
                }

            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i] is not PageElement element)
                    continue;
                // Children are tidied before the element's own body edges are trimmed.
                TidyWhitespace(element.Children);
                if (OwnLine(element.Name) is false)
                    continue;

                // The body's opening line break is dropped when only whitespace comes before it.
                if (element.Children.Count > 0 && element.Children[0] is PageText body && body.Raw is false)
                {
                    int firstBreak = body.Text.IndexOf('\n');
                    if (firstBreak >= 0 && body.Text.Substring(0, firstBreak).Trim().Length == 0)
                        body.Text = body.Text.Substring(firstBreak + 1);
                }
                // Trailing indentation after the body's last line break is cut, keeping the break.
                if (element.Children.Count > 0 && element.Children[^1] is PageText { Raw: false } lastBody)
                {
                    int lastBreak = lastBody.Text.LastIndexOf('\n');
                    if (lastBreak >= 0 && lastBody.Text.Substring(lastBreak + 1).Trim().Length == 0)
                        lastBody.Text = lastBody.Text.Substring(0, lastBreak + 1);
                }

                // Elements that share their line with other content keep the text around them.
                if (gap[i] is false)
                    continue;
                // the markup line the element stands on, when it holds nothing but the element
                if (i > 0 && nodes[i - 1] is PageText before && before.Raw is false)
                {
                    // Cuts the blank last line the element stands on, keeping the break before it;
                    // with no break the text becomes empty.
                    int lineStart = before.Text.LastIndexOf('\n');
                    before.Text = before.Text.Substring(0, lineStart + 1);
                }
                // The rest of the element's line is dropped when only whitespace stays on it,
                // break included.
                if (i + 1 < nodes.Count && nodes[i + 1] is PageText after && after.Raw is false)
                {
                    string rest = after.Text;
                    int firstBreak = rest.IndexOf('\n');
                    if (firstBreak >= 0 && rest.Substring(0, firstBreak).Trim().Length == 0)
                    {
                        after.Text = rest.Substring(firstBreak + 1);
                        // When the text left after it is blank and a control element follows, that
                        // element also counts as standing alone.
                        if (i + 2 < nodes.Count && after.Text.Trim().Length == 0 && nodes[i + 2] is PageElement next)
                            gap[i + 2] = gap[i + 2] || ControlElements.Contains(next.Name);
                    }
                }
            }
        }
    }
}

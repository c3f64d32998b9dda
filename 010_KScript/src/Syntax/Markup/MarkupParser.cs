/*
 * Turns script (XML-style), page and Markdown text into a MarkupDocument tree of elements, text
 * and comments, recording problems as diagnostics instead of throwing. A single cursor, pos, walks
 * the text, and Run collects plain characters into a pending run that is flushed as a text node
 * whenever TryParseMarkup recognises a comment, CDATA section, declaration, end tag or start tag.
 * Elements that can hold content go on the open stack, so AddNode attaches later nodes to the
 * innermost one; end tags pop back to their match and close anything in between implicitly. Script
 * documents follow strict XML rules, while every other kind is parsed permissively as HTML.
 * ParsePageFragment parses decoded text and then maps every span back onto the original file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using KScript.Syntax.Text;

namespace KScript.Syntax.Markup;

/// <summary>Parses script documents and XML/HTML/Markdown documents into a safe document tree.</summary>
public sealed class MarkupParser
{
   readonly SourceText source;
   /// <summary>
   /// With a range, the text is cut at the range's end but not at its start, so every offset stays
   /// an offset into the whole source.
   /// </summary>
   readonly string text;
   readonly DocumentKind kind;
   readonly MarkupDocument document;
   /// <summary>
   /// Cursor into text, shared by every parsing method; each method leaves it just past what it
   /// consumed.
   /// </summary>
   int pos;
   /// <summary>
   /// Elements whose end tag has not been seen yet, with the innermost on top.
   /// </summary>
   readonly Stack<MarkupElement> open = new();
   /// <summary>
   /// Set only through the object initializer in Parse, before Run reads it.
   /// </summary>
   bool wrapDirectives = true;

   MarkupParser(SourceText source, DocumentKind kind, TextSpan? range = null)
   {
      this.source = source;
      text = range is { } r ? source.Text[..r.End] : source.Text;
      pos = range?.Start ?? 0;
      this.kind = kind;
      document = new MarkupDocument { Source = source, Kind = kind };
   }

   /// <summary>
   /// Markdown counts as HTML here, so only Script documents get strict XML checking.
   /// </summary>
   bool IsHtml => kind != DocumentKind.Script;

   /// <summary>
   /// In HTML these are never pushed onto the open stack, and stray end tags for them are ignored
   /// silently.
   /// </summary>
   static readonly HashSet<string> VoidElements = new(StringComparer.OrdinalIgnoreCase)
   {
      "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "source", "track", "wbr"
   };

   /// <summary>
   /// Elements in this set may be closed implicitly in HTML without a KS1003 diagnostic.
   /// </summary>
   static readonly HashSet<string> OptionalEndTags = new(StringComparer.OrdinalIgnoreCase)
   {
      "html", "head", "body", "p", "li", "dt", "dd", "option", "optgroup", "tr", "td", "th", "thead", "tbody", "tfoot", "colgroup", "rp", "rt", "caption"
   };

   /// <summary>
   /// The content of these elements is taken verbatim up to the matching end tag, unless the
   /// element is a kscript script block.
   /// </summary>
   static readonly HashSet<string> RawTextElements = new(StringComparer.OrdinalIgnoreCase) { "script", "style", "textarea", "title" };

   /// <summary>
   /// Only these names are decoded, and the lookup is case-sensitive. Any other &amp;name; stays
   /// literal text, and XML reports it.
   /// </summary>
   static readonly Dictionary<string, string> NamedEntities = new(StringComparer.Ordinal)
   {
      ["lt"] = "<", ["gt"] = ">", ["amp"] = "&", ["quot"] = "\"", ["apos"] = "'", ["nbsp"] = "\u00a0",
      ["copy"] = "©", ["reg"] = "®", ["trade"] = "™", ["hellip"] = "…", ["mdash"] = "—", ["ndash"] = "–",
      ["middot"] = "·", ["laquo"] = "«", ["raquo"] = "»", ["times"] = "×", ["euro"] = "€", ["pound"] = "£"
   };

   /// <summary>Parses a document from text and a known kind.</summary>
   public static MarkupDocument Parse(string text, DocumentKind kind, bool wrapDirectives = true) =>
      Parse(new SourceText(text), kind, wrapDirectives);

   /// <summary>Parses a document, handing script files with a .kscript extension to the code parser.</summary>
   public static MarkupDocument Parse(SourceText source, DocumentKind kind, string? path)
   {
      // The path matters only for Script documents; Page and Markdown always go through the markup
      // parser.
      if (kind == DocumentKind.Script && IsCodePath(path))
         return CodeParser.Parse(source);
      return Parse(source, kind);
   }

   /// <summary>Whether the path names a script code file (.kscript).</summary>
   public static bool IsCodePath(string? path) =>
      path?.EndsWith(".kscript", StringComparison.OrdinalIgnoreCase) == true;

   /// <summary>Parses a document from a source text.</summary>
   public static MarkupDocument Parse(SourceText source, DocumentKind kind, bool wrapDirectives = true)
   {
      var parser = new MarkupParser(source, kind) { wrapDirectives = wrapDirectives };
      parser.Run();
      return parser.document;
   }

   /// <summary>
   /// Permissively parses a fragment of a page while mapping all spans back to the whole file.
   /// </summary>
   public static MarkupDocument ParsePageFragment(SourceText source, DecodedText origin, TextSpan range)
   {
      // Parsing runs over origin's decoded value, so range and all spans produced during the parse
      // are offsets into that decoded text.
      var decoded = new SourceText(origin.Value);
      var parser = new MarkupParser(decoded, DocumentKind.Page, range);
      parser.Run();
      var document = parser.document;
      // Source is replaced with the whole file only after Run, because the parse itself needs the
      // decoded text.
      document.Source = source;
      foreach (var node in document.DescendantNodes())
      {
         node.Span = origin.ToSource(node.Span);
         // Map composes the text's own map (decoded character to fragment offset) with origin's
         // map (fragment offset to file offset), keeping one entry per character plus the end
         // entry.
         if (node is MarkupText text) text.Content = Map(text.Content);
         if (node is MarkupElement element)
         {
            element.NameSpan = origin.ToSource(element.NameSpan);
            element.StartTagSpan = origin.ToSource(element.StartTagSpan);
            element.ContentSpan = origin.ToSource(element.ContentSpan);
            if (element.EndNameSpan is { } endName) element.EndNameSpan = origin.ToSource(endName);
            foreach (var attribute in element.Attributes)
            {
               attribute.Span = origin.ToSource(attribute.Span);
               attribute.NameSpan = origin.ToSource(attribute.NameSpan);
               if (attribute.Value is not null) attribute.Value = Map(attribute.Value);
            }
         }
      }
      // Diagnostics are rebuilt because their spans, and the spans of every quick-fix edit, also
      // refer to the decoded fragment.
      for (int i = 0; i < document.Diagnostics.Count; i++)
      {
         var d = document.Diagnostics[i];
         document.Diagnostics[i] = new Diagnostic(
            origin.ToSource(d.Span), d.Severity, d.Code, d.Message,
            d.Fixes.Select(fix => new QuickFix(fix.Title,
               fix.Changes.Select(edit => new TextChange(origin.ToSource(edit.Span), edit.NewText)).ToArray())).ToArray());
      }
      return document;

      // A character-by-character copy of a decoded text whose offsets refer to the whole page.
      DecodedText Map(DecodedText text) => new DecodedText(
         text.Value, Enumerable.Range(0, text.Value.Length + 1).Select(i => origin.ToSource(text.ToSource(i))).ToArray());
   }

   /// <summary>Infers the document kind from a file path.</summary>
   public static DocumentKind KindFromPath(string? path)
   {
      // The extension is compared case-insensitively, so "README.MD" gives Markdown. A null path,
      // or any other extension such as .kscript, gives Script.
      string ext = (path ?? string.Empty).ToLowerInvariant();
      if (ext.EndsWith(".md") || ext.EndsWith(".markdown")) return DocumentKind.Markdown;
      if (ext.EndsWith(".html") || ext.EndsWith(".htm")) return DocumentKind.Page;
      return DocumentKind.Script;
   }

   void Run()
   {
      // Front matter is read first so that pos starts after it and its lines are not parsed as
      // markup.
      if (kind == DocumentKind.Markdown)
         ParseFrontMatter();
      // textStart marks where the pending, not yet flushed run of plain text begins.
      int textStart = pos;
      while (pos < text.Length)
      {
         if (kind == DocumentKind.Markdown)
         {
            // When MarkdownCode.EndAt reports an end beyond pos, that stretch becomes a single
            // IsCData text node, so '<' and '&' inside it are neither parsed nor decoded.
            int codeEnd = MarkdownCode.EndAt(text, pos);
            if (codeEnd > pos)
            {
               FlushText(textStart, pos);
               AddNode(new MarkupText
               {
                  Content = DecodedText.Plain(text[pos..codeEnd], pos),
                  Span = TextSpan.FromBounds(pos, codeEnd),
                  IsCData = true
               });
               pos = textStart = codeEnd;
               continue;
            }
         }

         // A '<' that does not start markup (for example "a < b") stays part of the pending text
         // run.
         if (text[pos] == '<' && TryParseMarkup(textStart))
            textStart = pos;
         else
         {
            if (text[pos] == '<' && !IsHtml)
               Error(new TextSpan(pos, 1), "KS1001",
                  "A raw '<' is not allowed in XML text. Write &lt; or, in an expression, use the 'lt' operator.");
            pos++;
         }
      }
      // The stack pops innermost first, so each unclosed element ends at the end of the text and
      // is reported unless HTML allows its end tag to be omitted.
      FlushText(textStart, pos);
      while (open.Count > 0)
         CloseImplicitly(open.Pop(), text.Length, reportIfRequired: true);
      // Directive wrapping runs only after the whole tree is built, because it rearranges
      // document.Children.
      if (IsHtml && wrapDirectives)
         ElementDirectives.Wrap(document.Children, null, (span, message) => Error(span, "KS3006", message));
   }

   bool TryParseMarkup(int textStart)
   {
      // The "<!--" and CDATA checks must come before the general "<!" case; otherwise comments and
      // CDATA would be skipped as declarations.
      if (Peek(1) == '!' && Lookahead("<!--"))
      {
         FlushText(textStart, pos);
         ParseComment();
         return true;
      }
      if (Lookahead("<![CDATA["))
      {
         FlushText(textStart, pos);
         ParseCData();
         return true;
      }
      // Doctypes ("<!") and processing instructions ("<?") are consumed without adding a node.
      if (Peek(1) == '!' || Peek(1) == '?')
      {
         FlushText(textStart, pos);
         SkipDeclaration();
         return true;
      }
      // "</" not followed by a name start, such as "</ ", returns false and is kept as text.
      if (Peek(1) == '/' && IsNameStart(Peek(2)))
      {
         FlushText(textStart, pos);
         ParseEndTag();
         return true;
      }
      if (IsNameStart(Peek(1)))
      {
         FlushText(textStart, pos);
         ParseStartTag();
         return true;
      }
      return false;
   }

   void ParseStartTag()
   {
      int start = pos;
      pos++;
      int nameStart = pos;
      while (pos < text.Length && IsNameChar(text[pos]))
         pos++;
      var element = new MarkupElement
      {
         Name = text[nameStart..pos],
         NameSpan = TextSpan.FromBounds(nameStart, pos),
         Parent = open.Count > 0 ? open.Peek() : null
      };
      // A recognised shorthand takes the place of ordinary attribute parsing for the whole tag.
      if (!ParseShorthand(element))
         ParseAttributes(element);
      if (pos < text.Length && text[pos] == '/' && Peek(1) == '>')
      {
         pos += 2;
         element.SelfClosing = true;
         element.StartTagClosed = true;
      }
      else if (pos < text.Length && text[pos] == '>')
      {
         pos++;
         element.StartTagClosed = true;
      }
      else
      {
         // In input such as "<div class=x <p>", attribute parsing stops at '<'. The element keeps
         // a start tag ending there and gets no content, and the next loop iteration parses <p>.
         Error(element.NameSpan, "KS1001", $"The start tag <{element.Name}> is missing its closing '>'.");
      }
      element.StartTagSpan = TextSpan.FromBounds(start, pos);
      AddNode(element);

      bool isVoid = IsHtml && VoidElements.Contains(element.Name);
      // These elements are never pushed, so following nodes become their siblings, and their span
      // is just the start tag.
      if (element.SelfClosing || isVoid || !element.StartTagClosed)
      {
         element.Span = element.StartTagSpan;
         element.ContentSpan = new TextSpan(pos, 0);
      }
      else if (IsHtml && RawTextElements.Contains(element.Name) && !IsKScriptBlock(element))
      {
         ParseRawText(element);
      }
      else
      {
         // Content starts out empty at pos; ParseEndTag or CloseImplicitly sets its end.
         element.ContentSpan = new TextSpan(pos, 0);
         open.Push(element);
      }
   }

   /// <summary>
   /// Whether the element is a &lt;script type="text/kscript"&gt; block, whose content is kscript source
   /// rather than raw text: its nodes take part in the document like any others.
   /// </summary>
   static bool IsKScriptBlock(MarkupElement element) =>
      string.Equals(element.Name, "script", StringComparison.OrdinalIgnoreCase)
      && string.Equals(element.GetAttributeValue("type")?.Trim(), "text/kscript", StringComparison.OrdinalIgnoreCase);

   void ParseRawText(MarkupElement element)
   {
      int start = pos;
      // The first case-insensitive "</name" after the start tag ends the content, wherever it
      // appears. If there is none, the content runs to the end of the text and no diagnostic is
      // given.
      int closing = text.IndexOf("</" + element.Name, pos, StringComparison.OrdinalIgnoreCase);
      if (closing < 0) closing = text.Length;
      // For "<style>a{}</style>", content starts at 7 and closing is 10, giving one IsCData text
      // node for "a{}". Empty content adds no child.
      if (closing > start)
         element.Children.Add(new MarkupText
         {
            Content = DecodedText.Plain(text[start..closing], start),
            Span = TextSpan.FromBounds(start, closing),
            Parent = element,
            IsCData = true
         });
      element.ContentSpan = TextSpan.FromBounds(start, closing);
      pos = closing;
      if (pos < text.Length)
      {
         // pos skips the "</" and the name. Optional whitespace and a '>' follow, and a missing
         // '>' is not reported.
         int nameStart = pos + 2;
         pos = nameStart + element.Name.Length;
         element.EndNameSpan = TextSpan.FromBounds(nameStart, pos);
         SkipWhitespace();
         if (pos < text.Length && text[pos] == '>')
            pos++;
      }
      element.Span = TextSpan.FromBounds(element.StartTagSpan.Start, pos);
   }

   /// <summary>
   /// The value of a <c>{?...}</c> attribute shorthand in a page at the cursor (a conditional-display expression
   /// or a ternary, as described at <see cref="ShorthandCondition"/>), ending just before the tag's closing
   /// '&gt;' or '/&gt;'.
   /// </summary>
   bool ParseShorthand(MarkupElement element)
   {
      // Page element names are lowercased before the lookup. A false result leaves pos unchanged,
      // so ordinary attributes are parsed instead.
      string? name = ShorthandCondition.AttributeFor(IsHtml ? element.Name.ToLowerInvariant() : element.Name);
      if (name is null || !ShorthandCondition.Scan(text, pos, out var head)) return false;
      var span = TextSpan.FromBounds(head.Start, head.End);
      // A shorthand has no written name, so its name span is empty at the start of the expression.
      element.Attributes.Add(new MarkupAttribute
      {
         Name = name,
         NameSpan = new TextSpan(head.Start, 0),
         Value = Decode(head.Start, head.End, reportErrors: false),
         Span = span,
         Owner = element,
         IsShorthand = true
      });
      // TagEnd is treated as lying just past the tag, so a closed tag leaves pos on its '>' (1
      // back) or on "/>" (2 back) for ParseStartTag to consume. An unclosed tag leaves pos at
      // TagEnd.
      pos = !head.Closed ? head.TagEnd : head.SelfClosing ? head.TagEnd - 2 : head.TagEnd - 1;
      return true;
   }

   void ParseAttributes(MarkupElement element)
   {
      // Each exit returns without consuming the stopping character, leaving ParseStartTag to
      // decide how the tag ends.
      while (true)
      {
         SkipWhitespace();
         if (pos >= text.Length) return;
         char c = text[pos];
         if (c == '>') return;
         if (c == '/' && Peek(1) == '>') return;
         // A '<' ends the tag, so an unclosed start tag does not swallow the tag that follows it.
         if (c == '<') return;

         int attributeStart = pos;

         // A live attribute directive, read as a whole.
         if (IsHtml && c == '@' && LiveAttributeDirective.TryRead(text, pos, out var directive))
         {
            pos = directive.End;
            // A directive's value is copied as plain text without entity decoding, and its quote
            // is taken from the directive reader.
            var directiveAttribute = new MarkupAttribute
            {
               Name = directive.Name,
               NameSpan = directive.NameSpan,
               Span = TextSpan.FromBounds(attributeStart, pos),
               Value = directive.Value is { } s ? DecodedText.Plain(text[s.Start..s.End], s.Start) : null,
               Quote = directive.Quote,
               Owner = element,
               IsDirective = true
            };
            if (directive.Error is not null)
               Error(directiveAttribute.Span, "KS1004", directive.Error);
            AddAttribute(element, directiveAttribute);
            continue;
         }

         // A name runs until whitespace, '=', '>', '<', "/>" or a quote.
         while (pos < text.Length && !char.IsWhiteSpace(text[pos]) && text[pos] != '=' && text[pos] != '>' && text[pos] != '<' && !(text[pos] == '/' && Peek(1) == '>') && text[pos] != '"' && text[pos] != '\'')
            pos++;
         // An empty name means the character cannot begin one (a stray '=' or quote). Skipping it
         // after the report keeps the loop moving.
         if (pos == attributeStart)
         {
            Error(new TextSpan(pos, 1), "KS1004", $"Unexpected '{text[pos]}' in the start tag.");
            pos++;
            continue;
         }
         var attribute = new MarkupAttribute { Name = text[attributeStart..pos], NameSpan = TextSpan.FromBounds(attributeStart, pos), Owner = element };
         if (!IsHtml && !IsValidXmlName(attribute.Name))
            Error(attribute.NameSpan, "KS1004", $"'{attribute.Name}' is not a valid attribute name.");
         // afterName is saved so that a valueless attribute's span does not swallow the whitespace
         // after it.
         int afterName = pos;
         SkipWhitespace();
         if (pos < text.Length && text[pos] == '=')
         {
            pos++;
            SkipWhitespace();
            ParseAttributeValue(attribute);
         }
         else
         {
            pos = afterName;
            // HTML boolean attributes such as "disabled" are accepted and keep a null Value.
            if (!IsHtml)
               Error(attribute.NameSpan, "KS1004", $"The attribute '{attribute.Name}' needs a value, for example {attribute.Name}=\"...\".");
         }
         attribute.Span = TextSpan.FromBounds(attributeStart, pos);
         AddAttribute(element, attribute);
      }
   }

   void AddAttribute(MarkupElement element, MarkupAttribute attribute)
   {
      // A duplicate is reported but still added. HTML compares names case-insensitively, XML
      // exactly.
      if (element.Attributes.Any(a => string.Equals(a.Name, attribute.Name, IsHtml ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)))
         Error(attribute.NameSpan, "KS1005", $"The attribute '{attribute.Name}' is set more than once.");
      element.Attributes.Add(attribute);
   }

   void ParseAttributeValue(MarkupAttribute attribute)
   {
      // '=' at the very end of the text yields an empty value at pos.
      if (pos >= text.Length)
      {
         Error(attribute.NameSpan, "KS1004", $"The attribute '{attribute.Name}' has no value.");
         attribute.Value = DecodedText.Plain(string.Empty, pos);
         return;
      }
      char quote = text[pos];
      if (quote == '"' || quote == '\'')
      {
         attribute.Quote = quote;
         pos++;
         int valueStart = pos;
         // If the closing quote is missing, the value stops at the next line break (or end of
         // text), so one bad quote does not consume the rest of the document.
         int close = text.IndexOf(quote, pos);
         bool unterminated = close < 0;
         if (unterminated)
         {
            close = text.IndexOfAny(['\n', '\r'], pos);
            if (close < 0) close = text.Length;
            Error(attribute.NameSpan, "KS1004", $"The value of '{attribute.Name}' is missing its closing {quote}.");
         }
         if (!IsHtml)
         {
            int lt = text.IndexOf('<', valueStart, close - valueStart);
            if (lt >= 0) Error(new TextSpan(lt, 1), "KS1004",
               "'<' is not allowed in an XML attribute. Use the 'lt' or 'le' operator, or write &lt;.");
         }
         // Entity errors are reported only in XML; HTML keeps unknown '&' sequences silently.
         attribute.Value = Decode(valueStart, close, reportErrors: !IsHtml);
         // An unterminated value leaves pos on the line break instead of skipping a quote that is
         // not there.
         pos = unterminated ? close : close + 1;
         return;
      }
      int start = pos;

      // A value in braces, {...}, is script code: its closing brace is the one the code itself ends at, not the first ">".
      if (IsHtml && quote == '{' && Peek(1) != '{')
      {
         int closeBrace;
         // Expression parsing starts after "{" or "{!". A negative closeBrace means no closing
         // brace was found. "{{" is excluded and read as an unquoted value.
         ExpressionParser.ParseEmbedded(text, start + (Peek(1) == '!' ? 2 : 1), out closeBrace);
         if (closeBrace >= 0)
         {
            pos = closeBrace + 1;
            // The value keeps its braces and is not entity-decoded.
            attribute.Value = DecodedText.Plain(text[start..pos], start);
            return;
         }
         // After this report, the value falls through to ordinary unquoted scanning.
         Error(attribute.NameSpan, "KS1004", $"The value of '{attribute.Name}' is missing its closing brace.");
      }

      // Unquoted values end only at whitespace, '>' or "/>", so '<' and quotes become part of
      // them, as in a=b<c.
      while (pos < text.Length && !char.IsWhiteSpace(text[pos]) && text[pos] != '>' && !(text[pos] == '/' && Peek(1) == '>'))
         pos++;
      // The error span is at least one character long, even for an empty value as in "a= >".
      if (!IsHtml)
         Error(TextSpan.FromBounds(start, Math.Max(pos, start + 1)), "KS1004",
            $"Attribute values must be quoted in XML: {attribute.Name}=\"...\".");
      attribute.Value = Decode(start, pos, reportErrors: false);
   }

   /// <summary>
   /// A missing '&gt;' is reported, but the end tag is still matched and closes its element.
   /// </summary>
   void ParseEndTag()
   {
      int start = pos;
      pos += 2;
      int nameStart = pos;
      while (pos < text.Length && IsNameChar(text[pos])) pos++;
      string name = text[nameStart..pos];
      var nameSpan = TextSpan.FromBounds(nameStart, pos);
      SkipWhitespace();
      if (pos < text.Length && text[pos] == '>') pos++;
      else Error(nameSpan, "KS1001", $"The end tag </{name}> is missing its closing '>'.");

      StringComparison cmp = IsHtml ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
      // A Stack enumerates from the top, so this finds the innermost open element with that name.
      var match = open.FirstOrDefault(e => string.Equals(e.Name, name, cmp));
      if (match is null)
      {
         // In HTML, a stray end tag for a void element such as </br> is dropped silently.
         if (!IsHtml || !VoidElements.Contains(name))
            Error(nameSpan, "KS1002", $"Unexpected end tag </{name}>: no <{name}> is open here.");
         return;
      }
      // With open [html, body, p] and "</body>", p is closed implicitly at the end tag's '<'
      // without a report (its end tag is optional in HTML), and then body is matched.
      while (open.Count > 0)
      {
         var e = open.Pop();
         if (e == match)
         {
            e.EndNameSpan = nameSpan;
            // Content ends at the end tag's '<', while Span extends past its '>'.
            e.ContentSpan = TextSpan.FromBounds(e.ContentSpan.Start, start);
            e.Span = TextSpan.FromBounds(e.StartTagSpan.Start, pos);
            break;
         }
         // In XML, the skipped element gets both KS1003 and a KS1002 naming the end tag it should
         // have had first.
         CloseImplicitly(e, start, reportIfRequired: true);
         if (!IsHtml)
            Error(nameSpan, "KS1002", $"Expected </{e.Name}> before </{name}>.");
      }
   }

   void CloseImplicitly(MarkupElement e, int end, bool reportIfRequired)
   {
      e.ContentSpan = TextSpan.FromBounds(e.ContentSpan.Start, end);
      e.Span = TextSpan.FromBounds(e.StartTagSpan.Start, end);
      // Only HTML elements listed in OptionalEndTags escape the report.
      if (reportIfRequired && (!IsHtml || !OptionalEndTags.Contains(e.Name)))
         Error(e.NameSpan, "KS1003", $"<{e.Name}> is never closed. Add </{e.Name}> or write <{e.Name} />.");
   }

   void ParseComment()
   {
      int start = pos;
      // Searching from pos + 4 means the dashes of "<!--" itself cannot close the comment.
      int close = text.IndexOf("-->", pos + 4, StringComparison.Ordinal);
      if (close < 0)
      {
         Error(new TextSpan(start, 4), "KS1001", "This comment is never closed with -->.");
         pos = text.Length;
      }
      else pos = close + 3;
      // For "<!--x-->" at 0, close is 5, pos becomes 8 and Text is "x". An unclosed comment's text
      // runs to the end.
      AddNode(new MarkupComment { Span = TextSpan.FromBounds(start, pos), Text = text.Substring(start + 4, Math.Max(0, (close < 0 ? text.Length : close) - start - 4)) });
   }

   void ParseCData()
   {
      int start = pos;
      // 9 is the length of "<![CDATA[". The content is kept literally, without entity decoding.
      int contentStart = pos + 9;
      int close = text.IndexOf("]]>", contentStart, StringComparison.Ordinal);
      if (close < 0)
      {
         Error(new TextSpan(start, 9), "KS1001", "This CDATA section is never closed with ]]>.");
         close = text.Length;
         pos = close;
      }
      else pos = close + 3;
      AddNode(new MarkupText
      {
         Content = DecodedText.Plain(text[contentStart..close], contentStart),
         Span = TextSpan.FromBounds(start, pos),
         IsCData = true
      });
   }

   void SkipDeclaration()
   {
      // "<?" ends at "?>", and any other "<!" ends at the first '>'. An unclosed declaration
      // consumes the rest of the text without a diagnostic.
      string end = Peek(1) == '?' ? "?>" : ">";
      int close = text.IndexOf(end, pos + 2, StringComparison.Ordinal);
      pos = close < 0 ? text.Length : close + end.Length;
   }

   void ParseFrontMatter()
   {
      // Only a "---" line at the very start opens front matter, which is why the scan below begins
      // after the first newline.
      if (!Lookahead("---\n") && !Lookahead("---\r\n")) return;
      var fm = new FrontMatter();
      int i = text.IndexOf('\n') + 1;
      while (i < text.Length)
      {
         int lineEnd = text.IndexOf('\n', i);
         if (lineEnd < 0) lineEnd = text.Length;
         string line = text[i..lineEnd].TrimEnd('\r');
         if (line.Trim() == "---")
         {
            // The span covers the closing line but not its newline, while pos moves past that
            // newline.
            fm.Span = TextSpan.FromBounds(0, lineEnd);
            document.FrontMatter = fm;
            pos = Math.Min(text.Length, lineEnd + 1);
            return;
         }
         int colon = line.IndexOf(':');
         // Only lines with a colon after their first character, starting with neither whitespace
         // nor '#', become entries; every other line is ignored.
         if (colon > 0 && !char.IsWhiteSpace(line[0]) && line[0] != '#')
         {
            string key = line[..colon].Trim();
            int valueStart = colon + 1;
            while (valueStart < line.Length && line[valueStart] == ' ') valueStart++;
            // For "title: Hi" at i = 4, colon is 5 and valueStart is 7, so Value is "Hi" at offset
            // 11. Values are not entity-decoded and lose a trailing '\r'.
            fm.Entries.Add(new FrontMatterEntry
            {
               Key = key,
               KeySpan = new TextSpan(i, key.Length),
               Value = DecodedText.Plain(line[valueStart..], i + valueStart)
            });
         }
         i = lineEnd + 1;
      }
      // Unclosed front matter is discarded and pos stays put, so those lines are parsed as
      // ordinary text.
      Error(new TextSpan(0, 3), "KS1001", "The front matter is never closed with a '---' line.");
      document.FrontMatter = null;
   }

   void FlushText(int start, int end)
   {
      // An empty run adds no node.
      if (end <= start) return;
      AddNode(new MarkupText { Content = Decode(start, end, reportErrors: !IsHtml), Span = TextSpan.FromBounds(start, end) });
   }

   void AddNode(MarkupNode node)
   {
      if (open.Count > 0)
      {
         // The innermost open element always becomes the parent, which is how nesting follows the
         // stack.
         node.Parent = open.Peek();
         open.Peek().Children.Add(node);
      }
      else
         document.Children.Add(node);
   }

   DecodedText Decode(int start, int end, bool reportErrors)
   {
      // Without any '&', the fast path returns the slice with an identity map.
      int amp = text.IndexOf('&', start, end - start);
      if (amp < 0)
         return DecodedText.Plain(text[start..end], start);

      var value = new StringBuilder(end - start);
      // The map has one source offset per output character, plus the end offset. For "a&amp;b"
      // starting at 10, the value is "a&b" and the map is [10, 11, 16, 17].
      var map = new List<int>(end - start + 1);
      int i = start;
      while (i < end)
      {
         if (text[i] == '&')
         {
            // The ';' must fall within the next 12 characters and before end, so entity names are
            // at most 11 characters long. Otherwise the '&' is kept as a literal character.
            int s = text.IndexOf(';', i + 1, Math.Min(12, end - i - 1 < 0 ? 0 : end - i - 1));
            string? decoded = s > i ? DecodeEntity(text[(i + 1)..s]) : null;
            if (decoded is not null)
            {
               foreach (char c in decoded)
               {
                  value.Append(c);
                  // Every character an entity produces maps back to the offset of its '&'.
                  map.Add(i);
               }
               i = s + 1;
               continue;
            }
            if (reportErrors)
               Error(new TextSpan(i, 1), "KS1001",
                  "A raw '&' is not allowed in XML. Write &amp;, or use the 'and' operator in expressions.");
         }
         value.Append(text[i]);
         map.Add(i);
         i++;
      }
      // The final end offset makes the map one entry longer than the value, so an end position can
      // also be mapped.
      map.Add(end);
      return new DecodedText(value.ToString(), map.ToArray());
   }

   static string? DecodeEntity(string name)
   {
      if (name.Length > 1 && name[0] == '#')
      {
         try
         {
            // "#x41" parses as hex 65, giving "A", and "#169" parses as decimal, giving "©".
            // Malformed numbers, and values that are not valid code points, throw and are turned
            // into null.
            int code = name[1] == 'x' || name[1] == 'X'
               ? Convert.ToInt32(name[2..], 16)
               : int.Parse(name[1..], System.Globalization.CultureInfo.InvariantCulture);
            return char.ConvertFromUtf32(code);
         }
         catch (Exception)
         {
            return null;
         }
      }
      return NamedEntities.TryGetValue(name, out string? value) ? value : null;
   }

   /// <summary>
   /// Every diagnostic from this parser is an error without quick fixes.
   /// </summary>
   void Error(TextSpan span, string code, string message) =>
      document.Diagnostics.Add(new Diagnostic(span, DiagnosticSeverity.Error, code, message, null));

   /// <summary>
   /// Past the end this returns '\0', which no name or markup check accepts.
   /// </summary>
   char Peek(int offset) => pos + offset < text.Length ? text[pos + offset] : '\0';
   /// <summary>
   /// Near the end, the compared stretch of text is shorter than s, so the result is false.
   /// </summary>
   bool Lookahead(string s) => string.CompareOrdinal(text, pos, s, 0, s.Length) == 0;
   void SkipWhitespace() { while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++; }
   /// <summary>
   /// char.IsLetter accepts any Unicode letter. Name characters add digits, '-' and '.' to the
   /// allowed starts.
   /// </summary>
   static bool IsNameStart(char c) => char.IsLetter(c) || c == '_' || c == ':';
   static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == ':' || c == '-' || c == '.';

   static bool IsValidXmlName(string name) => name.Length > 0 && IsNameStart(name[0]) && name.All(IsNameChar);
}

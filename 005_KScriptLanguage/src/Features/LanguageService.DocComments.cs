using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using KScript.Language.Analysis;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Grammar;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

/// <summary>
/// Language intelligence: doc-comment completion and hover, documentation targets for built-in words, and the
/// expected value slot at a position.
/// </summary>
public sealed partial class LanguageService
{
    /// <summary>
    /// Follows the key path <paramref name="names"/> through a JSON object, matching names case-insensitively and
    /// recursing into nested objects. A full match yields the key's character span and the kind of its value; a
    /// matching key whose value is not an object yields a match without a span. A later match replaces an earlier one.
    /// </summary>
    private static (bool Found, KeySpan? Span) FindJsonKey(ref Utf8JsonReader reader, byte[] bytes, IReadOnlyList<string> names, int depth)
    {
        (bool, KeySpan?) soft = default;
        // Expects the reader on a StartObject. The loop ends at the object's EndObject or the end
        // of input.
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            var matches = names[depth].Equals(reader.GetString(), StringComparison.OrdinalIgnoreCase);
            // TokenStartIndex points at the opening quote. Both offsets are UTF-8 byte counts and
            // become char counts below. For `{"a":1}`, nameStart is 2, giving a span at char 2
            // with length 1.
            var nameStart = checked((int)reader.TokenStartIndex) + 1;     // skip the opening quote
            var nameLength = reader.ValueSpan.Length;                     // raw length, escapes included

            reader.Read();
            if (matches && depth == names.Count - 1)
            {
                // Only True and False are left at this point.
                var kind = reader.TokenType switch
                {
                    JsonTokenType.StartObject => "map", JsonTokenType.StartArray => "list",
                    JsonTokenType.String => "string", JsonTokenType.Number => "number",
                    JsonTokenType.Null => "null", _ => "bool"
                };
                soft = (true, new KeySpan(new TextSpan(
                    Encoding.UTF8.GetCharCount(bytes, 0, nameStart),
                    Encoding.UTF8.GetCharCount(bytes, nameStart, nameLength)), kind));
            }
            else if (matches && reader.TokenType == JsonTokenType.StartObject)
            {
                // The recursive call reads through the nested object's end, so nothing is left to
                // skip. Its result replaces any earlier one even when nothing matched.
                soft = FindJsonKey(ref reader, bytes, names, depth + 1);
                continue;
            }
            else if (matches)
            {
                // A key on the path whose value is not an object: found, but with no span to
                // report.
                soft = (true, null);
            }
            // Skip moves past an object or array value. On a primitive it does nothing, and the
            // next Read reaches the following property.
            reader.Skip();
        }
        // Still (false, null) when no key on the path matched.
        return soft;
    }

    /// <summary>
    /// A doc comment around an offset: where the caret line's content starts, and where the whole comment starts
    /// and ends.
    /// </summary>
    private readonly record struct DocCommentSpot(int LineContentStart, int CommentStart, int CommentEnd);

    private static DocCommentSpot? DocCommentAt(DocumentAnalysis analysis, int offset)
    {
        var text = analysis.Source.Text;
        // Searching from offset - 1 makes a caret just after '\n' start a new line. No newline
        // before it gives -1 + 1 = 0. Offset 0 is handled apart because LastIndexOf throws on a
        // start index of -1.
        var lineStart = offset == 0 ? 0 : text.LastIndexOf('\n', offset - 1) + 1;

        if (analysis.Markup.Syntax == SourceSyntax.Code)
        {
            // Script doc comments are runs of lines starting with "///"; the caret must sit past the slashes.
            var prefixEnd = SkipBlanks(text, lineStart);
            // CompareOrdinal gives nonzero when fewer than three characters remain, so a short
            // last line is not a doc line.
            if (string.CompareOrdinal(text, prefixEnd, "///", 0, 3) != 0 || offset < prefixEnd + 3)
            {
                return null;
            }
            var commentStart = lineStart;
            while (commentStart > 0)
            {
                // Stepping back two characters skips the newline that ends the previous line. A
                // start index of 1 is handled apart because LastIndexOf throws on a start index of
                // -1.
                var prev = commentStart == 1 ? 0 : text.LastIndexOf('\n', commentStart - 2) + 1;
                if (string.CompareOrdinal(text, SkipBlanks(text, prev), "///", 0, 3) != 0)
                {
                    break;
                }
                commentStart = prev;
            }
            var commentEnd = lineStart;
            while (commentEnd < text.Length && string.CompareOrdinal(text, SkipBlanks(text, commentEnd), "///", 0, 3) == 0)
            {
                var nextLine = text.IndexOf('\n', commentEnd);
                // The end includes the last doc line's newline, or the text end when there is
                // none.
                commentEnd = nextLine < 0 ? text.Length : nextLine + 1;
            }
            return new DocCommentSpot(prefixEnd + 3, commentStart, commentEnd);
        }

        // Pages write doc comments as "<!---", a third dash after the opener and no fourth.
        var opener = text.LastIndexOf("<!--", Math.Max(0, offset - 1), StringComparison.Ordinal);
        // The bounds check comes before reading text[opener + 5]. "<!----" (a fourth dash) is
        // rejected, and the caret must sit past "<!---".
        if (opener < 0 || offset < opener + 5 || opener + 5 >= text.Length ||
            text[opener + 4] != '-' || text[opener + 5] == '-')
        {
            return null;
        }
        // The caret must not sit past the comment's closer.
        var close = text.IndexOf("-->", opener + 4, StringComparison.Ordinal);
        // A caret right at the start of "-->" still counts. An unterminated comment runs to the
        // end of the text.
        if (close >= 0 && close < offset)
        {
            return null;
        }
        // On the opener's line the content starts after "<!---"; on later lines at the line start.
        return new DocCommentSpot(lineStart <= opener ? opener + 5 : lineStart, opener, close < 0 ? text.Length : close + 3);
    }

    private static int SkipBlanks(string text, int i)
    {
        // Only spaces and tabs count as blanks here.
        while (i < text.Length && (text[i] == ' ' || text[i] == '\t'))
        {
            i++;
        }
        return i;
    }

    /// <summary>
    /// The function a doc comment documents: the first element after the comment, when it declares a function;
    /// otherwise <c>null</c>.
    /// </summary>
    private static Symbol? DocumentedFunction(DocumentAnalysis analysis, DocCommentSpot spot)
    {
        // Only the first element after the comment is considered. If it is not a function, the
        // result is null without looking further.
        var element = analysis.Markup.DescendantNodes().OfType<MarkupElement>()
            .Where(e => e.Span.Start >= spot.CommentEnd)
            .OrderBy(e => e.Span.Start).FirstOrDefault();
        return element is null ? null : analysis.Symbols.FirstOrDefault(s => s.Kind == SymbolKind.Function && ReferenceEquals(s.DeclaringElement, element));
    }

    /// <summary>
    /// The tags a doc comment already holds, by their canonical name, and the parameters it already documents
    /// with <c>@param</c>. Tags on the line starting at <paramref name="skipLineStart"/> are not counted.
    /// </summary>
    private static (HashSet<string> Tags, HashSet<string> Params) WrittenTags(string text, DocCommentSpot spot, int skipLineStart)
    {
        var tags = new HashSet<string>(StringComparer.Ordinal);
        var documented = new HashSet<string>(StringComparer.Ordinal);
        // Match indexes are relative to the body, so CommentStart is added back.
        var body = text[spot.CommentStart..spot.CommentEnd];
        var skipLineEnd = text.IndexOf('\n', skipLineStart);
        var lineEnd = skipLineEnd >= 0 ? skipLineEnd : text.Length;
        foreach (Match tag in TagsWritten.Matches(body))
        {
            // The position of the at sign before the tag name.
            var begin = spot.CommentStart + tag.Groups[1].Index - 1;
            // Tags on the caret line are ignored so the tag being typed does not hide itself from
            // the offered list.
            if (begin < skipLineStart || begin >= lineEnd)
            {
                var known = DocComment.FindTag(tag.Groups[1].Value);
                // Aliases fold into their canonical name, and unknown tags are kept as written.
                // Only "param" entries feed the documented set.
                var alias = known is null ? tag.Groups[1].Value : known.AliasOf ?? known.Name;
                tags.Add(alias);
                if (alias == "param" && tag.Groups[2].Success)
                {
                    documented.Add(tag.Groups[2].Value);
                }
            }
        }
        return (tags, documented);
    }

    private static List<CompletionItem>? DocCommentCompletions(DocumentAnalysis analysis, int offset)
    {
        if (DocCommentAt(analysis, offset) is not { } spot)
        {
            return null;
        }
        var text = analysis.Source.Text;
        var items = new List<CompletionItem>();
        var prefix = text[spot.LineContentStart..offset];                   // the caret line so far
        var function = DocumentedFunction(analysis, spot);

        var lineStart = offset == 0 ? 0 : text.LastIndexOf('\n', offset - 1) + 1;
        var (tags, documented) = WrittenTags(text, spot, lineStart);
        // Parameters that no @param describes yet.
        var undocumented = function?.Parameters.Where(p => !documented.Contains(p.Name)).ToList() ?? [];

        var tag = TagTyped.Match(prefix);
        if (tag is { Success: true })
        {
            var replaceSpan = TextSpan.FromBounds(offset - tag.Groups[1].Length, offset);
            var position = 0;
            foreach (var knownTag in DocComment.KnownTags)
            {
                // Position starts at 1 and is padded to two digits. A canonical 5th tag sorts as
                // "005" and an alias 12th as "112". Parameter items use "00" plus their index, so
                // with fewer than ten parameters ("0000" to "0009") they sort ahead of every tag,
                // whose text starts at "001".
                position++;
                var alias = knownTag.AliasOf ?? knownTag.Name;
                var needsDeclaration = alias == "param" || alias == "returns" || alias == "public";
                if (!knownTag.Repeats && tags.Contains(alias))
                {
                    continue;
                }
                // Declaration-bound tags are hidden only when something follows the comment but it
                // is not a function. When nothing follows at all, they are still offered.
                if (needsDeclaration && function is null && DocumentedDeclarationExists(analysis, spot))
                {
                    continue;
                }
                // With every parameter documented there is nothing left for another @param.
                if (alias == "param" && function is not null && undocumented.Count == 0)
                {
                    continue;
                }
                items.Add(new CompletionItem
                {
                    Label = "@" + knownTag.Name, Kind = CompletionKind.Keyword,
                    Detail = knownTag.Takes.Length > 0
                        ? "@" + knownTag.Name + " " + knownTag.Takes
                        : "@" + knownTag.Name,
                    Documentation = knownTag.Description,
                    InsertText = knownTag.Takes.Length > 0 ? knownTag.Name + " " : knownTag.Name,
                    FilterText = knownTag.Name,
                    // Canonical tags before aliases, each in catalog order.
                    SortText = (knownTag.AliasOf is null ? "0" : "1") + position.ToString("D2"),
                    ReplaceSpan = replaceSpan
                });
                // Compares the name, not the alias, so per-parameter items follow only the
                // canonical @param entry.
                if (knownTag.Name == "param")
                {
                    foreach (var parameter in undocumented)
                    {
                        items.Add(new CompletionItem
                        {
                            Label = "@param " + parameter.Name, Kind = CompletionKind.Parameter,
                            Detail = parameter.Label,
                            Documentation = $"Describes the parameter `{parameter.Name}` of {function!.Name}.",
                            InsertText = "param " + parameter.Name + " ",
                            FilterText = "param " + parameter.Name,
                            SortText = "00" + function.Parameters.IndexOf(parameter).ToString("D2"),
                            ReplaceSpan = replaceSpan
                        });
                    }
                }
            }
            return items;
        }

        // A mention names any function visible here.
        var mention = MentionTyped.Match(prefix);
        if (mention is { Success: true })
        {
            var replaceSpan = TextSpan.FromBounds(offset - mention.Groups[1].Length, offset);
            // Keeps the first visible function of each name.
            foreach (var member in analysis.VisibleFunctions(offset).GroupBy(s => s.Name).Select(g => g.First()))
            {
                items.Add(new CompletionItem
                {
                    Label = "@" + member.Name, Kind = CompletionKind.Function, Detail = member.Signature,
                    Documentation = member.Doc?.Summary,
                    InsertText = member.Name, FilterText = member.Name, SortText = member.Name,
                    ReplaceSpan = replaceSpan
                });
            }
            return items;
        }

        if (function is not null)
        {
            var paramName = ParamNameTyped.Match(prefix);
            // After a parameter tag, offer the parameters not yet documented.
            if (paramName is { Success: true } && DocComment.IsParamTag(paramName.Groups[1].Value))
            {
                var replaceSpan = TextSpan.FromBounds(offset - paramName.Groups[2].Length, offset);
                foreach (var parameter in undocumented)
                {
                    items.Add(new CompletionItem
                    {
                        Label = parameter.Name, Kind = CompletionKind.Parameter, Detail = parameter.Label,
                        Documentation = "A parameter of " + function.Name + ".",
                        InsertText = parameter.Name + " ",
                        FilterText = parameter.Name,
                        SortText = function.Parameters.IndexOf(parameter).ToString("D2"),
                        ReplaceSpan = replaceSpan
                    });
                }
            }
        }
        // Once inside a doc comment, the result is an empty list rather than null.
        return items;
    }

    private static bool DocumentedDeclarationExists(DocumentAnalysis analysis, DocCommentSpot spot) =>
        analysis.Markup.DescendantNodes().OfType<MarkupElement>().Any(e => e.Span.Start >= spot.CommentEnd);

    /// <summary>
    /// Hover inside a doc comment, or <c>null</c> to fall through to the ordinary hover: a known tag describes
    /// itself, and the name after a parameter tag shows the documented function's parameter.
    /// </summary>
    private static HoverResult? DocCommentHover(DocumentAnalysis analysis, int offset, DocCommentSpot spot)
    {
        var text = analysis.Source.Text;
        var skipLineEnd = text.IndexOf('\n', spot.LineContentStart);
        var line = text.Substring(spot.LineContentStart, (skipLineEnd < 0 ? text.Length : skipLineEnd) - spot.LineContentStart);
        // Only a tag at the start of the caret line is considered. Group 4 is an optional "$" and
        // group 5 the name after it.
        var match = System.Text.RegularExpressions.Regex.Match(line, @"^(\s*)@([A-Za-z]+)(?:([ \t]+)(\$?)([\w-]+))?", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!match.Success || DocComment.FindTag(match.Groups[2].Value) is not { } tag)
        {
            return null;
        }

        var tagStart = spot.LineContentStart + match.Groups[1].Length;
        var tagSpan = TextSpan.FromBounds(tagStart, tagStart + 1 + tag.Name.Length);
        // The end is inclusive, so a caret right after the tag name still hovers it.
        if (offset >= tagSpan.Start && offset <= tagSpan.End)
        {
            var alias = tag.AliasOf is null ? string.Empty : "\n\nThe same as `@" + tag.AliasOf + "`.";
            return new HoverResult($"**@{tag.Name}**{(tag.Takes.Length > 0 ? " `" + tag.Takes + "`" : string.Empty)}\n\n{tag.Description}{alias}", tagSpan);
        }

        if (DocComment.IsParamTag(tag.Name) && match.Groups[5].Success)
        {
            var nameStart = spot.LineContentStart + match.Groups[5].Index;
            // The span includes the "$" before the name, but the lookup below uses the bare name,
            // compared ordinally.
            var nameSpan = TextSpan.FromBounds(nameStart - match.Groups[4].Length, nameStart + match.Groups[5].Length);
            if (offset >= nameSpan.Start && offset <= nameSpan.End)
            {
                if (DocumentedFunction(analysis, spot) is { } function)
                {
                    var parameter = function.Parameters.FirstOrDefault(p => p.Name == match.Groups[5].Value);
                    return parameter is null
                        ? new HoverResult(function.Name + " has no parameter called `" + match.Groups[5].Value + "`.", nameSpan)
                        : new HoverResult($"**{parameter.Label}**\n\nA parameter of {function.Name}.", nameSpan);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The documentation target at <c>offset</c>, or <c>null</c>: the documentation search the hover records while
    /// resolving the member, paired with the hovered span.
    /// </summary>
    public DocsTarget? GetDocsTarget(DocumentAnalysis analysis, int offset)
    {
        // docsSearch is set as a side effect of GetHover. Clearing it before keeps an earlier
        // hover's value from being read as this one's, and clearing it after leaves none behind.
        docsSearch = null;
        var info = GetHover(analysis, offset);
        var search = docsSearch;
        docsSearch = null;
        if (info is null || string.IsNullOrEmpty(search))
        {
            return null;
        }
        return new DocsTarget(search, info.Span);
    }

    /// <summary>
    /// Every documentation target across the document: each word naming a built-in that resolves to
    /// documentation, once per span. Words after <c>$</c> or <c>.</c> are skipped unless written after <c>-&gt;</c>.
    /// </summary>
    public IReadOnlyList<DocsTarget> GetDocsTargets(DocumentAnalysis analysis)
    {
        var known = BuiltInNames();
        var text = analysis.Source.Text;
        var targets = new List<DocsTarget>();
        var considered = new HashSet<TextSpan>();
        foreach (Match match in Word.Matches(text))
        {
            // Strips a leading "->" or any leading '@' before looking up the name.
            var value = match.Value.StartsWith("->", StringComparison.Ordinal) ? match.Value[2..] : match.Value.TrimStart('@');
            if (!known.Contains(value))
            {
                continue;
            }
            // Not a variable or a member access.
            if (match.Index > 0)
            {
                var before = text[match.Index - 1];
                if ((before == '$' || before == '.') && !match.Value.StartsWith("->", StringComparison.Ordinal))
                {
                    continue;
                }
            }
            // The name's own start. "@foo" at index 10 gives 10 + 4 - 3 = 11, and the probe goes
            // one character further in.
            var start = match.Index + match.Length - value.Length;
            var target = GetDocsTarget(analysis, start + 1);
            // Different matches can resolve to the same hover span, so each span is kept once.
            if (target is not null && considered.Add(target.Span))
            {
                targets.Add(target);
            }
        }
        return targets;
    }

    /// <summary>
    /// Every built-in name: catalog commands, methods and elements, statements and header words, declarable
    /// types, native types and built-in error types. Computed once.
    /// </summary>
    private HashSet<string> BuiltInNames()
    {
        // Built once and cached in builtInNames. Names compare ordinally, so case matters.
        if (builtInNames is not null)
        {
            return builtInNames;
        }
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var command in Catalog.Commands)
        {
            names.Add(command.Name);
        }
        foreach (var method in Catalog.Methods)
        {
            names.Add(method.Name);
        }
        foreach (var element in Catalog.Elements)
        {
            names.Add(element.Name);
        }
        foreach (var statement in Lexicon.Statements)
        {
            names.Add(statement.Word);
        }
        foreach (var word in Lexicon.HeaderWords.Keys)
        {
            names.Add(word);
        }
        foreach (var type in Values.DeclarableTypes)
        {
            names.Add(type);
        }
        foreach (var native in NativeTypes.All)
        {
            names.Add(native.Name);
        }
        foreach (var error in ErrorTypes.BuiltIn.Values)
        {
            names.Add(error.Name);
        }
        return builtInNames = names;
    }

    /// <summary>
    /// Whether <paramref name="type"/> restricts its values to a finite set of choices.
    /// </summary>
    private static bool IsFiniteRefinement(DocumentAnalysis analysis, string type) => FiniteValueChoices(analysis, type) is not null;

    /// <summary>
    /// Whether a type is textual: its base type, resolved through the root scope, is anything but
    /// <c>number</c>, <c>int</c>, <c>float</c>, <c>bool</c> or <c>port</c>.
    /// </summary>
    private static bool IsTextualChoice(DocumentAnalysis analysis, string type)
    {
        var unit = SplitType(type).Item1;
        // A type the root scope cannot resolve is checked by its own name, so an unknown type
        // counts as textual.
        var resolved = analysis.RootScope.Lookup(unit, int.MaxValue, false)?.Shape.Instance?.Type ?? unit;
        return resolved is not ("number" or "int" or "float" or "bool" or "port");
    }

    /// <summary>
    /// Whether <paramref name="index"/> lies inside the text of a string literal in <paramref name="region"/>,
    /// rather than in an expression interpolated into a double-quoted string.
    /// </summary>
    private static bool InQuotedText(ExpressionRegion region, int index)
    {
        var document = region.Source.Value;
        var block = region.CodeSpans.FirstOrDefault(s => s.Contains(index));
        // A position at the block's start precedes any opening quote.
        if (index <= block.Start)
        {
            return false;
        }
        var lexer = new Lexer(document, block.Start, block.End);
        var token = lexer.Next();
        while (token.Kind != TokenKind.EndOfInput && token.Span.Start < index)
        {
            // An unterminated string also counts at its very end.
            if (token.Kind is TokenKind.String && index <= token.Span.End && (index != token.Span.End || token.Error is not null))
            {
                // Single-quoted strings are all text. Double-quoted ones are parsed as templates
                // without their closing quote when terminated, and a position inside an
                // interpolated expression is not text. A failed parse (null) counts as text.
                return document[token.Span.Start] != '"' || TemplateParser.ParseQuoted(document, token.Span.Start + 1, token.Span.End - (token.Error is null ? 1 : 0))?.Expressions.Any(part => part.Span.Contains(index)) != true;
            }
            token = lexer.Next();
        }
        return false;
    }

    /// <summary>
    /// The string literal the caret sits in on a top-level script line, or <c>null</c>.
    /// </summary>
    private static Token? QuotedValueAt(DocumentAnalysis analysis, int offset)
    {
        if (offset == 0 || analysis.Markup.Syntax != SourceSyntax.Code || !ReferenceEquals(analysis.MarkupAt(offset), analysis.Markup))
        {
            return null;
        }
        var text = analysis.Source.Text;
        var lineStart = text.LastIndexOf('\n', offset - 1) + 1;
        // Quick exit without lexing when no quote appears on the line before the caret.
        if (text.AsSpan(lineStart, offset - lineStart).IndexOfAny('\'', '"') < 0)
        {
            return null;
        }
        // Looks at the character before the caret, so a caret at an element's end still finds it.
        // Without an element, lexing runs from the line start to the end of the text.
        var element = analysis.Markup.FindElementAt(offset - 1);
        var start = element is null ? lineStart : element.Span.Start;
        var end = element is null ? text.Length : element.Span.End;
        var lexer = new Lexer(text, start, end);
        for (var token = lexer.Next(); token.Kind != TokenKind.EndOfInput && token.Span.Start < offset; token = lexer.Next())
        {
            // An unterminated string also counts at its very end.
            if (token.Kind == TokenKind.String && (offset < token.Span.End || token.Error is not null && offset == token.Span.End))
            {
                return token;
            }
        }
        return null;
    }

    /// <summary>
    /// The value slot that starts at <paramref name="start"/>: first from the text around it, otherwise from the
    /// type the analysis expects there.
    /// </summary>
    private ExpectedValueSlot? ExpectedSlotAt(DocumentAnalysis analysis, int start)
    {
        if (ExpectedSlotFromText(analysis, start) is { } textual)
        {
            return textual;
        }
        var result = analysis.ExpectedTypeAt(start);
        // A type-based slot is used only when its span starts exactly at start.
        if (result is null || result.Span.Start != start)
        {
            return null;
        }
        return new ExpectedValueSlot(result.Type, false, true, false, result.Shape, result.Values);
    }
}

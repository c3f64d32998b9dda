using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Pages;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

public sealed partial class LanguageService
{
    /// <summary>
    /// The checks run in a fixed order and the first one that answers wins. A null result passes to
    /// the next check, while an empty list stops the search with no items, so reordering them
    /// changes which context owns the caret.
    /// </summary>
    private List<CompletionItem> GetCompletionsAt(DocumentAnalysis analysis, int offset)
    {
        var cursor = Locate(analysis, offset);
        var text = analysis.Source.Text;
        // LastIndexOf with a start index of -1 would throw, hence the guard at offset 0; with no
        // newline before the caret it returns -1, and +1 makes the line start 0.
        var lineStart = offset == 0 ? 0 : text.LastIndexOf('\n', offset - 1) + 1;
        // `fn show(): Int` — the caret is waiting for a RETURN TYPE, which is a type, never an expression.
        if (analysis.Markup.Syntax == SourceSyntax.Code)
        {
            // The match is limited to the current line, from its start up to the caret.
            var returnType = ReturnTypeBeforeCaret.Match(text, lineStart, offset - lineStart);
            if (returnType.Success)
            {
                // The span is widened over the rest of the word after the caret, so picking a type
                // replaces the whole name and not just the part already typed.
                var end = offset;
                while (end < text.Length && Lexer.IsIdentChar(text[end])) end++;
                return TypeCompletions(analysis, TextSpan.FromBounds(returnType.Groups[1].Index, end));
            }
        }
        var inArm = MatchArmCompletions(analysis, offset);
        // This check passes on an empty list as well as null.
        if (inArm is { Count: > 0 }) return inArm;
        var render = RenderSurfaceCompletions(analysis, offset);
        if (render is not null) return render;
        var tableColumn = TableColumnCompletions(analysis, cursor);
        if (tableColumn is not null) return tableColumn;
        var routeParam = RoutePathParameterCompletions(analysis, cursor);
        if (routeParam is not null) return routeParam;
        var tableName = TableNameCompletions(analysis, cursor);
        if (tableName is not null) return tableName;
        var enumColumns = EnumColumnValueCompletions(analysis, cursor);
        if (enumColumns is not null) return enumColumns;
        var fenceTag = FenceTagCompletions(analysis, offset);
        if (fenceTag is not null) return fenceTag;
        // In a `/** .. */` doc comment only the doc tags apply.
        var docTag = DocCommentCompletions(analysis, offset);
        if (docTag is not null) return docTag;
        // Inside any other comment there is nothing to offer.
        if (InComment(text, offset)) return [];
        var dateFormat = DateFormatCompletions(analysis, offset);
        if (dateFormat is not null) return dateFormat;
        // Inside a code region, database tables and route names come first.
        if (cursor.InCode && cursor.Region is not null)
        {
            var itemAt = DbTableCompletions(analysis, cursor.Region, cursor.LocalIndex);
            if (itemAt is not null) return itemAt;
        }
        if (cursor.InCode && cursor.Region is not null)
        {
            var route = RouteNameCompletions(analysis, cursor.Region, cursor.LocalIndex);
            if (route is not null) return route;
        }
        // Inside quotes the method always ends here, falling back to an empty list, so the markup
        // and expression checks below never run.
        if (cursor.InCode && cursor.Region is not null && InQuotedText(cursor.Region, cursor.LocalIndex))
            return ExpectedValueCompletions(analysis, offset)
                ?? QuotedOptionCompletions(analysis, cursor) ?? [];
        // A dotted bare value is string content: nothing is offered there, exactly as inside quotes.
        if (analysis.BareQuotedReferences.Any(bare => offset > bare.Start && offset <= bare.End + 1
            && analysis.Source.Text.AsSpan(bare.Start, Math.Min(offset, analysis.Source.Text.Length) - bare.Start).Contains('.')))
            return [];
        var aliasMember = AliasMemberCompletions(analysis, offset);
        if (aliasMember is not null) return aliasMember;
        var sigil = SigilCompletions(analysis, offset);
        if (sigil is not null) return sigil;
        var mask = MaskArgumentCompletions(analysis, offset);
        if (mask is not null) return mask;
        var namedKinds = NamedOnlyArgumentCompletions(analysis, offset);
        if (namedKinds is not null) return namedKinds;
        var expectedValue = ExpectedValueCompletions(analysis, offset);
        if (expectedValue is not null) return expectedValue;

        var start = WordStart(text, offset);
        // `x as Int`: the word after a cast names a TYPE, never a value; the cast keyword may be spaced
        var before = start;
        while (before > 0 && text[before - 1] is '\t' or ' ') before--;
        if (before < start && before >= 2 && text.AsSpan(before - 2, 2).SequenceEqual("as"))
        {
            // The text check alone would also accept a word ending in `as`, so the parsed casts
            // confirm it: a cast counts only if its operator, mapped back to the source, ends
            // exactly where the whitespace before the word begins.
            var runAs = analysis.Regions.Any(r => r.Nodes.SelectMany(n => n.DescendantsAndSelf()).OfType<CastNode>()
                .Any(c => r.Source.ToSource(c.OperatorSpan.End) == before));
            if (runAs)
                return TypeCompletions(analysis, TextSpan.FromBounds(start, offset));
        }
        if (analysis.Kind == DocumentKind.Markdown && analysis.Markup.FrontMatter is { } frontMatter
            && offset <= frontMatter.Span.End && offset > 3)
            return FrontMatterCompletions(analysis, offset);

        var context = ContextCompletions(analysis, cursor);
        if (context is not null) return context;

        if (cursor.InEndTagName)
            return [new CompletionItem { Label = cursor.TagElement!.Name, Kind = CompletionKind.Element,
                ReplaceSpan = cursor.TagElement.EndNameSpan!.Value }];
        // A snippet is offered only for a bare, still-open tag, so it never adds attributes or a
        // body next to ones already written.
        if (cursor.InElementName)
            return ElementCompletions(analysis, cursor.TagElement!.Parent, cursor.TagElement.NameSpan,
                PreviousSibling(cursor.TagElement),
                snippets: cursor.TagElement.Attributes.Count == 0 && !cursor.TagElement.StartTagClosed);
        // If no values are found, the start-tag branch is skipped and the search goes on to the
        // bracket checks below.
        if (cursor.InAttributeValue)
        {
            var values = AttributeValueCompletions(analysis, cursor);
            if (values is not null) return values;
        }
        else if (cursor.InStartTag)
            return AttributeCompletions(analysis, cursor.TagElement!, offset);

        // The previous element is looked for before the `<` itself, so the bracket does not count
        // as content between the two.
        if (offset > 0 && text[offset - 1] == '<')
        {
            var cutParent = analysis.MarkupAt(offset).FindElementAt(offset);
            return ElementCompletions(analysis, cutParent, new TextSpan(offset, 0),
                PreviousElementBefore(text, cutParent, offset - 1), snippets: true);
        }
        // `</` closes the element it stands in
        if (offset > 1 && text[offset - 1] == '/' && text[offset - 2] == '<')
        {
            // With no enclosing element there is nothing to close, and the result is an empty
            // list. Otherwise the `>` is inserted with the name.
            if (analysis.MarkupAt(offset - 2).FindElementAt(offset - 2) is MarkupElement eAt)
                return [new CompletionItem { Label = eAt.Name, Kind = CompletionKind.Element,
                    InsertText = eAt.Name + ">",
                    ReplaceSpan = new TextSpan(offset, 0) }];
            return [];
        }
        if (cursor.Region is not null)
            return ExpressionCompletions(analysis, cursor.Region, cursor.LocalIndex, cursor.InCode);
        // Only in markup content: `$` names a variable, `@` a command.
        if (start > 0 && (text[start - 1] == '$' || text[start - 1] == '@')
            && analysis.MarkupAt(offset).Kind == DocumentKind.Page)
            return text[start - 1] == '$'
                ? VariableCompletions(analysis, offset, TextSpan.FromBounds(start, offset))
                : CommandCompletions(analysis, TextSpan.FromBounds(start, offset));
        return [];
    }

    // Previous sibling element, looking past inter-tag whitespace
    private static MarkupElement? PreviousSibling(MarkupElement e)
    {
        var siblings = e.Parent?.Children;
        if (siblings is null) return null;
        // If the element is not in its parent's list, IndexOf gives -1 and the loop does not run.
        // Nodes that are neither elements nor text, such as comments, are stepped over.
        for (var i = siblings.IndexOf(e) - 1; i >= 0; i--)
        {
            if (siblings[i] is MarkupElement prev) return prev;
            if (siblings[i] is MarkupText { IsWhitespace: false }) return null;
        }
        return null;
    }

    // The last element child of `parent` that ends before the caret, as long as only whitespace or
    // `<!-- -->` comments lie between it and the caret.
    private static MarkupElement? PreviousElementBefore(string text, MarkupElement? parent, int offset)
    {
        var prev = parent?.Children.OfType<MarkupElement>().LastOrDefault(el => el.Span.End <= offset);
        if (prev is null) return null;
        // The pattern is lazy and single-line, so each comment is removed on its own even across
        // lines. An unclosed `<!--` stays in the gap and makes it non-blank.
        var gap = System.Text.RegularExpressions.Regex.Replace(
            text[prev.Span.End..offset], @"<!--.*?-->", string.Empty,
            System.Text.RegularExpressions.RegexOptions.Singleline);
        return string.IsNullOrWhiteSpace(gap) ? prev : null;
    }

    /// <summary>
    /// If no identifier character precedes the caret, this returns the offset itself, which gives
    /// an empty word.
    /// </summary>
    private static int WordStart(string text, int offset)
    {
        var i = offset;
        while (i > 0 && Lexer.IsIdentChar(text[i - 1])) i--;
        return i;
    }

    private List<CompletionItem> ElementCompletions(DocumentAnalysis analysis, MarkupElement? parent,
        TextSpan replace, MarkupElement? previous, bool snippets, string openBracket = "")
    {
        var items = new List<CompletionItem>();
        // The document's own markup takes one element context, everything else the other
        var inMarkup = analysis.Kind == DocumentKind.Page && analysis.MarkupAt(replace.Start) == analysis.Markup;
        var context = inMarkup ? ElementContext.Page : ElementContext.Script;
        foreach (var el in Catalog.Elements)
        {
            if ((el.Context & context) == 0 || el.Planned) continue;
            // Outside the document's own markup the HTML element of the same name wins
            if (context == ElementContext.Script && el.HtmlWins) continue;
            // Elements of a package that is not imported are not offered
            if (context == ElementContext.Page && NeedsImport(analysis, el.Package)) continue;
            // Content model, required parents and required previous siblings
            if (!FitsHere(el, parent, previous)) continue;
            // A component named like a surface that the real element owns is left out
            if (OtherSurface(el, parent)) continue;
            items.Add(new CompletionItem
            {
                Label = el.Name,
                Kind = CompletionKind.Element,
                Detail = el.Deprecated is not null ? "KScript element (deprecated)" : "KScript element",
                Documentation = ElementMarkdown(el, analysis.Markup.Syntax == SourceSyntax.Code),
                Deprecated = el.Deprecated is not null,
                InsertText = snippets ? openBracket + ElementSnippet(el) : null,
                IsSnippet = snippets,
                ReplaceSpan = replace,
                // With the bracket in the insert text, filtering still goes by the name alone
                FilterText = openBracket.Length > 0 ? el.Name : null,
                SortText = (el.Deprecated is not null ? "9" : "0") + el.Name
            });
        }
        // Components found beside the document, with their required props (or all props) as a snippet
        if (context == ElementContext.Script && analysis.Path is not null)
        {
            var folder = ComponentFiles.Folder(analysis.Path, Files);
            if (folder is not null)
                foreach (var file in ComponentFiles.List(folder, Files))
                {
                    var tag = ComponentScript.Tag(file);
                    var props = ComponentProps(file);
                    var n = 1;
                    var contracts = TemplateContracts.Read(Files, file).ToList();
                    // Tab stops are numbered in order from 1, e.g. required `title` and `id` give
                    // ` title="$1" id="$2"`. When contracts exist but none are required, the text
                    // is empty and the snippet becomes `tag $1/>`.
                    var attrs = string.Concat(
                        (contracts.Count > 0
                            ? contracts.Where(p => p.Required).Select(p => p.Name) : props)
                        .Select(p => $" {p}=\"${n++}\""));
                    items.Add(new CompletionItem
                    {
                        Label = tag,
                        Kind = CompletionKind.Element,
                        Detail = $"Component ({Path.GetFileName(file)})",
                        Documentation = props.Count > 0 ? "Props: " + string.Join(", ", props) : null,
                        InsertText = snippets ? attrs.Length > 0 ? tag + attrs + " />" : tag + " $1/>" : null,
                        IsSnippet = snippets,
                        ReplaceSpan = replace,
                        SortText = "0" + tag
                    });
                }
        }
        return items;
    }

    // Whether an element may stand here: the content model of its steps holder, the parents it must
    // be inside, the siblings it must follow, and a loop around `break`/`continue`
    private bool FitsHere(ElementInfo e, MarkupElement? parent, MarkupElement? previous)
    {
        if (!ContentRules.Fits(StepsHolder(parent), e)) return false;
        // Directly inside `match` only elements that must be inside a `match` fit
        if (parent?.Name == "match" && (e.MustBeInside is null || !e.MustBeInside.Contains("match"))) return false;
        if (e.MustBeInside is { Count: > 0 })
        {
            // Elements meant for a `fn` (other than `catch`) or for any ancestor may stand deeper;
            // the rest must sit directly in their parent
            var inside = (e.Name == "catch" || !e.MustBeInside.Contains("fn")) && !e.InsideAnyAncestor
                ? parent is not null && e.MustBeInside.Contains(parent.Name)
                : parent is not null && (e.MustBeInside.Contains(ElementInfo.BareName(parent.Name))
                    || parent.Ancestors().Any(a => e.MustBeInside.Contains(ElementInfo.BareName(a.Name))));
            // `<return>` also runs inside a pipe
            if (!inside && !(e.Name == "return" && parent is not null
                    && new[] { parent }.Concat(parent.Ancestors()).Any(a => a.Name == "pipe")))
                return false;
        }
        // The previous element's name must match one of the listed names exactly. A missing
        // previous element never fits.
        if (e.MustFollow is { Count: > 0 } && (previous is null || !e.MustFollow.Contains(previous.Name))) return false;
        // A function body is not a loop level, so the search stops at `fn`
        if (e.Name is "break" or "continue")
        {
            // The first loop ancestor allows the element. Reaching `fn` or the root without
            // finding one rejects it.
            for (var p = parent; p is not null && p.Name != "fn"; p = p.Parent)
                if (Catalog.GetElement(p.Name) is { IsLoop: true }) return true;
            return false;
        }
        return true;
    }

    // Whether the caret is past the name of an element in the document's own markup that its steps
    // holder does not allow.
    private bool InCodeBesideSteps(DocumentAnalysis analysis, int offset)
    {
        if (analysis.Kind != DocumentKind.Script || analysis.MarkupAt(offset) != analysis.Markup) return false;
        // The innermost element around the caret is taken as the one with the shortest span. A
        // caret at the element's very start does not count.
        var at = analysis.Markup.DescendantElements()
            .Where(x => x.Span.Start < offset && offset <= x.Span.End)
            .OrderBy(x => x.Span.Length).FirstOrDefault();
        return at is not null && offset > at.NameSpan.End
            && StepsHolder(at.Parent) is { } holder
            && !ContentRules.Fits(holder, Catalog.GetElement(ElementInfo.BareName(at.Name)));
    }

    private ElementInfo? StepsHolder(MarkupElement? parent) =>
        ContentRules.StepsHolder(parent, name => Catalog.GetElement(name));

    // At a fence's opening line every language tag is a candidate: nothing else is legal after the three
    // backticks. Tags only play in the code syntax.
    private static List<CompletionItem>? FenceTagCompletions(DocumentAnalysis analysis, int offset)
    {
        if (analysis.Markup.Syntax != KScript.Syntax.Markup.SourceSyntax.Code) return null;
        var text = analysis.Source.Text;
        var start = offset;
        // The tag may hold letters, digits and `# + - . _`, and exactly three backticks must come
        // directly before it.
        while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] is '#' or '+' or '-' or '.' or '_'))
            start--;
        if (start < 3 || string.CompareOrdinal(text, start - 3, "```", 0, 3) != 0) return null;
        var replace = TextSpan.FromBounds(start, offset);
        // SortText keeps the catalog order as long as the index stays two digits.
        return StringBlock.Languages.Select((language, i) => new CompletionItem
        {
            Label = language,
            Kind = CompletionKind.Keyword,
            Detail = language is "text" or "string" ? "plain text" : "language",
            Documentation = language is "text" or "string"
                ? "Plain text, with no highlighting." : $"Highlights the block as {language}. It changes nothing at run time.",
            ReplaceSpan = replace,
            SortText = i.ToString("D2")
        }).ToList();
    }

    private static bool InCodeComment(DocumentAnalysis analysis, int offset)
    {
        if (analysis.Markup.Syntax != KScript.Syntax.Markup.SourceSyntax.Code) return false;
        var text = analysis.Source.Text;
        foreach (var c in analysis.Markup.DescendantNodes().OfType<KScript.Syntax.Markup.MarkupComment>())
            if (offset >= c.Span.Start + 2 && offset <= c.Span.End
                && !(offset == c.Span.End && c.IsBlock && text.AsSpan(c.Span.End - 2, 2).SequenceEqual("*/"))) return true;
        return false;
    }

    private static bool InComment(string text, int offset)
    {
        // The search starts at offset-1, so an opener that begins at the caret is not found, and a
        // caret inside the four opener characters is outside. An unclosed comment, or a caret at
        // or before the `-->`, counts as inside.
        var openAt = text.LastIndexOf("<!--", Math.Max(0, offset - 1), StringComparison.Ordinal);
        if (openAt < 0 || offset < openAt + 4) return false;
        var closeAt = text.IndexOf("-->", openAt + 4, StringComparison.Ordinal);
        return closeAt < 0 || closeAt >= offset;
    }

    // The file of the component that a tag names, looked up in the components folder of the document.
    internal string? ComponentFile(string documentPath, string tag)
    {
        // Empty arguments, or a tag that cannot name a component, give null without touching the
        // file system.
        if (string.IsNullOrEmpty(documentPath) || string.IsNullOrEmpty(tag) || !PageElementNames.CanBeComponent(tag)) return null;
        var folder = ComponentFiles.Folder(documentPath, Files);
        return folder is null ? null : TemplateContracts.ComponentFile(Files, folder, tag);
    }

    internal List<string> ComponentProps(string componentFile)
    {
        var fileText = Files.ReadText(componentFile);
        // An unreadable file gives no props.
        if (fileText is null) return [];
        // Declared parameters, plus the inputs the analysis finds when the component is not a script
        var fromParameters = TemplateContracts.Read(Files, componentFile).Select(p => p.Name);
        // Declared parameters come first, so Distinct keeps their spelling over a differently
        // cased input of the same name.
        if (!ScriptFiles.IsScript(componentFile)) return [.. fromParameters.Concat(Analyze(fileText, componentFile).Inputs.Keys).Distinct(StringComparer.OrdinalIgnoreCase)];
        return [.. fromParameters];
    }

    // The snippet an element completes to: its required attributes (and `value` on `let`/`set`) as
    // tab stops, self-closing or with a body according to its content kind
    internal static string ElementSnippet(ElementInfo e)
    {
        var n = 1;
        var attrs = string.Concat(e.Attributes
            .Where(a => a.Required || (e.Name == "let" && a.Name == "value") || (e.Name == "set" && a.Name == "value"))
            .Select(a => $" {a.Name}=\"${n++}\""));
        // An element with a shorthand condition takes the bare condition in place of its one attribute
        var shorthand = ShorthandCondition.AttributeFor(e.Name);
        // The bare form is used only when the shorthand attribute is the snippet's sole attribute.
        if (shorthand is not null && attrs == " " + shorthand + "=\"$1\"") attrs = " $1";
        switch (e.Content)
        {
            case ContentKind.Empty:
                return e.Name + attrs + " />";
            case ContentKind.Expression:
                // It self-closes only when the attribute text contains `value`. Otherwise it falls
                // through to the one-line open/close form below.
                if (attrs.Contains("value")) return e.Name + attrs + " />";
                break;
            case ContentKind.Markup:
            case ContentKind.Statements:
                // Element and step bodies go on their own indented line, with $0 as the final
                // caret position.
                return $"{e.Name}{attrs}>\n\t$0\n</{e.Name}>";
        }
        return $"{e.Name}{attrs}>$0</{e.Name}>";
    }
}

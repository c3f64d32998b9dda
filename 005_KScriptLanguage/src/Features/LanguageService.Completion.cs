using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Grammar;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace KScript.Language.Features;

public sealed partial class LanguageService
{
    /// <summary>Components this script can draw here; their `render` surfaces decide where each may
    /// be drawn.</summary>
    private List<CompletionItem> ComponentStatementItems(DocumentAnalysis analysis, MarkupElement? parent, int offset, TextSpan replace)
    {
        var items = new List<CompletionItem>();
        // Inside a `render`, only components that render for its surface fit.
        var surface = ComponentScript.SurfaceAt(parent, ElementPackageOf);
        foreach (var (name, declaration) in ScriptComponents(analysis, offset))
        {
            // Skips any component whose declaration is the parent or encloses it, so a component
            // is never offered inside its own declaration at any depth.
            if (parent is not null && parent.Ancestors().Prepend(parent).Contains(declaration))
                continue;                                           // a component cannot draw itself
            var renders = ComponentScript.RenderSurfaces(declaration, ElementPackageOf).ToList();
            // With no surface (outside a `render`), every component fits. With one, a component
            // that declares no render surfaces is left out too.
            if (surface is not null && !renders.Contains(surface))
                continue;

            var inputs = TemplateContracts.Inputs(declaration).ToList();
            var n = 1;
            // Tab stops are numbered 1, 2, … in input order; $0 is left for the body. n is bumped
            // in the last Select, so inputs skipped by the filters use no number: inputs a, b and
            // an optional c give "a: ${1:a}, b: ${2:b}". string.Join enumerates once, so the
            // numbering runs once.
            var arguments = string.Join(", ", TypeBody.Inputs(declaration)
                .Where(f => f.GetAttribute("default") is null && f.GetAttribute("optional") is null)
                .Select(f => f.GetAttributeValue("name")?.Trim())
                .Where(static name => !string.IsNullOrEmpty(name) && !name.EndsWith('?')) // optional: write later
                .Select(name => $"{name}: ${{{n++}:{name}}}"));

            // A component whose render holds a slot takes a body as its content.
            var holdsMarkup = declaration.ChildElements
                .Where(ComponentScript.IsRender)
                .Any(HoldsSlot);

            items.Add(new CompletionItem
            {
                Label = name,
                Kind = CompletionKind.Element,
                Detail = "component",
                Documentation = $"Draws the component {name}." +
                    (inputs.Count > 0 ? $" Inputs: {string.Join(", ", inputs.Select(i => i.Name + (i.Required ? "" : "?")))}." : "") +
                    (renders.Count > 0 ? $" Renders for {string.Join(", ", renders)}." : ""),
                InsertText = $"{name}({arguments}){(holdsMarkup ? " {\n\t$0\n}" : "")}",
                IsSnippet = true,
                ReplaceSpan = replace,
                SortText = "0" + name
            });
        }
        return items;
    }

    private static bool HoldsSlot(MarkupElement e) =>
        e.ChildElements.Any(c => c.Name == "slot" || HoldsSlot(c));

    /// <summary>Offers a component's inputs between `(` and `)` of its usage.</summary>
    private List<CompletionItem>? ComponentInputCompletions(DocumentAnalysis analysis, MarkupElement e, int start, int offset)
    {
        // Catalog elements and names not starting upper-case are not script components. The length
        // test comes before indexing Name[0].
        if (Catalog.GetElement(e.Name) is not null || e.Name.Length == 0 || !char.IsUpper(e.Name[0]))
            return null;
        // With no match, FirstOrDefault gives the default tuple, whose Declaration is null.
        var declaration = ScriptComponents(analysis, offset).FirstOrDefault(c => c.Name == e.Name).Declaration;
        if (declaration is null) return null;

        var completions = new List<CompletionItem>();
        // `id` is always offered, as an optional input.
        foreach (var (name, required) in TemplateContracts.Inputs(declaration).Append(("id", false)))
        {
            // Written names match inputs with `-` read as `_`. The attribute whose name starts at
            // the cursor's word is not counted, so the input being typed stays offered.
            if (e.Attributes.Any(a => a.Name.Replace('-', '_') == name && a.NameSpan.Start != start)) continue;
            completions.Add(new CompletionItem
            {
                Label = name,
                Kind = CompletionKind.Attribute,
                Detail = name == "id" ? "keeps the component's state with its item" : (required ? "required input" : "input"),
                InsertText = $"{name}: $1",
                IsSnippet = true,
                ReplaceSpan = TextSpan.FromBounds(start, offset),
                SortText = (required ? "0" : name == "id" ? "2" : "1") + name
            });
        }
        return completions;
    }

    /// <summary>An element belongs to a render surface other than the one declared around it.</summary>
    private bool OtherSurface(ElementInfo e, MarkupElement parent)
    {
        var surface = ComponentScript.SurfaceOfElement(e.Package);
        if (surface is null) return false;
        var declared = ComponentScript.SurfaceAround(parent, ElementPackageOf, out _);
        return declared is not null && declared != surface;
    }

    private List<CompletionItem>? RenderSurfaceCompletions(DocumentAnalysis analysis, int offset)
    {
        if (analysis.Markup.Syntax != SourceSyntax.Code) return null;
        var text = analysis.Source.Text;
        // LastIndexOf gives -1 when there is no earlier newline, so lineStart is 0 on the first
        // line.
        var lineStart = offset == 0 ? 0 : text.LastIndexOf('\n', offset - 1) + 1;
        // Matches only between the line start and the cursor.
        var m = RenderSurfaceBefore.Match(text, lineStart, offset - lineStart);
        if (!m.Success) return null;
        var body = analysis.Markup.FindElementAt(m.Index);
        // Inside a `fn`, the component type is its parent.
        if (!ComponentScript.IsComponentType(body?.Name == "fn" ? body.Parent : body)) return null;
        // Replaces from the start of the partly typed surface word to the cursor.
        var replace = TextSpan.FromBounds(m.Groups[1].Index, offset);
        string[] surfaces = ["window", "terminal", "document"];
        // The index as SortText keeps the listed order.
        return surfaces.Select((surface, i) => new CompletionItem
        {
            Label = surface,
            Kind = CompletionKind.Value,
            Detail = "surface",
            Documentation = $"This render draws the component in {ComponentScript.SurfacePhrase(surface)}.",
            ReplaceSpan = replace,
            SortText = i.ToString()
        }).ToList();
    }

    /// <summary>The snippet a code statement expands to.</summary>
    private static string? CodeStatementSnippet(string name) =>
        Lexicon.Statement(name)?.Snippet;

    private List<CompletionItem>? ContextCompletions(DocumentAnalysis analysis, Cursor cursor)
    {
        // Inside a nested language block the file's own markup completions do not apply.
        if (analysis.Kind != DocumentKind.Script || analysis.MarkupAt(cursor.Offset) != analysis.Markup) return null;
        var text = analysis.Source.Text;
        var offset = cursor.Offset;
        var isCmp = analysis.Markup.Syntax == SourceSyntax.Code;
        // In a .cmp file, a type body offers its own members first.
        if (isCmp)
        {
            var typeBody = TypeBodyCompletions(analysis, offset);
            if (typeBody is not null) return typeBody;
        }

        // An import's package attribute offers the known packages.
        if (cursor.InAttributeValue && cursor.TagElement.Name == "import" && cursor.Attribute.Name == "package")
            return PackageCompletions(analysis, cursor.Attribute.Value.SourceSpan);

        // The import list after `import { ...`: whatever the package offers, minus what is written.
        if (cursor.InAttributeValue && cursor.TagElement.Name == "import" && cursor.Attribute.Name == "names")
        {
            // Clamped at 0 so a cursor before the value's start yields an empty prefix. Split on
            // commas, the prefix gives the names already listed, including the partial one.
            var written = cursor.Attribute.Value.Value.Substring(0, Math.Max(0, cursor.Attribute.Value.FromSource(offset)));
            return ImportNameCompletions(analysis, cursor.TagElement.GetAttributeValue("path"),
                TextSpan.FromBounds(WordStart(text, offset), offset), written.Split(','));
        }

        // The same inside a bare `kscript` block: path and names both typed out as source.
        var lineStart = offset == 0 ? 0 : text.LastIndexOf('\n', offset - 1) + 1;
        var lineEnd = text.IndexOf('\n', offset); var lineStop = lineEnd >= 0 ? lineEnd : text.Length;
        if (isCmp)
        {
            var names = ImportNamesBefore.Match(text[lineStart..offset]);
            // The names must come before the cursor and the `from` after it, on the same line.
            if (names is not null && names.Success && ImportFromAfter.Match(text[offset..lineStop]) is { Success: true } from)
                return ImportNameCompletions(analysis, from.Groups[1].Value,
                    TextSpan.FromBounds(WordStart(text, offset), offset), names.Groups[1].Value.Split(','));
        }

        // `import { ...` in a .cmp file is a bare `kscript` block's import
        if (isCmp && ImportLine.Match(text[lineStart..offset]) is { Success: true } line)
            return PackageCompletions(analysis, TextSpan.FromBounds(lineStart + line.Groups[1].Index, offset));

        // A package script component's tag
        if (!isCmp && cursor.InElementName && cursor.TagElement.Name.StartsWith("KScript.", StringComparison.Ordinal))
            return PackageElementCompletions(
                cursor.TagElement.NameSpan,
                closeTag: true,
                trailingSpace: !cursor.TagElement.Attributes.Any() && !cursor.TagElement.StartTagClosed);

        // In a region, an attribute value or an end tag name there is nothing to offer.
        if (cursor.Region is not null || cursor.InAttributeValue || cursor.InEndTagName)
            return null;
        // Between the attributes of a start tag
        if (cursor.InStartTag && !cursor.InElementName)
        {
            if (!isCmp) return null;
            return StartTagGapCompletions(analysis, cursor);
        }

        var wordStart = WordStart(text, offset);
        // A word that starts with a non-identifier character, such as a digit, gets no
        // completions.
        if (wordStart < offset && !Lexer.IsIdentStart(text[wordStart]))
            return null;

        if (AtStatementBoundary(analysis, wordStart))
            return StatementCompletions(analysis, wordStart, offset);

        // `{ ... } ne` should complete to the chain keyword, not a new expression statement.
        if (isCmp && FollowsBlockEnd(text, wordStart))
            return FollowOnCompletions(analysis, wordStart, offset);

        // An expression position (`= `, `,`, `(`, `[`, an operator) is different only in which
        // start keywords it offers: a statement keyword is wrong there, not absent.
        if (isCmp) return ExpressionGapCompletions(analysis, wordStart, offset, false);

        // Between the tags of an element with mixed content, with no word typed yet, expression
        // starts are offered without keywords.
        var element = analysis.Markup.FindElementAt(offset);
        // Needs no typed word and a cursor at the start of text, after whitespace or after `>`.
        bool betweenTags = wordStart == offset &&
                         (offset == 0 || char.IsWhiteSpace(text[offset - 1]) || text[offset - 1] == '>') &&
                         element is not null && Catalog.GetElement(element.Name) is { Content: ContentKind.Markup };
        return !betweenTags ? null
            : ExpressionStartCompletions(analysis, offset, new TextSpan(offset, 0), includeKeywords: false)
                .Where(i => i.Kind != CompletionKind.Keyword).ToList();
    }

    /// <summary>Between the attributes of a start tag.</summary>
    private List<CompletionItem>? StartTagGapCompletions(DocumentAnalysis analysis, Cursor cursor)
    {
        var text = analysis.Source.Text;
        var offset = cursor.Offset;
        var wordStart = WordStart(text, offset);

        if (cursor.TagElement.Name == "match")
        {
            if (cursor.TagElement.ContentSpan.Contains(offset) && AtStatementBoundary(analysis, wordStart))
                return StatementCompletions(analysis, wordStart, offset);
        }

        // Inside a start tag (between attributes), after `name=` with no value yet, offer values of
        // the field's declared type.
        if (wordStart > 0 && text[..wordStart].TrimEnd().EndsWith('='))
        {
            var tag = cursor.TagElement;
            var valueAttribute = tag.GetAttribute("value");
            // Only when the tag's `value` attribute has no value; an empty result falls through.
            if (valueAttribute?.Value is null && DeclaredTypeValueCompletions(tag, TextSpan.FromBounds(wordStart, offset)) is { Count: > 0 } values)
                return values;
        }

        // After a parameters attribute's value and some whitespace, its next arm is being written.
        foreach (var attr in cursor.TagElement.Attributes.Where(a => a.Value is not null && a.Value.SourceSpan.End <= wordStart))
        {
            var gap = text[attr.Value!.SourceSpan.End..wordStart];
            // Only a value followed by pure whitespace counts; a word written straight after the
            // value is not a new arm.
            if (gap.Length <= 0 || !string.IsNullOrWhiteSpace(gap)) continue;
            if (Catalog.GetElement(cursor.TagElement.Name)?.GetAttribute(attr.Name)?.Kind is AttributeKind.Parameters)
                // A declaration's `= default` or its shape after `:`, one value or its own type
                return ParameterValueCompletions(analysis, attr.ValueText + gap, offset, TextSpan.FromBounds(wordStart, offset));
        }

        return ExpressionGapCompletions(analysis, wordStart, offset, betweenWords: true);
    }

    private List<CompletionItem>? ParameterValueCompletions(DocumentAnalysis analysis, string before, int offset, TextSpan replace)
    {
        // The arm being typed: everything past its last comma
        var arm = before[(before.LastIndexOf(',') + 1)..];
        // `=` is tested before `:`, so `b: int = ` offers a default value, not a type.
        if (arm.Contains('='))
            // After `=`: an expression, the arm's default value
            return ExpressionStartCompletions(analysis, offset, replace, includeKeywords: false);
        if (!arm.Contains(':'))
            // No shape named yet: nothing to offer
            return [];
        // After `:`: a shape, offered by name like anywhere else a type is written
        return TypeCompletions(analysis, replace);
    }

    private bool AtStatementBoundary(DocumentAnalysis analysis, int start)
    {
        var text = analysis.Source.Text;
        var p = start;
        while (p > 0 && (text[p - 1] is ' ' or '\t')) p--;
        // Start of text counts as a line start.
        char prev = p == 0 ? '\n' : text[p - 1];
        if (analysis.Markup.Syntax == SourceSyntax.Code)
            return prev is ';' or '{' ||
                (prev is '\n' or '\r' && !ContinuesExpression(analysis, p - 1)) || AfterIfArrow(analysis, p);

        if (prev is not ('\n' or '\r' or '>'))
            return false;
        var e = analysis.Markup.FindElementAt(start);
        // Outside any element, in a fence, in a package component or in the first root element, a
        // line start always takes a statement.
        if (e is null || e.Name == MarkupFence || e.Name.StartsWith("KScript.", StringComparison.Ordinal)
            || analysis.Markup.RootElements.FirstOrDefault() == e)
            return true;
        return Catalog.GetElement(e.Name)?.Content == ContentKind.Markup;
    }

    /// <summary>Right after the `=>` of an arrow body, a statement may start.</summary>
    private static bool AfterIfArrow(DocumentAnalysis analysis, int p)
    {
        var text = analysis.Source.Text;
        // p >= 2 guards the lookback. The `=>` must sit inside an arrow body's start tag.
        return p >= 2 && text[p - 2] == '=' && text[p - 1] == '>' &&
               analysis.Markup.DescendantNodes().OfType<MarkupElement>()
                  .Any(e => e.IsArrowBody && e.StartTagSpan.Start < p && p <= e.StartTagSpan.End);
    }

    /// <summary>A newline that continues the expression on the line before it -- one ending in an
    /// operator, a comma or an opening bracket -- is not a place to start a statement.</summary>
    private static bool ContinuesExpression(DocumentAnalysis analysis, int newline)
    {
        var text = analysis.Source.Text;
        var p = newline;
        while (p > 0 && char.IsWhiteSpace(text[p - 1])) p--;
        var inComment = analysis.Markup.DescendantNodes().OfType<MarkupComment>()
            .Any(c => p > c.Span.Start && p <= c.Span.End);
        var afterFence = p >= 3 && text.Substring(p - 3, 3) == "---";
        // The previous line continues only if its last non-blank character is one of these. A line
        // that ends inside a comment or on a `---` fence never continues.
        return p > 0 && !inComment && !afterFence && "+-*/%=,([|&?:<>.".IndexOf(text[p - 1]) >= 0;
    }

    /// <summary>`{ ... }` followed on the same line by a word: a chain keyword may continue the
    /// statement just finished.</summary>
    private static bool FollowsBlockEnd(string text, int start)
    {
        var p = start;
        while (p > 0 && (text[p - 1] is ' ' or '\t')) p--;    // horizontal only: a newline here is a boundary
        // p < start requires at least one space or tab between the `}` and the word, so `}word`
        // does not count.
        return p > 0 && p < start && text[p - 1] == '}';
    }

    /// <summary>Code statement keywords and markup tags at the start of a line or after a finished tag --
    /// plus, in a `.cmp` file, the file's components and declared names.</summary>
    private List<CompletionItem> StatementCompletions(DocumentAnalysis analysis, int wordStart, int offset)
    {
        var replace = TextSpan.FromBounds(wordStart, offset);
        // The element whose name is being typed, if any.
        var typed = wordStart < offset
            ? analysis.Markup.DescendantElements().FirstOrDefault(e => e.NameSpan.Start == wordStart && e.NameSpan.Length > 0)
            : null;
        var parent = typed is not null ? typed.Parent : analysis.Markup.FindElementAt(wordStart);
        var previous = typed is not null ? PreviousSibling(typed) : PreviousElementBefore(analysis.Source.Text, parent, wordStart);
        if (analysis.Markup.Syntax != SourceSyntax.Code)
            // Outside a .cmp file, elements are offered as tags.
            return ElementCompletions(analysis, parent, replace, previous, true, "<");

        // Inside `match (value) { ... }` an arm header is `value =>`, `_ when condition =>`, or `_ =>`.
        if (parent?.Name == "match")
            return
            [
                new CompletionItem { Label = "value =>", Kind = CompletionKind.Keyword, Detail = "arm",
                    Documentation = "An arm taken when the value is one of these: `1, 2 => echo 'low'`, or `1, 2 => { }` for several statements.",
                    InsertText = "${1:value} => $0", IsSnippet = true, ReplaceSpan = replace, SortText = "0a" },
                new CompletionItem { Label = "_ when", Kind = CompletionKind.Keyword, Detail = "arm",
                    Documentation = "An arm taken when its test is true: `_ when $n > 10 => { }`.",
                    InsertText = "_ when ${1:condition} => $0", IsSnippet = true, ReplaceSpan = replace, SortText = "0b" },
                new CompletionItem { Label = "_ =>", Kind = CompletionKind.Keyword, Detail = "arm",
                    Documentation = "The arm taken when no other matched: `_ => { }`.",
                    InsertText = "_ => $0", IsSnippet = true, ReplaceSpan = replace, SortText = "0c" }
            ];

        var items = CodeStatementItems(analysis, parent, previous, replace, addFocus: false);
        items.RemoveAll(i => !FitsInBlock(parent, i.Label));
        // A steps holder takes statement keywords only, with no components or names.
        if (StepsHolder(parent) is not null)
            return items;

        items.AddRange(ComponentStatementItems(analysis, parent, offset, replace));
        var componentNames = ScriptComponents(analysis, offset).Select(c => c.Name).ToHashSet(StringComparer.Ordinal);
        var scope = analysis.ScopeAt(offset);

        // Everything the script declares and can see here; only the nearest declaration of any
        // one name is offered.
        items.AddRange(scope.VisibleAt(offset)
            // Components are offered above
            .Where(s => !componentNames.Contains(s.Name))
            // A type declaration only where it is the nearest of its name; other symbols by kind
            .Where(s => s.IsTypeDeclaration ? ReferenceEquals(scope.Lookup(s.Name, offset), s)
                                               : s.Kind is SymbolKind.Variable or SymbolKind.Constant or SymbolKind.Parameter or SymbolKind.Function)
            .Where(s => s.Alias is null)
            .GroupBy(s => s.Name)
            .Select(g => g.First())
            .Select(s =>
            {
                // The label carries `$`, but FilterText does not, so typing the bare name still
                // matches.
                var constant = !s.IsTypeDeclaration && s.IsConst;   // a constant is named with `$`
                return new CompletionItem
                {
                    Label = constant ? "$" + s.Name : s.Name,
                    Kind = s.IsTypeDeclaration ? CompletionKind.Variable
                         : constant ? CompletionKind.Constant
                         : s.Kind == SymbolKind.Parameter ? CompletionKind.Parameter
                         : CompletionKind.Function,
                    Detail = s.Shape.Display(0),
                    Documentation = SymbolMarkdown(analysis, s),
                    ReplaceSpan = replace,
                    FilterText = s.Name,
                    SortText = "1" + s.Name
                };
            }));

        // Project constants, commands and types
        items.AddRange(ProjectConstantCompletions(analysis, offset, replace));
        items.AddRange(CommandCompletions(analysis, replace));
        items.AddRange(ProjectTypeCompletions(analysis, replace));

        return items;
    }

    /// <summary>Whether a statement keyword may be written inside the given block.</summary>
    private bool FitsInBlock(MarkupElement? parent, string name)
    {
        // Only a nested element whose content is elements restricts what fits.
        if (parent?.Parent is null || Catalog.GetElement(parent.Name)?.Content is not ContentKind.Markup)
            return true;

        if (parent.Name is "Routes" or "Group")
        {
            var element = Catalog.GetElement(name);
            // In `Routes` or `Group` only `fn` and elements that must be inside one of them fit.
            // `== true` treats a null list as not fitting.
            return name == "fn" || element?.MustBeInside?.Any(m => m is "Routes" or "Group") == true;
        }

        // `test` and `describe` belong only inside a `describe`.
        if (name is "test" or "describe")
            return parent.Name == "describe";

        if (FileLevelOnly.Contains(name))
            return false;

        // Declarations fit only in `type`, `model`, `error` or `event`.
        return !Declarations.Contains(name) || parent.Name is "type" or "model" or "error" or "event";
    }

    /// <summary>After a statement's closing `}`: offers the chain keywords that may continue the
    /// construct just finished, found by its span ending exactly where the `}` sits.</summary>
    private List<CompletionItem> FollowOnCompletions(DocumentAnalysis analysis, int wordStart, int offset)
    {
        var replace = TextSpan.FromBounds(wordStart, offset);
        // The construct whose closing `}` comes just before the word being typed
        var brace = analysis.Source.Text.LastIndexOf('}', wordStart - 1);
        // Of all elements ending right after the `}`, the shortest is the innermost construct that
        // brace closes.
        var finished = analysis.Markup.DescendantElements().Where(e => e.Span.End == brace + 1)
            .OrderBy(e => e.Span.Length).FirstOrDefault();
        if (finished is null) return [];
        // The finished construct becomes the previous sibling and its parent the block, so its
        // chain keywords are offered.
        return CodeStatementItems(analysis, finished.Parent, finished, replace, addFocus: true);
    }
}

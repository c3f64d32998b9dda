using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using KScript.Syntax;
using KScript.Syntax.Grammar;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using KScript.Metadata;
using KScript.Language.Analysis;
using KScript.Language.Catalog;

namespace KScript.Language.Features;

public sealed partial class LanguageService
{
    /// <summary>Everything the project rooted at <paramref name="root"/> declares, as the project
    /// scan finds it: name, declaring path, and declaration kind, first occurrence of each name
    /// kept. Null when the folder has no project manifest.</summary>
    private List<(string Name, string Path, string Kind)> ProjectDeclarationsIn(string root)
    {
        var manifest = System.IO.Path.Combine(root, "kscript.json");
        // Without a manifest there is no project, and callers get null and offer nothing.
        if (!Files.FileExists(manifest)) return null;
        KScript.Projects.ProjectConfig project = null;
        try
        {
            var text = Files.ReadText(manifest);
            // Unreadable text leaves project null, and the declaration scan below still runs.
            project = text != null ? KScript.Projects.ProjectConfig.Parse(text, manifest) : null;
        }
        catch (KScript.Projects.ProjectConfigException)
        {
            // A broken manifest is reported elsewhere; the scan still runs without it.
        }
        // A name declared twice is offered once.
        return ProjectDeclarations.Find(Files, root, project)
            .DistinctBy(d => d.Name)
            .Select(d => (d.Name, d.Path, Kind: ProjectDeclarations.KindIn(Files, d.Path, d.Name) ?? "type"))
            .ToList();
    }

    /// <summary>Declared types elsewhere in the project, offered from a named-type position
    /// (<paramref name="kinds"/> filters by declaration kind). Choosing one brings it in: if
    /// the file uses the declaring file somewhere else, as <c>@import data</c>, the completion
    /// qualifies it (<c>order.Cart</c>); otherwise it adds an import line to reach it.</summary>
    private List<CompletionItem> ProjectTypeCompletions(DocumentAnalysis analysis, TextSpan replace, params string[] kinds)
    {
        var result = new List<CompletionItem>();
        if (analysis.Path is null || analysis.Kind != DocumentKind.Script ||
            analysis.Markup.Syntax != SourceSyntax.Code) return result;
        var path = System.IO.Path.GetFullPath(analysis.Path);
        var directory = System.IO.Path.GetDirectoryName(path);
        var root = ProjectRoot(directory);
        // The scan is cached per project root, so every completion in one analysis reuses a single
        // scan for that root.
        var declarations = (List<(string Name, string Path, string Kind)>)analysis.ProjectScans.GetOrAdd("declarations|" + root, _ => ProjectDeclarationsIn(root));
        if (declarations is null) return result;
        // Types this file already declares under their own name are not offered again, since the
        // local declaration is what the name resolves to.
        var declared = analysis.Symbols.Where(s => s.Alias is null && (s.IsTypeDeclaration || s.EnumValues is not null || s.Shape.Type == "type")).Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
        var imported = Imports(analysis.Markup, directory).ToHashSet(StringComparer.Ordinal);
        foreach (var declaration in declarations)
        {
            var (name, declaringPath, kind) = declaration;
            // The file's own declarations are skipped, since they need neither qualification nor
            // an import.
            if (declaringPath == path || declared.Contains(name)) continue;
            // An empty kinds list offers every kind.
            if (kinds.Length > 0 && !kinds.Contains(kind)) continue;
            var importRoot = ImportAlias.For(analysis.Symbols, declaringPath);
            // Sort text "3" ranks qualified names ahead of "4", the names that add an import line.
            if (importRoot is not null)
                result.Add(new CompletionItem { Label = importRoot.Name + "." + name, Kind = CompletionKind.Value,
                    Detail = kind + " (from " + importRoot.Name + ")", FilterText = name, ReplaceSpan = replace, SortText = "3" + name });
            else if (!imported.Contains(declaringPath))
            {
                // The import path is written relative to this file's folder.
                var target = DeclarationMove.Relative(directory, declaringPath);
                var edit = DeclarationMove.ImportChange(analysis.Markup, target);
                // An additional edit that starts inside the replaced span would overlap the
                // completion's own edit, so such an item is not offered.
                if (edit is not null && !replace.Contains(edit.Span.Start))
                    result.Add(new CompletionItem { Label = name, Kind = CompletionKind.Value, Detail = kind + " (import \"" + target + "\")",
                        ReplaceSpan = replace, SortText = "4" + name, AdditionalEdits = new[] { edit } });
            }
        }
        return result;
    }

    private static string KebabName(string name) => NameCase.Kebab(name);

    /// <summary>Explains the symbol at <paramref name="offset"/> (markup element/attribute,
    /// @command chip, or a name inside an expression), or null.</summary>
    public HoverResult GetHover(DocumentAnalysis analysis, int offset)
    {
        // Right after a name, an operator that starts at the cursor is described, range note and all.
        var source = analysis.Source.Text;
        // This test runs before every other hover. When the cursor sits between a name and an
        // operator, as in a|.., the operator is described, while the later lookups match spans
        // with an inclusive end and would take the name. The bounds checks keep both source
        // indexes in range.
        if (offset > 0 && offset < source.Length && Lexer.IsIdentChar(source[offset - 1]) && !Lexer.IsIdentChar(source[offset]))
        {
            // The region must strictly contain the offset, so a cursor on either edge of a region
            // is not treated as code.
            var operating = analysis.InnermostRegion(r => r.SourceSpan.Start < offset && offset < r.SourceSpan.End, offset);
            if (operating is not null)
            {
                // Region tokens are indexed in the region's own text, so the document offset is
                // converted before matching.
                var here = operating.Source.FromSource(offset);
                var match = OperatorStartingAt(operating, here);
                if (match is not null) return match;
            }
        }
        // Inside a doc comment only the comment's own hover, or a symbol the comment names, applies.
        if (DocCommentAt(analysis, offset) is { } spot)
        {
            var docHover = DocCommentHover(analysis, offset, spot);
            if (docHover is not null) return docHover;
            if (analysis.ReferenceAt(offset) is { } symbolRef && symbolRef.InDocComment)
                return new HoverResult(SymbolMarkdown(analysis, symbolRef.Symbol), symbolRef.Span);
            return null;
        }
        // The order of these lookups is the precedence: the first one that answers wins.
        if (MaskTypeHover(analysis, offset) is { } mask) return mask;
        if (MaskHover(analysis, offset) is { } masked) return masked;
        if (TypeBodyHover(analysis, offset) is { } typeBody) return typeBody;
        if (HeaderWordHover(analysis, offset) is { } headerWord) return headerWord;
        if (TypeNameHover(analysis, offset) is { } typeName) return typeName;
        // A dotted value in a slot names the type the slot takes and the value chosen, with the
        // enum's options where they are known.
        var typeAt = analysis.DotTargets.FirstOrDefault(t => t.Span.Start <= offset && offset <= t.Span.End);
        // FirstOrDefault yields a default entry when no dot target covers the offset, and its null
        // Shape marks that case.
        if (typeAt.Shape is not null)
        {
            var options = typeAt.EnumSymbol?.EnumValues is { } optionList ? $"\n\n{typeAt.EnumSymbol.Name} is one of: {string.Join(", ", optionList)}." : string.Empty;
            // The shape splits at its first '.'. For example, "Align.center" reads "The slot takes
            // a Align, so .center is its value."
            return new HoverResult($"```kscript-code\n{typeAt.Shape}\n```\nThe slot takes a {typeAt.Shape[..typeAt.Shape.IndexOf('.')]}, so .{typeAt.Shape[(typeAt.Shape.IndexOf('.') + 1)..]} is its value.{options}", typeAt.Span);
        }
        if (analysis.NamedColumnAt(offset) is { } column)
        {
            var type = column.Type is null ? string.Empty : ": `" + column.Type + "`";
            return new HoverResult($"**{column.Name}**{type}\n\nA {column.What} of {column.Owner ?? "the table"}.", column.Span);
        }
        // A statement-tag attribute belongs to the tag, not to a host element in the markup.
        if (StatementElementHover(analysis, offset) is { } statement) return statement;
        // A built-in error type's name is explained as that error.
        if (analysis.BuiltInErrorAt(offset) is { Arm: not null } caught)
            return new HoverResult(ErrorTypeMarkdown(caught.Arm) + DocsLink(caught.Arm), caught.Span);
        var at = Locate(analysis, offset);
        if (at.InAttributeValue && ShorthandHover(at) is { } shorthand) return shorthand;
        if (at.InElementName || at.InEndTagName)
        {
            var tagEl = at.TagElement!;
            var nameSpan = at.InElementName ? tagEl.NameSpan : tagEl.EndNameSpan!.Value;
            var el = Catalog.GetElement(tagEl.Name);
            // The name is read as written in the source, which may differ from the element's name.
            var typed = analysis.Source.Text.Substring(nameSpan.Start, nameSpan.Length);
            // Where the source spells the name differently from the element, a statement keyword
            // so spelled is described as written.
            if (analysis.Markup.Syntax == SourceSyntax.Code && typed != tagEl.Name &&
                Lexicon.Statement(typed)?.Help is { } keywordHelp)
                return new HoverResult($"**{typed}**\n\n{keywordHelp}{DocsLink(typed)}", nameSpan);
            // Planned elements get no docs link.
            if (el is not null) return new HoverResult(ElementMarkdown(el, analysis.Markup.Syntax == SourceSyntax.Code) + (el.Planned ? "" : DocsLink(el.Name)), nameSpan);
            if (Catalog.GetRetiredElement(tagEl.Name) is { } renamedElement)
                return new HoverResult(renamedElement.Renamed
                    ? renamedElement.Message("**" + tagEl.Name + "**")
                    : "**<" + tagEl.Name + ">** was removed in KScript 2.\n\n" + renamedElement.Replacement, nameSpan);
            // A tag that links to a component file names that file.
            if (analysis.LinkAt(offset) is { } link)
                return new HoverResult($"**<{tagEl.Name}>** component\n\n`{link.TargetPath}`", nameSpan);
            return null;
        }
        if (at.InAttributeName)
        {
            var tag = at.TagElement!;
            var element = Catalog.GetElement(tag.Name);
            var attribute = element?.GetAttribute(at.Attribute!.Name);
            // Live-view attributes are looked up only outside KScript files, and only for tags
            // that are neither KScript page elements nor component files.
            if (attribute is null && analysis.MarkupAt(offset).Kind != DocumentKind.Script && !KScript.Pages.PageElementNames.KScript.Contains(tag.Name) && ComponentFile(analysis.Path, tag.Name) is null)
                attribute = KScript.Pages.LiveAttributes.Get(at.Attribute!.Name); // live-view sugar, no KScript element → hover it
            if (attribute is not null)
                return new HoverResult($"**{attribute.Name}** ({KindLabel(attribute)}{(attribute.Required ? ", required" : "")})\n\n{DeprecationLine(attribute.Deprecated, attribute.Name)}{attribute.Description}{OptionsLine(attribute)}{HereLine(analysis, tag, attribute)}{(element is not null && !element.Planned ? DocsLink(element.Name) : string.Empty)}", at.Attribute!.NameSpan);
            if (Catalog.GetRetiredAttribute(element, at.Attribute!.Name) is { } renamedAttribute)
                return new HoverResult(renamedAttribute.Renamed
                    ? renamedAttribute.Message("**" + at.Attribute.Name + "**")
                    : "**" + at.Attribute.Name + "** was removed in KScript 2.\n\n" + renamedAttribute.Replacement, at.Attribute.NameSpan);
            return null;
        }
        var reference = analysis.ReferenceAt(offset);
        // A field reference in code prefers the expression hover, which shows the stored shape. If
        // that returns null, the symbol hover below still applies.
        if (reference is { Symbol.Kind: SymbolKind.Field } && at.Region is { } fieldRegion && at.InCode &&
            ExpressionHover(analysis, fieldRegion, at.LocalIndex) is { } stored) return stored;
        // A pattern literal shows the matched text together with the symbol's name.
        if (reference is { } hit) return new HoverResult(hit.IsPatternLiteral ? $"```kscript-code\n{analysis.Source[hit.Span]}: {hit.Symbol.Name}\n```" : SymbolMarkdown(analysis, hit.Symbol), hit.Span);
        if (at.Region is { } region && at.InCode) return ExpressionHover(analysis, region, at.LocalIndex);
        if (analysis.LinkAt(offset) is { } target) return new HoverResult("`" + target.TargetPath + "`", target.Span);
        return null;
    }

    /// <summary>A tag that opens a statement (<c>&lt;for&gt;</c>, <c>&lt;with&gt;</c>) describes
    /// itself and its attributes the same way a host element does — these are metadata-listed control
    /// elements, so they reuse the element/attribute views rather than a separate docs table.</summary>
    private HoverResult? StatementElementHover(DocumentAnalysis analysis, int offset)
    {
        foreach (var element in analysis.StatementElements)
        {
            if (!element.Span.Contains(offset)) continue;
            var info = Catalog.GetElement(element.Name);
            // The first statement element that covers the offset decides the result. If the
            // catalog does not know it, the search stops with null rather than trying an enclosing
            // one.
            if (info is null) return null;
            // The end is inclusive, so a cursor right after the tag name still hovers the name.
            if (element.NameSpan.Start <= offset && offset <= element.NameSpan.End)
                return new HoverResult(ElementMarkdown(info, true) + (info.Planned ? string.Empty : DocsLink(info.Name)), element.NameSpan);
            foreach (var attribute in element.Attributes)
                if (attribute.NameSpan.Start <= offset && offset <= attribute.NameSpan.End)
                    if (info.GetAttribute(attribute.Name) is { } attributeInfo)
                        return new HoverResult($"**{attributeInfo.Name}** ({KindLabel(attributeInfo)}{(attributeInfo.Required ? ", required" : "")})\n\n{DeprecationLine(attributeInfo.Deprecated, attributeInfo.Name)}{attributeInfo.Description}{OptionsLine(attributeInfo)}{(info.Planned ? string.Empty : DocsLink(info.Name))}", attribute.NameSpan);
        }
        return null;
    }

    private HoverResult? ExpressionHover(DocumentAnalysis analysis, ExpressionRegion region, int index)
    {
        if (ArgumentNameHover(analysis, region, index) is { } argument) return argument;
        var node = NodeAt(region, index);
        switch (node)
        {
            case CastNode cast when cast.OperatorSpan.Contains(index):
                // `as Type` converts the value. Hovering the operator says what it does; hovering
                // the type name names the type claimed.
                return new HoverResult("**as**\n\nConverts the value to the named type and checks its rules.", region.Source.ToSource(cast.OperatorSpan));
            // The type name is shown only when inference resolved the cast to something other than
            // any.
            case CastNode cast when cast.TypeSpan.Contains(index) && InferAt(analysis, region, cast).Type != "any":
                return new HoverResult("`" + cast.TypeName + "`", region.Source.ToSource(cast.TypeSpan));
            case CommandCallNode command when command.NameSpan.Contains(index):
                var commandInfo = Catalog.GetCommand(command.Name) ?? PackageAliasCommand(analysis, region, command.Name);
                if (commandInfo is not null)
                    return new HoverResult(CallableMarkdown(commandInfo, null) + HoverExtras(commandInfo, analysis), region.Source.ToSource(command.NameSpan));
                if (Catalog.GetRetiredCommand(command.Name) is { } renamedCommand)
                    return new HoverResult("**@" + command.Name + "** was removed in KScript 2.\n\n" + renamedCommand.Replacement, region.Source.ToSource(command.NameSpan));
                return null;
            case MethodCallNode call when call.NameSpan.Contains(index):
                return MethodHover(analysis, region, call.Name, call.Target, call.NameSpan, call);
            // A bare name on the right of a pipe is hovered as a method applied to the pipe's left
            // side.
            case IdentifierNode identifier when region.Nodes.SelectMany(n => n.DescendantsAndSelf()).OfType<PipeNode>().FirstOrDefault(p => ReferenceEquals(p.Right, identifier)) is { } fill:
                return MethodHover(analysis, region, identifier.Name, fill.Left, identifier.Span, null);
            case BinaryNode binary when binary.OperatorSpan.Contains(index):
                var native = TypeInference.NativeBinary(binary.Operator, InferAt(analysis, region, binary.Left), InferAt(analysis, region, binary.Right));
                if (native is not null)
                    return new HoverResult($"```kscript-code\n{native.Display}: {native.Result}\n```\n\n{native.Summary}", region.Source.ToSource(binary.OperatorSpan));
                // With no native meaning for these operand types, the operator falls through to
                // the token table below.
                break;
            case MemberNode member when member.NameSpan.Contains(index):
                // A configuration key is shown with its type.
                if (ConfigField(analysis, region, member) is { } configKey)
                    return new HoverResult($"```kscript-code\n{configKey.Name}: {configKey.Type}\n```", region.Source.ToSource(member.NameSpan));
                // A field the value's inferred shape carries is shown with its own shape and description.
                var shape = InferAt(analysis, region, member.Target);
                if (shape.Fields.TryGetValue(member.Name, out var carried))
                    return new HoverResult($"```kscript-code\n.{carried.Name}: {carried.Shape.Pretty()}\n```" + (carried.Description is { } carriedDoc ? "\n\n" + carriedDoc : ""), region.Source.ToSource(member.NameSpan));
                // A field of a built-in type is described from the catalog, looked up by kind, then by type.
                if ((Catalog.GetField(shape.Kind, member.Name) ?? Catalog.GetField(shape.Type, member.Name)) is { } knownField)
                {
                    var line = $"```kscript-code\n{knownField.Receiver}.{knownField.Name}: {knownField.Type ?? "any"}\n```\n\n{knownField.Description}";
                    var sample = ExampleBlock(knownField.Example, analysis.Markup.Syntax == SourceSyntax.Code);
                    return new HoverResult(line + (sample is { } ? "\n\n" + sample : string.Empty), region.Source.ToSource(member.NameSpan));
                }
                break;
        }
        // Each code span is clamped to the region's text length before tokenizing.
        foreach (var codeSpan in region.CodeSpans)
        foreach (var token in Lexer.Tokenize(region.Source.Value, codeSpan.Start, Math.Min(codeSpan.End, region.Source.Value.Length)))
        {
            if (token.Span.Start <= index && index <= token.Span.End && token.Kind is TokenKind.Punctuation && OperatorDocs.TryGetValue(token.Text, out var doc))
                return new HoverResult($"**{token.Text}**\n\n{doc}{RangeNote(region, token.Span)}", region.Source.ToSource(token.Span));
        }
        // A literal or a computed value gets its inferred type — so an expression's type is
        // checkable at a cursor, not only on the code that declares the value.
        if (node is LiteralNode or ListNode or MapNode or BinaryNode)
        {
            var shape = InferAt(analysis, region, node);
            if (shape.Type != "any") return new HoverResult($"```kscript-code\n{shape}\n```", region.Source.ToSource(node.Span));
        }
        return null;
    }

    /// <summary>For the range operator at <paramref name="operatorSpan"/> with numeric bounds, what
    /// the range holds: its first and last value and how many, or that it is empty.</summary>
    private static string RangeNote(ExpressionRegion region, TextSpan operatorSpan)
    {
        IEnumerable<ExprNode> nodes = region.Parse is not null
            ? region.Parse.Nodes
            : region.Template?.Expressions.Select(s => s.Node) ?? Enumerable.Empty<ExprNode>();
        var range = nodes.Where(n => n is not null).SelectMany(n => n.DescendantsAndSelf()).OfType<RangeNode>()
            .FirstOrDefault(r => r.OperatorSpan.Start == operatorSpan.Start && r.OperatorSpan.Length == operatorSpan.Length);
        if (range is null || Number(range.Start) is not { } first || Number(range.End) is not { } last) return string.Empty;
        // With no step written, the direction follows the bounds: 1 counting up and -1 counting
        // down. A step that is present but not a number literal becomes 0, and the note is
        // dropped.
        var step = range.Step is not null ? Number(range.Step).GetValueOrDefault() : last >= first ? 1 : -1;
        if (step == 0) return string.Empty;
        var steps = (last - first) / step;
        // The 1e-12 slack absorbs floating-point drift in the step count. For 0..1 step 0.1,
        // inclusive, steps comes out as 9.999999999999998; the slack lifts it to 10, giving 11
        // values rather than 10. Exclusive 1..5 has steps of 4, and the ceiling gives 4 values.
        var count = range.Inclusive
            ? (steps < -Math.Abs(steps) * 1e-12 ? 0 : Math.Floor(steps + Math.Max(Math.Abs(steps), 1) * 1e-12) + 1)
            : Math.Ceiling(steps - Math.Abs(steps) * 1e-12);
        // A range that runs against its step is empty. For 5..1 with step 1, steps is -4, so the
        // inclusive count is 0.
        if (count <= 0) return "\n\nThis range is empty.";
        // The last value is derived from the count, not taken from the written bound, so 0..10
        // step 3 shows 0 to 9, 4 values.
        var end = Show(first + (count - 1) * step);
        return count == 1 ? "\n\nHere: just " + Show(first) + "." : $"\n\nHere: {Show(first)} to {end}, {Show(count)} values.";

        // Rounding to ten places shows 0.1 + 0.2 as 0.3. The invariant culture keeps '.' as the
        // decimal separator whatever the locale.
        static string Show(double n) => Math.Round(n, 10).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The value of a number literal, negated as often as it is written with a minus, or null.</summary>
    private static double? Number(ExprNode node) => node switch
    {
        LiteralNode { Kind: LiteralKind.Number } literal when double.TryParse(literal.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) => value,
        UnaryNode { Operator: "-" } negation when Number(negation.Operand) is { } inner => -inner,
        _ => null,
    };

    /// <summary>The operator token that begins exactly at <paramref name="index"/>, described, or null.</summary>
    private static HoverResult? OperatorStartingAt(ExpressionRegion region, int index)
    {
        foreach (var codeSpan in region.CodeSpans)
        foreach (var token in Lexer.Tokenize(region.Source.Value, codeSpan.Start, Math.Min(codeSpan.End, region.Source.Value.Length)))
        {
            if (token.Span.Start == index && token.Kind == TokenKind.Punctuation && OperatorDocs.TryGetValue(token.Text, out var doc))
                return new HoverResult($"**{token.Text}**\n\n{doc}{RangeNote(region, token.Span)}", region.Source.ToSource(token.Span));
        }
        return null;
    }

    /// <summary>Hover a header word with its documented meaning: <c>in</c> and <c>at</c> in a
    /// <c>for</c> tag's header, <c>with</c> and <c>extends</c> in a declaration block's, any other
    /// only as the first word on its line. A word right after <c>$ . &gt; @</c> doesn't count.</summary>
    private HoverResult? HeaderWordHover(DocumentAnalysis analysis, int offset)
    {
        if (analysis.Markup.Syntax != SourceSyntax.Code) return null;
        var text = analysis.Source.Text;
        var start = WordStart(text, offset);
        // The word extends past the cursor to its last identifier character, so a hover in the
        // middle of a word covers the whole word.
        var end = offset;
        while (end < text.Length && Lexer.IsIdentChar(text[end])) end++;
        // A word written right after $, ., > or @ is part of another construct. For example, $in
        // and .at are not header words.
        if (start == end || (start > 0 && text[start - 1] is '$' or '.' or '>' or '@')) return null;
        var word = text.Substring(start, end - start);
        if (!Lexicon.HeaderWords.TryGetValue(word, out var entry)) return null;
        var element = analysis.Markup.FindElementAt(start);
        // In the element's start tag, but not inside a nameless attribute.
        var inHeader = element is not null && start >= element.Span.Start && start < element.StartTagSpan.End &&
            !element.Attributes.Any(a => a.Span.Contains(start) && a.NameSpan.Length == 0 && a.Span.Length > 0);
        var counts = word switch
        {
            "with" or "extends" => inHeader && DeclarationBlocks.Keywords.Contains(element!.Name),
            "in" or "at" => inHeader && element!.Name == "for",
            _ => LineLeadsTo(text, start),
        };
        if (!counts) return null;
        return new HoverResult($"**{word}**\n\n{entry.Item1}{DocsLink(entry.Item2)}", TextSpan.FromBounds(start, end));

        static bool LineLeadsTo(string text, int start)
        {
            // When no newline comes before the word, lineBreak is -1 and the prefix starts at
            // index 0. A word at offset 0 has an empty prefix and counts.
            var lineBreak = text.LastIndexOf('\n', Math.Max(0, start - 1));
            return string.IsNullOrWhiteSpace(text.Substring(lineBreak + 1, start - lineBreak - 1));
        }
    }
}

using KScript.Data;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Language.Rules;
using KScript.Runtime;

namespace KScript.Language.Features;

/// <summary>
/// The editor's features over a document: completions, hover, jumps to
/// definition, rename, signature help, folding, links and inlay hints – asked of
/// one document at a time, by a person at a keyboard and the language server alike.
/// </summary>
public sealed partial class LanguageService
{
    public LanguageService(LanguageCatalog? catalog = null, IFileSystem? files = null)
    {
        Catalog = catalog ?? LanguageCatalog.Default;
        Files = files ?? DiskFileSystem.Instance;
    }

    public LanguageCatalog Catalog { get; }
    public IFileSystem Files { get; }

    /// <summary>
    /// The editor command that opens the help viewer on a topic, if there is one.
    /// </summary>
    public string? DocsCommand { get; set; }

    // ---------------------------------------------------------------- analyze

    /// <summary>Analyses a document and returns the bundle every feature reads.</summary>
    public DocumentAnalysis Analyze(string text, string? path, DocumentKind? kind = null, DocumentRules? rules = null)
        => Analyzer.Analyze(text, path, Files, Catalog, kind, rules);

    /// <summary>
    /// Finds where a cursor is. The cursor is a source offset; everything walks
    /// from there.
    /// </summary>
    internal static Cursor Locate(DocumentAnalysis analysis, int offset)
    {
        var c = new Cursor { Offset = offset };
        MarkupDocument doc = analysis.MarkupAt(offset);
        bool sgml = doc.Syntax == SourceSyntax.Xml;

        foreach (MarkupElement e in doc.DescendantElements()) {
            // The cursor must be past the tag's first character, and inside the start tag. It may
            // also sit on its end when the tag is unclosed, or, in simple markup, when an
            // attribute value ends there. A cursor inside a function block's content is code, not
            // tag.
            if (offset > e.StartTagSpan.Start &&
                (offset < e.StartTagSpan.End || (offset == e.StartTagSpan.End && (!e.StartTagClosed ||
                    (sgml && e.Attributes.Any(a => a.Value?.SourceSpan.End == offset))))) &&
                !e.FunctionBlocks.Any(b => b.ContentSpan.Start <= offset && offset <= b.ContentSpan.End)) {
                c.TagElement = e;
                c.InStartTag = true;
                c.InElementName = offset >= e.NameSpan.Start && offset <= e.NameSpan.End;
                // When spans touch, a later attribute that also matches overwrites an earlier one.
                foreach (MarkupAttribute attribute in e.Attributes)
                    // Half-typed - an empty value with no name yet - the cursor is naming the attribute.
                    if (offset >= attribute.NameSpan.Start && offset <= attribute.NameSpan.End &&
                        (attribute.NameSpan.Length > 0 || attribute.Value is null || (!sgml && !attribute.IsShorthand)))
                        { c.Attribute = attribute; c.InAttributeName = true; }
                    else if (attribute.Value is not null &&
                             offset >= attribute.Value.SourceSpan.Start && offset <= attribute.Value.SourceSpan.End)
                        { c.Attribute = attribute; c.InAttributeValue = true; }
            }
            else if (e.EndNameSpan.HasValue && offset >= e.EndNameSpan.Value.Start && offset <= e.EndNameSpan.Value.End) {
                c.TagElement = e;
                c.InEndTagName = true;
            }
        }

        ExpressionRegion? region = analysis.RegionAt(offset);
        // In simple markup, a region of the tag's own element outside any
        // attribute is code, not the start tag.
        if (region is not null && sgml && c.InStartTag && !c.InAttributeName && !c.InAttributeValue &&
            ReferenceEquals(region.Element, c.TagElement)) {
            c.InStartTag = false;
            c.InElementName = false;
        }
        // A region is taken only outside the start tag or inside an attribute value. Attribute
        // names stay tag positions.
        if (region is not null && (!c.InStartTag || c.InAttributeValue)) {
            c.Region = region;
            // A negative local index means the offset has no place in the region's text, so InCode
            // stays false.
            c.LocalIndex = region.Source.FromSource(offset);
            c.InCode = c.LocalIndex >= 0 && region.CodeSpans.Any(s => c.LocalIndex >= s.Start && c.LocalIndex <= s.End);
        }

        return c;
    }

    internal static ExprNode? NodeAt(ExpressionRegion region, int index)
    {
        // Picks the smallest node whose span holds the index, bounds inclusive, so an index just
        // past a node still lands on it. Equal lengths go to the node enumerated last. Null when
        // no node covers the index.
        return region.Nodes.SelectMany(n => n.DescendantsAndSelf())
            .Select((n, order) => (n, order))
            .Where(x => x.n.Span.Start <= index && index <= x.n.Span.End)
            .OrderBy(x => x.n.Span.Length)
            .ThenByDescending(x => x.order)
            .Select(x => x.n)
            .FirstOrDefault();
    }

    internal TypeShape InferAt(DocumentAnalysis analysis, ExpressionRegion region, ExprNode node)
    {
        return new TypeInference(Catalog, analysis).Infer(node, region);
    }

    /// <summary>
    /// The mask declaration - the `type' element - the cursor sits in, if this is
    /// simple markup and it has one.
    /// </summary>
    private static MaskDeclaration? MaskAt(DocumentAnalysis analysis, int offset)
    {
        if (analysis.Markup.Syntax != SourceSyntax.Xml) return null;
        MarkupElement? element = analysis.Markup.FindElementAt(offset);
        while (element is not null && element.Name != "type") element = element.Parent;
        return MaskDeclaration.Read(element);
    }

    /// <summary>
    /// Hover on the word `Mask' where code names it as a type and nothing in the
    /// document declares a name of its own by that word.
    /// </summary>
    private static HoverResult? MaskTypeHover(DocumentAnalysis analysis, int offset)
    {
        string text = analysis.Source.Text;
        int start = offset, end = offset;
        while (start > 0 && Lexer.IsIdentChar(text[start - 1])) start--;
        while (end < text.Length && Lexer.IsIdentChar(text[end])) end++;
        // The lookup at int.MaxValue lets a root-scope Mask declared anywhere, not just before the
        // cursor, suppress this hover.
        if (text[start..end] != "Mask" || analysis.RootScope.Lookup("Mask", int.MaxValue) is not null)
            return null;
        // Mask is only Mask where code names a type: straight after a `:', an
        // `|' or a `[', or after `extends'.
        int before = start;
        while (before > 0 && text[before - 1] is '\t' or ' ') before--;
        // The `is' pattern binds the three characters together, so `extends' is tested on its own.
        // Only spaces and tabs are skipped, so a `:' on an earlier line does not count.
        bool inCode = before > 0 && text[before - 1] is ':' or '[' or '|' ||
            text[..before].EndsWith("extends", StringComparison.Ordinal);
        return inCode ? new HoverResult(
            "```kscript-code\nMask\n```\n" + MaskContract.Description +
            "\n\nA Mask parameter or field takes any type that extends Mask, as the type itself " +
            "(Tree) or one made from it (Tree(symbols: { ... })). `Mask[]` takes a list of them.",
            TextSpan.FromBounds(start, end)) : null;
    }

    /// <summary>Completions for what a type, model or error declaration builds on.</summary>
    private List<CompletionItem>? InheritanceCompletionsAt(DocumentAnalysis analysis, int offset) {
        // FindElementAt reads offset - 1, so offset 0 is refused first. Only the top-level markup
        // is served, not an embedded document.
        if (offset == 0 || analysis.Kind != DocumentKind.Script ||
            !ReferenceEquals(analysis.MarkupAt(offset), analysis.Markup)) return null;
        MarkupElement? declaration = analysis.Markup.FindElementAt(offset - 1);
        // Past the start tag's end the cursor is in content and nothing is offered.
        if (declaration?.Name is not ("type" or "model" or "error") || offset > declaration.StartTagSpan.End)
            return null;

        bool model = declaration.Name == "model";
        string text = analysis.Source.Text;
        // A model builds on the bases in its `with'; a type or an error narrows
        // what its `extends' names.
        var header = TypeHeaderWords(analysis, declaration, offset);
        if (header is not null) return header;
        DecodedText? extends = declaration.GetAttribute(model ? "with" : "extends")?.Value;
        int start, end;
        string typed;
        if (extends is not null) {
            start = extends.SourceSpan.Start;
            end = extends.SourceSpan.End;
            typed = extends.Value;
            // An empty value with only whitespace between the cursor and it puts the insertion at
            // the cursor, replacing nothing.
            if (typed.Trim().Length == 0 && offset <= start &&
                string.IsNullOrWhiteSpace(text[offset..start])) start = end = offset;
        } else {
            // With no attribute, what it narrows is read the way `extends X' is -
            // here, only once the text after the name has said it narrows.
            MarkupAttribute? name = analysis.Markup.Syntax == SourceSyntax.Xml
                ? declaration.GetAttribute("name") : null;
            // Needs a name attribute ending at or before the cursor, and the narrowing word
            // matched between the two. The insertion point is the match's end.
            if (name?.Span.End is not { } nameEnd || nameEnd > offset ||
                ExtendsBeforeCaret.Match(text, nameEnd, offset - nameEnd)
                    is not { Success: true } matched)
                return null;
            start = end = matched.Index + matched.Length;
            typed = string.Empty;
        }
        // The cursor must lie within the value. In simple markup it may also sit past the value's
        // end with only whitespace between.
        if (offset < start || (offset > end &&
            (analysis.Markup.Syntax != SourceSyntax.Xml || text.AsSpan(end, offset - end).Trim().Length > 0)))
            return null;

        // Replaces the whole word under the caret, clamped to the value's bounds on both sides.
        int replaceStart = Math.Max(start, WordStart(text, offset));
        int replaceEnd = offset;
        while (replaceEnd < end && Lexer.IsIdentChar(text[replaceEnd])) replaceEnd++;
        var replaceSpan = TextSpan.FromBounds(replaceStart, replaceEnd);

        // On a word boundary - inside an existing name - `extends' reads the same
        // as mid-list: the name under the caret is the candidate being replaced.
        var before = Lexer.Tokenize(text, start, replaceStart);
        // Any token before the word means something is already named. A type's `extends' then gets
        // nothing.
        if (before.Count > 0) {
            // A model's bases are a list: only after a `[' or a `,' outside any
            // parentheses is another offered. A type's `extends' is one name.
            bool modelListAtCaret = model && (before[^1] is { } last && (last.Is("[") || last.Is(",")) &&
                before.Count(t => t.Is("(")) == before.Count(t => t.Is(")")));
            if (!modelListAtCaret) return null;
        }

        // A model whose text parses takes its bases from the whole value, including after the
        // caret. Otherwise it takes the names typed before it. A type excludes nothing.
        var chosen = (model && ModelComposition.TryReadBases(typed, out var bases, out _)
            ? bases.Select(b => b.Name)
            : model
                ? before.Where(t => !t.Is("(") && !t.Is(")")).Where(t => t.Kind == TokenKind.Identifier).Select(t => t.Text)
                : Enumerable.Empty<string>()).ToHashSet(StringComparer.Ordinal);
        // The word being replaced is dropped from the chosen set so it is still offered.
        chosen.Remove(text[replaceStart..replaceEnd]);
        string detail = model ? "base type" : "type contract";
        var items = new List<CompletionItem>();
        // The built-in contracts come first.
        if (!model) {
            // The "0" sort prefix puts the built-in contracts ahead of declared types, which sort
            // under "1".
            items.Add(new CompletionItem { Label = "Component", Kind = CompletionKind.Value,
                Detail = "web component contract", ReplaceSpan = replaceSpan, SortText = "0Component" });
            items.Add(new CompletionItem { Label = "Mask", Kind = CompletionKind.Value,
                Detail = "a shape you draw, for ->shapes(Tree)",
                Documentation = MaskContract.Description, ReplaceSpan = replaceSpan, InsertText =
                    // With no block of its own on this line, a block arrives laid
                    // out; with one already there, the bare word.
                    text.IndexOf('{', offset) is var brace && (brace < 0 || text[offset..brace].Contains('\n'))
                        ? "Mask {\n\tlayout: ```text\n\t\t${1:#.#}\n\t```\n}" : null,
                IsSnippet = true,
                SortText = "0Mask" });
        }
        // Then every visible declared type whose instance is an unrefined map -
        // one with signatures of its own, unless for a model - not yet chosen.
        items.AddRange(analysis.ScopeAt(offset).VisibleAt(offset)
            .Where(s => !ReferenceEquals(s.DeclaringElement, declaration) &&
                        (s.SourcePath is not null || s.DeclarationSpan.Start < declaration.Span.Start))
            .Where(s => s.Shape.Type == "type" && s.Shape.Instance is { Type: "map", RefinementBase: null } &&
                        (model || s.Shape.Instance.Signatures.Count > 0) && !chosen.Contains(s.Name))
            .Select(s => new CompletionItem { Label = s.Name, Kind = CompletionKind.Value,
                Detail = detail, Documentation = SymbolMarkdown(analysis, s),
                ReplaceSpan = replaceSpan, SortText = "1" + s.Name }));
        return items;
    }

    /// <summary>
    /// Code the language lights up: what a function returns, after its parameter
    /// list; the shape of a local, parameter, loop variable or constant that the
    /// code doesn't already spell; and parameter names at call sites.
    /// </summary>
    /// <param name="within">A span of the document - an editor viewport - to answer within; null is every hint the file draws.</param>
    public List<InlayHint> GetInlayHints(DocumentAnalysis analysis, TextSpan? within = null)
    {
        var hints = new List<InlayHint>();
        // The first hint at an offset wins. Symbol hints are added before call-site names, so they
        // take precedence at a shared offset.
        var placed = new HashSet<int>(); // one label per offset
        // Both bounds of the viewport are inclusive.
        bool In(int offset) => within is not { } span || (offset >= span.Start && offset <= span.End);
        void Add(int offset, string label, string tooltip) {
            if (!In(offset)) return;
            if (!placed.Add(offset)) return;
            hints.Add(new InlayHint { Offset = offset, Label = label, Tooltip = tooltip });
        }

        foreach (Symbol s in analysis.Symbols) {
            // Only this document's own declarations - an inherited contract's
            // symbols are another document's text entirely.
            if (s.SourcePath is not null || s.DeclaringElement is null || s.DeclarationSpan.Length == 0) continue;
            if (s.Kind == SymbolKind.Function) {
                // A stated return is its own documentation - the two would
                // repeat each other - and a vague result says nothing anyone
                // could act on.
                if (s.ReturnShape.IsVague || !string.IsNullOrWhiteSpace(s.DeclaringElement.GetAttributeValue("returns"))) continue;
                // After the parameter list, or the name when there is none.
                MarkupAttribute? parametersAttribute = s.DeclaringElement.GetAttribute("params");
                // The params attribute's end comes first, then the name attribute's, then the
                // declaration's end.
                int offset = parametersAttribute?.Value is not null ? parametersAttribute.Span.End : s.DeclarationSpan.End;
                if (parametersAttribute?.Value is null &&
                    s.DeclaringElement.GetAttribute("name") is { } nameAttribute) offset = nameAttribute.Span.End;
                if (analysis.Markup.Syntax == SourceSyntax.Xml)
                    offset = AfterParameterList(analysis.Source.Text, offset);
                Add(offset, " → " + s.ReturnShape.Brief(),
                    $"`@{s.Name}` returns\n\n```kscript-code\n{s.ReturnShape.Pretty()}\n```");
            } else if (!s.IsTypeDeclaration) {
                // A local, parameter, loop variable or constant with an inferable
                // shape the code doesn't already make obvious.
                switch (s.Kind) {
                    case SymbolKind.Variable:
                    case SymbolKind.Constant:
                    case SymbolKind.LoopVariable:
                    case SymbolKind.Parameter:
                        if (s.Shape.IsVague || IsObvious(analysis, s)) break;
                        Add(s.DeclarationSpan.End, ": " + s.Shape.Brief(),
                            $"```kscript-code\n${s.Name}: {s.Shape.Pretty()}\n```" +
                            (s.TypeFromCalls ? "\n\nWhat every call in this file passes." : string.Empty));
                        break;
                }
            }
        }

        // At-a-glance: the same facts signature help reads, a different angle.
        AddParameterNames(analysis, Add);

        // Hints arrive in symbol order and then call-site order. Sorting restores document order.
        return hints.OrderBy(h => h.Offset).ToList();
    }

    /// <summary>Just past the parameter list's close paren when only spaces (or its open paren) lie between it and at, else at itself.</summary>
    private static int AfterParameterList(string text, int at)
    {
        int close = text.IndexOf(')', at);
        // Trim drops all whitespace, so "f (  )" and "go()" both move the hint just past `)'.
        // Anything else between leaves it where it was.
        return close >= 0 && text[at..close].Trim() is "" or "(" ? close + 1 : at;
    }

    /// <summary>
    /// Parameter names at call sites: a call's positional plain-value arguments,
    /// named off the one signature with room for them all past any piped values.
    /// Nothing when more than one signature fits, and nothing for a `...'
    /// parameter.
    /// </summary>
    private void AddParameterNames(DocumentAnalysis analysis, Action<int, string, string> add)
    {
        foreach (ExpressionRegion region in analysis.Regions)
        foreach (ExprNode root in region.Nodes)
        foreach (ExprNode node in root.DescendantsAndSelf()) {
            // A call with one argument gets no names.
            if (ArgumentsOf(node) is not { Arguments.Count: >= 2 } arguments) continue;
            if (!arguments.Arguments.Any(a => a.Name is null && IsPlainValue(a.Value))) continue;
            List<SignatureInfo> signatures = [.. SignaturesFor(analysis, region, node, out var piped, true)];
            // Piped values fill the leading parameters, so a signature must have room for them
            // plus every argument.
            SignatureInfo? signature = signatures.FirstOrDefault(s => s.Parameters.Count >= arguments.Arguments.Count + piped);
            // More than one fitting signature is ambiguous, and no names are shown.
            if (signature is null || signatures.Count(s => s.Parameters.Count >= arguments.Arguments.Count + piped) > 1) continue;
            for (int i = 0; i < arguments.Arguments.Count; i++) {
                ArgumentNode argument = arguments.Arguments[i];
                // Positions after the first named argument are left unlabelled.
                if (argument.Name is not null) break; // a named argument is already saying which it is
                // The parameter index is shifted by the piped count to skip the piped parameters.
                var (parameter, description) = signature.Parameters[i + piped];
                if (!IsPlainValue(argument.Value) || parameter.Contains("...", StringComparison.Ordinal)) continue;
                string? label = ParameterName(parameter);
                if (label.Length == 0) continue;
                // Argument spans are region-local. ToSource maps them back to document offsets.
                add(region.Source.ToSource(argument.Span.Start), label + ": ", description);
                // No type label next to the name: two hints per argument is noise.
            }
        }
    }

    /// <summary>A literal, unary of a literal (negative numbers), list literal or map literal - an argument worth naming. A reference (even a local of obvious type) isn't: its own name would be the very next word repeated.</summary>
    private static bool IsPlainValue(ExprNode node) => node is LiteralNode { Template: null } or UnaryNode { Operand: LiteralNode } or ListNode or MapNode;

    /// <summary>True for a binding the editor'd repeat - the attribute says what it is, or the code does.</summary>
    private static bool IsObvious(DocumentAnalysis analysis, Symbol s)
    {
        // Callers pass only symbols with a declaring element, so the null-forgiveness holds.
        MarkupElement? element = s.DeclaringElement!;
        if (s.IsField) return true; // the attribute says so
        if (analysis.Markup.Syntax == SourceSyntax.Xml &&
            NextNonSpace(analysis.Source.Text, s.DeclarationSpan.End) == ':') return true;
        if (s.Kind == SymbolKind.Parameter) {
            bool declared = element.GetAttribute("params")?.Value is { } paramsValue &&
                            paramsValue.SourceSpan.Contains(s.DeclarationSpan.Start);
            // A parameter named in `params' is obvious only with a `:' type or `=' default after
            // it. One bound elsewhere is obvious unless its shape is a map or list.
            return declared ? NextNonSpace(analysis.Source.Text, s.DeclarationSpan.End) is ':' or '=' : s.Shape.Type is not ("map" or "list");
        }
        if (s.Kind == SymbolKind.LoopVariable) {
            DecodedText? at = element.GetAttribute("at")?.Value;
            if (at is not null && at.SourceSpan.Contains(s.DeclarationSpan.Start)) return true;
        }
        if (element.GetAttribute("type") is not null) return true;
        // Otherwise: whether the value the declaration was given is a literal.
        foreach (var region in analysis.Regions.Where(r =>
            ReferenceEquals(r.Element, element) && ReferenceEquals(analysis.MarkupAt(r.SourceSpan.Start), analysis.Markup)))
            switch (region.Kind) {
                case RegionKind.Statements: {
                    // Only the first assignment to a variable of the same name and privacy is
                    // read. The first statements region decides.
                    AssignmentNode? assignment = region.Parse.Nodes.OfType<AssignmentNode>().FirstOrDefault(a =>
                        a.Target is VariableNode v && v.Name == s.Name);
                    return assignment is not null && IsLiteral(assignment.Value);
                }
                case RegionKind.Expression:
                    // `for' binds its variable, not the value - read on to the next region.
                    if ((region.Attribute is null || region.Attribute.Name == "value") &&
                        element.Name != "for")
                        return IsLiteral(region.Parse?.Root);
                    break;
            }
        return false;
    }

    private static char NextNonSpace(string text, int at)
    {
        while (at < text.Length && text[at] == ' ') at++;
        // Only spaces are skipped, not tabs. The end of the text reads as '\0'.
        return at < text.Length ? text[at] : '\0';
    }

    /// <summary>
    /// A unary counts only over an integer literal, so -1 is literal and -1.5 is not.
    /// </summary>
    private static bool IsLiteral(ExprNode? node) => node is LiteralNode { Kind: LiteralKind.Number or LiteralKind.String or LiteralKind.Bool } or
        UnaryNode { Operand: LiteralNode { Kind: LiteralKind.Number } };
}

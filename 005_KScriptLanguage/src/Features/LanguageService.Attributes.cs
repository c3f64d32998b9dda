using KScript.Language.Analysis;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

/// <summary>Completion of a start tag's attributes and their values, and the doc links of a hover.</summary>
public sealed partial class LanguageService
{
    /// <summary>The attributes the element takes that the tag does not write yet, required ones first.</summary>
    private List<CompletionItem> AttributeCompletions(DocumentAnalysis analysis, MarkupElement tag, int offset)
    {
        var info = Catalog.GetElement(ElementInfo.BareName(tag.Name));
        if (info is null) return [];
        var text = analysis.Source.Text;
        int start = offset;
        while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] is '-' or '_')) start--;
        var replace = TextSpan.FromBounds(start, offset);
        return info.Attributes
            .Where(a => a.Deprecated is null && (tag.GetAttribute(a.Name) is not { } written || written.NameSpan.Start == start))
            .Select(a => new CompletionItem
            {
                Label = a.Name, Kind = CompletionKind.Attribute, Detail = ShortKind(a), Documentation = a.Description,
                InsertText = a.Name + "=\"$1\"", IsSnippet = true, ReplaceSpan = replace,
                SortText = (a.Required ? "0" : "1") + a.Name, SuggestAgain = a.Options.Count > 0,
            }).ToList();
    }

    /// <summary>The values an attribute lists, at a cursor inside its quotes; null where it lists none.</summary>
    private List<CompletionItem>? AttributeValueCompletions(DocumentAnalysis analysis, Cursor cursor)
    {
        if (cursor.TagElement is not { } tag || cursor.Attribute?.Value is not { } value) return null;
        var attribute = Catalog.GetElement(ElementInfo.BareName(tag.Name))?.GetAttribute(cursor.Attribute.Name);
        if (attribute is null) return null;
        IReadOnlyList<string> options = attribute.Options.Count > 0 ? attribute.Options
            : attribute.Kind == AttributeKind.Bool ? ["true", "false"] : [];
        if (options.Count == 0) return null;
        var replace = value.SourceSpan;
        return options.Select((option, i) => new CompletionItem
        {
            Label = option, Kind = CompletionKind.Value, Detail = attribute.Name, ReplaceSpan = replace,
            SortText = i.ToString("D3"),
        }).ToList();
    }

    /// <summary>Inside a quoted argument of a call, the values the parameter lists; null where it lists none.</summary>
    private List<CompletionItem>? QuotedOptionCompletions(DocumentAnalysis analysis, Cursor cursor)
    {
        if (cursor.Region is not { } region) return null;
        var (callee, args) = InnermostCall(region, cursor.LocalIndex);
        if (callee is null || args is null) return null;
        var argument = args.Arguments.LastOrDefault(a => a.Span.Start <= cursor.LocalIndex);
        if (argument?.Value is not LiteralNode { Kind: LiteralKind.String } literal) return null;
        var signatures = SignaturesFor(analysis, region, callee, out int piped);
        int index = argument.Name is null ? piped + args.Arguments.Where(a => a.Name is null).TakeWhile(a => a != argument).Count() : -1;
        var replace = region.Source.ToSource(TextSpan.FromBounds(literal.Span.Start + 1, Math.Max(literal.Span.Start + 1, literal.Span.End - 1)));
        var items = signatures.Where(s => s.Details is not null)
            .SelectMany(s => s.Details!.Where((d, i) => argument.Name is null ? i == index : d.Name == argument.Name))
            .SelectMany(d => d.Alternatives ?? [])
            .Distinct(StringComparer.Ordinal)
            .Select(v => new CompletionItem { Label = v, Kind = CompletionKind.Value, ReplaceSpan = replace, SortText = "0" + v })
            .ToList();
        return items.Count > 0 ? items : null;
    }

    /// <summary>The lines a mask type's body takes that it does not hold yet: its layout and its symbols.</summary>
    private List<CompletionItem> MaskLineCompletions(DocumentAnalysis analysis, MarkupElement block, TextSpan replace)
    {
        var declaration = MaskDeclaration.Read(block);
        var items = new List<CompletionItem>();
        if (declaration?.LayoutField is null)
            items.Add(new CompletionItem { Label = "layout", Kind = CompletionKind.Field, Detail = "mask layout",
                Documentation = "The picture the mask matches, one character per cell.", InsertText = "layout: $0",
                IsSnippet = true, ReplaceSpan = replace, SortText = "0layout" });
        if (declaration?.SymbolsField is null)
            items.Add(new CompletionItem { Label = "symbols", Kind = CompletionKind.Field, Detail = "mask symbols",
                Documentation = "What each character of the layout stands for.", InsertText = "symbols: { $0 }",
                IsSnippet = true, ReplaceSpan = replace, SortText = "0symbols" });
        return items;
    }

    /// <summary>Links for the names a symbol's doc comment mentions: each to where that name is declared.</summary>
    private static DocLinker DocLinks(DocumentAnalysis analysis, Symbol symbol) => (name, member) =>
    {
        var found = analysis.ScopeAt(symbol.DeclarationSpan.Start).Lookup(name, int.MaxValue, true);
        if (found is null || DeclarationOf(analysis, found) is not { } location) return null;
        var path = location.Path ?? analysis.Path;
        if (path is null) return null;
        return FileLink(path, location.Path is null ? analysis.Source.GetPosition(location.Span.Start) : location.Start);
    };
}

/// <summary>The order completions are offered in, within their group.</summary>
internal static class Ranking
{
    /// <summary>The words a test file is made of.</summary>
    private static readonly HashSet<string> TestStatements = new(StringComparer.Ordinal) { "test", "describe", "expect", "expect_error" };

    /// <summary>A statement's sort key: in a test file its test words come first, then every statement by name.</summary>
    public static string Statement(string name, bool testFile) => (testFile && TestStatements.Contains(name) ? "0" : "1") + name;

    /// <summary>A method's sort key: the methods of the receiver itself before those it takes from any, each by name.</summary>
    public static string Method(string receiverType, string name) => (receiverType == "any" ? "1" : "0") + name;
}

/// <summary>A rough SQL picture of a query call, for its hover.</summary>
internal static class QuerySql
{
    /// <summary>The statement a query method call reads as: its table and its named conditions, values left as ?.
    /// Null when the receiver names no table.</summary>
    public static string? Sketch(MethodCallNode call, Func<ExprNode, TypeShape> infer)
    {
        var receiver = infer(call.Target);
        var table = receiver.Table ?? receiver.Instance?.Table ?? receiver.Name;
        if (string.IsNullOrEmpty(table)) return null;
        var conditions = call.Arguments.Where(a => a.Name is not null).Select(a => a.Name + " = ?").ToList();
        return "SELECT * FROM " + table + (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : string.Empty);
    }
}

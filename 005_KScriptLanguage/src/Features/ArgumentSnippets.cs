/*
 * Builds the snippet text for one argument of a call, using the `$n` tab-stop and `${n|a,b|}`
 * choice syntax of editor snippets, and defines two small holders for code blocks and folding
 * regions. Argument puts an optional "name: " before what Value returns. Value checks the
 * argument's kind and type in a fixed order, and the first match sets the shape. Word lists become
 * a choice placeholder, and each word is escaped first. SuggestsValues tells whether an argument
 * should offer value completion instead of a fixed choice.
 */
using System.Collections.Generic;
using System.Linq;
using KScript.Metadata;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

public sealed partial class LanguageService
{
}

/// <summary>How the chains parenthesize an argument: `true` and `null` and the digits read as
/// what they are, only a quoted word has to say it is a string or a symbol, and a
/// list only the words the checker wanted in it.</summary>
internal static class ArgumentSnippets
{
    internal static string Argument(AttributeInfo a, int tab, bool named = true)
    {
        if (a.Kind == AttributeKind.Parameters)
            return a.Name; // a spread
        return (named ? a.Name + ": " : string.Empty) + Value(a, tab);
    }

    internal static string Value(AttributeInfo a, int tab)
    {
        var at = "$" + tab;
        if (a.Kind == AttributeKind.Code) return "{ " + at + " }";
        if (a.ListWords is { Count: > 0 } words) return "[" + Choice(words, tab) + "]";
        if (CodeArguments.IsList(a.Kind, a)) return "[" + at + "]";
        if (a.Kind == AttributeKind.VariableReference && a.Options.Count > 0)
            return Choice(a.Options, tab);
        if (a.Kind == AttributeKind.Variable) return "@" + at;
        if (a.Type == "slash_path") return "/" + at;
        // A text argument that is not a name is quoted, so tab 3 gives '$3'; a name stays a bare
        // $3.
        return CodeArguments.IsText(a.Kind) && !a.IsName ? "'" + at + "'" : at;
    }

    internal static bool SuggestsValues(AttributeInfo a)
    {
        return a.Kind != AttributeKind.Parameters && a.ListWords == null &&
               a.Kind != AttributeKind.VariableReference &&
               (a.IsNameList || (a.Type != null && a.Type != "slash_path" && a.Type != "duration"));
    }

    private static string Choice(IEnumerable<string> words, int tab)
        => "${" + tab + "|" + string.Join(",", words.Select(Escape)) + "|}";

    /// <summary>
    /// The backslash is replaced first, so the backslashes added for the other characters are not
    /// doubled again.
    /// </summary>
    private static string Escape(string word) => word.Replace(@"\", @"\\").Replace(@"|", @"\|").Replace(",", @"\,")
        .Replace("$", @"\$").Replace("}", @"\}");
}

public sealed class CodeBlock
{
    public CodeBlock(TextSpan span, string label)
    {
        this.Span = span;
        this.Label = label;
    }

    public TextSpan Span { get; internal set; }

    public string Label { get; internal set; }

    public override string ToString() => this.Label;
}

public sealed class FoldingRegion
{
    public FoldingRegion(int startLine, int endLine, bool isComment)
    {
        this.StartLine = startLine;
        this.EndLine = endLine;
        this.IsComment = isComment;
    }

    public int StartLine { get; }

    public int EndLine { get; }

    public bool IsComment { get; }
}

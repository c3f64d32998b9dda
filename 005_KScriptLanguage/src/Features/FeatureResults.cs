using KScript.Language.Analysis;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

/// <summary>One completion suggestion: what the editor shows, and the text it puts in place of
/// <see cref="ReplaceSpan"/>.</summary>
public sealed record CompletionItem
{
    public string Label { get; init; } = string.Empty;
    public CompletionKind Kind { get; init; }
    public string? Detail { get; init; }
    /// <summary>Markdown.</summary>
    public string? Documentation { get; init; }
    /// <summary>The text inserted; the label when null.</summary>
    public string? InsertText { get; init; }
    /// <summary>Whether <see cref="InsertText"/> is a snippet with $1-style tab stops.</summary>
    public bool IsSnippet { get; init; }
    public TextSpan ReplaceSpan { get; init; }
    public string? SortText { get; init; }
    public string? FilterText { get; init; }
    public bool Deprecated { get; init; }
    public bool Preselect { get; init; }
    /// <summary>Ask the editor for completions again once this one is accepted.</summary>
    public bool SuggestAgain { get; init; }
    /// <summary>Show the signature help once this one is accepted.</summary>
    public bool ShowsSignature { get; init; }
    /// <summary>Edits made elsewhere in the document, such as an import.</summary>
    public IReadOnlyList<TextChange>? AdditionalEdits { get; init; }

    /// <summary>The same item, making one more edit when it is accepted.</summary>
    public CompletionItem AlsoEditing(TextChange edit) => this with { AdditionalEdits = [.. AdditionalEdits ?? [], edit] };
}

/// <summary>The markdown shown for a hover, and the span it describes.</summary>
public sealed record HoverResult(string Markdown, TextSpan Span);

/// <summary>One signature of a call, as signature help shows it.</summary>
public sealed class SignatureInfo
{
    public string Label { get; init; } = string.Empty;
    public string? Documentation { get; init; }
    /// <summary>Each parameter's label as written in <see cref="Label"/>, and its documentation.</summary>
    public List<(string Label, string? Documentation)> Parameters { get; init; } = new();
    /// <summary>Per parameter, the text of the label to highlight in its place, or null for its own label.</summary>
    public IReadOnlyList<string?>? Highlights { get; init; }
    /// <summary>Per parameter: its name, the values it admits, and whether it is a bare flag.
    /// Null when the parameters are not known one by one.</summary>
    public List<(string Name, IReadOnlyList<string>? Alternatives, bool Flag)>? Details { get; init; }
    /// <summary>Per parameter, its type as written, or null.</summary>
    public List<string?>? ParameterTypes { get; init; }
    /// <summary>Per parameter, the convention group it belongs to (-1 for none); null when none is grouped.</summary>
    public IReadOnlyList<int>? ParameterGroups { get; init; }
    public IReadOnlySet<string> DeprecatedParameters { get; init; } = new HashSet<string>();
    /// <summary>The parameters that take a model.</summary>
    public IReadOnlySet<string> ModelParameters { get; init; } = new HashSet<string>();
}

/// <summary>The signatures of the call at the cursor, the one in effect and its current parameter.</summary>
public sealed class SignatureHelpResult
{
    public List<SignatureInfo> Signatures { get; } = new();
    public int ActiveSignature { get; set; }
    public int ActiveParameter { get; set; }
}

/// <summary>A classified span of source, for editor colouring.</summary>
public sealed record SemanticToken(TextSpan Span, SemanticTokenType Type,
    SemanticTokenModifiers Modifiers = SemanticTokenModifiers.None);

/// <summary>A place in source: a span of the requesting document when <see cref="Path"/> is null,
/// otherwise a range of lines in another file.</summary>
public sealed class SourceLocation
{
    public SourceLocation(string? path, TextSpan span)
    {
        Path = path;
        Span = span;
    }

    public SourceLocation(string path, LinePosition start, LinePosition end)
    {
        Path = path;
        Start = start;
        End = end;
    }

    public string? Path { get; }
    public TextSpan Span { get; }
    public LinePosition Start { get; }
    public LinePosition End { get; }
}

/// <summary>A test or a group of tests declared in a test file.</summary>
public sealed class TestItem
{
    public TestItem(string name, string fullName, bool isGroup, TextSpan span, TextSpan nameSpan)
    {
        Name = name;
        FullName = fullName;
        IsGroup = isGroup;
        Span = span;
        NameSpan = nameSpan;
    }

    public string Name { get; }
    /// <summary>The name with the names of its groups before it, as a test filter takes it.</summary>
    public string FullName { get; }
    public bool IsGroup { get; }
    /// <summary>A test inside a loop, whose name still holds {{placeholders}}.</summary>
    public bool IsTemplate { get; init; }
    public TextSpan Span { get; }
    public TextSpan NameSpan { get; }
    public List<TestItem> Children { get; } = new();
}

/// <summary>A command shown above a line of source.</summary>
public sealed class CodeLens
{
    public CodeLens(TextSpan span, string title, string command, params string[] arguments)
    {
        Span = span;
        Title = title;
        Command = command;
        Arguments = arguments;
    }

    public TextSpan Span { get; }
    public string Title { get; }
    public string Command { get; }
    public IReadOnlyList<string> Arguments { get; }
    /// <summary>The span the command is about, passed to it as a position.</summary>
    public TextSpan? Target { get; init; }
}

/// <summary>The edits a rename makes, or why it can't be made.</summary>
public sealed class RenameResult
{
    public string? Error { get; init; }
    public string? NewName { get; init; }
    /// <summary>Edits in the document renamed in.</summary>
    public List<TextChange> Changes { get; } = new();
    /// <summary>Places in other files where the old name is replaced by the new one.</summary>
    public List<SourceLocation> OtherFiles { get; } = new();
    /// <summary>Other edits in other files.</summary>
    public List<(string Path, TextChange Change)> OtherFileChanges { get; } = new();
    /// <summary>Files renamed along with the symbol.</summary>
    public List<(string Source, string Destination)> FileRenames { get; } = new();
}

/// <summary>One entry of a document's outline.</summary>
public sealed class OutlineItem
{
    public string Name { get; init; } = string.Empty;
    public string? Detail { get; init; }
    public OutlineKind Kind { get; init; }
    public TextSpan Span { get; init; }
    public TextSpan SelectionSpan { get; init; }
    public List<OutlineItem> Children { get; } = new();
}

/// <summary>A label shown inline at an offset, such as an inferred type.</summary>
public sealed class InlayHint
{
    public int Offset { get; init; }
    public string Label { get; init; } = string.Empty;
    /// <summary>Markdown.</summary>
    public string? Tooltip { get; init; }
}

/// <summary>A name the documentation covers, and where it stands in the source.</summary>
public sealed record DocsTarget(string Name, TextSpan Span);

/// <summary>Where keyword completions are anchored: their replace span is empty at this offset.</summary>
internal struct CompletionAnchor
{
    public int offset;
}

/// <summary>What the slot search over a value's tokens works on.</summary>
internal struct SlotContext
{
    public DocumentAnalysis analysis;
    public List<Token> tokens;
    public MarkupElement? element;
    public bool inValue;
    public int start;
}

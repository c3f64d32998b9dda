using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>A span linking to another document by path, with the kind of link.</summary>
public sealed class DocumentLink
{
	/// <summary>
	/// Kind is a plain string, and nothing here restricts its values.
	/// </summary>
	public DocumentLink(TextSpan span, string targetPath, string kind)
	{
		Span = span;
		TargetPath = targetPath;
		Kind = kind;
	}

	public TextSpan Span { get; }
	public string TargetPath { get; }
	public string Kind { get; }
}

/// <summary>A declaration in another document, by path.</summary>
public sealed class ExternalLocation
{
	/// <summary>
	/// Start and End are line positions in the other document, not character offsets.
	/// </summary>
	public ExternalLocation(string path, LinePosition start, LinePosition end)
	{
		Path = path;
		Start = start;
		End = end;
	}

	public string Path { get; }
	public LinePosition Start { get; }
	public LinePosition End { get; }
}

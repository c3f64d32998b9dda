/*
 * Plain data holders: DocPage keeps one page's metadata, body, table of contents and a list of
 * further topic pages, and SearchEntry keeps the fields of one search item.
 */
namespace KScript.Docs;

public sealed class DocPage {
	public string? Path { get; init; }
	public string? Title { get; init; }
	public string? Section { get; init; }
	public string? Description { get; init; }
	public string? Body { get; set; }
	/// <summary>
	/// Getter-only, so entries are added in place; each holds a heading depth, an anchor id and the
	/// heading text.
	/// </summary>
	public List<(int Depth, string Id, string Text)> Toc { get; } = [];
	public string? NavTitle { get; init; }
	public string? Source { get; init; }
	internal string? ParentPath { get; init; }
	internal string? TopicMarkdown { get; init; }
	internal string? Markdown { get; set; }
	/// <summary>
	/// The ordinal comparer makes key lookups case-sensitive.
	/// </summary>
	public Dictionary<string, string> TocCode { get; } = new(StringComparer.Ordinal);
	internal List<DocPage> Topics { get; } = [];
}

public sealed class SearchEntry {
	public string? Title { get; init; }
	public string? CodeTitle { get; init; }
	public string? Url { get; init; }
	public string? Section { get; init; }
	public string? Kind { get; init; }
	public string? Text { get; init; }
}

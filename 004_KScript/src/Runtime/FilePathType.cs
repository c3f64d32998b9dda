using KScript.Metadata;

namespace KScript.Runtime;


public sealed class FilePathType : NativeType
{
	// A file path: where a file or folder is. It is written from the script's folder (./ or ../) or from the
	// home folder (~/).
	//
	// It is kept as the text it was written as, with its names split out alongside. Its last name, stem,
	// extension and folder can then be asked for without cutting the text up by hand.
	//
	// The + joins more names on with one slash between, whatever slashes either end has: ./data + 'input.txt'
	// is ./data/input.txt, and so is ./data/ + '/input.txt'.

	public override string Name => "file_path";
	public override bool HasLiteralForm => true;

	public override string Description =>
		"Where a file or folder is: ./data/input.txt from the script's folder, ../shared/rates.json from the folder above, "
		+ "or ~/notes.md from the home folder. Quote one that is absolute or has spaces: '/var/log/app.log', 'C:\\Reports\\May 2026.pdf'.";

	public override string Example => "./data/input.txt";

	public override RawText RawText => RawText.Word;
	public override bool TakesBareWords => false;

	public override IReadOnlyList<string> StringMethods => NativeTypes.Searchable
		.Concat(["split", "lower", "upper", "replace"]).ToArray();

	public override IReadOnlyList<string> Completions => ["./"];

	public override Equality Equality => Equality.ByText;
	public override Ordering Ordering => Ordering.ByText;
	public override Iteration Iteration => Iteration.None;

	public override IEnumerable<NativeValueSuggestion> Suggest(NativeValueContext context)
	{
		string typed = context.Typed ?? "";

		// The folder of the document being edited, which relative paths are read from.
		string? folder = context.DocumentPath is not null ? Path.GetDirectoryName(context.DocumentPath) : null;

		// Anything that doesn't start like a relative or home path is suggested from ./ instead.
		if (typed.Length == 0 || !(typed.StartsWith('.') || typed.StartsWith('~')))
			typed = "./";

		int slash = typed.LastIndexOf('/');

		// Only the beginning has been typed: suggest the ways of starting a path, not a listing of the disk.
		if (slash < 0)
			return new[] { "./", "../", "~/" }
				.Where(v => v.StartsWith(typed, StringComparison.Ordinal))
				.Select(v => new NativeValueSuggestion(v, "folder") { Continues = true });

		// The folder part keeps its closing slash, and the rest is the name being typed: ./data/in
		// gives ./data/ and in.
		string folderWritten = typed[..(slash + 1)], partial = typed[(slash + 1)..];

		// A home path has its first two characters cut off and the rest read from the user's
		// profile folder. Any other path is read from the document's folder.
		string? folderPath = folderWritten.StartsWith('~')
			? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
				folderWritten[Math.Min(2, folderWritten.Length)..])
			: folder is not null ? Path.GetFullPath(Path.Combine(folder, folderWritten)) : null;

		// With no document folder to read a relative path from, nothing is suggested.
		if (folderPath is null) return [];

		return context.ListFolder(folderPath)
			.Select(entry => (Name: Path.GetFileName(entry.TrimEnd('/', '\\')), IsFolder: entry.EndsWith('/') || entry.EndsWith('\\')))
			.Where(e => e.Name.Length > 0 && (partial.StartsWith('.') || !e.Name.StartsWith('.'))
				&& e.Name.StartsWith(partial, StringComparison.OrdinalIgnoreCase)
				&& e.Name.All(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' or '~' or '%'))
			.OrderBy(e => e.IsFolder ? 0 : 1).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
			.Select(e => new NativeValueSuggestion(folderWritten + e.Name + (e.IsFolder ? "/" : ""),
				e.IsFolder ? "folder" : "file") { Continues = e.IsFolder });
	}

	protected override void DeclareOperators(NativeOperators o) =>
		o.Binary("+", "file_path", "string", "file_path", "The path with more names added after a /: ./data + 'input.txt' is ./data/input.txt.", (a, b) => Join(a, (string)b));

	protected override void DeclareListMembers(NativeListMembers l) { }

	protected override void DeclareMembers(NativeMembers m)
	{
		m.Field("name", "string", "The last name, extension included: summary.pdf in ./reports/summary.pdf.",
			(t, _) => Last(t), example: "$p: file_path = ./reports/may/summary.final.pdf\necho $p.name");

		m.Field("stem", "string", "The last name without its extension: summary in ./reports/summary.pdf, summary.final in summary.final.pdf.",
			(t, _) => Stem(Last(t)), example: "$p: file_path = ./reports/may/summary.final.pdf\necho $p.stem");

		m.Field("extension", "string", "The extension after the last dot, without the dot: pdf in ./reports/summary.pdf, or '' when there is none.",
			(t, _) => Extension(Last(t)), example: "$p: file_path = ./reports/may/summary.final.pdf\necho $p.extension");

		// The folder is rebuilt from the names with /, so ./reports\may\x.pdf gives ./reports/may.
		// For ./ the only name is '.', so there is no folder.
		m.Field("folder", "file_path", "The path of the folder it is in: ./reports for ./reports/summary.pdf, and null for ./ itself.",
			(t, _) => { var names = Segments(t); return names.Count > 1 ? Of(string.Join("/", names.Take(names.Count - 1))) : null; },
			example: "$p: file_path = ./reports/may/summary.final.pdf\necho $p.folder");

		m.Field("segments", "list", "The names in order, as written: ['.', 'reports', 'summary.pdf'] for ./reports/summary.pdf.",
			(t, _) => Segments(t).Cast<object>().ToList(), example: "$p: file_path = ./reports/may/summary.final.pdf\necho $p.segments");
	}

	public override (object? Value, string? Problem) Parse(string s)
	{
		s = s.Trim();

		if (s.Length == 0) return (null, "it is empty");
		// Trimming only takes these off the ends. Any left inside are refused here.
		if (s.Any(char.IsControl)) return (null, "it has a control character, such as a new line or a tab, in it");

		return (Of(s), null);
	}

	// Builds a path value with its names split out alongside its text. Paths that are written down and paths
	// built with + both come through here.
	internal static NativeText Of(string text) =>
		new("file_path", text, new() { ["segments"] = Split(text).Cast<object>().ToList() });

	// The names in the order they are written, with either slash separating them. Empty names left at the end
	// by a closing slash are dropped, but a path that is nothing else keeps one.
	private static List<string> Split(string text)
	{
		var names = text.Split('/', '\\').ToList();

		// A path of just / splits into two empty names and keeps one. ./data/ gives ['.', 'data'].
		while (names.Count > 1 && names[^1].Length == 0)
			names.RemoveAt(names.Count - 1);

		return names;
	}

	/// <summary>
	/// Reads back the names that Of stored, so every path value must be built by Of.
	/// </summary>
	private static List<string> Segments(object t) => ((List<object>)((NativeText)t).Part("segments")).Cast<string>().ToList();

	// The last name with something in it, or '' when there is none.
	private static string Last(object t) => Segments(t).LastOrDefault(p => p.Length > 0) ?? "";

	// The name with its extension cut off: summary.pdf -> summary. A name that only begins with a full stop has
	// no extension: .gitattributes is a file's whole name, not an empty name and an extension.
	private static string Stem(string name) => name.LastIndexOf('.') is > 0 and var i ? name[..i] : name;

	// What comes after the last full stop: summary.pdf -> pdf. A name with no extension, or whose only full
	// stop is its first character, gives the empty text.
	private static string Extension(string name) => name.LastIndexOf('.') is > 0 and var i ? name[(i + 1)..] : "";

	// What + on a path gives: the path with more added after it and one slash between them, whatever slashes
	// either side ends or starts with. ./data + 'input.txt' is ./data/input.txt, and so is ./data\ + 'input.txt'.
	private static object Join(object path, string more) =>
		Of(((NativeText)path).Text.TrimEnd('/', '\\') + "/" + more.TrimStart('/', '\\'));
}

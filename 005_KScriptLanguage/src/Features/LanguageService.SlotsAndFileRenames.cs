using System.Text.RegularExpressions;
using KScript.Language.Analysis;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

public sealed partial class LanguageService
{
	/// The slot a value is expected in at the cursor, read from the text up
	/// to it - which is all there is while the statement is still
	/// unfinished: a field's `value` attribute, an assignment, a list entry,
	/// or a mapping entry whose `:` is already typed.
	private ExpectedValueSlot? ExpectedSlotFromText(DocumentAnalysis analysis, int start)
	{
		// A field's `value` attribute has the shape its sibling `type`
		// attribute names.
		if (XmlFieldValueAt(analysis, start) is { } field
			&& analysis.Source.Text.AsSpan(field.Value!.SourceSpan.Start, start - field.Value.SourceSpan.Start).Trim().IsEmpty
			&& analysis.Markup.FindElementAt(start)?.GetAttributeValue("type") is { } fieldType)
			return new ExpectedValueSlot(fieldType);

		// `rows : List<String> = [ ]` - the type written before the `=`.
		if (AssignmentTypeAt(analysis, start) is { } declaredType)
			return new ExpectedValueSlot(declaredType, IsField: BlockOwnerAt(analysis, start) is not null);

		var text = analysis.Source.Text;
		var previous = start;
		while (previous > 0 && char.IsWhiteSpace(text[previous - 1]))
			previous--;
		// A bare `=` with no declared type before it is an assignment to a member or index, such
		// as `row.name =`.
		if (previous > 0 && text[previous - 1] == '=')
			return AssignedFieldSlot(analysis, previous - 1);

		if (previous == 0 || text[previous - 1] is not (',' or ':' or '['))
		{
			return null;
		}

		var element = analysis.Markup.FindElementAt(previous - 1);
		var valueAttribute = XmlFieldValueAt(analysis, previous - 1) ?? element?.GetAttribute("value");
		var inValue = valueAttribute?.Value?.SourceSpan.Contains(previous - 1) == true;
		// Outside XML markup a slot is found only inside a `value` attribute.
		if (analysis.Markup.Syntax != SourceSyntax.Xml && !inValue)
			return null;

		// The entries before the cursor are sliced out on their own, which is
		// what an unfinished statement needs: a string that is still missing
		// its quote swallows every delimiter after it - the `]`, the `}` -
		// and the balance of the whole file comes out wrong.
		var entriesStart = inValue ? valueAttribute!.Value!.SourceSpan.Start : element?.Span.Start ?? text.LastIndexOf('\n', previous - 1) + 1;
		var tokens = Lexer.Tokenize(text, entriesStart, previous);

		// Each entry's slot is resolved from the delimiter it belongs to and
		// the slot that delimiter opens in.
		ExpectedValueSlot? SlotBefore(int index, int depth)
		{
			// Caps the recursion through nested delimiters at 32 levels.
			if (depth > 32) return null;
			if (index == 0)
			{
				// The root - a field's `value` attribute or a declaration.
				var t = inValue ? element!.GetAttributeValue("type") : null;
				if (t is null) t = AssignmentTypeAt(analysis, tokens[index].Span.Start);
				return t is null
					? null
					: new ExpectedValueSlot(
						t,
						IsField: element?.Name == "field");
			}

			var previous = tokens[index - 1];
			if (previous.Is("="))
			{
				var declared = AssignmentTypeAt(analysis, previous.Span.End);
				if (declared is not null)
					return new ExpectedValueSlot(declared, IsField: BlockOwnerAt(analysis, previous.Span.End) is not null);
				return AssignedFieldSlot(analysis, previous.Span.Start);
			}
			if (previous.Is("[") || previous.Is(","))
			{
				// After a comma the enclosing delimiter must be a `[` for this to be a list entry.
				var list = previous.Is("[") ? index - 1 : EnclosingDelimiter(index - 1);
				var container = list < 0 || !tokens[list].Is("[") ? null : SlotBefore(list, depth + 1);
				if (container is not { } containerSlot)
				{
					return null;
				}
				var containerType = TypeRef.Parse(containerSlot.Type);
				// Only a list slot yields an entry slot: `List<String>` gives `String`.
				return !(containerType?.ListDepth > 0) ? null
					: new ExpectedValueSlot(containerType!.Item.ToString(), containerSlot.InMap,
						true, containerSlot.IsField, containerSlot.Shape?.Element);
			}
			// A key at `index - 2` with its opener before it needs at least three tokens.
			if (!previous.Is(":") || index < 3) return null;

			var key = tokens[index - 2];
			// Only a string or a name is a key; the delimiter it is written in
			// tells a record literal from a call's arguments.
			if (key.Kind is not (TokenKind.String or TokenKind.Identifier))
			{
				return null;
			}
			var open = EnclosingDelimiter(index - 2);
			if (open < 0)
			{
				return null;
			}
			var opener = tokens[open];
			// The key's owner comes from a record literal's parent slot, from a plain call `Name(`
			// that is not a member or `->` call, or from `$rows->method(` when that method sets
			// fields, which gives the data columns.
			var owner = opener.Is("{")
				? SlotBefore(open, depth + 1) is { } parent
					? parent.Shape ?? analysis.ScopeAt(entriesStart)
						.Lookup(SplitType(parent.Type).Name, entriesStart)?.Shape.Instance
					: null
				: opener.Is("(") && open > 0 && tokens[open - 1].Kind == TokenKind.Identifier
					&& (open < 2 || !tokens[open - 2].Is("->") && !tokens[open - 2].Is("."))
					? analysis.ScopeAt(entriesStart).Lookup(tokens[open - 1].Text, entriesStart)?.Shape.Instance
					: opener.Is("(") && open > 2 && tokens[open - 1].Kind == TokenKind.Identifier
						&& tokens[open - 2].Is("->") && SetsFields(tokens[open - 1].Text)
						&& tokens[open - 3].Kind is TokenKind.Variable or TokenKind.Identifier
					? analysis.ScopeAt(entriesStart).Lookup(tokens[open - 3].Text.TrimStart('$'), entriesStart)?.Shape is { } rows
						? DataColumns.FieldsOf(rows)
						: null
					: null;
			return owner?.Fields.TryGetValue(key.Text, out var field) is true && field.ValueType is { } valueType
				? new ExpectedValueSlot(valueType, opener.Is("{"), true, IsField: true, field.Shape)
				: null;
		}

		// The innermost delimiter before the token that is still open.
		int EnclosingDelimiter(int index)
		{
			int nested = 0;
			for (var i = index - 1; i >= 0; i--)
			{
				var t = tokens[i];
				if (t.Is("]") || t.Is("}") || t.Is(")")) nested++;
				else if (t.Is("[") || t.Is("{") || t.Is("("))
				{
					// Closers seen on the way back are counted so a finished `[..]` or `(..)` is
					// skipped over.
					if (nested == 0) return i;
					nested--;
				}
			}
			return -1;
		}

		// Passing the token count asks for the slot of the entry after the last token, which is
		// the one at the cursor.
		return tokens.Count == 0 ? null : SlotBefore(tokens.Count, 0);
	}

	/// The attribute of a field that is being written - its value, or the
	/// very start a `value` is about to open at - so its sibling `type` can
	/// name the shape the content is checked against.
	private static MarkupAttribute? XmlFieldValueAt(DocumentAnalysis analysis, int offset)
	{
		if (analysis.Markup.Syntax != SourceSyntax.Xml
			|| analysis.Markup.FindElementAt(offset) is not { Name: "field" } item)
		{
			return null;
		}
		// A distance of one still counts the cursor just past the closing quote, and an empty
		// value is matched where it starts.
		return item.Attributes.FirstOrDefault(a => a.Value is { } v && offset >= v.SourceSpan.Start - 1 && offset <= v.SourceSpan.End + 1);
	}

	private ExpectedValueSlot? AssignedFieldSlot(DocumentAnalysis analysis, int equals)
	{
		if (analysis.RegionAt(equals) is not { } region)
		{
			return null;
		}
		var offset = region.Source.FromSource(equals);
		var target = region.Nodes.OfType<AssignmentNode>()
			.FirstOrDefault(a => a.Operator == "=" && a.Target.Span.End <= offset && offset < a.Value.Span.Start)?.Target;
		var (owner, name) = target switch
		{
			MemberNode { Target: { } t, Name: { } n } => (t, n),
			IndexNode { Target: { } t, Index: LiteralNode { Kind: LiteralKind.String, Value: { } n } } => (t, n),
			_ => (null, null)
		};
		if (owner is null) return null;
		return InferAt(analysis, region, Interpreter.AssignedThrough(owner)).Fields.TryGetValue(name!, out var field) && field.ValueType is { } declared
			? new ExpectedValueSlot(declared, InMap: true, IsField: true, Shape: field.Shape)
			: null;
	}

	/// The field names a record literal still lacks, offered where a key may
	/// start - after the literal's `{` or a comma. Only a record with fields
	/// and no refinement base is completed.
	private List<CompletionItem>? RecordKeyCompletions(DocumentAnalysis analysis, int offset)
	{
		if (analysis.Markup.Syntax != SourceSyntax.Xml || offset == 0)
		{
			return null;
		}
		var text = analysis.Source.Text;
		var wordStart = WordStart(text, offset);
		var before = wordStart;
		while (before > 0 && char.IsWhiteSpace(text[before - 1]))
		{
			before--;
		}
		if (before == 0 || text[before - 1] is not (',' or '{'))
		{
			return null;
		}
		var taskStart = text.LastIndexOf('\n', before - 1);
		// When no newline precedes, `LastIndexOf` gives -1 and the scan starts at 0.
		var tokens = Lexer.Tokenize(text, analysis.Markup.FindElementAt(before - 1)?.Span.Start ?? Math.Max(0, taskStart), before);
		var nested = 0;
		var literal = -1;
		// A `[` or `(` that is still open before any `{` means the cursor is in a list or call,
		// not a record literal.
		for (var i = tokens.Count - 1; i >= 0 && literal < 0; i--)
		{
			var token = tokens[i];
			if (token.Is("]") || token.Is("}") || token.Is(")")) nested++;
			else if (token.Is("[") || token.Is("(")) { if (nested == 0) return null; nested--; }
			else if (token.Is("{")) { if (nested == 0) literal = i; else nested--; }
		}
		if (literal < 0)
		{
			return null;
		}
		var opener = tokens[literal].Span.Start;
		if (ExpectedSlotAt(analysis, opener) is not { } slot)
		{
			return null;
		}
		var type = TypeRef.Parse(slot.Type);
		// A list type has no keys to offer.
		if (type is null || type.ListDepth > 0)
		{
			return null;
		}
		var record = slot.Shape?.Fields.Count > 0 ? slot.Shape : analysis.ScopeAt(offset).Lookup(type.Name, offset)?.Shape.Instance;
		if (record is not { Fields.Count: > 0, RefinementBase: null })
		{
			return null;
		}
		var written = new HashSet<string>(StringComparer.Ordinal);
		var depth = 0;
		for (var i = literal + 1; i < tokens.Count; i++)
		{
			var token = tokens[i];
			if (token.Is("[") || token.Is("{") || token.Is("(")) depth++;
			else if (token.Is("]") || token.Is("}") || token.Is(")")) depth--;
			else if (depth == 0 && token.Kind is TokenKind.String or TokenKind.Identifier && i + 1 < tokens.Count && tokens[i + 1].Is(":")
				&& tokens[i - 1] is { } previous && (previous.Is("{") || previous.Is(",")))
			{
				// Quoted keys are compared without their quotes.
				written.Add(token.Kind == TokenKind.String ? token.Text.Trim('\'', '"') : token.Text);
			}
		}
		var replace = TextSpan.FromBounds(wordStart, offset);
		// The sort text keeps declaration order: the third field sorts as `0000002`.
		return
		[
			.. record.Fields.Values.Where(f => !written.Contains(f.Name)).Select((f, i) => new CompletionItem
			{
				Label = f.Name + ":",
				Kind = CompletionKind.Field,
				Detail = f.DeclaredType ?? f.Shape?.Display(),
				Documentation = f.Description ?? $"A field of {record.Name ?? type.Name}.",
				InsertText = f.Name + ": ",
				FilterText = f.Name,
				ReplaceSpan = replace,
				SortText = "000" + i.ToString("D4"),
				SuggestAgain = true
			})
		];
	}

	/// A declaration move finished for the project: the file it creates
	/// drops the imports it no longer uses, and every other script that names
	/// the moved declaration and imports its old file but not the new one
	/// gets an import of the new file added.
	internal QuickFix Finish(DocumentAnalysis analysis, QuickFix fix)
	{
		if (fix.Moves is null || analysis.Path is null)
		{
			return fix;
		}
		var rewritten = fix.Files.FirstOrDefault(f => f.Kind == FileChangeKind.Create);
		if (rewritten is null)
		{
			return fix;
		}
		var files = new List<FileChange>();
		// Only the created file is stripped of unused imports; every other change passes through
		// as it was.
		foreach (var change in fix.Files) files.Add(change == rewritten ? FileChange.Create(rewritten.Path, WithoutUnusedImports(rewritten.Path, rewritten.Contents)) : change);
		var declared = fix.Files.FirstOrDefault(f => f.Kind == FileChangeKind.Edit)?.Path ?? Path.GetFullPath(analysis.Path);
		// Files the fix already touches, and the file being analysed, are never edited again here.
		var home = new HashSet<string>(fix.Files.Select(f => f.Path).Append(Path.GetFullPath(analysis.Path)), StringComparer.Ordinal);
		var project = ProjectRoot(Path.GetDirectoryName(declared));
		// The name counts only where it is not preceded by a word character, `$`, `@` or `.`, so
		// `$Row`, `@Row` and `item.Row` are not taken as uses of a moved `Row`.
		var sites = new Regex(@"(?<![\w$@.])" + Regex.Escape(fix.Moves) + @"\b");
		foreach (var candidate in ProjectScripts(project, ScriptExtensions))
		{
			var full = Path.GetFullPath(candidate);
			if (home.Contains(full) || !ScriptFiles.IsScript(full) || Files.ReadText(full) is not { } text || !sites.IsMatch(text))
			{
				continue;
			}
			var markup = MarkupParser.Parse(new SourceText(text), MarkupParser.KindFromPath(full), full);
			var directory = Path.GetDirectoryName(full)!;
			// A script is edited only when it imports the old declaring file and not yet the new
			// one, so running this twice adds no second import.
			if (!Imports(markup, directory).Contains(declared) || Imports(markup, directory).Contains(rewritten.Path))
			{
				continue;
			}
			if (DeclarationMove.ImportChange(markup, DeclarationMove.Relative(directory, rewritten.Path)) is { } change)
			{
				files.Add(FileChange.Edit(full, change));
			}
		}
		return new QuickFix(fix.Title, fix.Changes.ToArray()) { Files = files, Moves = fix.Moves };
	}

	/// The full paths a script's imports bring in, skipping empty and
	/// interpolated ones.
	private static IEnumerable<string> Imports(MarkupDocument markup, string directory) => markup.RootElements.FirstOrDefault()?.ChildElements
		.Where(c => c.Name == "import")
		.Select(c => c.GetAttributeValue("path")?.Trim())
		.Where(p => !string.IsNullOrEmpty(p) && !p.Contains('{'))
		.Select(p => Path.GetFullPath(Path.Combine(directory, p!)))
		?? [];

	/// The contents without the lines that carry an unused import (KS6005);
	/// leading newlines are dropped unless the text still opens with an
	/// import.
	private string WithoutUnusedImports(string path, string contents)
	{
		var made = Analyzer.Analyze(contents, path, Files, Catalog);
		var unused = new HashSet<int>(made.Diagnostics.Where(d => d.Code == "KS6005")
			.Select(d => made.Source.GetPosition(d.Span.Start).Line));
		if (unused.Count == 0)
		{
			return contents;
		}
		// Whole lines are dropped, so anything sharing a line with an unused import goes with it.
		var lines = contents.Split('\n').Where((_, i) => !unused.Contains(i)).ToList();
		var trimmed = string.Join("\n", lines);
		return !Regex.IsMatch(trimmed, @"^\s*import\b") ? trimmed.TrimStart('\n') : trimmed;
	}

	/// The import paths in every script and page of the project that point
	/// at a moved file or folder, rewritten to the new location; interpolated
	/// paths and `KScript.` imports are left alone.
	/// `projectFolder` names the project whose files are searched; without
	/// it, the project of the first moved file.
	public List<(string Path, TextChange Change)> RenameFileEdits(IReadOnlyList<(string Source, string Destination)> moves, string? projectFolder = null)
	{
		var edits = new List<(string, TextChange)>();
		if (moves.Count == 0)
		{
			return edits;
		}
		// Duplicate source paths make `ToDictionary` throw.
		var moved = moves.ToDictionary(m => Path.GetFullPath(m.Source), m => Path.GetFullPath(m.Destination), StringComparer.Ordinal);

		// A path moved along with its enclosing folder follows it to the new
		// place.
		string? Moved(string full)
		{
			if (moved.TryGetValue(full, out var to))
			{
				return to;
			}
			foreach (var (source, destination) in moved)
			{
				// The trailing separator keeps `/p/lib` from matching `/p/library/x.ks`;
				// `/p/lib/x.ks` moved with `/p/lib` to `/p/core` becomes `/p/core/x.ks`.
				if (full.StartsWith(source.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
				{
					return Path.Combine(destination, full[(source.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).Length..]);
				}
			}
			return null;
		}

		// Without a project folder the first moved file's project is searched.
		var project = projectFolder ?? ProjectRoot(Path.GetDirectoryName(moved.Keys.First()));
		foreach (var candidate in ProjectScripts(project, [.. ScriptExtensions, .. PageExtensions]))
		{
			var path = Path.GetFullPath(candidate);
			if (Files.ReadText(path) is not { } text)
			{
				continue;
			}
			var isScript = ScriptFiles.IsScript(path);
			var siteRoot = isScript ? Path.GetDirectoryName(path)! : TemplateContracts.SiteRoot(Files, Path.GetDirectoryName(path)!);
			// A script's imports are relative to its own folder, the one it
			// moves to included; a page's are resolved from its site root.
			var from = isScript ? Path.GetDirectoryName(Moved(path) ?? path)! : siteRoot;
			foreach (Match match in ImportPath.Matches(text).Concat(XmlImportPath.Matches(text)))
			{
				var imported = match.Groups[2].Value;
				if (imported.Contains('{') || imported.StartsWith("KScript.", StringComparison.Ordinal))
				{
					continue;
				}
				// A leading `/` is stripped so a page's absolute import resolves under its site
				// root instead of the file system root.
				var target = Path.GetFullPath(Path.Combine(siteRoot, imported.TrimStart('/')));
				var landing = Moved(target) ?? target;
				// For a page `from` is always its site root, so a page changes only when its
				// target moved; a script also changes when it moves itself.
				if (landing == target && from == siteRoot)
				{
					continue;
				}
				var rewritten = DeclarationMove.Relative(from, landing);
				// A page's absolute import stays absolute after the rewrite.
				if (!isScript && imported.StartsWith('/'))
				{
					rewritten = "/" + rewritten;
				}
				if (rewritten != imported)
				{
					edits.Add((path, new TextChange(new TextSpan(match.Groups[2].Index, match.Groups[2].Length), rewritten)));
				}
			}
		}
		return edits;
	}

	/// A type declaration whose file is named after it in kebab case follows
	/// a rename: the file is renamed when the new name is free, and the
	/// component's tags in the project's scripts and pages are renamed with
	/// it. A file named otherwise is a placement the author chose to keep;
	/// only the symbol moves.
	private void FollowFileConventions(DocumentAnalysis analysis, Symbol symbol, string newName, RenameResult result)
	{
		if (!symbol.IsTypeDeclaration || symbol.DeclaringElement is null)
		{
			return;
		}
		var declaringPath = symbol.SourcePath ?? analysis.Path;
		if (declaringPath is null)
		{
			return;
		}
		declaringPath = Path.GetFullPath(declaringPath);
		var extension = declaringPath.EndsWith(".ks.xml", StringComparison.OrdinalIgnoreCase)
			? ".ks.xml"
			: Path.GetExtension(declaringPath);
		var fileName = Path.GetFileName(declaringPath);
		// `user-card.ks.xml` is trimmed to `user-card` because the double extension is taken
		// whole; `Path.GetExtension` alone would leave `user-card.ks`.
		if (fileName[..^extension.Length] != KebabName(symbol.Name))
		{
			return;
		}
		var renamedPath = Path.Combine(Path.GetDirectoryName(declaringPath)!, KebabName(newName) + extension);
		// An existing file at the new name stops the whole follow-up, so tags are never renamed
		// without their file.
		if (Files.FileExists(renamedPath))
		{
			return;
		}
		result.FileRenames.Add((declaringPath, renamedPath));
		var oldTag = KebabName(symbol.Name);
		var newTag = KebabName(newName);
		// The tags move only when the declaring markup holds the component.
		var found = symbol.SourcePath is null
			? ComponentScript.FindType(analysis.Markup, symbol.Name) is not null
			: Files.ReadText(declaringPath) is { } contents
				&& ComponentScript.FindType(MarkupParser.Parse(new SourceText(contents),
						MarkupParser.KindFromPath(declaringPath), declaringPath), symbol.Name) is not null;
		if (!found)
		{
			return;
		}
		// Both `<card` and `</card` match, but the lookahead needs whitespace, `/` or `>` next, so
		// `<card-list>` is left alone when `card` is renamed.
		var tags = new Regex($@"(</?){Regex.Escape(oldTag)}(?=[\s/>])");
		foreach (var candidate in ProjectScripts(ProjectRoot(Path.GetDirectoryName(declaringPath)!),
			[.. ScriptExtensions, .. PageExtensions]))
		{
			var path = Path.GetFullPath(candidate);
			if (Files.ReadText(path) is not { } text)
			{
				continue;
			}
			foreach (Match m in tags.Matches(text))
			{
				// The change starts after the `<` or `</` and covers only the tag name: in
				// `</card>` it starts two characters past the match.
				result.OtherFileChanges.Add((path,
					new TextChange(new TextSpan(m.Index + m.Groups[1].Length, oldTag.Length), newTag)));
			}
		}
	}
}

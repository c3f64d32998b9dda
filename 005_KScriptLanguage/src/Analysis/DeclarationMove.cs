namespace KScript.Language.Analysis
{
    using System.Text.RegularExpressions;
    using KScript.Syntax;
    using KScript.Syntax.Markup;
    using KScript.Syntax.Text;

    /// <summary>The "move to its own file" edit of a page's declarations. The declaration moves, with its doc comment and the page's imports, to the target file. The page imports the new file when it still uses the declaration's name.</summary>
    internal static class DeclarationMove
    {
        /// <summary>
        /// Any element that is neither a model nor an error goes to "types".
        /// </summary>
        internal static string Folder(MarkupElement e) =>
            e.Name is "model" or "Model" or "KScript.Model" ? "models" : (e.Name == "error" ? "errors" : "types");

        internal static QuickFix? Fix(string title, string? sourcePath, SourceText source,
            MarkupDocument markup, MarkupElement declaration, string? target, bool sourceIsCurrent,
            IEnumerable<TextChange>? currentChanges = null)
        {
            // Both paths are needed to rewrite imports relative to each file.
            if (markup.Syntax != SourceSyntax.Xml || sourcePath is null || target is null)
                return null;

            // A leading $ is stripped, so "$User" and "User" give the same name. A blank name
            // gives no fix.
            var name = declaration.GetAttributeValue("name")?.Trim().TrimStart('$');
            if (string.IsNullOrEmpty(name))
                return null;
            var text = source.Text;

            // The declaration and what comes with it: its doc comment above, its own indentation, and one blank line's worth (writing after it).
            int start = LineStart(text, declaration.Span.Start);
            // This climbs over consecutive /// lines only. The first other line, including a blank
            // one, stops it.
            while (start > 0)
            {
                int above = LineStart(text, start - 1);
                if (!text.AsSpan(above, start - above).TrimStart().StartsWith("///"))
                    break;
                start = above;
            }
            int end = declaration.Span.End;
            while (end < text.Length && text[end] is '\t' or ' ') end++;
            // This consumes one line ending, either \r\n or \n.
            if (end < text.Length && text[end] == '\r') end++;
            if (end < text.Length && text[end] == '\n') end++;
            int trimEnd = end;
            while (trimEnd < text.Length && text[trimEnd] is '\t' or '\r' or ' ') trimEnd++;
            // One trailing blank line goes too, but only when the block is at the top or already
            // has a blank line above. Example: "A\n\nDECL\n\nB" leaves "A\n\nB".
            if (trimEnd < text.Length && text[trimEnd] == '\n' && (start == 0 || IsBlankLineBefore(text, start)))
                end = trimEnd + 1;

            // This marks where the block begins before the blank lines above are widened into the
            // removal, so the moved text never starts with them.
            int keepLines = start;
            if (end >= text.Length || text.AsSpan(end).Trim().Length == 0)
            {
                // Nothing follows the declaration, so the rest of the page goes, along with the blank lines above it.
                end = text.Length;
                while (start > 0 && IsBlankLineBefore(text, start))
                    start = LineStart(text, start - 1);
            }
            // Every line is dedented by the first line's indentation. Lines that lack that
            // indentation are trimmed fully.
            string block = Dedent(text[keepLines..declaration.Span.End], Indentation(text, keepLines));

            // The page's imports go with it. Packages are kept as they are, and paths are written again relative to the new file. A path with a pattern, or one that is the target itself, is left out.
            var sourceFolder = Path.GetDirectoryName(Path.GetFullPath(sourcePath))!;
            var targetFolder = Path.GetDirectoryName(Path.GetFullPath(target))!;
            var imports = new List<string>();
            // Only imports that are direct children of the first root element are carried.
            foreach (var element in markup.RootElements.FirstOrDefault()?.ChildElements.Where(c => c.Name == "import") ?? Enumerable.Empty<MarkupElement>())
            {
                if (element.GetAttributeValue("package")?.Trim() is { } package)
                    imports.Add("import " + package);
                else if (element.GetAttributeValue("path")?.Trim() is { } literal && !literal.Contains('{')
                    && Path.GetFullPath(Path.Combine(sourceFolder, literal)) is { } resolved && resolved != Path.GetFullPath(target))
                    imports.Add(text[element.Span.Start..element.Span.End].Trim().Replace("\"" + literal + "\"", "\"" + Relative(targetFolder, resolved) + "\""));
            }

            // Duplicate imports are dropped and one blank line separates them from the block. The
            // file always ends with a single newline.
            string page = (imports.Count is 0 ? string.Empty : string.Join("\n", imports.Distinct()) + "\n\n") + block.TrimEnd() + "\n";

            var changes = new List<TextChange> { new(TextSpan.FromBounds(start, end), string.Empty) };
            // Where the rest of the page still uses the name, it imports the new file.
            if (Regex.IsMatch(text[..start] + text[end..], @"(?<![\w$@.])" + Regex.Escape(name) + @"\b"))
                if (ImportChange(markup, Relative(sourceFolder, target)) is { } import)
                    changes.Add(import);

            var files = new List<FileChange> { FileChange.Create(Path.GetFullPath(target), page) };
            // When the page is not the one being edited, its changes go with the files.
            if (!sourceIsCurrent)
                files.Add(FileChange.Edit(Path.GetFullPath(sourcePath), changes.ToArray()));

            var edits = sourceIsCurrent ? changes.Concat(currentChanges ?? []) : currentChanges ?? [];
            return new QuickFix(title, edits.ToArray()) { Files = files, Moves = name };
        }

        /// <summary>An import of the relocated file, placed after the page's last import or at its top when the page has none. It is null outside markup.</summary>
        internal static TextChange? ImportChange(MarkupDocument markup, string relative)
        {
            if (markup.Syntax != SourceSyntax.Xml)
                return null;
            var imports = markup.RootElements.FirstOrDefault()?.ChildElements.LastOrDefault(c => c.Name == "import");

            // With no import, the new import goes at offset 0 followed by a blank line. Otherwise
            // it is inserted right after the last import's end.
            return imports is null
                ? new TextChange(new TextSpan(0, 0), "import \"" + relative + "\"\n\n")
                : new TextChange(new TextSpan(imports.Span.End, 0), "\nimport \"" + relative + "\"");
        }

        /// <summary>
        /// Separators are always forward slashes. Example: ..\types\A.ks becomes ../types/A.ks.
        /// </summary>
        internal static string Relative(string fromDirectory, string file) =>
            Path.GetRelativePath(fromDirectory, file).Replace('\\', '/');

        private static int LineStart(string text, int offset)
        {
            // The offset is clamped, so an offset past the end gives the last line's start.
            int i = Math.Min(offset, text.Length);
            while (i > 0 && text[i - 1] != '\n')
                i--;
            return i;
        }

        private static bool IsBlankLineBefore(string text, int lineStart)
        {
            // This needs lineStart > 0; callers check that first.
            int above = LineStart(text, lineStart - 1);
            return text.AsSpan(above, lineStart - above).Trim().Length == 0;
        }

        private static string Indentation(string text, int lineStart)
        {
            int i = lineStart;
            while (i < text.Length && text[i] is '\t' or ' ')
                i++;
            return text[lineStart..i];
        }

        private static string Dedent(string block, string indent) => indent.Length == 0 ? block
            : string.Join("\n", block.Split('\n').Select(line => line.StartsWith(indent, StringComparison.Ordinal) ? line[indent.Length..] : line.TrimStart()));
    }
}

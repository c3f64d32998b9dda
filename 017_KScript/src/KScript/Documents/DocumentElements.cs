/*
 * Builds an in-memory document model from the elements written inside a Document block, then saves
 * it to files, keeps it in a variable, or both. Document installs a per-thread Builder and runs
 * its children. Each child handler appends blocks to the list on top of the builder's target
 * stack. Section pushes its own block list, Table and List record themselves so that Row and Item
 * can find them, and List pushes a null marker so that a nested List lands in the last Item.
 * Letter and Invoice assemble ready-made paragraphs and tables, and Surface parses a component's
 * returned source into the same current list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using KScript.Documents.Export;
using KScript.Documents.Maths;
using KScript.Documents.Text;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Runtime.Dependencies;
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Documents
{
    /// <summary>
    /// The document elements. Each call appends to the block list on top of the builder's target
    /// stack, so Section, List and Table can nest without any of them knowing the markup around them.
    /// </summary>
    internal static class DocumentElements
    {
        /// <summary>
        /// One builder per thread. It is set only while a Document's children run, and null
        /// otherwise, which is how Current and Surface.Active tell whether an element sits inside a
        /// Document.
        /// </summary>
        [ThreadStatic]
        private static DocumentElements.Builder? current;

        /// <summary>
        /// Every element handler starts here. Outside a Document it raises a Syntax error that
        /// names the element.
        /// </summary>
        private static Builder Current(ElementRun run) =>
            current ?? throw run.Error($"{run.Element.Name} only works inside a Document block.", null, "Syntax");

        /// <summary>
        /// The target is popped in finally, so an error in a child doesn't leave later elements
        /// writing into a block that has already finished.
        /// </summary>
        private static void Into(ElementRun run, List<Block> target, System.Action body)
        {
            var builder = Current(run);
            builder.Targets.Push(target);
            try { body(); }
            finally { builder.Targets.Pop(); }
        }

        /// <summary>
        /// Helpers and parsers throw with Line == 0 because they don't know the source position.
        /// Such errors are rethrown through run.Error, so they are reported at this element and the
        /// given attribute. Errors that already carry a line pass through unchanged.
        /// </summary>
        private static T Located<T>(ElementRun run, System.Func<T> make, string? attribute = null)
        {
            try { return make(); }
            catch (KScriptException thrown) when (thrown.Line == 0) { throw run.Error(thrown.Words, attribute, thrown.Type); }
        }

        private static List<Inline> Inlines(ElementRun run, string text, bool keepLines = false) =>
            Located(run, () => InlineParser.Parse(text, keepLines));

        /// <summary>
        /// Normalises CRLF, then splits on blank lines, including lines that hold only spaces or
        /// tabs. For example, "a\n\nb\n  \nc" gives three paragraphs: a, b and c. Whitespace-only
        /// parts are skipped. The sequence is lazy, so inline parse errors surface only when it is
        /// enumerated.
        /// </summary>
        private static IEnumerable<Paragraph> Paragraphs(ElementRun run, string text)
        {
            foreach (var part in Regex.Split(text.Replace("\r\n", "\n"), @"\n[ \t]*\n"))
            {
                if (part.Trim().Length == 0) continue;

                yield return new Paragraph { Inlines = Inlines(run, part.Trim()) };
            }
        }

        /// <summary>
        /// The order matters. Style comes first, then title, authors and keywords. The destination
        /// is checked before any child runs, the children build the blocks, and saving happens only
        /// after the builder is cleared.
        /// </summary>
        internal static bool? Document(ElementRun run)
        {
            // There is only one builder slot, so a nested Document is rejected rather than allowed
            // to replace the outer builder.
            if (current is not null) throw run.Error("A Document can't be inside another one.", null, "Syntax");

            // Figure makes image paths relative to this BaseDirectory.
            var doc = new Document { BaseDirectory = run.Module.Directory ?? run.Host.WorkingDirectory };
            // The template must be loaded before the option loop below, because each option
            // changes doc.Style in place.
            Located(run, delegate { return doc.Style = Templates.Get(run.Template("template", "plain")); }, "template");

            // An option's error is prefixed with the option name unless it already starts with it.
            // For example, message "bad value" for option "font" becomes "font: bad value".
            foreach (var option in DocumentStyle.Options)
                if (run.Has(option))
                    try { doc.Style.Set(option, run.Template(option)); }
                    catch (KScriptException thrown) when (thrown.Line == 0)
                    { throw run.Error(thrown.Message.StartsWith(option, StringComparison.Ordinal) ? thrown.Message : $"{option}: {thrown.Message}", option, thrown.Type); }

            doc.Title = Blank(run.Template("title"));
            doc.Subtitle = Blank(run.Template("subtitle"));
            doc.Date = Blank(run.Template("date"));

            // Names are separated by semicolons, with empty entries dropped, so "Ann; Bo;" gives
            // two authors. Author elements in the body add more after these.
            foreach (var name in (run.Template("author") ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                doc.Authors.Add(new Author { Name = name });

            doc.Keywords.AddRange(NameList.Names(run.Template("keywords")));

            // Checked before the children run, so a Document with nowhere to go fails before any
            // body work is done.
            var into = run.Has("into") ? run.VariableName("into", true) : null;
            var to = run.Template("to");
            if (into is null && string.IsNullOrWhiteSpace(to))
                throw run.Error("Document needs to: (where to save it, such as to: \"paper.pdf\") or into: (a variable to keep it in).", null, "Syntax");

            // The root target is doc.Blocks. The builder is installed only after all attribute
            // checks, so an error above leaves no builder behind.
            var builder = new Builder { Doc = doc };
            builder.Targets.Push(doc.Blocks);
            current = builder;

            // Clearing current in finally means a failed Document doesn't make the next one on
            // this thread look nested.
            try { run.RunChildren(); }
            finally { current = null; }

            var document = new DocumentValue(doc);

            // Saves to each listed path in order, with errors attributed to to:. If a save fails,
            // the into: variable is never declared.
            if (!string.IsNullOrWhiteSpace(to))
                foreach (var path in OutputPaths(to!))
                    _ = Located(run, delegate { document.Save(run.Host, path, run.Module.Directory); return true; }, "to");

            if (into is not null) run.Scope.Declare(into, document);

            return null;
        }

        // A path that is empty after unquoting is dropped.
        internal static List<string> OutputPaths(string to) =>
            NameList.Names(to).Select(Unquote).Where(path => path.Length > 0).ToList();

        /// <summary>
        /// Strips one pair of enclosing quotes, then trims, so a quoted empty path becomes "" and
        /// OutputPaths drops it.
        /// </summary>
        private static string Unquote(string s) => Quotes.UnquoteWhole(s).Trim();

        /// <summary>
        /// Returns null for null or whitespace-only text and trims anything else. For example, "  "
        /// gives null and " x " gives "x".
        /// </summary>
        private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>
        /// Adds to the document's author list directly, not to the current target, so where the
        /// element sits in the body does not matter.
        /// </summary>
        internal static bool? Author(ElementRun run)
        {
            Current(run).Doc.Authors.Add(new Author
            {
                Name = run.Text(),
                Affiliation = Blank(run.Template("affiliation")),
                Email = Blank(run.Template("email"))
            });
            return null;
        }

        /// <summary>
        /// Goes to doc.Abstract rather than the current target. Several Abstract elements
        /// accumulate in order.
        /// </summary>
        internal static bool? Abstract(ElementRun run)
        {
            Current(run).Doc.Abstract.AddRange(Paragraphs(run, run.Text()));
            return null;
        }

        /// <summary>
        /// Counts the sections enclosing the one being opened, so the deepest allowed Section has
        /// five others around it.
        /// </summary>
        internal const int MaxSectionDepth = 6;

        /// <summary>
        /// The section is added to its parent before its children run, so it keeps the position
        /// where it was written. With six enclosing sections SectionDepth is 6, and the depth check
        /// rejects it.
        /// </summary>
        internal static bool? Section(ElementRun run)
        {
            var builder = Current(run);
            if (builder.SectionDepth >= MaxSectionDepth)
                throw run.Error($"Sections go {MaxSectionDepth} levels deep at most, and this one is inside {builder.SectionDepth} others. Put it next to the section it is in.", null, "Syntax");

            var section = new Section
            {
                Title = Inlines(run, run.RequiredTemplate("title")),
                Id = Blank(run.Template("id")),
                Numbered = run.Flag("numbered", true),
                NewPage = run.Flag("new_page", false)
            };

            builder.Target.Add(section);
            // Incremented before the children run and decremented in finally, so an error inside
            // restores the count for sibling sections.
            builder.SectionDepth++;
            try { Into(run, section.Blocks, () => run.RunChildren()); }
            finally { builder.SectionDepth--; }

            return null;
        }

        /// <summary>
        /// With lines: true the whole body becomes one paragraph that keeps its line breaks and has
        /// no indent. Otherwise the body is split into paragraphs at blank lines.
        /// </summary>
        internal static bool? Paragraph(ElementRun run)
        {
            var builder = Current(run);
            var text = run.Text();
            var lines = run.Flag("lines", false);
            var align = run.Has("align") ? Located(run, () => Units.Align(run.Template("align")), "align") : (PaperAlign?)null;

            List<Paragraph> group = lines
                ? [new Paragraph { Inlines = Inlines(run, text, keepLines: true), KeepLines = true, NoIndent = true }]
                : Paragraphs(run, text).ToList();

            // The alignment applies to every paragraph from this element. The id goes only on the
            // first, so the anchor points at the start.
            for (var i = 0; i < group.Count; i++)
            {
                group[i].Align = align;
                if (i == 0) group[i].Id = Blank(run.Template("id"));
                builder.Target.Add(group[i]);
            }

            return null;
        }

        /// <summary>
        /// The parsed blocks are added to the current target, so Markdown content nests at the
        /// point where the element is written.
        /// </summary>
        internal static bool? Markdown(ElementRun run)
        {
            Builder builder = Current(run);

            IList<Block> blocks;

            if (run.Has("path"))
            {
                var source = Located(run, () => run.Host.ResolvePath(run.Template("path")!, run.Module.Directory), "path");
                // Checked explicitly, so a missing file is reported as an IO error on path:
                // instead of failing inside the reader.
                if (!File.Exists(source))
                    throw run.Error($"There is no Markdown file at {source}.", "path", "IO");

                // The file variant passes true as Parse's second argument, while inline body text
                // uses the one-argument call.
                blocks = Located(run, () => MarkdownBlocks.Parse(DependencyTrace.ReadText(source), true), "path");
            }
            else
                blocks = Located(run, () => MarkdownBlocks.Parse(run.Text()));

            builder.Target.AddRange(blocks);
            return null;
        }

        /// <summary>
        /// Takes the LaTeX source from path:, then value:, then the body text, in that order of
        /// precedence.
        /// </summary>
        internal static bool? Latex(ElementRun run)
        {
            Builder builder = Current(run);

            // Remembers which attribute supplied the text, so parse errors point at it. When the
            // source is the body text, it stays null.
            string? written = null;
            var latex = Raw();

            string? Raw()
            {
                if (run.Has("path"))
                {
                    written = "path";
                    var source = Located(run, () => run.Host.ResolvePath(run.Template("path")!, run.Module.Directory), "path");
                    if (!File.Exists(source))
                        throw run.Error($"There is no LaTeX file at {source}.", "path", "IO");

                    return DependencyTrace.ReadText(source);
                }

                if (run.Has("value"))
                {
                    written = "value";
                    // value: accepts a FencedFile of type latex or a plain string. Anything else
                    // is a Type error.
                    return run.Eval("value") switch
                    {
                        FencedFile { TypeName: "latex" } f => f.ToText(),
                        string s => s,
                        _ => throw run.Error("value: takes a latex value, such as a function that returns a latex block.", "value", "Type")
                    };
                }

                return run.Text();
            }

            builder.Target.AddRange(Located(run, () => LatexBlocks.Parse(latex), written));
            return null;
        }

        internal static bool? List(ElementRun run)
        {
            var builder = Current(run);
            // Style words are matched case-insensitively after lowercasing, so "Numbered" maps to
            // Number. Unknown words are rejected.
            var style = run.Template("style", "bullet").ToLowerInvariant() switch
            {
                "number" or "numbered" or "decimal" => ListStyle.Number,
                "letter" or "alpha" => ListStyle.Letter,
                "roman" => ListStyle.Roman,
                "bullet" => ListStyle.Bullet,
                var rejected => throw run.Error($"style: '{rejected}' should be bullet, number, letter or roman.", "style", "Argument")
            };

            // Numbering starts at 1 unless start: gives another integer.
            var list = new ListBlock { Style = style, Start = run.Has("start") ? Values.ToInt(run.Eval("start"), "List start") : 1 };

            // A List written inside another one goes inside the Item it belongs to.
            if (builder.Lists.Count > 0 && builder.Targets.Peek() is null)
            {
                // A null on top of Targets is the marker an enclosing List pushes, so this List
                // was written directly inside another. It joins the outer list's last Item, and it
                // is an error if that list has no Item yet.
                var outer = builder.Lists.Peek();
                if (outer.Items.Count == 0) throw run.Error("A List inside a List goes after the Item it belongs to.", null, "Syntax");

                outer.Items[^1].Blocks.Add(list);
            }
            else builder.Target.Add(list);

            // The null target marks the List's own body. Items reach the list through the Lists
            // stack instead of Target. Both stacks are popped in finally.
            builder.Lists.Push(list);
            builder.Targets.Push(null!);
            try { run.RunChildren(); }
            finally { builder.Targets.Pop(); builder.Lists.Pop(); }

            return null;
        }

        /// <summary>
        /// Appends to the innermost open List. A List written after this Item nests inside it
        /// through the marker check in List.
        /// </summary>
        internal static bool? Item(ElementRun run)
        {
            var list = Current(run).Lists.Peek();
            var item = new ListItem();

            // The body becomes one or more paragraphs, split at blank lines.
            item.Blocks.AddRange(Paragraphs(run, run.Text()));

            list.Items.Add(item);
            return null;
        }

        internal static bool? Table(ElementRun run)
        {
            Builder builder = Current(run);

            // Rules default to the document style's table rules, and size: scales the table from a
            // default of 1.0.
            var table = new Table
            {
                Id = Blank(run.Template("id")),
                Caption = run.Has("caption") ? Inlines(run, run.Template("caption")!) : null,
                Rules = run.Has("rules") ? Located(run, () => Units.Rules(run.Template("rules")), "rules") : builder.Doc.Style.TableRules,
                Scale = run.Number("size", 1.0)
            };

            // Width entries are flattened one level, so [1, [2, 3]] gives widths 1, 2 and 3.
            if (run.Has("widths"))
                foreach (var width in run.EvalList("widths").SelectMany(item => item is List<object> nested ? nested : [item]))
                    table.Widths.Add(Values.ToNumber(width, "Table widths"));

            // rows: builds the whole table from data. Without it, only align: is read here,
            // through the same argument reader with an empty row list, and Row children supply the
            // rows.
            if (run.Has("rows")) FromRows(run, table);
            else if (run.Has("align"))
                table.Align.AddRange(AlignWords(TableArguments.Read(new List<object>(), null, run.Eval("align"), false, (m, a) => run.Error(m, a, "Argument")).Align));

            builder.Target.Add(table);

            // The enclosing table is saved and restored, so a Row after a nested Table still goes
            // into the outer one.
            Table? outer = builder.Table;
            builder.Table = table;
            try { run.RunChildren(); }
            finally { builder.Table = outer; }

            return null;
        }

        /// <summary>
        /// header: defaults to true. Headings become plain text inlines without markup parsing,
        /// while data cells are formatted and then parsed as inline markup.
        /// </summary>
        private static void FromRows(ElementRun run, Table table)
        {
            var data = TableArguments.Read(run.Eval("rows"), run.Has("columns") ? run.Eval("columns") : null, run.Has("align") ? run.Eval("align") : null, run.Flag("header", true), (message, argument) => run.Error(message, argument, "Argument"));

            if (data.Headings is not null)
            {
                var row = new TableRow { Header = true };
                foreach (var heading in data.Headings)
                    row.Cells.Add(new TableCell { Inlines = [new TextInline(heading)] });

                table.Rows.Add(row);
            }

            foreach (var source in data.Cells)
            {
                var row = new TableRow();
                foreach (var value in source)
                    row.Cells.Add(new TableCell { Inlines = InlineParser.Parse(Format(value)) });

                table.Rows.Add(row);
            }

            // Asks the parsed arguments for one alignment word per column index, from 0 to
            // ColumnCount − 1.
            table.Align.AddRange(AlignWords(Enumerable.Range(0, data.ColumnCount).Select(data.AlignOf)));
        }

        /// <summary>
        /// Any word other than right or center, including unknown ones, becomes Left.
        /// </summary>
        private static IEnumerable<ColumnAlign> AlignWords(IEnumerable<string> words) =>
            words.Select(w => w switch { "right" => ColumnAlign.Right, "center" => ColumnAlign.Center, _ => ColumnAlign.Left });

        /// <summary>
        /// Nulls give an empty cell, doubles are formatted below, and every other value goes
        /// through Values.ToStr.
        /// </summary>
        private static string Format(object? value) =>
            value switch
            {
                null => string.Empty,
                // Figures with separators and no pointless decimals: a row that reads 1200.0 looks broken.
                double number => number.ToString(System.Math.Abs(number - System.Math.Round(number)) < 1e-9 ? "#,0" : "#,0.##", CultureInfo.InvariantCulture),
                _ => Values.ToStr(value)
            };

        /// <summary>
        /// Uses the table recorded by the enclosing Table element. The body is read as one Markdown
        /// table row, and header: defaults to false.
        /// </summary>
        internal static bool? Row(ElementRun run)
        {
            Table table = Current(run).Table;

            var text = run.Text();
            table.Rows.Add(Located(run, () => MarkdownBlocks.Row(text, run.Flag("header", false), cell => InlineParser.Parse(cell))));
            return null;
        }

        internal static bool? Figure(ElementRun run)
        {
            Builder builder = Current(run);

            // A width of 0 means no width was given.
            var width = 0.0;
            if (run.Has("width"))
            {
                var symbolic = run.Eval("width");
                var text = Values.ToStr(symbolic).Trim();
                // A trailing percent sign divides by 100, so '60%' gives 0.6, while a bare 0.6
                // stays 0.6. '150%' gives 1.5 and 0 gives 0, and the range check rejects both.
                width = text.EndsWith("%", StringComparison.Ordinal) ? Values.ToNumber(text.TrimEnd('%'), "Figure width") / 100.0 : Values.ToNumber(symbolic, "Figure width");

                if (width <= 0 || width > 1)
                    throw run.Error($"width: {text} should be a share of the text width from 0 to 1, such as 0.6 or '60%'.", "width", "Argument");
            }

            var src = run.RequiredTemplate("path");
            // The full path is used to load the image, and the stored Source is that path relative
            // to the document's base directory.
            var full = Located(run, () => run.Host.ResolvePath(src, run.Module.Directory), "path");

            var figure = new Figure
            {
                Source = Path.GetRelativePath(builder.Doc.BaseDirectory, full),
                Caption = run.Has("caption") ? Inlines(run, run.Template("caption")!) : null,
                Id = Blank(run.Template("id")),
                Width = width,
                // Decoded up front, so a file that cannot be read fails under the figure's name and
                // not as a stray error half way through the render.
                Image = Located(run, () => ImageData.Load(full), "path")
            };

            builder.Target.Add(figure);
            return null;
        }

        /// <summary>
        /// Keeps the raw LaTeX next to the parsed node. Parsing here means a formula error is
        /// reported at this element. Numbering is on by default.
        /// </summary>
        internal static bool? Math(ElementRun run)
        {
            Builder builder = Current(run);
            var latex = run.Text();

            builder.Target.Add(new MathBlock
            {
                Latex = latex,
                Node = Located(run, () => MathParser.Parse(latex)),
                Id = Blank(run.Template("id")),
                Numbered = run.Flag("numbered", true)
            });
            return null;
        }

        /// <summary>
        /// The body is stored verbatim, with no inline parsing, so markup characters in code
        /// survive.
        /// </summary>
        internal static bool? Code(ElementRun run)
        {
            Current(run).Target.Add(new CodeBlock
            {
                Text = run.Text(),
                Language = Blank(run.Template("language")),
                Id = Blank(run.Template("id"))
            });
            return null;
        }

        /// <summary>
        /// The attribution comes from by:, and the body is split into paragraphs at blank lines.
        /// </summary>
        internal static bool? Quote(ElementRun run)
        {
            var quote = new Quote { Attribution = Blank(run.Template("by")) };
            quote.Blocks.AddRange(Paragraphs(run, run.Text()));

            Current(run).Target.Add(quote);
            return null;
        }

        internal static bool? Contents(ElementRun run)
        {
            // depth: is raised to at least 1, so 0 or a negative value gives 1. Without depth: it
            // is 3, and the title defaults to "Contents".
            Current(run).Target.Add(new Contents { Title = run.Template("title", "Contents")!, Depth = run.Has("depth") ? System.Math.Max(1, Values.ToInt(run.Eval("depth"), "Contents depth")) : 3 });
            return null;
        }

        /// <summary>
        /// BibTeX entries are stored in the document-wide doc.Sources map by key, not in the
        /// Bibliography block, and a repeated key keeps the last entry read.
        /// </summary>
        internal static bool? Bibliography(ElementRun run)
        {
            Builder builder = Current(run);
            var bibliography = new Bibliography { Title = run.Template("title", "References")! };

            // Records before the children run, so a Source written inside the Bibliography joins it.
            if (run.Has("path"))
            {
                var source = Located(run, () => run.Host.ResolvePath(run.Template("path")!, run.Module.Directory), "path");
                if (!File.Exists(source))
                    throw run.Error($"There is no BibTeX file at {source}.", "path", "IO");

                foreach (var entry in Located(run, () => BibTex.Parse(DependencyTrace.ReadText(source)), "path"))
                    builder.Doc.Sources[entry.Key] = entry;
            }

            builder.Target.Add(bibliography);
            builder.Bibliography = bibliography;

            // No target is pushed, so blocks added by the children go into the same list as the
            // Bibliography block, after it.
            run.RunChildren();
            return null;
        }

        /// <summary>
        /// The key is the trimmed id:, and the type defaults to misc when type: is blank or absent.
        /// </summary>
        internal static bool? Source(ElementRun run)
        {
            Builder builder = Current(run);
            var source = new Source
            {
                Key = run.RequiredTemplate("id").Trim(),
                Type = Blank(run.Raw("type")) ?? "misc"
            };

            // Every other attribute is part of the record.
            foreach (var attribute in run.Element.Attributes)
                if (attribute.Name is not ("id" or "type"))
                    source.Fields[attribute.Name] = run.Template(attribute.Name)!;

            // A definition later in the document replaces an earlier one.
            builder.Doc.Sources[source.Key] = source;
            return null;
        }

        internal static bool? PageBreak(ElementRun run)
        {
            Current(run).Target.Add(new PageBreak());
            return null;
        }

        /// <summary>
        /// height: is required and converted by Units.Length, with conversion errors attributed to
        /// height:.
        /// </summary>
        internal static bool? VSpace(ElementRun run)
        {
            Current(run).Target.Add(new Spacer { Height = Located(run, () => Units.Length(run.RequiredTemplate("height")), "height") });
            return null;
        }

        internal static bool? Rule(ElementRun run)
        {
            Current(run).Target.Add(new Rule());
            return null;
        }

        // -- correspondence ------------------------------------------------------------------

        internal static string Today() => DateTime.Today.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);

        /// <summary>
        /// A literal backslash-n in attribute text becomes a real line break. For example, "1 High
        /// St\nTown" written with a backslash sequence gives two lines. Line breaks are kept and
        /// there is no indent.
        /// </summary>
        private static Paragraph Lines(string text, PaperAlign align, double spaceBefore = 0, bool bold = false) =>
            new() { Inlines = InlineParser.Parse(text.Replace("\\n", "\n"), keepLines: true), Align = align, KeepLines = true, NoIndent = true, SpaceBefore = spaceBefore, Bold = bold };

        /// <summary>
        /// Adds blocks in a fixed order: sender on the right, date on the right, recipient, bold
        /// subject and opening, then the children, then closing and signature. Letter pushes no
        /// target, so the body lands in the same list between opening and closing.
        /// </summary>
        internal static bool? Letter(ElementRun run)
        {
            var blocks = Current(run).Target;

            // A sender's address goes at the head (right top).
            var from = Blank(run.Template("from"));
            if (from is not null) blocks.Add(Lines(from, PaperAlign.Right));

            // Without date: the date is today's. It gets space before it only when a sender block
            // sits above it.
            blocks.Add(Lines(Blank(run.Template("date")) ?? Today(), PaperAlign.Right, from is null ? 0 : 6));

            var to = Blank(run.Template("to"));
            if (to is not null) blocks.Add(Lines(to, PaperAlign.Left, 12));

            var subject = Blank(run.Template("subject"));
            if (subject is not null) blocks.Add(Lines(subject, PaperAlign.Left, 12, true));

            var opening = Blank(run.Template("opening"));
            if (opening is not null) blocks.Add(Lines(opening, PaperAlign.Left, 6));

            run.RunChildren();

            var closing = Blank(run.Template("closing"));
            if (closing is not null) blocks.Add(Lines(closing, PaperAlign.Left, 6));

            // Looser above the signature, room for a pen on a printed letter.
            var signature = Blank(run.Template("signature"));
            if (signature is not null) blocks.Add(Lines(signature, PaperAlign.Left, 36));

            return null;
        }

        // -- invoices ------------------------------------------------------------------------

        private static readonly Dictionary<string, string> Symbols = new(StringComparer.OrdinalIgnoreCase)
        {
            ["GBP"] = "£", ["USD"] = "$", ["EUR"] = "€", ["JPY"] = "¥", ["CNY"] = "¥", ["INR"] = "₹",
            ["AUD"] = "A$", ["CAD"] = "C$", ["NZD"] = "NZ$", ["CHF"] = "CHF\u00A0", ["SEK"] = "kr\u00A0", ["NOK"] = "kr\u00A0", ["DKK"] = "kr\u00A0"
        };

        /// <summary>
        /// Symbol lookup ignores case. An unknown three-letter alphabetic code is uppercased and
        /// followed by a no-break space, and any other string is used as given. JPY has no
        /// decimals. For example, Money(-1234.5, "usd") gives "−$1,234.50", and Money(1000, "xyz")
        /// gives "XYZ", a no-break space, then "1,000.00".
        /// </summary>
        internal static string Money(double amount, string currency)
        {
            var symbol = Symbols.TryGetValue(currency, out var known)
                ? known
                : currency.Length == 3 && currency.All(char.IsLetter) ? currency.ToUpperInvariant() + "\u00A0" : currency;

            var places = currency.Equals("JPY", StringComparison.OrdinalIgnoreCase) ? "#,0" : "#,0.00";
            return (amount < 0 ? "−" : string.Empty) + symbol + System.Math.Abs(amount).ToString(places, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the value of the first listed key that is present and non-null. For example,
        /// {qty: 2} with keys quantity and qty gives 2, and it returns null if none match.
        /// </summary>
        private static object? Field(Dictionary<string, object?> item, params string[] keys) =>
            keys.Select(k => item.TryGetValue(k, out var v) ? v : null).FirstOrDefault(v => v is not null);

        /// <summary>
        /// Lays out a large accent-coloured title, a two-column table with the sender and invoice
        /// details, an optional Bill to block, the line-item table with totals, and optional notes.
        /// </summary>
        internal static bool? Invoice(ElementRun run)
        {
            Builder builder = Current(run);
            var blocks = builder.Target;
            var currency = Blank(run.Template("currency")) ?? "GBP";

            // Checked before any block is added. Each item's shape is checked later, inside the
            // loop.
            if (run.Eval("items") is not List<object> rows)
                throw run.Error("items: should be a list of maps such as { description: 'Consulting', quantity: 3, price: 450 }.", "items", "Argument");

            blocks.Add(new Paragraph
            {
                Inlines = [new TextInline(Blank(run.Template("title")) ?? "Invoice")],
                Bold = true, Scale = 2, NoIndent = true, Align = PaperAlign.Left, Color = builder.Doc.Style.Accent
            });

            var details = new List<string>();
            var number = Blank(run.Template("number"));
            if (number is not null) details.Add("**Invoice number:** " + number);
            details.Add("**Date:** " + (Blank(run.Template("date")) ?? Today()));
            var due = Blank(run.Template("due"));
            if (due is not null) details.Add("**Due:** " + due);

            // Borderless and split into two equal columns: sender on the left, details on the
            // right.
            var header = new Table { Rules = TableRules.None };
            header.Widths.AddRange([1.0, 1.0]);
            header.Align.AddRange([ColumnAlign.Left, ColumnAlign.Right]);
            var headerRow = new TableRow();
            headerRow.Cells.Add(new TableCell { Inlines = InlineParser.Parse((Blank(run.Template("from")) ?? string.Empty).Replace("\\n", "\n"), keepLines: true) });
            headerRow.Cells.Add(new TableCell { Inlines = InlineParser.Parse(string.Join("\n", details), keepLines: true) });
            header.Rows.Add(headerRow);
            blocks.Add(header);

            var to = Blank(run.Template("to"));
            if (to is not null)
            {
                blocks.Add(Lines("**Bill to**", PaperAlign.Left, 6));
                blocks.Add(Lines(to, PaperAlign.Left));
            }

            var lines = new Table { Rules = TableRules.Booktabs };
            // Adds a totals row whose label spans the first three columns and whose amount fills
            // the fourth.
            void Total(string label, double amount, bool bold, bool rule)
            {
                var row = new TableRow { RuleAbove = rule };
                row.Cells.Add(new TableCell { Inlines = [new TextInline(label)], Span = 3, Bold = bold });
                row.Cells.Add(new TableCell { Inlines = [new TextInline(Money(amount, currency))], Bold = bold });
                lines.Rows.Add(row);
            }

            lines.Widths.AddRange([5.0, 1.2, 2.0, 2.0]);
            lines.Align.AddRange([ColumnAlign.Left, ColumnAlign.Right, ColumnAlign.Right, ColumnAlign.Right]);
            var heading = new TableRow { Header = true };
            foreach (var caption in new[] { "Description", "Qty", "Unit price", "Amount" })
                heading.Cells.Add(new TableCell { Inlines = [new TextInline(caption)] });
            lines.Rows.Add(heading);

            var subtotal = 0.0;
            foreach (var raw in rows)
            {
                if (raw is not Dictionary<string, object?> item)
                    throw run.Error("Each of items: should be a map such as { description: 'Consulting', quantity: 3, price: 450 }.", "items", "Argument");

                // Quantity defaults to 1 and price to 0, and an explicit amount overrides quantity
                // × price. For example, {quantity: 3, price: 450} gives 1350, and {amount: 99}
                // gives 99.
                var quantity = Field(item, "quantity", "qty") is { } q ? Values.ToNumber(q, "Invoice quantity") : 1.0;
                var price = Field(item, "price", "unit_price", "rate") is { } p ? Values.ToNumber(p, "Invoice price") : 0.0;
                var amount = Field(item, "amount", "total") is { } a ? Values.ToNumber(a, "Invoice amount") : quantity * price;
                subtotal += amount;

                var row = new TableRow();
                row.Cells.Add(new TableCell { Inlines = InlineParser.Parse(Values.ToStr(Field(item, "description", "item", "name") ?? string.Empty)) });
                row.Cells.Add(new TableCell { Inlines = [new TextInline(Format(quantity))] });
                // The unit price cell is left empty when no price key was given, even though price
                // is then 0.
                row.Cells.Add(new TableCell { Inlines = [new TextInline(Field(item, "price", "unit_price", "rate") is null ? string.Empty : Money(price, currency))] });
                row.Cells.Add(new TableCell { Inlines = [new TextInline(Money(amount, currency))] });
                lines.Rows.Add(row);
            }

            var total = subtotal;
            if (run.Has("tax"))
            {
                var rate = Values.ToNumber(run.Eval("tax"), "Invoice tax");
                // tax: is a percentage, rounded to cents with midpoints away from zero. For
                // example, a subtotal of 1350 at tax 20 gives 270, and a total of 1620. The label
                // shows the rate through Format, so 17.5 reads "17.5%".
                var vat = System.Math.Round(subtotal * rate / 100.0, 2, MidpointRounding.AwayFromZero);
                Total("Subtotal", subtotal, false, true);
                Total((Blank(run.Template("tax_name")) ?? "VAT") + " at " + Format(rate) + "%", vat, false, false);
                total += vat;
                Total("Total", total, true, true);
            }
            else Total("Total", total, true, true);

            // The balance is total minus paid. Overpayment shows as a negative amount with a
            // leading minus sign.
            if (run.Has("paid"))
            {
                var paid = Values.ToNumber(run.Eval("paid"), "Invoice paid");
                Total("Paid", paid, false, false);
                Total("Balance due", total - paid, true, true);
            }

            blocks.Add(new Spacer { Height = 6 });
            blocks.Add(lines);

            var notes = Blank(run.Template("notes"));
            if (notes is not null) blocks.Add(Lines(notes, PaperAlign.Left, 6));

            return null;
        }

        /// <summary>
        /// Holds the state shared by the element handlers during one Document run. It is discarded
        /// when the Document finishes.
        /// </summary>
        private sealed class Builder
        {
            public Document Doc = null!;
            public Table? Table;
            public Bibliography? Bibliography;
            public int SectionDepth;

            /// <summary>
            /// Returns the block list on top of the stack, which is null while the innermost open
            /// element is a List.
            /// </summary>
            public List<Block> Target => Targets.Peek();

            public readonly Stack<List<Block>> Targets = new();
            public readonly Stack<ListBlock> Lists = new();
        }

        /// <summary>
        /// The surface that lays a component's returned source into the current document's block list.
        /// </summary>
        internal sealed class Surface : RenderSurface
        {
            public override string Name => "document";

            /// <summary>A component is only at home inside a Document block.</summary>
            public override bool Active => current is not null;

            /// <summary>A fresh instance for every use.</summary>
            public override Record Instance(ElementRun run, object id, System.Func<Record?, Record> make) => make(null);

            /// <summary>
            /// Values that are not component source are ignored. The source is filled with LaTeX
            /// escaping, then parsed as LaTeX or Markdown depending on the component, and appended
            /// to the current target.
            /// </summary>
            public override void Returned(ElementRun run, object? value)
            {
                if (value is not ComponentSource component)
                    return;

                current!.Target.AddRange(Located(run, () =>
                {
                    var source = component.Fill(run.Interpreter, LatexText.Escape);
                    return component.Latex ? LatexBlocks.Parse(source) : MarkdownBlocks.Parse(source);
                }));
            }
        }
    }
}

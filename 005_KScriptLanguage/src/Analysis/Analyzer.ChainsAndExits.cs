using KScript.Metadata;
using KScript.Projects;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    /// <summary>
    /// What the checker cannot tell about a parameter, said as the type a strict file needs for it.
    /// </summary>
    private string UnprovenParameter(Symbol symbol)
    {
        if (symbol.ParameterType != null) return null;
        if (symbol.DeclaringElement.Name == "fn" && functionParameters.TryGetValue(symbol.DeclaringElement, out var names) && names.Contains(symbol))
        {
            // The message is skipped when a KS6007 diagnostic already sits on this declaration, so
            // the same spot isn't reported twice.
            return symbol.Shape.IsVague && result.Diagnostics.All(d => d.Code != "KS6007" || !d.Span.Equals(symbol.DeclarationSpan))
                ? $"Give {symbol.Name} a type, such as {symbol.Name}: string. In a strict file every parameter has one."
                : null;
        }

        return symbol.Shape.IsVague
            ? $"The checker can't tell what {symbol.Name} is here. In a strict file it needs a type: write fn({symbol.Name}: string) => ..., or call the function on a list whose items have a type."
            : Unproven(symbol.Shape, symbol.Name, declared: false);
    }

    // A strict file: a function that gives a value without a declared result type needs one when
    // the checker cannot tell what it gives back.
    private string UnprovenResult(Symbol symbol)
    {
        var fn = symbol.DeclaringElement;
        // A `returns` or `signature` attribute already states the result.
        if (fn.Name != "fn" || fn.GetAttribute("returns") != null || fn.GetAttribute("signature") != null) return null;
        if (!GivesValue(fn)) return null;

        if (symbol.ReturnShape.IsVague)
            return $"The checker can't tell what {symbol.Name} gives back. In a strict file write it: fn {symbol.Name}(...): string.";
        if (symbol.ReturnShape.Type == "list" && (symbol.ReturnShape.Element == null || symbol.ReturnShape.Element.IsVague))
            return $"The checker can't tell what the items of the list {symbol.Name} gives back are. In a strict file write it: fn {symbol.Name}(...): string[].";
        return null;

        // A function gives a value through its `value` attribute or through its body.
        static bool GivesValue(MarkupElement fn)
        {
            if (fn.GetAttribute("value") != null) return true;
            return Statements(fn).Any();
        }
    }

    private static string Unproven(TypeShape shape, string name, bool declared = false)
    {
        // A written type already answers what the checker can't tell.
        if (declared) return null;
        // No shape at all counts as starting from null.
        if (shape == null || shape.Type == "null")
            return $"{name} starts as null, so the checker can't tell what it holds. In a strict file write its type: {name}: string? = null.";
        if (shape.IsVague)
            return $"The checker can't tell what {name} holds. In a strict file write its type, such as {name}: string = ..., or give it a value whose type is known.";
        if (shape.Type is "list" or "set" && (shape.Element == null || shape.Element.IsVague))
            return $"The checker can't tell what the items of {name} are. In a strict file write the item type, such as {name}: string[] = [].";
        return null;
    }

    private void CheckElse(MarkupElement e, MarkupElement previous, bool markupMode)
    {
        if (Kind != DocumentKind.Script || markupMode || e.Name is not ("else" or "elif"))
            return;
        if (previous == null || previous.Name is not ("if" or "elif"))
            return;

        var earlier = ChainBefore(e);
        if (earlier == null)
            return;

        // The nearest enclosing function or loop decides the exit. A loop inside a function takes
        // `continue`, not `return`.
        var function = e.Ancestors().FirstOrDefault(a => a.Name == "fn" || (catalog.GetElement(a.Name)?.IsLoop ?? false));
        var exit = function == null ? null : function.Name == "fn" ? "return" : "continue";
        var whole = earlier.All(EndsWithExit);
        // Unless the earlier branches already exit, the fix adds an exit, which needs an enclosing
        // function or loop.
        if (!whole && exit == null)
            return;

        // Fixable when every branch before it already ends early, or when the chain is the last
        // statement of the function or loop body.
        var fix = whole || (e.Parent == function && IsLastStatement(ChainEnd(e)))
            ? EarlyExitFix(e, previous, earlier, whole ? null : exit) : null;
        bool code = result.Markup.Syntax == SourceSyntax.Code;
        string cond = code ? "if" : "<if>";
        // In code an `elif` element can be spelled `else if`, with its name span covering just
        // `else`; the message then uses the spelling the file has.
        string name = !code ? "<" + e.Name + ">" : e.Name == "elif" && source[e.NameSpan] == "else" ? "else if" : e.Name;
        string message = e.Name == "else"
            ? Capital(name) + " isn't needed: the branches before it already end early, so its body can go after the " + cond + "."
            : Capital(name) + " can be a separate " + cond + ": the branches before it already end early.";
        if (!whole)
        {
            var with = exit == "return" ? "return early" : "continue (or break) early";
            message = $"Avoid {name}: {with} from the {cond} branch and write the rest after it.";
        }
        Report(e.NameSpan, DiagnosticSeverity.Information, "KS6001", message, fix == null ? null : new[] { fix });
    }

    /// <summary>
    /// A file that declares more than one type, enum or error type: each but the one the file is
    /// named for is offered a move to a file of its own.
    /// </summary>
    private void CheckOneTypePerFile()
    {
        if (Kind != DocumentKind.Script || directory == null) return;
        var root = result.Markup.RootElements.FirstOrDefault();
        if (root == null) return;

        var declarations = root.ChildElements
            .Where(e => IsTypeElement(e) || IsKScriptElementName(e, "enum") || IsKScriptElementName(e, "error"))
            .Where(e => !string.IsNullOrWhiteSpace(e.GetAttributeValue("name")))
            .ToList();
        if (declarations.Count < 2) return;

        var project = ProjectFor(out var projectDirectory);
        // Without a `kscript.json` above the file there is no directory to move declarations into.
        if (projectDirectory == null) return;

        // `.ks.xml` is taken as one extension. `GetExtension` would give only `.xml` and leave
        // `shapes.ks` as the stem of `shapes.ks.xml`.
        var extension = result.Path.EndsWith(".ks.xml", System.StringComparison.OrdinalIgnoreCase)
            ? ".ks.xml" : System.IO.Path.GetExtension(result.Path);
        var stem = System.IO.Path.GetFileName(result.Path);
        stem = stem[..^extension.Length];

        // The declaration a file is named for stays; the rest each move to a file of their own.
        var kept = declarations.FirstOrDefault(e => KebabName(e.GetAttributeValue("name").Trim().TrimStart('$')) == stem) ?? declarations[0];
        var keptName = kept.GetAttributeValue("name").Trim().TrimStart('$');
        foreach (var declaration in declarations.Where(e => e != kept))
        {
            var declared = declaration.GetAttributeValue("name").Trim().TrimStart('$');
            var directory = IsModelElement(declaration) ? "models" : IsKScriptElementName(declaration, "error") ? "errors" : "types";
            // The project's configured folder replaces the default one when there is a project,
            // e.g. `types/user-profile.ks`.
            var target = (project?.PathFor(directory) ?? directory).Trim('/', '\\') + "/" + KebabName(declared) + extension;
            var kind = IsModelElement(declaration) ? "model" : IsKScriptElementName(declaration, "enum") ? "enum" : IsKScriptElementName(declaration, "error") ? "error type" : "type";
            var fix = DeclarationMove.Fix(
                "Move " + declared + " to " + target, result.Path, result.Source, result.Markup, declaration,
                System.IO.Path.Combine(projectDirectory, target), true);
            // The move is offered only while the target file doesn't exist yet.
            Report(TrimmedSpan(declaration.GetAttribute("name").Value), DiagnosticSeverity.Information, "KS6008", $"This file already declares {keptName}. Give each type its own file: move the {kind} {declared} to {target} and import it where it is used.",
                fix == null || files.FileExists(System.IO.Path.Combine(projectDirectory, target)) ? null : new[] { fix });
        }
    }

    private ProjectConfig ProjectFor(out string projectDirectory)
    {
        for (var directory = this.directory; directory != null; directory = System.IO.Path.GetDirectoryName(directory))
        {
            var config = System.IO.Path.Combine(directory, "kscript.json");
            if (!files.FileExists(config)) continue;

            // The nearest `kscript.json` wins even when it can't be read or parsed. Then the
            // project is null but its directory is still given.
            projectDirectory = directory;
            try
            {
                var text = files.ReadText(config);
                return text == null ? null : ProjectConfig.Parse(text, config);
            }
            catch (ProjectConfigException)
            {
                return null;
            }
        }

        projectDirectory = null;
        return null;
    }

    private static string KebabName(string name) => NameCase.Kebab(name);

    /// <summary>
    /// Tag names such as `&lt;else&gt;` keep their case. `s` must not be empty.
    /// </summary>
    private static string Capital(string s) => s.StartsWith("<", System.StringComparison.Ordinal) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>The <c>if</c> and <c>elif</c> branches before <paramref name="e"/> in its own <c>if</c> chain.</summary>
    private static List<MarkupElement> ChainBefore(MarkupElement e)
    {
        var result = new List<MarkupElement>();
        var current = PreviousElement(e);
        while (current != null && current.Name == "elif")
        {
            // Inserting at the front keeps the branches in source order.
            result.Insert(0, current);
            current = PreviousElement(current);
        }
        // Null when the chain doesn't start with an `if`, e.g. when text breaks it.
        if (current == null || current.Name != "if") return null;
        result.Insert(0, current);
        return result;
    }

    /// <summary>The last branch of <paramref name="e"/>'s <c>if</c>/<c>elif</c>/<c>else</c> chain.</summary>
    private static MarkupElement ChainEnd(MarkupElement e)
    {
        var result = e;
        // The walk stops once an `else` is reached, since nothing after it belongs to the chain.
        // The chain `if`, `elif`, `else`, `if` ends at the `else`.
        for (var current = NextElement(e); current != null && current.Name is "elif" or "else" && result.Name != "else";
            result = current, current = NextElement(current)) { }
        return result;
    }

    /// <summary>Whether nothing follows <paramref name="e"/> in its block.</summary>
    private static bool IsLastStatement(MarkupElement e) => NextElement(e) == null;

    private static MarkupElement PreviousElement(MarkupElement e) => Sibling(e, -1);
    private static MarkupElement NextElement(MarkupElement e) => Sibling(e, +1);

    private static MarkupElement Sibling(MarkupElement e, int step)
    {
        var siblings = e.Parent?.Children;
        if (siblings == null) return null;
        for (var i = siblings.IndexOf(e) + step; i >= 0 && i < siblings.Count; i += step)
        {
            if (siblings[i] is MarkupElement adjacent) return adjacent;
            // Adjacency skips whitespace text and non-element nodes. Non-blank text between two
            // elements ends the search with null.
            if (siblings[i] is MarkupText text && !text.IsWhitespace) return null;
        }
        return null;
    }

    private static MarkupElement LastChildElement(MarkupElement branch)
    {
        MarkupElement result = null;
        foreach (var child in branch.Children)
        {
            // Non-blank text after the last element means the branch doesn't end in an element, so
            // null.
            if (child is MarkupElement element) result = element;
            else if (child is MarkupText text && !text.IsWhitespace) result = null;
        }
        return result;
    }

    private static bool EndsWithExit(MarkupElement branch) => LastChildElement(branch) is { } last && ExitElements.Contains(last.Name);

    /// <summary>Whether every path through <paramref name="block"/>'s body leaves the function.</summary>
    private static bool GuardLeaves(MarkupElement block)
    {
        if (EndsWithExit(block)) return true;

        // An `if` chain that ends in an `else` leaves when every one of its branches does.
        var last = LastChildElement(block);
        if (last?.Name == "else")
        {
            var earlier = ChainBefore(last);
            if (earlier != null && earlier.All(GuardLeaves)) return GuardLeaves(last);
        }
        return false;
    }

    /// <summary>
    /// Adds <paramref name="exit"/> to each earlier branch that does not already end early, then
    /// moves the <c>else</c>'s body after the chain or splits the <c>elif</c> off into its own
    /// <c>if</c>. Edits nothing inside a branch, where the two syntaxes differ in statement ends.
    /// </summary>
    private QuickFix EarlyExitFix(MarkupElement e, MarkupElement previous, List<MarkupElement> earlier, string exit)
    {
        var text = source.Text;
        bool code = result.Markup.Syntax == SourceSyntax.Code;
        // Inserted line breaks follow the file's own style: CRLF if it appears anywhere.
        var newline = text.Contains("\r\n", System.StringComparison.Ordinal) ? "\r\n" : "\n";
        // Everything from the previous branch's end onward gets replaced below, so any non-blank
        // text between the two branches would be lost. No fix is offered then, nor when the start
        // tag isn't closed.
        if (!e.StartTagClosed || !string.IsNullOrWhiteSpace(text[previous.Span.End..e.Span.Start])) return null;
        var indent = LineIndent(earlier[0].Span.Start);
        var changes = new List<TextChange>();

        if (exit != null)
        {
            var insert = code ? exit : "<" + exit + " />";
            foreach (var branch in earlier.Where(b => !EndsWithExit(b)))
            {
                var ending = LastChildElement(branch);
                // A branch that doesn't end in an element gives nowhere to put the exit, so no fix
                // is offered at all.
                if (ending == null) return null;

                if (branch.IsArrowBody)
                {
                    // The body's braces take the indent of the branch's line.
                    var arrow = text.LastIndexOf("=>", branch.ContentSpan.Start, System.StringComparison.Ordinal);
                    // An arrow body becomes a block. Given `=> foo()` on a line indented by two
                    // spaces, it is rewritten as `{`, then `foo()` and the exit indented by four,
                    // then `}` at two.
                    var next = LineIndent(branch.Span.Start) + "  ";
                    changes.Add(new TextChange(
                        TextSpan.FromBounds(arrow, branch.ContentSpan.End),
                        "{" + newline + next + text.Substring(branch.ContentSpan.Start, branch.ContentSpan.Length).TrimEnd() + newline + next + insert + newline + LineIndent(branch.Span.Start) + "}"));
                }
                else
                {
                    // Written after the last statement, on a new line when that statement has a line of its own.
                    var end = InsertionPoint(ending.Span.End, LineOf(ending.Span.Start) != LineOf(branch.Span.Start) ? branch.ContentSpan.End : ending.Span.End, code);
                    // When the last statement shares the branch's line, the exit is appended on
                    // that line after `; ` in code or a space in markup. Otherwise it goes on a
                    // new line with that statement's indent.
                    var gap = LineOf(ending.Span.Start) != LineOf(branch.Span.Start) ? newline + LineIndent(ending.Span.Start) + insert : (code ? "; " : " ") + insert;
                    changes.Add(new TextChange(new TextSpan(end, 0), gap));
                }
            }
        }

        if (e.Name == "else")
        {
            // A self-closing `else` leaves nothing to move. An arrow body is a single expression,
            // placed at the `if`'s indent.
            var content = !e.IsArrowBody
                ? (e.SelfClosing ? string.Empty : Dedent(text[e.ContentSpan.Start..e.ContentSpan.End], indent, newline))
                : indent + text[e.ContentSpan.Start..e.ContentSpan.End].TrimEnd();
            changes.Add(new TextChange(
                TextSpan.FromBounds(previous.Span.End, e.Span.End),
                content.Length == 0 ? string.Empty : newline + content));
            return new QuickFix("Remove the else and put its body after the " + (code ? "if" : "<if>"), changes.ToArray());
        }

        if (code)
        {
            var test = e.GetAttribute("test");
            if (test?.Value == null) return null;
            // Everything from the previous branch's end up to the condition, including `elif` or
            // `else if`, becomes a new line with the chain's indent and `if `.
            changes.Add(new TextChange(
                TextSpan.FromBounds(previous.Span.End, test.Value.SourceSpan.Start),
                newline + indent + "if "));
            return new QuickFix("Change " + (source[e.NameSpan] == "else" ? "else if" : "elif") + " to a separate if", changes.ToArray());
        }
        // In markup both the start tag's name and the end tag's name change.
        changes.Add(new TextChange(TextSpan.FromBounds(previous.Span.End, e.NameSpan.End), newline + indent + "<if"));
        // A self-closing `<elif />` has no end tag name to change.
        if (e.EndNameSpan is { } endNameSpan) changes.Add(new TextChange(endNameSpan, "if"));
        return new QuickFix("Change <elif> to a separate <if>", changes.ToArray());
    }

    /// <summary>
    /// Where an exit added to a branch goes: in code, after its last statement and any comment on
    /// that line, but never past the end of the branch.
    /// </summary>
    private int InsertionPoint(int end, int limit, bool code)
    {
        var text = source.Text;
        if (!code) return end;
        while (end > 0 && (text[end - 1] == ' ' || text[end - 1] == '\t')) end--;

        var next = end;
        while (next < limit && (text[next] == ' ' || text[next] == '\t')) next++;
        // A `//` comment after the statement on the same line moves the point to that line's end.
        // `foo()   // note` gives the offset after `note`. The limit keeps it inside the branch.
        if (next + 1 < limit && text[next] == '/' && text[next + 1] == '/')
        {
            while (next < limit && text[next] is not '\n' and not '\r') next++;
            return next;
        }
        return end;
    }

    private int LineOf(int offset) => source.GetPosition(offset).Line;

    private string LineIndent(int offset)
    {
        var text = source.Text;
        var start = offset;
        while (start > 0 && text[start - 1] != '\n') start--;
        var end = start;
        while (end < text.Length && (text[end] == ' ' || text[end] == '\t')) end++;
        return text[start..end];
    }

    /// <summary>
    /// The lines of <paramref name="content"/> without blank lines at either end, their common
    /// indent replaced by <paramref name="indent"/>.
    /// </summary>
    private static string Dedent(string content, string indent, string newline)
    {
        var lines = content.Replace("\r\n", "\n").Split('\n').Select(l => l.TrimEnd()).ToList();
        while (lines.Count > 0 && lines[0].Length == 0) lines.RemoveAt(0);
        while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        // After the trimming above at least one line is non-blank, so `Min` below has something to
        // take.
        if (lines.Count == 0) return string.Empty;

        // Tabs and spaces each count as one character of indent. Lines `    a` and `      b` with
        // indent `  ` become `  a` and `    b`. Blank inner lines stay empty.
        var shallowest = lines.Where(l => l.Length > 0).Min(l => l.Length - l.TrimStart(' ', '\t').Length);
        var result = new System.Text.StringBuilder();
        for (var i = 0; i < lines.Count; i++)
        {
            if (i > 0) result.Append(newline);
            if (lines[i].Length > 0) result.Append(indent).Append(lines[i][shallowest..]);
        }
        return result.ToString();
    }

    /// <summary>
    /// The columns the rows the <paramref name="rows"/> attribute of <paramref name="e"/>
    /// evaluates to carry, where what they carry is literal enough to say — a query
    /// result, a model, a model collection.
    /// </summary>
    internal TypeShape RowRecord(MarkupElement e, string rows)
    {
        var region = result.Regions.FirstOrDefault(r => r.Element == e && r.Attribute?.Name == rows);
        if (region?.Parse?.Success != true || region.Parse.Root is not { } expression) return null;

        var shape = Infer(expression, region);
        // Only a list gives rows. Any other shape goes straight to `FieldsOf`.
        var row = shape?.Type == "list" ? shape.Element : null;
        // A list of opaque rows says nothing about their columns; the list's own shape (a
        // collection's element attributes) is the better source.
        return row is { Fields.Count: > 0 } ? row : DataColumns.FieldsOf(shape);
    }

    /// <summary>
    /// The column names a data tag is asked for that are not among the columns of its
    /// rows, and a record of each column found.
    /// </summary>
    private void CheckRowColumns()
    {
        foreach (var region in result.Regions.ToList())
        {
            if (region.Element == null || region.Attribute == null || region.Parse?.Success != true) continue;
            if (region.Parse.Root is not { } expression) continue;
            // Falls back to the bare element name when the full name isn't in the catalog.
            var attributes = catalog.GetElement(region.Element.Name) ?? catalog.GetElement(ElementInfo.BareName(region.Element.Name));
            var names = FieldNameType.Of(attributes?.GetAttribute(region.Attribute.Name))?.ItemsOf;
            if (names == null) continue;

            var row = RowRecord(region.Element, names);
            if (row == null) continue;
            // One record per element; a later region of the same element replaces it.
            result.RowRecords[region.Element] = row;

            var columns = row.Fields.Keys.ToArray();
            // Rows from a named source warn. Rows of unknown origin only inform.
            var severity = row.Name != null ? DiagnosticSeverity.Warning : DiagnosticSeverity.Information;
            // Map keys are ignored; only the values name columns.
            var items = expression switch { ListNode list => list.Items.Select(i => i), MapNode map => map.Entries.Select(entry => entry.Value), _ => [] };
            foreach (var value in items)
            {
                // Only plain, non-empty string literals without a template name a column that can
                // be checked.
                if (value is not LiteralNode literal || literal.Kind != LiteralKind.String || literal.Template != null || literal.Value.Length == 0) continue;
                // The span drops one quote character at each end, then maps from the region's text
                // to the file. A literal `"id"` at 10..14 marks 11..13.
                var span = region.Source.ToSource(new TextSpan(value.Span.Start + 1, value.Span.Length - 2));
                CheckColumnName(row.Name ?? "A row", literal.Value, span, "field", columns, severity);
                // A name that isn't a column is left to `CheckColumnName` and gets no record.
                if (!row.Fields.TryGetValue(literal.Value, out var field)) continue;
                result.NamedColumns.Add(new NamedColumn(span, field.Name, row.Name ?? "the rows", "field", field.DeclaredType ?? field.Shape?.Display(), field.Declaration));
                ReferenceField(field, span, false);
            }
        }
    }
}

using System.Text;
using System.Text.RegularExpressions;
using KScript.Language.Rules;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Grammar;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using static KScript.Syntax.Lexer;

namespace KScript.Language.Formatting;

/// <summary>Lays out whitespace and continuation lines without moving a token of the source.</summary>
public static class CodeFormatter
{
    /// <summary>Installed by the formatter corpus: lets the suites prove a stage would rewrite the
    /// semantics, where no real transform is allowed to.
    /// <para>Thread-static, so that a hook installed by one test only tampers with what is formatted
    /// on that test's own thread.</para></summary>
    [ThreadStatic]
    internal static Func<string, string>? Tamper;

    /// <summary>A line comment that stops tidying from here, and one that starts it again. The pair is
    /// what keeps a deliberately laid-out block from being undone file-wide.</summary>
    public const string OffDirective = "kscript-fmt: off";
    public const string OnDirective = "kscript-fmt: on";

    /// <summary>Leaves the statement after this comment exactly as written. The rest of the file is tidied.</summary>
    public const string IgnoreDirective = "kscript-fmt-ignore";

    /// <summary>Formats with every rule on. Input that does not parse is not touched at all.</summary>
    public static FormatResult Format(string text, FormatOptions? options = null) => Format(text, options, DocumentRules.Default);

    /// <summary>Formats under the given document rules, which decide how declaration heads are
    /// wrapped.</summary>
    internal static FormatResult Format(string text, FormatOptions? options, DocumentRules rules)
    {
        options ??= FormatOptions.Default;
        text ??= "";

        // A leading byte order mark is kept out of parsing and the stages and put back on the
        // result. Error spans are moved by its length so they point into the caller's text.
        var bom = text.Length > 0 && text[0] == '\uFEFF' ? "\uFEFF" : "";
        var source = text[bom.Length..];
        var original = CodeParser.Parse(source);
        var existing = original.Diagnostics.FirstOrDefault(d => d.Severity == DiagnosticSeverity.Error);
        if (existing != null)
        {
            var position = original.Source.GetPosition(existing.Span.Start);
            return new FormatResult { Error = $"not formatted: line {position.Line + 1}: {existing.Message}",
                                      ErrorSpan = new TextSpan(existing.Span.Start + bom.Length, existing.Span.Length) };
        }

        // Any other setting follows the file: the ending used by more line breaks wins.
        var eol = options.EndOfLine switch
        {
            EndOfLine.Lf => "\n",
            EndOfLine.CrLf => "\r\n",
            _ => DominantEndOfLine(source)
        };

        // Every stage works on `\n` alone. The chosen ending is put back only on the accepted
        // result.
        var work = source.Replace("\r\n", "\n");
        // fullProblem is why the full rules were refused, reported as a warning when the basic
        // pass is accepted. previousProblem is the basic pass's reason, reported when both are
        // refused.
        string? previousProblem = null, fullProblem = null;
        // Degrade before giving up: retry with only the cheap stages, so a file that trips the
        // full rules still gets the basic layout instead of being refused outright.
        foreach (var full in new[] { true, false })
        {
            var candidate = Run(work, options, full, rules);
            // The hook runs before the meaning check, so a tampered candidate meets the same
            // refusal as a real stage.
            if (Tamper != null) candidate = Tamper(candidate);

            // The result is accepted only when it parses to the same program as the original.
            var tidied = CodeParser.Parse(candidate);
            if (CodeMeaning.Same(original, tidied, out var candidateProblem))
            {
                // The HTML blocks of component scripts are formatted last, under the same rules.
                candidate = FormatComponentHtml(tidied, options, rules);
                // Every `\r\n` was folded to `\n` before the stages ran, so each `\n` now becomes
                // the chosen ending.
                return new FormatResult
                {
                    Text = bom + (eol == "\n" ? candidate : candidate.Replace("\n", eol)),
                    Warning = full ? null
                        : $"only partly formatted: the full rules would change what it does ({fullProblem})."
                          + " Please report it.",
                };
            }
            if (full) fullProblem = candidateProblem;
            else previousProblem = candidateProblem;
        }
        return new FormatResult { Error = $"not formatted: tidying this file would change what it does ({previousProblem})."
                                          + " Please report it." };
    }

    /// <summary>One pass of every layout stage under one rule-set. Without the full rules only the
    /// basic layout runs.</summary>
    private static string Run(string text, FormatOptions options, bool full, DocumentRules rules)
    {
        // Order matters: Expand breaks bodies and statements onto lines, Space works on that
        // shape, and Layout then indents everything at once.
        if (full && (options.StatementPerLine || options.BraceStyle)) text = Expand(text, options);
        if (full && options.Spacing) text = Space(text);
        if (full) text = LayOutEnums(text, options);
        text = Layout(text, options);
        if (full && (options.WrapAttributes || options.WrapStrings || options.WrapChains || options.WrapBodies
                     || options.WrapComments || rules.HasDeclarationRules))
            // Bounded passes: a stage that cannot settle on an answer is not re-run forever.
            for (var pass = 0; pass < 24; pass++)
            {
                // Each wrap is followed by a fresh Layout, so the lines it broke are indented
                // before the next pass measures their width.
                var wrapped = Wrap(text, options);
                if (wrapped != text) wrapped = Layout(wrapped, options);
                if (options.WrapAttributes || rules.HasDeclarationRules)
                {
                    var wrappedHead = WrapDeclarationArguments(wrapped, options, rules);
                    if (wrappedHead != wrapped) wrapped = Layout(wrappedHead, options);
                }
                // A pass that changes nothing ends the loop early. After the 24th pass, the latest
                // text is kept as it is.
                if (wrapped == text) break;
                text = wrapped;
            }
        return text;
    }

    /// <summary>Lays out the value list of an enum on one line when it fits the width, and one value
    /// per line otherwise.</summary>
    private static string LayOutEnums(string text, FormatOptions options)
    {
        var document = CodeParser.Parse(text);
        // Positions come from the parser, so a text that no longer parses after the earlier stages
        // is passed on unchanged.
        if (document.Diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error)) return text;
        var edits = new List<(int start, int end, string replacement)>();
        foreach (var element in document.DescendantElements().Where(e => e.Name == "enum"))
        {
            var values = element.Attributes.FirstOrDefault(a => a.Name == "values");
            if (values == null) continue;
            var open = element.StartTagSpan.End;
            // Only an enum whose start tag is followed at once by `{` is laid out. The list runs
            // to the first `}` after it.
            if (open >= text.Length || text[open] != '{') continue;
            var close = text.IndexOf('}', open);
            if (close < 0) continue;
            var inside = text.Substring(open + 1, close - open - 1);
            // A comment is an argument the attribute will not keep: the joined form
            // stays as written rather than deleting what it says.
            if (inside.Contains("//", StringComparison.Ordinal)
                || inside.Contains("/*", StringComparison.Ordinal)) continue;
            // A value list that EnumValues.Problem objects to is left as written.
            if (EnumValues.Problem("x", values.ValueText) != null) continue;
            var declarations = EnumValues.Read(values.ValueText);
            var elementStart = element.Span.Start;
            var lineStart = elementStart == 0 ? 0 : text.LastIndexOf('\n', elementStart - 1) + 1;
            var indent = text.Substring(lineStart, elementStart - lineStart);
            // Anything but whitespace before the enum on its line leaves it alone, since the width
            // sum below starts from the line's indent.
            if (indent.Any(c => !char.IsWhiteSpace(c))) continue;
            var joined = "{ " + string.Join(", ", declarations) + " }";
            // Tabs count as IndentSize columns each here. Example: indent "\t" with IndentSize 4,
            // an 11-character head up to the brace and a 14-character joined list give 4 + 11 + 14
            // = 29.
            var onLine = indent.Replace("\t", new string(' ', options.IndentSize)).Length
                         + (open - elementStart) + joined.Length;
            var unit = options.UseTabs ? "\t" : new string(' ', options.IndentSize);
            var laidOut = onLine <= options.PrintWidth
                ? joined
                : "{\n" + string.Concat(declarations.Select(w => indent + unit + w + "\n")) + indent + "}";
            if (text.Substring(open, close + 1 - open) != laidOut) edits.Add((open, close + 1, laidOut));
        }
        // Edits are applied from the last to the first so the offsets of earlier ones stay valid.
        for (var i = edits.Count - 1; i >= 0; i--)
            text = text.Substring(0, edits[i].start) + edits[i].replacement + text.Substring(edits[i].end);
        return text;
    }

    /// <summary>Lays out each HTML block of a component script as HTML. Only blocks that format
    /// cleanly and are not covered by an ignore or a tidying-off region are rewritten, each
    /// re-indented to the margin it already had.</summary>
    private static string FormatComponentHtml(MarkupDocument document, FormatOptions options, DocumentRules rules)
    {
        var text = document.Source.Text;
        // Without a "```" fence there is no HTML block to find, so the walk is skipped.
        if (!text.Contains("```", StringComparison.Ordinal)) return text;
        Scan? scan = null;
        var edits = new List<(TextSpan span, string text)>();
        foreach (var entry in ComponentHtmlBlocks(document))
        {
            var block = entry.block;
            // The scan is built once, and only when there is a block.
            scan ??= Read(text);
            // The block's start is an offset in the decoded attribute value, so it is mapped to
            // the source before the verbatim test.
            if (scan.Verbatim[entry.html.ToSource(block.Start)]) continue;
            var formatted = Formatter.Format(block.Value, DocumentKind.Page, options, rules);
            // Only a success counts: anything else leaves the block as it was.
            if (!formatted.Succeeded) continue;
            // Endings and trailing newlines are normalized, so an HTML result equal to the block's
            // value is recognized as unchanged.
            var html = formatted.Text.Replace("\r\n", "\n").TrimEnd('\n');
            if (html == block.Value) continue;
            var bodySpan = entry.html.ToSource(TextSpan.FromBounds(block.ContentStart, block.ContentEnd));
            // Indent with the closing fence's own margin; blank lines stay bare.
            var margin = new StringBuilder();
            // The margin is the run of spaces and tabs right after the body, which is the
            // indentation of the closing fence.
            for (var i = bodySpan.End; i < text.Length && (text[i] == '\t' || text[i] == ' '); i++)
                margin.Append(text[i]);
            // Every written line ends with `\n`, so the closing fence keeps its own line. An empty
            // result empties the body.
            var replacement = html.Length == 0 ? "" : string.Concat(
                html.Split('\n').Select(line => (line.Length == 0 ? "" : margin + line) + "\n"));
            edits.Add((bodySpan, replacement));
        }
        if (edits.Count == 0) return text;
        var result = new StringBuilder(text);
        // Replacements go from the last span to the first so earlier spans stay at their offsets.
        foreach (var edit in edits.OrderByDescending(edit => edit.span.Start))
            result.Remove(edit.span.Start, edit.span.Length).Insert(edit.span.Start, edit.text);
        return result.ToString();
    }

    /// <summary>The string blocks of a file that can carry embedded code: well-formed, not left
    /// verbatim, not the HTML block of a component script, and not declared as plain text.</summary>
    public static IEnumerable<StringBlock> EmbeddableFences(string text)
    {
        var scan = Read(text);
        var componentHtml = ComponentHtmlBlocks(CodeParser.Parse(text))
            .Select(entry => entry.html.ToSource(entry.block.Start)).ToHashSet();
        // A block declared as text or string is excluded unless it names a type.
        return scan.Blocks.Where(block => block.Error == null && !scan.Verbatim[block.Start]
                                          && !componentHtml.Contains(block.Start)
                                          && (block.TypeName != null || block.Language is not ("text" or "string")));
    }

    internal static IEnumerable<(DecodedText html, StringBlock block)> ComponentHtmlBlocks(MarkupDocument document)
    {
        foreach (var element in document.DescendantElements().Where(e => e.Name is "fn" or "return"))
        {
            var value = element.GetAttribute("value")?.Value;
            // For a `return`, the block is looked up on its nearest enclosing `fn`.
            var block = ComponentScript.HtmlBlock(
                element.Name == "fn" ? element : element.Ancestors().FirstOrDefault(e => e.Name == "fn")!,
                value);
            if (block == null || block.Error != null) continue;
            yield return (value!, block);
        }
    }

    // ----- layout ---------------------------------------------------------------

    private static bool Editable(Scan s, int i) => i >= 0 && i < s.Text.Length && s.States[i] == State.Code && !s.Verbatim[i];

    /// <summary>Puts the body of every block on lines of its own, ends statements written together,
    /// and pulls a continuation word (`else`, `catch`) up to the closing brace before it.
    /// Runs before <see cref="Layout"/>, which indents the result.</summary>
    private static string Expand(string text, FormatOptions options)
    {
        var s = Read(text);
        var edits = new Edits();
        for (var i = 0; i < text.Length; i++)
        {
            if (!Editable(s, i)) continue;
            var c = text[i];

            // Only a brace whose partner lies after it is expanded.
            if (options.StatementPerLine && c == '{' && s.IsBlock[i] && s.Match[i] > i)
            {
                var close = s.Match[i];
                var afterBrace = SkipSpaces(text, i + 1);
                var emptyBody = afterBrace == close;

                // The body starts on the line after its opening brace; `{ }` stays as written.
                if (!emptyBody && afterBrace < text.Length && text[afterBrace] != '\n' && s.States[afterBrace] == State.Code)
                    edits.Replace(i + 1, afterBrace - (i + 1), "\n");

                // The closing brace goes on a line of its own.
                if (!emptyBody && Editable(s, close))
                {
                    var lineStart = close - 1;
                    while (lineStart > i && (text[lineStart] == ' ' || text[lineStart] == '\t')) lineStart--;
                    // The spaces before the `}` are replaced by the line break. Nothing is done
                    // when the brace already starts its line.
                    if (lineStart > i && text[lineStart] != '\n') edits.Replace(lineStart + 1, close - lineStart - 1, "\n");
                }
            }
            else if (options.StatementPerLine && c == ';' && !s.InExpression[i])
            {
                // A `;` outside brackets ends its statement: it goes, together with the space around
                // it, and a statement written after it ("a = 1; b = 2") starts a new line.
                var next = SkipSpaces(text, i + 1);
                var endOfLine = next >= text.Length || text[next] == '\n' || text[next] == '}'
                                || s.States[next] == State.LineComment;
                var back = i - 1;
                while (back >= 0 && (text[back] == ' ' || text[back] == '\t')) back--;
                // Example: "a = 1;  b = 2" becomes "a = 1" and "b = 2" on two lines, and "f(); //
                // x" becomes "f() // x".
                edits.Replace(back + 1, next - (back + 1), endOfLine
                    ? (next < text.Length && s.States[next] == State.LineComment ? " " : "")
                    : "\n");
            }
            else if (c == '}' && s.IsBlock[i])
            {
                // A word on the same line right after the brace is left where it is.
                var after = SkipSpaces(text, i + 1);
                // `} else` already on one line stays, and the brace-style pull below is skipped.
                if (after < text.Length && text[after] != '\n'
                    && s.States[after] == State.Code
                    && IsIdentStart(text[after])) continue;

                // A continuation word on a later line is pulled up behind the brace.
                if (options.BraceStyle)
                {
                    var next = i + 1;
                    while (next < text.Length && char.IsWhiteSpace(text[next])) next++;
                    // next > after holds only when a line break lies between the brace and the
                    // word. All whitespace in between becomes one space, and a comment in between
                    // stops the search, so nothing is pulled.
                    if (next > after && next < text.Length && Editable(s, next)
                        && Lexicon.ContinuationWords.Contains(WordAt(text, next))
                        && !s.Verbatim[i + 1]) edits.Replace(i + 1, next - (i + 1), " ");
                }
            }
        }
        return edits.Apply(text);
    }

    private static int SkipSpaces(string text, int i)
    {
        while (i < text.Length && (text[i] == ' ' || text[i] == '\t' || text[i] == '\r')) i++;
        return i;
    }

    private static string WordAt(string text, int i)
    {
        var start = i;
        while (i < text.Length && IsIdentChar(text[i])) i++;
        return text[start..i];
    }

    internal static string DominantEndOfLine(string text)
    {
        var crlf = 0;
        var lf = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '\n') continue;
            if (i > 0 && text[i - 1] == '\r') crlf++;
            else lf++;
        }
        // A tie, or a text without line breaks, gives `\n`.
        return crlf > lf ? "\r\n" : "\n";
    }

    private static string Layout(string text, FormatOptions options)
    {
        var s = Read(text);
        var sb = new StringBuilder();
        // Brackets still open at the start of the current line, as (offset, line index), innermost
        // last. The list is updated after each line is written.
        var pending = new List<(int index, int line)>();
        var blankRun = 0;
        // Blank lines are only counted once a line has been written, so the blank lines that open
        // a file are dropped.
        var emitted = false;
        var afterOpener = false;
        var commentShift = 0;
        // The index of the last line that held code, used by the continuation and chain tests; -1
        // before any.
        var lastCode = -1;
        var indent = 0;
        // A backtick block that began on an earlier written line and is still running, with the
        // shift its interior lines take.
        StringBlock? foldedBlock = null;
        var blockDelta = 0;

        // The written indent and the carried chain indent of each line, so a closer can return to
        // the values of its opener's line.
        var lineIndent = new int[s.LineStarts.Count];
        var chainIndent = new int[s.LineStarts.Count];
        var pendingChainIndent = 0;
        for (var index = 0; index < s.LineStarts.Count; index++)
        {
            var start = s.LineStarts[index];
            var end = s.LineEnd(index);
            var line = text.Substring(start, end - start);

            // A line that starts inside a quoted string is string text, not code.
            var inString = start > 0 && start < text.Length
                && (s.States[start - 1] == State.Single || s.States[start - 1] == State.Double)
                && (s.States[start] == State.Single || s.States[start] == State.Double);
            // A line inside a block comment moves by the comment's own shift, unless it opens a
            // new comment itself.
            var continuesComment = start > 0 && start < text.Length
                && s.States[start - 1] == State.BlockComment && s.States[start] == State.BlockComment
                && !IsCommentOpen(s, start);
            var verbatim = start < text.Length && s.Verbatim[start];
            // Only a string continued by a backslash join is re-indented. A line that starts
            // inside a string any other way is string text and is written as it stands.
            var rewrap = inString && !verbatim && s.Joined[start - 1] && options.Indent;
            // The folded block ends once a line starts at or past its end.
            if (foldedBlock != null && start >= foldedBlock.End) foldedBlock = null;

            var first = start;
            while (first < end && (text[first] == ' ' || text[first] == '\t')) first++;
            var blank = first >= end;

            if (rewrap)
            {
                // A string continued with a backslash: the join drops the whitespace, so its
                // text is indented one level under the line it started on.
                FlushBlanks(sb, ref blankRun, options);
                var content = line.TrimStart(' ', '\t');
                // Trailing spaces on a line that ends inside an unclosed string belong to the
                // string's value, so they are kept even when trimming is on.
                var mustKeep = end > start && (s.States[end - 1] == State.Single || s.States[end - 1] == State.Double)
                               && !ClosesString(s, end - 1);
                if (options.TrimTrailingWhitespace && !mustKeep) content = content.TrimEnd();
                // The line hangs one level under the indent of the last code line, not under the
                // column where the string started.
                sb.Append(Indent(indent + options.IndentSize, options)).Append(content).Append('\n');
                lineIndent[index] = indent + options.IndentSize;
                chainIndent[index] = pendingChainIndent;
                emitted = true; afterOpener = false;
            }
            else if (verbatim || inString)
            {
                FlushBlanks(sb, ref blankRun, options);
                // Re-indent the whole block with the margin the brace lands on.
                var written = foldedBlock != null && !verbatim && start > foldedBlock.Start
                    ? Shift(line, blockDelta, options) : line;
                // Verbatim lines are never shifted. Only the interior lines of a folded block
                // move, by the amount its head line moved.
                sb.Append(written).Append('\n');
                // The written columns are recorded, so a closer on a later line measures against
                // what is on the page.
                lineIndent[index] = Columns(written, options);
                chainIndent[index] = pendingChainIndent;
                emitted = true; afterOpener = false;
            }
            else if (blank && !continuesComment)
            {
                // Blank lines are held back and written before the next line.
                if (emitted) blankRun++;
            }
            else
            {
                int leadIndent;
                if (continuesComment)
                {
                    // The line is clamped at column 0 when the shift would take it further left
                    // than its indentation.
                    leadIndent = Math.Max(0, Columns(line, options) + commentShift);
                }
                else
                {
                    // Leading closers pop from this copy, so pending stays intact for the bracket
                    // scan at the end of the line.
                    var open = new List<(int index, int line)>(pending);

                    // A line that starts by closing brackets gives those brackets back: the
                    // body under them goes away with them.
                    var closer = first;
                    while (closer < end && s.States[closer] == State.Code
                           && (text[closer] == '}' || text[closer] == ')' || text[closer] == ']'))
                    {
                        // A leading closer pops the innermost open bracket only when it is that
                        // bracket's partner.
                        if (s.Match[closer] >= 0 && open.Count > 0 && open[open.Count - 1].index == s.Match[closer])
                            open.RemoveAt(open.Count - 1);
                        closer++;
                        while (closer < end && (text[closer] == ' ' || text[closer] == '\t')) closer++;
                    }
                    // A continuation line gets an extra level only directly inside a block or at
                    // the top. Inside brackets, the bracket's own level already indents it.
                    var closesBlock = open.Count == 0 || s.IsBlock[open[open.Count - 1].index];
                    var hasCloser = closer > first;
                    var chainOpener = hasCloser && s.Match[first] >= 0
                        ? pending.FindLast(e => e.index == s.Match[first]).line : -1;
                    var chainOwnerLine = hasCloser && s.Match[first] >= 0
                        && pending.Any(e => e.index == s.Match[first]);
                    // A closing line goes back to the indent of the line that opened it.
                    var continuationIndent = chainOwnerLine ? lineIndent[chainOpener] : open.Count == 0
                        ? 0 : lineIndent[open[open.Count - 1].line] + options.IndentSize;

                    // A line that opens with a method chain is indented one level under the chain
                    // above it, so that a chain broken apart still reads as one expression.
                    var startsChain = !hasCloser && lastCode >= 0 && s.States[first] == State.Code
                                      && StartsWithChain(text, first);
                    // Every leg of a chain sits one level under the indent the chain's head line
                    // carried, so broken legs line up instead of stepping further right.
                    if (startsChain) continuationIndent = pendingChainIndent + options.IndentSize;
                    else if (closesBlock && !hasCloser && lastCode >= 0 && IsContinuation(s, lastCode, first))
                        continuationIndent += options.IndentSize;

                    // With indentation off, a line keeps its written columns, but the bookkeeping
                    // below still runs.
                    leadIndent = options.Indent ? continuationIndent : Columns(line, options);
                    // A chain line leaves the carried chain indent as it is. A closer of a
                    // still-pending bracket returns it to the value of the line that opened the
                    // bracket, and any other code line sets it to its own indent.
                    if (HasCode(s, start, end))
                        pendingChainIndent = startsChain ? pendingChainIndent : chainOwnerLine ? chainIndent[chainOpener] : leadIndent;

                    // The opener of a block comment carries its shift to the lines it continues on.
                    if (IsCommentOpenLine(s, first, end)) commentShift = leadIndent - Columns(line, options);
                }

                // No blank line right after an opening bracket or right before a closing one.
                if (afterOpener && options.CollapseBlankLines) blankRun = 0;
                if (options.CollapseBlankLines && !continuesComment && first < end
                    && s.States[first] == State.Code && (text[first] == '}' || text[first] == ')' || text[first] == ']'))
                    blankRun = 0;
                FlushBlanks(sb, ref blankRun, options);
                var body = line.Substring(first - start);
                var mustKeep2 = end > start && (s.States[end - 1] == State.Single || s.States[end - 1] == State.Double)
                                && end - 1 >= 0 && !ClosesString(s, end - 1);
                if (options.TrimTrailingWhitespace && !mustKeep2) body = body.TrimEnd();
                sb.Append(Indent(leadIndent, options)).Append(body).Append('\n');

                lineIndent[index] = leadIndent;
                chainIndent[index] = pendingChainIndent;
                emitted = true;
                // Comment continuation lines do not move the base indent that backslash-joined
                // string lines hang from.
                if (!continuesComment) indent = leadIndent;
                // A backtick block that starts on this line and runs past it is followed. Its
                // interior lines shift by as much as this line moved, when BlockDelta allows it.
                foldedBlock = s.Blocks.FirstOrDefault(b => b.Start >= start && b.Start < end && b.End > end);
                blockDelta = foldedBlock == null ? 0 : BlockDelta(text, foldedBlock, leadIndent - Columns(line, options));

                // A comment that continues its own run is passed over, so that a continuation
                // test still reaches the code above it.
                var codeHere = HasCode(s, start, end);
                if (!continuesComment || codeHere) lastCode = codeHere ? index : lastCode;
                var tail = LastCodeChar(s, start, end);
                // Judged by the last code character, so a trailing comment after `{` still leaves
                // the line ending with an opener.
                afterOpener = tail.HasValue && text[tail.Value] is '{' or '(' or '[';
            }

            // Brackets are tracked after the line is written, so the next line sees what this one
            // left open. A closer drops its partner and anything opened after the partner that is
            // still pending.
            for (var i = start; i < end; i++)
            {
                if (s.States[i] != State.Code) continue;
                var c = text[i];
                if (c == '(' || c == '[' || c == '{')
                    pending.Add((i, index));
                else if (c == ')' || c == ']' || c == '}')
                    if (s.Match[i] >= 0)
                    {
                        var opener = pending.FindLastIndex(e => e.index == s.Match[i]);
                        if (opener >= 0) pending.RemoveRange(opener, pending.Count - opener);
                    }
            }
        }

        var laidOut = sb.ToString();
        // Trailing newlines, and trailing spaces and tabs when trimming, are stripped from the
        // whole output before the final ending is chosen.
        var end2 = laidOut.Length;
        while (end2 > 0 && (laidOut[end2 - 1] == '\n' || (options.TrimTrailingWhitespace && (laidOut[end2 - 1] == ' ' || laidOut[end2 - 1] == '\t')))) end2--;
        laidOut = laidOut[..end2];
        // A text of only whitespace comes out empty, even with FinalNewline set.
        if (laidOut.Length == 0) return "";
        if (options.FinalNewline) return laidOut + "\n";
        var blanks = 0;
        // Without FinalNewline, the input's count of trailing line breaks is kept, capped at
        // MaxBlankLines + 1 when collapsing. Example: a text ending "x\n\n\n\n" with MaxBlankLines
        // 1 counts 4 and keeps 2.
        for (var k = text.Length - 1; k >= 0 && char.IsWhiteSpace(text[k]); k--) if (text[k] == '\n') blanks++;
        return laidOut + new string('\n', Math.Min(blanks, options.CollapseBlankLines ? options.MaxBlankLines + 1 : blanks));
    }

    /// <summary>A folded block has to keep its interior lines next to their own code. When the
    /// opening line lands somewhere other than it was written, the body moves by the same amount —
    /// but only a block that ends in its backtick fence, with every line indented by spaces deep
    /// enough for the shift.</summary>
    private static int BlockDelta(string text, StringBlock block, int delta)
    {
        // There is no shift for a block with an error, or for one whose content runs to the end of
        // the text.
        if (delta == 0 || block.Error != null || block.ContentEnd >= text.Length) return 0;
        var scan = block.ContentEnd;
        while (scan < text.Length && text[scan] == ' ') scan++;
        // The closing fence must follow the content after spaces only, and a left shift needs that
        // many spaces before it. Example: a shift of -4 with two spaces before the fence gives 0.
        if (text[scan] != '`' || delta < 0 && scan - block.ContentEnd < -delta) return 0;
        var start = block.ContentStart;
        while (start < block.ContentEnd)
        {
            var eol = text.IndexOf('\n', start);
            if (eol < 0 || eol > block.ContentEnd) eol = block.ContentEnd;
            var spaces = 0;
            while (start + spaces < eol && text[start + spaces] == ' ') spaces++;
            // A non-blank interior line that starts with a tab after its spaces, or has fewer
            // spaces than a left shift removes, cancels the shift for the whole block.
            if (!string.IsNullOrWhiteSpace(text.Substring(start, eol - start))
                && (text[start + spaces] == '\t' || (delta < 0 && spaces < -delta))) return 0;
            start = eol + 1;
        }
        return delta;
    }

    private static string Shift(string line, int delta, FormatOptions options)
    {
        // Whitespace-only lines become empty when the block moves.
        if (delta == 0 || string.IsNullOrWhiteSpace(line)) return delta == 0 ? line : "";
        if (delta > 0) return new string(' ', delta) + line;
        // BlockDelta has checked that the removed characters are spaces.
        return line.Substring(-delta);
    }

    private static bool ClosesString(Scan s, int i) => i + 1 >= s.Text.Length || s.States[i + 1] == State.Code
        || s.States[i + 1] == State.LineComment || s.States[i + 1] == State.BlockComment;

    private static bool PathCanStart(string text, int i)
    {
        var behind = i - 1;
        while (behind >= 0 && (text[behind] == ' ' || text[behind] == '\t')) behind--;
        // A slash path may only start a line or follow an opening bracket, a comma, a colon or an
        // `=`.
        return behind < 0 || text[behind] is '\n' or '(' or '[' or '{' or ',' or ':' or '=';
    }

    /// <summary>A `/*` that opens a comment, not one written inside a comment that is still open.</summary>
    private static bool IsCommentOpen(Scan s, int i) =>
        s.Text[i] == '/' && Peek(s.Text, i + 1) == '*'
        && (i == 0 || s.States[i - 1] != State.BlockComment
            || (i >= 2 && s.Text[i - 2] == '*' && s.Text[i - 1] == '/'));

    /// <summary>The line opens a block comment that it does not close.</summary>
    private static bool IsCommentOpenLine(Scan s, int start, int end)
    {
        for (var i = start; i < end; i++)
        {
            if (s.States[i] != State.BlockComment || s.Text[i] != '/' || Peek(s.Text, i + 1) != '*') continue;
            if (i != 0 && s.States[i - 1] == State.BlockComment) continue;
            var close = s.Text.IndexOf("*/", i + 2, StringComparison.Ordinal);
            if (close < 0 || close > end) return true;
        }
        return false;
    }

    private static bool HasCode(Scan s, int start, int end)
    {
        for (var i = start; i < end; i++)
            if (!char.IsWhiteSpace(s.Text[i]) && s.States[i] != State.LineComment && s.States[i] != State.BlockComment) return true;
        return false;
    }

    /// <summary>The last character that is code and still at rest (not inside a string or comment), so
    /// only a line that ends for real is judged by what it ends with.</summary>
    private static int? LastCodeChar(Scan s, int start, int end)
    {
        for (var i = end - 1; i >= start; i--)
        {
            var state = s.States[i];
            if (char.IsWhiteSpace(s.Text[i]) || state == State.LineComment || state == State.BlockComment) continue;
            // A line whose last visible character is inside a string or regex gives null, so it is
            // not judged by its ending.
            return state == State.Code ? i : null;
        }
        return null;
    }

    private static bool IsContinuation(Scan s, int previousLine, int first)
    {
        var code = LastCodeChar(s, s.LineStarts[previousLine], s.LineEnd(previousLine));
        if (code.HasValue && EndsWithContinuation(s, code.Value + 1)) return true;
        return s.States[first] == State.Code && StartsWithContinuation(s.Text, first);
    }

    /// <summary>A line ends with an operator or separator whose right-hand side continues it.</summary>
    private static bool EndsWithContinuation(Scan s, int end)
    {
        var i = end - 1;
        // Spaces and comments are passed over backwards, but never a line break, so a line ending
        // in a comment is judged by the code before it.
        while (i >= 0 && (char.IsWhiteSpace(s.Text[i]) && s.Text[i] != '\n'
               || s.States[i] == State.LineComment || s.States[i] == State.BlockComment)) i--;
        if (i < 0 || s.Text[i] == '\n' || s.States[i] != State.Code) return false;
        // Only the text of that one line is handed to StatementLines.
        var begin = s.Text.LastIndexOf('\n', i) + 1;
        return StatementLines.EndsWithContinuation(s.Text.Substring(begin, i + 1 - begin));
    }

    private static readonly string[] ChainOperators = { "->", "|>", "?.", "." };

    /// <summary>A line that starts with a method call or a pipe joins the chain of the line above. A
    /// leading `..` is not a chain.</summary>
    private static bool StartsWithChain(string text, int p)
    {
        while (p < text.Length && (text[p] == ' ' || text[p] == '\t')) p++;
        // Tested first because the `.` operator would match the start of `..`.
        if (string.CompareOrdinal(text, p, "..", 0, 2) == 0) return false;
        return ChainOperators.Any(op => string.CompareOrdinal(text, p, op, 0, op.Length) == 0);
    }

    private static bool StartsWithContinuation(string text, int p) => StatementLines.StartsWithContinuation(text, p);

    /// <summary>Writes the blank lines held back before a line: at most
    /// <c>MaxBlankLines</c> of them when runs are collapsed.</summary>
    private static void FlushBlanks(StringBuilder sb, ref int blankRun, FormatOptions options)
    {
        var emitted = options.CollapseBlankLines ? Math.Min(blankRun, options.MaxBlankLines) : blankRun;
        for (var j = 0; j < emitted; j++) sb.Append('\n');
        blankRun = 0;
    }

    /// <summary>
    /// Tabs advance to the next multiple of IndentSize, so IndentSize must be above zero when a tab
    /// is met. Example with 4: "  \t" is 4 columns and "\t  " is 6.
    /// </summary>
    private static int Columns(string line, FormatOptions options)
    {
        var n = 0;
        foreach (var c in line)
        {
            if (c == ' ') n++;
            else if (c == '\t') n += options.IndentSize - n % options.IndentSize;
            else break;
        }
        return n;
    }

    private static string Indent(int columns, FormatOptions options)
    {
        if (columns <= 0) return "";
        if (!options.UseTabs) return new string(' ', columns);
        // Example with IndentSize 4: 10 columns become two tabs and two spaces.
        return new string('\t', columns / options.IndentSize) + new string(' ', columns % options.IndentSize);
    }

    // ----- scanning -------------------------------------------------------------

    private enum State : byte { Code, Single, Double, Regex, LineComment, BlockComment }

    /// <summary>
    /// Every array has one entry per character of Text. Match holds the partner's offset or -1, and
    /// Joined marks the newline of a string's backslash join.
    /// </summary>
    private sealed class Scan
    {
        public string Text = "";
        public State[] States = Array.Empty<State>();
        public int[] Match = Array.Empty<int>();
        public bool[] IsBlock = Array.Empty<bool>();
        public bool[] ThrowPayload = Array.Empty<bool>();
        public bool[] IsMatch = Array.Empty<bool>();
        public bool[] ArmArrow = Array.Empty<bool>();
        public bool[] InExpression = Array.Empty<bool>();
        public bool[] Verbatim = Array.Empty<bool>();
        public bool[] Joined = Array.Empty<bool>();
        public List<int> LineStarts = new();
        public List<StringBlock> Blocks = new();
        public bool IsCode(int i) => i >= 0 && i < Text.Length && States[i] == State.Code;

        /// <summary>The offset of the `\n` that ends line <paramref name="line"/>, or the end of the
        /// text for the last line.</summary>
        public int LineEnd(int line)
        {
            if (line + 1 >= LineStarts.Count) return Text.Length;
            return LineStarts[line + 1] - 1;
        }
    }

    /// <summary>Reads what each character of the text is — code, string, regex or comment — and
    /// pairs its brackets, telling blocks from expressions.</summary>
    private static Scan Read(string text)
    {
        var s = new Scan
        {
            Text = text,
            States = new State[text.Length],
            Match = Enumerable.Repeat(-1, text.Length).ToArray(),
            IsBlock = new bool[text.Length],
            ThrowPayload = new bool[text.Length],
            IsMatch = new bool[text.Length],
            ArmArrow = new bool[text.Length],
            InExpression = new bool[text.Length],
            Verbatim = new bool[text.Length],
            Joined = new bool[text.Length],
        };
        // A trailing `\n` adds a last, empty line that starts at Text.Length. Readers test start <
        // text.Length before looking at it.
        s.LineStarts.Add(0);
        for (var i = 0; i < text.Length; i++)
            if (text[i] == '\n') s.LineStarts.Add(i + 1);

        var state = State.Code;
        var open = new Stack<int>();
        var depth = 0;                        // expression brackets open around the position
        var savedDepths = new Stack<int>();
        var throwPayloadsMarked = false;
        var awaitingArm = false;
        var armLists = new HashSet<int>();
        var armBodies = new HashSet<int>();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            switch (state)
            {
                case State.Code:
                {
                    s.States[i] = State.Code;
                    s.InExpression[i] = depth > 0;

                    // The payload of a `throw if` is an expression, not a block.
                    if (!throwPayloadsMarked && c == 't' && depth == 0 && text.AsSpan(i).StartsWith("throw")
                        && (i == 0 || !IsIdentChar(text[i - 1])) && Peek(text, i + 5) is '\t' or ' ')
                    {
                        var word = SkipSpaces(text, i + 5);
                        if (text.AsSpan(word).StartsWith("if") && !IsIdentChar(Peek(text, word + 2)))
                        {
                            // The first `throw if` met parses the whole text once and marks the
                            // value start of every `throw` with an empty name span whose parent is
                            // an `if`. ThrowPayload is read at each `{`, so that brace counts as
                            // an expression, not a block.
                            foreach (var element in CodeParser.Parse(text).DescendantElements()
                                         .Where(e => e.Name == "throw" && e.NameSpan.IsEmpty && e.Parent?.Name == "if"))
                            {
                                var value = element.GetAttribute("value")?.Value;
                                if (value != null) s.ThrowPayload[value.SourceSpan.Start] = true;
                            }
                            // Later `throw if` occurrences do not parse again.
                            throwPayloadsMarked = true;
                        }
                    }

                    // Inside a match, an `=>` after a line break, a comma or a `;` is the arrow of an arm.
                    if (depth == 0 && open.Count > 0 && s.IsMatch[open.Peek()])
                    {
                        if (c is '\n' or ',' or ';') awaitingArm = true;
                        else if (awaitingArm && c == '=' && Peek(text, i + 1) == '>')
                        {
                            s.ArmArrow[i] = true;
                            awaitingArm = false;
                        }
                    }

                    // A `//` that Lexer.AfterUrlScheme places after a URL scheme stays code.
                    if (c == '/' && Peek(text, i + 1) == '/' && !Lexer.AfterUrlScheme(text, i))
                    {
                        state = State.LineComment;
                        s.States[i] = State.LineComment;
                        continue;
                    }
                    if (c == '/' && Peek(text, i + 1) == '*')
                    {
                        state = State.BlockComment;
                        s.States[i] = State.BlockComment;
                        s.States[i + 1] = State.BlockComment;
                        i++;
                        continue;
                    }
                    // A path starting with `.` or `~` where a regex could start is marked as
                    // string text, so its characters are never taken for code.
                    if ((c == '.' || c == '~') && Lexer.RegexCanStart(text, i, 0))
                    {
                        var pathEnd = Lexer.FilePathEnd(text, i, text.Length);
                        if (pathEnd > 0)
                        {
                            for (var k = i; k < pathEnd; k++) s.States[k] = State.Double;
                            i = pathEnd - 1;
                            continue;
                        }
                    }
                    if (c == '/' && PathCanStart(text, i))
                    {
                        var pathEnd = Lexer.SlashPathLiteralEnd(text, i, text.Length);
                        // A slash path is taken as string text only when it holds a `{`. One
                        // without a `{` is also refused as a regex below, so it stays code.
                        if (pathEnd > 0 && text.IndexOf('{', i, pathEnd - i) >= 0)
                        {
                            for (var k = i; k < pathEnd; k++) s.States[k] = State.Double;
                            i = pathEnd - 1;
                            continue;
                        }
                    }
                    if (c == '/' && Lexer.RegexCanStart(text, i, 0) && Lexer.SlashPathLiteralEnd(text, i, text.Length) < 0)
                    {
                        var regexEnd = Lexer.RegexEnd(text, i, text.Length);
                        if (regexEnd > 0)
                        {
                            for (var k = i; k < regexEnd; k++) s.States[k] = State.Regex;
                            i = regexEnd - 1;
                            continue;
                        }
                    }
                    if (c is '\'' or '"')
                    {
                        state = c == '\'' ? State.Single : State.Double;
                        s.States[i] = state;
                        continue;
                    }
                    if (c == '`')
                    {
                        // A backtick that does not start a readable block stays code.
                        var block = StringBlock.Read(text, i, -1);
                        if (block != null)
                        {
                            // The block's characters are marked as string text, and the block is
                            // kept for Layout and Wrap.
                            for (var k = i; k < block.End; k++) s.States[k] = State.Double;
                            s.Blocks.Add(block);
                            i = block.End - 1;
                            continue;
                        }
                    }
                    if (c is '(' or '[' or '{')
                    {
                        var armBody = c == '{' && open.Count > 0 && armLists.Contains(open.Peek())
                                      && BlockFunctions.OpensArmBody(text, i);
                        if (armBody) armBodies.Add(i);
                        var body = c == '{' && (armBody || BlockFunctions.OpensBody(text, i));
                        // A brace inside brackets is a block only when it opens a body. A throw
                        // payload's brace never is.
                        var isBlock = c == '{' && (body || depth == 0 && !s.ThrowPayload[i] && OpensBlock(s, text, i));
                        s.IsBlock[i] = isBlock;
                        s.IsMatch[i] = isBlock && !body && OpensMatch(text, i);
                        // armLists holds the braces whose line head BlockFunctions.OpensMatchArms
                        // accepts. A `{` directly inside one of them may open an arm body.
                        if (c == '{' && !s.IsMatch[i]
                            && BlockFunctions.OpensMatchArms(text, text.LastIndexOf('\n', Math.Max(0, i - 1)) + 1, i))
                            armLists.Add(i);
                        // A function body inside an expression starts again at depth 0, so its
                        // statements are read as top-level code. The outer depth comes back when
                        // its brace closes.
                        if (body)
                        {
                            savedDepths.Push(depth);
                            depth = 0;
                        }
                        if (!isBlock) depth++;
                        open.Push(i);
                        // Opening a match brace also starts waiting for its first arm's arrow.
                        awaitingArm = s.IsMatch[i];
                        continue;
                    }
                    // A closer with nothing open keeps Match -1 and stays unpaired.
                    if ((c is ')' or ']' or '}') && open.Count > 0)
                    {
                        var opener = open.Pop();
                        s.Match[opener] = i;
                        s.Match[i] = opener;
                        // A closer shares its opener's block flag.
                        s.IsBlock[i] = s.IsBlock[opener];
                        // Expression brackets give their level back. A block restores the saved
                        // depth only when it opened a body; OpensBody is asked again on the
                        // opener's offset because that answer was not stored.
                        if (!s.IsBlock[opener]) depth--;
                        else if ((armBodies.Contains(opener) || BlockFunctions.OpensBody(text, opener)) && savedDepths.Count > 0)
                            depth = savedDepths.Pop();
                        s.InExpression[i] = depth > 0;
                        // After a block closes, the wait for an arm arrow resumes only when the
                        // enclosing block is a match.
                        if (s.IsBlock[opener]) awaitingArm = open.Count > 0 && s.IsMatch[open.Peek()];
                    }
                    continue;
                }
                case State.Single:
                case State.Double:
                {
                    s.States[i] = state;
                    var quote = state == State.Single ? '\'' : '"';
                    // The escaped character takes the string state too, so an escaped quote does
                    // not end the string.
                    if (c == '\\' && i + 1 < text.Length
                        && (text[i + 1] == '\n' || text[i + 1] == '\r' || Quotes.IsEscape(text, i, text.Length, quote)))
                    {
                        // Joined marks the newline of a backslash continuation inside a string.
                        // Layout and Wrap use it to tell a continued string line from one that
                        // merely starts inside a string.
                        if (text[i + 1] == '\n') s.Joined[i + 1] = true;
                        s.States[++i] = state;
                        continue;
                    }
                    if (c == quote) state = State.Code;
                    continue;
                }
                case State.LineComment:
                    if (c == '\n')
                    {
                        state = State.Code;
                        // The newline that ends a line comment is itself code, so layout and
                        // spacing still see it as a statement break.
                        s.States[i] = State.Code;
                        s.InExpression[i] = depth > 0;
                        continue;
                    }
                    s.States[i] = State.LineComment;
                    continue;
                case State.BlockComment:
                    s.States[i] = State.BlockComment;
                    if (c == '*' && Peek(text, i + 1) == '/')
                    {
                        s.States[++i] = State.BlockComment;
                        state = State.Code;
                    }
                    continue;
            }
        }
        // Directives are recognized by their comment state, so the verbatim marks need the
        // finished states.
        MarkVerbatim(s);
        return s;
    }

    /// <summary>The opening braces of the bodies the parser sees, or null when the text does not parse.</summary>
    internal static HashSet<int>? ParserBlocks(string text)
    {
        var document = CodeParser.Parse(text);
        if (document.Diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error)) return null;
        var braces = new HashSet<int>();
        foreach (var element in document.DescendantElements())
        {
            if (element.Name == "enum") continue;
            // An element with empty content at offset 0 has no body to report.
            if (element.ContentSpan.IsEmpty && element.ContentSpan.Start == 0) continue;
            if (element.Name == "if" && element.ChildElements.Any(c => c.Name == "throw" && c.NameSpan.IsEmpty)) continue;
            // The brace is taken at the content start, or else at the nearest non-whitespace
            // character before it, and must lie inside the element.
            var at = element.ContentSpan.Start >= text.Length || text[element.ContentSpan.Start] != '{'
                ? element.ContentSpan.Start - 1
                : element.ContentSpan.Start;
            while (at >= 0 && at < text.Length && char.IsWhiteSpace(text[at])) at--;
            if (at >= 0 && at < text.Length && text[at] == '{' && at >= element.Span.Start) braces.Add(at);
        }
        return braces;
    }

    /// <summary>The opening braces the scanner takes for blocks.</summary>
    internal static HashSet<int> ScannedBlocks(string text)
    {
        var s = Read(text);
        // Both this set and ParserBlocks hold opening-brace offsets in the same text, so the two
        // can be compared directly.
        return Enumerable.Range(0, text.Length).Where(i => s.IsBlock[i] && text[i] == '{').ToHashSet();
    }

    private static char Peek(string text, int i) => i < 0 || i >= text.Length ? '\0' : text[i];

    /// <summary>A `{` that opens a block rather than an expression: after a match arm's arrow, or
    /// after a head that is not a map word, an enum or an assignment.</summary>
    private static bool OpensBlock(Scan s, string text, int brace)
    {
        var before = brace - 1;
        while (before >= 0 && (text[before] == ' ' || text[before] == '\t')) before--;
        // A `{` with only whitespace before it on its line is not a block.
        if (before < 0 || text[before] == '\n') return false;
        var c = text[before];
        // A `{` after the `>` of an arm arrow opens the arm's block.
        if (c == '>' && before > 0 && s.ArmArrow[before - 1]) return true;
        var lineStart = brace == 0 ? 0 : text.LastIndexOf('\n', brace - 1) + 1;
        // After a closing bracket or a quote, a top-level assignment earlier on the line makes the
        // brace an expression.
        if (c is ')' or ']' or '"' or '\'') return !HasTopLevelAssignment(text, lineStart, brace);
        if (!IsIdentChar(c)) return false;
        var wordEnd = before + 1;
        while (before >= 0 && (IsIdentChar(text[before]) || text[before] == '.' || text[before] == '-')) before--;
        // The head word may hold dots and dashes.
        var word = text.Substring(before + 1, wordEnd - before - 1);
        if (Lexicon.MapWords.Contains(word)) return false;
        if (text.Substring(lineStart, brace - lineStart).TrimStart().StartsWith("enum ", StringComparison.Ordinal)) return false;
        return !HasTopLevelAssignment(text, lineStart, brace);
    }

    /// <summary>A block brace whose line holds a `match` that the brace belongs to.</summary>
    private static bool OpensMatch(string text, int brace)
    {
        var lineStart = brace == 0 ? 0 : text.LastIndexOf('\n', brace - 1) + 1;
        var head = text.Substring(lineStart, brace - lineStart);
        for (var at = head.LastIndexOf("match", StringComparison.Ordinal); at >= 0;
             at = at == 0 ? -1 : head.LastIndexOf("match", at - 1, StringComparison.Ordinal))
        {
            // `match` must end a word, and no `{` may stand between it and this brace.
            var isWord = (at + 5 >= head.Length || !IsIdentChar(head[at + 5])) && head.IndexOf('{', at) < 0;
            if (!isWord) continue;
            var before = head.Substring(0, at).TrimEnd();
            // It must begin the line's code or follow `=>`, `,`, `;` or `{`; a `match` after `=`
            // does not count.
            if (before.Length == 0 || before.EndsWith("=>", StringComparison.Ordinal)
                || before[before.Length - 1] is ',' or ';' or '{') return true;
        }
        return false;
    }

    private static bool HasTopLevelAssignment(string text, int start, int end)
    {
        var depth = 0;
        var found = false;
        for (var i = start; i < end; i++)
        {
            var c = text[i];
            if (c == '\'' || c == '"')
            {
                // Quoted text is skipped so an `=` inside it is not read.
                for (i++; i < end && text[i] != c; i++)
                    if (Quotes.IsEscape(text, i, end, c)) i++;
                continue;
            }
            // A `//` comment on the line makes the answer false, even after an assignment.
            if (c == '/' && Peek(text, i + 1) == '/' && !Lexer.AfterUrlScheme(text, i)) return false;
            if (c is '(' or '[' or '{') { depth++; continue; }
            if (c is ')' or ']' or '}') { depth--; continue; }
            // `;` starts a new statement, so only an assignment after the last top-level `;`
            // counts.
            if (depth == 0 && c == ';') found = false;
            else if (depth == 0 && IsAssignment(text, i, out _)) found = true;
        }
        return found;
    }

    /// <summary>The directive a line comment holds, spelled canonically, or null.</summary>
    private static string? Directive(Scan s, int line)
    {
        var start = s.LineStarts[line];
        var end = s.LineEnd(line);
        var first = start;
        while (first < end && (s.Text[first] == ' ' || s.Text[first] == '\t')) first++;
        if (first + 2 > end || s.Text[first] != '/' || s.Text[first + 1] != '/' || s.States[first] != State.LineComment)
            return null;
        // Runs of whitespace collapse to one space and case is ignored, so "//  KSCRIPT-FMT:  OFF"
        // is an off directive. The colon may also be written without its space.
        var words = string.Join(" ", s.Text.Substring(first + 2, end - first - 2)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (string.Equals(words, OffDirective, StringComparison.OrdinalIgnoreCase)
            || string.Equals(words, "kscript-fmt:off", StringComparison.OrdinalIgnoreCase)) return OffDirective;
        if (string.Equals(words, OnDirective, StringComparison.OrdinalIgnoreCase)
            || string.Equals(words, "kscript-fmt:on", StringComparison.OrdinalIgnoreCase)) return OnDirective;
        // Any comment that begins with the ignore word counts, whatever follows it.
        if (words.StartsWith(IgnoreDirective, StringComparison.OrdinalIgnoreCase)) return IgnoreDirective;
        return null;
    }

    /// <summary>Marks what the directives protect: from an off directive to the matching on
    /// directive or the end of its enclosing block, and the statement after an ignore directive.</summary>
    private static void MarkVerbatim(Scan s)
    {
        for (var line = 0; line < s.LineStarts.Count; line++)
        {
            var directive = Directive(s, line);
            if (directive == OffDirective)
            {
                var from = line + 1;
                // The region ends at an on directive, or at the first line that ends at a smaller
                // bracket depth than the directive's line started at. That line and the on line
                // stay editable, and without either the region runs to the end.
                var depth = Depth(s, s.LineStarts[line]);
                var to = from;
                for (; to < s.LineStarts.Count; to++)
                    if (Directive(s, to) == OnDirective || Depth(s, s.LineEnd(to)) < depth) break;
                Mark(s, from, to - 1);
                // Scanning resumes after the line that ended the region.
                line = to;
            }
            else if (directive == IgnoreDirective)
            {
                var from = line + 1;
                // Blank, comment and directive lines between the ignore and its statement are
                // passed over.
                while (from < s.LineStarts.Count && (IsBlankLine(s, from) || Directive(s, from) != null || IsCommentLine(s, from)))
                    from++;
                if (from < s.LineStarts.Count)
                {
                    // The statement runs on while its lines end deeper than it started, so a
                    // multi-line block is covered through its closing line.
                    var depth = Depth(s, s.LineStarts[from]);
                    var to = from;
                    while (to + 1 < s.LineStarts.Count && Depth(s, s.LineEnd(to)) > depth) to++;
                    Mark(s, from, to);
                    line = to;
                }
            }
        }
    }

    private static void Mark(Scan s, int fromLine, int toLine)
    {
        if (toLine < fromLine) return;
        // The mark runs through the `\n` of the last line.
        var stop = Math.Min(s.Text.Length, s.LineEnd(toLine) + 1);
        for (var i = s.LineStarts[fromLine]; i < stop; i++) s.Verbatim[i] = true;
    }

    private static int Depth(Scan s, int offset)
    {
        var depth = 0;
        // Unpaired closers do not lower the depth. Each call walks the text from its start.
        for (var i = 0; i < offset && i < s.Text.Length; i++)
        {
            if (s.States[i] != State.Code) continue;
            var c = s.Text[i];
            if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && s.Match[i] != -1) depth--;
        }
        return depth;
    }

    private static bool IsBlankLine(Scan s, int line)
    {
        for (var i = s.LineStarts[line]; i < s.LineEnd(line); i++)
            if (!char.IsWhiteSpace(s.Text[i])) return false;
        return true;
    }

    private static bool IsCommentLine(Scan s, int line)
    {
        var i = s.LineStarts[line];
        var end = s.LineEnd(line);
        while (i < end && char.IsWhiteSpace(s.Text[i])) i++;
        return i < end && (s.States[i] == State.LineComment || s.States[i] == State.BlockComment);
    }

    /// <summary>Normalizes the spaces around braces, arrows, commas, colons, assignments and
    /// union types, and before line comments.</summary>
    private static string Space(string text)
    {
        var s = Read(text);
        var edits = new Edits();

        /// <summary>Closes the gap between a declaration's name and its option list; returns where the
        /// `(` is, or -1 when none follows before <paramref name="limit"/>.</summary>
        int JoinOptions(int nameEnd, int limit)
        {
            var p = nameEnd;
            while (Peek(text, p) == '\t' || Peek(text, p) == ' ') p++;
            // The result is -1 when the next non-blank character is not an editable `(` before the
            // limit.
            if (p >= limit || text[p] != '(' || !Editable(s, p)) return -1;
            if (p > nameEnd) edits.Replace(nameEnd, p - nameEnd, "");
            return p;
        }

        /// <summary>Closes up the space around each `|` of a union type, except where a `:`-led
        /// group goes on with a new member, which gets one space on each side. The `=` of a
        /// default value ends the type until the next argument.</summary>
        void SpaceUnions(TextSpan span, bool groups)
        {
            var groupOpen = false;                  // the next | may open a new member
            var inDefault = false;
            for (var i = span.Start; i < span.End && i < text.Length; i++)
            {
                if (!Editable(s, i)) continue;
                var c = text[i];
                if (c == '(' || c == ',') { groupOpen = false; inDefault = false; continue; }
                if (c == ')') { inDefault = false; continue; }
                // `::` is not a group colon.
                if (c == ':' && Peek(text, i + 1) != ':' && Peek(text, i - 1) != ':') { groupOpen = true; continue; }
                if (c == '=' && Peek(text, i + 1) is not ('=' or '>')
                    && Peek(text, i - 1) is not ('!' or '<' or '=' or '>')) { inDefault = true; continue; } // a named argument keeps its own `=`
                // `|>` and `||` are not union bars.
                if (c != '|' || inDefault || Peek(text, i + 1) is '>' or '|' || Peek(text, i - 1) == '|') continue;
                // Example: in a parameter list, `a: int | b: str` keeps one space on each side of
                // its `|`, while `int | str` becomes `int|str`.
                var breaks = groups && groupOpen && StartsMember(i + 1);
                if (breaks) groupOpen = false;
                var separator = breaks ? " " : "";
                var structStart = i; while (structStart > span.Start && text[structStart - 1] is '\t' or ' ') structStart--;
                // Spaces that are a line's indentation before a `|` are left alone.
                if (structStart > 0 && text[structStart - 1] != '\n'
                    && text.AsSpan(structStart, i - structStart).ToString() != separator)
                    edits.Replace(structStart, i - structStart, separator);
                var structEnd = i + 1; while (structEnd < span.End && text[structEnd] is '\t' or ' ') structEnd++;
                // Spaces before the end of a line are left alone.
                if (structEnd >= text.Length || text[structEnd] is '\n' or '\r') continue;
                if (text.AsSpan(i + 1, structEnd - i - 1).ToString() != separator)
                    edits.Replace(i + 1, structEnd - i - 1, separator);
            }
        }

        /// <summary>True when a member `name:` (or `name?:`) starts at or after `at`.</summary>
        bool StartsMember(int at)
        {
            var p = SkipSpaces(text, at);
            if (!IsIdentStart(Peek(text, p))) return false;
            while (IsIdentChar(Peek(text, p))) p++;
            p = SkipSpaces(text, p);
            if (Peek(text, p) == '?') p++;
            p = SkipSpaces(text, p);
            return Peek(text, p) == ':' && Peek(text, p + 1) != ':';
        }

        foreach (var element in CodeParser.Parse(text).DescendantElements())
        {
            var head = element.Name switch
            {
                "model" or "type" or "error" or "job" or "event" or "fn" => true, _ => false
            };
            if (head)
            {
                var name = element.GetAttribute("name");
                if (name != null)
                {
                    // The option list follows the `optional` attribute when there is one, else the
                    // name, and must open before the start tag ends.
                    var optionListStart = element.GetAttribute("optional")?.Span.End ?? name.Span.End;
                    JoinOptions(optionListStart, element.StartTagSpan.End);
                }
            }

            // The type of a field or a variable and a function's return type are spaced as unions;
            // a parameter list also gets its `:`-led groups.
            var typeAttribute = element.Name switch
            {
                "field" or "let" or "set" => element.GetAttribute("type"),
                "fn" => element.GetAttribute("returns"),
                _ => null
            };
            var parameters = element.GetAttribute("params")?.Value;
            if (parameters != null) SpaceUnions(parameters.SourceSpan, groups: true);

            var t = typeAttribute?.Value;
            if (t == null) continue;
            var slice = t.SourceSpan;
            SpaceUnions(slice, groups: false);
            // Each name or `]` in a type has the gap before its option list closed. The loop then
            // jumps past that list's `)`.
            for (var i = slice.Start; i < slice.End; i++)
                if (IsIdentChar(text[i]) || text[i] == ']')
                {
                    var brace = JoinOptions(i + 1, slice.End);
                    if (brace >= 0 && s.Match[brace] > brace) i = s.Match[brace];
                }
        }

        var prev = 0;
        var afterColon = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // This runs before the Editable test because comment characters are never editable. A
            // `//` glued to code gets one space before it.
            if (s.States[i] == State.LineComment && (i == 0 || s.States[i - 1] != State.LineComment)
                && !s.Verbatim[i] && Peek(text, i - 1) is not (' ' or '\t' or '\n' or '\0'))
                edits.Insert(i, " ");
            if (!Editable(s, i)) continue;

            // A line break ends the statement for LooksLikeTarget only outside brackets and when
            // neither side continues it.
            if (c == '\n' && !s.InExpression[i] && !EndsWithContinuation(s, i) && !StartsWithContinuation(text, i + 1))
            {
                prev = i + 1;
                afterColon = false;
                continue;
            }

            if (c == '{' && s.IsBlock[i])
            {
                prev = i + 1;
                afterColon = false;
                if (Peek(text, i - 1) is not (' ' or '\t' or '\n')) edits.Insert(i, " ");
                continue;
            }

            if (c == '}' && s.IsBlock[i])
            {
                prev = i + 1;
                afterColon = false;
                if (IsIdentStart(Peek(text, i + 1)))
                {
                    // A word written straight after a closing brace is set apart from it.
                    edits.Insert(i + 1, " ");
                }
                continue;
            }

            if (c == '=' && Peek(text, i + 1) == '>' && Peek(text, i - 1) is not ('=' or '>' or '<' or '!'))
            {
                var front = Peek(text, i - 1);
                if (front is not (' ' or '\t' or '\n' or '\0')) edits.Insert(i, " ");
                var after = Peek(text, i + 2);
                // A block brace after the arrow is left to the block-brace rule, which inserts its
                // own space before it. Inserting here as well would apply both inserts and leave
                // two spaces.
                if (after is not (' ' or '\t' or '\n') and not '\0' && (after != '{' || !s.IsBlock[i + 2])) edits.Insert(i + 2, " ");
                if (s.ArmArrow[i])
                {
                    // An arm arrow starts a new statement for the assignment rule.
                    prev = i + 2;
                    afterColon = false;
                }
                i++;
                continue;
            }

            if (c == '{' && !s.IsBlock[i] && s.Match[i] > i)
            {
                // A throw payload's brace is set one space apart from what precedes it.
                if (s.ThrowPayload[i] && i > 0 && !char.IsWhiteSpace(text[i - 1])) edits.Insert(i, " ");
                var end = s.Match[i];
                var inner = Peek(text, i + 1);
                // Only a non-empty brace expression on one line, whose closer is editable, is
                // padded inside: `{a}` becomes `{ a }`.
                if (end != i + 1 && text.IndexOf('\n', i, end - i) < 0 && Editable(s, end))
                {
                    // A one-line brace expression gets a space inside each brace.
                    if (inner is not (' ' or '\t' )) edits.Insert(i + 1, " ");
                    var last = Peek(text, end - 1);
                    if (last is not (' ' or '\t' )) edits.Insert(end, " ");
                }
                continue;
            }

            if (c == ',')
            {
                var p = i - 1; while (p >= 0 && (text[p] == ' ' || text[p] == '\t')) p--;
                // Spaces before a comma go, unless they follow a line start, another comma, `(` or
                // `[`.
                if (p < i - 1 && p >= 0 && text[p] != '\n' && text[p] != ',' && text[p] != '(' && text[p] != '[')
                    edits.Replace(p + 1, i - p - 1, "");
                var after = Peek(text, i + 1);
                // One space follows a comma unless whitespace, a closer, another comma or the end
                // follows.
                if (after is not (' ' or '\t' or '\n' or '\r') and not (')' or ']' or '}' or ',') and not '\0') edits.Insert(i + 1, " ");
                continue;
            }

            if (c == ':' && Peek(text, i + 1) != ':' && Peek(text, i - 1) != ':' && AfterKey(s, i))
            {
                var after = Peek(text, i + 1);
                // A colon after a key gets one space after it, unless whitespace, `/` or the end
                // follows.
                if (after is not (' ' or '\t' or '\n' or '\r') and not '\0' and not '/') edits.Insert(i + 1, " ");
                continue;
            }

            if (IsAssignment(text, i, out var length))
            {
                // An assignment is spaced when it starts a statement whose head looks like a
                // target, or when it is a one-character operator after a key inside brackets.
                var newStatement = !s.InExpression[i] && !afterColon && LooksLikeTarget(s, prev, i);
                var mapEntry = s.InExpression[i] && length == 1 && AfterKey(s, i);
                if (newStatement || mapEntry)
                {
                    var before = Peek(text, i - 1);
                    if (before is not (' ' or '\t' )) edits.Insert(i, " ");
                    var after = Peek(text, i + length);
                    if (after is not (' ' or '\t' or '\n') and not '\0') edits.Insert(i + length, " ");
                }
                // afterColon is set by the first top-level assignment, so later ones in the same
                // statement are not spaced.
                if (!s.InExpression[i]) afterColon = true;
                i += length - 1;
            }
        }
        return edits.Apply(text);
    }

    private static bool IsAssignment(string text, int i, out int length)
    {
        length = 0;
        // Reading a symbol that began earlier (a `------------` underline is not a subtraction).
        for (var back = Math.Max(0, i - 2); back < i; back++)
        {
            // Only symbols starting one or two characters back are tested, so only a symbol of up
            // to three characters can hide the one at i.
            var symbol = SymbolAt(text, back);
            if (symbol != null && back + symbol.Length > i) return false;
        }
        var found = SymbolAt(text, i);
        if (found == null || !OperatorTable.Assignments.Contains(found)) return false;
        length = found.Length;
        return true;
    }

    /// <summary>
    /// The first matching entry of OperatorTable.Symbols wins, so the table's order decides between
    /// a symbol and a longer one starting with it.
    /// </summary>
    private static string? SymbolAt(string text, int i) => OperatorTable.Symbols
        .FirstOrDefault(symbol => i + symbol.Length <= text.Length
            && string.CompareOrdinal(text, i, symbol, 0, symbol.Length) == 0);

    private static bool LooksLikeTarget(Scan s, int start, int op)
    {
        var head = s.Text.Substring(start, op - start).Trim();
        // A `const` prefix is looked past.
        if (head.StartsWith("const ", StringComparison.Ordinal)) head = head.Substring(6).TrimStart();
        if (head.Length == 0 || (!IsIdentStart(head[0]) && head[0] != '$')) return false;
        // The words listed head statements, not assignment targets.
        var keyword = WordAt(head, head[0] == '$' ? 1 : 0);
        return keyword is not ("if" or "fn" or "elif" or "case" or "when" or "echo" or "type" or "enum" or "exit" or "while" or "match" or "throw" or "event" or "for" or "return" or "import" or "extend" or "policy" or "listener" or "override");
    }

    private static bool AfterKey(Scan s, int at)
    {
        var text = s.Text;
        var p = at - 1;
        while (p >= 0 && (text[p] == ' ' || text[p] == '\t' )) p--;
        // A quoted key inside an expression takes the same space after its colon.
        if (s.InExpression[at] && text[at] == ':' && p >= 0 && text[p] is '"' or '\'' && ClosesString(s, p)) return true;
        // The key may end in `?`.
        if (p < 0 || (!IsIdentChar(text[p]) && text[p] != '?')) return false;
        if (text[p] == '?') p--;
        var letters = p;
        while (p >= 0 && (IsIdentChar(text[p]) || text[p] == '-')) p--;
        if (p == letters) return false;
        // A word prefixed by `$`, `@` or `.` is not a key.
        if (p >= 0 && (text[p] == '$' || text[p] == '@' || text[p] == '.')) return false;
        while (p >= 0 && text[p] is '\t' or ' ') p--;
        // Inside brackets, a key that starts its line counts.
        if (s.InExpression[at] && text[at] == ':' && p >= 0 && text[p] == '\n') return true;
        while (p >= 0 && char.IsWhiteSpace(text[p])) p--;
        if (p < 0) return false;
        var previous = text[p];
        if (!s.IsCode(p)) return false;
        // After `(` or `,` it counts only inside brackets; after `{` it always counts.
        if (previous == '(' || previous == ',') return s.InExpression[at];
        if (previous == '{') return true;
        return false;
    }

    // ----- line width -----------------------------------------------------------

    /// <summary>Moves declaration arguments whose parentheses the author wrote on the head
    /// (<c>model Name( type field, type
    /// field )</c>) onto lines of their own, and joins such a head back onto one line where the
    /// rules ask for it.</summary>
    private static string WrapDeclarationArguments(string text, FormatOptions options, DocumentRules rules)
    {
        // There is nothing to do without statement rules when the text has no `model`.
        if (!rules.HasStatementRules && !text.Contains("model", StringComparison.Ordinal)) return text;
        var scan = (Scan?)null;
        var edits = new Edits();
        foreach (var element in CodeParser.Parse(text).DescendantElements())
        {
            var isModel = element.Name == "model";
            // Other elements take part only under statement rules, and only with a name starting
            // with an uppercase letter.
            if (!isModel && (!rules.HasStatementRules || string.IsNullOrEmpty(element.Name) || !char.IsUpper(element.Name[0]))) continue;
            var head = isModel ? element.GetAttribute("name") : null;
            var afterHead = head != null ? head.Span.End : element.NameSpan.End;
            var open = SkipAllSpaces(text, afterHead);
            if (Peek(text, open) != '(') continue;
            scan ??= Read(text);
            var close = scan.Match[open];
            if (close < 0) continue;
            if (Array.IndexOf(scan.Verbatim, true, open, close - open + 1) >= 0) continue; // `kscript-fmt: off` hands the whole declaration back verbatim
            bool? wrapHead;
            // wrapHead true breaks the list, false joins it, and null leaves it to the width test,
            // which only models under WrapAttributes get.
            if (!isModel) wrapHead = rules.WrapStatement(element);
            else wrapHead = rules.WrapModel(head?.ValueText) ? true : null;
            if (!wrapHead.HasValue && !(isModel && options.WrapAttributes)) continue;
            var args = element.Attributes.Where(a => a.Span.Start > open && a.Span.End <= close).ToArray();
            if (wrapHead == false)
            {
                // Joining rebuilds the list from the argument texts alone, so whatever stood
                // between them becomes ", ". A comment or a multi-line argument therefore blocks
                // it.
                if (!CanJoin(open, close, args)) continue;
                var joined = string.Join(", ", args.Select(a => text.Substring(a.Span.Start, a.Span.Length)));
                if (text.Substring(open + 1, close - open - 1) != joined) edits.Replace(open + 1, close - open - 1, joined);
                JoinAfterClose(close, multiline: false);
            }
            else if (args.Length != 0)
            {
                var commas = TopLevelCommas(scan, open, close);
                // Without a forced break, a list already on one line stays when its line fits the
                // width.
                if (wrapHead != true && text.IndexOf('\n', open, close - open) < 0)
                {
                    var lineStart = text.LastIndexOf('\n', open) + 1;
                    var lineEnd = text.IndexOf('\n', close); if (lineEnd < 0) lineEnd = text.Length;
                    // The width is the indent in columns plus the characters after it.
                    if (Columns(text.Substring(lineStart, lineEnd - lineStart), options) + (lineEnd - lineStart)
                        - LeadingWidth(text, lineStart, lineEnd) <= options.PrintWidth) continue; // still fits
                }
                for (var n = 0; n < args.Length; n++)
                {
                    var arg = args[n].Span;
                    BreakBefore(arg.Start);
                    var next = n + 1 < args.Length ? args[n + 1].Span.Start : close;
                    // Each argument, the last one too, gets a trailing comma unless one already
                    // stands between it and the next argument or the `)`.
                    if (!commas.Any(comma => comma >= arg.End && comma < next)) edits.Insert(arg.End, ",");
                }
                BreakBefore(close);
                // Only a forced break of a statement head opens its empty body onto a new line.
                if (!isModel && wrapHead == true) JoinAfterClose(close, multiline: true);
            }
        }
        return edits.Apply(text);

        /// <summary>The list can be joined onto one line: it holds no comment, and no argument of
        /// its own spans several lines.</summary>
        bool CanJoin(int open, int close, MarkupAttribute[] items)
        {
            for (var i = open + 1; i < close; i++)
            {
                var state = scan!.States[i];
                if (state is State.LineComment or State.BlockComment) return false;
            }
            return items.All(a => text.IndexOf('\n', a.Span.Start, a.Span.Length) < 0);
        }

        /// <summary>An empty body after the head follows its layout: opened onto a line of its own
        /// under a broken head, closed up as `{}` under a joined one.</summary>
        void JoinAfterClose(int close, bool multiline)
        {
            var brace = SkipAllSpaces(text, close + 1);
            if (Peek(text, brace) != '{' || !scan!.IsBlock[brace]) return;
            var match = scan.Match[brace];
            if (match <= brace || scan.Verbatim[match] || !string.IsNullOrWhiteSpace(text.Substring(brace + 1, match - brace - 1)))
                return; // not empty
            if (multiline && text.IndexOf('\n', brace, match - brace) < 0)
                edits.Replace(brace + 1, match - brace - 1, "\n");
            else if (!multiline && match > brace + 1)
                edits.Replace(brace + 1, match - brace - 1, "");
        }

        /// <summary>Puts <paramref name="token"/> on its own line unless the line is only
        /// its indentation already.</summary>
        void BreakBefore(int token)
        {
            var start = token;
            while (start > 0 && (text[start - 1] == ' ' || text[start - 1] == '\t')) start--;
            // Only the line break goes in; Layout, run after this stage, gives the indentation.
            if (start > 0 && text[start - 1] != '\n') edits.Replace(start, token - start, "\n");
        }
    }

    /// <summary>Breaks long code lines at points the syntax allows: comments, function arrows,
    /// chains, bracketed lists and strings. A line that still does not fit is left unbroken,
    /// because wrapping into a syntax error would be worse than a long line, and a
    /// line that wraps on a later run is wrapped again then.</summary>
    private static string Wrap(string text, FormatOptions options)
    {
        var s = Read(text);
        var edits = new Edits();
        var keep = CommentsToKeep(s);
        for (var n = 0; n < s.LineStarts.Count; n++)
        {
            var start = s.LineStarts[n];
            var end = s.LineEnd(n);

            // A line that closes brackets opened on a chain line and goes on with `->` is
            // broken before the `->`.
            if (options.WrapChains && start < text.Length && !s.Verbatim[start]
                && ContinuesABrokenChain(s, start, end) is { } dot)
            {
                // This applies whatever the line's width, and nothing else is tried on the line in
                // this pass.
                edits.Insert(dot, "\n");
                continue;
            }

            // Only a line that is too wide and not left verbatim is wrapped.
            if (start >= text.Length || s.Verbatim[start]
                || Columns(text.Substring(start, end - start), options)
                    + (end - start) - LeadingWidth(text, start, end) <= options.PrintWidth) continue;
            // A line that continues a backslash-joined string is still wrapped, but only by the
            // bracket and string rules.
            var joined = start > 0 && s.Joined[start - 1];
            // A line starting inside a comment or a string that no backslash join continues is not
            // wrapped.
            if (!joined && start > 0 && s.States[start - 1] != State.Code
                && s.States[start - 1] != State.LineComment) continue; // inside a comment or a plain string

            // A comment that does not fit is broken at its own spaces; its tags keep their
            // meaning by never being broken at.
            if (!options.WrapComments || keep[n] || !WrapComment(s, n, keep, options, edits))
            {
                // Each rule runs only if the one before made no edit: comment, function body,
                // chain, bracket list, nested function body, then string.
                if (joined || !options.WrapBodies || !WrapBody(s, start, end, edits))
                if (joined || !options.WrapChains || !WrapChain(s, start, end, options, edits))
                {
                // Break right after an opening bracket and after each of its arguments at the
                // top level, and put the closing bracket on a line of its own.
                var broken = false;
                for (var i = start; i < end && options.WrapAttributes; i++)
                {
                    var c = text[i];
                    if (!Editable(s, i) || (c is not ('(' or '[') && !(c == '{' && !s.IsBlock[i]))) continue;
                    var close = s.Match[i];
                    // Only a bracket that closes on this line, and whose line up to and including
                    // the closer exceeds the width, is broken.
                    if (close < 0 || close > end || Columns(text.Substring(start, end - start), options)
                        + (close + 1 - start) - LeadingWidth(text, start, end) <= options.PrintWidth) continue;
                    var commas = TopLevelCommas(s, i, close);
                    if (commas.Count == 0) continue;
                    // A comma inside verbatim text leaves the whole list alone.
                    if (commas.Exists(k => !Editable(s, k))) continue;
                    edits.Replace(i + 1, SkipAllSpaces(text, i + 1) - (i + 1), "\n");
                    foreach (var comma in commas)
                        edits.Replace(comma + 1, SkipAllSpaces(text, comma + 1) - (comma + 1), "\n");
                    var last = close - 1;
                    while (last > i && (text[last] == ' ' || text[last] == '\t')) last--;
                    edits.Replace(last + 1, close - last - 1, "\n");
                    // Only the first such bracket on the line is broken in a pass; the next pass
                    // comes back for the rest.
                    broken = true; break;
                }

                if (!broken && !joined && options.WrapBodies && WrapBody(s, start, end, edits, nested: true)) broken = true;
                if (!broken && options.WrapStrings) WrapString(s, start, end, options, edits);
                }
            }
        }
        return edits.Apply(text);
    }

    /// <summary>Breaks a double-quoted string across lines at a space, using the `\` + newline
    /// joining the language defines: it removes the whitespace in between and inserts nothing,
    /// so the string's value is unchanged and only its source gets wider lines.</summary>
    private static void WrapString(Scan s, int start, int end, FormatOptions options, Edits edits)
    {
        var text = s.Text;
        var leadingChars = LeadingWidth(text, start, end);
        var leadingColumns = Columns(text.Substring(start, end - start), options);
        int Column(int at) => leadingColumns + (at - start) - leadingChars;

        var depth = 0;
        var cut = -1;
        var inExpression = false;
        // A line that continues a joined string takes its in-expression state from the quote that
        // opened the string, found by walking back.
        if (start > 0 && s.Joined[start - 1])
        {
            var quote = start - 1;
            while (quote > 0 && !IsQuote(s, quote)) quote--;
            inExpression = s.InExpression[quote];
        }
        for (var i = start + leadingChars; i < end; i++)
        {
            var state = s.States[i];
            if (state != State.Single && state != State.Double) { depth = 0; continue; }
            if (IsQuote(s, i)) inExpression = s.InExpression[i];
            if (s.Verbatim[i] || inExpression || IsInBlock(s, i)) continue;
            var c = text[i];
            if (c == '\\' && i + 1 < end) { i++; continue; } // an escape's character is not a space
            // A space inside a `{...}` of a double-quoted string is not a cut point.
            if (state == State.Double && c == '{') depth++;
            else if (state == State.Double && c == '}' && depth > 0) depth--;
            // Only a single space between two non-space characters, and not followed by a
            // backslash, is a cut point.
            if (c != ' ' || depth > 0 || i + 1 >= end || text[i + 1] == ' ' || text[i + 1] == '\\') continue;
            // A space followed by the closing quote is not a join point: replacing it with
            // a newline and a backslash leaves a dangling continuation.
            if (s.States[i + 1] != state || ClosesString(s, i + 1)) continue;
            // Nor is a space at the very start of the string.
            if (IsQuote(s, i) || i == start + leadingChars) continue;
            if (s.States[i - 1] != state || IsQuote(s, i - 1)) continue;
            // A space right after `\(` or `\[` is not cut either.
            if (i >= 2 && text[i - 2] == '\\' && (text[i - 1] == '(' || text[i - 1] == '['))
                continue;
            // The cut goes at the last point where the added `\` still fits. Example with
            // PrintWidth 80: a space at zero-based column 78 puts the `\` at 79, making the line
            // exactly 80 wide.
            if (Column(i + 1) + 1 > options.PrintWidth) break;
            cut = i;
        }
        if (cut < 0) return;

        // A continuation line keeps its own column, while the first break hangs one level deeper.
        var along = start > 0 && s.Joined[start - 1] ? leadingColumns : leadingColumns + options.IndentSize;
        // A cut that would not reach past the new line's indent gains nothing and is skipped.
        if (Column(cut + 1) <= along + 1) return;
        // The space stays ahead of the `\`, so the joined value keeps it. The indent written after
        // the line break is dropped by the join.
        edits.Replace(cut + 1, 0, "\\\n" + Indent(along, options));

        // When this line itself ends in a join, that join and the next line's indent are removed.
        // The tail then runs on into the next piece, and a later pass breaks it again.
        if (end >= text.Length || end == 0 || !s.Joined[end] || text[end - 1] != '\\'
            || s.Verbatim[end] || IsInBlock(s, end)) return;
        var after = SkipAllSpaces(text, end + 1);
        edits.Replace(end - 1, after - (end - 1), "");
    }

    /// <summary>Whether each position of a line's text sits at the line's own nesting level, rather than
    /// inside a bracket opened on it; an opening bracket itself still belongs to the line it ends.</summary>
    private static bool[] TopLevel(Scan s, int start, int end, out int from)
    {
        var keep = new bool[end - start];
        from = start;
        for (var i = start; i < end; i++)
        {
            if (s.States[i] is State.LineComment or State.BlockComment) continue;
            var c = s.Text[i];
            if (s.IsCode(i) && c is '(' or '[' or '{')
            {
                keep[i - start] = true;
                // A bracket left open on the line ends the scan, since everything after it is
                // inside that bracket.
                if (s.Match[i] < 0 || s.Match[i] >= end) break;
                i = s.Match[i];
                keep[i - start] = true;
            }
            else if (s.IsCode(i) && c is ')' or ']' or '}')
            {
                // A closer of a bracket opened on an earlier line clears everything before it and
                // moves `from` past it.
                Array.Clear(keep, 0, i - start + 1);
                from = i + 1;
            }
            else keep[i - start] = true;
        }
        return keep;
    }

    /// <summary>Breaks a long function head after its `=>`, so that the expression it returns goes
    /// on a line of its own. Only a `fn` head is broken; any other arrow is left alone. `nested`
    /// looks for such a head inside an expression instead of at the top level of the line.</summary>
    private static bool WrapBody(Scan s, int start, int end, Edits edits, bool nested = false)
    {
        var text = s.Text;
        var keep = TopLevel(s, start, end, out _);
        for (var i = start; i + 1 < end; i++)
        {
            if (nested ? (!Editable(s, i) || !s.InExpression[i]) : !keep[i - start]) continue;
            if (text[i] != '=' || text[i + 1] != '>' || !Editable(s, i + 1)) continue;
            var target = SkipAllSpaces(text, i + 2);
            if (nested && (target >= end || !Editable(s, target) || text[target] == '{')) continue;
            // At the top level the first arrow decides: a target that is a block, a comment or not
            // code ends the search.
            if (target >= end || !Editable(s, target) || text[target] == '{' || s.States[target] == State.LineComment) return false;
            var close = i - 1;
            while (close > start && (text[close] == ' ' || text[close] == '\t')) close--;
            // The arrow must follow a `)` whose `(` is on this line.
            if (text[close] != ')' || s.Match[close] < start)
            {
                if (nested) continue;
                return false;
            }
            var open = s.Match[close] - 1;
            while (open > start && (text[open] == ' ' || text[open] == '\t')) open--;
            var word = open; while (word >= start && (char.IsLetterOrDigit(text[word]) || text[word] == '_')) word--;
            var name = text[(word + 1)..(open + 1)];
            // Either the head is `fn (...)` itself, or `fn` stands right before its name.
            var fn = name == "fn";
            if (!fn && name.Length > 0)
            {
                var before = word;
                while (before > start && (text[before] == ' ' || text[before] == '\t')) before--;
                // This covers `fn` written before the name.
                fn = before >= start + 1 && text.Substring(before - 1, 2) == "fn"
                     && (before - 2 < start || !char.IsLetterOrDigit(text[before - 2]));
            }
            if (!fn) { if (nested) continue; return false; }
            // The spaces after the arrow become a line break; Layout indents the expression
            // afterwards.
            edits.Replace(i + 2, target - (i + 2), "\n");
            return true;
        }
        return false;
    }

    /// <summary>Breaks a long chain: before each `|>` at the line's own level, or else before each
    /// `->` of the run with the most calls. A short plain name keeps its first call on the head line.
    /// A line that holds a block is left alone.</summary>
    private static bool WrapChain(Scan s, int start, int end, FormatOptions options, Edits edits)
    {
        var text = s.Text;
        var keep = TopLevel(s, start, end, out var from);
        for (var i = from; i < end; i++)
            if (keep[i - start] && text[i] == '{' && s.IsBlock[i]) return false;

        var position = SkipAllSpaces(text, from);
        var pipes = new List<int>();
        // The search starts one past the chain's first character, so a leading `|>` is never
        // broken before.
        for (var i = position + 1; i + 1 < end; i++)
            if (keep[i - start] && text[i] == '|' && text[i + 1] == '>' && Editable(s, i + 1)) pipes.Add(i);
        if (pipes.Count > 0)
        {
            foreach (var pipe in pipes)
            {
                var before = pipe - 1;
                while (before > start && (text[before] == ' ' || text[before] == '\t')) before--;
                edits.Replace(before + 1, pipe - before - 1, "\n");
            }
            return true;
        }

        List<int>? legs = null;
        var legsStart = -1;
        var runStart = position;
        var found = new List<int>();
        for (var i = position; i <= end; i++)
        {
            var separator = i == end || keep[i - start] && (char.IsWhiteSpace(text[i]) || text[i] == ',')
                            || i > position && s.States[i] is State.LineComment or State.BlockComment;
            if (separator)
            {
                // The run with the most `->` wins; on a tie the first one stays.
                if (found.Count > 0 && (legs == null || found.Count > legs.Count)) { legs = found; legsStart = runStart; }
                found = new List<int>();
                runStart = i + 1;
            }
            else if (keep[i - start] && text[i] == '-' && i + 1 < end && text[i + 1] == '>'
                     && Editable(s, i + 1) && i > runStart) found.Add(i);
        }
        if (legs == null) return false;
        var lead = text.Substring(legsStart, legs[0] - legsStart);
        // When the chain's head is a plain name, a single call is not broken, and a head no longer
        // than IndentSize + 1 keeps its first call. Example with IndentSize 4: `$user` is 5 long,
        // so `$user->a()->b()` breaks only before `->b()`.
        if (lead.TrimStart('$', '@').All(c => char.IsLetterOrDigit(c) || c == '_' || c == '.'))
        {
            if (legs.Count == 1) return false;
            if (lead.Length <= options.IndentSize + 1) legs = legs.Skip(1).ToList();
        }
        if (legs.Count == 0) return false;
        foreach (var leg in legs) edits.Insert(leg, "\n");
        return true;
    }

    /// <summary>The `->` of a line that opens by closing brackets, when the line those brackets were
    /// opened on starts with a chain itself.</summary>
    private static int? ContinuesABrokenChain(Scan s, int start, int end)
    {
        var text = s.Text;
        var close = SkipAllSpaces(text, start);
        var opener = close;
        while (close < end && Editable(s, close) && text[close] is ')' or ']' or '}') close++;
        // Example: a line `})->map(f)` whose `{` sits on a line starting with `->` is broken
        // before its `->`.
        if (close == opener || close + 1 >= end || text[close] != '-' || text[close + 1] != '>'
            || !Editable(s, close) || s.Match[opener] < 0) return null;
        var head = s.Text.LastIndexOf('\n', s.Match[opener]) + 1;
        return StartsWithChain(text, head) ? close : null;
    }

    /// <summary>True for a comment line that must not be rewrapped: a `kscript-fmt` directive, and
    /// in a documentation comment an example fence or tag body, a table row or a heading.</summary>
    private static bool[] CommentsToKeep(Scan s)
    {
        var keep = new bool[s.LineStarts.Count];
        var inFence = false;
        var inExample = false;
        for (var n = 0; n < s.LineStarts.Count; n++)
        {
            var start = s.LineStarts[n];
            var end = s.LineEnd(n);
            var first = SkipAllSpaces(s.Text, start);
            // A line that is not a `///` comment ends any fence or example. It is kept only when
            // it is a line comment naming kscript-fmt.
            if (first + 2 >= end || string.CompareOrdinal(s.Text, first, "///", 0, 3) != 0
                || s.States[first] != State.LineComment)
            {
                inFence = inExample = false;
                var rest = first < end && s.States[first] == State.LineComment ? s.Text.Substring(first, end - first) : "";
                keep[n] = rest.Contains("kscript-fmt", StringComparison.Ordinal);
                continue;
            }
            var body = s.Text.Substring(first + 3, end - first - 3).Trim();
            var fence = body.StartsWith("```", StringComparison.Ordinal);
            // An example tag keeps lines until another known tag begins.
            if (DocTagAt(body, 0) is { } tag) inExample = tag == "example";
            keep[n] = keep[n] || inFence || fence || inExample || body.StartsWith("|", StringComparison.Ordinal) || body.StartsWith("#", StringComparison.Ordinal);
            if (fence) inFence = !inFence;
        }
        return keep;
    }

    /// <summary>Breaks a long `//` or `///` comment at the last space that still fits the width.
    /// The new line repeats the marker, with the hanging indent of a tag, a list item or the
    /// author's own continuation; when the next line continues the same comment under the same
    /// prefix, it is joined onto the broken-off tail.</summary>
    private static bool WrapComment(Scan s, int line, bool[] keep, FormatOptions options, Edits edits)
    {
        var text = s.Text;
        var start = s.LineStarts[line];
        var end = s.LineEnd(line);
        var first = SkipAllSpaces(text, start);
        if (first + 1 >= end || s.States[first] != State.LineComment
            || text[first] != '/' || text[first + 1] != '/') return false;
        var marker = first;
        while (marker < end && text[marker] == '/') marker++;
        if (marker - first > 3) return false; // a rule of slashes is left alone
        var afterMarker = SkipAllSpaces(text, marker);
        if (afterMarker >= end) return false; // nothing to break
        var body = text.Substring(afterMarker, end - afterMarker);
        var flush = "";
        // The hanging indent for the new line is two spaces under a doc tag, or the width of a
        // list marker ("12. " gives 4). On another doc line it is the author's extra spaces after
        // the marker, less one.
        if (marker - first == 3 && body.StartsWith("@", StringComparison.Ordinal)) flush = "  ";
        else if (Regex.Match(body, @"^([-*+]|\d+[.)]) ") is { Success: true } item) flush = new string(' ', item.Length);
        else if (marker - first == 3 && start > 0)
        {
            // A continuation keeps the hanging indent the author broke with.
            var gap = text.Substring(marker, afterMarker - marker);
            flush = gap.Length > 1 ? gap.Substring(1) : "";
        }
        var leading = Columns(text.Substring(start, end - start), options);
        // Columns are counted from the first slash, one per character.
        int Column(int at) => leading + (at - first);
        var crease = -1;
        for (var i = afterMarker + 1; i < end; i++)
        {
            // Only a single space between two words is a crease.
            if (text[i] != ' ' || text[i - 1] == ' ' || i + 1 >= end || text[i + 1] == ' ') continue;
            if (Column(i) > options.PrintWidth) break;
            // There is no break where the rest would start a list item, tag, table row, heading,
            // quote, fence or directive, since the new line would then read as one.
            if (!StartsSomethingElse(text.Substring(i + 1, end - i - 1), marker - first == 3)) crease = i;
        }
        if (crease < 0) return false;

        var prefix = text.Substring(first, marker - first) + (marker < afterMarker ? " " : "") + flush;
        if (Column(crease + 1) <= leading + prefix.Length + 1) return false;

        // The word after the break must fit on the new line, or the comment is left alone.
        var nextSpace = text.IndexOf(' ', crease + 1);
        if (nextSpace < 0 || nextSpace > end) nextSpace = end;
        if (leading + prefix.Length + (nextSpace - crease - 1) > options.PrintWidth) return false;

        // The space becomes a line break, the line's own indent and the full prefix.
        edits.Replace(crease, 1, "\n" + Indent(leading, options) + prefix);
        // A next line that continues the same paragraph under the same indent and prefix is
        // joined onto the broken-off tail; a kept line, a tag or a list item is not.
        if (end < text.Length && line + 1 < keep.Length && !keep[line + 1])
        {
            var afterNext = s.LineEnd(line + 1);
            var next = SkipAllSpaces(text, end + 1);
            var afterNextMarker = next;
            while (afterNextMarker < afterNext && text[afterNextMarker] == '/') afterNextMarker++;
            var nextText = SkipAllSpaces(text, afterNextMarker);
            var nextBody = nextText < afterNext ? text.Substring(nextText, afterNext - nextText) : "";
            // The next line is joined only when its indent, marker length and gap after the marker
            // match this one's, and its text starts nothing else. The break and the join touch
            // different spans, so both apply.
            if (next - (end + 1) == first - start && string.CompareOrdinal(text, end + 1, text, start, first - start) == 0
                && afterNextMarker - next == marker - first
                && s.States[next] == State.LineComment
                && text.Substring(afterNextMarker, nextText - afterNextMarker) == prefix[(marker - first)..]
                && nextBody.Length > 0 && !nextBody.StartsWith("@", StringComparison.Ordinal) && !Regex.IsMatch(nextBody, "^([-*+]|\\d+[.)]) |^[|#>]|^```"))
                edits.Replace(end, nextText - end, " ");
        }
        return true;
    }

    /// <summary>The name of the documentation tag written at <paramref name="at"/>, when it is one
    /// the <see cref="DocTag"/> catalogue knows.</summary>
    private static string? DocTagAt(string body, int at)
    {
        if (at >= body.Length || body[at] != '@') return null;
        var end = at + 1;
        while (end < body.Length && (IsIdentChar(body[end]) || body[end] == '-')) end++;
        var name = body[(at + 1)..end];
        return DocComment.FindTag(name) == null ? null : name;
    }

    private static bool StartsSomethingElse(string rest, bool doc) =>
        (doc && DocTagAt(rest, 0) != null)
        || Regex.IsMatch(rest, "^([-*+]|\\d+[.)]) |^[|#>]|^```|^kscript-fmt");

    /// <summary>A quote that opens or closes a string literal, as opposed to one written inside
    /// another string.</summary>
    private static bool IsQuote(Scan s, int i) => (s.Text[i] == '"' || s.Text[i] == '\'')
        && (i == 0 || s.States[i - 1] == State.Code || s.States[i - 1] == State.LineComment || s.States[i - 1] == State.BlockComment);

    /// <summary>
    /// Every block is tested on each call.
    /// </summary>
    private static bool IsInBlock(Scan s, int i) => s.Blocks.Any(b => i >= b.Start && i < b.End);

    private static int LeadingWidth(string text, int start, int end)
    {
        var p = start;
        while (p < end && (text[p] == ' ' || text[p] == '\t')) p++;
        return p - start;
    }

    private static int SkipAllSpaces(string text, int i)
    {
        while (i < text.Length && (text[i] == ' ' || text[i] == '\t')) i++;
        return i;
    }

    /// <summary>The commas of a bracketed construct that sit at its own level, not inside a nested
    /// call, block or array.</summary>
    private static List<int> TopLevelCommas(Scan s, int open, int close)
    {
        var commas = new List<int>();
        for (var i = open + 1; i < close; i++)
        {
            if (s.States[i] != State.Code) continue;
            var c = s.Text[i];
            if (c == '(' || c == '[' || c == '{')
            {
                // An opener without a partner is not skipped, so the commas after it still count.
                if (s.Match[i] > i) { i = s.Match[i]; continue; }
            }
            else if (c == ',') commas.Add(i);
        }
        return commas;
    }

    /// <summary>Edits are applied in order of position; one that overlaps an edit already applied
    /// is dropped.</summary>
    private sealed class Edits
    {
        private readonly List<(int start, int length, string text)> list = new();
        public void Replace(int start, int length, string text) => this.list.Add((start, length, text));
        public void Insert(int at, string text) => this.list.Add((at, 0, text));

        public string Apply(string text)
        {
            if (this.list.Count == 0) return text;
            var sb = new StringBuilder();
            var cursor = 0;
            // Sorted by start, then by length, so an insert at the offset where a replacement
            // begins is written ahead of it. OrderBy is stable, so several inserts at one offset
            // are all applied, in the order they were added.
            foreach (var e in this.list.OrderBy(e => e.start).ThenBy(e => e.length))
            {
                // An edit that starts inside a span an earlier edit already replaced is dropped
                // whole, not merged with it.
                if (e.start < cursor) continue;
                sb.Append(text, cursor, e.start - cursor);
                sb.Append(e.text);
                cursor = e.start + e.length;
            }
            sb.Append(text, cursor, text.Length - cursor);
            return sb.ToString();
        }
    }
}

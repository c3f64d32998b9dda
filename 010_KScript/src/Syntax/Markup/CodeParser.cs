/*
 * Reads KScript source text by hand into a MarkupDocument tree of elements, attributes, text runs
 * and comments, and records a diagnostic, often with a quick fix, wherever the text departs from
 * the accepted forms. Parse creates a parser and Run wraps the whole file in a synthetic "kscript"
 * root element. ParseBody then loops over statements, handing each to ParseStatement, or to the
 * member, rule and nested-declaration readers when the body belongs to a declaration. Each
 * construct is opened with Begin, which adds it to its parent at once, and closed with Finish,
 * which fixes its spans. Expressions are not parsed: ReadExpression only finds where one ends, and
 * most values are stored as raw slices of the text. The cursor, the pending /// documentation, the
 * element that receives comments and blank lines, and the inArm and inModel flags are shared
 * fields, so nested reads save and restore them.
 */
using System.Text;
using KScript.Syntax.Grammar;
using KScript.Syntax.Text;

namespace KScript.Syntax.Markup;

/// <summary>
/// Every piece of parsing state lives in instance fields, so each Parse call builds its own
/// instance through the private constructor and the instance is used for one document only.
/// </summary>
public sealed class CodeParser
{
    /// <summary>
    /// Appended to the diagnostics ParseIfBody raises about one-line bodies, so each of those
    /// messages shows both accepted shapes of an if.
    /// </summary>
    private const string OneLineIfForms = "if $done => return for one statement, if $done { } for a block";

    /// <summary>
    /// Words that ParseIfBody reports when they open a one-line body after =&gt;. The check is
    /// skipped when the word turns out to be the target of an assignment, so a variable written
    /// "type = 3" after =&gt; still counts as a simple statement.
    /// </summary>
    private static readonly HashSet<string> OneLineIfRefuses = new(StringComparer.Ordinal)
    {
        // A statement that opens a body can't follow => on one line.
        "if", "elif", "else", "guard", "while", "for", "match", "fn", "try",
        // And a declaration can't answer a condition.
        "import", "const", "type", "model", "enum", "error", "job", "policy",
        "event", "listener", "extend", "override",
    };

    /// <summary>
    /// True only while ParseArm reads an arm's one-line statement. While it is set, AtStatementEnd
    /// and ReadExpression with Stop.Line treat a ',' as the end of the statement, which lets "1
    /// =&gt; 'a', 2 =&gt; 'b'" hold two arms on one line. ParseMatch and ParseBlock save the flag
    /// and clear it, so statements in nested blocks don't inherit it.
    /// </summary>
    private bool inArm;

    /// <summary>
    /// The three arm shapes. ParseArm splices this into its messages about malformed arms.
    /// </summary>
    private const string ArmForms = "1, 2 => ... for values, _ when $n > 9 => ... for a test, and _ => ... for anything else";

    /// <summary>
    /// Shared title of every quick fix that rewrites a match arm. IsArmFix recognises those
    /// diagnostics by comparing their first fix's title with this text.
    /// </summary>
    private const string ArmFix = "Write it as an arm";

    /// <summary>
    /// Words the statement dispatch answers by keyword rather than parsing as a call.
    /// Checked against Lexicon.Statements at startup, so an addition there fails the
    /// next run rather than passing as a command that parses to nothing.
    /// </summary>
    internal static readonly IReadOnlySet<string> DispatchedWords = new HashSet<string>(StringComparer.Ordinal)
    {
        "import", "const", "let", "set", "var", "echo", "if", "guard", "while", "for", "match",
        "fn", "function", "def", "func", "override", "extend", "type", "model", "enum", "error",
        "job", "event", "listener", "policy", "try", "return", "exit", "wait", "throw", "break",
        "continue", "elif", "else", "catch", "finally", "case", "when", "default", "strict",
    };

    /// <summary>
    /// Runs once, before CodeParser is first used. Every word Lexicon.Statements lists must appear
    /// in DispatchedWords. Otherwise the constructor throws, and C# reports that as a
    /// type-initialization failure on every later use of the class.
    /// </summary>
    static CodeParser()
    {
        // Gathers every statement word the lexicon knows that the dispatch set lacks, so the
        // exception message names all of them at once.
        var undispatched = Lexicon.Statements.Select(s => s.Word).Where(w => !DispatchedWords.Contains(w)).ToArray();
        if (undispatched.Length > 0)
            throw new InvalidOperationException(
                "CodeParser.ParseStatement doesn't read these statements of the Lexicon: " + string.Join(", ", undispatched));
    }
    /// <summary>
    /// The source the document is built from. It is kept on the document, and every span refers to
    /// its text.
    /// </summary>
    private readonly SourceText source;
    /// <summary>
    /// The characters being scanned. Every offset, span and value slice in this class indexes into
    /// this string.
    /// </summary>
    private readonly string text;
    /// <summary>
    /// The result under construction. Top-level nodes, diagnostics and function blocks found inside
    /// expressions are all added here.
    /// </summary>
    private readonly MarkupDocument document;
    /// <summary>
    /// The cursor. Each Parse method starts reading at pos and leaves it just after what it
    /// consumed. Most lookahead helpers work on a local copy, or move pos and put it back.
    /// </summary>
    private int pos;
    /// <summary>
    /// Lines of a /// comment group that SkipTrivia has gathered and TakeDoc has not yet handed to
    /// a declaration. A blank line or an ordinary comment clears it, so only a group sitting
    /// directly above a declaration documents it.
    /// </summary>
    private StringBuilder? pendingDoc;
    /// <summary>
    /// Offset of the text after the first /// of the pending group. It becomes the source start of
    /// each description attribute's DecodedText.
    /// </summary>
    private int pendingDocStart;
    /// <summary>
    /// The element that SkipTrivia gives comments and blank-line text to. While it is null,
    /// AddComment drops comments and blank lines are skipped like other whitespace. Body loops
    /// reset it before each statement because nested reads change it.
    /// </summary>
    private MarkupElement? commentTarget;

    // A package is named only in an import, so a name after this prefix on a
    // statement is reported and read without it.
    private const string PackagePrefix = "KScript.";

    /// <summary>
    /// The word a type uses to declare what a caller may pass when building it.
    /// It is recognised only when followed by '(', not reserved.
    /// </summary>
    public const string ConstructWord = "construct";

    // Whether the body being read is a model's.
    private bool inModel;

    /// <summary>
    /// A marker pushed on ReadExpression's bracket stack in place of '{' when the brace opens a
    /// match's arms. ReadExpression looks for it when deciding whether a '{' one level in opens an
    /// arm body.
    /// </summary>
    private const char MatchArms = 'm';

    /// <summary>
    /// Wraps the raw string in a SourceText so spans in the result refer back to it.
    /// </summary>
    public static MarkupDocument Parse(string text) => Parse(new SourceText(text));

    /// <summary>
    /// The constructor sets up the document, Run fills it, and the finished document is returned
    /// with its diagnostics. A failure in the text shows up as a diagnostic, not as an exception
    /// from this call.
    /// </summary>
    public static MarkupDocument Parse(SourceText source)
    {
        var parser = new CodeParser(source);
        parser.Run();
        return parser.document;
    }

    /// <summary>
    /// Only the public Parse methods create parsers. The document is marked as a script in code
    /// syntax, which distinguishes it from the XML form that several messages mention.
    /// </summary>
    private CodeParser(SourceText source)
    {
        this.source = source;
        text = source.Text;
        document = new MarkupDocument { Source = source, Kind = DocumentKind.Script, Syntax = SourceSyntax.Code };
    }

    /// <summary>
    /// The order matters. Function blocks can only be attached once every element exists and has
    /// its final span. PlaceRoot comes last because it may move the root's children into the
    /// document.
    /// </summary>
    private void Run()
    {
        // The synthetic root spans the whole text. Its name and start tag are empty at offset 0
        // because no "kscript" keyword appears in the file.
        var root = new MarkupElement
        {
            Name = "kscript",
            NameSpan = new TextSpan(0, 0),
            StartTagSpan = new TextSpan(0, 0),
            StartTagClosed = true,
            Span = new TextSpan(0, text.Length),
            ContentSpan = new TextSpan(0, text.Length),
        };
        // With braced false, reaching the end of the text ends the body without an error, and a
        // stray } is reported instead of closing anything.
        ParseBody(root, braced: false);
        AttachFunctionBlocks(root);
        PlaceRoot(root);
    }

    /// <summary>
    /// Makes each function block read inside an expression a child of the innermost
    /// construct that contains it.
    /// </summary>
    private void AttachFunctionBlocks(MarkupElement root)
    {
        // Blocks are taken in ascending order of their key, the offset of the block's '{'. That
        // puts an outer block before any block nested in it, so the outer block is already
        // attached when the search for an inner one descends through it.
        foreach (var block in document.FunctionBlocks.OrderBy(b => b.Key))
        {
            var owner = root;
            // Walks down from the root. At each level it moves into the first function block, then
            // child element, whose span strictly contains the key. For example, with '{' at 50 and
            // an echo spanning 40 to 70 under the root, the walk stops at the echo if nothing
            // inside it contains 50.
            while (true)
            {
                // Function blocks are checked before child elements, and the block itself is
                // excluded so it never becomes its own owner.
                var descendant = owner.FunctionBlocks
                    .Concat(owner.ChildElements)
                    .FirstOrDefault(e => e != block.Value && e.Span.Start < block.Key && block.Key < e.Span.End);
                if (descendant is null)
                    break;
                owner = descendant;
            }
            // The block is recorded in the owner's FunctionBlocks list rather than its Children,
            // so it does not appear in the owner's ordinary content.
            block.Value.Parent = owner;
            owner.FunctionBlocks.Add(block.Value);
        }
    }

    private void PlaceRoot(MarkupElement root)
    {
        // A file wrapped in its own kscript element is unwrapped so each child is
        // placed directly.
        var children = root.ChildElements.ToList();
        // A file that is itself one kscript element qualifies only when the root holds exactly
        // that element plus comments and whitespace text. Any other text or element keeps the
        // synthetic root.
        if (children.Count == 1
            && root.Children.All(c => c is MarkupElement or MarkupComment || c is MarkupText t && t.IsWhitespace)
            && children[0].Name == "kscript")
        {
            // Moves the kscript element and any surrounding comments to the top of the document.
            // Whitespace text is dropped, and Parent is cleared because these nodes now sit
            // directly in the document.
            foreach (var node in root.Children.Where(n => n is not MarkupText))
            {
                node.Parent = null;
                document.Children.Add(node);
            }

            return;
        }

        // In every other case the synthetic root is the document's single top-level node.
        document.Children.Add(root);
    }

    /// <summary>
    /// Begin consumes "if". The condition ends at the body's '{' or at an '=&gt;' that doesn't
    /// belong to the condition, and a chain of elif and else follows.
    /// </summary>
    private void ParseIf(MarkupElement parent, int start)
    {
        var condition = Begin(parent, "if", start);
        // A bare "if" at the end of a line, with a statement or the end of the file next, is
        // reported and left without a condition or body. Reading on would otherwise take the next
        // line as the condition.
        if (LineEndsHere())
        {
            Error(condition.NameSpan, "KS1001", "Write a condition after if, then its block: if $ready { } or if $ready => @start().");
            Finish(condition, start);
            return;
        }

        // arrowEnds lets a top-level => end the condition, so "if $done => return" splits before
        // the arrow. ArrowBelongsToExpression keeps an => that belongs to an fn head or a catch.
        AddExpressionAttribute(condition, "test", Stop.Header, arrowEnds: true);
        ParseIfBody(condition);
        Finish(condition, start);
        // The else chain is read after Finish, so elif and else become siblings of the if in the
        // same parent, not its children.
        ParseElseChain(parent, allowElif: true);
    }

    /// <summary>
    /// Shape: guard &lt;test&gt; else { ... }. The test stops at an else preceded by whitespace at
    /// bracket depth 0.
    /// </summary>
    private void ParseGuard(MarkupElement parent, int start)
    {
        var guard = Begin(parent, "guard", start);
        AddExpressionAttribute(guard, "test", Stop.Header, beforeWord: "else");
        SkipSpaces();
        // A missing else is reported, but the failure block is still read so the rest of the file
        // stays in step.
        if (!TryWord("else"))
            Error(new TextSpan(pos, 0), "KS1001", "Write else before the guard's failure block.");

        ParseBlock(guard);
        Finish(guard, start);
    }

    /// <summary>
    /// Reads any number of elif clauses, with "else if" counted as elif, then an optional plain
    /// else. With allowElif false, as after a for loop, only a plain else is accepted.
    /// </summary>
    private void ParseElseChain(MarkupElement parent, bool allowElif)
    {
        // after marks the cursor before trivia, so the cursor can be put back when no clause
        // follows. at marks where a clause keyword would start.
        var after = pos;
        var at = pos;
        string? keyword = null;
        while (true)
        {
            after = pos;
            // Skips newlines and comments without attaching them or disturbing the pending
            // documentation. If no clause follows, the enclosing body reads that trivia again with
            // its own comment target.
            SkipTriviaLookingAhead();
            at = pos;
            keyword = Lexer.IsIdentStart(Peek(0)) ? PeekName() : null;
            // The loop goes on only for an elif, or an else followed by the word if, and only when
            // allowElif is set. Anything else falls through to the plain-else check below.
            if (!allowElif || keyword != "elif" && (keyword != "else" || !FollowedByIf()))
                break;

            // Begin with the name "elif" consumes four characters from at. For "else if" those are
            // the letters of else, so the element's name span points at the written keyword.
            var branch = Begin(parent, "elif", at);
            if (keyword == "else")
            {
                SkipSpaces();
                // Steps over the "if" that FollowedByIf confirmed. The spelling diagnostic covers
                // "else if" from at, and its fix replaces the whole span with elif.
                pos += 2;
                Spelling(TextSpan.FromBounds(at, pos), "Write elif: 'else if' is spelled elif in a .kscript file.", "Change to elif", "elif");
            }

            AddExpressionAttribute(branch, "test", Stop.Header, arrowEnds: true);
            ParseIfBody(branch);
            Finish(branch, at);
        }

        // keyword still holds the last word inspected. Here it is an else that wasn't followed by
        // if, or any else when elif is not allowed.
        if (keyword == "else")
        {
            var otherwise = Begin(parent, "else", at);
            ParseIfBody(otherwise);
            Finish(otherwise, at);
            return;
        }

        // No further clause follows, so the trivia skipped while looking ahead is given back to
        // the enclosing body.
        pos = after;
    }

    /// <summary>
    /// Reads the body of an if, elif or else. That is either a braced block, or after =&gt; one
    /// statement on the same line, which becomes the element's single child.
    /// </summary>
    private void ParseIfBody(MarkupElement e)
    {
        SkipSpaces();
        // Without =>, a braced block is required, and ParseBlock reports it if the '{' is missing.
        if (!Lookahead("=>"))
        {
            ParseBlock(e);
            return;
        }

        var arrow = pos;
        pos += 2;
        SkipSpaces();
        // The start tag covers the keyword, the condition, the arrow and the spaces after it.
        e.StartTagSpan = TextSpan.FromBounds(e.Span.Start, pos);
        // IsArrowBody marks a one-line body. It stays false when a '{' follows the arrow, because
        // that form is read as an ordinary block.
        e.IsArrowBody = Peek(0) != '{';
        // "=> {" is reported with a fix that deletes the arrow and the spaces up to the brace, and
        // the block is still read.
        if (Peek(0) == '{')
        {
            Error(TextSpan.FromBounds(arrow, pos), "KS1001", $"Drop the =>: a block follows the {e.Name} straight away ({OneLineIfForms}).",
                new QuickFix("Remove =>", new TextChange(TextSpan.FromBounds(arrow, pos), string.Empty)));
            ParseBlock(e);
            return;
        }

        // Nothing after the arrow on the line: the element keeps its condition but gets no body.
        if (AtStatementEnd())
        {
            Error(new TextSpan(arrow, 2), "KS1001", $"Write what to do after =>, on the same line ({OneLineIfForms}).");
            return;
        }

        var bodyStart = pos;
        var word = Lexer.IsIdentStart(Peek(0)) ? PeekName() : null;
        // A statement that opens its own body, or a declaration, after => is reported, but it is
        // still parsed below as the single statement.
        if (word is not null && OneLineIfRefuses.Contains(word) && !LooksLikeAssignment())
        {
            Error(new TextSpan(bodyStart, word.Length), "KS1001", word is "elif" or "else"
                ? $"'{word}' goes on a line of its own, after the one-line {e.Name} ({OneLineIfForms})."
                : $"A one-line {e.Name} does one simple statement. Use a block for {word}: {e.Name} ... {{ {word} ... }}.");
        }

        // A second branch word on the same line is reported. The statement below may still consume
        // it as part of its own text.
        if (BranchWordOnLine(bodyStart) is { } branch)
        {
            var branchWord = PeekNameAt(branch);
            Error(new TextSpan(branch, branchWord.Length), "KS1001", $"Put {branchWord} on a new line: a one-line {e.Name} ends with its line ({OneLineIfForms}).");
        }

        ParseStatement(e);
        // The content span runs from the body's first character to the cursor. Math.Max keeps it
        // from going negative if nothing was read.
        e.ContentSpan = TextSpan.FromBounds(bodyStart, Math.Max(bodyStart, pos));
    }

    // An 'else' or 'elif' later on the same line as a one-line if body.
    private int? BranchWordOnLine(int from)
    {
        // Scans the rest of the line and skips quoted text. Bracket depth keeps words inside
        // parentheses and braces from counting. Finding no closing quote, or reaching a //
        // comment, gives null. For example, in "echo 1 else echo 2" the else is preceded by a
        // space at depth 0, so its offset is returned.
        var depth = 0;
        for (var p = from; p < text.Length && text[p] is not ('\n' or '\r'); p++)
        {
            var c = text[p];
            if (c is '"' or '\'')
            {
                var close = text.IndexOf(c, p + 1);
                if (close < 0)
                    return null;
                p = close;
            }
            else if (c is '(' or '[' or '{')
            {
                depth++;
            }
            else if (c is ')' or ']' or '}')
            {
                depth--;
            }
            else if (c == '/' && p + 1 < text.Length && text[p + 1] == '/')
            {
                return null;
            }
            else if (depth == 0 && p > from && text[p - 1] is '\t' or ' ' && PeekNameAt(p) is "else" or "elif")
            {
                return p;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads identifier characters from at without moving the cursor. When no identifier starts at
    /// that offset it returns an empty string.
    /// </summary>
    private string PeekNameAt(int at)
    {
        var end = at;
        while (end < text.Length && Lexer.IsIdentChar(text[end]))
            end++;
        return text.Substring(at, end - at);
    }

    // Whether the condition is missing: the line ends here and the next one opens
    // a statement (or the file ends).
    private bool LineEndsHere()
    {
        // Skips trailing spaces and any // comment on the current line. If anything else remains
        // on the line, the condition is present and the answer is false.
        var p = pos;
        while (p < text.Length && text[p] is '\t' or ' ')
            p++;
        if (p < text.Length && text[p] == '/' && p + 1 < text.Length && text[p + 1] == '/')
            while (p < text.Length && text[p] != '\n')
                p++;
        if (p >= text.Length)
            return true;
        if (text[p] is not ('\n' or '\r'))
            return false;

        // Skips every following blank line. At the end of the file the condition is missing.
        // Otherwise it is missing only when the next line opens with a dispatched word. For "if"
        // followed by a line starting with echo, the answer is true. A line starting with an
        // undispatched name can still be the condition.
        while (p < text.Length && char.IsWhiteSpace(text[p]))
            p++;
        var end = p;
        while (end < text.Length && Lexer.IsIdentChar(text[end]))
            end++;
        if (p == text.Length)
            return true;
        return end > p && DispatchedWords.Contains(text.Substring(p, end - p));
    }

    /// <summary>
    /// Expects the cursor on the four letters of else. It skips spaces after them and accepts "if"
    /// only as a whole word, so "else iffy" does not count.
    /// </summary>
    private bool FollowedByIf()
    {
        var p = pos + 4;
        while (p < text.Length && text[p] is ' ' or '\t')
            p++;
        return p + 2 <= text.Length && string.CompareOrdinal(text, p, "if", 0, 2) == 0
            && (p + 2 == text.Length || !Lexer.IsIdentChar(text[p + 2]));
    }

    /// <summary>
    /// Shape: while &lt;test&gt; { ... }. The test ends at the body's '{'.
    /// </summary>
    private void ParseWhile(MarkupElement parent, int start)
    {
        var loop = Begin(parent, "while", start);
        AddExpressionAttribute(loop, "test", Stop.Header);
        ParseBlock(loop);
        Finish(loop, start);
    }

    /// <summary>
    /// Shape: for a[, b] [at i] in &lt;expr&gt; { ... } [else { ... }]. Loop names don't allow
    /// dashes or dots.
    /// </summary>
    private void ParseFor(MarkupElement parent, int start)
    {
        var loop = Begin(parent, "for", start);
        SkipSpaces();
        var names = ReadNameList(allowDash: false);
        if (names.Count == 0)
            Error(new TextSpan(pos, 0), "KS3005", "Write the loop variable: for item in $list { }.");
        else
            AddRawAttribute(loop, "each", TextSpan.FromBounds(names[0].Start, names[^1].End));

        SkipSpaces();
        // An optional "at" names the index variable. It is added only when a name actually
        // follows.
        if (TryWord("at"))
        {
            SkipSpaces();
            var index = ReadNameSpan(allowDash: false);
            if (index.Length > 0)
                AddRawAttribute(loop, "at", index);
            SkipSpaces();
        }

        // Without 'in', the error is raised and the header is still consumed up to '{', so
        // ParseBlock can find the body.
        if (TryWord("in"))
        {
            AddExpressionAttribute(loop, "in", Stop.Header);
        }
        else
        {
            Error(new TextSpan(pos, 0), "KS3005", "Write 'in' and what to loop over: for item in $list { }.");
            ReadExpression(Stop.Header);
        }

        ParseBlock(loop);
        Finish(loop, start);
        // A for loop may be followed by an else, but never by elif.
        ParseElseChain(parent, allowElif: false);
    }

    /// <summary>
    /// Shape: match &lt;value&gt; { arms }. Arms are separated by newlines, commas or semicolons,
    /// and a comment between arms is attached to the match.
    /// </summary>
    private void ParseMatch(MarkupElement parent, int start)
    {
        var match = Begin(parent, "match", start);
        AddExpressionAttribute(match, "value", Stop.Header);
        SkipSpaces();
        // Without the brace, only the error is recorded and nothing after the value is consumed.
        if (Peek(0) != '{')
        {
            Error(new TextSpan(pos, 0), "KS1001", "Write { after the value, then the arms: match $x { 1 => ... _ => ... }.");
            Finish(match, start);
            return;
        }

        // open holds the offset of '{'. The saved inArm is restored after the arms so a match
        // nested in an arm's statement leaves its outer arm's flag intact.
        var open = pos++;
        var wasInArm = inArm;
        inArm = false;
        while (true)
        {
            // Reset every time round because ParseArm and the statements inside arms change the
            // comment target.
            commentTarget = match;
            SkipTrivia(newlines: true);
            if (pos >= text.Length)
            {
                Error(new TextSpan(text.Length, 0), "KS1003", "This match block is missing its closing }.");
                break;
            }

            if (text[pos] == '}')
            {
                pos++;
                // Only elements count as arms, so a match whose braces hold only comments or
                // separators is still reported as empty.
                if (!match.ChildElements.Any())
                    Error(TextSpan.FromBounds(start, pos), "KS2001", "This match has no arms, so it never matches anything. Write one arm for each case: match $x { 1 => 'one', _ => 'other' }.");
                break;
            }

            if (text[pos] is ',' or ';')
            {
                pos++;
                continue;
            }

            // Each call either consumes at least one character or ends at a separator or brace, so
            // the loop keeps moving forward.
            ParseArm(match);
        }

        inArm = wasInArm;
        // The content runs between the braces. When the match is closed, pos - 1 is the '}'.
        // Math.Max keeps the span valid when the file ends first.
        match.ContentSpan = TextSpan.FromBounds(open + 1, Math.Max(open + 1, pos - 1));
        Finish(match, start);
    }

    /// <summary>
    /// Lets callers outside the parser pick out diagnostics whose first fix rewrites a match arm.
    /// </summary>
    public static bool IsArmFix(Diagnostic d)
        => d.Fixes != null && d.Fixes.Count > 0 && d.Fixes[0].Title == ArmFix;

    /// <summary>
    /// Reads one arm: a pattern, an optional when test, =&gt;, then a braced block or one
    /// statement. The pattern is stored raw in the "is" attribute and the test in the "when"
    /// attribute, and a wildcard arm without a test becomes a "default" element.
    /// </summary>
    private void ParseArm(MarkupElement match)
    {
        var armStart = pos;
        var word = Lexer.IsIdentStart(text[pos]) ? PeekName() : null;
        // Stop.Arm ends the pattern at a top-level => or ';'. from and end bound the text before
        // the arrow.
        var (from, end) = ReadExpression(Stop.Arm);
        if (!Lookahead("=>"))
        {
            // A "case", "when" or "default" standing alone at the start of an arm with no => after
            // it is the XML-style form. The cursor is rewound and ParseRetiredArm reads it.
            if (word is "case" or "when" or "default"
                && armStart + word.Length < text.Length && !Lexer.IsIdentChar(text[armStart + word.Length]))
            {
                pos = armStart;
                ParseRetiredArm(match, word, armStart);
                return;
            }

            // When nothing could be read, one character is skipped. Otherwise ParseMatch would
            // call ParseArm at the same position forever.
            if (pos == armStart)
                pos++;
            Error(TextSpan.FromBounds(armStart, Math.Max(pos, armStart + 1)), "KS3007", "Inside match, write arms: " + ArmForms + ".");
            return;
        }

        var arrow = pos;
        pos += 2;
        // Splits the text before the arrow at a standalone when. For "_ when $n > 9 =>", the
        // pattern is "_" and the test is "$n > 9". With no when, the test is an empty span at the
        // end.
        var whenAt = FindWord(from, end, "when");
        var pattern = Trimmed(from, whenAt < 0 ? end : whenAt);
        var test = whenAt < 0 ? new TextSpan(end, 0) : Trimmed(whenAt + 4, end);
        var patternText = text.Substring(pattern.Start, pattern.Length);
        var wildcard = patternText == "_";
        // "default =>" is reported with a fix that turns it into "_" and is then read as a
        // wildcard. "default when ..." doesn't take this path and is treated as a pattern.
        if (patternText == "default" && whenAt < 0)
        {
            Error(pattern, "KS3002", "Write _ for the arm that matches anything: _ => ...",
                new QuickFix(ArmFix, new TextChange(pattern, "_")));
            wildcard = true;
        }
        else if (patternText.StartsWith("case ", StringComparison.Ordinal))
        {
            // The keyword span covers "case" and the spaces after it, so the fix deletes both. The
            // pattern is then narrowed to the values that follow.
            var keyword = TextSpan.FromBounds(pattern.Start, Trimmed(pattern.Start + 4, pattern.End).Start);
            Error(new TextSpan(pattern.Start, 4), "KS3002", "Drop 'case': an arm starts with its values, as in 1, 2 => ...",
                new QuickFix(ArmFix, new TextChange(keyword, string.Empty)));
            pattern = TextSpan.FromBounds(keyword.End, pattern.End);
        }
        else if (pattern.Length == 0 && whenAt >= 0)
        {
            // "when $x =>" with no pattern: the fix inserts "_ " before when, and the arm is read
            // as a wildcard with a test.
            Error(new TextSpan(whenAt, 4), "KS1001", "Write the test after a pattern: _ when $n > 9 => ...",
                new QuickFix(ArmFix, new TextChange(new TextSpan(whenAt, 0), "_ ")));
            wildcard = true;
        }
        else if (pattern.Length == 0)
        {
            // A bare => is reported and read as a wildcard so the arm's body is still parsed.
            Error(new TextSpan(arrow, 2), "KS3005", "Write what this arm matches before =>: " + ArmForms + ".");
            wildcard = true;
        }

        if (whenAt >= 0 && test.Length == 0)
            Error(new TextSpan(whenAt, 4), "KS3005", "Write the test after 'when', such as _ when $n > 9 => ...");

        // Only a wildcard without a test is a default. "_ when $n > 9" becomes a case element that
        // has a when attribute but no "is".
        var isDefault = wildcard && test.Length == 0;
        // The name span covers the pattern only for a wildcard, and is empty for a case.
        // consumeName is false because the cursor is already past the arrow.
        var arm = Begin(match, isDefault ? "default" : "case", armStart, new TextSpan(pattern.Start, wildcard ? pattern.Length : 0), consumeName: false);
        if (!wildcard)
            AddRawAttribute(arm, "is", pattern);
        if (test.Length > 0)
            AddRawAttribute(arm, "when", test);

        SkipSpaces();
        if (Peek(0) == '{')
        {
            ParseBlock(arm);
        }
        else if (AtStatementEnd())
        {
            arm.StartTagSpan = TextSpan.FromBounds(armStart, pos);
            Error(new TextSpan(arrow, 2), "KS1001", "Write what this arm does after =>, on the same line: 1 => echo 'one', or 1 => { } for several statements.");
        }
        else
        {
            arm.StartTagSpan = TextSpan.FromBounds(armStart, pos);
            var bodyStart = pos;
            // inArm is set only around this one statement, so a ',' ends it and the next arm can
            // follow on the same line.
            inArm = true;
            ParseStatement(arm);
            inArm = false;
            arm.ContentSpan = TextSpan.FromBounds(bodyStart, pos);
        }

        Finish(arm, armStart);
        SkipSpaces();
        // A comma after the arm is consumed here and EndStatement is skipped, which allows "1 =>
        // 'a', 2 => 'b'".
        if (Peek(0) == ',')
        {
            pos++;
            return;
        }

        commentTarget = match;
        // Otherwise anything else left on the arm's line is reported as a second statement.
        EndStatement();
    }

    // case, when and default written the XML way inside a match.
    private void ParseRetiredArm(MarkupElement match, string word, int armStart)
    {
        // Begin consumes the retired word, and its name span covers that word.
        var arm = Begin(match, word == "default" ? "default" : "case", armStart, new TextSpan(armStart, word.Length));
        var value = new TextSpan(pos, 0);
        if (word != "default")
        {
            // After case or when, the value runs to the body's '{'. It is stored as "is" for case
            // and as "when" for when. An empty value adds no attribute.
            var (from, end) = ReadExpression(Stop.Header);
            value = TextSpan.FromBounds(from, end);
            if (end > from)
                AddRawAttribute(arm, word == "case" ? "is" : "when", value);
        }

        SkipSpaces();
        // One fix rewrites the arm. For case, the text from the keyword to the value is deleted.
        // For when, "_ " is inserted so the test follows a wildcard. For default, the word is
        // replaced with "_ =>".
        var changes = new List<TextChange>
        {
            word switch
            {
                "case" => new TextChange(TextSpan.FromBounds(armStart, value.Start), string.Empty),
                "when" => new TextChange(new TextSpan(armStart, 0), "_ "),
                _ => new TextChange(new TextSpan(armStart, word.Length), "_ =>"),
            },
        };
        // case and when also need "=> " before their brace. The replacement for default already
        // carries the arrow.
        if (word != "default" && Peek(0) == '{')
            changes.Add(new TextChange(new TextSpan(pos, 0), "=> "));

        var form = word switch
        {
            "case" => "an arm starts with its values: 1, 2 => { }",
            "when" => "a test follows a pattern: _ when $n > 9 => { }",
            _ => "the arm that matches anything is _ => { }",
        };
        Error(new TextSpan(armStart, word.Length), "KS3002", $"'{word}' is the XML form. In a .kscript file {form}.",
            new QuickFix(ArmFix, changes.ToArray()));
        // The body is read as a block whichever word was used, and EndStatement then checks the
        // rest of the line.
        ParseBlock(arm);
        Finish(arm, armStart);
        commentTarget = match;
        EndStatement();
    }

    // The offset of word standing alone at bracket depth 0 between start and end, or -1.
    private int FindWord(int start, int end, string word)
    {
        // Skips quoted strings, including escaped quotes, tracks bracket depth, and steps over
        // whole identifiers, so a word inside a longer name or inside brackets is never returned.
        var depth = 0;
        for (var p = start; p < end; p++)
        {
            var c = text[p];
            if (c is '\'' or '"')
            {
                p++;
                for (; p < end && text[p] != c; p++)
                {
                    if (Quotes.IsEscape(text, p, end, c))
                        p++;
                }

                continue;
            }

            if (c is '(' or '[' or '{')
            {
                depth++;
                continue;
            }

            if (c is ')' or ']' or '}')
            {
                depth--;
                continue;
            }

            // A match must start with the word's first letter and equal the word. It must not
            // follow an identifier character or '$', '.', '>' or '@', which excludes $when,
            // obj.when and ->when. It must not be followed by an identifier character, nor
            // directly by '(' or ':', so a call or a named argument called when is skipped.
            if (depth == 0 && c == word[0] && string.CompareOrdinal(text, p, word, 0, word.Length) == 0
                && (p == start || !(Lexer.IsIdentChar(text[p - 1]) || text[p - 1] is '$' or '.' or '>' or '@'))
                && (p + word.Length >= end || !Lexer.IsIdentChar(text[p + word.Length]))
                && !(p + word.Length < end && text[p + word.Length] is '(' or ':'))
                return p;

            // When the word doesn't match here, the rest of this identifier is skipped so the
            // search resumes after it.
            if (Lexer.IsIdentStart(c))
            {
                while (p + 1 < end && Lexer.IsIdentChar(text[p + 1]))
                    p++;
            }
        }

        return -1;
    }

    /// <summary>
    /// Narrows the range from both sides past whitespace. An all-blank range becomes an empty span
    /// at its trimmed start.
    /// </summary>
    private TextSpan Trimmed(int start, int end)
    {
        while (start < end && char.IsWhiteSpace(text[start]))
            start++;
        while (end > start && char.IsWhiteSpace(text[end - 1]))
            end--;
        return TextSpan.FromBounds(start, end);
    }

    /// <summary>
    /// Reads statements, or with fields set the members of a declaration, until the closing '}' or
    /// the end of the text. With fields set, the checks below run in order and the first that
    /// matches wins, with an ordinary field as the last resort.
    /// </summary>
    private void ParseBody(MarkupElement parent, bool braced, bool fields = false)
    {
        while (true)
        {
            // Reset before each item because nested reads point the comment target at their own
            // elements.
            commentTarget = parent;
            SkipTrivia(newlines: true);

            if (pos >= text.Length)
            {
                // Only a braced body can be unclosed. The root body simply ends with the text.
                if (braced)
                    Error(new TextSpan(text.Length, 0), "KS1003", "This " + parent.Name + " block is missing its closing }.");
                return;
            }

            var c = text[pos];
            if (c == '}')
            {
                // A stray } at the top level is reported and skipped. Returning there would end
                // the whole file early.
                if (!braced)
                {
                    Error(new TextSpan(pos, 1), "KS1001", "This } doesn't close anything.");
                    pos++;
                    continue;
                }

                pos++;
                return;
            }

            // A lone ';' is an empty statement and is skipped.
            if (c == ';')
            {
                pos++;
                continue;
            }

            // "construct(" in a type declares its constructor. Without the parenthesis the word
            // falls through and is read as a field.
            if (fields && parent.Name == "type" && ConstructAhead())
            {
                ParseConstruct(parent);
                commentTarget = parent;
                EndStatement();
                continue;
            }

            // An enum, error, type, model or other nested declaration inside a type or model. Its
            // documentation is taken before the nested parse starts.
            if (fields && parent.Name is "type" or "model" && NestedDeclarationAhead() is { } nested)
            {
                var start = pos;
                var nestedDoc = TakeDoc();
                if (nested == "enum")
                {
                    ParseEnum(parent, start, nestedDoc);
                    commentTarget = parent;
                    EndStatement();
                    continue;
                }

                if (nested == "error")
                {
                    ParseError(parent, start, nestedDoc);
                    commentTarget = parent;
                    EndStatement();
                    continue;
                }

                ParseType(parent, start, nestedDoc, nested);
                commentTarget = parent;
                EndStatement();
                continue;
            }

            if (fields && parent.Name is "type" or "model" && PrivateAhead() is { } privateAt)
            {
                // 'private' before a member reuses that member's own dispatch.
                var start = pos;
                var privateDoc = TakeDoc();
                var before = parent.Children.Count;
                // The cursor jumps to the member after private, so the ordinary member readers
                // parse it. start keeps the offset of private so the member's span can be widened
                // afterwards.
                pos = privateAt;
                if (Lookahead("fn ") || Lookahead("fn\t"))
                {
                    // Steps over "fn". The function element then starts at the fn keyword, and its
                    // span is widened to cover private below.
                    pos += 2;
                    ParseFn(parent, privateAt, privateDoc);
                }
                else
                {
                    // A field reads its own documentation through TakeDoc, so the group already
                    // taken is put back for it.
                    pendingDoc = privateDoc is null ? null : new StringBuilder(privateDoc);
                    ParseField(parent);
                }
                // The first node added after the count taken before is the member just read. Its
                // span is stretched back to private, and it gets a private attribute of "yes"
                // whose name span covers the keyword.
                if (parent.Children.Count > before && parent.Children[before] is MarkupElement node)
                {
                    node.Span = TextSpan.FromBounds(start, node.Span.End);
                    AddAttribute(node, "private", DecodedText.Plain("yes", start), new TextSpan(start, "private".Length));
                }

                commentTarget = parent;
                EndStatement();
                continue;
            }

            if (fields && (Lookahead("fn ") || Lookahead("fn\t")))
            {
                var start = pos;
                var doc = TakeDoc();
                pos += 2;
                ParseFn(parent, start, doc);
                commentTarget = parent;
                EndStatement();
                continue;
            }

            // Only in a component type can "override fn" appear among the members.
            if (fields && ComponentScript.IsComponentType(parent) && Lookahead("override") && StartsOverride())
            {
                ParseFn(parent, pos, TakeDoc(), overriding: true);
                commentTarget = parent;
                EndStatement();
                continue;
            }

            if (fields && FactoryFunctionAhead())
            {
                ParseFactoryFunction(parent);
                commentTarget = parent;
                EndStatement();
                continue;
            }

            if (fields && RetiredVariantsAhead())
            {
                ParseRetiredVariants();
                commentTarget = parent;
                EndStatement();
                continue;
            }

            if (fields && RuleLineAhead() is { } rule)
            {
                ParseRule(parent, rule);
                commentTarget = parent;
                SkipTrivia(newlines: false);
                // A comma after a rule is reported. If nothing follows on the line, the fix
                // removes it. Otherwise it becomes a ';'. continue skips EndStatement, so the rest
                // of the line is read as the next member.
                if (Peek(0) == ',')
                {
                    var comma = new TextSpan(pos++, 1);
                    var trailing = AtStatementEnd();
                    Error(comma, "KS1001",
                        "Separate type rules with a newline or a semicolon.",
                        new QuickFix(trailing ? "Remove trailing comma" : "Replace comma with semicolon", new TextChange(comma, trailing ? string.Empty : ";")));
                    continue;
                }

                EndStatement();
                continue;
            }

            if (fields && StatementInBlockAhead() is { } statement)
            {
                // A declaration's body holds fields and rules; a statement there is
                // reported and read into a detached element.
                Error(new TextSpan(pos, statement.Length), "KS3007",
                    DeclarationBlocks.StatementInside(BlockOf(parent), statement));
                // The statement is reported, then parsed into an element that is never attached to
                // the tree, so its text is consumed but nothing of it is kept.
                ParseStatement(new MarkupElement { Name = parent.Name, Span = new TextSpan(pos, 0) });
                commentTarget = parent;
                EndStatement();
                continue;
            }

            if (fields)
                ParseField(parent);
            else
                ParseStatement(parent);

            commentTarget = parent;
            EndStatement();
        }
    }

    // A statement word at the start of a member line, when it isn't followed by what
    // makes it a field name (':', '=', '?' or the line's end).
    private string? StatementInBlockAhead()
    {
        // Returns the statement word only when the line goes on in a way a field can't. For
        // example, "echo 'x'" inside a type yields "echo", while "if: bool" yields null and is
        // read as a field named if.
        if (pos >= text.Length || !Lexer.IsIdentStart(text[pos]))
            return null;

        var end = pos;
        while (end < text.Length && Lexer.IsIdentChar(text[end]))
            end++;
        var word = text.Substring(pos, end - pos);
        if (!Lexicon.IsStatement(word))
            return null;

        while (end < text.Length && text[end] is '\t' or ' ')
            end++;
        return end >= text.Length || text[end] is '\n' or '\r' or ':' or ';' or '=' or '?' or '}' ? null : word;
    }

    /// <summary>
    /// The word a block-bodied declaration answers to. A model whose with clause
    /// names a single lowercase parent is told apart from a record-like type.
    /// </summary>
    private static DeclarationBlocks.Block BlockOf(MarkupElement declaration)
    {
        // The flag passed along is true only for a with clause that starts with a lowercase letter
        // and holds no comma, such as "list". For "User, Auditable" it is false. If
        // DeclarationBlocks.Of finds nothing, the record block is used.
        string name = declaration.Name;
        var with = declaration.GetAttributeValue("with")?.Trim();
        return DeclarationBlocks.Of(name,
                   with is { Length: > 0 } && char.IsLower(with[0]) && !with.Contains(','))
               ?? DeclarationBlocks.Record;
    }

    /// <summary>
    /// Runs after each statement. Spaces and same-line comments are skipped, and a newline, ';',
    /// '}' or the end of the text is left for the body loop to consume.
    /// </summary>
    private void EndStatement()
    {
        SkipTrivia(newlines: false);
        if (pos >= text.Length || text[pos] == '\n' || text[pos] == '\r' || text[pos] == ';' || text[pos] == '}')
            return;

        // Anything else on the line is one error, and the cursor moves to the newline, so the rest
        // of the line is not parsed.
        var start = pos;
        while (pos < text.Length && text[pos] != '\n')
            pos++;

        Error(TextSpan.FromBounds(start, pos), "KS1001", "Put the next statement on a new line (or after ';').");
    }

    /// <summary>
    /// Decides what a statement is. Assignments come first, then values that start with a symbol or
    /// a literal word, then value forms recognised by an arrow, then keyword dispatch. Anything
    /// left is read as a named element, like a command call.
    /// </summary>
    private void ParseStatement(MarkupElement parent)
    {
        var start = pos;
        // Documentation is taken once here and passed to the declarations that can carry it. Other
        // statements drop it.
        var doc = TakeDoc();

        // "$x = 1", "$x += 1" and "$x: int = 1" take this path.
        if (text[pos] == '$' && LooksLikeAssignment())
        {
            ParseAssignment(parent, start, doc);
            return;
        }

        // Anything not starting with a name, such as '(', '[' or a '$' value without assignment,
        // is a one-statement value.
        if (!Lexer.IsIdentStart(text[pos]))
        {
            ParseDo(parent, start);
            return;
        }

        var word = PeekName();

        // A bare name followed by an assignment operator is an assignment too, although
        // ParseAssignment reads every form except a typed declaration as a do element.
        if (LooksLikeAssignment())
        {
            ParseAssignment(parent, start, doc);
            return;
        }

        // Literal words and an anonymous "fn(" are values, not commands.
        if (word is "true" or "false" or "null" or "not" || (word == "fn" && Peek(2) == '('))
        {
            ParseDo(parent, start);
            return;
        }

        // "Task(1)->run()" and "Task->create()" are values, while an uppercase name followed by
        // anything else goes on to dispatch.
        if (char.IsUpper(word[0]))
        {
            // A type name followed by a call and '->', or by '->' directly, is a value.
            if (CallThenArrow(pos + word.Length) || string.CompareOrdinal(text, pos + word.Length, "->", 0, 2) == 0)
            {
                ParseDo(parent, start);
                return;
            }
        }

        // A lowercase name path followed by '->' or '|>' is a value too.
        if (!char.IsUpper(word[0]) && ArrowAfterName(pos + word.Length))
        {
            ParseDo(parent, start);
            return;
        }

        switch (word)
        {
            case "import":
                ParseImport(parent, start);
                return;
            case "const":
                ParseLet(parent, start, isConst: true, doc, keywordLength: 5);
                return;
            // let, set or var before an assignment is reported with a fix that deletes the word
            // and the spaces after it. The assignment itself is read from after the word.
            case "let" or "set" or "var":
                var wordEnd = pos + word.Length;
                pos = wordEnd;
                SkipSpaces();
                if (LooksLikeAssignment())
                {
                    Error(TextSpan.FromBounds(start, wordEnd), "KS3002",
                        "Drop '" + word + "': in a .kscript file, $x = 3 declares $x the first time and changes it after that.",
                        new QuickFix("Remove '" + word + "'", new TextChange(TextSpan.FromBounds(start, pos), string.Empty)));
                    ParseAssignment(parent, pos, doc);
                    return;
                }

                // Otherwise the word isn't an assignment keyword here. The cursor goes back, and
                // the word falls through to the generic element.
                pos = start;
                break;
            case "echo":
                ParseEcho(parent, start);
                return;
            case "if":
                ParseIf(parent, start);
                return;
            case "guard":
                ParseGuard(parent, start);
                return;
            case "while":
                ParseWhile(parent, start);
                return;
            case "for":
                ParseFor(parent, start);
                return;
            case "match":
                ParseMatch(parent, start);
                return;
            case "fn":
                ParseFn(parent, start, doc);
                return;
            // The guarded cases accept a keyword only in its declaration shape, such as "type"
            // followed by a name. In any other shape the word falls through to the generic
            // element, so it can still be used as a command name.
            case "override" when StartsOverride():
                ParseFn(parent, start, doc, overriding: true);
                return;
            case "extend" when StartsDeclaration(6):
                ParseExtend(parent, start, doc);
                return;
            case "type" when StartsDeclaration(4):
                ParseType(parent, start, doc);
                return;
            case "model" when StartsDeclaration(5):
                ParseType(parent, start, doc, "model");
                return;
            case "enum" when StartsDeclaration(4):
                ParseEnum(parent, start, doc);
                return;
            case "error" when StartsDeclaration(5):
                ParseError(parent, start, doc);
                return;
            case "job" when StartsDeclaration(3):
                ParseJob(parent, start, doc);
                return;
            case "policy" when StartsPolicy():
                ParsePolicy(parent, start, doc);
                return;
            case "event" when StartsDeclaration(5):
                ParseType(parent, start, doc, "event");
                return;
            case "listener" when StartsPolicy("listener"):
                ParsePolicy(parent, start, doc, "listener");
                return;
            case "try":
                ParseTry(parent, start);
                return;
            case "return":
                ParseOptionalValue(parent, start, "return", "value");
                return;
            case "exit":
                ParseOptionalValue(parent, start, "exit", "code");
                return;
            // wait takes this path only as "wait(value)". "wait(duration: 5)" and a bare wait fall
            // through to the generic element.
            case "wait" when StartsPositionalValue("wait".Length):
                ParsePositionalValue(parent, start, "wait", "duration");
                return;
            case "throw":
                ParseThrow(parent, start);
                return;
            // These take no value. A braced block may follow, and it is read as the element's
            // children.
            case "continue" or "strict" or "break":
                var exit = Begin(parent, word, start);
                SkipSpaces();
                if (Peek(0) == '{')
                    ParseBlock(exit);
                Finish(exit, start);
                return;
            case "case" or "elif" or "else" or "when" or "catch" or "finally" or "default":
                // A clause word with nothing to attach to is still read with its header and block
                // so the text is consumed. The error then says where the word belongs.
                var misplaced = ParseKeywordBlock(parent, word, start);
                var keyword = misplaced.NameSpan;
                string repair = word is "elif" or "else"
                    ? "'" + word + "' goes straight after the } of an if (or for)."
                    : word is "catch" or "finally"
                        ? "'" + word + "' goes straight after the } of a try."
                        : "'" + word + "' isn't a statement. The branches of a match are arms inside its { }: 1, 2 => ... and _ => ... for anything else.";
                Error(keyword, "KS3007", repair);
                return;
        }

        // A word that ForeignHabits counts as another language's function keyword, followed by a
        // name and '(', is reported with a fix to fn. The function is then parsed with that
        // keyword's length.
        if (ForeignHabits.IsFunctionWord(word) && StartsForeignFunction(word.Length))
        {
            Error(new TextSpan(start, word.Length), "KS3001",
                "Functions start with fn, not " + word + ": fn greet(who) { }.",
                new QuickFix("Change to fn", new TextChange(new TextSpan(start, word.Length), "fn")));
            ParseFn(parent, start, doc, keywordLength: word.Length);
            return;
        }

        // Any other word is an element named after it, with optional arguments, text and a block.
        ParseGenericElement(parent, start);
    }

    /// <summary>
    /// Parses a one-statement value in statement position - a lone call, member access
    /// or expression - into a do element holding its text.
    /// </summary>
    private void ParseDo(MarkupElement parent, int start)
    {
        // A do has no keyword, so its name span is empty at the start.
        var e = Begin(parent, "do", start, new TextSpan(start, 0));
        var (from, end) = ReadExpression(Stop.Line);
        // Nothing could be read, for example at a lone ')'. The character is reported, and the
        // cursor steps past it so the body loop advances.
        if (end == from)
        {
            Error(new TextSpan(start, Math.Min(1, text.Length - start)),
                "KS1001", $"Unexpected '{text[start]}'.");
            pos = Math.Max(pos, start + 1);
        }
        else
        {
            // The raw expression becomes the element's single text child. It is never evaluated or
            // split here.
            AddText(e, DecodedText.Plain(text.Substring(from, end - from), from));
        }

        e.ContentSpan = TextSpan.FromBounds(from, end);
        Finish(e, start);
        // A do has no keyword: its start tag is the empty text before its statement, which stays
        // code. Set after Finish, which takes an empty start tag for one never set.
        e.StartTagSpan = TextSpan.FromBounds(start, from);
    }

    /// <summary>
    /// Accepted shapes: import "file", import Package, and import a, b from "file", each optionally
    /// followed by "as name".
    /// </summary>
    private void ParseImport(MarkupElement parent, int start)
    {
        var import = Begin(parent, "import", start);
        SkipSpaces();
        if (Peek(0) == '"')
        {
            var (path, span) = ReadString();
            AddAttribute(import, "path", path, span);
        }
        else
        {
            var head = pos;
            // Names allow dots and dashes, so "KScript.IO" is read as one name.
            var names = ReadNameList();
            if (names.Count == 0)
            {
                Error(new TextSpan(pos, 0), "KS3005", "Write a package (import KScript.IO) or a file in quotes (import \"lib/x.kscript\").");
                Finish(import, start);
                return;
            }

            SkipSpaces();
            if (TryWord("from"))
            {
                AddRawAttribute(import, "names", TextSpan.FromBounds(head, names[^1].End));
                SkipSpaces();
                if (Peek(0) == '"')
                {
                    var (path, span) = ReadString();
                    AddAttribute(import, "path", path, span);
                }
                else
                {
                    Error(new TextSpan(pos, 0), "KS3005", "Write the file to import from in quotes: import a, b from \"lib/x.kscript\".");
                }
            }
            else
            {
                // Several names without "from" are reported at the second. Only the first is kept
                // as the package.
                if (names.Count > 1)
                    Error(names[1], "KS1001", "Import one package per line, or write `import a, b from \"file\"` for functions from a script.");
                AddRawAttribute(import, "package", names[0]);
            }
        }

        SkipSpaces();
        // The alias is optional. An "as" with no name after it is reported and adds nothing.
        if (TryWord("as"))
        {
            SkipSpaces();
            var alias = ReadNameSpan();
            if (alias.Length == 0)
            {
                Error(new TextSpan(pos, 0), "KS3005", "Write a name after 'as'.");
            }
            else
            {
                AddRawAttribute(import, "as", alias);
            }
        }

        Finish(import, start);
    }

    /// <summary>
    /// Used for const, and through ParseAssignment for typed declarations such as "$x: int = 1". In
    /// that case keywordLength is 0, and the element's name span is empty.
    /// </summary>
    private void ParseLet(MarkupElement parent, int start, bool isConst, string? doc, int keywordLength)
    {
        var let = Begin(parent, isConst ? "const" : "let", start, new TextSpan(start, keywordLength));
        SkipSpaces();

        var dollar = Peek(0) == '$';
        if (dollar)
            pos++;

        var name = ReadNameSpan(allowDash: false);
        // A name without its $ sigil is reported with a fix that adds it.
        if (name.Length > 0 && !dollar)
        {
            var bare = text.Substring(name.Start, name.Length);
            Error(name, "KS6010", OldSpellings.AssignBare(bare, "="),
                new QuickFix("Change to $" + bare, new TextChange(new TextSpan(name.Start, 0), "$")));
        }
        // Without a name only the error is recorded, and no type or value is read.
        if (name.Length == 0)
        {
            Error(new TextSpan(pos, 0), "KS3005", "Write the constant's name after 'const'.");
            Finish(let, start);
            return;
        }

        AddRawAttribute(let, "name", name);
        SkipSpaces();

        // An optional ": Type" comes before the value. An empty type adds no attribute.
        if (Peek(0) == ':')
        {
            pos++;
            SkipSpaces();
            var type = ReadTypeSpan();
            if (type.Length > 0)
                AddRawAttribute(let, "type", type);
            SkipSpaces();
        }

        // A single '=' introduces the value. "==" is left alone, so the element ends with no
        // value.
        if (Peek(0) == '=' && Peek(1) != '=')
        {
            pos++;
            AddExpressionAttribute(let, "value", Stop.Line);
        }

        // The description's name span is empty at the keyword, and its text maps back to the ///
        // lines through pendingDocStart.
        if (doc is not null)
            AddAttribute(let, "description", DecodedText.Plain(doc, pendingDocStart), new TextSpan(let.NameSpan.Start, 0));

        Finish(let, start);
    }

    /// <summary>
    /// Only a name followed by a single ':' is a typed declaration and goes to ParseLet. Everything
    /// else, including "$x = 3" and "$x += 1", becomes a do element holding the raw text. "::" is
    /// excluded.
    /// </summary>
    private void ParseAssignment(MarkupElement parent, int start, string? doc)
    {
        var nameStart = pos;
        if (Peek(0) == '$')
            pos++;

        var name = ReadNameSpan(allowDash: false);
        SkipSpaces();

        if (name.Length > 0 && Peek(0) == ':' && Peek(1) != ':')
        {
            pos = nameStart;
            ParseLet(parent, start, isConst: false, doc, keywordLength: 0);
            return;
        }

        pos = nameStart;
        ParseDo(parent, start);
    }

    /// <summary>
    /// Tests whether the text at the cursor assigns to a name, without moving the cursor. It reads
    /// an optional '$', a dotted name and any [ ] index groups, then looks at the operator. For
    /// example, "$a.b[0] = 1" and "$x: int = 0" are assignments, while "$a == 1", "$x =&gt; 1" and
    /// "$x: int" are not.
    /// </summary>
    private bool LooksLikeAssignment()
    {
        var p = pos;
        if (p < text.Length && text[p] == '$')
            p++;
        if (p >= text.Length || !Lexer.IsIdentStart(text[p]))
            return false;

        while (p < text.Length && (Lexer.IsIdentChar(text[p]) || text[p] == '.' && p + 1 < text.Length && Lexer.IsIdentStart(text[p + 1])))
            p++;
        // Each index group is skipped by bracket depth, but a newline stops the scan, so an
        // unclosed '[' doesn't run past its line.
        while (p < text.Length && text[p] == '[')
        {
            var depth = 0;
            do
            {
                if (text[p] == '[')
                    depth++;
                else if (text[p] == ']')
                    depth--;
                p++;
            } while (p < text.Length && depth > 0 && text[p] != '\n');
        }

        while (p < text.Length && (text[p] == ' ' || text[p] == '\t'))
            p++;
        if (p >= text.Length)
            return false;
        // After ':' there must be a readable type and then a single '=', so "$x: int = 1" is a
        // declaration and "label: value" in other positions is not.
        if (text[p] == ':' && p + 1 < text.Length && text[p + 1] != ':')
        {
            var typeStart = p + 1;
            while (typeStart < text.Length && (text[typeStart] == ' ' || text[typeStart] == '\t'))
                typeStart++;
            var typeEnd = TypeEnd(typeStart);
            // An unclosed '(' in the type counts as an assignment. ParseLet then reads the type
            // through ReadTypeSpan, which reports the missing ')'.
            if (typeEnd < 0)
                return true;
            var afterType = typeEnd;
            while (afterType < text.Length && (text[afterType] == ' ' || text[afterType] == '\t'))
                afterType++;
            return afterType > typeStart && afterType < text.Length && text[afterType] == '='
                && (afterType + 1 >= text.Length || (text[afterType + 1] != '=' && text[afterType + 1] != '>'));
        }

        // Checks every compound operator in OperatorTable against the text, first as written and
        // then with spaces or tabs inside it.
        foreach (var operation in OperatorTable.CompoundAssignments)
        {
            if (string.CompareOrdinal(text, p, operation, 0, operation.Length) == 0)
                return true;

            // Splits each operator at every position and allows blanks at the split. For example,
            // "+ =" matches "+=" when the split comes after '+'.
            for (var i = 1; i < operation.Length; i++)
            {
                if (string.CompareOrdinal(text, p, operation, 0, i) != 0)
                    continue;
                // An operator spelled with spaces inside it still reads as the compound assignment.
                var afterPrefix = p + i;
                while (afterPrefix < text.Length && (text[afterPrefix] == ' ' || text[afterPrefix] == '\t'))
                    afterPrefix++;
                var suffix = operation.Length - i;
                if (afterPrefix <= p + i || afterPrefix + suffix > text.Length || string.CompareOrdinal(text, afterPrefix, operation, i, suffix) != 0)
                    continue;
                // '<=>', '<=', '>=' are comparisons.
                if (afterPrefix + suffix < text.Length && text[afterPrefix + suffix] is '=' or '>')
                    continue;
                return true;
            }
        }

        // A plain '=' that isn't part of "==" or "=>" is an assignment.
        return text[p] == '='
            && (p + 1 >= text.Length || (text[p + 1] != '=' && text[p + 1] != '>'));
    }

    /// <summary>
    /// echo may take an argument list. Then comes nothing, a single string that ends the statement,
    /// or an expression. The string becomes a text child, and the expression becomes the value
    /// attribute.
    /// </summary>
    private void ParseEcho(MarkupElement parent, int start)
    {
        var echo = Begin(parent, "echo", start);
        if (Peek(0) == '(')
            ParseAttributeList(echo);

        SkipSpaces();
        if (AtStatementEnd())
        {
            Finish(echo, start);
            return;
        }

        // A string counts as the text only if the statement ends right after it. For "hi" + $name,
        // the cursor is rewound and the whole line is read as the value expression.
        if (AtText())
        {
            var saved = pos;
            var (value, textSpan) = ReadText();
            var after = pos;
            pos = after;
            if (AtStatementEnd())
            {
                // With a text body, the start tag covers only the keyword and its arguments, and
                // the content span covers the string.
                echo.StartTagSpan = TextSpan.FromBounds(start, textSpan.Start);
                AddText(echo, value, textSpan);
                echo.ContentSpan = textSpan;
                Finish(echo, start);
                return;
            }

            pos = saved;
        }

        AddExpressionAttribute(echo, "value", Stop.Line);
        Finish(echo, start);
    }

    /// <summary>
    /// Shared by return and exit. Their value is optional, and it runs to the end of the statement
    /// when present.
    /// </summary>
    private void ParseOptionalValue(MarkupElement parent, int start, string name, string attribute)
    {
        var element = Begin(parent, name, start);
        SkipSpaces();
        if (!AtStatementEnd())
            AddExpressionAttribute(element, attribute, Stop.Line);

        Finish(element, start);
    }

    /// <summary>
    /// Called only after StartsPositionalValue confirmed a '(' right after the keyword. Begin
    /// consumes the keyword, and the next line steps over the '('.
    /// </summary>
    private void ParsePositionalValue(MarkupElement parent, int start, string name, string attribute)
    {
        var element = Begin(parent, name, start);
        var open = pos++;
        SkipTrivia(newlines: true);
        // Stop.Argument ends the value at a top-level comma or at the ')', and lets it run over
        // several lines.
        AddExpressionAttribute(element, attribute, Stop.Argument);
        SkipTrivia(newlines: true);
        if (Peek(0) == ')')
            pos++;
        else
        {
            // Anything besides ')' after the single value is reported at the '('. The cursor then
            // skips to the ')' or the end of the line.
            Error(new TextSpan(open, 1), "KS1001", $"{name} takes one value: {name}({attribute}), then ).");
            while (pos < text.Length && text[pos] != ')' && text[pos] != '\n')
                pos++;
            if (Peek(0) == ')')
                pos++;
        }

        element.SelfClosing = true;
        Finish(element, start);
    }

    /// <summary>
    /// The header is consumed unparsed and discarded, and the block is kept as children of an
    /// element named after the word.
    /// </summary>
    private MarkupElement ParseKeywordBlock(MarkupElement parent, string word, int start)
    {
        var block = Begin(parent, word, start);
        ReadExpression(Stop.Header);
        ParseBlock(block);
        Finish(block, start);
        return block;
    }

    /// <summary>
    /// Reads a named element: optional parenthesised arguments, optional text, then an optional
    /// block. The name may contain dots and dashes.
    /// </summary>
    private void ParseGenericElement(MarkupElement parent, int start)
    {
        var nameStart = pos;
        var name = ReadName();
        // "KScript.Name" on a statement is reported with a fix that deletes the prefix. The
        // element is then named and spanned without it.
        if (name.Length > PackagePrefix.Length && name.StartsWith(PackagePrefix, StringComparison.Ordinal))
        {
            // The package named on a statement rather than in an import.
            var cleaned = name[PackagePrefix.Length..];
            Error(new TextSpan(nameStart, name.Length), "KS1001",
                $"Write {cleaned}, not {name}: a package is named only in an import at the top of the file (import KScript...), never on a statement.",
                new QuickFix("Write " + cleaned, new TextChange(new TextSpan(nameStart, PackagePrefix.Length), string.Empty)));
            nameStart += PackagePrefix.Length;
            name = cleaned;
        }

        // consumeName is false because ReadName has already moved the cursor past the name.
        var generic = Begin(parent, name, start, new TextSpan(nameStart, name.Length), consumeName: false);

        if (Peek(0) == '(')
            ParseAttributeList(generic);

        generic.StartTagSpan = TextSpan.FromBounds(start, pos);
        SkipSpaces();
        // Text may come before a block: child "text" { ... }.
        var contentStart = pos;
        if (AtText())
        {
            var (textValue, textSpan) = ReadText();
            AddText(generic, textValue, textSpan);
            contentStart = textSpan.Start;
            generic.ContentSpan = textSpan;
            SkipSpaces();
        }

        // The content span runs from the text, when there is one, to the end of the block.
        if (Peek(0) == '{')
        {
            ParseBlock(generic);
            generic.ContentSpan = TextSpan.FromBounds(contentStart, pos);
        }
        else if (generic.Children.Count == 0)
        {
            // No text and no block: the element is written as self-closing.
            generic.SelfClosing = true;
        }

        Finish(generic, start);
    }

    /// <summary>
    /// The comment target is cleared while the arguments are read so comments between them are
    /// dropped. It is restored even if reading throws.
    /// </summary>
    private void ParseAttributeList(MarkupElement e)
    {
        // Comments inside the attribute list are not kept as children.
        var saved = commentTarget;
        commentTarget = null;
        try
        {
            ParseAttributes(e);
        }
        finally
        {
            commentTarget = saved;
        }
    }

    /// <summary>
    /// Reads "(a, name: value, flag)" into attributes until ')' or the end of the text. A
    /// positional first value, named values joined by ':' or '=', and bare flags are accepted.
    /// </summary>
    private void ParseAttributes(MarkupElement e)
    {
        var open = pos++;
        var first = true;
        // commaCandidate is true at the start and after every comma. A comma met while it is set
        // has no item before it, as in "(, a)" or "(a,, b)".
        var commaCandidate = true;

        while (true)
        {
            SkipTrivia(newlines: true);
            if (pos >= text.Length)
            {
                Error(new TextSpan(open, 1), "KS1001", "This ( is missing its closing ).");
                return;
            }

            if (text[pos] == ')')
            {
                pos++;
                return;
            }

            if (text[pos] == ',')
            {
                if (commaCandidate)
                {
                    Error(new TextSpan(pos, 1), "KS1001",
                        "Nothing comes before this comma. Remove it: each comma follows an item.",
                        new QuickFix("Remove the comma", new TextChange(new TextSpan(pos, 1), string.Empty)));
                }
                commaCandidate = true;

                var after = pos + 1;
                while (after < text.Length && text[after] is '\t' or ' ')
                    after++;
                // Only spaces or tabs between a comma and ')' count as trailing. A comma before a
                // line break is accepted, as the message says.
                if (after < text.Length && text[after] == ')')
                {
                    Error(new TextSpan(pos, 1), "KS1001",
                        "Nothing follows this comma. Remove it: a trailing comma only goes after the last item of a list written one per line.",
                        new QuickFix("Remove the comma", new TextChange(TextSpan.FromBounds(pos, after), string.Empty)));
                }

                pos++;
                continue;
            }

            var start = pos;
            commaCandidate = false;
            var firstArgument = first;
            first = false;
            if (firstArgument)
            {
                // An element that takes a positional first argument reads a first
                // value written without a name as that argument.
                var argument = CodeArguments.Positional(e.Name);
                if (argument is not null && !StartsNamedArgument())
                {
                    var (argumentFrom, argumentEnd) = ReadExpression(Stop.Argument);
                    AddAttribute(e, argument, DecodedText.Plain(text.Substring(argumentFrom, argumentEnd - argumentFrom), argumentFrom), TextSpan.FromBounds(argumentFrom, argumentEnd), new TextSpan(argumentFrom, 0));
                    e.Attributes[^1].IsArgument = true;
                    continue;
                }
            }

            var name = ReadName();

            // The positional first argument written with its name.
            if (firstArgument && name.Length > 0 && name == CodeArguments.Positional(e.Name))
            {
                var after = pos;
                while (after < text.Length && text[after] is '\t' or ' ' or ':')
                    after++;
                Spelling(TextSpan.FromBounds(start, after),
                    $"{e.Name} takes the {name} first, without its name: {e.Name}($total, equals: 3).",
                    "Remove " + name + ":", string.Empty);
            }

            if (name.Length == 0)
            {
                Error(new TextSpan(pos, 1), "KS1004", $"Expected an argument's name, such as into: name, not '{text[pos]}'.");
                // Not a name: the rest of the item up to ',', ')' or a newline is skipped so the
                // next item can be read.
                while (pos < text.Length && text[pos] != ',' && text[pos] != ')' && text[pos] != '\n')
                    pos++;
                continue;
            }

            var nameSpan = new TextSpan(start, name.Length);
            // A repeated name is reported, but the second value is still added.
            if (e.GetAttribute(name) is not null)
                Error(nameSpan, "KS1005", name + " is given twice.");

            SkipSpaces();
            if (Peek(0) == ':' || Peek(0) == '=')
            {
                // '=' between an argument's name and value is reported and read as ':'.
                if (Peek(0) == '=')
                {
                    var afterEquals = pos + 1;
                    while (afterEquals < text.Length && text[afterEquals] is '\t' or ' ')
                        afterEquals++;
                    Spelling(TextSpan.FromBounds(nameSpan.End, afterEquals), "Write " + name + ": value. An argument's name and value are joined by a colon.",
                        "Change to :", ": ");
                }

                pos++;
                SkipTrivia(newlines: true);

                if (Peek(0) == '"')
                {
                    // A double-quoted value is decoded with its escapes, and the attribute records
                    // the quote character.
                    var (value, span) = ReadString();
                    AddAttribute(e, name, value, TextSpan.FromBounds(start, span.End), nameSpan, '"');
                    e.Attributes[^1].IsArgument = true;
                }
                else
                {
                    // A model setting's bracketed list may end early at a named option.
                    var bare = e.Name == "model" && Peek(0) == '[' && Lexicon.ModelSettingNames.Contains(name);
                    var (argFrom, argEnd) = ReadExpression(Stop.Argument, recoverModelList: bare);
                    if (argEnd == argFrom)
                        Error(nameSpan, "KS1004", $"Write a value for {name}, or remove the colon if {name} is a flag.");

                    AddAttribute(e, name, DecodedText.Plain(text.Substring(argFrom, argEnd - argFrom), argFrom), TextSpan.FromBounds(start, argEnd), nameSpan);
                    e.Attributes[^1].IsArgument = true;
                }
            }
            else
            {
                // A bare name is a flag whose value is "yes".
                AddAttribute(e, name, DecodedText.Plain("yes", start), nameSpan, nameSpan);
            }
        }
    }

    // A named argument is a name followed by ':' or by '=' that isn't '==' or '=>'.
    private bool StartsNamedArgument()
    {
        // Dashes are allowed in the name. A ':' or an '=' that isn't "==" or "=>" makes it named.
        // An '=' as the very last character also counts.
        var p = pos;
        if (p >= text.Length || !Lexer.IsIdentStart(text[p]))
            return false;
        while (p < text.Length && (Lexer.IsIdentChar(text[p]) || text[p] == '-'))
            p++;
        while (p < text.Length && text[p] is '\t' or ' ')
            p++;
        if (p < text.Length && text[p] is ':' or '=')
        {
            if (text[p] == '=' && p + 1 < text.Length)
                return text[p + 1] is not ('=' or '>');
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads "{ ... }" into e. The start tag runs from e's start to the brace. Without a '{' only
    /// an error is recorded and nothing is consumed.
    /// </summary>
    private void ParseBlock(MarkupElement e, bool fields = false)
    {
        SkipSpaces();
        e.StartTagSpan = TextSpan.FromBounds(e.Span.Start, pos);

        if (Peek(0) != '{')
        {
            Error(new TextSpan(pos, 0), "KS1001", "Write { to start the body of this " + e.Name + ".");
            return;
        }

        var open = pos++;
        // A block's statements are not a match arm's own statement.
        var wasInArm = inArm;
        inArm = false;
        ParseBody(e, braced: true, fields);
        inArm = wasInArm;
        // The content runs from after '{' to before the closing '}'. When the block is unclosed
        // and the file ends, it runs to the cursor. For example, "{ a }" with '{' at 10 ends with
        // the cursor at 15 and the content at 11 to 14.
        e.ContentSpan = TextSpan.FromBounds(open + 1, Math.Max(open + 1, text[Math.Max(0, pos - 1)] == '}' ? pos - 1 : pos));
    }

    /// <summary>
    /// The element joins its parent at once, before its content is read, so children stay in source
    /// order. Its span starts empty at start, and Finish widens it.
    /// </summary>
    private MarkupElement Begin(MarkupElement parent, string name, int start, TextSpan? nameSpan = null, bool consumeName = true)
    {
        var span = nameSpan ?? new TextSpan(start, name.Length);
        var element = new MarkupElement
        {
            Name = name,
            NameSpan = span,
            Parent = parent,
            StartTagClosed = true,
            Span = new TextSpan(start, 0),
        };
        // Because the element is already attached, a parse that stops early still leaves it in the
        // tree.
        parent.Children.Add(element);
        // With consumeName, the cursor jumps to the end of the name span. Callers that already
        // moved past the name pass false.
        if (consumeName)
            pos = span.End;

        return element;
    }

    /// <summary>
    /// Fixes the element's span from start to end, or to the cursor. A start tag never set takes
    /// the whole span. An element with no children and no content becomes self-closing with empty
    /// content at its end.
    /// </summary>
    private void Finish(MarkupElement e, int start, int? end = null)
    {
        e.Span = TextSpan.FromBounds(start, Math.Max(start, end ?? pos));
        if (e.StartTagSpan.Length == 0)
            e.StartTagSpan = e.Span;

        if (e.Children.Count == 0 && e.ContentSpan.Length == 0)
        {
            e.SelfClosing = true;
            e.ContentSpan = new TextSpan(e.Span.End, 0);
        }
    }

    /// <summary>
    /// A text child whose span defaults to the source span of its decoded content.
    /// </summary>
    private void AddText(MarkupElement e, DecodedText content, TextSpan? span = null)
        => e.Children.Add(new MarkupText { Content = content, Span = span ?? content.SourceSpan, Parent = e });

    /// <summary>
    /// The value is the exact slice of the text at span, mapped from span.Start.
    /// </summary>
    private void AddRawAttribute(MarkupElement e, string name, TextSpan span, TextSpan? nameSpan = null)
        => AddAttribute(e, name, DecodedText.Plain(text.Substring(span.Start, span.Length), span.Start), span, nameSpan);

    /// <summary>
    /// Without a name span, the attribute's name span is empty at the value's start. A quote of
    /// '\0' marks an unquoted value.
    /// </summary>
    private void AddAttribute(MarkupElement e, string name, DecodedText value, TextSpan span, TextSpan? nameSpan = null, char quote = '\0')
        => e.Attributes.Add(new MarkupAttribute
        {
            Name = name,
            NameSpan = nameSpan ?? new TextSpan(span.Start, 0),
            Value = value,
            Span = span,
            Quote = quote,
            Owner = e,
        });

    /// <summary>
    /// An empty expression adds no attribute. It records an error whose wording fits the element
    /// and attribute, as for the test of if, elif and while or the "in" of for.
    /// </summary>
    private void AddExpressionAttribute(MarkupElement e, string name, Stop stop, string? beforeWord = null, bool arrowEnds = false)
    {
        var (from, end) = ReadExpression(stop, beforeWord: beforeWord, arrowEnds: arrowEnds);
        if (end == from)
        {
            var span = new TextSpan(pos, 0);
            var expected = (e.Name, name) switch
            {
                ("if" or "elif" or "while", "test") => $"Write the condition after {e.Name}: {e.Name} $count > 0 {{ }}.",
                ("for", "in") => "Write what to loop over after in: for item in $list { }.",
                _ => $"Write the {name} for this {e.Name}.",
            };
            Error(span, "KS3005", expected);
            return;
        }

        AddRawAttribute(e, name, TextSpan.FromBounds(from, end));
    }

    // Where an expression ends: Line a statement, Rule a type rule's value, Header a
    // condition or head before '{', Map an object literal, Argument one argument,
    // Group a parenthesised list, Arm a match arm's pattern.
    private enum Stop { Line, Rule, Header, Map, Argument, Group, Arm }

    /// <summary>
    /// Matches the keyword, at least one space, a name, optional spaces and '('. For example, "def
    /// greet(who)" matches, while "def = 3" and "def(x)" don't.
    /// </summary>
    private bool StartsForeignFunction(int keywordLength)
    {
        var p = pos + keywordLength;
        if (p >= text.Length || text[p] is not (' ' or '\t'))
            return false;
        while (p < text.Length && text[p] is ' ' or '\t') p++;

        if (p >= text.Length || !Lexer.IsIdentStart(text[p]))
            return false;

        while (p < text.Length && Lexer.IsIdentChar(text[p])) p++;
        while (p < text.Length && text[p] is ' ' or '\t') p++;

        return p < text.Length && text[p] == '(';
    }

    /// <summary>
    /// Reads "fn name?&lt;T&gt;(params): Type" followed by a block, "=&gt; value", or in a type a
    /// bodiless ";". Any catch clauses come after. With overriding set, the element starts at
    /// "override", and its name span points at the fn keyword after it.
    /// </summary>
    private void ParseFn(MarkupElement parent, int start, string? doc, bool overriding = false, int keywordLength = 2)
    {
        var spanStart = start;
        if (overriding)
        {
            // Moves past override and the spaces after it, so the element's name span covers the
            // fn keyword itself.
            pos = start + "override".Length;
            SkipSpaces();
            spanStart = pos;
        }

        var fn = Begin(parent, "fn", start, new TextSpan(spanStart, keywordLength));
        SkipSpaces();

        var name = ReadNameSpan(allowDash: false);
        if (name.Length == 0)
        {
            Error(new TextSpan(pos, 0), "KS3005", "Write the function's name: fn greet(who) { }.");
        }
        else
        {
            AddRawAttribute(fn, "name", name);
        }

        // An optional member of a type is marked by '?' after its name.
        if (parent.Name == "type" && Peek(0) == '?')
            AddRawAttribute(fn, "optional", new TextSpan(pos++, 1));
        if (overriding)
            AddAttribute(fn, "override", DecodedText.Plain("yes", start), new TextSpan(start, 0));

        // Type parameters run from '<' to the '>' that closes them on the same line.
        if (Peek(0) == '<')
        {
            var open = pos++;
            var from = pos;
            // The scan stops at '>', at a newline, or at a '(' or '{', so an unclosed '<' can't
            // run into the parameters or the body.
            while (pos < text.Length && text[pos] is not ('\n' or '(' or '>' or '{'))
                pos++;
            if (Peek(0) == '>')
            {
                if (pos > from)
                    AddRawAttribute(fn, "generics", TextSpan.FromBounds(from, pos));
                pos++;
            }
            else
            {
                Error(new TextSpan(open, 1), "KS1001", "This < starts the type parameters, and needs a > after the last of them.");
            }
        }

        SkipSpaces();
        if (Peek(0) == '(')
        {
            var open = pos++;
            // Stop.Group reads across lines and commas up to the ')' that closes the list. The
            // parameters are stored as one raw attribute.
            var (from, end) = ReadExpression(Stop.Group);
            if (Peek(0) == ')')
                pos++;
            else
                Error(new TextSpan(open, 1), "KS1001", "This ( is missing its closing ).");

            if (end > from)
            {
                // A render function's single parameter may name its surface.
                bool surfaced = ComponentScript.IsRender(fn) && ComponentScript.Surfaces.Contains(text.Substring(from, end - from));
                // A render function whose single parameter is one of ComponentScript's surfaces
                // stores it as "surface" instead of "params".
                AddRawAttribute(fn, surfaced ? "surface" : "params", TextSpan.FromBounds(from, end));
            }
        }

        if (doc is not null)
            AddAttribute(fn, "description", DecodedText.Plain(doc, pendingDocStart), new TextSpan(fn.NameSpan.Start, 0));

        SkipSpaces();
        if (Peek(0) == ':')
        {
            pos++;
            SkipSpaces();
            var type = ReadTypeSpan();
            // An empty return type is reported, and no returns attribute is added.
            if (type.Length == 0)
                Error(type, "KS3005", "Write the return type after ':'.");
            else
                AddRawAttribute(fn, "returns", type);
            SkipSpaces();
        }

        // In a type, a signature without a body ends at ';'.
        if (parent.Name == "type" && Peek(0) == ';')
        {
            // The span ends after ';', but the cursor stays on it, and the body loop consumes the
            // ';' as an empty statement.
            AddRawAttribute(fn, "signature", new TextSpan(pos, 1));
            Finish(fn, start, pos + 1);
            return;
        }

        if (Lookahead("=>"))
        {
            pos += 2;
            // An expression body ends like a statement. A standalone catch before the end stops it
            // so ParseHandlers can read the clause.
            AddExpressionAttribute(fn, "value", Stop.Line, beforeWord: "catch");
        }
        else
        {
            ParseBlock(fn);
        }

        // Both body forms can be followed by catch clauses, which become children of the function.
        ParseHandlers(fn);
        Finish(fn, start);
    }

    private bool StartsOverride()
    {
        // Requires "override", at least one space, then "fn" as a whole word. The test for the
        // character after "fn" needs at least one character to follow.
        var p = pos + "override".Length;
        if (p >= text.Length || text[p] is not (' ' or '\t'))
            return false;
        while (p < text.Length && text[p] is ' ' or '\t') p++;
        return p + 2 < text.Length && text[p] == 'f' && text[p + 1] == 'n' && !Lexer.IsIdentChar(text[p + 2]);
    }

    /// <summary>
    /// Shape: extend Name { ... }. The type name is stored even when it is empty.
    /// </summary>
    private void ParseExtend(MarkupElement parent, int start, string? doc)
    {
        var ext = Begin(parent, "extend", start);
        SkipSpaces();
        AddRawAttribute(ext, "type", ReadNameSpan(allowDash: false));
        if (doc is not null)
            AddAttribute(ext, "description", DecodedText.Plain(doc, pendingDocStart), new TextSpan(ext.NameSpan.Start, 0));

        ParseBlock(ext);
        Finish(ext, start);
    }

    // A policy or listener names what it is for: policy for Task { ... }.
    private bool StartsPolicy(string keyword = "policy")
    {
        // Requires at least one space, the word "for", at least one more space, then a name.
        // "policy fortune" fails because no space follows "for".
        var p = pos + keyword.Length;
        int Spaces() { var s = p; while (p < text.Length && text[p] is ' ' or '\t') p++; return p - s; }
        if (Spaces() == 0 || string.CompareOrdinal(text, p, "for", 0, 3) != 0)
            return false;
        p += 3;
        return Spaces() > 0 && p < text.Length && Lexer.IsIdentStart(text[p]);
    }

    private void ParsePolicy(MarkupElement parent, int start, string? doc, string keyword = "policy")
    {
        var policy = Begin(parent, keyword, start);
        SkipSpaces();
        // StartsPolicy has confirmed the word "for" here, so its three letters are skipped.
        pos += 3; // 'for'
        SkipSpaces();
        AddRawAttribute(policy, "for", ReadNameSpan(allowDash: false));
        if (doc is not null)
            AddAttribute(policy, "description", DecodedText.Plain(doc, pendingDocStart), new TextSpan(policy.NameSpan.Start, 0));

        ParseBlock(policy);
        Finish(policy, start);
    }

    // A value in parentheses straight after the keyword - wait(5) - that isn't a
    // named argument.
    private bool StartsPositionalValue(int keywordLength)
    {
        // True for wait(5) and wait($d), and for wait(x == 5) because "==" is not a naming '='.
        // False for wait(), wait(duration: 5) and wait(x = 5).
        var p = pos + keywordLength;
        if (p >= text.Length || text[p] != '(')
            return false;
        p++;
        while (p < text.Length && char.IsWhiteSpace(text[p])) p++;
        if (p >= text.Length || text[p] == ')')
            return false;
        var end = p;
        while (end < text.Length && Lexer.IsIdentChar(text[end])) end++;
        if (end == p || !Lexer.IsIdentStart(text[p]))
            return true;

        while (end < text.Length && text[end] is ' ' or '\t') end++;
        return !(end < text.Length && (text[end] == ':' || text[end] == '=' && (end + 1 >= text.Length || text[end + 1] != '=')));
    }

    // Whether a declaration keyword on a line opens a declaration.
    private bool StartsDeclarationLine(string word) => word switch
    {
        "fn" or "override" or "extend" or "type" or "enum" or "model" or "error" or "job" or "private" => StartsDeclaration(word.Length),
        "policy" => StartsPolicy(),
        "event" => StartsDeclaration("event".Length),
        "listener" => StartsPolicy("listener"),
        _ => false,
    };

    /// <summary>
    /// Used by the guarded keyword cases and by StatementStartsAfter. A keyword followed directly
    /// by '(' or ':' is not a declaration, so a word like "type:" can be a field or argument name.
    /// </summary>
    private bool StartsDeclaration(int keywordLength)
    {
        // The keyword must be followed by a space and a name.
        var p = pos + keywordLength;
        if (p >= text.Length || text[p] is not (' ' or '\t'))
            return false;
        while (p < text.Length && text[p] is ' ' or '\t')
            p++;
        return p < text.Length && Lexer.IsIdentStart(text[p]);
    }

    /// <summary>
    /// Shared by type, model and event declarations. A name, optional arguments and base clauses
    /// come first, then a member body read as fields, then optional catch clauses.
    /// </summary>
    private void ParseType(MarkupElement parent, int start, string? doc, string keyword = "type")
    {
        var type = Begin(parent, keyword, start);
        SkipSpaces();
        AddRawAttribute(type, "name", ReadNameSpan(allowDash: false));
        ParseDeclarationOptions(type);
        SkipSpaces();

        var clauseStart = pos;
        // A model's "extends" or "with" clause runs up to its '{' as a raw expression, with a name
        // span on the clause word.
        if (keyword == "model" && (TryWord("extends") || TryWord("with")))
        {
            var clause = TextSpan.FromBounds(clauseStart, pos);
            var (from, end) = ReadExpression(Stop.Header);
            if (from == end)
                Error(new TextSpan(from, 0), "KS3005", "Name the models or mixins to extend.");
            AddRawAttribute(type, "with", TextSpan.FromBounds(from, end), clause);
        }
        else if (TryWord("with"))
        {
            SkipSpaces();
            // "with [A, B]" stores what lies between the brackets, trimmed. An unclosed '[' is
            // reported, and the list runs to the end of its line.
            if (Peek(0) == '[')
            {
                var open = pos;
                var close = ClosingBracket(open);
                if (close < 0)
                {
                    Error(new TextSpan(open, 1), "KS1003", "This [ is missing its closing ].");
                    close = text.IndexOf('\n', open);
                    if (close < 0) close = text.Length;
                }

                var from = open + 1;
                var end = close;
                while (from < end && char.IsWhiteSpace(text[from])) from++;
                while (end > from && char.IsWhiteSpace(text[end - 1])) end--;
                AddRawAttribute(type, "with", TextSpan.FromBounds(from, end));
                pos = Math.Min(text.Length, close + 1);
            }
            else
            {
                // Without brackets, the bases are read as one type expression.
                var bases = ReadTypeSpan();
                if (bases.Length == 0)
                    Error(new TextSpan(pos, 0), "KS3005", "Write the types to build on after 'with', such as with [User, Auditable] or with [int].");
                else
                    AddRawAttribute(type, "with", bases);
            }
        }

        if (doc is not null)
            AddAttribute(type, "description", DecodedText.Plain(doc, pendingDocStart), new TextSpan(type.NameSpan.Start, 0));

        SkipSpaces();
        clauseStart = pos;
        // Only a type may name, after "extends", a type whose signature it implements.
        if (keyword == "type" && TryWord("extends"))
        {
            var clause = TextSpan.FromBounds(clauseStart, pos);
            SkipSpaces();
            var extendsName = ReadNameSpan(allowDash: false);
            if (extendsName.Length == 0)
                Error(extendsName, "KS3005", "Write a type whose signature this type implements.");
            AddRawAttribute(type, "extends", extendsName, clause);
            SkipSpaces();
        }

        if (Peek(0) == '{')
        {
            // inModel is set for the body of a model so RuleLineAhead recognises its settings. It
            // is restored afterwards for nested declarations.
            var wasModel = inModel;
            inModel = keyword == "model";
            ParseBlock(type, fields: true);
            inModel = wasModel;
        }
        else
            type.StartTagSpan = TextSpan.FromBounds(start, pos);

        ParseHandlers(type);
        Finish(type, start);
    }

    // A nested declaration among the members, dispatched through its own word.
    private string? NestedDeclarationAhead()
    {
        // The first nested-declaration word at the cursor that is followed by a space and a name.
        // Its order in ComponentScript.NestedDeclarations decides which word wins.
        return ComponentScript.NestedDeclarations
            .FirstOrDefault(word => Lookahead(word) && StartsDeclaration(word.Length));
    }

    // The construct word followed by '(' declares what a caller may pass; without
    // the parenthesis it is a field named construct.
    private bool ConstructAhead()
    {
        // Spaces may sit between the word and its parenthesis.
        if (!Lookahead(ConstructWord))
            return false;
        var after = pos + ConstructWord.Length;
        while (after < text.Length && text[after] is ' ' or '\t')
            after++;
        return after < text.Length && text[after] == '(';
    }

    /// <summary>
    /// Shape: construct({ name: string, done: bool = false }) with an optional { body }. Each
    /// member becomes a field child.
    /// </summary>
    private void ParseConstruct(MarkupElement parent)
    {
        var start = pos;
        var doc = TakeDoc();
        var construct = Begin(parent, ConstructWord, start);
        SkipSpaces();
        var open = pos++;

        SkipTrivia(newlines: true);
        // The members must be in braces. Each is read as a field with Stop.Rule, so a comma ends
        // one member and starts the next.
        if (Peek(0) == '{')
        {
            var brace = pos++;
            while (true)
            {
                commentTarget = construct;
                SkipTrivia(newlines: true);
                if (pos >= text.Length)
                {
                    Error(new TextSpan(brace, 1), "KS1003", "This { is missing its closing }.");
                    break;
                }

                if (text[pos] == '}')
                {
                    pos++;
                    break;
                }

                if (text[pos] == ',' || text[pos] == ';')
                {
                    pos++;
                    continue;
                }

                ParseField(construct, Stop.Rule);
            }

            SkipTrivia(newlines: true);
        }
        else
        {
            Error(new TextSpan(pos, 0), "KS1001",
                "List what a caller may pass in braces: construct({ name: string, done: bool = false }).");
        }

        if (Peek(0) == ')')
            pos++;
        else
            Error(new TextSpan(open, 1), "KS1001", "This ( is missing its closing ).");

        if (doc is not null)
            AddAttribute(construct, "description", DecodedText.Plain(doc, pendingDocStart), new TextSpan(construct.NameSpan.Start, 0));

        // A body is optional: without one the declared members are the whole constructor.
        var after = pos;
        SkipSpaces();
        if (Peek(0) == '{')
            ParseBlock(construct);
        else
        {
            pos = after;
            construct.StartTagSpan = TextSpan.FromBounds(start, pos);
        }

        Finish(construct, start);
    }

    // An argument list straight after a declaration's name.
    private void ParseDeclarationOptions(MarkupElement declaration)
    {
        // An argument list may follow the name after spaces. If none does, the cursor is put back
        // so the skipped spaces stay outside the declaration.
        var after = pos;
        SkipSpaces();
        if (Peek(0) == '(')
        {
            ParseAttributeList(declaration);
            return;
        }

        pos = after;
    }

    /// <summary>
    /// Shape: error Name(options) extends Parent { fields }. The arguments, the extends clause and
    /// the body are each optional.
    /// </summary>
    private void ParseError(MarkupElement parent, int start, string? doc)
    {
        var error = Begin(parent, "error", start);
        SkipSpaces();
        AddRawAttribute(error, "name", ReadNameSpan(allowDash: false));
        ParseDeclarationOptions(error);
        if (doc is not null)
            AddAttribute(error, "description", DecodedText.Plain(doc, pendingDocStart), new TextSpan(error.NameSpan.Start, 0));

        // afterName tracks the last token read, so a declaration with no body ends there rather
        // than after trailing spaces.
        var afterName = pos;
        SkipSpaces();
        var clauseStart = pos;
        if (TryWord("extends"))
        {
            var clause = TextSpan.FromBounds(clauseStart, pos);
            SkipSpaces();
            var parent2 = ReadNameSpan(allowDash: false);
            if (parent2.Length == 0)
                Error(new TextSpan(pos, 0), "KS3005", "Write the error type it extends after 'extends', such as Validation.");
            AddRawAttribute(error, "extends", parent2, clause);
            afterName = pos;
            SkipSpaces();
        }

        if (Peek(0) == '{')
        {
            ParseBlock(error, fields: true);
        }
        else
        {
            pos = afterName;
            error.StartTagSpan = TextSpan.FromBounds(start, pos);
        }

        Finish(error, start);
    }

    /// <summary>
    /// Shape: job Name(options) { fields }. Without a body the declaration ends after its name or
    /// arguments.
    /// </summary>
    private void ParseJob(MarkupElement parent, int start, string? doc)
    {
        var job = Begin(parent, "job", start);
        SkipSpaces();
        AddRawAttribute(job, "name", ReadNameSpan(allowDash: false));
        ParseDeclarationOptions(job);
        if (doc is not null)
            AddAttribute(job, "description", DecodedText.Plain(doc, pendingDocStart), new TextSpan(job.NameSpan.Start, 0));

        var afterName = pos;
        SkipSpaces();
        if (Peek(0) == '{')
        {
            ParseBlock(job, fields: true);
        }
        else
        {
            pos = afterName;
            job.StartTagSpan = TextSpan.FromBounds(start, pos);
        }

        Finish(job, start);
    }

    /// <summary>
    /// Shape: enum Name { a, b, c }. The values are kept as one raw trimmed attribute.
    /// </summary>
    private void ParseEnum(MarkupElement parent, int start, string? doc)
    {
        var e = Begin(parent, "enum", start);
        SkipSpaces();
        AddRawAttribute(e, "name", ReadNameSpan(allowDash: false));
        if (doc is not null)
            AddAttribute(e, "description", DecodedText.Plain(doc, pendingDocStart), new TextSpan(e.NameSpan.Start, 0));

        SkipSpaces();
        e.StartTagSpan = TextSpan.FromBounds(start, pos);
        if (Peek(0) != '{')
        {
            Error(new TextSpan(pos, 0), "KS1001", "Write the values in braces: enum Size { small, medium, large }.");
            Finish(e, start);
            return;
        }

        var open = pos++;
        // The values end at the first '}' after the brace. When there is none, they run to the end
        // of the text.
        var close = text.IndexOf('}', pos);
        if (close < 0)
        {
            Error(new TextSpan(open, 1), "KS1003", "This { is missing its closing }.");
            close = text.Length;
        }

        var from = open + 1;
        var end = close;
        while (from < end && char.IsWhiteSpace(text[from])) from++;
        while (end > from && char.IsWhiteSpace(text[end - 1])) end--;
        AddRawAttribute(e, "values", TextSpan.FromBounds(from, end));
        pos = Math.Min(text.Length, close + 1);
        Finish(e, start);
    }

    /// <summary>
    /// Reads one member: a name with an optional '?', an optional ": Type", an optional "from"
    /// source, then "=&gt; value" or "= default". stop is Line for ordinary members and Rule inside
    /// construct, where a comma ends the member.
    /// </summary>
    private void ParseField(MarkupElement parent, Stop stop = Stop.Line)
    {
        var start = pos;
        var doc = TakeDoc();
        // A line that doesn't start with a name is reported with the text that DeclarationBlocks
        // gives for this block. The line is skipped up to a newline, ';' or '}'.
        if (!Lexer.IsIdentStart(text[pos]))
        {
            Error(new TextSpan(pos, 1), "KS1001", DeclarationBlocks.NotAMember(BlockOf(parent)));
            while (pos < text.Length && text[pos] != '\n' && text[pos] != ';' && text[pos] != '}')
                pos++;
            return;
        }

        var field = Begin(parent, "field", start, new TextSpan(start, 0));
        ReadName(allowDash: false);
        if (Peek(0) == '?')
            pos++;

        // The '?' marker stays in the name attribute, so "title?: string" yields "title?".
        AddRawAttribute(field, "name", TextSpan.FromBounds(start, pos));
        SkipSpaces();
        if (Peek(0) == ':')
        {
            var colon = pos++;
            SkipSpaces();
            // A value right where a type is expected is the field's default.
            if (stop == Stop.Line && TypeBody.ValueAt(text, pos))
            {
                AddExpressionAttribute(field, "default", stop);
                if (doc is not null)
                    AddAttribute(field, "description", DecodedText.Plain(doc, pendingDocStart), new TextSpan(start, 0));
                Finish(field, start);
                return;
            }

            var typeStart = pos;
            ReadTypeSpan();
            if (pos == typeStart)
                Error(new TextSpan(pos, 0), "KS3005", "Write the field's type after ':', such as string or int[].");
            // A missing type is still recorded as an empty attribute just after the colon.
            AddRawAttribute(field, "type", TextSpan.FromBounds(pos == typeStart ? colon + 1 : typeStart, pos));
            SkipSpaces();
        }

        if (TryWord("from"))
        {
            SkipSpaces();
            // The source is a quoted string or a bare path that runs to whitespace, ';', '=' or
            // '}'.
            if (Peek(0) == '"')
            {
                var (from, span) = ReadString();
                AddAttribute(field, "from", from, span, quote: '"');
            }
            else
            {
                // A bare path after 'from' names the key the field reads from.
                var origin = pos;
                while (pos < text.Length && !char.IsWhiteSpace(text[pos]) && text[pos] is not (';' or '=' or '}'))
                    pos++;
                if (pos == origin)
                    Error(new TextSpan(pos, 0), "KS3005", "Write where to read the field after 'from', such as owner.login.");
                else
                    AddRawAttribute(field, "from", TextSpan.FromBounds(origin, pos));
            }

            SkipSpaces();
        }

        // "=> expr" is a computed value, while "= expr" is a default. "=>" is tested first so its
        // '=' isn't read as a default.
        if (Lookahead("=>"))
        {
            pos += 2;
            AddExpressionAttribute(field, "value", stop);
        }
        else if (Peek(0) == '=')
        {
            pos++;
            AddExpressionAttribute(field, "default", stop);
        }

        if (doc is not null)
            AddAttribute(field, "description", DecodedText.Plain(doc, pendingDocStart), new TextSpan(start, 0));

        Finish(field, start);
    }

    /// <summary>
    /// Decides whether the line at the cursor is a rule or setting rather than a field. It returns
    /// the rule word or the setting name, or null for a field. The cursor is left where it was.
    /// </summary>
    private string? RuleLineAhead()
    {
        // Inside a model body a line opening with a model setting and ':' is that setting.
        if (inModel && Lexicon.ModelSettingNames.FirstOrDefault(w => Lookahead(w) && pos + w.Length < text.Length && !Lexer.IsIdentChar(text[pos + w.Length]))
            is { } setting)
        {
            var after = pos + setting.Length;
            while (after < text.Length && text[after] is ' ' or '\t') after++;
            if (after < text.Length && text[after] == ':')
                return setting;
        }

        // The word must stand alone and be followed by ':'. Otherwise it is an ordinary field
        // name.
        var rule = Lexicon.TypeRuleWords.FirstOrDefault(w => Lookahead(w) && pos + w.Length < text.Length && !Lexer.IsIdentChar(text[pos + w.Length]));
        if (rule is null)
            return null;

        var colon = pos + rule.Length;
        while (colon < text.Length && text[colon] is ' ' or '\t')
            colon++;
        if (colon >= text.Length || text[colon] != ':')
            return null;

        colon++;
        while (colon < text.Length && text[colon] is ' ' or '\t')
            colon++;
        // After the colon, anything other than a name, such as a number, quote, '[' or '/', makes
        // it a rule. "min: 5" is a rule.
        if (colon >= text.Length || !Lexer.IsIdentStart(text[colon]))
            return rule;

        var typeEnd = TypeEnd(colon);
        if (typeEnd < 0)
            return rule;

        // 'rule: Type' ending the line (or followed by '=' or 'from') is a field
        // named like the rule; a 'fn (...) =>' value stays a rule.
        var saved = pos;
        pos = typeEnd;
        SkipSpaces();
        // Assumes "fn" at the colon and looks past it for '('. This is only consulted for
        // normalize and value, so a "fn(...) =>" value keeps them rules.
        var paren = colon + 2;
        while (paren < text.Length && text[paren] is '\t' or ' ')
            paren++;
        // A name after the colon makes it a field when the name reaches the end of the statement
        // or is followed by '=' or "from". For example, "min: int" is a field named min, while
        // "value: fn(x) => $x" stays a rule. TryWord may move the cursor, and the cursor is
        // restored next.
        var fieldSyntax = !((rule is "normalize" or "value")
                            && text.AsSpan(colon).StartsWith("fn".AsSpan()) && paren < text.Length && text[paren] == '('
                            && Lookahead("=>"))
            && (AtStatementEnd() || Peek(0) == '=' || TryWord("from"));
        pos = saved;

        if (!fieldSyntax)
            return rule;

        return null;
    }

    /// <summary>
    /// Looks past spaces and tabs without moving the cursor.
    /// </summary>
    private bool PeekAfterSpaces(char c)
    {
        var p = pos;
        while (p < text.Length && text[p] is ' ' or '\t')
            p++;
        return p < text.Length && text[p] == c;
    }

    /// <summary>
    /// "factory" must be followed, after optional spaces, by '(' to count as the factory form.
    /// </summary>
    private bool FactoryFunctionAhead()
    {
        const string word = "factory";
        if (!Lookahead(word))
            return false;
        var p = pos + word.Length;
        while (p < text.Length && text[p] is '\t' or ' ')
            p++;
        return p < text.Length && text[p] == '(';
    }

    // factory(label) => value: stored as the function 'fn(label) => value'.
    private void ParseFactoryFunction(MarkupElement type)
    {
        // Reads "factory(param) => body" and stores it on the type as a "factory" attribute that
        // reads as "fn(param) => body".
        const string word = "factory";
        var wordSpan = new TextSpan(pos, word.Length);
        pos += word.Length;
        SkipSpaces();
        var paramsStart = pos;
        var depth = 0;
        // Counts parentheses until the one that closes the first. The scan stops at a newline, so
        // an unclosed list can't run into later lines.
        while (pos < text.Length)
        {
            if (text[pos] == '(')
            {
                depth++;
            }
            else
            {
                if (text[pos] == ')' && --depth == 0)
                {
                    pos++;
                    break;
                }

                if (text[pos] == '\n')
                    break;
            }

            pos++;
        }

        SkipSpaces();
        if (!Lookahead("=>"))
        {
            Error(new TextSpan(paramsStart, Math.Max(1, pos - paramsStart)), "KS1001",
                "Write => after factory's parameter: " + word + "(label) => try each $label |> NumberEntry, MultiplierEntry.");
            return;
        }

        pos += 2;
        var (_, end) = ReadExpression(Stop.Line);
        // A second factory is reported and dropped, so the first one stays.
        if (type.GetAttribute(word) is not null)
        {
            Error(wordSpan, "KS1001", "This type already has a " + word + ".");
            return;
        }

        // The body runs from the '(' to the end of the expression, and "fn" is put in front of it.
        var body = text.Substring(paramsStart, end - paramsStart);
        // The map gives each decoded character its source offset. Both letters of "fn" map to the
        // '(', and each body character maps to its own offset, with one extra entry for the end.
        // For body "(x) => 1" at 40, the decoded text is "fn(x) => 1", with map[0] = map[1] =
        // map[2] = 40 and map[10] = 48.
        var map = new int[body.Length + 3];
        map[0] = paramsStart;
        map[1] = paramsStart;
        for (var i = 0; i <= body.Length; i++)
            map[i + 2] = paramsStart + i;
        AddAttribute(type, word, new DecodedText("fn" + body, map), TextSpan.FromBounds(paramsStart, end), wordSpan);
    }

    private bool RetiredVariantsAhead()
    {
        const string word = "variants";
        // "variants" must stand alone and be followed, after blanks and ':', by '[' with nothing
        // but whitespace between the colon and the bracket.
        if (!Lookahead(word) || pos + word.Length >= text.Length || Lexer.IsIdentChar(text[pos + word.Length]))
            return false;

        var p = pos + word.Length;
        while (p < text.Length && text[p] is '\t' or ' ')
            p++;
        if (p < text.Length && text[p] == ':')
        {
            var bracket = text.IndexOf('[', p);
            if (bracket > 0)
                return text.Substring(p + 1, bracket - p - 1).Trim().Length == 0;
        }

        return false;
    }

    private void ParseRetiredVariants()
    {
        // Steps over the word, the spaces and the colon, then reads the list to the end of the
        // line. The whole line becomes one error built from the list's text, and nothing is added
        // to the tree.
        var word = new TextSpan(pos, "variants".Length);
        pos = word.End;
        SkipSpaces();
        pos++;
        var (from, end) = ReadExpression(Stop.Line);
        Error(word, "KS3006", KScript.Metadata.TypeFactory.VariantsRetired(text.Substring(from, end - from)));
    }

    /// <summary>
    /// Called after RuleLineAhead matched, so a ':' is known to follow the word. validate,
    /// normalize and value become child elements. Every other rule becomes an attribute on the
    /// type, named after the rule.
    /// </summary>
    private void ParseRule(MarkupElement type, string rule)
    {
        var start = pos;
        var ruleSpan = new TextSpan(pos, rule.Length);
        pos += rule.Length;
        SkipSpaces();
        pos++;
        SkipSpaces();

        switch (rule)
        {
            // Begin moves the cursor back to the end of the word, so the colon and spaces are
            // skipped again before the test.
            case "validate":
                var validate = Begin(type, rule, start, ruleSpan);
                pos = ruleSpan.End;
                SkipSpaces();
                pos++;

                // The test ends at a comma; a message may follow it.
                AddExpressionAttribute(validate, "test", Stop.Rule);
                // A comma after the test introduces a message unless the next item is another
                // member or the body ends.
                if (Peek(0) == ',' && RuleValueFollowsComma())
                {
                    pos++;
                    SkipTrivia(newlines: true);
                    if (Peek(0) == '\'' || Peek(0) == '"')
                    {
                        var open = pos;
                        SkipQuoted(Peek(0));
                        var inner = TextSpan.FromBounds(open + 1, Math.Max(open + 1, pos - 1));
                        // A quoted message is stored without its quotes, with line joins inside it
                        // folded by LineJoins.Join.
                        AddAttribute(validate, "message", DecodedText.Plain(LineJoins.Join(text[inner.Start..inner.End]), inner.Start), inner);
                    }
                    else
                    {
                        AddExpressionAttribute(validate, "message", Stop.Rule);
                    }
                }

                Finish(validate, start);
                return;
            // Both become elements whose value runs until a comma at depth 0.
            case "normalize" or "value":
                var parsed = Begin(type, rule, start, ruleSpan);
                pos = ruleSpan.End;
                SkipSpaces();
                pos++;
                AddExpressionAttribute(parsed, "value", Stop.Rule);
                Finish(parsed, start);
                return;
        }

        TextSpan value;
        // A rule with nothing after its colon gets an empty value and is reported below.
        if (pos >= text.Length || text[pos] is '\n' or '\r' or ';' or '}')
        {
            value = new TextSpan(pos, 0);
        }
        else if (Peek(0) == '/' && rule == "pattern")
        {
            // "pattern: /^[a-z]+$/i" keeps the slashes and flags as the value.
            value = ReadRegexSpan();
        }
        else if (rule == "pattern" && Lookahead("^/") && TryMisplacedPatternAnchor(out var anchored))
        {
            value = anchored;
        }
        else if ((Peek(0) == '\'' || Peek(0) == '"') && rule is "pattern" or "min" or "max")
        {
            var open = pos;
            SkipQuoted(Peek(0));
            value = TextSpan.FromBounds(open + 1, Math.Max(open + 1, pos - 1));
        }
        else
        {
            // An unbracketed one_of or not list reads its comma-separated values.
            var multiValued = rule is "one_of" or "not" && !(Peek(0) == '[');
            // Model settings and factory read to the end of the line, commas included. Other rules
            // stop at a comma unless the list is an unbracketed one_of or not.
            var (from, end) = ReadExpression(Lexicon.ModelSettingNames.Contains(rule) || rule == "factory" ? Stop.Line : Stop.Rule, plainRuleList: multiValued);
            value = TextSpan.FromBounds(from, end);
        }

        if (value.Length == 0)
        {
            Error(new TextSpan(pos, 0), "KS3005", $"Write the value of {rule}, such as {rule}: {RuleExample(rule)}.");
            return;
        }

        // A repeated rule or setting is reported, and the first one is kept.
        if (type.GetAttribute(rule) is not null)
        {
            Error(ruleSpan, "KS1001", Lexicon.ModelSettingNames.Contains(rule) && type.Name == "model" ? "This model already sets " + rule + "." : "This type already has a " + rule + " rule.");
            return;
        }

        AddAttribute(type, rule, DecodedText.Plain(text.Substring(value.Start, value.Length), value.Start), value, ruleSpan);
    }

    /// <summary>
    /// Called with the cursor on a comma. It answers whether a value continues after the comma, and
    /// the cursor is left unchanged. The answer is false at the end of the text, at ';' or '}',
    /// before fn, and before a name followed by ':'. For example, "validate: $x &gt; 0, 'Too
    /// small'" continues, while "validate: $x &gt; 0, max: 5" does not.
    /// </summary>
    private bool RuleValueFollowsComma()
    {
        var start = pos++;
        SkipTriviaLookingAhead();
        var follows = pos < text.Length
            && Peek(0) is not (';' or '}')
            && !Lookahead("fn ")
            && !Lookahead("fn\t");

        // A name followed by ':' after the comma starts the next member rather than
        // continuing this value.
        if (follows && Lexer.IsIdentStart(Peek(0)))
        {
            ReadName();
            if (Peek(0) == '?')
                pos++;
            SkipSpaces();
            // A colon that Lexer.AfterUrlScheme treats as part of a URL scheme doesn't make the
            // name a new member.
            follows = Peek(0) != ':' || Lexer.AfterUrlScheme(text, pos + 1);
        }

        pos = start;
        return follows;
    }

    /// <summary>
    /// Sample values placed in the missing-value message for each rule. Any rule not listed gets a
    /// bracketed list.
    /// </summary>
    private static string RuleExample(string rule) => rule switch
    {
        "min" => "0",
        "max" => "100",
        "pattern" => "/^[a-z]+$/",
        "parse" => "$value->split('x')",
        _ => "[a, b]",
    };

    // A pattern written ^/.../ with the anchor outside the slashes is reported with
    // a fix that moves it inside.
    private bool TryMisplacedPatternAnchor(out TextSpan span)
    {
        // The cursor starts on '^'. The regex must then end the statement or be followed by a
        // comma, and its closing slash must be preceded by an unescaped '$'. For "^/[a-z]+$/", the
        // fix turns "^/" into "/^". When any check fails, the cursor is restored and the value is
        // read in the usual way.
        var start = pos++;
        if (SkipRegex() && (AtStatementEnd() || PeekAfterSpaces(',')))
        {
            var close = text.LastIndexOf('/', pos - 1, pos - start);
            if (close > start + 2 && text[close - 1] == '$' && text[close - 2] != '\\')
            {
                span = TextSpan.FromBounds(start, pos);
                var mark = new TextSpan(start, 2);
                Error(mark, "KS1001",
                    "Place the ^ anchor inside the regex literal. Start the pattern with /^.",
                    new QuickFix("Move ^ inside the opening slash", new TextChange(mark, "/^")));
                return true;
            }
        }

        pos = start;
        span = default;
        return false;
    }

    private TextSpan ReadRegexSpan()
    {
        // A backslash skips the next character, and a '/' inside a character class doesn't end the
        // literal. Letters after the closing slash are read as flags.
        var start = pos++;
        var inClass = false;
        while (pos < text.Length && text[pos] != '\n')
        {
            var c = text[pos];
            if (c == '\\')
            {
                pos += 2;
                continue;
            }

            if (c == '[')
                inClass = true;
            else if (c == ']')
                inClass = false;
            else if (c == '/' && !inClass)
            {
                pos++;
                while (pos < text.Length && char.IsLetter(text[pos])) pos++;
                return TextSpan.FromBounds(start, pos);
            }

            pos++;
        }

        // No closing slash on the line: the span runs to the end of the line and an error is
        // recorded.
        Error(new TextSpan(start, 1), "KS1001", "This regular expression is missing its closing /.");
        return TextSpan.FromBounds(start, pos);
    }

    /// <summary>
    /// A try is its block followed by any catch and finally clauses, which become its children.
    /// With neither present, an error is recorded.
    /// </summary>
    private void ParseTry(MarkupElement parent, int start)
    {
        var attempt = Begin(parent, "try", start);
        ParseBlock(attempt);
        ParseHandlers(attempt, allowFinally: true);
        if (attempt.StartTagClosed && !attempt.ChildElements.Any(c => c.Name is "catch" or "finally"))
            Error(new TextSpan(start, 3), "KS3005", "This try has no catch or finally, so an error in it still stops the script. Add one after its }: try { ... } catch NotFound as e { ... }.");
        Finish(attempt, start);
    }

    // Any number of catch clauses and, where allowed, finally clauses, in any order.
    private void ParseHandlers(MarkupElement e, bool allowFinally = false)
    {
        // Loops until the next word is neither catch nor, when allowed, finally. Trivia is skipped
        // as lookahead, so the cursor goes back to before it when nothing more follows.
        while (true)
        {
            var after = pos;
            SkipTriviaLookingAhead();
            var at = pos;
            var keyword = Lexer.IsIdentStart(Peek(0)) ? PeekName() : null;

            if (keyword == "catch")
            {
                // A catch may take an argument list, then a head naming error types and a
                // variable, then an optional when test, then its block.
                var catchClause = Begin(e, "catch", at);
                if (Peek(0) == '(')
                    ParseAttributeList(catchClause);

                SkipSpaces();
                ParseCatchHead(catchClause);

                // 'catch NotFound when $retryable { ... }'
                if (TryWord("when"))
                    AddExpressionAttribute(catchClause, "when", Stop.Header);

                ParseBlock(catchClause);
                Finish(catchClause, at);
                continue;
            }

            if (allowFinally && keyword == "finally")
            {
                var finallyClause = Begin(e, "finally", at);
                ParseBlock(finallyClause);
                Finish(finallyClause, at);
                continue;
            }

            pos = after;
            break;
        }
    }

    // The error types between catch and its name: one, or several joined with '|'.
    // A comma between them is reported with a fix.
    private void ParseCatchHead(MarkupElement c)
    {
        // "catch { }" and "catch when ... { }" have no head.
        if (!Lexer.IsIdentStart(Peek(0)) || PeekName() == "when")
            return;

        var from = pos;
        // A lowercase first word is only the variable name, as in "catch e { }".
        if (!char.IsUpper(PeekName()[0]))
        {
            AddRawAttribute(c, "as", ReadNameSpan(allowDash: false));
            SkipSpaces();
            return;
        }

        var typeEnd = pos;
        var complete = false;
        // Reads one type name at a time. A following ',' or '|' means another type comes next, and
        // a comma is reported with a fix that turns it into " | ".
        do
        {
            ReadName(allowDash: false);
            typeEnd = pos;
            var mark = pos;
            SkipSpaces();
            var separator = Peek(0);
            if (separator is not (',' or '|'))
            {
                pos = mark;
                complete = true;
                break;
            }

            var wasComma = separator == ',';
            pos++;
            SkipSpaces();
            if (wasComma)
                Spelling(TextSpan.FromBounds(typeEnd, pos), "Join error types with |: catch NotFound | Conflict as e.",
                    "Change to |", " | ");
        }
        while (Lexer.IsIdentStart(Peek(0)));
        // The loop ended after a separator with no name after it, so one more type is asked for.
        if (!complete)
            Error(new TextSpan(pos, 0), "KS3005",
                "Write another error type after |, such as catch NotFound | Conflict as e.");

        // The type attribute spans from the first type to the last, separators included, as in
        // "NotFound | Conflict".
        AddRawAttribute(c, "type", TextSpan.FromBounds(from, typeEnd));
        SkipSpaces();
        if (TryWord("as"))
        {
            SkipSpaces();
            var name = ReadNameSpan(allowDash: false);
            if (name.Length == 0)
                Error(new TextSpan(pos, 0), "KS3005", "Write a name for the error after 'as', such as catch NotFound as e.");
            else
                AddRawAttribute(c, "as", name);
            SkipSpaces();
        }
    }

    // A throw takes a value as-is, an error type with a message, or 'if' and a condition.
    private void ParseThrow(MarkupElement parent, int start)
    {
        // Shapes: "throw if <test>" with an optional { literal }, "throw <value>", and "throw Type
        // "message"". The keyword is skipped by hand because the element's name depends on the
        // shape.
        pos += "throw".Length;
        SkipSpaces();
        var qualified = pos;
        if (TryWord("if"))
        {
            // "throw if" becomes an if element with its name span on "if" and a throw child, so it
            // reads like an if statement that throws.
            var condition = Begin(parent, "if", start, new TextSpan(qualified, 2), consumeName: false);
            AddExpressionAttribute(condition, "test", Stop.Header);
            var bodyStart = pos;
            condition.StartTagSpan = TextSpan.FromBounds(start, bodyStart);

            if (Peek(0) == '{')
            {
                var error = Begin(condition, "throw", bodyStart, new TextSpan(bodyStart, 0), consumeName: false);
                // Stop.Map ends the value just after the literal's closing brace. For "throw if
                // $bad { code: 1 }", the value is "{ code: 1 }".
                AddExpressionAttribute(error, "value", Stop.Map);
                Finish(error, bodyStart);
                condition.ContentSpan = error.Span;
            }
            else
            {
                var error = Begin(condition, "throw", start, consumeName: false);
                // Without a literal, the child throw covers only the keyword and has no value.
                Finish(error, start, error.NameSpan.End);
                condition.ContentSpan = error.Span;
            }

            Finish(condition, start);
            return;
        }

        var element = Begin(parent, "throw", start, consumeName: false);
        switch (Peek(0))
        {
            // A value that starts with '$', '@' or '{', or a call such as MakeError(...), is
            // thrown as an expression.
            case '$':
            case '@':
            case '{':
            case var c when Lexer.IsIdentStart(c) && LooksLikeCall():
                AddExpressionAttribute(element, "value", Stop.Line);
                Finish(element, start);
                return;
        }

        // Otherwise an error type name, dashes allowed, may come first, and then the message.
        if (Lexer.IsIdentStart(Peek(0)))
        {
            AddRawAttribute(element, "type", ReadNameSpan(allowDash: true));
            SkipSpaces();
        }

        if (AtText())
        {
            var (value, span) = ReadText();
            element.StartTagSpan = TextSpan.FromBounds(start, span.Start);
            AddText(element, value, span);
            element.ContentSpan = span;
        }
        else if (!AtStatementEnd())
        {
            Error(new TextSpan(pos, 0), "KS1001", "Write the message in double quotes: throw Validation \"Age must be positive\".");
            ReadExpression(Stop.Line);
        }

        Finish(element, start);
    }

    // A call's parentheses at 'at', skipped to their match, followed by '->'.
    private bool CallThenArrow(int at)
    {
        // Matches at an '(' whose closing bracket is followed, after spaces, by "->". For example,
        // "(1)->run()" matches.
        if (at >= text.Length || text[at] != '(')
            return false;

        var close = ClosingBracket(at);
        if (close < 0)
            return false;

        var arrow = close + 1;
        while (arrow < text.Length && text[arrow] is ' ' or '\t')
            arrow++;
        return arrow + 1 < text.Length && text[arrow] == '-' && text[arrow + 1] == '>';
    }

    // A dotted name path at 'at' followed by '->' or '|>'.
    private bool ArrowAfterName(int at)
    {
        // Steps over ".name" segments, then spaces, and looks for "->" or "|>". For example,
        // "items.all |> count" matches.
        var p = at;
        while (p + 1 < text.Length && text[p] == '.' && Lexer.IsIdentStart(text[p + 1]))
        {
            p++;
            while (p < text.Length && Lexer.IsIdentChar(text[p])) p++;
        }

        while (p < text.Length && text[p] is ' ' or '\t')
            p++;

        return p + 1 < text.Length && (text[p] == '-' || text[p] == '|') && text[p + 1] == '>';
    }

    private bool LooksLikeCall()
    {
        // A run of identifier characters directly followed by '('. Spaces before the parenthesis
        // don't count.
        var p = pos;
        while (p < text.Length && Lexer.IsIdentChar(text[p])) p++;
        return p < text.Length && text[p] == '(';
    }

    /// <summary>
    /// Reads an un-interpreted expression. Lines inside ( ) [ ] { } keep joining -
    /// the one accepted way to spread a condition or a data literal over lines.
    /// A newline at depth 0 ends the expression too, except where it clearly
    /// continues it, so a condition may be written '$a == 1' / '&amp;&amp; $b == 2'.
    /// </summary>
    private (int From, int End) ReadExpression(Stop stop, bool plainRuleList = false, bool recoverModelList = false, string? beforeWord = null, bool arrowEnds = false)
    {
        // Returns the trimmed bounds of the expression and leaves the cursor on the character that
        // stopped it, which is not consumed. depth holds the open brackets, or the match-arms
        // marker in place of a '{'.
        SkipSpaces();
        var from = pos;
        var depth = new Stack<char>();

        while (pos < text.Length)
        {
            var c = text[pos];
            if (c is '\'' or '"')
            {
                // A string is skipped whole, so brackets, slashes and stop characters inside it
                // are ignored.
                SkipQuoted(c);
                continue;
            }

            if (c == 'f')
            {
                // An "fn(...) {" inside an expression is parsed as a block of statements and
                // registered with the document. Scanning resumes after its '}'.
                var block = FunctionBlockAhead();
                if (block is { } found)
                {
                    ParseFunctionBlock(found.ParamsStart, found.ParamsEnd, found.Open);
                    continue;
                }
            }

            if (c == '`')
            {
                // A backtick block string is skipped as one unit when StringBlock can read it.
                var block = StringBlock.Read(text, pos, -1);
                if (block is not null)
                {
                    pos = block.End;
                    continue;
                }
            }

            // The URL-scheme check keeps the "//" of a URL from being read as a comment.
            if (c == '/' && Peek(1) == '/' && depth.Count == 0 && !Lexer.AfterUrlScheme(text, pos))
            {
                // A line comment ends the expression unless the next line continues it.
                var newline = text.IndexOf('\n', pos);
                if (pos > from && newline >= 0 && ContinuesBefore(newline + 1))
                {
                    // The cursor moves to the newline so the newline handling below decides
                    // whether the expression goes on.
                    pos = newline;
                    continue;
                }

                break;
            }

            // In operand position a '.' or '~' may start a file path.
            if ((c == '.' || c == '~') && RegexCanStart(from))
            {
                var pathEnd = Lexer.FilePathEnd(text, pos, text.Length);
                if (pathEnd > 0)
                {
                    pos = pathEnd;
                    continue;
                }
            }

            // In operand position an absolute slash is the path literal, not division.
            if (c == '/' && RegexCanStart(from))
            {
                var pathEnd = Lexer.SlashPathLiteralEnd(text, pos, text.Length);
                if (pathEnd > 0)
                {
                    pos = pathEnd;
                    continue;
                }
            }

            // A '/' where an operand is expected starts a regex literal when SkipRegex can read
            // one. Otherwise it is left as division.
            if (c == '/' && Peek(1) != '/' && Peek(1) != '*' && RegexCanStart(from) && SkipRegex())
                continue;

            if (c == '/' && Peek(1) == '*')
            {
                // A block comment that trails the statement at depth 0 ends it.
                if (depth.Count == 0 && TrailingCommentAt(pos) && !ContinuesAfter(from, pos))
                    break;

                var close = text.IndexOf("*/", pos + 2, StringComparison.Ordinal);
                // An unclosed block comment runs to the end of the text.
                pos = close < 0 ? text.Length : close + 2;
                continue;
            }

            // A line comment inside brackets is skipped to its newline, and reading goes on.
            if (c == '/' && Peek(1) == '/' && !Lexer.AfterUrlScheme(text, pos))
            {
                while (pos < text.Length && text[pos] != '\n')
                    pos++;
                continue;
            }

            if (c is '(' or '[' or '{')
            {
                // A header ends at the '{' of its body.
                if (c == '{' && depth.Count == 0 && stop == Stop.Header)
                    break;
                // An arm body inside a match's braces is read as a block of statements.
                if (c == '{' && depth.Count > 0 && depth.Peek() == MatchArms && BlockFunctions.OpensArmBody(text, pos))
                {
                    // A '{' that opens an arm body inside match arms is read as a block of
                    // statements, with the '{' itself as its start.
                    ParseFunctionBlock(pos, pos, pos);
                    continue;
                }

                // A '{' that opens match arms is pushed as the marker, so braces inside it can be
                // recognised as arm bodies.
                depth.Push(c == '{' && BlockFunctions.OpensMatchArms(text, from, pos) ? MatchArms : c);
                pos++;
                continue;
            }

            if (c is ')' or ']' or '}')
            {
                // A closing bracket at depth 0 belongs to an enclosing construct, such as the ')'
                // of an argument list. In a model list still waiting for ']', a ')' also ends the
                // expression so the list can't swallow it.
                if (depth.Count == 0 || (recoverModelList && c == ')' && depth.Peek() == '['))
                    break;

                depth.Pop();
                pos++;

                // With Stop.Map the expression is exactly one literal and ends after its closing
                // brace.
                if (stop == Stop.Map && depth.Count == 0)
                    break;
                continue;
            }

            // In a model setting's list, a comma followed by a named option ends the setting.
            if (c == ',' && recoverModelList && depth.TryPeek(out var top) && top == '[' && NamedOptionAfterComma())
                break;

            if (depth.Count == 0)
            {
                // Ends before beforeWord when the word stands after whitespace at depth 0. For
                // catch, it doesn't end there when ExpressionParser.StartsArrowCatch treats the
                // catch as part of the expression.
                if (beforeWord is not null && pos > from && char.IsWhiteSpace(text[pos - 1])
                    && c == beforeWord[0] && PeekName() == beforeWord
                    && (beforeWord != "catch" || !ExpressionParser.StartsArrowCatch(text, pos)))
                    break;

                // The Stop members are declared in order, so "<= Header" covers Line, Rule and
                // Header. A ';' also ends Arm, but not Map, Argument or Group.
                var semicolonEnds = c == ';' && (stop <= Stop.Header || stop == Stop.Arm);
                // Also ends at "=>" for an arm pattern, or at a condition's arrow that belongs to
                // no fn or catch. It ends at ',' in an arm's statement, in an argument, and in a
                // rule unless an unbracketed list continues.
                if (semicolonEnds
                    || c == '=' && Peek(1) == '>' && (stop == Stop.Arm || arrowEnds && !ArrowBelongsToExpression(from))
                    || c == ',' && stop == Stop.Line && inArm
                    || (c == ','
                        && (stop == Stop.Argument
                            || stop == Stop.Rule && (!plainRuleList || !RuleValueFollowsComma()))))
                    break;

                if (c is '\n' or '\r')
                {
                    // A line that continues into the next still ends where the next
                    // line opens a statement of its own.
                    if ((stop == Stop.Line || stop == Stop.Rule) && pos > from && ContinuesAfter(from, pos) && !ContinuesBefore(pos) && StatementStartsAfter(pos)
                        || stop != Stop.Argument && stop != Stop.Group
                        && !ContinuesAfter(from, pos) && !ContinuesBefore(pos))
                        break;
                    pos++;
                    continue;
                }
            }

            pos++;
        }

        var end = pos;
        // A model list with its '[' still open is reported, and its untrimmed bounds are returned.
        if (recoverModelList && depth.Contains('['))
        {
            Error(new TextSpan(from, 1), "KS1003",
                "This [ is missing its closing ].");
            return (from, end);
        }

        // Trailing whitespace is cut from the returned end, but the cursor stays after it.
        while (end > from && char.IsWhiteSpace(text[end - 1]))
            end--;

        return (from, end);
    }

    /// <summary>
    /// Whether the '=>' at pos belongs to the expression read since start: one that
    /// follows a 'fn (...)' head, or a 'catch' with no '=>' of its own yet.
    /// </summary>
    private bool ArrowBelongsToExpression(int start)
    {
        // b is the offset just before the arrow, with spaces and tabs skipped back.
        var b = pos;
        while (b > start && text[b - 1] is ' ' or '\t') b--;

        // When ')' comes right before the arrow, the scan goes back to its matching '(' and checks
        // for the word fn before it. In "fn(x) =>", the arrow is the function's.
        if (b > start && text[b - 1] == ')')
        {
            var depth = 0;
            int p;
            for (p = b - 1; p >= start; p--)
            {
                if (text[p] == ')') depth++;
                else if (text[p] == '(' && --depth == 0) break;
            }

            while (p > start && text[p - 1] is ' ' or '\t') p--;
            return p - 2 >= start && text[p - 2] == 'f' && text[p - 1] == 'n'
                && (p - 2 == start || !Lexer.IsIdentChar(text[p - 3]));
        }

        // Otherwise the arrow belongs to the most recent whole-word catch in the text read so far,
        // provided that catch has no "=>" after it yet. A catch inside a longer word is skipped,
        // and the search continues before it.
        var head = text[start..b];
        var end = head.Length;
        int catchStart;
        while ((catchStart = end == 0 ? -1 : head.LastIndexOf("catch", end - 1, StringComparison.Ordinal)) >= 0)
        {
            if ((catchStart == 0 || !Lexer.IsIdentChar(head[catchStart - 1])) &&
                (catchStart + 5 == head.Length || !Lexer.IsIdentChar(head[catchStart + 5])))
                return head.IndexOf("=>", catchStart, StringComparison.Ordinal) < 0;

            end = catchStart;
        }

        return false;
    }

    /// <summary>
    /// Recognises "fn (params) {" starting at the cursor's 'f'. fn must stand alone and must not
    /// follow an identifier character, '$', '.', '@' or "-&gt;", which would make it a name. The
    /// parameters must sit on one line without quotes, with balanced parentheses.
    /// </summary>
    private (int ParamsStart, int ParamsEnd, int Open)? FunctionBlockAhead()
    {
        if (pos + 2 >= text.Length || text[pos + 1] != 'n' || Lexer.IsIdentChar(text[pos + 2])
            || pos > 0 && (Lexer.IsIdentChar(text[pos - 1]) || text[pos - 1] is '$' or '.' or '@'
                           || pos > 1 && text[pos - 2] == '-' && text[pos - 1] == '>'))
            return null;

        var p = pos + 2;
        while (p < text.Length && text[p] is ' ' or '\t') p++;
        if (p >= text.Length || text[p] != '(')
            return null;

        var paramsStart = p = p + 1;
        var depth = 1;
        while (p < text.Length && depth > 0)
        {
            var c = text[p];
            if (c is '\n' or '"' or '\'')
                return null;
            if (c == '(') depth++;
            else if (c == ')') depth--;
            p++;
        }

        if (depth > 0)
            return null;

        var paramsEnd = p - 1;
        while (p < text.Length && text[p] is ' ' or '\t') p++;
        if (p >= text.Length || text[p] != '{')
            return null;

        // Returns the parameters trimmed of whitespace, together with the offset of the '{'.
        var bodyStart = paramsStart;
        while (bodyStart < paramsEnd && char.IsWhiteSpace(text[bodyStart])) bodyStart++;
        while (paramsEnd > bodyStart && char.IsWhiteSpace(text[paramsEnd - 1])) paramsEnd--;
        return (bodyStart, paramsEnd, p);
    }

    private void ParseFunctionBlock(int paramsStart, int paramsEnd, int open)
    {
        // start is either the 'f' of fn or, for a match arm's body, the '{' itself. The name span
        // is two characters or one to match.
        var start = pos;
        // A block that starts at its own '{' is a match arm's body.
        var fn = new MarkupElement { Name = "fn", NameSpan = new TextSpan(start, start == open ? 1 : 2), StartTagClosed = true, Span = new TextSpan(start, 0), IsFunctionBlock = true, IsArmBlock = start == open };
        if (paramsEnd > paramsStart)
            AddRawAttribute(fn, "params", TextSpan.FromBounds(paramsStart, paramsEnd));

        // The block is not added to any parent here. It is registered with the document under the
        // offset of its '{', and AttachFunctionBlocks places it after the whole file is read.
        pos = open;
        // The block's comments and documentation stay its own; the enclosing
        // statement's pending documentation is restored afterwards.
        MarkupElement? savedTarget = commentTarget;
        var savedDoc = pendingDoc;
        pendingDoc = null;
        // ParseBlock leaves the cursor after the closing '}', so ReadExpression resumes after the
        // block.
        ParseBlock(fn);
        if (fn.IsArmBlock)
            fn.StartTagSpan = new TextSpan(open, 1);
        commentTarget = savedTarget;
        pendingDoc = savedDoc;
        Finish(fn, start);
        document.AddFunctionBlock(open, fn);
    }

    private bool NamedOptionAfterComma()
    {
        // Called with the cursor on a comma inside a model list. It looks for "name:" or "name ="
        // after the comma, ignoring comments, then puts the cursor back.
        var start = pos++;
        SkipTriviaLookingAhead();
        var named = ReadName().Length != 0;
        SkipSpaces();
        var value = named && Peek(0) is (':' or '=');
        pos = start;
        return value;
    }

    /// <summary>
    /// Lexer.RegexCanStart decides from the text since start whether the cursor stands where an
    /// operand is expected.
    /// </summary>
    private bool RegexCanStart(int start)
        => Lexer.RegexCanStart(text, pos, start);

    /// <summary>
    /// Moves the cursor past a regex literal when Lexer can find its end. Otherwise the cursor
    /// stays put and the answer is false.
    /// </summary>
    private bool SkipRegex()
    {
        var end = Lexer.RegexEnd(text, pos, text.Length);
        if (end < 0)
            return false;
        pos = end;
        return true;
    }

    /// <summary>
    /// Judges whether the next non-blank line opens a statement of its own, and restores the cursor
    /// even if it returns early. An assignment counts, any other '$' value doesn't, and a
    /// declaration shape or one of the listed keywords followed by whitespace does.
    /// </summary>
    private bool StatementStartsAfter(int newline)
    {
        var saved = pos;
        try
        {
            pos = newline;
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                pos++;

            if (pos >= text.Length || !Lexer.IsIdentStart(text[pos]) && text[pos] != '$')
                return false;

            if (LooksLikeAssignment())
                return true;

            if (text[pos] == '$')
                return false;

            var word = PeekName();
            var wordEnd = pos + word.Length;
            var separated = wordEnd >= text.Length || char.IsWhiteSpace(text[wordEnd]);
            return StartsDeclarationLine(word)
                || separated && word is "echo" or "if" or "for" or "try" or "while" or "const" or "break" or "throw" or "return" or "import" or "continue";
        }
        finally
        {
            pos = saved;
        }
    }

    /// <summary>
    /// Empty text before the newline counts as continuing, so a condition may start on the next
    /// line, as in "if" followed by "$x &gt; 0 {".
    /// </summary>
    private bool ContinuesAfter(int start, int newline)
    {
        var i = newline;
        while (i > start && char.IsWhiteSpace(text[i - 1]))
            i--;
        if (i == start)
            return true;

        // Trailing block comments are dropped before looking for a continuation.
        return KScript.Syntax.Grammar.StatementLines.EndsWithContinuation(WithoutTrailingComments(text[start..i]));
    }

    /// <summary>The line's text with any trailing block comments removed.</summary>
    private static string WithoutTrailingComments(string line)
    {
        line = line.TrimEnd();
        while (line.EndsWith("*/", StringComparison.Ordinal))
        {
            var start = line.LastIndexOf("/*", line.Length - 2, StringComparison.Ordinal);
            if (start < 0)
                break;
            line = line[..start].TrimEnd();
        }
        return line;
    }

    /// <summary>
    /// Skips all whitespace after the newline, blank lines included, and asks StatementLines
    /// whether the next text starts with a continuation.
    /// </summary>
    private bool ContinuesBefore(int newline)
    {
        var i = newline;
        while (i < text.Length && char.IsWhiteSpace(text[i]))
            i++;
        return KScript.Syntax.Grammar.StatementLines.StartsWithContinuation(text, i);
    }

    /// <summary>
    /// Skips a quoted string. One left open is reported, and reading resumes at the
    /// end of its line.
    /// </summary>
    private void SkipQuoted(char quote)
    {
        // Escapes are judged by Quotes.IsEscape, and an escaped character is skipped along with
        // its backslash.
        var start = pos++;
        while (pos < text.Length && text[pos] != quote)
        {
            if (Quotes.IsEscape(text, pos, text.Length, quote))
                pos++;
            pos++;
        }

        // Reaching the end of the text, or finding a closing quote on a later line that looks like
        // the start of another string, means the string is unclosed. Reading then resumes at the
        // end of the opening quote's line so the rest of the file isn't swallowed.
        if (pos >= text.Length || ClosesAnotherString(start, pos))
        {
            Error(new TextSpan(start, 1), "KS1001", $"This string is missing its closing {quote}.");
            pos = EndOfLine(start);
            return;
        }

        pos++;
    }

    // A quote on a later line that is glued to a name, another quote, '$' or '{'
    // opens another string rather than closing this one.
    private bool ClosesAnotherString(int open, int close)
        => close + 1 < text.Length && (Lexer.IsIdentChar(text[close + 1]) || text[close + 1] is '"' or '$' or '\'' or '{')
           && text.IndexOf('\n', open, close - open) >= 0;

    /// <summary>
    /// Returns the offset of the line break after offset, before a '\r' if one precedes the '\n',
    /// or the end of the text.
    /// </summary>
    private int EndOfLine(int offset)
    {
        var newline = text.IndexOf('\n', offset);
        if (newline < 0)
            return text.Length;
        return newline > offset && text[newline - 1] == '\r' ? newline - 1 : newline;
    }

    private bool AtText()
        // A block string counts only when it has no type name.
        => Peek(0) == '"' || StringBlock.StartsAt(text, pos) && StringBlock.Read(text, pos, -1) is { TypeName: null };

    /// <summary>
    /// Reads a double-quoted string or an untyped block string. A block string's own error is
    /// reported, and its decoded value keeps its offset map.
    /// </summary>
    private (DecodedText Value, TextSpan Span) ReadText()
    {
        if (Peek(0) == '"')
            return ReadString();

        var block = StringBlock.Read(text, pos, -1)!;
        if (block.Error is not null)
            Error(block.ErrorSpan, "KS1001", block.Error);
        pos = block.End;
        return (new DecodedText(block.Value, block.Map), TextSpan.FromBounds(block.Start, block.End));
    }

    /// <summary>
    /// Decodes only \" and \\. Every other backslash is kept as written, and LineJoins sequences
    /// are dropped. map holds the source offset of each decoded character, plus a last entry for
    /// the closing quote. For the text "a\"b" at 0, the value is a"b and the map is [1, 2, 4, 5].
    /// </summary>
    private (DecodedText Value, TextSpan Span) ReadString()
    {
        var start = pos++;
        var value = new StringBuilder();
        var map = new List<int>();
        while (pos < text.Length && text[pos] != '"')
        {
            if (text[pos] == '\\' && Peek(1) is '"' or '\\')
            {
                map.Add(pos);
                value.Append(text[pos + 1]);
                pos += 2;
                continue;
            }

            if (LineJoins.At(text, pos, text.Length, out var after))
            {
                pos = after;
                continue;
            }

            map.Add(pos);
            value.Append(text[pos]);
            pos++;
        }

        if (pos >= text.Length || ClosesAnotherString(start, pos))
        {
            Error(new TextSpan(start, 1), "KS1001", "This text is missing its closing \".");
            pos = EndOfLine(start);
            var kept = map.TakeWhile(m => m < pos).Count();
            value.Length = kept;
            map.RemoveRange(kept, map.Count - kept);
            map.Add(pos);
        }
        else
        {
            map.Add(pos);
            pos++;
        }

        return (new DecodedText(value.ToString(), map.ToArray()), TextSpan.FromBounds(start, pos));
    }

    /// <summary>
    /// Reads "a, b, c". When no comma follows a name, the spaces after it are given back. An empty
    /// list means no name was found.
    /// </summary>
    private List<TextSpan> ReadNameList(bool allowDash = true)
    {
        var names = new List<TextSpan>();
        while (true)
        {
            var name = ReadNameSpan(allowDash);
            if (name.Length == 0)
                return names;
            names.Add(name);

            var beforeSeparator = pos;
            SkipSpaces();
            if (Peek(0) != ',')
            {
                pos = beforeSeparator;
                return names;
            }

            pos++;
            SkipSpaces();
        }
    }

    /// <summary>
    /// TypeText.End finds where the type ends. A negative result means an unclosed '(', which is
    /// reported, and the type then runs to the end of that line.
    /// </summary>
    private TextSpan ReadTypeSpan()
    {
        var start = pos;
        var end = TypeEnd(pos);
        if (end < 0)
        {
            var open = text.IndexOf('(', start);
            Error(new TextSpan(open, 1), "KS1003", "This ( is missing its closing ).");
            var lineEnd = text.IndexOf('\n', open);
            end = lineEnd < 0 ? text.Length : lineEnd;
        }

        pos = end;
        return TextSpan.FromBounds(start, end);
    }

    /// <summary>
    /// Delegates to TypeText.End over the whole text. A negative result signals an unclosed '('.
    /// </summary>
    private int TypeEnd(int p) => TypeText.End(text, p, text.Length);

    /// <summary>
    /// Finds the bracket that closes the one at open, or -1.
    /// </summary>
    private int ClosingBracket(int open)
        => TopLevel.MatchingClose(text, open, true);

    /// <summary>
    /// The span of the name at the cursor, which is empty when none starts there.
    /// </summary>
    private TextSpan ReadNameSpan(bool allowDash = true)
    {
        var start = pos;
        var name = ReadName(allowDash);
        return new TextSpan(start, name.Length);
    }

    /// <summary>
    /// With allowDash, a '.' or '-' joins the name only when an identifier character follows.
    /// "KScript.IO" and "my-list" are single names, while "a." stops before the dot. When no name
    /// starts at the cursor, it returns an empty string and the cursor stays put.
    /// </summary>
    private string ReadName(bool allowDash = true)
    {
        var start = pos;
        if (pos >= text.Length || !Lexer.IsIdentStart(text[pos]))
            return string.Empty;

        pos++;
        while (pos < text.Length && (Lexer.IsIdentChar(text[pos])
            || allowDash && ((text[pos] == '.' || text[pos] == '-') && pos + 1 < text.Length && Lexer.IsIdentChar(text[pos + 1]))))
        {
            pos++;
        }

        return text[start..pos];
    }

    /// <summary>
    /// Reads the name with dots and dashes allowed, then puts the cursor back.
    /// </summary>
    private string PeekName()
    {
        var saved = pos;
        var name = ReadName();
        pos = saved;
        return name;
    }

    /// <summary>Offset of the word after a leading private, for class members.</summary>
    private int? PrivateAhead()
    {
        // "private" must be followed by a space or tab and a name. The result is the offset of
        // that name.
        if (!Lookahead("private")) return null;
        var p = pos + "private".Length;
        if (p >= text.Length || text[p] is not (' ' or '\t')) return null;
        while (p < text.Length && text[p] is ' ' or '\t') p++;
        return p < text.Length && Lexer.IsIdentStart(text[p]) ? p : null;
    }

    /// <summary>
    /// Consumes the word only when it stands whole, so TryWord("in") does not match "index".
    /// </summary>
    private bool TryWord(string word)
    {
        if (Lookahead(word) && (pos + word.Length == text.Length || !Lexer.IsIdentChar(text[pos + word.Length])))
        {
            pos += word.Length;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Tests without moving the cursor. A newline, ';', '}', the end of the text, a line comment or
    /// a comment that trails the line all count, and so does ',' inside a match arm.
    /// </summary>
    private bool AtStatementEnd()
    {
        var p = pos;
        while (p < text.Length && text[p] is ' ' or '\t') p++;
        // Inside a match arm's statement, a ',' ends it too.
        return p >= text.Length || text[p] is '\n' or '\r' or ';' or '}'
            || inArm && text[p] == ','
            || text[p] == '/' && p + 1 < text.Length && text[p + 1] == '/' && !Lexer.AfterUrlScheme(text, p)
            || TrailingCommentAt(p);
    }

    /// <summary>
    /// Skips consecutive block comments from p. An unclosed one counts as trailing, because it runs
    /// to the end of the text.
    /// </summary>
    private bool TrailingCommentAt(int p)
    {
        while (p + 1 < text.Length && text[p] == '/' && text[p + 1] == '*')
        {
            var end = text.IndexOf("*/", p + 2, StringComparison.Ordinal);
            if (end < 0)
                return true;
            p = end + 2;
            while (p < text.Length && text[p] is ' ' or '\t') p++;
        }

        return p >= text.Length || text[p] is '\n' or '\r' or '}' or ';'
            || text[p] == '/' && p + 1 < text.Length && text[p + 1] == '/' && !Lexer.AfterUrlScheme(text, p);
    }

    /// <summary>
    /// Spaces and tabs only. Line breaks are left so statements stay line-bound.
    /// </summary>
    private void SkipSpaces()
    {
        while (pos < text.Length && text[pos] is ' ' or '\t')
            pos++;
    }

    /// <summary>
    /// With newlines false, skipping stays on the current line, and /// is read as an ordinary
    /// comment. Comments go to commentTarget as they are met.
    /// </summary>
    private void SkipTrivia(bool newlines)
    {
        while (pos < text.Length)
        {
            var c = text[pos];

            // A blank line inside a body stays in the tree, in order, so a formatter
            // can keep it.
            if (newlines && c == '\n' && commentTarget is not null && IsBlankLineAhead())
            {
                // The blank run, including the line break and every whitespace character up to the
                // next text, becomes one whitespace text child of the comment target.
                var start = pos;
                while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                    pos++;
                commentTarget.Children.Add(new MarkupText { Content = DecodedText.Plain(text[start..pos], start), Span = TextSpan.FromBounds(start, pos), Parent = commentTarget });
                // A documentation comment above a blank line documents nothing.
                pendingDoc = null;
                continue;
            }

            if (c is ' ' or '\t' || newlines && c is '\n' or '\r')
            {
                pos++;
                continue;
            }

            if (c == '/' && Peek(1) == '/')
            {
                var start = pos;
                while (pos < text.Length && text[pos] != '\n')
                    pos++;

                // /// lines are gathered into pendingDoc instead of becoming comments. The group
                // grows by one line, joined with '\n', for each /// line in a row.
                if (newlines && string.CompareOrdinal(text, start, "///", 0, 3) == 0)
                {
                    // '///' documents the declaration that follows; blank lines break the group.
                    var line = text[(start + 3)..pos].TrimEnd();
                    if (line.StartsWith(" ", StringComparison.Ordinal)) line = line[1..];
                    if (pendingDoc is null)
                    {
                        pendingDoc = new StringBuilder();
                        pendingDocStart = start + 3;
                    }
                    else
                        pendingDoc.Append('\n');
                    pendingDoc.Append(line);
                    continue;
                }

                // An ordinary comment between /// and a declaration breaks the documentation
                // group.
                if (newlines)
                    pendingDoc = null;
                var commentBody = text[(start + 2)..pos].TrimEnd('\r');
                AddComment(start, commentBody.StartsWith(" ", StringComparison.Ordinal) ? commentBody[1..] : commentBody);
                continue;
            }

            // A block comment's text is cleaned by BlockCommentText. An unclosed one runs to the
            // end of the text and is reported.
            if (c == '/' && Peek(1) == '*')
            {
                var start = pos;
                var end = text.IndexOf("*/", pos + 2, StringComparison.Ordinal);
                pos = end < 0 ? text.Length : end + 2;
                if (end < 0)
                    Error(new TextSpan(start, 2), "KS1001", "This comment is missing its closing */.");
                AddComment(start, BlockCommentText(text[(start + 2)..(end < 0 ? text.Length : end)]), block: true);
                continue;
            }

            return;
        }
    }

    /// <summary>
    /// Looks at the line after the newline at the cursor. It is blank when only spaces, tabs or
    /// '\r' come before the next '\n'.
    /// </summary>
    private bool IsBlankLineAhead()
    {
        var p = pos + 1;
        while (p < text.Length && text[p] is ' ' or '\t' or '\r') p++;
        return p < text.Length && text[p] == '\n';
    }

    /// <summary>
    /// Comments are dropped while commentTarget is null, as during lookahead or inside argument
    /// lists.
    /// </summary>
    private void AddComment(int start, string? body, bool block = false)
        => commentTarget?.Children.Add(new MarkupComment { Text = body, Plain = true, IsBlock = block, Span = TextSpan.FromBounds(start, pos), Parent = commentTarget });

    // The body of a block comment: margin stars at the start of every following
    // line are dropped, as is their common indent; stars elsewhere stay.
    private static string? BlockCommentText(string body)
    {
        if (body.StartsWith("*", StringComparison.Ordinal))
            body = body[1..];

        var lines = body.Replace("\r", string.Empty).Split('\n').Select(l => l.TrimEnd()).ToList();
        var head = lines[0].Trim();
        var hasHead = head.Length > 0;
        var rest = lines.Skip(1).ToList();
        while (rest.Count > 0 && rest[^1].Trim().Length == 0)
            rest.RemoveAt(rest.Count - 1);
        // Without text on the first line, leading blank lines are removed too. Trailing blank
        // lines are removed in both cases.
        if (!hasHead)
            while (rest.Count > 0 && rest[0].Trim().Length == 0)
                rest.RemoveAt(0);

        // Margin stars are stripped only when every remaining line has one.
        if (rest.Count > 0 && rest.All(l => l.TrimStart().StartsWith("*", StringComparison.Ordinal)))
            rest = rest.Select(l => l.TrimStart()[1..]).ToList();

        var indent = rest.Where(l => l.Trim().Length > 0).Select(l => l.Length - l.TrimStart().Length).DefaultIfEmpty(0).Min();
        rest = rest.Select(l => l.Trim().Length == 0 ? string.Empty : l[indent..]).ToList();

        return string.Join("\n", hasHead ? rest.Prepend(head) : rest);
    }

    /// <summary>
    /// Skips newlines and comments to look ahead without attaching comments or blank lines. The
    /// pending documentation is copied and put back, so /// lines seen here are not added to it.
    /// The cursor is not restored, so callers rewind it themselves when nothing follows.
    /// </summary>
    private void SkipTriviaLookingAhead()
    {
        var saved = commentTarget;
        var savedDoc = pendingDoc is null ? null : new StringBuilder(pendingDoc.ToString());
        var savedStart = pendingDocStart;
        commentTarget = null;
        SkipTrivia(newlines: true);
        commentTarget = saved;
        pendingDoc = savedDoc;
        pendingDocStart = savedStart;
    }

    /// <summary>
    /// Hands the pending documentation to the next declaration and clears it. A group that is only
    /// whitespace yields null.
    /// </summary>
    private string? TakeDoc()
    {
        var doc = pendingDoc?.ToString();
        pendingDoc = null;
        return string.IsNullOrWhiteSpace(doc) ? null : doc;
    }

    /// <summary>
    /// Returns '\0' for an offset outside the text, so callers can test characters past the end
    /// without a bounds check.
    /// </summary>
    private char Peek(int offset) => pos + offset < text.Length && pos + offset >= 0 ? text[pos + offset] : '\0';

    /// <summary>
    /// An ordinal prefix test at the cursor. It doesn't check what follows, so "fn" also matches
    /// "fname".
    /// </summary>
    private bool Lookahead(string s) => pos + s.Length <= text.Length && string.CompareOrdinal(text, pos, s, 0, s.Length) == 0;

    /// <summary>
    /// Every diagnostic this parser records has error severity. Fixes are optional.
    /// </summary>
    private void Error(TextSpan span, string code, string message, params QuickFix[] fixes)
        => document.Diagnostics.Add(new Diagnostic(span, DiagnosticSeverity.Error, code, message, fixes));

    /// <summary>
    /// A spelling diagnostic, code KS6012, whose single fix replaces the whole span with
    /// replacement.
    /// </summary>
    private void Spelling(TextSpan span, string message, string fixTitle, string replacement)
        => document.Diagnostics.Add(new Diagnostic(span, DiagnosticSeverity.Error, "KS6012", message, [new QuickFix(fixTitle, new TextChange(span, replacement))]));
}

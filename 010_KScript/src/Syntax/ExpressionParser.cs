/*
 * Turns KScript source into ExprNode trees by recursive descent, one method per precedence level,
 * each calling the next tighter level for its operands. The static entry points other than
 * StartsArrowCatch each build a fresh parser over one text, choose the rule to start from
 * (expression, list, named arguments, statements, embedded or bare reference) and return a
 * ParseResult with the nodes and the errors. Tokens come lazily from the Lexer into a buffer: Peek
 * looks ahead without consuming, and Advance consumes, records where the last token ended and
 * tracks bracket depth. The flags textMode and inMatchArms, the grouped set and the stack of open
 * conditionals are shared across the recursive calls and are saved and restored around nested
 * constructs. Error keeps only the first error, and replaces its wording when the source at that
 * place shows a split operator, an operator from another language, ++ or --, or a number with an
 * unknown unit.
 */
using KScript.Syntax.Grammar;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Syntax
{
    /// <summary>Parses KScript expressions and statements.</summary>
    /// <remarks>
    /// Precedence, weakest first:
    ///   catch        value catch Type as e => fallback
    ///   conditional  ? :
    ///   nullish      ??
    ///   boolean      or, and, not
    ///   equality     == != === !== eq ne
    ///   comparison   &lt; &lt;= &gt; &gt;= lt le gt ge in, chained one way as in 1 &lt;= $n &lt; 10
    ///   pipe         |&gt;
    ///   range        .. ..= step
    ///   additive
    ///   term
    ///   unary        - +
    ///   power        **         binds tighter than * so 2 * 3 ** 2 is 18
    ///   postfix      as type, -&gt;method(), -&gt;!method(), .field, ?.field, [index], (args)
    ///   primary      literals, $variables, commands, names, (), [], {}, fn(), try each, throw, match
    ///
    /// Assignment is read only where statements are. In text mode a reference continues only with
    /// what directly follows it, and brackets after it are not a call.
    /// </remarks>
    public sealed class ExpressionParser
    {
        /// <summary>
        /// The name of the parameter an item shorthand such as .field or -&gt;method() stands for.
        /// It cannot be written in a script, so no name can collide with it.
        /// </summary>
        public const string ItemParameter = "\0item";

        /// <summary>
        /// ParseStatement accepts any of these operators after a target; ParseRootExpression
        /// reports one as misplaced and then skips it.
        /// </summary>
        private static readonly IReadOnlySet<string> AssignmentOperators = OperatorTable.Assignments;

        /// <summary>
        /// The lexer is pulled one token at a time by Peek; nothing else reads from it except
        /// SplitOperator, which can extend the buffer.
        /// </summary>
        private readonly Lexer lexer;
        /// <summary>
        /// Every token read so far stays in the buffer, so Peek(k) can look ahead, and Raw and
        /// SplitOperator can look back at tokens that were already consumed.
        /// </summary>
        private readonly List<Token> buffer = new List<Token>();
        /// <summary>
        /// Error and CommaError add only while this list is empty; template errors and the KS6012
        /// argument error are added directly.
        /// </summary>
        private readonly List<SyntaxError> errors = new List<SyntaxError>();
        /// <summary>
        /// Holds the nodes written inside parentheses, compared by reference, so ParseRelational
        /// can tell (1 &lt; $n) &lt; 3 apart from a chain.
        /// </summary>
        private readonly HashSet<ExprNode> grouped = new HashSet<ExprNode>(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// The full text, used to cut a lambda parameter's type out exactly as it was written.
        /// </summary>
        private readonly string source;
        /// <summary>
        /// True while reading a bare reference in markup: postfixes must touch what comes before
        /// them, and 'as' and calls are not read. Index brackets and argument lists switch it off
        /// while they are read.
        /// </summary>
        private bool textMode;
        /// <summary>
        /// True while reading the arms of a match, so a '.', '[' or '(' at the start of a line ends
        /// the current arm instead of extending it.
        /// </summary>
        private bool inMatchArms;
        /// <summary>
        /// Position in the buffer of the next token; Advance, SkipTo and SkipFunctionBlock move it
        /// forward.
        /// </summary>
        private int index;
        /// <summary>
        /// End offset of the last consumed token; adjacency checks in text mode, casts and
        /// StartsLine all compare against it.
        /// </summary>
        private int lastEnd;
        /// <summary>
        /// Net count of opening brackets consumed, kept by Advance through BracketDelta.
        /// </summary>
        private int bracketDepth;
        /// <summary>
        /// Bracket depth of each '?' whose ':' hasn't been read yet; NullableCastSuffix counts
        /// those at the current depth to decide who a later ':' belongs to.
        /// </summary>
        private Stack<int>? pendingConditionalDepths;

        /// <summary>
        /// Lexing begins at start, and lastEnd starts there too, so the first adjacency or line
        /// check has a reference point before any token is consumed.
        /// </summary>
        private ExpressionParser(string text, int start, bool textMode)
        {
            this.source = text;
            lexer = new Lexer(text, start);
            this.textMode = textMode;
            lastEnd = start;
        }

        /// <param name="text">The text that begins with the catch keyword.</param>
        /// <param name="start">The index where the catch keyword begins.</param>
        /// <returns>True when a =&gt; appears on the same line as the keyword ; otherwise false.</returns>
        public static bool StartsArrowCatch(string text, int start)
        {
            // A cheap ordinal test first, before a lexer is built.
            if (!text.AsSpan(start).StartsWith("catch", StringComparison.Ordinal)) return false;
            var lexer = new Lexer(text, start);
            // The first token must be the word catch itself, so a longer word that begins with
            // catch, such as catchAll, gives false.
            if (!lexer.Next().IsWord("catch")) return false;
            var next = lexer.Next();
            // An identifier other than as is the optional error type, as in catch Timeout => 0,
            // and is skipped.
            if (next.Kind == TokenKind.Identifier && !next.IsWord("as")) next = lexer.Next();
            if (next.IsWord("as"))
            {
                // After as there must be a binding name; anything else means this is no arrow
                // catch.
                if (lexer.Next().Kind != TokenKind.Identifier) return false;
                next = lexer.Next();
            }
            // For catch Timeout as e => 0 the tokens are catch, Timeout, as, e, =>, so the result
            // is true as long as no line break lies between the keyword and the arrow.
            return next.Is("=>")
                && text.AsSpan(start, next.Span.Start - start).IndexOfAny('\r', '\n') < 0;
        }

        /// <summary>Parses a single expression such as $name.</summary>
        public static ParseResult ParseExpression(string text)
        {
            // A null text is parsed as an empty one, which yields an ErrorNode and an "Expected an
            // expression." error.
            var parser = new ExpressionParser(text ?? string.Empty, 0, false);
            var node = parser.ParseRootExpression();
            // Anything left after the single expression is reported once by ExpectEnd.
            parser.ExpectEnd();
            return new ParseResult(text, new List<ExprNode> { node }, parser.errors);
        }

        /// <summary>Parses a list of expressions, separated by commas.</summary>
        public static ParseResult ParseExpressionList(string text)
        {
            var parser = new ExpressionParser(text ?? string.Empty, 0, false);
            var nodes = new List<ExprNode>();
            // An empty text gives an empty list with no errors.
            while (parser.Peek().Kind != TokenKind.EndOfInput)
            {
                nodes.Add(parser.ParseRootExpression());
                // The loop ends at the first item not followed by a comma; a comma right before
                // the end is consumed and then the loop stops, so "1, 2," parses as two items.
                if (!parser.Peek().Is(",")) break;
                parser.Advance();
            }
            parser.ExpectEnd();
            return new ParseResult(text, nodes, parser.errors);
        }

        /// <summary>Parses named arguments: name: value pairs, and bare flags (name or not name) that stand for true or false.</summary>
        public static ParseResult ParseNamedArguments(string text)
        {
            // Each item is either a flag (a name, or not and a name, followed by a comma or the
            // end) or name: value; flags are checked first.
            var parser = new ExpressionParser(text ?? string.Empty, 0, false);
            var nodes = new List<ExprNode>();
            while (parser.Peek().Kind != TokenKind.EndOfInput)
            {
                var argument = new ArgumentNode();
                var first = parser.Peek();
                // FlagAhead gives the number of tokens the flag takes: 1 for open, 2 for not open.
                if (parser.FlagAhead() is { } length)
                {
                    // A length of 2 means the flag starts with not; for "not open" the argument
                    // open gets the literal false, for "open" it gets true.
                    var negated = length == 2;
                    var name = parser.Peek(length - 1);
                    for (var i = 0; i < length; i++) parser.Advance();
                    argument.Name = name.Text;
                    argument.NameSpan = name.Span;
                    argument.Flag = true;
                    argument.Span = TextSpan.FromBounds(first.Span.Start, name.Span.End);
                    // The made-up literal has the span of the whole flag, so errors about its
                    // value point at what was written.
                    argument.Value = new LiteralNode { Kind = LiteralKind.Bool, Value = negated ? "false" : "true", Span = argument.Span };
                    nodes.Add(argument);
                    if (!parser.Peek().Is(",")) break;
                    parser.Advance();
                    continue;
                }
                // The name: value form consumes the name and the colon; the value follows as a
                // full expression.
                if (first.Kind == TokenKind.Identifier && parser.Peek(1).Is(":"))
                {
                    parser.Advance();
                    parser.Advance();
                    argument.Name = first.Text;
                    argument.NameSpan = first.Span;
                }
                else parser.Error(first.Span, "Expected a shorthand such as toggle: $open. Shorthands and statements can't be mixed in one handler.", "KS2003");
                argument.Value = parser.ParseRootExpression();
                argument.Span = TextSpan.FromBounds(first.Span.Start, argument.Value.Span.End);
                nodes.Add(argument);
                if (!parser.Peek().Is(",")) break;
                parser.Advance();
            }
            parser.ExpectEnd();
            return new ParseResult(text, nodes, parser.errors);
        }

        /// <summary>Whether the text begins with a named argument (name: value) or with a flag followed by a comma.</summary>
        public static bool StartsWithNamedArgument(string text)
        {
            // Only the first few tokens are lexed; nothing is consumed or reported.
            var parser = new ExpressionParser(text ?? string.Empty, 0, false);
            var first = parser.Peek();
            if (first.Kind == TokenKind.Identifier && parser.Peek(1).Is(":")) return true;
            // A lone flag needs a comma after it: "open, closed" gives true, while "open" alone
            // gives false, since a single word could as well be an expression.
            if (parser.FlagAhead() is { } length) return parser.Peek(length).Is(",");
            return false;
        }

        /// <summary>The number of tokens a flag takes: optional not, then a name that is no keyword, then a comma or the end of the input. null otherwise.</summary>
        private int? FlagAhead()
        {
            // offset is 1 when the first token is not, so the name is looked for one token further
            // on.
            var offset = Peek().IsWord("not") ? 1 : 0;
            var first = Peek(offset);
            // A keyword can't be a flag name.
            if (first.Kind != TokenKind.Identifier || Lexer.Keywords.Contains(first.Text)) return null;
            var after = Peek(offset + 1);
            // A name followed by anything but a comma or the end, as in open + 1, is no flag.
            if (!after.Is(",") && after.Kind != TokenKind.EndOfInput) return null;
            // "not open," gives offset 1 and so a length of 2; "open" at the end gives 1.
            return offset + 1;
        }

        /// <summary>Parses statements separated by ';', each an expression or an assignment such as $x = 1 or $x.total += 1.</summary>
        /// <returns>This errors at a non-assignable target with KS2003.</returns>
        public static ParseResult ParseStatements(string text)
        {
            // Each statement is parsed in turn, then a ';' or the end must follow.
            var parser = new ExpressionParser(text ?? string.Empty, 0, false);
            var nodes = new List<ExprNode>();
            while (parser.Peek().Kind != TokenKind.EndOfInput)
            {
                // The buffer position before the statement, to tell whether the statement consumed
                // anything at all.
                var before = parser.index;
                nodes.Add(parser.ParseStatement());
                if (parser.Peek().Is(";")) parser.Advance();
                else if (parser.Peek().Kind != TokenKind.EndOfInput)
                {
                    // A letter glued to digits, such as 5x, gets the unknown-unit wording under
                    // KS2001; anything else gets the "Expected ';'" wording under KS2003.
                    parser.Error(parser.Peek().Span, parser.UnknownUnit(parser.Peek().Span) ?? $"Expected ';' between statements, found '{parser.Raw(parser.Peek())}'.", parser.UnknownUnit(parser.Peek().Span) is null ? "KS2003" : "KS2001");
                    // If the statement consumed nothing, one token is skipped so the loop moves
                    // forward.
                    if (parser.index == before) parser.Advance();
                    // SkipTo moves the index directly, without Advance, so skipped tokens don't
                    // update lastEnd or bracketDepth and their own lexer errors are not reported.
                    parser.SkipTo(";");
                }
            }
            return new ParseResult(text, nodes, parser.errors);
        }

        /// <summary>Parses an expression embedded in markup text, stopping at the closing brace. <paramref name="end"/> is where the brace is, or -1 when there is none.</summary>
        public static ParseResult ParseEmbedded(string text, int start, out int end)
        {
            // start is the offset right after the opening brace; the expression is parsed in code
            // mode.
            var parser = new ExpressionParser(text, start, false);
            var node = parser.ParseRootExpression();
            var token = parser.Peek();
            // end is the offset of the '}', which is left unconsumed for the caller.
            if (token.Is("}")) end = token.Span.Start;
            else
            {
                // At the end of input, the error points at the one character before start, which
                // is where the '{' stands.
                if (token.Kind == TokenKind.EndOfInput)
                    parser.Error(new TextSpan(Math.Max(start - 1, 0), 1), "This '{' is never closed with '}'.", "KS2001");
                else parser.Error(token.Span, $"Expected '}}' to end the expression, found '{parser.Raw(token)}'.", "KS2001");
                // -1 tells the caller that no closing brace was found.
                end = -1;
            }
            return new ParseResult(text, new List<ExprNode> { node }, parser.errors);
        }

        /// <summary>Parses a bare reference in markup text; <paramref name="end"/> is where the reference stops.</summary>
        public static ParseResult ParseBareReference(string text, int start, out int end)
        {
            // Only a primary and its postfixes are read, so operators never continue a bare
            // reference in text.
            var parser = new ExpressionParser(text, start, textMode: true);
            var node = parser.ParsePostfix(parser.ParsePrimary());
            // end is where the last consumed token stopped: for "$user.name." the final dot,
            // followed by nothing that touches it, is not consumed, so end falls after name.
            end = parser.lastEnd;
            return new ParseResult(text, new List<ExprNode> { node }, parser.errors);
        }

        /// <summary>An expression where no assignment is allowed; an assignment is reported and skipped.</summary>
        private ExprNode ParseRootExpression()
        {
            // The value on the right of a stray assignment is parsed and dropped, so its tokens
            // are consumed and only the one assignment error is reported.
            var node = ParseExpr();
            var op = Peek();
            // Only punctuation tokens in the assignment set count; the node returned is the
            // expression on the left.
            if (op.Kind == TokenKind.Punctuation && AssignmentOperators.Contains(op.Text))
            {
                // '=' gets a wording that also suggests == for comparing; a compound operator such
                // as += gets its own wording; both come in two versions.
                Error(op.Span, op.Text == "="
                    ? new Wording("Assignment isn't allowed here. Use == (or ===) to compare; assign with <let>, <set> or <do>.", "Assignment isn't allowed here. Use == (or ===) to compare; assign on a line of its own: $x = 1.")
                    : new Wording($"'{op.Text}' assigns, which isn't allowed here. Assign with <set> or <do>.", $"'{op.Text}' assigns, which isn't allowed here. Assign on a line of its own: $x += 1."), "KS2002");
                Advance();
                ParseExpr();
            }
            return node;
        }

        private void ExpectEnd()
        {
            // An error token carries the lexer's own message, which is used in place of the
            // generic one.
            var t = Peek();
            if (t.Kind == TokenKind.EndOfInput) return;
            Error(t.Span, t.Kind == TokenKind.Error && t.Error != null ? t.Error : $"Unexpected '{Raw(t)}' after the end of the expression.", "KS2001");
        }

        /// <summary>
        /// Given an item shorthand body, finds the member applied directly to the item and, when
        /// that member is called, rewrites the call as a method call: .trim() parses as
        /// Call(Member(item, trim), ()) and becomes MethodCall(item, trim, ()).
        /// </summary>
        internal static ExprNode DotMethodCalls(ExprNode body)
        {
            // Only a MemberNode on the item qualifies; a body whose first step is an index or a
            // method call is returned unchanged.
            var on = FirstOnItem(body);
            if (on is not MemberNode first) return body;
            return Rebuild(body);

            // Rebuild copies each node on the target chain from the outside in until it reaches
            // the first member; with .name.trim() only name is on the item, so the outer call
            // stays a CallNode and the node for name is kept as is.
            ExprNode Rebuild(ExprNode node) => node switch
            {
                CallNode { Callee: MemberNode { } c } c0 when ReferenceEquals(c, first) => new MethodCallNode { Target = c.Target, Name = c.Name, NameSpan = c.NameSpan, ArgumentList = c0.ArgumentList, Span = c0.Span },
                MemberNode { } m when !ReferenceEquals(m, first) => new MemberNode { Target = Rebuild(m.Target), Name = m.Name, NameSpan = m.NameSpan, NullSafe = m.NullSafe, Span = m.Span },
                IndexNode { } index => new IndexNode { Target = Rebuild(index.Target), Index = index.Index, Span = index.Span },
                MethodCallNode { } m => new MethodCallNode { Target = Rebuild(m.Target), Name = m.Name, NameSpan = m.NameSpan, ArgumentList = m.ArgumentList, Span = m.Span },
                CallNode { } c => new CallNode { Callee = Rebuild(c.Callee), ArgumentList = c.ArgumentList, Span = c.Span },
                _ => node,
            };
        }

        /// <summary>
        /// Walks the chain of targets, callees and cast values from the outside in and returns the
        /// node whose target is the item parameter; for .a[0].b that is Member(item, a). It returns
        /// null when the chain ends at anything else.
        /// </summary>
        internal static ExprNode? FirstOnItem(ExprNode body)
        {
            var node = body;
            while (true)
            {
                var target = node switch
                {
                    MemberNode { Target: { } t } => t,
                    IndexNode { Target: { } t } => t,
                    MethodCallNode { Target: { } t } => t,
                    CallNode { Callee: { } callee } => callee,
                    CastNode { Value: { } value } => value,
                    _ => null,
                };
                if (target is VariableNode { Name: ItemParameter }) return node;
                if (target is null) return null;
                node = target;
            }
        }

        /// <summary>Puts 'this' in place of the item parameter at the root of a field or index path.</summary>
        private static ExprNode OnThis(ExprNode node, TextSpan at) => node switch
        {
            VariableNode { Name: ItemParameter } => new IdentifierNode { Name = "this", Span = at },
            MemberNode m => new MemberNode { Target = OnThis(m.Target, at), Name = m.Name, NameSpan = m.NameSpan, NullSafe = m.NullSafe, Span = m.Span },
            IndexNode i => new IndexNode { Target = OnThis(i.Target, at), Index = i.Index, Span = i.Span },
            _ => node,
        };

        // ------- statements -------

        /// <summary>A statement is an expression, optionally followed by an assignment operator and its value.</summary>
        private ExprNode ParseStatement()
        {
            // The target is parsed as an ordinary expression first; only an assignment operator
            // after it makes it an assignment.
            var target = ParseExpr();
            var op = Peek();
            // With no assignment operator the expression itself is the statement.
            if (op.Kind != TokenKind.Punctuation || !AssignmentOperators.Contains(op.Text)) return target;
            Advance();

            // .field = v assigns the field on this
            if (target is LambdaNode { DotName: not null } lambda && lambda.Body is MemberNode or IndexNode)
                target = OnThis(lambda.Body, new TextSpan(lambda.Span.Start, 0));

            // Walks down fields and indexes to the root: for $x.total[0] += 1 the root is $x,
            // whose name becomes the assignment's name.
            var innermost = target;
            while (innermost is MemberNode or IndexNode) innermost = innermost switch
            {
                MemberNode member => member.Target,
                _ => ((IndexNode)innermost).Target,
            };
            // The root may be a variable or a name, including the this that OnThis puts in place
            // of the item.
            var name = innermost is VariableNode variable ? variable.Name : (innermost as IdentifierNode)?.Name;
            // Any other root, such as a call, is reported, but an AssignmentNode is still built
            // with a null name so parsing can go on.
            if (name is null) Error(target.Span, "Only a variable can be assigned to, as in $x = 3 or $x.total += 1.", "KS2003");

            // The value is a full expression, so it may hold a conditional or a catch.
            var value = ParseExpr();
            // NameSpan is the root's span, not the whole target's.
            return new AssignmentNode { Name = name, NameSpan = innermost.Span, Target = target, Operator = op.Text, Value = value, Span = TextSpan.FromBounds(target.Span.Start, value.Span.End) };
        }

        /// <summary>An expression, optionally followed by catch and its fallback.</summary>
        private ExprNode ParseExpr()
        {
            // catch binds loosest of all: in $a ? 1 : 2 catch => 0 the catch protects the whole
            // conditional.
            var left = ParseConditional();
            if (!Peek().IsWord("catch")) return left;
            return ParseCatchExpression(left);
        }

        private ExprNode ParseConditional()
        {
            // The condition is read at the nullish level, so a ?? b ? x : y tests a ?? b.
            var condition = ParseNullish();
            if (!Peek().Is("?")) return condition;
            Advance();
            (pendingConditionalDepths ??= new Stack<int>()).Push(bracketDepth);
            // The true branch may be a full expression, with its own conditional or catch.
            var trueValue = ParseExpr();
            pendingConditionalDepths.Pop();
            Expect(":", "in a ? b : c conditional");
            // For a ? 1 : b ? 2 : 3 the false branch is b ? 2 : 3, so the result is a ? 1 : (b ? 2
            // : 3).
            var falseValue = ParseConditional(); // right-associative
            return new ConditionalNode { Condition = condition, WhenTrue = trueValue, WhenFalse = falseValue, Span = TextSpan.FromBounds(condition.Span.Start, falseValue.Span.End) };
        }

        private ExprNode ParseCatchExpression(ExprNode body)
        {
            // Consumes catch; the form is catch, an optional error type, an optional as with a
            // name, then => and the fallback.
            Advance();
            var node = new CatchExpressionNode { Protected = body };
            // An identifier other than as right after catch is the error type.
            if (Peek().Kind == TokenKind.Identifier && !Peek().IsWord("as"))
            {
                var errorType = Advance();
                node.ErrorType = errorType.Text;
                node.ErrorTypeSpan = errorType.Span;
            }
            if (Peek().IsWord("as"))
            {
                Advance();
                if (Peek().Kind == TokenKind.Identifier)
                {
                    var binding = Advance();
                    node.Binding = binding.Text;
                    node.BindingSpan = binding.Span;
                }
                else Error(Peek().Span, "Write a name after as.", "KS2001");
            }
            Expect("=>", "before the catch expression");
            // The fallback is a full expression, so x catch => y catch => z nests as x catch (y
            // catch z).
            node.Fallback = ParseExpr();
            // The span runs from the protected expression to the end of the fallback.
            node.Span = TextSpan.FromBounds(body.Span.Start, node.Fallback.Span.End);
            return node;
        }

        /// <summary>
        /// ?? is left-associative and looser than or.
        /// </summary>
        private ExprNode ParseNullish() => ParseLeftAssociative(ParseOr,
            t => t.Is("??") ? "??" : null);

        /// <summary>
        /// || is reported but still read as or, so the rest of the expression is parsed with the
        /// meaning the writer intended.
        /// </summary>
        private ExprNode ParseOr() => ParseLeftAssociative(ParseAnd, t =>
        {
            if (t.IsWord("or")) return "or";
            if (t.Is("||"))
            {
                Error(t.Span, "Use 'or' instead of '||'.", "KS2001");
                return "or";
            }
            return null;
        });

        /// <summary>
        /// &amp;&amp; is handled the same way, read as and after the error.
        /// </summary>
        private ExprNode ParseAnd() => ParseLeftAssociative(ParseNot, t =>
        {
            if (t.IsWord("and")) return "and";
            if (t.Is("&&"))
            {
                Error(t.Span, "Use 'and' instead of '&&'.", "KS2001");
                return "and";
            }
            return null;
        });

        /// <summary>
        /// not and ! both become the operator "not"; the operand is read by ParseNot again, so not
        /// not x nests, and it is parsed at equality level, so not $a == $b means not ($a == $b).
        /// </summary>
        private ExprNode ParseNot()
        {
            var t = Peek();
            if (t.IsWord("not") || t.Is("!"))
            {
                Advance();
                var operand = ParseNot();
                return new UnaryNode { Operator = "not", Operand = operand, Span = TextSpan.FromBounds(t.Span.Start, operand.Span.End) };
            }
            return ParseEquality();
        }

        /// <summary>
        /// Equality doesn't chain: in a == b == c the second == is reported, yet the tree is still
        /// built left-associatively so parsing goes on.
        /// </summary>
        private ExprNode ParseEquality()
        {
            var left = ParseRelational();
            Token? chain = null;
            while (true)
            {
                var op = EqualityOperator(Peek());
                if (op is null) break;
                var token = Advance();
                if (chain is { } first)
                    Error(token.Span, $"'{Raw(token)}' can't follow another comparison: '{Raw(first)}' gives true or false, and '{Raw(token)}' would compare that with the next value. Join two comparisons with and.", "KS2001");
                // chain keeps the first operator token, for the error message.
                chain ??= token;
                var right = ParseRelational();
                left = new BinaryNode { Operator = op, OperatorText = token.Text, OperatorSpan = token.Span, Left = left, Right = right, Span = TextSpan.FromBounds(left.Span.Start, right.Span.End) };
            }
            return left;
        }

        /// <summary>
        /// eq and ne map to == and !=; === and !== are kept as distinct operators.
        /// </summary>
        private static string? EqualityOperator(Token t)
        {
            if (t.Kind == TokenKind.Punctuation && (t.Text is "==" or "!=" or "===" or "!==")) return t.Text;
            if (t.IsWord("eq")) return "==";
            if (t.IsWord("ne")) return "!=";
            return null;
        }

        /// <summary>
        /// The word forms count only as identifier tokens; in stays its own operator.
        /// </summary>
        private static string? RelationalOperator(Token t)
        {
            if (t.Kind == TokenKind.Punctuation && (t.Text is ">" or ">=" or "<" or "<=")) return t.Text;
            return t.Kind == TokenKind.Identifier ? t.Text switch
            {
                "lt" => "<",
                "le" => "<=",
                "gt" => ">",
                "ge" => ">=",
                "in" => "in",
                _ => null,
            } : null;
        }

        /// <summary>
        /// Builds chains such as 1 &lt;= $n &lt; 10. The first comparison becomes an ordinary
        /// BinaryNode; a second one in the same direction turns it into a ChainNode whose operands
        /// are 1, $n, 10 and whose links are 1 &lt;= $n and $n &lt; 10.
        /// </summary>
        private ExprNode ParseRelational()
        {
            var left = ParsePipe();
            ChainNode? chain = null;
            while (true)
            {
                var op = RelationalOperator(Peek());
                if (op is null) break;
                var token = Advance();
                var right = ParsePipe();
                // The operand the new link compares: the chain's last operand, or the right side of the comparison before it
                var previous = chain?.Operands[^1] ?? (left as BinaryNode)?.Right;

                // Left and Span are filled in below, since they depend on whether this link joins
                // a chain.
                var node = new BinaryNode { Operator = op, OperatorText = token.Text, OperatorSpan = token.Span, Right = right };
                // A link chains when a chain is already open, or when the left side is an
                // ungrouped <, <=, > or >= comparison; in never chains, so a < b in c is (a < b)
                // in c.
                var chained = op != "in"
                    && (chain is not null
                        || (left is BinaryNode { Operator: "<" or "<=" or ">" or ">=" } && !grouped.Contains(left)));
                // For 1 <= $n < 10 at the '<': left is 1 <= $n and not grouped, so chained is
                // true.
                if (chained)
                {
                    var leftComparison = chain?.Links[^1] ?? (BinaryNode)left;
                    // The chain keeps one direction: 1 < $n > 0 is reported, but the link is still
                    // added.
                    if (Direction(leftComparison.Operator) != Direction(op))
                        Error(token.Span, $"A chain of comparisons goes one way, as in 1 <= $n < 10. '{Raw(token)}' turns it round, so join two comparisons with and.", "KS2001");
                    // The chain is built from the first comparison when the second link arrives.
                    chain ??= new ChainNode { Operands = { leftComparison.Left, leftComparison.Right }, Links = { leftComparison } };
                    // The shared middle operand, $n in 1 <= $n < 10, is the same node object in
                    // both links.
                    node.Left = previous!;
                    node.Span = TextSpan.FromBounds(previous!.Span.Start, right.Span.End);
                    chain.Operands.Add(right);
                    chain.Links.Add(node);
                    chain.Span = TextSpan.FromBounds(chain.Operands[0].Span.Start, right.Span.End);
                    left = chain;
                }
                else
                {
                    node.Left = left;
                    node.Span = TextSpan.FromBounds(left.Span.Start, right.Span.End);
                    left = node;
                    // Any non-chaining comparison closes the chain; after a < b in c, a further <
                    // sees an in node and doesn't chain.
                    chain = null;
                }
            }
            return left;
        }

        /// <summary>
        /// &lt; and &lt;= give -1 and every other operator +1; it is only called with chaining
        /// operators.
        /// </summary>
        private static int Direction(string op) => op is "<" or "<=" ? -1 : 1;

        /// <summary>
        /// Pipe sits between comparison and range: a whole range such as 1..3 can be piped, and
        /// each stage is a single primary with its postfixes, so operators after a stage are not
        /// part of it.
        /// </summary>
        private ExprNode ParsePipe()
        {
            var left = ParseRange();
            while (Peek().Is("|>"))
            {
                Advance();
                // The stage takes its own postfixes; an 'as' after it casts the whole pipe
                var stage = ParsePostfix(ParsePrimary(), allowCast: false);
                left = new PipeNode { Left = left, Right = stage, Span = TextSpan.FromBounds(left.Span.Start, stage.Span.End) };
                // In $x |> trim as string the cast, and any postfix after it, applies to the whole
                // pipe node.
                if (Peek().IsWord("as")) left = ParsePostfix(left);
            }
            return left;
        }

        /// <summary>1..10, 1..=10, and 1..10 step 2. Higher precedence than comparison, lower than arithmetic.</summary>
        private ExprNode ParseRange()
        {
            // Range endpoints are additive expressions, so 1..$n+1 ends at $n+1; only one range is
            // read, with no second .. after it.
            var start = ParseAdditive();
            if (!Peek().Is("..") && !Peek().Is("..=")) return start;
            var op = Advance();
            var end = ParseAdditive();
            ExprNode? step = null;
            if (Peek().IsWord("step"))
            {
                Advance();
                // step is also additive: 1..10 step 2 gives Start 1, End 10, Step 2.
                step = ParseAdditive();
            }
            // Inclusive is set only for ..=, and the span ends at the step when there is one.
            return new RangeNode { Start = start, End = end, Step = step, Inclusive = op.Text == "..=", OperatorSpan = op.Span, Span = TextSpan.FromBounds(start.Span.Start, (step ?? end).Span.End) };
        }

        /// <summary>
        /// The additive operators are those OperatorTable puts at level 5; the node keeps the token
        /// text as written.
        /// </summary>
        private ExprNode ParseAdditive() => ParseLeftAssociative(ParseTerm, t =>
            t.Kind == TokenKind.Punctuation && OperatorTable.IsAtLevel(t.Text, 5) ? t.Text : null);

        /// <summary>
        /// The term operators are those at level 4, read with unary operands.
        /// </summary>
        private ExprNode ParseTerm() => ParseLeftAssociative(ParseUnary, t =>
            t.Kind == TokenKind.Punctuation && OperatorTable.IsAtLevel(t.Text, 4) ? t.Text : null);

        private ExprNode ParseUnary()
        {
            var t = Peek();

            // A '-' glued to a number that ->, . or ?. follows stays with the number, so -3->abs() works on -3
            if (t.Is("-") && Peek(1) is { Kind: TokenKind.Number } number
                && number.Span.Start == t.Span.End
                && (Peek(2).Is("->") || Peek(2).Is(".") || Peek(2).Is("?.")))
            {
                Advance();
                Advance();
                // The number stays positive under a UnaryNode "-"; no negative literal is made.
                var negative = new LiteralNode { Kind = LiteralKind.Number, Value = number.Text, Span = number.Span };
                var operand = new UnaryNode { Operator = "-", Operand = negative, Span = TextSpan.FromBounds(t.Span.Start, number.Span.End) };
                // Postfixes and then ** apply to the negated number.
                return PowerOf(ParsePostfix(operand));
            }
            // Any other sign applies to a whole power: -2 ** 2 reads 2 ** 2 first and gives -4.
            if (t.Is("-") || t.Is("+"))
            {
                Advance();
                var operand = ParseUnary();
                return new UnaryNode { Operator = t.Text, Operand = operand, Span = TextSpan.FromBounds(t.Span.Start, operand.Span.End) };
            }
            return ParsePower();
        }

        /// <summary>
        /// Postfixes are read before **, so $a-&gt;len() ** 2 squares the call's result.
        /// </summary>
        private ExprNode ParsePower() => PowerOf(ParsePostfix(ParsePrimary()));

        /// <summary>a ** b ** c; the right operand may carry a unary sign, as in 2 ** -2</summary>
        private ExprNode PowerOf(ExprNode left)
        {
            if (!Peek().Is("**")) return left;
            var op = Advance();
            var right = ParseUnary();
            return new BinaryNode { Operator = "**", OperatorText = "**", OperatorSpan = op.Span, Left = left, Right = right, Span = TextSpan.FromBounds(left.Span.Start, right.Span.End) };
        }

        /// <summary>
        /// Folds to the left: 1 - 2 - 3 becomes (1 - 2) - 3. matchOperator turns a token into the
        /// operator's name, or null to stop, and may itself report an error before the token is
        /// consumed.
        /// </summary>
        private ExprNode ParseLeftAssociative(Func<ExprNode> operand, Func<Token, string?> matchOperator)
        {
            var left = operand();
            while (true)
            {
                var t = Peek();
                var op = matchOperator(t);
                if (op is null) return left;
                Advance();
                var right = operand();
                // Operator is the name matchOperator gave, such as "or" for ||, while OperatorText
                // keeps the written token.
                left = new BinaryNode { Operator = op, OperatorText = t.Text, OperatorSpan = t.Span, Left = left, Right = right, Span = TextSpan.FromBounds(left.Span.Start, right.Span.End) };
            }
        }

        /// <summary>Reads casts, -&gt;methods, fields, indexes and calls after a value; with allowCast false an 'as' is left to the caller.</summary>
        private ExprNode ParsePostfix(ExprNode node, bool allowCast = true)
        {
            // Each pass reads one postfix and the loop ends at the first token that isn't one.
            while (true)
            {
                var t = Peek();

                // In text, a reference continues only with what directly follows it
                if (textMode && t.Span.Start != lastEnd) return node;
                // In text mode as is never a cast, so prose such as "$name as shown" stays text.
                if (allowCast && !textMode && t.IsWord("as"))
                {
                    node = ParseCast(node);
                    continue;
                }
                if (t.Is("->"))
                {
                    // ->! negates only when the ! touches the arrow: $list->!isEmpty() means not
                    // $list->isEmpty().
                    var negated = Peek(1).Is("!") && Peek(1).Span.Start == t.Span.End;
                    int callEnd = negated ? Peek(1).Span.End : t.Span.End;
                    var target = Peek(negated ? 2 : 1);
                    // In text, the method name must touch the arrow (or the !), otherwise the
                    // reference ends before the arrow.
                    if (textMode && (target.Kind != TokenKind.Identifier || target.Span.Start != callEnd)) return node;
                    Advance();
                    if (negated) Advance();
                    // With no name after the arrow, an error is reported and a method call with an
                    // empty name ends the postfix loop.
                    if (target.Kind != TokenKind.Identifier)
                    {
                        Error(target.Span.Length > 0 ? target.Span : t.Span, "Expected a method name after '->'.", "KS2001");
                        return new MethodCallNode { Target = node, Name = string.Empty, NameSpan = new TextSpan(callEnd, 0), Span = TextSpan.FromBounds(node.Span.Start, callEnd) };
                    }
                    Advance();
                    ArgumentList? arguments = null;
                    // A method without parentheses is reported but still built, with no argument
                    // list.
                    if (Peek().Is("(")) arguments = ParseArguments();
                    else Error(target.Span, $"Expected '(' after ->{target.Text}. Methods are always called with parentheses: ->{target.Text}().", "KS2001");
                    node = new MethodCallNode
                    {
                        Target = node,
                        Name = target.Text,
                        NameSpan = target.Span,
                        ArgumentList = arguments,
                        Span = TextSpan.FromBounds(node.Span.Start, arguments?.Span.End ?? target.Span.End),
                    };
                    // The negation wraps the finished call and takes its span, so later postfixes
                    // apply to the negated result: $x->!a().b reads b from not $x->a().
                    if (negated) node = new UnaryNode { Operator = "not", Operand = node, Span = node.Span };
                    continue;
                }

                // A '.' that touches the node on its left and a number token on its right.
                var fractionAfterDot = t.Is(".") && Peek(1).Kind == TokenKind.Number && t.Span.Start == node.Span.End && Peek(1).Span.Start == t.Span.End;
                // Only a number, an earlier such dotted node, a name or a field of a name takes
                // the number this way; the result is a BinaryNode with operator "." rather than a
                // field access.
                if (fractionAfterDot && node is LiteralNode { Kind: LiteralKind.Number } or BinaryNode { Operator: "." } or IdentifierNode or MemberNode { Target: IdentifierNode })
                {
                    var digits = Peek(1);
                    Advance();
                    Advance();
                    var fraction = new LiteralNode { Kind = LiteralKind.Number, Value = digits.Text, Span = digits.Span };
                    node = new BinaryNode { Operator = ".", OperatorText = ".", OperatorSpan = t.Span, Left = node, Right = fraction, Span = TextSpan.FromBounds(node.Span.Start, digits.Span.End) };
                    continue;
                }

                // In a match, a '.' at the start of a line begins the next arm
                if (t.Is(".") && inMatchArms && StartsLine(t))
                {
                    // The bare item parameter still reads its own leading dot, since an item
                    // shorthand in an arm such as .name starts with it.
                    if (node is not VariableNode { Name: ItemParameter })
                        return node;
                }
                // . and ?. read a field; NullSafe records the ?. form.
                if (t.Is(".") || t.Is("?."))
                {
                    var name = Peek(1);
                    // In text, the field name must touch the dot, so a sentence-ending "$name."
                    // keeps the dot as text.
                    if (name.Kind == TokenKind.Identifier && (!textMode || name.Span.Start == t.Span.End))
                    {
                        Advance();
                        Advance();
                        node = new MemberNode { Target = node, Name = name.Text, NameSpan = name.Span, NullSafe = t.Text == "?.", Span = TextSpan.FromBounds(node.Span.Start, name.Span.End) };
                    }
                    else if (textMode)
                        return node;
                    else
                    {
                        // In code, a dot without a name is consumed and reported, and a member
                        // with an empty name ends the loop.
                        Advance();
                        var missing = Peek(0);
                        Error(missing.Span.Length > 0 ? missing.Span : t.Span, $"Expected a field name after '{t.Text}'.", "KS2001");
                        return new MemberNode { Target = node, Name = string.Empty, NameSpan = new TextSpan(t.Span.End, 0), NullSafe = t.Text == "?.", Span = TextSpan.FromBounds(node.Span.Start, t.Span.End) };
                    }
                    continue;
                }

                // In a match, a '[' or '(' at the start of a line begins the next arm
                if ((t.Is("[") || t.Is("(")) && inMatchArms && StartsLine(t))
                    return node;
                // In text, the '[' has already had to touch the reference, so $items[0] reads an
                // index there as well.
                if (t.Is("["))
                {
                    Advance();
                    var brackets = textMode;
                    // The index itself is read as code even in text, and the mode is restored
                    // after the ']'.
                    textMode = false; // the index is read as code, also in text
                    var index = ParseExpr();
                    var close = Expect("]", "to close the index");
                    textMode = brackets;
                    // When ']' is missing, Expect gives an empty token at lastEnd, and Math.Max
                    // keeps the span over the index expression.
                    node = new IndexNode { Target = node, Index = index, Span = TextSpan.FromBounds(node.Span.Start, Math.Max(close.Span.End, index.Span.End)) };
                    continue;
                }

                // A call is read only after a name, a field or a variable, and never in text; a
                // call result followed by (x) is not called again, and in text "$name(x)" stays
                // text.
                if (t.Is("(") && !textMode && node is IdentifierNode or MemberNode or VariableNode)
                {
                    var arguments = ParseArguments();
                    node = new CallNode { Callee = node, ArgumentList = arguments, Span = TextSpan.FromBounds(node.Span.Start, arguments.Span.End) };
                    continue;
                }

                break;
            }
            return node;
        }

        /// <summary>Reads 'as' and a type such as int, int[], a type with bracketed type arguments, or string?.</summary>
        private CastNode ParseCast(ExprNode value)
        {
            // Consumes as; the type name must follow as an identifier.
            var keyword = Advance();
            var typeName = Peek();
            var node = new CastNode { Value = value, OperatorSpan = keyword.Span };
            // Without a type name, the cast is reported and kept with an empty type name and a
            // span that stops where the type should begin.
            if (typeName.Kind != TokenKind.Identifier)
            {
                Error(typeName.Span, "Expected a type name after 'as', such as string or ProductName.", "KS2001");
                node.TypeSpan = new TextSpan(typeName.Span.Start, 0);
                node.TypeName = string.Empty;
                node.Span = TextSpan.FromBounds(value.Span.Start, typeName.Span.Start);
                return node;
            }
            
            Advance(); // the type name; array suffixes and type arguments follow it directly
            // Suffixes count only while each touches the previous token: int[] adds a [] pair, and
            // a touching '(' starts type arguments.
            while (Peek().Span.Start == lastEnd)
            {
                // The '[' and ']' must also touch each other, so int[ ] stays unread.
                if (Peek().Is("[") && Peek(1).Is("]") && Peek().Span.End == Peek(1).Span.Start)
                {
                    Advance();
                    Advance();
                    continue;
                }
                if (!Peek().Is("(")) break;
                // Type arguments are read as a map closed by ')'; the map node is dropped, and
                // only the text it covers ends up in the type.
                ParseMap(")");
            }
            if (NullableCastSuffix()) Advance();
            node.TypeSpan = TextSpan.FromBounds(typeName.Span.Start, lastEnd);
            // The type name is cut from the source over its whole span, so as int[]? gives the
            // type name int[]?.
            node.TypeName = lexer.Text[node.TypeSpan.Start..node.TypeSpan.End];
            node.Span = TextSpan.FromBounds(value.Span.Start, lastEnd);
            return node;
        }

        /// <summary>
        /// Whether a '?' directly after a cast's type is the type's nullable suffix rather than the start
        /// of a conditional.
        /// </summary>
        private bool NullableCastSuffix()
        {
            // The '?' must touch the type; as int ? a : b is always a conditional.
            if (!Peek().Is("?") || Peek().Span.Start != lastEnd) return false;
            var next = Peek(1);
            // At the end of the input the '?' can only be a suffix.
            if (next.Kind == TokenKind.EndOfInput) return true;
            if (next.Kind == TokenKind.Identifier)
                return next.Text is "as" or "or" or "in" or "eq" or "ne" or "lt" or "le" or "gt" or "ge" or "and" or "step" or "when";
            // A number, string, variable or other value token after the '?' makes it a
            // conditional.
            if (next.Kind != TokenKind.Punctuation) return false;
            // (, { and ! begin a value, so the '?' is a conditional.
            if (next.Is("(") || next.Is("{") || next.Is("!")) return false;
            // Other punctuation, such as ')', ':' or '==', makes it a suffix: in $c ? $v as int? :
            // 0 the ':' answers the outer conditional.
            if (!next.Is("[") && !next.Is("+") && !next.Is("-")) return true;

            // After '[', '+' or '-', the '?' is a suffix unless a ':' further on at the same bracket
            // depth answers it as a conditional
            int unclosed = 0;
            // One ':' is awaited for this '?' and one for each open conditional at the same depth.
            // For $v as int? -1 : 0 waiting is 1 and the ':' brings it to 0, so the '?' is a
            // conditional; for $c ? $v as int? -1 : 0 waiting starts at 2, ends at 1, and the '?'
            // is a suffix.
            int waiting = 1 + (pendingConditionalDepths?.Count(d => d == bracketDepth) ?? 0);
            for (int at = 1; ; at++)
            {
                var token = Peek(at);
                if (token.Kind == TokenKind.EndOfInput) return true;
                if (unclosed == 0)
                {
                    // A ',' or ';' at the same depth ends the search with the '?' as a suffix.
                    if (token.Is(",") || token.Is(";")) return true;
                    // A further '?' that isn't directly followed by ':' adds one ':' to wait for.
                    if (token.Is("?") && !Peek(at + 1).Is(":")) waiting++;
                    if (token.Is(":") && --waiting == 0) return false;
                }
                unclosed += BracketDelta(token);
                // Closing a bracket opened before the '?' ends the search with a suffix.
                if (unclosed < 0) return true;
            }
        }

        /// <summary>
        /// +1 for an opening bracket, -1 for a closing one, 0 otherwise; only punctuation counts.
        /// </summary>
        private static int BracketDelta(Token token) => token.Kind == TokenKind.Punctuation
            ? token.Text switch { "(" or "[" or "{" => 1, ")" or "]" or "}" => -1, _ => 0 }
            : 0;

        private ExprNode ParsePrimary()
        {
            var t = Peek();
            switch (t.Kind)
            {
                case TokenKind.Number:
                    Advance();
                    return new LiteralNode { Kind = LiteralKind.Number, Value = t.Text, Span = t.Span };
                case TokenKind.String:
                    Advance();
                    // A string may carry a template for what it fills in, and TypedBlock may wrap
                    // a typed block in a convert call.
                    return TypedBlock(t, new LiteralNode { Kind = LiteralKind.String, Value = t.Text, Span = t.Span, Template = QuotedTemplate(t) });
                case TokenKind.Regex:
                    Advance();
                    return new LiteralNode { Kind = LiteralKind.Regex, Value = t.Text, Span = t.Span };
                case TokenKind.Email:
                    Advance();
                    return new LiteralNode { Kind = LiteralKind.Email, Value = t.Text, Span = t.Span };
                case TokenKind.Uuid:
                    Advance();
                    return new LiteralNode { Kind = LiteralKind.Uuid, Value = t.Text, Span = t.Span };
                case TokenKind.Url:
                    Advance();
                    return new LiteralNode { Kind = LiteralKind.Url, Value = t.Text, Span = t.Span };
                case TokenKind.Duration:
                    Advance();
                    return new LiteralNode { Kind = LiteralKind.Duration, Value = t.Text, Span = t.Span };
                case TokenKind.SlashPath:
                    Advance();
                    // Slash paths and file paths both get a template when Lexer.SlashPathFillsIn
                    // says they fill something in.
                    return new LiteralNode { Kind = LiteralKind.SlashPath, Value = t.Text, Span = t.Span, Template = SlashPathTemplate(t) };
                case TokenKind.FilePath:
                    Advance();
                    return new LiteralNode { Kind = LiteralKind.FilePath, Value = t.Text, Span = t.Span, Template = SlashPathTemplate(t) };
                case TokenKind.Variable:
                    Advance();
                    return new VariableNode { Name = t.Text, Span = t.Span };
                case TokenKind.Command:
                    {
                        Advance();
                        // A command takes arguments only when '(' follows; in text the '(' must
                        // also touch the command name.
                        var arguments = Peek().Is("(") && !(textMode && Peek().Span.Start != t.Span.End)
                            ? ParseArguments() : null;
                        return new CommandCallNode
                        {
                            Name = t.Text,
                            NameSpan = t.Span,
                            ArgumentList = arguments,
                            Span = TextSpan.FromBounds(t.Span.Start, arguments?.Span.End ?? t.Span.End),
                        };
                    }
                case TokenKind.Identifier:
                    // These words start a construct only when what follows fits: fn needs '(', try
                    // needs each, throw must not be followed by ':', '.' or '=', and match needs a
                    // non-punctuation token, '(', '[', or a '.' with a touching name.
                    switch (t.Text)
                    {
                        case "true":
                        case "false":
                            Advance();
                            return new LiteralNode { Kind = LiteralKind.Bool, Value = t.Text, Span = t.Span };
                        case "null":
                            Advance();
                            return new LiteralNode { Kind = LiteralKind.Null, Value = "null", Span = t.Span };
                        case "fn" when Peek(1).Is("("):
                            return ParseLambda();
                        case "try" when Peek(1).IsWord("each"):
                            return ParseTryEach();
                        case "throw" when !Peek(1).Is(":") && !Peek(1).Is(".") && !Peek(1).Is("="):
                            return ParseThrow();
                        case "match" when Peek(1).Kind != TokenKind.Punctuation || Peek(1).Is("(") || Peek(1).Is("[") || (Peek(1).Is(".") && Peek(2).Kind == TokenKind.Identifier && Peek(2).Span.Start == Peek(1).Span.End):
                            return ParseMatch();
                    }
                    // Any other keyword where a value belongs is reported and consumed as an
                    // ErrorNode; fn and match that started no construct are read as plain names
                    // below.
                    if (Lexer.Keywords.Contains(t.Text) && t.Text is not "fn" and not "match")
                    {
                        Error(t.Span, $"Expected a value, found the operator '{t.Text}'.", "KS2001");
                        Advance();
                        return new ErrorNode { Span = t.Span };
                    }
                    Advance();
                    var name = t.Text;
                    int end = t.Span.End;
                    // 'int[]' names the array form of a type; only '[' directly after a name ever means it, so list literals and index access keep their '['
                    while (Peek().Is("[") && Peek().Span.Start == end && Peek(1).Is("]") && Peek(1).Span.Start == Peek().Span.End)
                    {
                        Advance();
                        var close = Advance();
                        end = close.Span.End;
                        // int[][] gives the name int[][] with a span over both pairs.
                        name += "[]";
                    }
                    return new IdentifierNode { Name = name, Span = TextSpan.FromBounds(t.Span.Start, end) };
                case TokenKind.Punctuation:
                    // No node marks the brackets: the inner node is returned with its span widened
                    // and added to grouped, so (1 < $n) < 3 is not read as a chain.
                    if (t.Is("("))
                    {
                        Advance();
                        var inner = ParseExpr();
                        var close = Expect(")", "to close the bracket");
                        grouped.Add(inner);
                        return WithSpan(
                            inner,
                            t.Span.Start,
                            Math.Max(close.Span.End, inner.Span.End));
                    }
                    if (t.Is("[")) return ParseList();
                    if (t.Is("{")) return ParseMap();

                    // .field and ->method() on their own are item shorthands, functions of one item
                    if ((t.Is(".") || t.Is("->")) && Peek(1).Kind == TokenKind.Identifier && Peek(1).Span.Start == t.Span.End)
                        return ParseItemFunction(t);
                    // Any other punctuation falls through to the error below without being
                    // consumed.
                    break;
                case TokenKind.Error:
                    // Advance reports the error token's own message.
                    Advance();
                    return new ErrorNode { Span = t.Span };
                case TokenKind.EndOfInput:
                    var empty = new TextSpan(t.Span.Start, 0);
                    // The message names the token before the end, so "1 +" gives "Expected an
                    // expression after '+'.".
                    var after = index > 0 ? Raw(buffer[index - 1]) : null;
                    Error(empty, !string.IsNullOrEmpty(after)
                        ? $"Expected an expression after '{after}'."
                        : "Expected an expression.", "KS2001");
                    return new ErrorNode { Span = new TextSpan(t.Span.Start, 0) };
            }
            // A comma in place of a value gets the comma wording; other tokens get "Expected a
            // value". Neither is consumed, and the ErrorNode has zero width.
            if (t.Is(","))
                CommaError(t.Span, "Nothing comes before this comma. Remove it: each comma follows an item.");
            else Error(t.Span, $"Expected a value, found '{Raw(t)}'.", "KS2001");
            return new ErrorNode { Span = new TextSpan(t.Span.Start, 0) };
        }

        /// <summary>The template of a double-quoted string that holds $, {, } or @; null otherwise.</summary>
        private Template? QuotedTemplate(Token t)
        {
            var text = lexer.Text;
            // Only a token between double quotes whose text holds $, {, } or @ is parsed as a
            // template; every other string gets null.
            if (t.Span.Length < 2 || t.Span.End > text.Length
                || text[t.Span.Start] != '"' || text[t.Span.End - 1] != '"'
                || (t.Text.IndexOf('$') < 0 && t.Text.IndexOf('{') < 0
                    && t.Text.IndexOf('@') < 0 && t.Text.IndexOf('}') < 0))
                return null;
            // The template is parsed between the quotes, and its errors go straight into the list
            // rather than through Error.
            var quoted = TemplateParser.ParseQuoted(text, t.Span.Start + 1, t.Span.End - 1);
            if (quoted is not null) errors.AddRange(quoted.Errors);
            return quoted;
        }

        /// <summary>The template of a path literal that is filled in; null when nothing in it is.</summary>
        private Template? SlashPathTemplate(Token t)
        {
            var text = lexer.Text;
            // A path that fills nothing in gets no template.
            if (t.Span.End > text.Length || !Lexer.SlashPathFillsIn(t.Text)) return null;
            var template = new Template();
            int chunk = t.Span.Start;
            int end = t.Span.End;

            // Route parameters such as {id} stay literal segments; the text between them is read as a quoted template
            for (int i = chunk; i < end; i++)
            {
                if (text[i] != '{') continue;
                var close = text.IndexOf('}', i);
                // A '{' with no '}' before the end, or whose braces don't form a route parameter,
                // stays in the current chunk.
                if (close < 0 || close >= end || !Lexer.IsRouteParameter(text[i..(close + 1)])) continue;
                Flush(i);
                template.Segments.Add(new TemplateSegment { Kind = TemplateSegmentKind.Text, Text = text[i..(close + 1)], Span = TextSpan.FromBounds(i, close + 1) });
                chunk = close + 1;
                // Setting i to the closing brace makes the loop go on just after it.
                i = close;
            }
            Flush(end);
            return template;

            void Flush(int to)
            {
                // An empty chunk adds nothing.
                if (to <= chunk) return;
                var quoted = TemplateParser.ParseQuoted(text, chunk, to);
                if (quoted is not null)
                {
                    template.Segments.AddRange(quoted.Segments);
                    errors.AddRange(quoted.Errors);
                    return;
                }
                // When ParseQuoted gives null, the chunk becomes one plain text segment.
                template.Segments.Add(new TemplateSegment { Kind = TemplateSegmentKind.Text, Text = text[chunk..to], Span = TextSpan.FromBounds(chunk, to) });
            }
        }

        /// <summary>Widens a node's span to take in the brackets around it.</summary>
        private static ExprNode WithSpan(ExprNode node, int start, int end)
        {
            // The node is changed in place and returned, with the span stretched to cover both
            // brackets.
            node.Span = TextSpan.FromBounds(Math.Min(start, node.Span.Start), Math.Max(end, node.Span.End));
            return node;
        }

        private ExprNode ParseItemFunction(Token start)
        {
            // The item parameter has zero width at the shorthand's start, and the name
            // ItemParameter can't collide with a script's names.
            var parameter = new VariableNode { Name = ItemParameter, Span = new TextSpan(start.Span.Start, 0) };
            // The body is the postfix chain read from the item; casts are not read into it, so an
            // as after the shorthand is not part of its body.
            var body = ParsePostfix(parameter, allowCast: false);
            var lambda = new LambdaNode { Body = body, Span = TextSpan.FromBounds(start.Span.Start, body.Span.End) };
            lambda.ItemShorthand = true;
            var lambdaNode = lambda;
            // Only the dot form gets a DotName, the name of the first field on the item, and has
            // its body rewritten by DotMethodCalls; an arrow shorthand keeps its method call as
            // parsed.
            if (start.Is("."))
            {
                if (FirstOnItem(body) is MemberNode natural)
                {
                    lambdaNode.DotName = natural.Name;
                    lambdaNode.DotNameSpan = natural.NameSpan;
                    lambdaNode.Body = DotMethodCalls(body);
                }
            }
            lambdaNode.Parameters.Add(new ParameterNode { Name = ItemParameter, Span = new TextSpan(start.Span.Start, 0) });
            return lambdaNode;
        }

        private ExprNode ParseLambda()
        {
            // Consumes fn; ParsePrimary calls this only when '(' follows.
            var fn = Advance();
            var node = new LambdaNode();
            // The '(' is consumed without a check, since ParsePrimary has already seen it.
            Advance(); // (

            while (!Peek().Is(")") && Peek().Kind != TokenKind.EndOfInput)
            {
                var name = Peek();
                // A parameter is a $variable or a name that isn't a keyword, with an optional ':
                // type'.
                if (name.Kind == TokenKind.Variable || (name.Kind == TokenKind.Identifier && !Lexer.Keywords.Contains(name.Text)))
                {
                    Advance();
                    var parameter = new ParameterNode { Name = name.Text, Span = name.Span };
                    if (Peek().Is(":")) ReadParameterType(parameter, Advance());
                    node.Parameters.Add(parameter);
                }
                else
                {
                    if (name.Is(","))
                        CommaError(name.Span, "Nothing comes before this comma. Remove it: each comma follows an item.");
                    else
                        Error(name.Span, $"Expected a parameter name such as x, found '{Raw(name)}'.", "KS2001");
                    // Any other token stops the parameter list, and Expect below reports a missing
                    // ')'.
                    break;
                }
                if (!Peek().Is(",")) break;
                // A comma directly before ')' on the same line is reported; a comma before ')' on
                // a new line is allowed.
                TrailingComma(Advance(), ")");
            }
            Expect(")", "to close the lambda's parameters");
            if (Peek().Is("{"))
            {
                // A block body is skipped as a whole and kept as a FunctionBlockNode with only a
                // span; its contents are not parsed here.
                node.Body = SkipFunctionBlock();
                node.Span = TextSpan.FromBounds(fn.Span.Start, node.Body.Span.End);
                return node;
            }
            Expect("=>", "after fn(...), or { to start a block");
            // Otherwise => and a full expression form the body.
            node.Body = ParseExpr();
            node.Span = TextSpan.FromBounds(fn.Span.Start, node.Body.Span.End);
            return node;
        }

        private void ReadParameterType(ParameterNode parameter, Token colon)
        {
            // Reads tokens up to a ',', ')', '=>' or '{' at depth 0; '(' '[' '<' and their
            // partners count as brackets, so the comma in map<string, int> stays inside the type.
            int depth = 0;
            Token? start = null;
            Token? end = null;
            while (Peek().Kind != TokenKind.EndOfInput)
            {
                var t = Peek();
                if (depth == 0 && (t.Is(",") || t.Is(")") || t.Is("=>") || t.Is("{"))) break;
                if (t.Is("(") || t.Is("[") || t.Is("<")) depth++; else if (t.Is(")") || t.Is("]") || t.Is(">")) depth--;
                Advance();
                start ??= t;
                end = t;
            }
            if (start is null)
            {
                Error(colon.Span, "Write a type after the colon, such as fn(n: int) => $n * 2.", "KS2001");
                return;
            }
            var from = start.Value.Span.Start;
            var to = end!.Value.Span.End;
            // The type is cut from the source as written, from the first to the last token read:
            // fn(n: int) => $n * 2 gives int.
            parameter.Type = source[from..to];
            parameter.TypeSpan = TextSpan.FromBounds(from, to);
        }

        private FunctionBlockNode SkipFunctionBlock()
        {
            var open = Peek();
            // The '{' is skipped by moving the index directly; the tokens inside don't go through
            // Advance, so their own errors aren't reported and bracketDepth is left unchanged.
            index++;
            int depth = 1;
            Token last = open;
            while (depth > 0)
            {
                var t = Peek();
                if (t.Kind == TokenKind.EndOfInput)
                {
                    Error(open.Span, "This fn block is missing its closing }.", "KS2001");
                    break;
                }
                index++;
                last = t;
                // depth counts braces only, so a block ends at the '}' that matches its opening
                // one.
                if (t.Is("{")) depth++; else if (t.Is("}")) depth--;
            }
            // lastEnd has to be set here by hand, since the tokens were skipped without Advance.
            lastEnd = last.Span.End;
            return new FunctionBlockNode { Span = TextSpan.FromBounds(open.Span.Start, last.Span.End) };
        }

        // ------- match, try each, throw, map, and list literals -------

        /// <summary>KS2001's message for a match with no arms.</summary>
        public const string EmptyMatch = "This match has no arms, so it never matches anything. Write one arm for each case: match $x { 1 => 'one', _ => 'other' }.";

        /// <summary>KS2001's message for a try each with nothing to try.</summary>
        public const string EmptyTryEach = "try each needs the types or functions to try after |>, in order: try each $value |> NumberEntry, MultiplierEntry.";

        /// <summary>KS2001's message for a throw whose message is in single quotes.</summary>
        public const string ThrowMessageQuotes = "Write the message in double quotes: throw Validation \"Age must be positive\".";

        private ExprNode ParseMatch()
        {
            // The subject is read at the nullish level, so it stops before the '{' that opens the
            // arms.
            var keyword = Advance();
            var node = new MatchNode { Subject = ParseNullish() };
            Expect("{", "after the match value");
            // The outer value is saved and restored at the end, so a match nested inside an arm
            // doesn't affect the arms around it.
            var outerArms = inMatchArms;
            inMatchArms = true;
            while (!Peek().Is("}") && Peek().Kind != TokenKind.EndOfInput)
            {
                var arm = new MatchArmNode();
                var first = Peek();
                // default => is reported but then read like _ so parsing goes on.
                if (first.IsWord("default") && Peek(1).Is("=>"))
                    Error(first.Span, "Write _ for the arm that matches anything: _ => ...", "KS2001");
                // An _ arm has no patterns; a leading when is reported, and the when check below
                // still reads its guard.
                if (first.IsWord("_") || (first.IsWord("default") && Peek(1).Is("=>"))) Advance();
                else if (first.IsWord("when")) Error(first.Span, "Write the test after a pattern: _ when $n > 9 => ...", "KS2001");
                else
                {
                    while (true)
                    {
                        // Several patterns may share an arm: 1, 2 => 'small' gives two patterns.
                        arm.Patterns.Add(ParseNullish());
                        if (!Peek().Is(",")) break;
                        Advance();
                    }
                }
                if (Peek().IsWord("when"))
                {
                    Advance();
                    // The guard is read at the nullish level, so it stops before =>.
                    arm.Guard = ParseNullish();
                }
                Expect("=>", "in a match arm");
                // A '{' after => is a block only when BlockFunctions.OpensArmBody accepts it;
                // otherwise it is parsed as an expression such as a map.
                if (Peek().Is("{") && BlockFunctions.OpensArmBody(lexer.Text, Peek().Span.Start)) arm.Result = SkipFunctionBlock();
                else arm.Result = ParseExpr();
                arm.Span = TextSpan.FromBounds(first.Span.Start, Math.Max(first.Span.End, arm.Result.Span.End));
                node.Arms.Add(arm);
                // Arms are separated by commas or by line breaks.
                if (Peek().Is(",")) Advance();
                else
                {
                    // Without a comma, the arms end unless the next token starts a new line.
                    if (Peek().Is("}") || Peek().Kind == TokenKind.EndOfInput || !StartsLine(Peek())) break;
                    // If the arm consumed nothing, its first token is skipped so the loop moves
                    // forward.
                    if (Peek().Span.Start == first.Span.Start) Advance();
                }
            }
            inMatchArms = outerArms;
            // A match that is closed right away is reported as having no arms.
            if (node.Arms.Count == 0 && Peek().Is("}"))
                Error(TextSpan.FromBounds(keyword.Span.Start, Peek().Span.End), EmptyMatch, "KS2001");
            var close = Expect("}", "to close the match");
            // When '}' is missing the span still reaches lastEnd.
            node.Span = TextSpan.FromBounds(keyword.Span.Start, Math.Max(close.Span.End, lastEnd));
            return node;
        }

        private ExprNode ParseTryEach()
        {
            // The form is try each value |> item, item, _ => fallback.
            var keyword = Advance();
            Advance(); // each
            // The subject is read at the range level, below the pipe, so the |> isn't taken as a
            // pipe.
            var node = new TryEachNode { Subject = ParseRange() };
            if (Peek().Is("|>")) Advance();
            else
            {
                var subject = node.Subject.Span;
                // The error echoes the subject as written, clamped to the text.
                var written = lexer.Text.Substring(subject.Start, Math.Max(0, Math.Min(subject.End, lexer.Text.Length) - subject.Start));
                Error(Peek().Span, $"Write |> after the value to try: try each {written} |> NumberEntry, MultiplierEntry.", "KS2001");
            }
            while (Peek().Kind != TokenKind.EndOfInput)
            {
                var t = Peek();
                // _ => gives the fallback and ends the list.
                if (t.IsWord("_") && Peek(1).Is("=>"))
                {
                    Advance();
                    Advance();
                    node.Fallback = ParseExpr();
                    // A comma after the fallback that is followed by more than the end or a
                    // closing bracket is reported: the fallback must come last.
                    if (Peek().Is(",") && Peek(1).Kind != TokenKind.EndOfInput && !Peek(1).Is(")") && !Peek(1).Is("]") && !Peek(1).Is("}"))
                        Error(Peek().Span, "The _ => line comes last in a try each: nothing after it is ever tried.", "KS2001");
                    break;
                }
                // A stray comma is reported and skipped, and the loop goes on.
                if (t.Is(","))
                {
                    CommaError(t.Span, "Nothing comes before this comma. Remove it: each comma follows an item.");
                    Advance();
                    continue;
                }
                var item = ParseRange();
                // An item that failed to parse ends the list.
                if (item is ErrorNode) break;
                node.Items.Add(item);
                if (!Peek().Is(",")) break;
                Advance();
            }
            // With neither items nor a fallback, the whole try each is reported.
            if (node.Items.Count == 0 && node.Fallback is null)
                Error(TextSpan.FromBounds(keyword.Span.Start, Math.Max(keyword.Span.End, lastEnd)), EmptyTryEach, "KS2001");
            node.Span = TextSpan.FromBounds(keyword.Span.Start, Math.Max(keyword.Span.End, lastEnd));
            return node;
        }

        private ExprNode ParseThrow()
        {
            // throw may stand alone, or be followed by a type, a type and a message, a message
            // alone, or a value.
            var keyword = Advance();
            var node = new ThrowNode { Span = keyword.Span };
            var next = Peek();
            // A bare throw ends at the end, a closing bracket, ',', ';' or a line break.
            if (EndsThrow(next)) return node;
            int end;
            // An identifier is a type only when it isn't a keyword or throw, and either a string
            // follows on the same line or the throw ends right after it: throw Validation "..."
            // and throw Timeout take a type, while throw makeError() throws a value.
            if (next.Kind == TokenKind.Identifier && !Lexer.Keywords.Contains(next.Text) && next.Text != "throw"
                && ((Peek(1).Kind == TokenKind.String && !StartsLineAfter(next, Peek(1))) || EndsThrowAfter(next, Peek(1))))
            {
                Advance();
                node.ErrorType = next.Text;
                node.ErrorTypeSpan = next.Span;
                end = next.Span.End;
                if (Peek().Kind == TokenKind.String)
                {
                    node.Message = ParseThrowMessage();
                    end = node.Message.Span.End;
                }
            }
            else if (next.Kind == TokenKind.String)
            {
                node.Message = ParseThrowMessage();
                end = node.Message.Span.End;
            }
            else
            {
                // Anything else is a value at the nullish level.
                node.Value = ParseNullish();
                end = node.Value.Span.End;
            }
            node.Span = TextSpan.FromBounds(keyword.Span.Start, Math.Max(end, keyword.Span.End));
            return node;
        }

        private ExprNode ParseThrowMessage()
        {
            var t = Peek();
            // A message in single quotes is reported, but it is still parsed as a string.
            if (t.Span.Start < lexer.Text.Length && lexer.Text[t.Span.Start] == '\'')
                Error(t.Span, ThrowMessageQuotes, "KS2001");
            return ParsePrimary();
        }

        /// <summary>
        /// Uses StartsLine, so a line break between throw and the next token ends the throw.
        /// </summary>
        private bool EndsThrow(Token next) =>
            next.Kind == TokenKind.EndOfInput || next.Is("}") || next.Is(")") || next.Is("]") || next.Is(",") || next.Is(";") || StartsLine(next);

        /// <summary>
        /// The same ends as EndsThrow, checked for the token after the type word.
        /// </summary>
        private bool EndsThrowAfter(Token word, Token after) =>
            after.Kind == TokenKind.EndOfInput || after.Is("}") || after.Is(")") || after.Is("]") || after.Is(",") || after.Is(";") || StartsLineAfter(word, after);

        /// <summary>
        /// True when a '\n' lies between the two tokens; false when t starts before the end of
        /// before.
        /// </summary>
        private bool StartsLineAfter(Token before, Token t) =>
            t.Span.Start <= lexer.Text.Length && before.Span.End <= t.Span.Start
            && lexer.Text.IndexOf('\n', before.Span.End, t.Span.Start - before.Span.End) >= 0;

        /// <summary>
        /// True when a '\n' lies between the last consumed token and t; false for a token that
        /// starts before lastEnd.
        /// </summary>
        private bool StartsLine(Token t) =>
            t.Span.Start <= lexer.Text.Length && lastEnd <= t.Span.Start
            && lexer.Text.IndexOf('\n', lastEnd, t.Span.Start - lastEnd) >= 0;

        private ExprNode ParseList()
        {
            var open = Advance();
            var node = new ListNode();
            while (!Peek().Is("]") && Peek().Kind != TokenKind.EndOfInput)
            {
                // Items are full expressions, separated by commas.
                node.Items.Add(ParseExpr());
                if (!Peek().Is(",")) break;
                TrailingComma(Advance(), "]");
            }
            var close = Expect("]", "to close the list");
            // When ']' is missing the span still reaches lastEnd.
            node.Span = TextSpan.FromBounds(open.Span.Start, Math.Max(close.Span.End, lastEnd));
            return node;
        }

        /// <summary>
        /// closing is '}' for map literals and ')' when ParseCast reads type arguments.
        /// </summary>
        private ExprNode ParseMap(string closing = "}")
        {
            var open = Advance();
            var node = new MapNode();
            while (!Peek().Is(closing) && Peek().Kind != TokenKind.EndOfInput)
            {
                var key = Peek();
                // A key is a name, a string or a number; the key stored is the token's text.
                if (key.Kind != TokenKind.Identifier && key.Kind != TokenKind.String && key.Kind != TokenKind.Number)
                {
                    if (key.Is(","))
                        CommaError(key.Span, "Nothing comes before this comma. Remove it: each comma follows an item.");
                    else
                        Error(key.Span, $"Expected a key such as name: or 'name':, found '{Raw(key)}'.", "KS2001");
                    // Any other token ends the entries, and Expect below reports the missing
                    // closing bracket.
                    break;
                }
                Advance();
                Expect(":", $"after the key '{key.Text}'");
                var value = ParseExpr();
                node.Entries.Add(new MapEntryNode { Key = key.Text, KeySpan = key.Span, Value = value, Span = TextSpan.FromBounds(key.Span.Start, value.Span.End) });
                // A map written one entry per line needs no commas
                if (closing == "}" && StartsLine(Peek()) && Peek(1).Is(":")) continue;
                if (!Peek().Is(",")) break;
                TrailingComma(Advance(), closing);
            }
            var close = Expect(closing, closing == "}" ? "to close the map" : "to close the type arguments");
            node.Span = TextSpan.FromBounds(open.Span.Start, Math.Max(close.Span.End, lastEnd));
            return node;
        }

        private ArgumentList ParseArguments()
        {
            var open = Advance();
            var list = new ArgumentList();
            // Arguments are read as code even after a reference in text, and the outer mode comes
            // back in finally, even if parsing throws.
            var outerMode = textMode;
            textMode = false;
            try
            {
                ParseArgumentsBody(open, list);
            }
            finally
            {
                textMode = outerMode;
            }
            return list;
        }

        private void ParseArgumentsBody(Token open, ArgumentList list)
        {
            while (!Peek().Is(")") && Peek().Kind != TokenKind.EndOfInput)
            {
                var argument = new ArgumentNode();
                var first = Peek();
                // name: value is the named form.
                if (first.Kind == TokenKind.Identifier && Peek(1).Is(":"))
                {
                    Advance();
                    Advance();
                    argument.Name = first.Text;
                    argument.NameSpan = first.Span;
                }
                else if (first.Kind == TokenKind.Identifier && Peek(1).Is("=") && Peek(2).Kind != TokenKind.EndOfInput && !Peek(2).Is(")"))
                {
                    Advance();
                    Advance();
                    var equals = TextSpan.FromBounds(first.Span.End, Peek().Span.Start);
                    if (errors.Count == 0)
                        errors.Add(new SyntaxError(equals, $"Write {first.Text}: ...: an argument is named with a colon, not =.", "KS6012") { Fix = new SyntaxFix($"Change to {first.Text}:", ": ") });
                    argument.Name = first.Text;
                    argument.NameSpan = first.Span;
                }
                argument.Value = ParseExpr();
                // The span starts at the name for a named argument, at the value otherwise.
                argument.Span = TextSpan.FromBounds(argument.Name != null ? first.Span.Start : argument.Value.Span.Start, argument.Value.Span.End);
                list.Arguments.Add(argument);
                if (!Peek().Is(",")) break;
                TrailingComma(Advance(), ")");
            }
            var close = Peek();
            if (close.Is(")"))
            {
                Advance();
                // Closed is set only when the ')' is found.
                list.Closed = true;
                list.Span = TextSpan.FromBounds(open.Span.Start, close.Span.End);
                return;
            }
            var atEnd = close.Kind == TokenKind.EndOfInput;
            // At the end the error points at the '(' that was never closed; otherwise it names the
            // token found.
            Error(atEnd ? open.Span : close.Span, atEnd ? "This '(' is never closed." : $"Expected ',' or ')' in the arguments, found '{Raw(close)}'.", "KS2001");
            list.Span = TextSpan.FromBounds(open.Span.Start, Math.Max(lastEnd, open.Span.End));
        }

        // ------- tokens -------

        private string Raw(Token t) =>
            t.Span.End > lexer.Text.Length ? t.Text : lexer.Text.Substring(t.Span.Start, t.Span.Length);

        /// <summary>
        /// Fills the buffer from the lexer until the token k places past index exists; k is counted
        /// from index.
        /// </summary>
        private Token Peek(int k = 0)
        {
            while (buffer.Count <= index + k) buffer.Add(lexer.Next());
            return buffer[index + k];
        }

        /// <summary>A string block whose fence tag names a type, such as &lt;json&gt; or &lt;Order&gt;, is converted from JSON.</summary>
        private static ExprNode TypedBlock(Token t, LiteralNode literal)
        {
            // A tag not written as <...>, or shorter than three characters, keeps the literal,
            // noting the tag only when StringBlock.ValueType doesn't give "string".
            var tag = t.Tag;
            if (tag is null || tag.Length < 3 || tag[0] != '<' || tag[^1] != '>')
            {
                if (StringBlock.ValueType(tag) != "string") literal.FenceTag = tag;
                return literal;
            }
            // The name between the angle brackets is trimmed.
            var type = tag[1..^1].Trim();
            // <text> and <string> leave the literal a plain string.
            if (type is "text" or "string") return literal;
            var at = new TextSpan(t.Span.Start, 0);
            var arguments = new ArgumentList { Span = at, Closed = true };
            arguments.Arguments.Add(new ArgumentNode { Name = "from", NameSpan = at, Value = new IdentifierNode { Name = "json", Span = at }, Span = at });
            // <json> becomes literal->convert(from: json) and <Order> becomes
            // literal->convert(from: json, as: Order); the added nodes have zero width at the
            // token's start.
            if (type != "json")
                arguments.Arguments.Add(new ArgumentNode { Name = "as", NameSpan = at, Value = new IdentifierNode { Name = type, Span = at }, Span = at });
            return new MethodCallNode { Target = literal, Name = "convert", NameSpan = at, ArgumentList = arguments, Span = t.Span };
        }

        private Token Advance()
        {
            var t = Peek();
            // At the end of input the index stays put, so Advance can be called repeatedly there
            // and keeps returning the end token.
            if (t.Kind != TokenKind.EndOfInput)
            {
                index++;
                lastEnd = t.Span.End;
                bracketDepth += BracketDelta(t);
            }
            if (t.Error != null)
                Error(t.ErrorSpan, t.Error, t.Kind == TokenKind.Error && t.Text.StartsWith("~") ? "KS4006" : "KS2001");
            return t;
        }

        private Token Expect(string punctuation, string context)
        {
            var t = Peek();
            // A match is consumed and returned.
            if (t.Is(punctuation)) return Advance();
            var atEnd = t.Kind == TokenKind.EndOfInput;
            // At the end the error points just after the last token; otherwise it points at the
            // token found.
            Error(atEnd ? new TextSpan(lastEnd, 0) : t.Span, atEnd ? $"Expected '{punctuation}' {context}." : $"Expected '{punctuation}' {context}, found '{Raw(t)}'.", "KS2001");
            // A missing token is reported and replaced by a zero-width token at lastEnd; nothing
            // is consumed.
            return new Token(TokenKind.Punctuation, punctuation, new TextSpan(lastEnd, 0), null, null, null);
        }

        /// <summary>
        /// Moves the index past tokens directly, without Advance.
        /// </summary>
        private void SkipTo(string punctuation)
        {
            while (Peek().Kind != TokenKind.EndOfInput && !Peek().Is(punctuation)) index++;
        }

        private void TrailingComma(Token comma, string closing)
        {
            // Only a comma whose closing bracket follows on the same line is reported: [1, 2,] is
            // an error, while a comma before a ']' on the next line is allowed.
            if (Peek().Is(closing) && lexer.Text.IndexOf('\n', comma.Span.End, Peek().Span.Start - comma.Span.End) < 0)
                CommaError(TextSpan.FromBounds(comma.Span.Start, Peek().Span.Start), "Nothing follows this comma. Remove it: a trailing comma only goes after the last item of a list written one per line.");
        }

        // ------- errors -------

        private void CommaError(TextSpan span, string message)
        {
            // Only the first error is kept; RemovesText is set on the comma error.
            if (errors.Count == 0)
                errors.Add(new SyntaxError(span, message, "KS2001") { RemovesText = true });
        }

        /// <summary>Keeps the first error only; an operator from another language or a split operator gets its own wording.</summary>
        private void Error(TextSpan span, Wording message, string code = "KS2001")
        {
            // Once an error is recorded, later calls return at once, so none of the checks below
            // run again.
            if (errors.Count != 0) return;
            // The checks run in order: a split operator such as '= =', then an operator from
            // another language such as '^' in 2 ^ 10, then ++ or -- just before the span, then a
            // number with an unknown unit; only if all fail is the given message used.
            errors.Add(SplitOperator(span)
                ?? ForeignOperator(span)
                ?? Increment(span)
                ?? (UnknownUnit(span) is { } unit ? new SyntaxError(span, unit, "KS2001") : null)
                ?? new SyntaxError(span, message, code));
        }

        private SyntaxError? ForeignOperator(TextSpan span)
        {
            var text = lexer.Text;
            var at = span.Start;
            // Looks at the one source character where the span starts.
            if (at < 0 || at >= text.Length) return null;
            var c = text[at];
            switch (c)
            {
                case '^':
                    return new SyntaxError(new TextSpan(at, 1), "'^' isn't power in KScript. Use **, as in 2 ** 10 (1024). For the bits only one side has, use $a->bits(xor: $b).", "KS2001") { Fix = new SyntaxFix("Change to **", "**") };
                // A single '&', with no '&' on either side, suggests and.
                case '&' when CharAt(at + 1) != '&' && CharAt(at - 1) != '&':
                    return new SyntaxError(new TextSpan(at, 1), "'&' isn't an operator in KScript. Join two conditions with and, or keep the bits both numbers have with $a->bits(and: $b).", "KS2001") { Fix = new SyntaxFix("Change to and", Spaced("and")) };
                // A single '|' that is neither |>, || nor the second half of || suggests or.
                case '|' when CharAt(at + 1) is not ('>' or '|') && CharAt(at - 1) != '|':
                    return new SyntaxError(new TextSpan(at, 1), "'|' isn't an operator between two values. Join two conditions with or, or keep the bits either number has with $a->bits(or: $b).", "KS2001") { Fix = new SyntaxFix("Change to or", Spaced("or")) };
                case '+' or '-' when CharAt(at - 1) == c || CharAt(at + 1) == c:
                    {
                        // from is where the pair starts, whether the span began at its first or
                        // its second sign.
                        var from = CharAt(at - 1) == c ? at - 1 : at;
                        var target = IncrementTarget(text, from);
                        // Without a $variable before it and the end of a statement after it, no
                        // special wording is given.
                        if (target is null) break;
                        var assign = c == '+' ? "+=" : "-=";
                        // $count++ gives "KScript has no ++. Write $count += 1.".
                        return new SyntaxError(new TextSpan(from, 2), $"KScript has no {c}{c}. Write {target} {assign} 1.", "KS2001") { Fix = new SyntaxFix($"Change to {target} {assign} 1", " " + assign + " 1") };
                    }
                case '<' or '>' when CharAt(at - 1) == c || CharAt(at + 1) == c:
                    {
                        // A doubled '<' or '>' is pointed at in full and answered with the bits
                        // method.
                        var from = CharAt(at - 1) == c ? at - 1 : at;
                        var shift = c == '<' ? "2" : "-2";
                        var direction = c == '<' ? "left" : "right";
                        return new SyntaxError(new TextSpan(from, 2), $"'{c}{c}' isn't an operator in KScript. Move the bits {direction} with $a->bits(shift: {shift}).", "KS2001");
                    }
            }
            return null;

            // Gives '\0' outside the text, so checks at either end need no bounds test.
            char CharAt(int i) => i < 0 || i >= text.Length ? '\0' : text[i];

            // Adds a space on each side of the replacement unless whitespace is already there:
            // $a&$b becomes $a and $b.
            string Spaced(string word) =>
                ((CharAt(at - 1) is ' ' or '\t') ? string.Empty : " ") + word + ((CharAt(at + 1) is ' ' or '\t') ? string.Empty : " ");
        }

        /// <summary>The wording for a number with a unit that is no length of time, such as 5x; null when the span starts no such word.</summary>
        private string? UnknownUnit(TextSpan span)
        {
            var text = lexer.Text;
            var at = span.Start;
            // The span must start at a letter directly after a digit.
            if (at <= 0 || at >= text.Length || !char.IsLetter(text[at]) || !char.IsDigit(text[at - 1])) return null;
            var start = at;
            while (start > 0 && (char.IsDigit(text[start - 1]) || text[start - 1] == '.' || char.IsLetter(text[start - 1]))) start--;
            // The word must begin with a digit, so a name such as a5x is no number with a unit.
            if (!char.IsDigit(text[start])) return null;
            var end = at;
            while (end < text.Length && Lexer.IsIdentChar(text[end])) end++;
            // 5x gives "5x isn't a number or a length of time: …", followed by the unit words from
            // Lexicon.
            return text[start..end] + " isn't a number or a length of time: a length of time ends in its unit, one of " + string.Join(", ", Lexicon.DurationUnitWords) + " (30s, 1h30m, 5y10mo).";
        }

        /// <summary>An error for ++ or -- just before the span, as in $n++.</summary>
        private SyntaxError? Increment(TextSpan span)
        {
            var text = lexer.Text;
            // Looks left of the span, skipping spaces and tabs, for ++ or -- ending there, as when
            // an error lands on the token after $n++.
            var at = Math.Min(span.Start, text.Length) - 1;
            while (at >= 0 && text[at] is ' ' or '\t') at--;
            if (at >= 1 && (text[at] is '+' or '-') && text[at - 1] == text[at])
                return ForeignOperator(new TextSpan(at, 1));
            return null;
        }

        /// <summary>The $variable written right before ++ or -- at <paramref name="at"/>, when nothing but the end of the statement follows.</summary>
        private static string? IncrementTarget(string text, int at)
        {
            var start = at;
            while (start > 0 && Lexer.IsIdentChar(text[start - 1])) start--;
            // Those characters must be preceded by '$', so a plain name before ++ gives no target.
            if (start == at || start == 0 || text[start - 1] != '$') return null;
            var after = at + 2;
            while (after < text.Length && text[after] is ' ' or '\t') after++;
            // After the two signs there may only be spaces, tabs, then the end, a line break, ';'
            // or '}'.
            if (after < text.Length && text[after] is not ('\n' or '\r' or ';' or '}')) return null;
            // Returns the variable with its '$': $count for $count++.
            return text[(start - 1)..at];
        }

        /// <summary>An error for an operator written with a space inside it, such as '= =' or '- >'.</summary>
        private SyntaxError? SplitOperator(TextSpan span)
        {
            // Looks in the buffer for the punctuation token that starts at the span; both the pair
            // ending there and the pair starting there are tried.
            var found = buffer.FindIndex(t => t.Span.Start == span.Start && t.Kind == TokenKind.Punctuation);
            if (found < 0) return null;
            foreach (var i in new[] { found - 1, found })
            {
                if (i < 0) continue;
                while (buffer.Count <= i + 1 && buffer[^1].Kind != TokenKind.EndOfInput) buffer.Add(lexer.Next());
                if (i + 1 >= buffer.Count) continue;
                var first = buffer[i];
                var second = buffer[i + 1];
                if (first.Kind != TokenKind.Punctuation || second.Kind != TokenKind.Punctuation || second.Span.Start <= first.Span.End) continue;
                // Only spaces and tabs may lie between the two tokens.
                if (lexer.Text.Substring(first.Span.End, second.Span.Start - first.Span.End).Any(c => c != ' ' && c != '\t')) continue;
                // OperatorTable.Joined gives the operator the two tokens form together, such as
                // '==' for '= =', or null.
                var joined = OperatorTable.Joined(first.Text, second.Text);
                if (joined is null) continue;
                return new SyntaxError(TextSpan.FromBounds(first.Span.Start, second.Span.End), $"Write '{joined}' without the space inside it.", "KS2001") { Fix = new SyntaxFix("Remove the space", joined) };
            }
            return null;
        }
    }
}

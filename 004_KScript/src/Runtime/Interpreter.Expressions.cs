/*
 * Evaluates parsed script expressions and renders authored text that embeds them. Interpolate,
 * IsSingleValue and InterpolateValue get a parsed template from GetTemplate and walk its literal
 * and expression segments, sending each expression through Evaluate. EvaluateCore dispatches on
 * the node kind and recurses through Evaluate for sub-expressions, reading variables from the
 * Scope and the module and text from the EvalContext. Failures are built by Fail, which uses
 * PointAt on the context's origin text to record a source offset and the module. The message
 * helpers quote the expression back through SourceOf.
 */
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using KScript.Metadata;
using KScript.Runtime.Dependencies;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

/// <summary>
/// Interpreter engine (split across partial classes by concern).
/// </summary>
public sealed partial class Interpreter
{
    /// <summary>
    /// Renders an authored text to a string: resolves its expressions against the scope (every one,
    /// implicit or <c>${}</c>), evaluating each once, and passes each result through <paramref name="format" />.
    /// The caller's hook escapes; there is no knowledge here of what the text is being rendered into.
    /// </summary>
    public string Interpolate(
        DecodedText text,
        Scope scope,
        Module module,
        bool bareReferences,
        Func<string, string> escape,
        Func<object, string> format,
        TextLiterals literals = TextLiterals.None)
    {
        // A null text renders as an empty string, before any template is built.
        if (text == null)
        {
            return string.Empty;
        }

        Template template = GetTemplate(module, text, bareReferences, false, literals);
        // With no expressions the segments are joined directly, so neither hook runs and literal
        // text is never escaped or formatted.
        if (!template.Expressions.Any())
        {
            return string.Concat(template.Segments.Select(s => s.Text));
        }

        // One context serves every segment, so each expression sees the same module, and failure
        // offsets are taken against this text.
        EvalContext ctx = new(module, text);
        // Initial capacity is the source length plus 16 spare characters.
        StringBuilder sb = new(text.Value.Length + 16);
        foreach (TemplateSegment seg in template.Segments)
        {
            switch (seg.Kind)
            {
                case TemplateSegmentKind.Literal:
                    sb.Append(seg.Text);
                    break;
                // Sliced segments are formatted but never passed through the escape hook.
                case TemplateSegmentKind.Sliced:
                    sb.Append(format(Evaluate(seg.Node, scope, ctx)));
                    break;
                // Every other expression segment is formatted and then escaped. With a null escape
                // hook, the formatted text is appended unchanged.
                default:
                    string rendered = format(Evaluate(seg.Node, scope, ctx));
                    sb.Append(escape != null ? escape(rendered) : rendered);
                    break;
            }
        }

        return sb.ToString();
    }

    /// <summary>Whether a text is exactly one <c>{{expression}}</c> and nothing else.</summary>
    public bool IsSingleValue(DecodedText text, Module module, bool bareReferences)
    {
        // A null text is never a single value.
        if (text == null)
        {
            return false;
        }

        Template template = GetTemplate(module, text, bareReferences, false, TextLiterals.None);
        // This needs exactly one expression, with every literal segment empty or whitespace. So "
        // {{x}} " qualifies, but "a {{x}}" does not.
        return template.Expressions.Count() == 1 && template.Segments.All(s => s.Kind != TemplateSegmentKind.Literal || string.IsNullOrWhiteSpace(s.Text));
    }

    /// <summary>
    /// The value of a single-value text, with the type the expression has. A reference gives its
    /// value — never its text — and a computation gives its result, which is what asking for a value
    /// should do. A paragraph that mixes text with expressions is rendered.
    /// </summary>
    public object InterpolateValue(DecodedText text, Scope scope, Module module)
    {
        // A null text yields a null value here, whereas Interpolate gives an empty string.
        if (text == null)
        {
            return null;
        }

        Template template = GetTemplate(module, text, false);
        // A single interpolation is evaluated directly, so its value keeps its type (a number
        // stays a number). Any mix of text and expressions is rendered to a string with no
        // escaping.
        return template.IsSingleInterpolation
            ? Evaluate(template.Expressions.First().Node, scope, new EvalContext(module, text))
            : Interpolate(text, scope, module, false, null);
    }

    /// <summary>
    /// This builds the exception but does not throw it; callers throw. The offset is null when
    /// there is no node, and otherwise comes from PointAt on the origin text, mapped through
    /// ctx.ToSource.
    /// </summary>
    internal KScriptException Fail(ExprNode node, EvalContext ctx, Wording message, string type = "Error")
    {
        return new KScriptException(message, type)
        {
            Offset = node == null ? null : ctx.ToSource(PointAt(node, null, ctx.Origin?.Value)),
            OffsetModule = ctx.Module
        };
    }

    /// <summary>
    /// Where in the source a failure is placed. An argument knows where each was written — by name
    /// they do not follow the call, so reusing its index would point at whatever was written first.
    /// A name error points at the name; anything without a recorded place points at the expression.
    /// </summary>
    internal static int PointAt(ExprNode node, KScriptException error, string text)
    {
        // Only these three call kinds have argument lists to point into. Any other node skips
        // straight to the final switch.
        IReadOnlyList<ArgumentNode> arguments = node switch
        {
            CommandCallNode c => c.Arguments,
            MethodCallNode m => m.Arguments,
            CallNode f => f.Arguments,
            _ => null
        };

        // The argument branch applies only when the error names an argument place and Written
        // finds that argument among those written.
        if (arguments != null && error?.Argument is { } place &&
            Written(arguments, place) is { } written)
        {
            // Errors placed on the name, and arguments with no value node, point at the start of
            // the argument as written.
            if (place.AtName || written.Value == null)
            {
                return written.Span.Start;
            }

            // A value written as .name is placed on the name, past the dot.
            int start = written.Value.Span.Start;
            // For example, with text ".total" and start 0: text[0] is '.' and 't' is an identifier
            // character, so the result is 1. The length check stops a trailing dot from being read
            // past the end.
            return text != null && start + 1 < text.Length && text[start] == '.' && Lexer.IsIdentChar(text[start + 1])
                ? start + 1
                : start;
        }

        // Name positions are preferred. A zero-length name span or an empty variable name falls
        // back to the start of the node.
        return node switch
        {
            MethodCallNode m when m.NameSpan.Length > 0 => m.NameSpan.Start,
            MemberNode m when m.NameSpan.Length > 0 => m.NameSpan.Start,
            VariableNode v when !string.IsNullOrEmpty(v.Name) => v.NameSpan.Start,
            _ => node.Span.Start
        };
    }

    /// <summary>The argument a <see cref="ArgumentPlace" /> refers to, in how it was written.</summary>
    private static ArgumentNode Written(IReadOnlyList<ArgumentNode> arguments, ArgumentPlace place)
    {
        // A named place is looked up first, and the first argument with that name wins.
        if (place.Name != null && arguments.FirstOrDefault(a => a.Name == place.Name) is { } named)
        {
            return named;
        }

        // Positions count only unnamed arguments. In (a, b: 1, c), position 1 is c.
        List<ArgumentNode> positional = arguments.Where(a => a.Name == null).ToList();

        // A negative or out-of-range position gives null, and PointAt then falls back to the
        // node's own placement.
        return place.Position >= 0 && place.Position < positional.Count ? positional[place.Position] : null;
    }

    private KScriptException DivisionByZero(ExprNode node, EvalContext ctx, string where)
    {
        // For a binary node the failure points at its right operand, the divisor. Any other node
        // is used as is, and a null right operand falls back to the node.
        ExprNode divisor = node is BinaryNode b ? b.Right : node;
        // The where suffix goes before the full stop, for example "Division by zero in 'a / b'."
        // when it comes from Where.
        return Fail(divisor ?? node, ctx, $"Division by zero{where}.", "Math");
    }

    /// <summary>The source text an expression was read from, without the surrounding whitespace.</summary>
    internal static string SourceOf(ExprNode node, EvalContext ctx)
    {
        string source = ctx.Origin?.Value;
        // Returns null when there is no origin text or the node's span runs past its end.
        if (source == null || node.Span.End > source.Length)
        {
            return null;
        }

        return source.Substring(node.Span.Start, node.Span.Length).Trim();
    }

    /// <summary>
    /// The money-literal and compound-literal checks run before the switch, so they take precedence
    /// over the ordinary handling of these nodes.
    /// </summary>
    private object EvaluateCore(ExprNode node, Scope scope, EvalContext ctx)
    {
        // A money literal is read only when its kind word can stand as a literal in this scope;
        // otherwise the node is evaluated normally.
        if (MoneyLiterals.TryRead(node, out string kind, out string amount) && CanBeLiteral(kind, scope, ctx.Module))
        {
            return MoneyLiterals.Read(amount);
        }

        // The cheap node-type and MayBeCompound tests gate CompoundLiteral. A non-null result is a
        // function, called to produce the value.
        if ((node is BinaryNode || node is MemberNode) && MayBeCompound(node) && CompoundLiteral(node, scope, ctx) is { } phrase)
        {
            return phrase();
        }

        switch (node)
        {
            case LiteralNode l when l.FenceTag != null:
                // A fenced literal whose tag's value type is csv becomes a CsvBlock; any other tag
                // is wrapped in a FencedFile with its tag.
                return StringBlock.ValueType(l.FenceTag) == "csv" ? CsvBlock(l.Value) : new FencedFile(l.FenceTag, l.Value);
            case LiteralNode l:
                object number;
                // Number values are memoised on the node: the first evaluation parses and stores
                // the result, and later ones reuse it. Whole numbers go through TryParseBig, and
                // anything else is parsed as an invariant-culture double, so "1.5" becomes 1.5.
                // Boolean is true only for the exact text "true". Unlisted kinds yield null.
                return l.Kind switch
                {
                    LiteralKind.Number => l.Memo ?? (l.Memo = WholeNumbers.TryParseBig(l.Value, out number) ? number : double.Parse(l.Value, NumberStyles.Float, CultureInfo.InvariantCulture)),
                    LiteralKind.Text => l.Template == null ? l.Value : FillIn(l.Template, scope, ctx),
                    LiteralKind.Boolean => l.Value == "true",
                    LiteralKind.Hours or LiteralKind.Minutes or LiteralKind.Days or LiteralKind.Weeks or LiteralKind.Months or LiteralKind.Percent
                        or LiteralKind.Bytes or LiteralKind.Regex or LiteralKind.Email or LiteralKind.Uuid or LiteralKind.Url
                        or LiteralKind.Duration or LiteralKind.SlashPath or LiteralKind.FilePath => TypedLiteral(l, scope, ctx),
                    _ => null
                };
            case VariableNode v:
                // A binding in the scope wins over a module variable of the same name.
                if (scope.TryGet(v.Name, out object vv))
                {
                    // In a code module, a declared type bound under its own name and reached
                    // through a reference longer than one character is rejected as a syntax error
                    // rather than returned.
                    if (vv is IDeclaredType named && named.Name == v.Name && v.Span.Length > 1 && ctx.Module?.IsCode == true)
                    {
                        throw Fail(node, ctx, OldSpellings.TypeIsBare(v.Name), "Syntax");
                    }

                    return vv;
                }

                if (ctx.Module != null && ctx.Module.Variables.TryGetValue(v.Name, out VariableDefinition definition))
                {
                    // A module-level variable definition computes its value on demand through
                    // Value.
                    return definition.Value(this, ctx.Module);
                }

                // The name error includes a spelling suggestion drawn from the names in scope.
                throw Fail(node, ctx, UndefinedMessage(v.Name, scope), "Name");
            // Bare identifiers are tried in a fixed order: import aliases, declared types in
            // scope, error types, inferred literals, then the words any and same. A scope value
            // that is not a declared type is skipped, so a bare word never reads an ordinary
            // variable.
            case IdentifierNode i:
                if (ctx.Module != null && ctx.Module.Aliases.TryGetValue(i.Name, out ImportNamespace alias))
                {
                    return alias;
                }

                if (scope.TryGet(i.Name, out object declared) && declared is IDeclaredType)
                {
                    // The dependency trace records a type reached through scope or the error
                    // types, but not an alias or a literal.
                    DependencyTrace.Reached(declared);
                    return declared;
                }

                if (ErrorTypes.FindExact(i.Name, scope) is { } fixedType)
                {
                    DependencyTrace.Reached(fixedType);
                    return fixedType;
                }

                if (InferredLiteral(i.Name, scope, ctx.Module) is { } literal)
                {
                    return literal.Convert(this);
                }

                if (i.Name == "any")
                {
                    return AnySymbol.Instance;
                }

                if (i.Name == "same")
                {
                    return SameSymbol.Plain;
                }

                throw Fail(node, ctx, (Wording)$"Unknown name '{i.Name}'. Variables start with $ ($" + i.Name + ") and commands with @ (@" + i.Name + "(...)).", "Name");
            case ListNode l:
                // Items are evaluated eagerly, in order, into a new list.
                return l.Items.Select(i => Evaluate(i, scope, ctx)).ToList();
            case MapNode m:
                // Values are evaluated in entry order, and a later duplicate key overwrites an
                // earlier one.
                Dictionary<string, object> mo = new();
                foreach (MapEntryNode e in m.Entries)
                {
                    mo[e.Key] = Evaluate(e.Value, scope, ctx);
                }

                return mo;
            case MemberNode m:
                object target = Evaluate(m.Target, scope, ctx);
                // For a null target, ?. makes the whole access null; otherwise a Null error quotes
                // the target's source and suggests ?.
                if (target == null)
                {
                    if (m.NullSafe)
                    {
                        return null;
                    }

                    throw Fail(m, ctx, NullFieldMessage(m.Name, SourceOf(m.Target, ctx)), "Null");
                }

                // The privacy guard runs before the neighbour check, the enum check and the member
                // lookup.
                GuardPrivate(target, m.Name, false, scope, m, ctx);
                if (target is RefinedValue shown && Neighbours.IsName(m.Name))
                {
                    GuardNeighbour(shown, m, scope, ctx);
                }

                // An unknown member name on an enum raises a Name error listing its keys. An empty
                // name is passed on to GetMember.
                if (target is EnumType en && !en.ContainsKey(m.Name) && m.Name.Length > 0)
                {
                    throw Fail(m, ctx, (Wording)EnumType.NoMember(en.Name, m.Name, [.. en.Keys]), "Name");
                }

                return GetMember(target, m.Name, m, ctx);
            case IndexNode l:
                // The target is evaluated before the index, and only string keys go through the
                // privacy guard.
                object collection = Evaluate(l.Target, scope, ctx);
                object key = Evaluate(l.Index, scope, ctx);
                if (key is string keyed)
                {
                    GuardPrivate(collection, keyed, false, scope, l, ctx);
                }

                return GetIndex(collection, key, l, ctx);
            case MethodCallNode m:
                // The receiver is evaluated before its arguments.
                object receiver = Evaluate(m.Target, scope, ctx);
                (List<object> methodArgs, Dictionary<string, object> methodNamed) = EvaluateArguments(m.Arguments, scope, ctx, m.Name);
                return InvokeMethod(receiver, m.Name, methodArgs, methodNamed, scope, ctx, m);
            case CommandCallNode c:
                // Without parentheses, @name yields the callable itself. A command definition is
                // wrapped in a NativeFunction so it can be passed around and invoked later.
                if (c.ArgumentList == null)
                {
                    object whole = ResolveCallable(c.Name, scope, ctx, c);
                    return whole is not CommandDefinition referred
                        ? whole
                        : new NativeFunction(referred.Name, call => InvokeCommand(referred, call));
                }

                (List<object> cArgs, Dictionary<string, object> cNamed) = EvaluateArguments(c.Arguments, scope, ctx, c.Name);
                // Arguments are evaluated before the callee is resolved.
                object resolved = ResolveCallable(c.Name, scope, ctx, c);
                // The plain fast path needs no named arguments, a UserFunction that takes the
                // arguments plainly, and no debugger. Everything else goes through CallResolved
                // with a call site.
                if ((cNamed == null || cNamed.Count == 0) && resolved is UserFunction repeated && Options.Debugger == null && repeated.TakesPlain(cArgs))
                {
                    return CallPlain(repeated, [.. cArgs]);
                }

                return CallResolved(resolved, c.Name, cArgs, cNamed, scope, ctx, c, new CallSite(c, c.Arguments, ctx));
            case CallNode f:
                return EvaluateCall(f, NotPiped, scope, ctx);
            case PipeNode p:
                return EvaluatePipe(p, scope, ctx);
            case CastNode cast:
                // One CastSite is kept per cast node, created on first evaluation and reused
                // afterwards.
                CastSite site = castSites.GetValue(cast, castNode => new CastSite(castNode));
                // The site's target type is preferred; otherwise the type name is parsed, and a
                // name that will not parse raises a Type error.
                TypeRef simple = site.Target ?? TypeRef.Parse(cast.TypeName) ?? throw Fail(cast, ctx, $"'{cast.TypeName}' isn't a valid cast type.", "Type");
                object value;

                // A bare word that can stand as a literal is its own text where the target type takes raw text.
                if (cast.Value is IdentifierNode word && CanBeLiteral(word.Name, scope, ctx.Module) &&
                    Shapes.RawTextKind(simple, scope, ctx.Module) != null)
                {
                    value = word.Name;
                }
                else
                {
                    value = Evaluate(cast.Value, scope, ctx);
                }

                // The text cache is used only for type names that are not declarable.
                if (!Values.IsDeclarable(simple.Name))
                {
                    object shape = Shapes.Resolve(simple, scope, ctx.Module);

                    // Short text cast to a refined type with a static string root goes through the site's cache.
                    if (simple.IsSimple && simple.Args == null && shape is RefinedType cached && cached.StaticStringRoot != null &&
                        value is string text && text.Length <= MaxCachedTextLength)
                    {
                        // Reaching here needs a simple type without arguments that resolves to a
                        // refined type with a static string root, and text no longer than
                        // MaxCachedTextLength.
                        return ConvertRepeatedText(site, cached, text);
                    }
                }

                if (simple.Args != null)
                {
                    // Types with arguments are refined against the scope before conversion; the
                    // result of Refined is not used here.
                    simple.Refined(scope, ctx.Module);
                }
                return Shapes.Convert(this, value, simple, "The value", scope, ctx.Module, true);
            case UnaryNode unary:
                // The operand is unwrapped before any operator is applied.
                object operand = Values.Unwrap(Evaluate(unary.Operand, scope, ctx));
                switch (unary.Operator)
                {
                    case "not":
                        return !Values.Truthy(operand);
                    // For '-', native negation is tried first, then BigInteger negation settled
                    // through WholeNumbers, then numeric conversion. Any operator other than not
                    // and '-' is treated as unary plus, which converts to a number.
                    case "-" when NativeTypeRegistry.TryNegate(operand, out object negated):
                        return negated;
                    case "-" when operand is BigInteger big:
                        return WholeNumbers.Settle(-big);
                    case "-":
                        return -Values.ToNumber(operand, "'-'" + Where(unary, ctx));
                    default:
                        return Values.ToNumber(operand, "'+'" + Where(unary, ctx));
                }
            case BinaryNode bin:
                return EvaluateBinary(bin, scope, ctx);
            case ChainNode chain:
                // Each operand of a chain such as a < b < c is evaluated at most once, and
                // evaluation stops at the first false link. For 1 < 3 < 2, the first link is true,
                // ahead becomes 3, and 3 < 2 gives false.
                object ahead = Evaluate(chain.Operands[0], scope, ctx);
                for (int i = 0; i < chain.Links.Count; i++)
                {
                    object next = Evaluate(chain.Operands[i + 1], scope, ctx);
                    if (!Values.Truthy(Binary(chain.Links[i].Operator, ahead, next, chain.Links[i], ctx)))
                    {
                        return false;
                    }

                    ahead = next;
                }

                return true;
            case ConditionalNode c:
                // Only the chosen branch is evaluated.
                return Values.Truthy(Evaluate(c.Condition, scope, ctx)) ? Evaluate(c.WhenTrue, scope, ctx) : Evaluate(c.WhenFalse, scope, ctx);
            case CatchExpressionNode c:
                try
                {
                    // Failures are converted by Wrap into a script error and caught only when it
                    // matches the optional error type. Anything else propagates unchanged.
                    return Evaluate(c.Protected, scope, ctx);
                }
                // A host's failure (a missing file...) is matched as the script error it stands for.
                catch (Exception thrown) when (Wrap(thrown) is { } error && (c.ErrorType == null || ErrorTypes.Matches(error, c.ErrorType)))
                {
                    // The fallback runs in a child scope where the binding holds the error's
                    // value, with the error marked as handled for the duration.
                    Scope handler = scope.Child();
                    handler.Declare(c.Binding, error.ToValue());
                    object fallback;
                    using (ErrorTypes.Handle(error))
                    {
                        fallback = Evaluate(c.Fallback, handler, ctx);
                    }

                    // A fallback that unwraps to null rethrows. If Wrap produced a different
                    // object, that converted error is thrown; otherwise the original is rethrown
                    // with its stack.
                    if (Values.Unwrap(fallback) == null)
                    {
                        if (thrown != error) throw error;
                        throw;
                    }

                    return fallback;
                }
            case LambdaNode l when l.DotName != null:
                return DotMembers.Resolve(this, l, scope, ctx);
            case LambdaNode l:
                // The lambda captures the current scope and context along with its source text.
                return new Lambda(l, scope, ctx, SourceOf(l, ctx));
            case RangeNode r:
                return EvaluateRange(r, scope, ctx);
            case TryEachNode t:
                return EvaluateTryEach(t, scope, ctx);
            case MatchNode m:
                object subject = Evaluate(m.Subject, scope, ctx);
                // All arms share one child scope in which it holds the subject.
                Scope arms = scope.Child();
                arms.Declare("it", subject);
                foreach (MatchArmNode a in m.Arms)
                {
                    // An arm with no patterns matches any subject; with patterns, one match is
                    // enough. The guard is then checked, and the first arm that passes gives the
                    // result. If none does, the result is null.
                    if (a.Patterns.Count > 0 && !a.Patterns.Any(p => Matches(subject, p, arms, ctx)))
                    {
                        continue;
                    }

                    if (a.Guard != null && !Values.Truthy(Evaluate(a.Guard, arms, ctx)))
                    {
                        continue;
                    }

                    return Evaluate(a.Result, arms, ctx);
                }

                return null;
            case FunctionBlockNode f:
                // The block's start is mapped to a source position. When that fails, or there is
                // no document, RunStatements receives a null block.
                return Lambda.RunStatements(this, ctx.ToSource(f.Span.Start) is int start ? ctx.Module?.Document?.FunctionBlockAt(start) : null, scope, ctx.Module);
            case ThrowNode t:
                throw Thrown(t, scope, ctx);
            case AssignmentNode a:
                // An assignment inside an expression is always a syntax error.
                throw Fail(a, ctx, "Assignment isn't allowed here. Use == (or ===) to compare; assign with <let>, <set> or <do>.", "Syntax");
            case ErrorNode:
                throw Fail(node, ctx, (Wording)"This expression has a syntax error.", "Syntax");
            default:
                throw Fail(node, ctx, $"Can't evaluate {node.GetType().Name}.");
        }
    }

    private KScriptException Thrown(ThrowNode node, Scope scope, EvalContext ctx)
    {
        // A thrown value goes through ThrownValue. Otherwise the optional message is evaluated to
        // text and NewError builds the typed error. Both get callbacks that place failures at the
        // throw node and stamp it.
        if (node.Value != null)
        {
            return CorePackage.ThrownValue(this, Evaluate(node.Value, scope, ctx), (message, type) => Fail(node, ctx, message, type), error => error.Stamp(node, ctx));
        }

        string message = node.Message == null ? null : Values.ToStr(Evaluate(node.Message, scope, ctx));
        return CorePackage.NewError(this, scope, node.ErrorType, message, null, (text, type, _) => Fail(node, ctx, text, type), error => error.Stamp(node, ctx));
    }

    internal static string NullFieldMessage(string field, string target) =>
        string.IsNullOrEmpty(target) ? "Can't read ." + field + " of null." : $"Can't read .{field} of null in '{target}'. Use ?. if it may be missing: {target}?.{field}";

    internal static string Where(ExprNode node, EvalContext ctx)
    {
        string source = SourceOf(node, ctx);

        // Without source text the suffix is empty, so messages read naturally either way.
        return string.IsNullOrEmpty(source) ? string.Empty : " in '" + source + "'";
    }

    private static Wording UndefinedMessage(string name, Scope scope)
    {
        // When no name in scope is close enough, the hint suggests declaring the variable with
        // <let> instead.
        string suggestion = Spelling.Closest(name, scope.Names());
        Wording undefined = Wording.Of($"${name} is not defined.");
        Wording hint;
        if (suggestion == null)
        {
            hint = Wording.Of($" Declare it with <let name=\"{name}\" value=\"...\" />.");
        }
        else
        {
            hint = $" Did you mean ${suggestion}?";
        }

        return undefined + hint;
    }

    private bool Matches(object subject, ExprNode pattern, Scope scope, EvalContext ctx)
    {
        object expected = Evaluate(pattern, scope, ctx);
        // List and range patterns match by membership under loose equality, so [1, 2, 3] matches
        // 2. Any other pattern is compared loosely with the whole subject.
        if (pattern is ListNode or RangeNode && expected is List<object> values)
        {
            return values.Any(o => Values.LooseEquals(o, subject));
        }

        return Values.LooseEquals(expected, subject);
    }

    private string FillIn(Template template, Scope scope, EvalContext ctx)
    {
        // Each value is converted with Values.ToStr, with no escape or format hook, unlike
        // Interpolate.
        StringBuilder sb = new();
        foreach (TemplateSegment seg in template.Segments)
        {
            if (seg.Kind == TemplateSegmentKind.Literal)
            {
                sb.Append(seg.Text);
                continue;
            }

            object value = Evaluate(seg.Node, scope, ctx);
            sb.Append(Values.ToStr(value));
        }

        return sb.ToString();
    }

    /// <summary>
    /// The author's own text when a text literal is passed to a call that keeps its text as written;
    /// otherwise <c>null</c>, and the value is used.
    /// </summary>
    internal static string TextAsWritten(ExprNode node, string callName) =>
        callName != null && TemplateParser.KeepsText(callName) && node is LiteralNode l && l.Kind == LiteralKind.Text
            ? l.Value
            : null;
}

using KScript.Syntax.Text;

namespace KScript.Syntax;

/// <summary>
/// Shared vocabulary for <see cref="LiteralKind"/>: language names (type
/// ascriptions, casts, diagnostics) for kinds that are more than their enum name.
/// Literal parsing/validation policy stays the runtime lexer's concern;
/// this is presentation vocabulary only.
/// </summary>
public static class LiteralKinds
{
    /// <summary>The KScript language name of a literal kind (<c>number</c>, <c>file_path</c>, …).</summary>
    public static string TypeName(LiteralKind kind) => kind switch
    {
        LiteralKind.Number => "number",
        LiteralKind.String => "string",
        LiteralKind.Bool => "bool",
        LiteralKind.Regex => "regex",
        LiteralKind.Email => "email",
        LiteralKind.Uuid => "uuid",
        LiteralKind.Url => "url",
        LiteralKind.SlashPath => "slash_path",
        LiteralKind.FilePath => "file_path",
        LiteralKind.Duration => "duration",
        _ => "null",
    };
}

/// <summary>A literal value: number, string, bool, regex (<c>/…/</c>), or a fenced literal.</summary>
public sealed class LiteralNode : ExprNode
{
    public LiteralKind Kind { get; internal set; }
    public string? FenceTag { get; internal set; }
    public string? Value { get; internal set; }

    /// <summary>Segments of an interpolated string (<c>{expr…}</c>), in order; <c>null</c> when the string contains no interpolation.</summary>
    public Template? Template { get; internal set; }

    /// <summary>
    /// Only interpolation segments that carry a parsed node are exposed; the Where drops null
    /// nodes, and the null-forgiving operator only quiets the compiler. A string without a Template
    /// has no children.
    /// </summary>
    public override IEnumerable<ExprNode> Children =>
        Template is null
            ? []
            : Template.Expressions.Select(s => s.Node).Where(n => n is not null)!;
}

/// <summary>A variable reference, without its leading <c>$</c>. Nullable path hops (<c>$o?.x</c>) are a <see cref="MemberNode"/> with <c>NullSafe</c> set.</summary>
public sealed class VariableNode : ExprNode
{
    /// <summary>
    /// Name excludes the leading $, so NameSpan is the last Name.Length characters of Span: a Span
    /// of [10,16) over "$total" with Name "total" gives [11,16). The start is clamped to
    /// Span.Start, so a Name longer than the span still yields a span inside it.
    /// </summary>
    public string Name { get; internal set; } = null!;

    /// <summary>Span of just the variable's name. Always within <see cref="ExprNode.Span"/>.</summary>
    public TextSpan NameSpan =>
        TextSpan.FromBounds(
            System.Math.Max(Span.Start, Span.End - Name.Length),
            Span.End);
}

/// <summary>A qualified member segment or bare path element: <c>name</c> or <c>a::b</c>.</summary>
public sealed class IdentifierNode : ExprNode
{
    public string Name { get; internal set; } = null!;
}

/// <summary>One argument slot of a command or method call: an optional <c>name:</c> label, a value, and an optional <c>:flag</c> marker.</summary>
public sealed class ArgumentNode : ExprNode
{
    /// <summary>
    /// Null for a positional argument, in which case NameSpan is empty.
    /// </summary>
    public string? Name { get; internal set; }

    /// <summary>Span of the <c>name</c> portion before the separator. <see cref="TextSpan.IsEmpty"/> when unnamed.</summary>
    public TextSpan NameSpan { get; internal set; }

    public ExprNode Value { get; internal set; } = null!;
    public bool Flag { get; internal set; }

    /// <summary>
    /// Only the value is a child. The label is a string, not a node, so traversal never visits it.
    /// </summary>
    public override IEnumerable<ExprNode> Children => [Value];
}

/// <summary>The argument list of a command or method call: the comma/newline/space-separated arguments and whether the bracket was closed.</summary>
public sealed class ArgumentList
{
    public List<ArgumentNode> Arguments { get; } = [];

    public TextSpan Span { get; internal set; }
    /// <summary>
    /// False when no closing bracket was found. Consumers should not assume the argument list is
    /// complete.
    /// </summary>
    public bool Closed { get; internal set; }
}

/// <summary>A bare command call, optionally followed by an argument list.</summary>
public sealed class CommandCallNode : ExprNode
{
    public string Name { get; internal set; } = null!;

    /// <summary>Span of the command name. Always within <see cref="ExprNode.Span"/>.</summary>
    public TextSpan NameSpan { get; internal set; }

    /// <summary>
    /// Null when the command is written bare. Both a bare command and an empty list give no
    /// Arguments, but only a list has a Span and a Closed flag.
    /// </summary>
    public ArgumentList? ArgumentList { get; internal set; }

    /// <summary>
    /// Empty rather than null when there is no list, so callers and traversal can iterate without a
    /// check.
    /// </summary>
    public IReadOnlyList<ArgumentNode> Arguments =>
        ArgumentList?.Arguments ?? [];

    /// <summary>
    /// Children are the argument slots, not their values; each ArgumentNode then yields its own
    /// Value.
    /// </summary>
    public override IEnumerable<ExprNode> Children => Arguments;
}

/// <summary>A method call: <c>target::name(args)</c>, <c>target than Name(args)</c>, <c>target/js Name(args)</c>, or their null-safe <c>?::</c>/<c>?than</c>/<c>?/js</c> forms.</summary>
public sealed class MethodCallNode : ExprNode
{
    public ExprNode Target { get; internal set; } = null!;
    public string Name { get; internal set; } = null!;

    /// <summary>Span of the method name. Always within <see cref="ExprNode.Span"/>.</summary>
    public TextSpan NameSpan { get; internal set; }

    /// <summary>
    /// Nullable as on CommandCallNode, so Arguments falls back to empty.
    /// </summary>
    public ArgumentList? ArgumentList { get; internal set; }

    public IReadOnlyList<ArgumentNode> Arguments =>
        ArgumentList?.Arguments ?? [];

    /// <summary>
    /// Target first, then the arguments, following source order.
    /// </summary>
    public override IEnumerable<ExprNode> Children => [Target, .. Arguments];
}

/// <summary>
/// A general call of a callee expression — anything parenthesized: <c>f(x)</c>,
/// <c>$obj.m(x)</c>, <c>$arr[0](x)</c>, <c>("a,b")($lambda)</c>. A bareword
/// followed by a parenthesized list is not a call — it's a command call.
/// </summary>
public sealed class CallNode : ExprNode
{
    public ExprNode Callee { get; internal set; } = null!;
    /// <summary>
    /// Unlike MethodCallNode and CommandCallNode, a call always has its parenthesized list, so
    /// Arguments reads it without a null check.
    /// </summary>
    public ArgumentList ArgumentList { get; internal set; } = null!;

    public IReadOnlyList<ArgumentNode> Arguments => ArgumentList.Arguments;

    /// <summary>
    /// The callee precedes its arguments.
    /// </summary>
    public override IEnumerable<ExprNode> Children => [Callee, .. Arguments];
}

/// <summary>
/// Property read: <c>$o.prop</c>, or null-safe <c>$o?.prop</c> (<c>NullSafe</c> —
/// a null target yields <c>null</c> instead of a type error, short-circuiting the
/// rest of the path). Assignment lives on <see cref="AssignmentNode"/>.
/// </summary>
public sealed class MemberNode : ExprNode
{
    public ExprNode Target { get; internal set; } = null!;
    public string Name { get; internal set; } = null!;

    /// <summary>Span of the member name after <c>.</c> or <c>?.</c>. Always within <see cref="ExprNode.Span"/>.</summary>
    public TextSpan NameSpan { get; internal set; }
    /// <summary>Written as <c>?.</c> — null target short-circuits rather than erroring.</summary>
    public bool NullSafe { get; internal set; }

    /// <summary>
    /// Only the target is a child; the member name is a string.
    /// </summary>
    public override IEnumerable<ExprNode> Children => [Target];

    /// <summary>
    /// The dotted name this node spells, e.g. <c>en.hello</c>: the target must itself
    /// read as a dotted path — an identifier other than <c>_</c>, or a further such
    /// member. <c>null</c> for a null-safe hop or a non-path target.
    /// </summary>
    public string? DottedName
    {
        get
        {
            // A ?. hop anywhere in the chain makes the whole DottedName null, because an inner
            // null propagates through head.
            if (NullSafe) return null;
            // An identifier _ never starts a path, so _.x gives null. Any other target, such as
            // the variable in $o.x, gives null as well.
            var head = Target is IdentifierNode id && id.Name != "_"
                ? id.Name
                : (Target as MemberNode)?.DottedName;
            // For a.b.c, the inner member yields "a.b" and this hop appends ".c", giving "a.b.c".
            return head is null ? null : head + "." + Name;
        }
    }
}

/// <summary>Index access: <c>target[index]</c>.</summary>
public sealed class IndexNode : ExprNode
{
    public ExprNode Target { get; internal set; } = null!;
    public ExprNode Index { get; internal set; } = null!;

    /// <summary>
    /// Target before index, as in source.
    /// </summary>
    public override IEnumerable<ExprNode> Children => [Target, Index];
}

/// <summary>
/// An explicit value cast: <c>X as type</c> (checked), <c>X as? type</c> (null on
/// an invalid target), or <c>X as! type</c> (unchecked). The target type is the
/// name written right after the operator (<see cref="TypeName"/>).
/// </summary>
public sealed class CastNode : ExprNode
{
    public ExprNode Value { get; internal set; } = null!;
    /// <summary>
    /// The name as written after the operator. Nothing here checks that it names a known type.
    /// </summary>
    public string TypeName { get; internal set; } = null!;
    public TextSpan TypeSpan { get; internal set; }
    /// <summary>The <c>as</c> / <c>as?</c> / <c>as!</c> operator token. Always within <see cref="ExprNode.Span"/>.</summary>
    public TextSpan OperatorSpan { get; internal set; }

    /// <summary>
    /// Only the value is a child; the type name and the operator are spans, not nodes.
    /// </summary>
    public override IEnumerable<ExprNode> Children => [Value];
}

/// <summary>A prefix operator: logical <c>not</c> or unary <c>-</c>.</summary>
public sealed class UnaryNode : ExprNode
{
    /// <summary>One of <c>not</c> or <c>-</c>.</summary>
    public string Operator { get; internal set; } = null!;
    public ExprNode Operand { get; internal set; } = null!;

    public override IEnumerable<ExprNode> Children => [Operand];
}

/// <summary>
/// A left-associative operator chain <c>a op b op c</c>, flattened at parse time.
/// <see cref="Links"/>[i] is the operator joining Operands[i] and Operands[i+1].
/// </summary>
public sealed class ChainNode : ExprNode
{
    /// <summary>
    /// A well-formed chain keeps Links.Count == Operands.Count - 1. For a + b - c, Operands holds
    /// a, b and c, and Links holds the two operators.
    /// </summary>
    public List<ExprNode> Operands { get; } = [];
    public List<BinaryNode> Links { get; } = [];
    /// <summary>
    /// Only operands are traversed. The BinaryNode links are not, so anything reachable only
    /// through a link's Left or Right is never visited by DescendantsAndSelf.
    /// </summary>
    public override IEnumerable<ExprNode> Children => Operands;
}

/// <summary>A binary operator at one precedence level, e.g. <c>+</c>, <c>==</c>, <c>and</c>. Left-associative binary operators chain through <c>Left</c>.</summary>
public sealed class BinaryNode : ExprNode
{
    /// <summary>Canonical operator key the binder routes by — e.g. <c>add</c>,
    /// <c>equal</c>, <c>circuitAnd</c>.</summary>
    public string Operator { get; internal set; } = null!;

    /// <summary>The source spelling that selected the canonical operator (e.g. <c>≠</c> for
    /// <c>notEqual</c>) — presentation only; routing uses <see cref="Operator"/>.</summary>
    public string OperatorText { get; internal set; } = null!;

    /// <summary>The canonical operator word. Always within <see cref="ExprNode.Span"/>.</summary>
    public TextSpan OperatorSpan { get; internal set; }
    /// <summary>
    /// Through left association, a - b - c has Left = (a - b) and Right = c.
    /// </summary>
    public ExprNode Left { get; internal set; } = null!;
    public ExprNode Right { get; internal set; } = null!;

    public override IEnumerable<ExprNode> Children => [Left, Right];
}

/// <summary>
/// The catch operator <c>X catch err Y</c>: <c>X</c> when it yields a value, else
/// <c>Y</c> (null when both miss). <c>ErrorType</c>, when present, filters which
/// failures trigger the fallback. Distinct from <see cref="BinaryNode"/> because
/// <c>Y</c> must not evaluate unless <c>X</c> fails.
/// </summary>
public sealed class CatchExpressionNode : ExprNode
{
    /// <summary>The <c>catch</c> keyword word. Always within <see cref="ExprNode.Span"/>.</summary>
    public TextSpan BindingSpan { get; internal set; }

    public ExprNode Protected { get; internal set; } = null!;
    public ExprNode? Fallback { get; internal set; }
    /// <summary>
    /// Null means no filter: any failure of Protected triggers the fallback.
    /// </summary>
    public string? ErrorType { get; internal set; }
    /// <summary>
    /// Defaults to "err" when no binding name is written.
    /// </summary>
    public string Binding { get; internal set; } = "err";

    /// <summary>Span of the <c>ErrorType</c> identifier, when written; <see cref="TextSpan.IsEmpty"/> otherwise.</summary>
    public TextSpan ErrorTypeSpan { get; internal set; }

    /// <summary>
    /// Fallback may be yielded as null. DescendantsAndSelf skips it, but direct readers of Children
    /// must check.
    /// </summary>
    public override IEnumerable<ExprNode> Children => [Protected, Fallback];
}

/// <summary>
/// The try-each operator <c>X try items fallback Y</c>: try each item against a
/// fresh copy of the subject; the first success (null included) is the result, the
/// subject otherwise. <c>Y</c> runs when every attempt failed.
/// </summary>
public sealed class TryEachNode : ExprNode
{
    public ExprNode Subject { get; internal set; } = null!;
    public List<ExprNode> Items { get; } = [];
    public ExprNode? Fallback { get; internal set; }

    /// <summary>
    /// Unlike most nodes, an absent Fallback is left out rather than yielded as null, so these
    /// Children never contain null.
    /// </summary>
    public override IEnumerable<ExprNode> Children =>
        [Subject, .. Items, .. (Fallback is null ? (new ExprNode[0]).AsEnumerable() : [Fallback])];
}

/// <summary>
/// The throw operator — an optional error type, an optional message and the thrown
/// value (statement form), or a primary expression with a handler (fallback form).
/// </summary>
public sealed class ThrowNode : ExprNode
{
    /// <summary>The error-type name; <c>null</c> selects the default.</summary>
    public string? ErrorType { get; internal set; }
    /// <summary>Span of the <c>ErrorType</c> identifier, when written; <see cref="TextSpan.IsEmpty"/> otherwise.</summary>
    public TextSpan ErrorTypeSpan { get; internal set; }
    /// <summary>
    /// Null when no message is written; Children still yields it as a null entry.
    /// </summary>
    public ExprNode? Message { get; internal set; }
    /// <summary>The thrown value (statement form) or the primary expression (fallback form).</summary>
    public ExprNode Value { get; internal set; } = null!;
    /// <summary>
    /// Message precedes Value.
    /// </summary>
    public override IEnumerable<ExprNode> Children => [Message, Value];
}

/// <summary>The <c>cond ? whenTrue : whenFalse</c> expression; missing arms are null.</summary>
public sealed class ConditionalNode : ExprNode
{
    public ExprNode Condition { get; internal set; } = null!;
    public ExprNode? WhenTrue { get; internal set; }
    public ExprNode? WhenFalse { get; internal set; }

    /// <summary>
    /// A missing arm appears as a null entry here.
    /// </summary>
    public override IEnumerable<ExprNode> Children => [Condition, WhenTrue, WhenFalse];
}

/// <summary>The pipeline operator: <c>left → right</c>/<c>left -&gt; right</c>/<c>left &gt;&gt; right</c>/<c>left pipe right</c>.</summary>
public sealed class PipeNode : ExprNode
{
    public ExprNode Left { get; internal set; } = null!;
    public ExprNode Right { get; internal set; } = null!;

    public override IEnumerable<ExprNode> Children => [Left, Right];
}

/// <summary>A formal parameter of a lambda: a name and an optional type constraint.</summary>
public sealed class ParameterNode : ExprNode
{
    public string Name { get; internal set; } = null!;
    /// <summary>
    /// Null when no type constraint is written; TypeSpan is then empty.
    /// </summary>
    public string? Type { get; internal set; }

    /// <summary>Span of the <c>type</c> name when one is written; <see cref="TextSpan.IsEmpty"/> otherwise.</summary>
    public TextSpan TypeSpan { get; internal set; }
}

/// <summary>An anonymous function: <c>function(params) body</c>.</summary>
public sealed class LambdaNode : ExprNode
{
    public List<ParameterNode> Parameters { get; } = [];
    public ExprNode Body { get; internal set; } = null!;

    /// <summary>Written as <c>.<i>name</i></c> rather than parameters.</summary>
    public bool ItemShorthand { get; internal set; }
    /// <summary>Written as <c>.<i>name</i></c> shorthand: the dotted name.</summary>
    public string? DotName { get; internal set; }

    /// <summary>Span of <see cref="DotName"/> when present.</summary>
    public TextSpan DotNameSpan { get; internal set; }

    /// <summary>Written as the bare shorthand: a member read on the implicit item variable.</summary>
    public bool IsBareDot => DotName is not null && Body is MemberNode
    {
        // True only when DotName is set and Body is a member read made directly on a VariableNode
        // named "\0item". A deeper path or any other variable gives false.
        Target: VariableNode v,
    } && v.Name == "\0item";

    /// <summary>The body is a <see cref="FunctionBlockNode"/>.</summary>
    public bool IsBlock => Body is FunctionBlockNode;

    /// <summary>
    /// Parameters first, then Body. Parameter nodes have no children of their own.
    /// </summary>
    public override IEnumerable<ExprNode> Children => Parameters.Cast<ExprNode>().Append(Body);
}

/// <summary>A braced block body: <c>function '{' statements… '}' …</c>, and the
/// block statement <c>'{' statements…'}'</c>.</summary>
public sealed class FunctionBlockNode : ExprNode
{
}

/// <summary>A list literal: <c>[a, b, …]</c>.</summary>
public sealed class ListNode : ExprNode
{
    public List<ExprNode> Items { get; } = [];

    public override IEnumerable<ExprNode> Children => Items;
}

/// <summary>One map entry <c>key: value</c>; <c>Key</c> is a quoted or bare name.</summary>
public sealed class MapEntryNode : ExprNode
{
    public string Key { get; internal set; } = null!;

    /// <summary>Span of the key itself (quoted or bare). Always within <see cref="ExprNode.Span"/>.</summary>
    public TextSpan KeySpan { get; internal set; }

    public ExprNode Value { get; internal set; } = null!;

    /// <summary>
    /// Only Value is a child; the key is a string.
    /// </summary>
    public override IEnumerable<ExprNode> Children => [Value];
}

/// <summary>A map literal: <c>{k: v, …}</c>.</summary>
public sealed class MapNode : ExprNode
{
    public List<MapEntryNode> Entries { get; } = [];

    /// <summary>
    /// Yields the entries, each of which then yields its value.
    /// </summary>
    public override IEnumerable<ExprNode> Children => Entries;
}

/// <summary>A range: <c>a..b</c> or <c>a..=b</c>, with optional <c>a..b by n</c> step.</summary>
public sealed class RangeNode : ExprNode
{
    public ExprNode Start { get; internal set; } = null!;
    public ExprNode End { get; internal set; } = null!;
    /// <summary>
    /// Null when no "by n" step is written.
    /// </summary>
    public ExprNode? Step { get; internal set; }
    /// <summary><c>true</c> for <c>..=</c> (end inclusive), <c>false</c> for <c>..</c> (end exclusive).</summary>
    public bool Inclusive { get; internal set; }

    /// <summary>The range operator (<c>..</c> or <c>..=</c>). Always within <see cref="ExprNode.Span"/>.</summary>
    public TextSpan OperatorSpan { get; internal set; }

    /// <summary>
    /// Step may be a null entry.
    /// </summary>
    public override IEnumerable<ExprNode> Children => [Start, End, Step];
}

/// <summary>One <c>case</c> of a <see cref="MatchNode"/>: an optional pattern list, an optional <c>if</c> guard, and the result. A <c>_</c> in the list is a wildcard.</summary>
public sealed class MatchArmNode : ExprNode
{
    /// <summary>Empty means the catch-all <c>case:</c>.</summary>
    public List<ExprNode> Patterns { get; } = [];

    /// <summary><c>if expr</c>; the case matches only while it holds against that pattern's bindings (null for an unguarded case).</summary>
    public ExprNode? Guard { get; internal set; }

    /// <summary>The result (after <c>:</c>, a brace <c>{ … }</c>, or a lambda <c>function(…) …</c>).</summary>
    public ExprNode Result { get; internal set; } = null!;

    /// <summary>
    /// Order is patterns, then guard, then result. Guard is yielded as null for an unguarded case.
    /// </summary>
    public override IEnumerable<ExprNode> Children =>
        Patterns.Append(Guard).Append(Result);
}

/// <summary>A match expression: <c>match subject case p: result … case otherwise: fallback</c>. The <c>otherwise</c> case, when present, has empty patterns.</summary>
public sealed class MatchNode : ExprNode
{
    public ExprNode Subject { get; internal set; } = null!;
    public List<MatchArmNode> Arms { get; } = [];

    /// <summary>
    /// Subject before the arms, in source order.
    /// </summary>
    public override IEnumerable<ExprNode> Children => [Subject, .. Arms];
}

/// <summary>An assignment: <c>$name = value</c> or <c>this.&lt;property> = value</c>. Right-associative; the target is a <see cref="VariableNode"/> (possibly under a non-null-safe <see cref="MemberNode"/>/<see cref="IndexNode"/>).</summary>
public sealed class AssignmentNode : ExprNode
{
    /// <summary>Target variable name (no <c>$</c>) for a plain <c>$name = …</c> form.</summary>
    public string Name { get; internal set; } = null!;

    /// <summary>The target variable's name token (no <c>$</c>). <see cref="TextSpan.IsEmpty"/> for a non-variable target (e.g. <c>this.prop = …</c>). Always within <see cref="ExprNode.Span"/>.</summary>
    public TextSpan NameSpan { get; internal set; }

    /// <summary>The target expression — a <see cref="VariableNode"/> for a plain <c>$name = …</c> form, or a non-null-safe <see cref="MemberNode"/>/<see cref="IndexNode"/> chain rooted at one.</summary>
    public ExprNode Target { get; internal set; } = null!;

    public string Operator { get; internal set; } = null!;
    public ExprNode Value { get; internal set; } = null!;

    /// <summary>
    /// Target before Value. Because assignment is right-associative, a = b = c puts the inner
    /// assignment in Value.
    /// </summary>
    public override IEnumerable<ExprNode> Children => [Target, Value];
}

/// <summary>A syntax-error placeholder standing in for an unparseable operand (recovery).</summary>
public sealed class ErrorNode : ExprNode
{
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace KScript.Syntax.Grammar;

/// <summary>
/// Every operator the language recognises, with its category and the one-line answer to "what does this do".
///
/// This is the shared knowledge the compiler, the tokeniser, the language server and the reference pages all read
/// from, so that an operator reads the same in every tool that talks about it.
/// </summary>
public static class OperatorTable
{
    /// <summary> Every operator and its category, in the order they read naturally. </summary>
    public static IReadOnlyList<OperatorInfo> All { get; } =
    [
        new("+", OperatorKind.Arithmetic, "Adds numbers, joins text and lists, merges maps: `2 + 3` is 5, `'a' + 'b'` is 'ab'.", level: 5),
        new("-", OperatorKind.Arithmetic, "Subtracts, or negates one value: `10 - 4` is 6, `-$n` flips its sign.", level: 5),
        new("*", OperatorKind.Arithmetic, "Multiplies: `6 * 7` is 42. Text times a number repeats it: `'ab' * 3` is 'ababab'.", level: 4),
        new("/", OperatorKind.Arithmetic, "Divides, keeping any fraction: `7 / 2` is 3.5.", level: 4),
        new("%", OperatorKind.Arithmetic, "Remainder, which keeps the sign of the left side: `7 % 3` is 1, `-7 % 3` is -1. For wrapping round like a clock, use `%%`.", level: 4),
        new("%%", OperatorKind.Arithmetic, "Mod, which wraps round like a clock: the answer has the sign of the right side, so `-3 %% 12` is 9 and `10 %% 9` is 1.", level: 4),
        new("~/", OperatorKind.Arithmetic,
            """Whole-number division, rounded down: `135 ~/ 60` is 2, `-7 ~/ 2` is -4. It pairs with `%%`: `($a ~/ $b) * $b + $a %% $b` is `$a`.""", level: 4),
        new("**", OperatorKind.Arithmetic, "Power, worked out right to left and before a minus in front: `2 ** 10` is 1024, `-2 ** 2` is -4.", level: 2),

        new("<", OperatorKind.Comparison,
            "Less than: `2 < 3` is true. Chains as in maths: `0 <= $n < 10`. In XML, also written `lt`."),
        new("<=", OperatorKind.Comparison,
            "Less than or equal: `3 <= 3` is true. Chains as in maths: `1 <= $n <= 10`. In XML, also written `le`."),
        new(">", OperatorKind.Comparison,
            "Greater than: `3 > 2` is true. Chains as in maths: `10 > $n > 0`. In XML, also written `gt`."),
        new(">=", OperatorKind.Comparison,
            "Greater than or equal: `3 >= 3` is true. Chains as in maths: `10 >= $n >= 1`. In XML, also written `ge`."),
        new("lt", OperatorKind.Comparison, "Less than. The XML spelling of `<` (XML doesn't allow a raw `<` in attributes).", word: true),
        new("le", OperatorKind.Comparison, "Less than or equal. The XML spelling of `<=`.", word: true),
        new("gt", OperatorKind.Comparison, "Greater than. The XML spelling of `>`.", word: true),
        new("ge", OperatorKind.Comparison, "Greater than or equal. The XML spelling of `>=`.", word: true),
        new("in", OperatorKind.Comparison, "Membership: true if the left value is in the list (or a key of the map, or a substring) on the right.", word: true),

        new("==", OperatorKind.Equality, "Loose equality: compares after conversion, so `'3' == 3` is true. In XML, also written `eq`."),
        new("!=", OperatorKind.Equality, "Loose inequality. In XML, also written `ne`."),
        new("===", OperatorKind.Equality, "Strict equality: type and value must both match, so `'3' === 3` is false."),
        new("!==", OperatorKind.Equality, "Strict inequality: true if the type or the value differs."),
        new("eq", OperatorKind.Equality, "Loose equality: compares after conversion, so `'3' eq 3` is true. The XML spelling of `==`.", word: true),
        new("ne", OperatorKind.Equality, "Loose inequality. The XML spelling of `!=`.", word: true),

        new("and", OperatorKind.Logic, "True if both sides are true.", word: true),
        new("or", OperatorKind.Logic, "True if either side is true.", word: true),
        new("not", OperatorKind.Logic, "Negates a condition.", word: true),
        new("!", OperatorKind.Logic, "Negates a condition like `not`. After a method arrow, `->!method()` negates the result of that call."),
        new("&&", OperatorKind.Logic),
        new("||", OperatorKind.Logic),

        new("=", OperatorKind.Assignment, "Stores a value: `$total = 0`."),
        new("+=", OperatorKind.Assignment, "Adds to a variable: `$total += 5` is `$total = $total + 5`."),
        new("-=", OperatorKind.Assignment, "Subtracts from a variable: `$stock -= 1` is `$stock = $stock - 1`."),
        new("*=", OperatorKind.Assignment, "Multiplies a variable: `$price *= 2` is `$price = $price * 2`."),
        new("/=", OperatorKind.Assignment, "Divides a variable: `$share /= 4` is `$share = $share / 4`."),
        new("%=", OperatorKind.Assignment, "Keeps the remainder in a variable: `$pence %= 100` is `$pence = $pence % 100`."),
        new("%%=", OperatorKind.Assignment, "Wraps a variable round: `$hour %%= 24` is `$hour = $hour %% 24`."),
        new("~/=", OperatorKind.Assignment, "Divides a variable into whole numbers: `$seconds ~/= 60` is `$seconds = $seconds ~/ 60`."),
        new("**=", OperatorKind.Assignment, "Raises a variable to a power: `$area **= 2` is `$area = $area ** 2`."),
        new("??=", OperatorKind.Assignment, "Stores a value only when the variable is null: `$name ??= 'guest'`."),

        new("??", OperatorKind.Other,
            "The left value, or the right value if the left is null: `$user.name ?? 'guest'`."),
        new("?.", OperatorKind.Other,
            "Field access that gives null instead of an error when the value is null."),
        new("|>", OperatorKind.Other, "Pipe: `a |> f(b)` calls `f(a, b)`, so steps read left to right."),
        new("->", OperatorKind.Other, "Method call on a value: `$name->upper()`."),
        new("=>", OperatorKind.Other, "Separates a lambda's parameters from its body: `fn(x) => $x * 2`."),
        new("..", OperatorKind.Other, "Range, end excluded: `0..10` stops at 9, or `0..100 step 5`. For the end too, write `..=`."),
        new("..=", OperatorKind.Other, "Range, end included: `1..=10` stops at 10, or `0..=100 step 25` ends on 100."),
        new("step", OperatorKind.Other, "The step of a range: `0..100 step 5`.", word: true),
        new("?", OperatorKind.Other),
        new(":", OperatorKind.Other),

        new("(", OperatorKind.Punctuation), new(")", OperatorKind.Punctuation),
        new("[", OperatorKind.Punctuation), new("]", OperatorKind.Punctuation),
        new("{", OperatorKind.Punctuation), new("}", OperatorKind.Punctuation),
        new(",", OperatorKind.Punctuation), new(";", OperatorKind.Punctuation),
        new(".", OperatorKind.Punctuation),
        new("|", OperatorKind.Punctuation), new("&", OperatorKind.Punctuation),
    ];

    /// <summary>
    /// Static initialisers run in the order written, so All must stay above this and every set
    /// built from it. ToDictionary throws on a repeated key, so each operator text may appear only
    /// once; a duplicate makes the class fail on first use. Keys compare ordinally, so lookups are
    /// case-sensitive: 'LT' finds nothing.
    /// </summary>
    static readonly Dictionary<string, OperatorInfo> ByText =
        All.ToDictionary(o => o.Text, StringComparer.Ordinal);

    /// <summary> Just the symbolic operators, longest first, for shapes that match text directly. </summary>
    public static IReadOnlyList<string> Symbols { get; } =
        All.Where(o => !o.Word).Select(o => o.Text).OrderByDescending(t => t.Length).ToArray();

    /// <summary> The arithmetic operators. </summary>
    public static IReadOnlySet<string> Arithmetic { get; } = Of(OperatorKind.Arithmetic);

    /// <summary> The operators that assign. </summary>
    public static IReadOnlySet<string> Assignments { get; } = Of(OperatorKind.Assignment);

    /// <summary> The assignment operators that combine with what the variable already holds, longest first. </summary>
    public static IReadOnlyList<string> CompoundAssignments { get; } =
        All.Where(o => o.Applies != null).Select(o => o.Text).OrderByDescending(t => t.Length).ToArray();

    /// <summary> The level of <b>**</b>, the power operator. </summary>
    public const int PowerLevel = 2;

    /// <summary> The level of <b>* / %</b> and the whole-number division, the term operators. </summary>
    public const int TermLevel = 4;

    /// <summary> The level of <b>+ -</b>, the sum and difference. </summary>
    public const int SumLevel = 5;

    /// <summary> The texts of every operator of the given kind. </summary>
    static IReadOnlySet<string> Of(OperatorKind kind) =>
        All.Where(o => o.Kind == kind).Select(o => o.Text).ToHashSet(StringComparer.Ordinal);

    /// <summary> True when <paramref name="text"/> is a symbolic arithmetic operator at the given precedence level. </summary>
    public static bool IsAtLevel(string text, int level)
    {
        // Unknown or null text gives null here. That fails the pattern below, so the answer is
        // false rather than an error.
        var op = Find(text);
        // A lower level binds tighter: ** at 2, then * / % %% ~/ at 4, then + - at 5.
        // IsAtLevel("%%", TermLevel) is true and IsAtLevel("**", TermLevel) is false. Word and
        // non-arithmetic operators always give false. The levels in the table must agree with
        // PowerLevel, TermLevel and SumLevel.
        return op is { Word: false, Kind: OperatorKind.Arithmetic, Level: var l } && l == level;
    }

    /// <summary> Finds an operator by its text, case-sensitively. </summary>
    public static OperatorInfo? Find(string text) => text != null && ByText.TryGetValue(text, out var op) ? op : null;

    /// <summary> True for the arithmetic operators. </summary>
    public static bool IsArithmetic(string op) => op is not null && Arithmetic.Contains(op);

    /// <summary>
    /// The operator two pieces of text spell when they stand together. Null when the pair is no operator, or is a
    /// word operator, punctuation, <b>&amp;&amp;</b> or <b>||</b>.
    /// </summary>
    public static string? Joined(string first, string second)
    {
        // C# concatenation treats null as empty, so without this check Joined(null, "+") would
        // look up "+" and return it.
        if (first is null || second is null)
            return null;
        // "*" and "*" give "**", "?" and "." give "?.", "|" and ">" give "|>". "(" and ")" give
        // null because "()" is not in the table.
        var op = Find(first + second);
        // Word operators ("l" and "t" spell "lt"), punctuation and the two listed logic symbols
        // are refused, so "&" and "&" give null even though "&&" is in the table.
        return op is not null
               && op.Word == false
               && op.Kind != OperatorKind.Punctuation
               && op.Text is not ("&&" or "||")
            ? op.Text
            : null;
    }
}

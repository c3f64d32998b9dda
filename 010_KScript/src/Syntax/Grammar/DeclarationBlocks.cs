/*
 * Describes, for each declaration keyword, what its block may contain, and builds error messages
 * from that description. Of maps a keyword to its Block, or to null for an unknown keyword. For
 * "type" it picks Refinement when refined is set and Record otherwise. StatementInside and
 * NotAMember then state what the block holds, and add a hint to use a fn only when the block
 * allows methods.
 */
namespace KScript.Syntax.Grammar;

/// <summary>What a declaration is made of, by the keyword that opens it.</summary>
public static class DeclarationBlocks
{
    public sealed record Block(string Keyword, string Holds, bool Methods = true)
    {
        /// <summary>
        /// Error and Enum pass Methods false, so their messages end without the fn hint.
        /// </summary>
        internal string Instead => Methods ? " Put code inside a fn." : string.Empty;
    }

    /// <summary>
    /// Record and Refinement share the keyword "type", so only Of's refined flag reaches
    /// Refinement.
    /// </summary>
    public static readonly Block Record =
        new("type", "its fields (x: int), its rules (pattern:, parse:, validate:), construct and fn methods");

    public static readonly Block Refinement =
        new("type", "its rules (min:, max:, pattern:, one_of:, not:, validate:, normalize:, value:) and fn methods");

    public static readonly Block Model = new("model", "its fields (title: string), validate: rules and fn methods");
    public static readonly Block Job = new("job", "its fields and its fn handle(), failed() and middleware() functions");
    public static readonly Block Error = new("error", "its fields (code: int)", false);
    public static readonly Block Extend = new("extend", "fn methods");
    public static readonly Block Enum = new("enum", "its values (small, medium, large)", false);

    /// <summary>What reads as a refinement is a type built from a rule rather than from fields -
    /// the one type whose body is rules alone.</summary>
    public static Block? Of(string keyword, bool refined = false) => keyword switch
    {
        "type" => refined ? Refinement : Record,
        "model" => Model,
        "job" => Job,
        "error" => Error,
        "extend" => Extend,
        "enum" => Enum,
        _ => null,
    };

    /// <summary>
    /// For Job and "return", this reads "return is a statement, and a job's block holds only its
    /// fields and …" and ends with " Put code inside a fn."
    /// </summary>
    public static string StatementInside(Block block, string word) =>
        $"{word} is a statement, and a {block.Keyword}'s block holds only {block.Holds}." +
        block.Instead;

    public static string NotAMember(Block block) =>
        $"A {block.Keyword}'s block holds only {block.Holds}, one per line." + block.Instead;

    /// <summary>
    /// These are the same six keywords that Of accepts.
    /// </summary>
    public static IReadOnlyList<string> Keywords { get; } = ["type", "model", "job", "error", "extend", "enum"];
}

using KScript.Syntax.Text;

namespace KScript.Syntax;

/// <summary>
/// Base type of expression-language AST nodes: literals, variables, identifiers,
/// commands, method calls, indexing and operators.
/// </summary>
public abstract class ExprNode
{
    /// <summary>Source span of the whole node.</summary>
    public TextSpan Span { get; internal set; }

    /// <summary>
    /// Compile-time memo stamped on a parameter default or anonymous-function body by the binder
    /// and replayed at runtime; <c>null</c> when not classified or outside a
    /// parameter default / function body.
    /// </summary>
    public object? Memo { get; set; }

    /// <summary>
    /// Direct child expression nodes, in source order — the structural traversal seam.
    /// Default is none (leaves); composite nodes override it. Entries may be <c>null</c>
    /// where an optional part is absent.
    /// </summary>
    public virtual IEnumerable<ExprNode> Children => [];

    /// <summary>
    /// <see cref="Children"/> and all their descendants, pre-order (this node first),
    /// skipping absent (<c>null</c>) children.
    /// </summary>
    public IEnumerable<ExprNode> DescendantsAndSelf()
    {
        // Pre-order: the node itself comes before its subtree. Each level nests another iterator,
        // so a node at depth d passes through d enumerators before it reaches the caller.
        yield return this;
        // Children may contain null for an absent optional part; those entries are skipped, never
        // recursed into.
        foreach (var child in Children)
            if (child is not null)
                foreach (var node in child.DescendantsAndSelf())
                    yield return node;
    }
}

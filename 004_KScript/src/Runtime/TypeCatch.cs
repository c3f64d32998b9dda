using System.Collections;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

/// <summary>
/// A written <c>&lt;catch type="…"&gt;</c> among a declaration's children, with the scope and module it was written in and
/// whether the receiver's fields are bound when it runs. It travels with the declaration, so its handlers are found wherever
/// the declaration's methods run.
/// </summary>
internal sealed record TypeCatch(MarkupElement Clause, Scope Closure, Module Module, bool RecordFields)
{
    /// <summary>The catches of an element's own written children, followed by the inherited ones. Each keeps its own module for
    /// the handler's lookups.</summary>
    /// <remarks>Its own children only: one placed in the body of a nested declaration is that declaration's, whose method reads
    /// them when it runs — reading the descendants here would let a single catch serve a body it was not meant for.</remarks>
    internal static TypeCatch[] Collect(ElementRun run, IEnumerable<TypeCatch> inherited, bool recordFields) =>
        run.ChildElements.Where(e => e.Name == "catch")
            .Select(e => new TypeCatch(e, run.Scope, run.Module, recordFields)).Concat(inherited).Distinct().ToArray();
}

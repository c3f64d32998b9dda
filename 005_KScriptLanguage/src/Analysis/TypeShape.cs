using System.Collections.ObjectModel;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>Mutable type shapes: a kind, the element of a list or set, the fields of a map,
/// and the methods and scopes a type brings along. <c>Unknown</c> is the vague root;
/// assigning into it is an error, so the shared instance can't be corrupted.</summary>
public sealed class TypeShape
{
    /// <summary>The vague root. Never mutated — <see cref="Element"/> throws when set on it,
    /// and <see cref="Fields"/> is a read-only view; callers create fresh shapes when they
    /// need to record anything.</summary>
    public static readonly TypeShape Unknown = new("any", frozen: true);
    /// <summary>An <c>any</c> that was written out, kept apart from the vague root.</summary>
    internal static readonly TypeShape ExplicitAny = new("any", frozen: true);

    private TypeShape? element;
    private bool declared;
    private string? spelling;

    /// <summary>How many parameters this shape takes. Negative means unknown.</summary>
    public int Arity { get; init; } = -1;

    internal Dictionary<string, MethodSignature> Signatures { get; } =
        new(StringComparer.Ordinal);

    public IDictionary<string, Symbol> Methods { get; } =
        new Dictionary<string, Symbol>(StringComparer.Ordinal);

    public IDictionary<string, Symbol> Scopes { get; } =
        new Dictionary<string, Symbol>(StringComparer.Ordinal);

    public IDictionary<string, FieldInfo> Fields { get; } =
        new Dictionary<string, FieldInfo>(StringComparer.Ordinal);

    public TypeShape(string type) => Type = type;
    private TypeShape(string type, bool frozen)
    {
        Type = type;
        // A frozen shape gets an empty read-only Fields, and IsFrozen reads exactly that flag.
        // Replacing Fields with a writable dictionary would unfreeze the shape.
        if (frozen) Fields = new ReadOnlyDictionary<string, FieldInfo>(new Dictionary<string, FieldInfo>());
    }

    /// <summary>Whether this instance is a shared frozen shape — and must not be mutated.</summary>
    public bool IsFrozen => Fields.IsReadOnly;

    /// <summary>The shape's kind: <c>list</c>, <c>set</c>, <c>map</c>, <c>type</c>,
    /// <c>query</c>, <c>number</c>, <c>any</c>, <c>null</c>, or a named kind.</summary>
    public string Type { get; private set; }
    /// <summary>What the checker believes the code computes, when that differs from this shape.</summary>
    internal TypeShape? CheckedShape { get; private set; }

    /// <summary>Adopts a producer's computed shape — its kind, its spelling, its element
    /// shape — and records the shape the checker believes the value is.</summary>
    internal void ReadAs(TypeShape? computed, TypeShape? checkedShape)
    {
        if (IsFrozen) throw new InvalidOperationException("TypeShape.Unknown is shared and can't be changed.");
        CheckedShape = checkedShape;
        Type = computed?.Type ?? "any";
        spelling = computed?.Spelling;
        // The result counts as declared only when the computed shape has a kind other than `any`.
        // A null computed shape becomes an undeclared `any`.
        declared = computed?.Type is not (null or "any");
        element = computed?.Element;
    }

    /// <summary>The engine's spelling when read; <c>null</c> when the shape was inferred from
    /// a value. The display prefers it.</summary>
    public string? Spelling { get => spelling; init => spelling = value; }

    /// <summary>The enum symbol behind a type's static side.</summary>
    public Symbol? Enum { get; init; }

    /// <summary>Declaration-typed rather than reconstructed.</summary>
    public bool Declared { get => declared; init => declared = value; }

    /// <summary>A reading that excludes numbers.</summary>
    public bool NotNumber { get; init; }

    /// <summary>
    /// This is built fresh on every read. MayBeNumber holds only when the shape is neither declared
    /// nor marked NotNumber.
    /// </summary>
    public ReceiverFacts Facts => new()
    {
        RecordKind = Kind == "record" ? Kind : null,
        MayBeNumber = !Declared && !NotNumber,
    };

    public bool Closed { get; init; }

    public string? Name { get; init; }                 // a `type` declaration
    /// <summary>The table's own name, when the receiver came as one.</summary>
    public string? Table { get; set; }
    /// <summary>How the shape is closed, e.g. <c>"record"</c> or <c>"model"</c>.</summary>
    public string? Kind { get; init; }
    /// <summary>Variant count when the shape is a union.</summary>
    public int Picks { get; init; }

    /// <summary>For <c>query</c>: the model or type the query works for.</summary>
    public TypeShape? Instance { get; init; }

    /// <summary>The nullable shape a refinement refines back to non-null.</summary>
    internal TypeShape? RefinementBase { get; init; }

    /// <summary>Declared value choices: the allowed spellings of an enum.</summary>
    internal RegexValue? LiteralPattern { get; init; }
    internal IReadOnlyList<TypeRules>? LiteralRules { get; init; }
    internal IReadOnlyList<string>? ValueChoices { get; init; }

    /// <summary>
    /// Setting the element on a frozen shape throws, which protects the shared instances.
    /// </summary>
    public TypeShape? Element { get => element; set => element = IsFrozen ? throw new InvalidOperationException("TypeShape.Unknown is shared and can't be changed.") : value; }

    public string Display(int depth = 0)
    {
        // A declaration name outranks everything, even the engine's spelling.
        switch (Name)
        {
            case not null when Type is "type": return (Kind is "model" ? "model " : "type ") + Name;
            case not null when Type is "query": return "query of " + Name;
            case not null: return Name;                      // a declaration: the name says what it is
        }
        if (Spelling is not null) return Spelling;     // engine-parsed types keep their words
        if (Type == "list")
        {
            // Element-first form: the nested spelling a reader would write (`item[]`).
            return Element is { Type: not "any" } ? ListOf(Element.Display(depth + 1)) : "list";
        }
        if (Type == "set")
        {
            return Element is { Type: not "any" } ? "set(of: " + Element.Display(depth + 1) + ")" : "set";
        }
        if (Type == "map" && Fields.Count > 0)
        {
            // Depths 0 and 1 list at most six fields, then `, …`. Depth 2 or more collapses to `{
            // … }`.
            if (depth >= 2) return "{ … }";                 // nested more than two deep: summarize
            var items = Fields.Values.Take(6).Select(f => KeyText(f.Name) + ": " + f.Shape.Display(depth + 1));
            return "{ " + string.Join(", ", items) + (Fields.Count > 6 ? ", …" : "") + " }";
        }
        return Type;
    }

    /// <summary>Spells a field key as a reader would write it: bare when it's a plain word,
    /// single-quoted (with quotes and backslashes escaped) when it isn't.</summary>
    public static string KeyText(string key) =>
        key.Length > 0 && Lexer.IsIdentStart(key[0]) && key.All(Lexer.IsIdentChar)
            ? key
            : "'" + key.Replace("\\", "\\\\").Replace("'", "\\'") + "'";

    /// <summary>Element-first spelling: <c>string[]</c>, but a compound item with spaces is
    /// parenthesized unless it is a <c>{ … }</c> record.</summary>
    private static string ListOf(string item) =>
        item.Contains(' ') && !item.StartsWith('{') ? "(" + item + ")[]" : item + "[]";

    /// <summary>The display, stacked one field per line once it runs wider than 48
    /// characters; a short shape stays inline.</summary>
    public string Pretty(string indent = "", int depth = 0)
    {
        var flat = Display();
        // A list keeps its element-first spelling; it only stacks when its element does.
        if (Type == "list" && Element is not null && Name is null && depth < 3)
        {
            var item = Element.Pretty(indent, depth + 1);
            return item.Contains('\n') ? ListOf(item) : flat;
        }
        // Named shapes, shapes of depth 3 or more, and anything of 48 characters or fewer always
        // stay on one line.
        if (flat.Length <= 48 || depth >= 3 || Name is not null) return flat;
        if (Type == "map" && Fields.Count > 0)
        {
            var inner = indent + "  ";
            // At most 24 fields are stacked. Any more are shown as a final `…` line.
            var items = Fields.Values.Take(24).Select(f => inner + KeyText(f.Name) + ": " + f.Shape.Pretty(inner, depth + 1));
            return "{\n" + string.Join(",\n", items) + (Fields.Count > 24 ? ",\n" + inner + "…" : "") + "\n" + indent + "}";
        }
        return flat;
    }

    /// <summary>Best effort at <c>Display</c> within a character budget.</summary>
    public string Brief(int width = 40)
    {
        var flat = Display();
        if (flat.Length <= width) return flat;
        // The element gets two fewer characters to leave room for `[]`.
        if (Type == "list" && Element is not null) return ListOf(Element.Brief(width - 2));
        if (Type == "map" && Fields.Count > 0)
        {
            var keep = new List<string>();
            // The count starts at 4 for `{ ` and ` }`, and each key adds its length plus 2 for `,
            // `. The first key is always kept, even when it alone exceeds the width.
            var used = 4;
            foreach (var key in Fields.Keys)
            {
                if (keep.Count > 0 && used + key.Length + 2 > width) break;
                keep.Add(KeyText(key));
                used += KeyText(key).Length + 2;
            }
            return "{ " + string.Join(", ", keep) + (keep.Count < Fields.Count ? ", …" : "") + " }";
        }
        return flat;
    }

    /// <summary>
    /// `null` counts as vague, alongside both `any` instances.
    /// </summary>
    public bool IsVague => Type is "any" or "null";

    public override string ToString() => Display();
}

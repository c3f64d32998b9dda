/*
 * Declares the enums for how an argument is written, which type kinds apply, and what a type
 * argument must be.
 */
namespace KScript.Metadata;

public enum ArgumentForm
{
    Value,

    Piped,

    Bare,

    Named,

    Late,
    /// <summary>
    /// An alias shares the value of the member it names, so the two compare equal.
    /// </summary>
    BareWord = Bare,
    LatePositional = 100,
}

public enum TypeKinds
{
    Any = 0,

    Records = 1,

    Refinements = 2
}

public enum TypeArgumentConstraint
{
    None,

    DeclaredRecord,

    Array,

    Iterable,

    Mappable,
    List = Array,
    MapOrRecord = 100,
    Record = DeclaredRecord,
}

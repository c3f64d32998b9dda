using System;

namespace KScript.Metadata;

public enum AttributeKind
{
    Expression,
    ExpressionList,
    Template,
    DeclareVariable,
    DeclareVariables,
    VariableReference,
    Parameters,
    DeclareFunction,
    FunctionReference,
    FunctionReferences,
    Path,
    Selector,
    Enum,
    Bool,
    Text,
    Statements,
    TypeName,
    TypeNames,
    Fields,
    ErrorType,
    Component,
    Html
}

public enum BindingProblemKind
{
    NotAValue,
    TooMany,
    NamedOnly,
    UnknownName,
    PositionalOnly,
    GivenTwice,
    NoSlotLeft,
    Missing
}

public enum BindingRole
{
    Value,
    Word,
    Flag,
    Kept,
    Inferred,
    Rest,
    Unclaimed
}

public enum CallableKind
{
    Command,
    Method,
    Function
}

public enum CallableRole
{
    None,
    Sql,
    Table,
    Records,
    Inject,
    Ability,
    RouteUrl
}

public enum ContentKind
{
    Empty,
    Statements,
    Template,
    Expression,
    AssignmentStatements,
    Markup
}

/// <summary>
/// Everywhere (3) is Script | Page, so a test for either bit also matches Everywhere. A new context
/// needs the next power of two, 4, and Everywhere must be widened to include it.
/// </summary>
[Flags]
public enum ElementContext
{
    Script = 1,
    Page = 2,
    Everywhere = 3
}

public enum ElementRole
{
    None,
    Constant,
    Enum,
    Type,
    Model,
    Event,
    Error,
    Extend,
    Field,
    Normalize,
    Job,
    Listener,
    Policy,
    Test,
    ExpectError,
    Route,
    Resource,
    Routing
}

public enum FieldNameShape
{
    One,
    List,
    Groups
}

public enum TextLiterals
{
    None,
    Maths,
    All
}

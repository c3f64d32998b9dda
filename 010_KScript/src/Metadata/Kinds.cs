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
    Html,
    Assign = 102,
    Boolean = Bool,
    Call = FunctionReference,
    Choice = Enum,
    Code = Expression,
    Command = DeclareFunction,
    Commands = FunctionReferences,
    Declare = DeclareVariable,
    ElementName = Text,
    Error = ErrorType,
    Flag = Bool,
    Keyword = Enum,
    List = ExpressionList,
    Literal = Text,
    Map = Fields,
    Name = 101,
    Names = DeclareVariables,
    Script = FunctionReference,
    Type = TypeName,
    Union = TypeNames,
    Variable = DeclareVariable,
    VariableName = DeclareVariable,
    Words = 100,
    YesNo = Bool,
    FunctionList = FunctionReferences,
    String = Text,
    Value = Expression,
    Handler = 103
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
    Missing,
    CallbackByName = 100,
    Extraneous = TooMany,
    Repeated = GivenTwice,
    Unconsumed = NoSlotLeft,
    UnknownParameter = UnknownName,
}

public enum BindingRole
{
    Value,
    Word,
    Flag,
    Kept,
    Inferred,
    Rest,
    Unclaimed,
    LiteralBareWord = Flag,
    Pass = Value,
    Text = Word,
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
    RouteUrl,
    Injection = Inject,
}

public enum ContentKind
{
    Empty,
    Statements,
    Template,
    Expression,
    AssignmentStatements,
    Markup,
    Annotation = Template,
    Body = Statements,
    Code = AssignmentStatements,
    Elements = Markup,
    ElementsOrText = Markup,
    Inline = Template,
    LineBlock = Statements,
    None = Empty,
    Split = 100,
    Blocks = Statements,
    Script = Statements,
    Text = Template,
    Rich = Template
}

/// <summary>
/// Everywhere (3) is Script | Page, so a test for either bit also matches Everywhere. A new context
/// needs the next power of two, 4, and carries the Script and/or Page bit of where it works, so
/// tests for those bits still see it.
/// </summary>
[Flags]
public enum ElementContext
{
    Script = 1,
    Page = 2,
    Everywhere = 3,
    Config = 4 | Script,
    ScriptRoot = 8 | Script,
    TopLevel = 16 | Script,
    // A page's layout or a component's render: both a page and a script.
    RequiresActiveUiContext = 32 | Everywhere,
    // Elements that run where a script runs.
    OutsideEvaluation = Script,
    Statement = Script,
    Block = Script,
    Blocks = Script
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
    Routing,
    Extension = Extend,
    Normalizer = Normalize,
    Assertion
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
    All,
    Stop = 100,
}

using KScript.Syntax.Text;

namespace KScript.Syntax;

/// <summary>
/// A single problem found while reading a file, with the span of source it
/// concerns so that an editor or the command line can point at it.
/// </summary>
public sealed class Diagnostic
{
    /// <summary>
    /// fixes may be null; Fixes is then an empty list.
    /// </summary>
    public Diagnostic(TextSpan span, DiagnosticSeverity severity, string code, string message, IReadOnlyList<QuickFix>? fixes = null)
    {
        Span = span;
        Severity = severity;
        Code = code;
        Message = message;
        Fixes = fixes ?? Array.Empty<QuickFix>();
    }

    public TextSpan Span { get; }

    public DiagnosticSeverity Severity { get; }

    /// <summary>A stable identifier such as KS2001, for documentation and filtering.</summary>
    public string Code { get; }

    public string Message { get; }

    public IReadOnlyList<QuickFix> Fixes { get; }

    /// <summary>Strict mode turns warnings into errors for this one diagnostic.</summary>
    public bool Strict { get; init; }

    /// <summary>
    /// Severity, code and span separated by spaces, then a colon and the message.
    /// </summary>
    public override string ToString() => $"{Severity} {Code} {Span}: {Message}";
}

/// <summary>
/// Stable codes for KScript diagnostics. These are part of the documentation
/// contract: once published, a code keeps its meaning.
/// </summary>
public static class DiagnosticCodes
{
    // Source structure.
    public const string MarkupSyntax = "KS1001";
    /// <summary>
    /// The first digit names the group given by the section comments, and numbers count up within a
    /// group. Declaration order is not code order: BareIdentifier and the two codes after it are
    /// KS2xxx, though declared after the KS5 codes.
    /// </summary>
    public const string MismatchedEndTag = "KS1002";
    public const string UnclosedElement = "KS1003";
    public const string InvalidAttribute = "KS1004";
    public const string DuplicateAttribute = "KS1005";
    public const string InvalidToolingRule = "KS1006";

    // Syntax of KScript itself.
    public const string ExpressionSyntax = "KS2001";
    public const string AssignmentNotAllowed = "KS2002";
    public const string StatementSyntax = "KS2003";

    // Manifest.
    public const string UnknownElement = "KS3001";
    public const string RetiredElement = "KS3002";
    public const string UnknownAttribute = "KS3003";
    public const string RetiredAttribute = "KS3004";
    public const string MissingAttribute = "KS3005";
    public const string InvalidAttributeValue = "KS3006";
    /// <summary>A tag used somewhere its element may not appear.</summary>
    public const string MisplacedElement = "KS3007";
    /// <summary>Text where an element was expected, such as inside <c>&lt;component&gt;</c>.</summary>
    public const string StrayText = "KS3008";

    /// <summary>
    /// A component or function from another package used without a
    /// <c>&lt;require&gt;</c> for it.
    /// </summary>
    public const string MissingImport = "KS3009";

    /// <summary>A dependency with no version recorded in <c>kscript.json</c>.</summary>
    public const string UnknownPackage = "KS3010";

    /// <summary>Two KScript files that import each other, so neither can be compiled first.</summary>
    public const string ImportCycle = "KS3011";

    /// <summary>An <c>import</c> that names no file in this package.</summary>
    public const string ImportNotFound = "KS3012";

    // Semantics.
    public const string UndefinedVariable = "KS4001";
    public const string SetUndeclared = "KS4002";
    public const string AssignConst = "KS4003";
    public const string DuplicateDeclaration = "KS4004";
    public const string UndefinedFunction = "KS4005";
    public const string RetiredSigil = "KS4006";
    public const string DocParameter = "KS4007";
    public const string Deprecated = "KS4008";

    // Commands and methods.
    public const string UnknownCommand = "KS5001";
    public const string RetiredCommand = "KS5002";
    public const string UnknownMethod = "KS5003";
    public const string ArgumentCount = "KS5004";
    public const string TypeMismatch = "KS5005";
    public const string PlannedFeature = "KS5006";
    public const string UnknownParameter = "KS5007";
    public const string NamedArgument = "KS5008";
    public const string InvalidArgumentValue = "KS5009";
    public const string UnknownField = "KS5010";
    public const string UnknownErrorType = "KS5011";
    public const string InvalidTypedValue = "KS5012";
    public const string UnknownColumn = "KS5013";
    public const string ModelDrift = "KS5014";
    public const string DuplicateLiteralPattern = "KS5015";
    public const string UnhandledError = "KS5016";
    public const string UncheckedInjection = "KS5017";
    public const string MaybeNull = "KS5018";
    public const string EntryFunctionCalled = "KS5019";
    public const string UnprovenType = "KS5020";

    // Other languages.
    /// <summary>
    /// A bare word spelled as another language writes it. KScript writes <c>null</c>,
    /// <c>true</c>, <c>and</c>, <c>or</c> and <c>not</c>.
    /// </summary>
    public const string BareIdentifier = "KS2004";

    /// <summary>A <c>{...}</c> placeholder in <c>throw()</c>'s text that no argument fills.</summary>
    public const string TextNotFilledIn = "KS2005";

    /// <summary>
    /// A user function named without <c>()</c>. KScript names a variable with
    /// a sigil (<c>$run</c>) and calls a function with parentheses (<c>run()</c>),
    /// so a bare name reads as a variable, which it is not.
    /// </summary>
    public const string FunctionNotCalled = "KS2006";

    // Structural compliance, beyond what manifest.json describes per element.
    public const string PreferEarlyExit = "KS6001";
    /// <summary>
    /// These four, with UnusedMaskSymbol, are the codes IsUnnecessary reports. A new code for
    /// something unused has to be added there as well.
    /// </summary>
    public const string UnusedFunction = "KS6002";
    public const string UnusedVariable = "KS6003";
    public const string UnusedParameter = "KS6004";
    public const string UnusedImport = "KS6005";
    public const string PreferArrayList = "KS6006";

    /// <summary>A parameter in an exported function's signature with no
    /// <c>: type</c>.
    /// </summary>
    public const string MissingParameterType = "KS6007";

    public const string OneTypePerFile = "KS6008";

    /// <summary>An immediate string handed to a text-consuming exit without
    /// the language's <c>$</c> marker: <c>throw('...')</c> and the
    /// equivalents for console output and diagnostics.
    /// </summary>
    public const string QuoteText = "KS6009";

    /// <summary><c>x is y</c> where <c>x</c> was never declared. KScript does
    /// not introduce a variable by assignment: name it <c>$x</c> at first
    /// use, and write the <c>is</c> after it if the declaration is also the
    /// first assignment.
    /// </summary>
    public const string BareDeclaration = "KS6010";

    /// <summary>A truthiness test on an array. Empty is a question about
    /// length, not about the array: <c>len($items) isnt 0</c>. The same goes
    /// for a bare flag that is never an explicit <c>true</c>/<c>false</c>:
    /// <c>found is true</c>, not <c>found</c>.
    /// </summary>
    public const string BoolWords = "KS6011";

    /// <summary>One action has one name. Where the project already settles a
    /// word (from the <c>component</c> attributes, or a query that already
    /// uses it), a new one with any other spelling is flagged.
    /// </summary>
    public const string OneSpelling = "KS6012";

    /// <summary>Functions are snake_case, components CamelCased.
    /// </summary>
    public const string NamingStyle = "KS6013";

    /// <summary>A type name KScript cannot read as C#, such as <c>boolean</c>
    /// for <c>bool</c>.
    /// </summary>
    public const string TypeForm = "KS6014";

    /// <summary>
    /// A duration literal ("500ms", "3s", "2m 30s"). KScript has no such
    /// literal.
    /// </summary>
    public const string DurationUnit = "KS6018";

    /// <summary>"Hello {$name}": interpolation needs a chunk of text, and
    /// a braced one.
    /// </summary>
    public const string BareStringInterpolation = "KS6019";

    /// <summary>"'Close'" or backticks where some other string syntax means
    /// the text. KScript has exactly two kinds of string: single quotes around
    /// plain text, and double quotes for text with <c>{...}</c> inside which is
    /// copied through untouched. Anything else is an error.
    /// </summary>
    public const string PlainTextQuotes = "KS6020";

    /// <summary>An opening <c>if</c>, <c>else if</c>, <c>else</c> or
    /// <c>for</c> whose whole body is one closed-box call. Wrap the call in
    /// <c>&lt;text&gt;{ }&lt;/text&gt;</c> instead.
    /// </summary>
    public const string PreferWrapAround = "KS6021";

    public const string CommentedDivision = "KS6022";

    /// <summary>
    /// A unary <c>-</c> in front of a <c>^</c> power. KScript takes
    /// <c>-2^2</c> to mean <c>(-2)^2 = 4</c>, not <c>-(2^2) = -4</c>. Write
    /// <c>-(2^2)</c> when the intent is the latter.
    /// </summary>
    public const string MinusBeforePower = "KS6023";

    /// <summary>
    /// A flag given a value: <c>found=$flag is true</c>. A bare word is true
    /// and has no spelling for false, so <c>true</c> or <c>false</c> there is
    /// a mistake, not a stylistic choice.
    /// </summary>
    public const string FlagValue = "KS6024";

    /// <summary>
    /// UnusedMaskSymbol is in IsUnnecessary; MaskSymbolItself is not.
    /// </summary>
    public const string MaskSymbolItself = "KS6025";
    public const string UnusedMaskSymbol = "KS6026";

    /// <summary>
    /// Reflection picks up every public const string in this class, so each new code counts as
    /// built in without being listed anywhere. A public const string that is not a code would be
    /// counted too. Static readonly fields, this one included, are not literals and are skipped.
    /// ToHashSet drops a repeated value rather than throwing, so two constants sharing a code go
    /// unnoticed here.
    /// </summary>
    private static readonly HashSet<string> BuiltInCodes = typeof(DiagnosticCodes).GetFields()
        .Where(field => field.IsLiteral && field.FieldType == typeof(string))
        .Select(field => (string)field.GetRawConstantValue()!)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>Where a code is documented.</summary>
    public static string HelpUrl(string? code)
        => "https://code.example/kscript/kscript/blob/master/docs/errors.md#" + (code ?? string.Empty).ToLowerInvariant();

    /// <summary>
    /// Ordinal and case-sensitive: "KS2001" is built in, "ks2001" is not.
    /// </summary>
    public static bool IsBuiltIn(string code) => BuiltInCodes.Contains(code);

    /// <summary>Codes for something declared but never used.</summary>
    public static bool IsUnnecessary(string code)
        => code is UnusedFunction or UnusedVariable or UnusedParameter or UnusedImport or UnusedMaskSymbol;
}

/*
 * Holds the KScript vocabulary as static tables: the statement words with their kind, snippet and
 * help text, the clause and header words, the continuation operators, the operator words, the
 * duration and calendar units, the model settings, the type rule words and the fenced-code
 * languages. Several tables are built from others when the class is first initialised: the
 * statement lookup, the continuation and value word sets, and the unit, setting and rule word
 * lists. Static initialisers run in text order, so each source list must stay declared above the
 * tables built from it. Lookups by spelling use ordinal comparison, so they are case-sensitive.
 * Statement and ModelSetting return null for an unknown spelling, and FlowWords builds a new query
 * on every read.
 */
namespace KScript.Syntax.Grammar;

/// <summary>
/// The KScript vocabulary. This is everything a grammar file writes twice: the lexer
/// recognises these spellings and the grammar colours them, so the lists live here once and both
/// read them.
/// </summary>
public static class Lexicon
{
    /// <summary>
    /// These are consts rather than static fields so that they can stand as constant patterns, as
    /// in `s.Kind is Flow or Continuation` in FlowWords. The table below writes both the short
    /// alias and the full StatementKind name.
    /// </summary>
    private const StatementKind Flow = StatementKind.Flow;
    /// <summary>
    /// Continuation statements are the ones that only follow another block. Each entry of this kind
    /// in the table names that block in ContinuesAfter: "if" for elif and else, and "try" for catch
    /// and finally.
    /// </summary>
    private const StatementKind Continuation = StatementKind.Continuation;
    /// <summary>
    /// Declaration entries that also set DeclaresType (type, model, enum, error and the rest)
    /// introduce a named type. The import, strict, const, fn and override entries do not set it.
    /// </summary>
    private const StatementKind Declaration = StatementKind.Declaration;

    /// <summary>The statement a spelling is, or null when it is not one.</summary>
    public static Statement? Statement(string word) =>
        word != null && ByWord.TryGetValue(word, out var statement) ? statement : null;

    /// <summary>
    /// Returns false for null as well as for unknown words. Statement checks for null before the
    /// dictionary lookup, and a Dictionary lookup would throw on a null key.
    /// </summary>
    public static bool IsStatement(string word) => Statement(word) != null;

    /// <summary>
    /// The flow and continuation statement words, followed by the clause words.
    /// </summary>
    public static IEnumerable<string> FlowWords =>
        Statements.Where(s => s.Kind is Flow or Continuation).Select(s => s.Word).Concat(ClauseWords);

    /// <summary>
    /// Whether a "/" after this character begins a regular expression rather than following
    /// written code.
    /// </summary>
    public static bool RegexCanFollow(char c) => c is '\n' or '!' or '%' or '&' or '(' or '*' or '+'
        or ',' or '-' or ':' or ';' or '<' or '=' or '>' or '?' or '[' or '{' or '|';

    /// <summary>The model setting with this name, or null when the spelling is not one.</summary>
    public static ModelSetting? ModelSetting(string name) => ModelSettings.FirstOrDefault(s => s.Name == name);

    /// <summary>
    /// Each spelling here must be unique, because ByWord below is built with ToDictionary, and a
    /// repeated word would throw while the class initialises. Snippets use editor snippet
    /// placeholders: $0 is the final cursor, ${1:name} is a numbered field with default text, and a
    /// repeated number such as ${1:OrderPlaced} in listener and policy edits every copy at once.
    /// The escaped \$ in the const and for snippets inserts a literal dollar sign.
    /// </summary>
    public static IReadOnlyList<Statement> Statements { get; } =
    [
        new Statement("import", Declaration)
            { Snippet = "import $0", Help = "Imports a package with `import KScript.IO`, or another script with `import \"./helpers.kscript\"`." },
        new Statement("strict", Declaration) { Snippet = "strict",
            Help = "Turns on strict types: every value needs a type the checker can prove, and a type mistake stops the script before it runs. Write `strict` at the top of the file, before anything but imports." },
        new Statement("const", Declaration) { Snippet = "const \\$${1:name} = $0", CodeForm = "const $name = value",
            Help = "Defines a constant. Write `const limit = 10`." },
        new Statement("echo", StatementKind.Value) { Follows = StatementFollows.Value, Snippet = "echo $0" },

        new Statement("if", StatementKind.Flow) { Follows = StatementFollows.Condition, Snippet = "if ${1:condition} {\n\t$0\n}",
            Help = "Runs a block when its condition is true. Write `if $ready { ... }`, or `if $ready => @start()` for one statement on the same line, followed by optional `elif condition { ... }` and `else { ... }` branches." },
        new Statement("elif", StatementKind.Continuation) { ContinuesAfter = "if", Follows = StatementFollows.Condition, Snippet = "elif ${1:condition} {\n\t$0\n}",
            Help = "Tests another condition after an if or elif branch. Write `elif $ready { ... }`, or `elif $ready => @start()` for one statement." },
        new Statement("else", StatementKind.Continuation) { ContinuesAfter = "if", Snippet = "else {\n\t$0\n}",
            Help = "Runs the fallback branch. Write `else { ... }` after an if, elif, or for block, or `else => @stop()` for one statement." },
        new Statement("guard", StatementKind.Flow) { Follows = StatementFollows.Condition, Snippet = "guard ${1:condition} else {\n\t${2:return}\n}",
            Help = "Checks a precondition. Write `guard $ready else { return }`. The failure block leaves with return, throw, break, continue or exit." },
        new Statement("while", StatementKind.Flow) { Follows = StatementFollows.Condition, Snippet = "while ${1:condition} {\n\t$0\n}",
            Help = "Repeats while its condition is true. Write `while $remaining > 0 { ... }`." },
        new Statement("for", StatementKind.Flow) { Snippet = "for ${1:item} in ${2:\\$list} {\n\t$0\n}", CodeForm = "for item in list",
            Help = "Loops over values. Write `for item in $items { ... }`." },
        new Statement("match", StatementKind.Flow) { Follows = StatementFollows.Condition, Snippet = "match ${1:\\$value} {\n\t$0\n}",
            Help = "Selects the first matching arm. Write `match $n { 0 => 'zero', _ => 'other' }`." },
        new Statement("try", StatementKind.Flow) { Snippet = "try {\n\t$0\n} catch err {\n\t\n}",
            Help = "Runs statements with one or more error handlers and optional cleanup. Write `try { ... } catch Validation as err { ... }`." },
        new Statement("catch", StatementKind.Continuation) { ContinuesAfter = "try", Snippet = "catch err {\n\t$0\n}",
            CodeForm = "catch err",
            Help = "Recovers from errors. Use `@load() catch Validation => $err.message` for a fallback value or append `catch Validation { return $err.message }` to a declaration. Omit the type to catch any error." },
        new Statement("finally", StatementKind.Continuation) { ContinuesAfter = "try", Snippet = "finally {\n\t$0\n}",
            Help = "Runs cleanup after the try body and any catch. Append `finally { ... }` after the preceding block." },
        new Statement("break", Flow) { Help = "Exits the enclosing loop. Write `break`." },
        new Statement("continue", Flow) { Help = "Starts the next iteration of the enclosing loop. Write `continue`." },
        new Statement("return", Flow) { Follows = StatementFollows.Value, Snippet = "return $0",
            Help = "Leaves the current function. Write `return $result` to send a value to the caller, or `return` to return null." },
        new Statement("exit", Flow) { Follows = StatementFollows.Value,
            Help = "Stops the script. Write `exit 3` to set the process exit status or `exit` for status zero." },
        new Statement("throw", Flow) { Follows = StatementFollows.Value, Snippet = "throw '$0'",
            Help = "Raises an error when the statement runs. Use `throw Validation \"Invalid age\"` for a message, or `throw Error(message: 'Oops', value: $age, cause: $original)` for named fields. To throw a payload map, write `throw $payload`. Inside a catch, bare `throw` rethrows the current error. Use `throw if condition { ... }` for a conditional throw." },
        new Statement("wait", Flow) { Follows = StatementFollows.Value },

        new Statement("fn", StatementKind.Declaration) { Snippet = "fn ${1:name}($2) {\n\t$0\n}",
            Help = "Declares a function. Write `fn greet(name: string) => \"Hi {$name}\"` or give it a statement body with braces. Call it with `@greet('Joan')`." },
        new Statement("override", Declaration),
        new Statement("type", Declaration) { DeclaresType = true, Snippet = "type ${1:Name} {\n\t${2:field}: ${3:string}\n}",
            Help = "Declares a type. Write `type Person { name: string }` for a record, or `type Key with [string] { min: 3 }` for a refinement." },
        new Statement("model", Declaration) { DeclaresType = true,
            Help = "Declares a persisted record. Write `model Person(key: id) { id: int }`. Model options follow the name and fields go in the body." },
        new Statement("enum", Declaration) { DeclaresType = true, Snippet = "enum ${1:Name} { ${2:a}, ${3:b} }",
            Help = "Declares a set of named values. Write `enum Size { small, large }`." },
        new Statement("error", Declaration) { DeclaresType = true, Snippet = "error ${1:Name} {\n\t$0\n}",
            Help = "Declares an error type. Write `error InvalidAge extends Validation { age: int }`, then `throw InvalidAge(age: $age)`." },
        new Statement("job", Declaration) { DeclaresType = true,
            Help = "Declares a background job. Put its fields and a `fn handle() { ... }` method inside `job SendMessage { ... }`." },
        new Statement("extend", Declaration) { DeclaresType = true, Snippet = "extend ${1:string} {\n\tfn ${2:name}() => $0\n}",
            Help = "Adds methods to a type. Write `extend string { fn example() => $this }`." },
        new Statement("event", Declaration) { DeclaresType = true, Snippet = "event ${1:OrderPlaced} {\n\t${2:order_id}: ${3:int}\n}",
            Help = "Declares an app event (KScript.Queue). Write `event OrderPlaced { order_id: int }`, then `@dispatch_event(OrderPlaced(order_id: 7))`." },
        new Statement("listener", Declaration) { DeclaresType = true, Snippet = "listener for ${1:OrderPlaced} {\n\tfn ${2:send_receipt}(event: ${1:OrderPlaced}) {\n\t\t$0\n\t}\n}",
            Help = "Listens for an event (KScript.Queue). Write `listener for OrderPlaced { fn send_receipt(event: OrderPlaced) { } }`." },
        new Statement("policy", Declaration) { DeclaresType = true, Snippet = "policy for ${1:Post} {\n\tfn ${2:update}(user: User, ${3:post}: ${1:Post}) => $0\n}",
            Help = "Says who may do what to a model's records. Write `policy for Post { fn update(user: User, post: Post) => $user.id == $post.author_id }`." },
    ];

    /// <summary>
    /// This initialiser reads Statements, so it must stay below that list; moved above it,
    /// Statements would still be null here. Because the comparer is ordinal, "If" or "IF" is not a
    /// statement.
    /// </summary>
    private static readonly Dictionary<string, Statement> ByWord =
        Statements.ToDictionary(s => s.Word, StringComparer.Ordinal);

    /// <summary>
    /// FlowWords appends these three after the flow and continuation statement words. "in" also
    /// appears in WordContinuations, OperatorWords and HeaderWords, so each of those tables answers
    /// for it separately.
    /// </summary>
    public static IReadOnlyList<string> ClauseWords { get; } = ["in", "at", "when"];

    /// <summary>
    /// Words used in declaration headers and loops, each with its help text and the statement
    /// it belongs to.
    /// </summary>
    public static IReadOnlyDictionary<string, (string Help, string Of)> HeaderWords { get; } =
        new Dictionary<string, (string Help, string Of)>(StringComparer.Ordinal)
        {
            // Each value pairs the help text with Of, the statement word the header word belongs
            // to. "override" is both a header word here and a Declaration statement in Statements,
            // and "in" and "at" also belong to ClauseWords.
            ["with"] =
                ("Builds this type from others. `type Percent with [int] { min: 0 }` makes a native type of your own: an int that also follows the rules in its block (min:, max:, pattern:, validate:...). `type Admin with [User, Auditable]` joins record types, so it has all their fields.", "type"),
            ["extends"] =
                ("Builds on another declaration: an error extends the error type it is a kind of (`error Missing extends NotFound`), a model extends mixins (`extends Timestamps`), and a type extends a type whose method signatures it implements.", "type"),
            ["override"] =
                ("Replaces a method that already exists, such as one of a built-in type's methods in an extend block: `override fn format() => ...`.", "extend"),
            ["private"] =
                ("Only the type's own code can use this field or method: `private count: int`, `private fn tally() { }`.", "type"),
            ["in"] =
                ("Names the list a for loop goes through: `for item in $items { }`.", "for"),
            ["at"] =
                ("Names the position in a for loop, counted from 0: `for item at i in $items { }`.", "for"),
        };

    /// <summary>
    /// This set is computed once, from the Continuation entries in Statements, and so holds elif,
    /// else, catch and finally. A new continuation statement added to the list is picked up here
    /// automatically.
    /// </summary>
    public static IReadOnlySet<string> ContinuationWords { get; } =
        Statements.Where(s => s.Kind == StatementKind.Continuation).Select(s => s.Word).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Operators that, ending a line, carry the expression on to the next line.
    /// </summary>
    public static IReadOnlyList<string> TrailingContinuations { get; } = ["|>", "->", "=>", "??", "==", "!=", ">=", "<=", "+", "-", "*", "/", "%", ",", "?", ":", "=", "<", ">", ".."];

    /// <summary>
    /// These spellings are meant to appear at the start of a line. "??" and "?." come before "?",
    /// so a scan that stops at the first match in list order sees the longer spelling first. The
    /// trailing list above orders "==", "=&gt;" and the like ahead of "=" and "&gt;" in the same
    /// way.
    /// </summary>
    public static IReadOnlyList<string> LeadingContinuations { get; } = ["|>", "->", "??", "?.", "?", ":", "."];

    /// <summary>
    /// Each of these words also appears in OperatorWords.
    /// </summary>
    public static IReadOnlyList<string> WordContinuations { get; } = ["and", "or", "not", "step", "in"];

    /// <summary>
    /// Binary operator spellings shared by expression hosts for continuation shortcuts.
    /// </summary>
    public static IReadOnlyList<string> OperatorWords { get; } =
        ["and", "or", "not", "in", "step", "is", "when", "eq", "ne", "lt", "le", "gt", "ge"];

    /// <summary>
    /// This is the union of OperatorWords and the statement words whose ExpressionFollows is true.
    /// Building it as an ordinal set collapses any word found in both sources. Unlike MapWords, it
    /// filters statements on ExpressionFollows rather than testing Follows directly.
    /// </summary>
    public static IReadOnlySet<string> ValueWords { get; } =
        OperatorWords.Concat(Statements.Where(s => s.ExpressionFollows).Select(s => s.Word)).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The operator words plus the statement names that take a value operand.
    /// </summary>
    public static IReadOnlySet<string> MapWords { get; } =
        OperatorWords.Concat(Statements.Where(s => s.Follows == StatementFollows.Value).Select(s => s.Word))
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Each length is in seconds, and ms is a fraction of one, so the type is double: w is 7 ×
    /// 86400 = 604800, and ms is 0.001. "min" and "m" both mean 60 seconds here. Months are written
    /// "mo" and kept in CalendarUnits, because a month has no fixed length in seconds.
    /// </summary>
    public static IReadOnlyList<(string Unit, double Seconds)> DurationUnits { get; } =
        [("w", 604800), ("d", 86400), ("h", 3600), ("min", 60), ("m", 60), ("s", 1), ("ms", 0.001)];

    /// <summary>Calendar units, each with its length in months.</summary>
    public static IReadOnlyList<(string Unit, int Months)> CalendarUnits { get; } =
        [("y", 12), ("mo", 1)];

    /// <summary>
    /// The calendar units come first, then the duration units, giving nine spellings in this order:
    /// y, mo, w, d, h, min, m, s, ms. ToArray takes the list once at initialisation, so both source
    /// lists must stay declared above this one.
    /// </summary>
    public static IReadOnlyList<string> DurationUnitWords { get; } =
        CalendarUnits.Select(u => u.Unit).Concat(DurationUnits.Select(u => u.Unit)).ToArray();

    /// <summary>
    /// The settings a model's attribute block knows, each carrying its own name.
    /// </summary>
    public static IReadOnlyList<ModelSetting> ModelSettings { get; } =
    [
        new("table", ModelSettingForm.Text, false),
        new("connection", ModelSettingForm.Text, false),
        new("key", ModelSettingForm.Text, true),
        new("timestamps", ModelSettingForm.Flag, true),
        new("soft_deletes", ModelSettingForm.Flag, true),
        new("unique", ModelSettingForm.List, true),
        new("index", ModelSettingForm.List, true),
        new("hidden", ModelSettingForm.List, true),
        new("guarded", ModelSettingForm.List, true),
        new("mixin", ModelSettingForm.Flag, false),
        new("auto_create", ModelSettingForm.Flag, false),
    ];

    /// <summary>
    /// These are the eleven setting names in list order, taken once at initialisation.
    /// ModelSetting(name) instead searches ModelSettings in order with an exact string comparison,
    /// and returns null when no entry matches.
    /// </summary>
    public static IReadOnlyList<string> ModelSettingNames { get; } =
        ModelSettings.Select(s => s.Name).ToArray();

    /// <summary>
    /// Type rule attributes (for example "min: 0").
    /// </summary>
    public static IReadOnlyList<string> TypeRuleAttributes { get; } = ["min", "max", "pattern", "one_of", "not"];

    /// <summary>Methods inside a type block that carry a block of code.</summary>
    public static IReadOnlyList<string> TypeRuleMethods { get; } = ["validate", "normalize", "value", "parse"];

    /// <summary>Type declaration rules that introduce code.</summary>
    public static IReadOnlyList<string> TypeDeclarationRules { get; } = ["factory"];

    /// <summary>
    /// The spread order is attributes, then declaration rules, then methods. That differs from the
    /// order the lists are declared in, so "factory" sits between "not" and "validate". The result
    /// holds ten words: five attributes, one declaration rule and four methods.
    /// </summary>
    public static IReadOnlyList<string> TypeRuleWords { get; } =
        [.. TypeRuleAttributes, .. TypeDeclarationRules, .. TypeRuleMethods];

    /// <summary>
    /// The language words a fenced code block may name.
    /// </summary>
    public static IReadOnlyList<string> FenceLanguages { get; } =
        ["text", "sql", "html", "css", "js", "javascript", "json", "md", "markdown", "latex", "tex",
         "yaml", "yml", "xml", "string", "kscript", "scss", "ks.css", "ks.scss", "ts", "typescript",
         "jsonc", "ps1", "csv"];

    /// <summary>Fence languages whose blocks hold plain text rather than code.</summary>
    public static IReadOnlyList<string> PlainFenceLanguages { get; } = ["text", "string", "csv"];
}

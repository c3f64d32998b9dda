namespace KScript.Syntax.Markup;

/// <summary>
/// The names that mean something to a reader who has written
/// other code: keywords, the printing functions, and the
/// commands a few other languages have.
///
/// This language spells `match`, `import` and `fn` where other
/// languages spell `switch`, `require` and `function`. These
/// tables let a check say out loud which word the language has
/// instead.
/// </summary>
public static class ForeignHabits
{
    /// <summary>
    /// Whether a word is another language's way of declaring a function, so it
    /// stands where `fn` was meant.
    /// </summary>
    public static bool IsFunctionWord(string word) =>
        word is not null && Keywords.TryGetValue(word, out var alternative) && alternative.Replacement == "fn";

    /// <summary>
    /// The advice for a command another language has and this one does not,
    /// or null when the name is not one of them.
    /// </summary>
    public static string? UnknownCommand(string? name) =>
        name is null || !Commands.TryGetValue(name, out var advice) ? null : "KScript has no @" + name + ". " + advice;

    /// <summary>
    /// The words that mean printing elsewhere. Printing is `echo` here.
    /// </summary>
    public static readonly IReadOnlySet<string> PrintWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "print", "println", "printf", "puts", "say", "console.log",
        "console.writeline", "system.out.println", "print_r", "var_dump", "writeln",
    };

    /// <summary>
    /// The words other languages spell where this one spells differently:
    /// the word this language uses, and an example of it.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Replacement, string Example)> Keywords =
        new Dictionary<string, (string, string)>(StringComparer.Ordinal)
        {
            // Keywords compare case-sensitively, unlike PrintWords and Commands, so Foreach or
            // SWITCH finds no entry. IsFunctionWord matches on the replacement fn, so a new word
            // that declares a function is recognised only if it maps to fn. Words sharing a
            // replacement repeat the same example so each suggests the same form.
            ["foreach"] = ("for", "for item in $list { }"),
            ["switch"] = ("match", "match $value { 1 => { } _ => { } }"),
            ["elseif"] = ("elif", "} elif $n > 1 { }"),
            ["elsif"] = ("elif", "} elif $n > 1 { }"),
            ["require"] = ("import", "import \"lib/tools.kscript\""),
            ["include"] = ("import", "import \"lib/tools.kscript\""),
            ["using"] = ("import", "import KScript.IO"),
            ["raise"] = ("throw", "throw Validation \"Age must be positive\""),
            ["except"] = ("catch", "} catch err { }"),
            ["rescue"] = ("catch", "} catch err { }"),
            ["class"] = ("type", "type Person { name: string, age: int }"),
            ["struct"] = ("type", "type Person { name: string, age: int }"),
            ["function"] = ("fn", "fn greet(who) { }"),
            ["def"] = ("fn", "fn greet(who) { }"),
            ["func"] = ("fn", "fn greet(who) { }"),
        };

    /// <summary>
    /// The commands other languages spell, and the method that says in this
    /// one what they meant.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Commands = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["len"] = "Use the count method: $list->count().",
        ["length"] = "Use the count method: $list->count().",
        ["size"] = "Use the count method: $list->count().",
        ["count"] = "Use the count method: $list->count().",
        ["strlen"] = "Use the count method: $text->count().",
        ["print"] = "Print with echo: echo 'Hello'.",
        ["println"] = "Print with echo: echo 'Hello'.",
        ["typeof"] = "Use the type method: $value->type().",
        ["str"] = "Use the to_string method: $value->to_string().",
        ["tostring"] = "Use the to_string method: $value->to_string().",
        ["int"] = "Use the to_int method: $text->to_int().",
        ["float"] = "Use the to_number method: $text->to_number().",
        ["parseint"] = "Use the to_int method: $text->to_int().",
        ["parsefloat"] = "Use the to_number method: $text->to_number().",
        ["upper"] = "Use the upper method: $text->upper().",
        ["lower"] = "Use the lower method: $text->lower().",
        ["strtoupper"] = "Use the upper method: $text->upper().",
        ["strtolower"] = "Use the lower method: $text->lower().",
    };
}

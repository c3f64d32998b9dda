/*
 * Checks the naming and wording rules for everything a KScript package registers, and for settings
 * and error types. The per-item checks (Element, Callable, Field) each chain many small rule
 * methods with ??, so the first non-null message wins and the rules after it are not evaluated.
 * Every rule returns null when it has nothing to say, or a sentence built by Said. Together and
 * Tables instead walk all registered packages and collect every problem they find. Enforce turns
 * one message, or a list of them, into a ConventionException; Settings calls it directly.
 */
namespace KScript.Runtime;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using KScript.Metadata;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

/// <summary>
/// The house rules about naming and meaning.
///
/// The naming half is checked one name at a time: <see cref="Element"/>,
/// <see cref="Callable"/> and <see cref="Field"/> check everything a package
/// registers, and <see cref="Name"/>, <see cref="ErrorTypeName"/> and
/// <see cref="SettingName"/> the other names. The meaning half needs the other
/// members of every package, so it runs from <see cref="Together"/> over
/// everything that is registered, and <see cref="Tables"/> checks that the lists
/// of exceptions still match what is registered.
/// </summary>
public static class Conventions
{
    /// <summary>
    /// The only method that may be called flush: <c><![CDATA[$logger->flush()]]></c>
    /// writes out what is being held back.
    /// </summary>
    public const string TheOneFlush = "logger->flush";

    /// <summary>
    /// The packages whose elements describe things, so they are PascalCase.
    /// Every other package's elements are actions, and they are snake_case.
    /// </summary>
    public static readonly IReadOnlySet<string> ThingPackages = new HashSet<string>(StringComparer.Ordinal) { "KScript.UI", "KScript.Http", "KScript.Document" };

    /// <summary>
    /// A package that is written as actions at the top level, and as the things
    /// those actions are about inside one named element.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ThingsInside = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["KScript.Data"]  = "Migration",
        ["KScript.Queue"] = "Schedule",
    };

    /// <summary>
    /// The names an argument that declares a variable may have.
    /// </summary>
    public static readonly IReadOnlySet<string> DeclaringArguments = new HashSet<string>(StringComparer.Ordinal) { "name", "into", "as", "each", "at" };

    /// <summary>
    /// The names the file an element reads or acts on does not take: it is
    /// <c>path</c>, and where its result goes is <c>to</c>.
    /// </summary>
    public static readonly IReadOnlySet<string> FileArgumentNames = new HashSet<string>(StringComparer.Ordinal) { "src", "file", "filename", "file_name", "source", "sample" };

    /// <summary>
    /// The names a variable for a position does not take: it is <c>at</c>, as
    /// in <c>for item at i in $list</c>.
    /// </summary>
    public static readonly IReadOnlySet<string> PositionArgumentNames = new HashSet<string>(StringComparer.Ordinal) { "index", "position", "idx" };

    /// <summary>
    /// The verbs that ask about their argument and answer true or false, so a
    /// method may keep the verb instead of <c>is_</c> or <c>has_</c>
    /// (<c>value->contains(text)</c>).
    /// </summary>
    public static readonly IReadOnlySet<string> VerbQuestions = new HashSet<string>(StringComparer.Ordinal)
    {
        "contains", "starts_with", "ends_with", "matches",
        "exists", "route_is", "any", "all", "in", "is", "test", "satisfies",
        "overlaps", "verify", "needs_rehash", "can", "cannot", "not",
        "secure_equals",
    };

    /// <summary>
    /// The actions that answer true or false to say whether they worked
    /// (<c>!set</c> whether it wrote, <c>!remove</c> whether the key was there),
    /// so the convention does not ask them for <c>is_</c> or <c>has_</c>.
    /// </summary>
    public static readonly IReadOnlySet<string> ActionsThatReport = new HashSet<string>(StringComparer.Ordinal)
    {
        "set", "set_if_absent", "remove", "delete", "force_delete",
        "add", "save", "restore", "retry", "drop_table", "create_table",
        "revoke_token", "revoke_passkey", "oidc_disconnect",
        "send", "copy", "move", "confirm", "assert", "to_bool",
        "attempt", "login", "logout", "release", "acquire",
    };

    /// <summary>
    /// The elements that ask a person a question, so a yes or no in their
    /// description is the person's answer, not a boolean.
    /// </summary>
    public static readonly IReadOnlySet<string> AboutAPersonsAnswer = new HashSet<string>(StringComparer.Ordinal) { "confirm" };

    /// <summary>
    /// The other verbs for things kept by key, which are not used: those things
    /// use get, set, has and remove, and clear empties them.
    /// </summary>
    public static readonly IReadOnlySet<string> OtherKeyedVerbs = new HashSet<string>(StringComparer.Ordinal) { "put", "forget", "unset", "erase", "purge", "wipe", "empty", "reset_all" };

    /// <summary>
    /// The unit of a length of time, which belongs in the value, never in a name.
    /// </summary>
    public static readonly IReadOnlySet<string> UnitNames = new HashSet<string>(StringComparer.Ordinal) { "ms", "milliseconds", "seconds", "secs", "minutes", "hours" };

    /// <summary>
    /// The names that mean a length of time (<c>timeout: 5m</c>), so an argument
    /// taking one declares a duration rather than text.
    /// </summary>
    public static readonly IReadOnlySet<string> TimeNames = new HashSet<string>(StringComparer.Ordinal) { "timeout", "ttl", "every", "delay", "wait", "backoff", "retry_after", "retry_until", "unique_for", "lockout", "duration", "expires" };

    /// <summary>
    /// Suffixes used by IsTimeName. A name must be longer than the suffix, so "cache_for" counts as
    /// a length of time but "_for" on its own does not.
    /// </summary>
    private static readonly string[] TimeEndings = { "_for", "_after", "_until", "_timeout", "_ttl" };

    /// <summary>
    /// A name that looks like a length of time but is not one, keyed
    /// <c>element argument</c> or <c>callable parameter</c>, with the reason.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NotALengthOfTime = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// The types whose fields are the user's own data, so a method there with no
    /// arguments is not asked to become a field.
    /// </summary>
    public static readonly IReadOnlySet<string> FieldsAreTheUsersOwn = new HashSet<string>(StringComparer.Ordinal) { "record", "map", "any" };

    /// <summary>
    /// The fence types, which share the document's methods: a method with no
    /// arguments on them is allowed when the document's method of that name is
    /// in <see cref="ZeroArgumentMethods"/>.
    /// </summary>
    private static readonly string[] FenceTypes = { "markdown", "latex" };

    /// <summary>
    /// The methods with no arguments on a type that has fields, which stay
    /// methods rather than fields (<see cref="Field"/>), each with the work
    /// that keeps it a method rather than reading what is there.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ZeroArgumentMethods = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["base64->decode"]           = "decodes the text",
        ["card->reveal"]             = "gives the whole number, which is hidden everywhere else",
        ["color->css"]               = "the colour written for CSS",
        ["color->hex"]               = "the colour written as #rrggbb",
        ["color->rgb"]               = "the colour as a list of three numbers",
        ["date->date"]               = "a new date without the time",
        ["date->iso"]                = "the date written as ISO 8601",
        ["date->timestamp"]          = "the date converted to seconds since 1970",
        ["domain->ascii"]            = "the name converted to punycode",
        ["duration->iso"]            = "the length of time written as ISO 8601",
        ["iban->formatted"]          = "the number written in groups of four",
        ["phone->tel"]               = "the number written as a tel: link",
        ["type->schema"]             = "builds the type's JSON Schema",
        ["error->chain"]             = "walks the causes into a list",
        ["file->read_text"]          = "reads the file",
        ["file->read_lines"]         = "reads the file",
        ["file->read_bytes"]         = "reads the file",
        ["file->sha256"]             = "reads and hashes the file",
        ["response->check"]          = "throws unless the status is 2xx",
        ["document->pages"]          = "lays the document out to count its pages",
        ["document->words"]          = "counts the words in the text",
        ["database->tables"]         = "asks the database",
        ["queue->size"]              = "asks the queue's driver",
        ["queue->waiting"]           = "asks the queue's driver",
        ["queue->failed"]            = "asks the queue's driver",
        ["cache->keys"]              = "reads the store, leaving out what has run out",
        ["session->all"]             = "copies every value into a map",
        ["logger->entries"]          = "copies what a memory provider holds",
        ["cache->clear"]             = "removes every key",
        ["storage->clear"]           = "deletes every file",
        ["file->delete"]             = "deletes the file",
        ["chat->reset"]              = "forgets the conversation",
        ["session->regenerate"]      = "gives the session a new id",
        ["session->clear"]           = "removes every value",
        ["logger->flush"]            = "writes out what is held back",
    };

    /// <summary>
    /// The commands that repeat a method on purpose, keyed
    /// <c>@command = type->method</c>, with the reason. The command takes the
    /// value as its first argument and the method's parameters after it.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DeliberatePairs = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["@sqrt = number->sqrt"]         = "maths function",
        ["@abs = number->abs"]           = "maths function",
        ["@floor = number->floor"]       = "maths function",
        ["@ceil = number->ceil"]         = "maths function",
        ["@round = number->round"]       = "maths function",
        ["@clamp = number->clamp"]       = "maths function",
        ["@sum = list->sum"]             = "takes any number of values: @sum(1, 2, 3)",
        ["@average = list->average"]     = "takes any number of values",
        ["@median = list->median"]       = "takes any number of values",
        ["@stdev = list->stdev"]         = "takes any number of values",
        ["@min = list->min"]             = "takes any number of values: @min($a, $b, 0)",
        ["@max = list->max"]             = "takes any number of values",
        ["@lighten = color->lighten"]    = "CSS colour text in stylesheets",
        ["@darken = color->darken"]      = "CSS colour text in stylesheets",
        ["@mix = color->mix"]            = "CSS colour text in stylesheets",
    };

    /// <summary>
    /// The names that are both a statement and a command on purpose, with the
    /// reason.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> StatementAndCommand = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["llm"]      = "prompt text against a prompt that is a value",
        ["locale"]   = "the statement sets what the command reads",
        ["markdown"] = "a block of Markdown in a page against Markdown that is a value",
    };

    /// <summary>
    /// The words after <c>no </c> that make a description say yes or no
    /// (<c>no if ...</c>).
    /// </summary>
    private static readonly string[] NoWords = { "if", "when", "for" };

    /// <summary>
    /// The name a rename gives, without the arguments it may show.
    /// </summary>
    internal static string MethodName(string rename)
    {
        // Only the first '(' matters: "to_list(sep)" gives "to_list", and a rename with no
        // parenthesis comes back unchanged.
        int at = rename.IndexOf('(');
        return at < 0 ? rename
                      : rename[..at];
    }

    // ---------------------------------------------------------------- the checks

    /// <summary>
    /// True for the verb questions that ask about the receiver itself, with no
    /// argument.
    /// </summary>
    private static bool AsksWithoutArguments(string name) =>
        name == "exists" || name == "needs_rehash" || name == "not";

    /// <summary>
    /// True when the name is written so: lower-case words joined with
    /// underscores (<c>for_each</c>, <c>allow_any_variable</c>).
    /// </summary>
    public static bool IsSnakeCase(string name)
    {
        // The first character must be an ASCII lower-case letter, so null, empty, "_x", "1x" and
        // "Name" all fail here before the loop runs.
        if (string.IsNullOrEmpty(name) || name[0] < 'a' || name[0] > 'z')
        {
            return false;
        }

        // Every character, including the first again, must be a-z, 0-9 or '_'. The check is ASCII
        // only, so "café" fails. Doubled or trailing underscores pass here ("for__each_");
        // IsSettingName is the stricter test.
        foreach (char c in name)
        {
            if (c < 'a' || c > 'z')
            {
                if (c < '0' || c > '9')
                {
                    if (c != '_')
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// True when the name is written so: words joined with no separator and each
    /// starting with a capital (<c>SetBody</c>, <c>Database</c>), the rule for
    /// the elements of the packages whose elements describe things.
    /// </summary>
    public static bool IsPascalCase(string name)
    {
        // The first character must be an ASCII capital. After that only letters and digits are
        // allowed, with no underscore, so "SetBody" and "HTTPServer" pass and "Set_Body" fails.
        if (string.IsNullOrEmpty(name) || name[0] < 'A' || name[0] > 'Z')
        {
            return false;
        }

        foreach (char c in name)
        {
            if (c < 'a' || c > 'z')
            {
                if (c < 'A' || c > 'Z')
                {
                    if (c < '0' || c > '9')
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// The snake_case spelling of a name, for the details of a finding.
    /// </summary>
    public static string ToSnakeCase(string name) =>
        NameCase.Snake(name);

    /// <summary>
    /// The PascalCase spelling of a name, for the same purpose.
    /// </summary>
    public static string ToPascalCase(string name) =>
        NameCase.Pascal(name);

    /// <summary>
    /// True for a name that asks a question: <c>has</c> itself, or a name that
    /// begins with <c>is_</c> or <c>has_</c>.
    /// </summary>
    public static bool IsQuestionName(string? name) =>
        name is "has"
             || (name is not null
                 && (name.StartsWith("is_", StringComparison.Ordinal)
                     || name.StartsWith("has_", StringComparison.Ordinal)));

    /// <summary>
    /// True for a name that means a length of time: one of
    /// <see cref="TimeNames"/>, or one that ends in <c>_for</c>, <c>_after</c>,
    /// <c>_until</c>, <c>_timeout</c> or <c>_ttl</c>.
    /// </summary>
    public static bool IsTimeName(string? name)
    {
        // A null name is never a time name, so callers can pass an optional name straight in.
        if (name is null)
        {
            return false;
        }

        // An exact, case-sensitive match against TimeNames is tried before the suffixes: "timeout"
        // matches here, and "connect_timeout" matches through TimeEndings.
        if (TimeNames.Contains(name))
        {
            return true;
        }

        foreach (string ending in TimeEndings)
        {
            // The strict length test keeps a bare suffix from matching. EndsWith is ordinal, so
            // "Cache_For" is not a time name.
            if (name.Length > ending.Length && name.EndsWith(ending, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Assign and Declare are the two attribute kinds treated as introducing a variable.
    /// ToIsADestination, IntoIsAResult, PositionArgument and DeclaringArgument all decide by this
    /// test.
    /// </summary>
    private static bool Declares(AttributeInfo attribute) =>
        attribute.Kind is AttributeKind.Assign or AttributeKind.Declare;

    /// <summary>
    /// Word characters for the whole-word tests. char.IsLetterOrDigit accepts any Unicode letter,
    /// unlike the ASCII-only case checks above.
    /// </summary>
    private static bool IsWord(char c) =>
        char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// True when <paramref name="text"/> contains <paramref name="word"/> as a
    /// whole word, ignoring case; with <paramref name="prefix"/>, a longer word
    /// that starts with it counts too.
    /// </summary>
    private static bool HasWord(string text, string word, bool prefix = false)
    {
        // Each match is tested for word boundaries, and the search resumes one character after it,
        // so a later whole-word match is still found after an embedded one. For example, "alias"
        // inside "aliased" fails because 'e' follows it, but "synonym" with prefix true accepts
        // "synonyms".
        for (int at = text.IndexOf(word, StringComparison.OrdinalIgnoreCase); at >= 0; at = text.IndexOf(word, at + 1, StringComparison.OrdinalIgnoreCase))
        {
            int end = at + word.Length;
            bool before = at == 0 || !IsWord(text[at - 1]);
            bool after = prefix || end == text.Length || !IsWord(text[end]);
            if (before && after)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Every finding reads "&lt;package&gt; registers &lt;what&gt;: &lt;rule&gt;". A null package
    /// becomes "A package", e.g. "A package registers element 'x': ...".
    /// </summary>
    private static string Said(string? package, string what, string rule) =>
        $"{package ?? "A package"} registers {what}: {rule}";

    /// <summary>
    /// Produces the subject text used in findings, for example "element 'Database'".
    /// </summary>
    private static string Show(ElementInfo element) =>
        "element '" + element.Name + "'";

    /// <summary>
    /// Names the argument together with its element, so a finding can be traced to "argument 'path'
    /// on 'read'".
    /// </summary>
    private static string Show(ElementInfo element, AttributeInfo attribute) =>
        $"argument '{attribute.Name}' on '{element.Name}'";

    /// <summary>
    /// How a callable is written in KScript: <c>@verify</c> for a command,
    /// <c>type-&gt;token</c> for a method.
    /// </summary>
    public static string Key(CallableInfo callable) =>
        callable.Kind == CallableKind.Method
             ? callable.ReceiverType + "->" + callable.Name
             : "@" + callable.Name;

    private static string Show(CallableInfo callable) =>
        (callable.Kind == CallableKind.Method ? "method '" : "command '") + Key(callable) + "'";

    /// <summary>
    /// Same as the callable form above, but with the parameter named first, e.g. "parameter 'ttl'
    /// of method 'cache-&gt;set'".
    /// </summary>
    private static string Show(CallableInfo callable, ParameterInfo parameter) =>
        $"parameter '{parameter.Name}' of {(callable.Kind == CallableKind.Method ? "method" : "command")} '{Key(callable)}'";

    /// <summary>
    /// Fields are shown with a dot between receiver and name ("field 'color.red'"), unlike methods,
    /// which use "-&gt;".
    /// </summary>
    private static string Show(ValueFieldInfo field) =>
        $"field '{field.Receiver}.{field.Name}'";

    // ---------------------------------------------------------------- elements

    /// <summary>
    /// The first naming problem of an element and its arguments, or null.
    /// </summary>
    public static string? Element(string? package, ElementInfo element)
    {
        // The element-level rules run before any argument is checked. TrueAndFalse gets
        // aboutAPersonsAnswer set for "confirm", so a yes or no in that element's description is
        // left alone.
        string? problem = ElementName(package, element)
            ?? RetiredElement(package, element)
            ?? Color(package, Show(element), element.Name)
            ?? TrueAndFalse(package, Show(element), element.Description, AboutAPersonsAnswer.Contains(element.Name));
        if (problem != null)
        {
            return problem;
        }

        // Arguments are checked in their declared order, and the first argument with any problem
        // ends the whole check. The rule chain runs before the duplicate test, so a repeated
        // argument that also breaks a rule reports that rule instead.
        for (int i = 0; i < element.Attributes.Count; i++)
        {
            AttributeInfo attribute = element.Attributes[i];
            // The order of this chain matters. The specific messages for "to", "into" and the
            // position names come before DeclaringArgument's general one, so a declaring "index"
            // is told to be "at" rather than just given the list of allowed names.
            problem = ArgumentName(package, element, attribute)
                ?? ToIsADestination(package, element, attribute)
                ?? IntoIsAResult(package, element, attribute)
                ?? PositionArgument(package, element, attribute)
                ?? DeclaringArgument(package, element, attribute)
                ?? FileArgument(package, element, attribute)
                ?? FunctionArgument(package, element, attribute)
                ?? LengthOfTimeArgument(package, element, attribute)
                ?? UnitArgument(package, element, attribute)
                ?? ListArgument(package, element, attribute)
                ?? RetiredArgument(package, element, attribute)
                ?? WordsArgument(package, element, attribute)
                ?? ArgumentColor(package, element, attribute)
                ?? TrueAndFalse(package, Show(element, attribute), attribute.Description);
            if (problem != null)
            {
                return problem;
            }

            // Each argument is compared by ordinal name with every argument before it. The second
            // occurrence is the one reported.
            for (int j = 0; j < i; j++)
            {
                if (element.Attributes[j].Name == attribute.Name)
                {
                    return Said(package, Show(element, attribute), "it is listed twice. An element has each argument once.");
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Element names are PascalCase in the packages about things and snake_case
    /// everywhere else.
    /// </summary>
    public static string? ElementName(string? package, ElementInfo element)
    {
        // A name cannot be both, because the two tests need a different first character. One
        // lower-case word such as "database" is snake_case, and "Database" is PascalCase.
        bool snake = IsSnakeCase(element.Name);
        bool pascal = IsPascalCase(element.Name);
        // Neither form: for example "setBody" has a capital after a lower-case start, and
        // "set-body" has a hyphen. The message offers both spellings so either can be chosen.
        if (!snake && !pascal)
        {
            return Said(package, Show(element), $"element names are PascalCase (things) or snake_case (actions), with no hyphen ({ToSnakeCase(element.Name)} or {ToPascalCase(element.Name)}).");
        }

        // Packages without a name, or whose name does not start with "KScript.", are only held to
        // the basic test above. The things-or-actions split applies only to KScript's own
        // packages.
        if (package == null || !package.StartsWith("KScript.", StringComparison.Ordinal))
        {
            return null;
        }

        // For "KScript.Data", the element "Migration", or an element whose MustBeInside lists only
        // Migration or other PascalCase names, counts as a thing. Every other Data element is an
        // action.
        bool thing = ThingPackages.Contains(package)
            || (ThingsInside.TryGetValue(package, out string? inside) && (element.Name == inside || IsStepInside(element, inside)));
        if (thing && !pascal)
        {
            return Said(package, Show(element), "its elements describe things, so they are PascalCase (" + ToPascalCase(element.Name) + ").");
        }

        // This is the reverse case: a PascalCase name in a package whose elements are actions.
        // Packages in ThingsInside get a message that names their one parent element.
        if (!thing && pascal)
        {
            return Said(package, Show(element), ThingsInside.TryGetValue(package, out string? parent)
                ? $"only {parent} and the steps inside it are PascalCase (declare a step with MustBeInside); its other elements are actions, in snake_case ({ToSnakeCase(element.Name)})."
                : $"its elements are actions, so they are snake_case ({ToSnakeCase(element.Name)}). PascalCase is for the packages whose elements describe things: {string.Join(", ", ThingPackages)}.");
        }

        return null;
    }

    private static bool IsStepInside(ElementInfo element, string parent)
    {
        // An element with no MustBeInside list is never a step inside the parent.
        if (element.MustBeInside == null || element.MustBeInside.Count == 0)
        {
            return false;
        }

        // Every listed outer element must be the parent or itself PascalCase. ["Migration",
        // "Table"] qualifies and ["Migration", "query"] does not. A list made only of PascalCase
        // names also qualifies when it does not contain the parent.
        foreach (string outer in element.MustBeInside)
        {
            if (outer != parent && !IsPascalCase(outer))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A retired element name is not brought back.
    /// </summary>
    public static string? RetiredElement(string? package, ElementInfo element)
    {
        // Retired.RenamedElements is consulted before Retired.Elements. A name in both gets the
        // message that gives its new name.
        if (Retired.RenamedElements.TryGetValue(element.Name, out var renamed))
        {
            return Said(package, Show(element), "that name was retired; it is now " + renamed.Rename + " (Retired.RenamedElements). Don't bring the old name back.");
        }

        // The replacement text shown comes from the Retired.Elements entry, so the finding tells
        // the package author what users are pointed to.
        if (Retired.Elements.TryGetValue(element.Name, out var retired))
        {
            return Said(package, Show(element), "that name is in Retired.Elements, which tells users what to write instead (" + retired.Replacement + "). Don't bring the old name back.");
        }

        return null;
    }

    public static string? ArgumentName(string? package, ElementInfo element, AttributeInfo attribute)
    {
        // Applies to every argument, whatever its kind. The suggested spelling comes from
        // NameCase.Snake.
        if (!IsSnakeCase(attribute.Name))
        {
            return Said(package, Show(element, attribute), "arguments are snake_case (" + ToSnakeCase(attribute.Name) + ").");
        }

        return null;
    }

    public static string? ToIsADestination(string? package, ElementInfo element, AttributeInfo attribute)
    {
        // "to" is only wrong when it declares a variable. A plain "to" argument holding a
        // destination passes.
        if (attribute.Name != "to" || !Declares(attribute))
        {
            return null;
        }

        return Said(package, Show(element, attribute), "to is where something goes (a file, a URL, a controller). The variable that receives a result is into.");
    }

    public static string? IntoIsAResult(string? package, ElementInfo element, AttributeInfo attribute)
    {
        // This is the mirror rule: "into" must declare. An "into" that only takes a value is
        // flagged.
        if (attribute.Name != "into" || Declares(attribute))
        {
            return null;
        }

        return Said(package, Show(element, attribute), "into always names the variable that receives the result (K.DeclareVariable). Call a destination to and a page element target.");
    }

    public static string? PositionArgument(string? package, ElementInfo element, AttributeInfo attribute)
    {
        // Only declaring arguments are held to "at", so a plain argument named "index" that takes
        // a value is not flagged here.
        if (!PositionArgumentNames.Contains(attribute.Name) || !Declares(attribute))
        {
            return null;
        }

        return Said(package, Show(element, attribute), "the variable for a position is at, as in for item at i in $list.");
    }

    public static string? DeclaringArgument(string? package, ElementInfo element, AttributeInfo attribute)
    {
        // Any declaring argument whose name is outside DeclaringArguments is flagged. Names with a
        // more specific message ("to", "index") were already reported earlier in the chain.
        if (!Declares(attribute) || DeclaringArguments.Contains(attribute.Name))
        {
            return null;
        }

        return Said(package, Show(element, attribute), "an argument that declares a variable is called name, into, as, each or at.");
    }

    public static string? FileArgument(string? package, ElementInfo element, AttributeInfo attribute)
    {
        // These names are flagged whatever the argument's kind or whether it declares.
        if (!FileArgumentNames.Contains(attribute.Name))
        {
            return null;
        }

        return Said(package, Show(element, attribute), "the file an element reads or acts on is path, and where its result goes is to.");
    }

    /// <summary>
    /// An argument that takes a function shows the <c>@name</c> form in its
    /// description.
    /// </summary>
    public static string? FunctionArgument(string? package, ElementInfo element, AttributeInfo attribute)
    {
        // Whether an argument takes functions is decided by CodeArguments.TakesFunctions. Every
        // other argument passes without a look at its description.
        if (!CodeArguments.TakesFunctions(element.Name, attribute))
        {
            return null;
        }

        // A missing description is treated as empty, so it has no @name and is flagged.
        string description = attribute.Description ?? string.Empty;
        // Looks for an '@' followed by a lower-case ASCII letter or an underscore, so "fn: @send"
        // passes, while "user@Example" or a trailing '@' does not count.
        for (int at = description.IndexOf('@'); at >= 0 && at + 1 < description.Length; at = description.IndexOf('@', at + 1))
        {
            char next = description[at + 1];
            if ((next >= 'a' && next <= 'z') || next == '_')
            {
                return null;
            }
        }

        return Said(package, Show(element, attribute), "an argument that names a function shows the @name form in its description (fn: @send).");
    }

    public static string? LengthOfTimeArgument(string? package, ElementInfo element, AttributeInfo attribute)
    {
        // There are three ways out: the name is not a time name, the type is already "duration",
        // or NotALengthOfTime has the key "<element> <argument>", e.g. "schedule every".
        if (!IsTimeName(attribute.Name) || attribute.Type == "duration" || NotALengthOfTime.ContainsKey(element.Name + " " + attribute.Name))
        {
            return null;
        }

        return Said(package, Show(element, attribute), "a length of time is a duration (30s, 5m, 1h30m). Declare it with Type = Duration.TypeName.");
    }

    public static string? UnitArgument(string? package, ElementInfo element, AttributeInfo attribute)
    {
        // This is an exact match only, so an argument named "seconds" is flagged here. Longer
        // names are left to LengthOfTimeArgument.
        if (!UnitNames.Contains(attribute.Name))
        {
            return null;
        }

        return Said(package, Show(element, attribute), "the unit is part of the value (duration: 500ms), not of the argument's name.");
    }

    public static string? ListArgument(string? package, ElementInfo element, AttributeInfo attribute)
    {
        // Arguments that already have a list kind, or have no description, are skipped. Otherwise
        // the description is searched, ignoring case, for three ways of saying the value is split
        // on commas.
        if (CodeArguments.IsList(attribute.Kind, attribute) || attribute.Description == null)
        {
            return null;
        }

        if (!attribute.Description.Contains("comma separated", StringComparison.OrdinalIgnoreCase)
            && !attribute.Description.Contains("comma-separated", StringComparison.OrdinalIgnoreCase)
            && !attribute.Description.Contains("separated by commas", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return Said(package, Show(element, attribute), "a list is written as an array ([a, b]), not as text with commas. Give it a list kind, or NameList = true for a list of names.");
    }

    public static string? RetiredArgument(string? package, ElementInfo element, AttributeInfo attribute)
    {
        // Each row holds the element, the retired argument name and the new name, which may be
        // null. The first row matching both element and argument decides the message.
        foreach (var renamed in Retired.RenamedAttributes)
        {
            if (renamed.Item2 == attribute.Name && renamed.Item1 == element.Name)
            {
                return Said(package, Show(element, attribute), renamed.Item3 != null
                    ? "that name was retired; it is now " + renamed.Item3 + " (Retired.RenamedAttributes)."
                    : "that name was retired (Retired.RenamedAttributes).");
            }
        }

        return null;
    }

    public static string? WordsArgument(string? package, ElementInfo element, AttributeInfo attribute)
    {
        // Only Words arguments are checked. They pass when WordUnion.Words can read their Type,
        // that is, when it does not return null.
        if (attribute.Kind != AttributeKind.Words || WordUnion.Words(attribute.Type) != null)
        {
            return null;
        }

        return Said(package, Show(element, attribute), "its words are its type, written as a word union such as Type = \"serif|sans|mono\" (a word that names a type is quoted: text|'json'), not '" + attribute.Type + "'.");
    }

    public static string? ArgumentColor(string? package, ElementInfo element, AttributeInfo attribute)
    {
        // The argument's own name is checked before its options, and the first option that
        // mentions colour is the one reported.
        if (SaysColour(attribute.Name))
        {
            return Color(package, Show(element, attribute), attribute.Name);
        }

        // Options are scanned in order; the finding names the option and its argument, e.g.
        // "option 'colour_scheme' of argument ...".
        for (int i = 0; i < attribute.Options.Count; i++)
        {
            if (SaysColour(attribute.Options[i]))
            {
                return Color(package, "option '" + attribute.Options[i] + "' of " + Show(element, attribute), attribute.Options[i]);
            }
        }

        return null;
    }

    // ---------------------------------------------------------------- commands and methods

    /// <summary>
    /// The first naming problem of a command or a method and its parameters,
    /// or null.
    /// </summary>
    public static string? Callable(string? package, CallableInfo callable)
    {
        // The callable-level rules run before any parameter. SelfType.Problem returns a bare rule
        // text, which is wrapped by Said only when it is a string, so a null result ends the chain
        // with null.
        string? problem = CallableName(package, callable)
            ?? Color(package, Show(callable), callable.Name)
            ?? RetiredCallable(package, callable)
            ?? Count(package, callable)
            ?? AnswersTrueOrFalse(package, callable)
            ?? QuestionGivesTrueOrFalse(package, callable)
            ?? KeyedVerb(package, callable)
            ?? Flush(package, callable)
            ?? SecondName(package, callable)
            ?? TrueAndFalse(package, Show(callable), callable.Description)
            ?? StartsWithTrue(package, callable)
            ?? (SelfType.Problem(callable) is string self ? Said(package, Show(callable), self) : null);
        if (problem != null)
        {
            return problem;
        }

        // Every parameter of every signature is checked, so a parameter shared by overloads is
        // checked once per overload. The first problem found ends the check.
        foreach (Signature signature in callable.Signatures)
        {
            foreach (ParameterInfo parameter in signature.Parameters)
            {
                // Parameters get a shorter chain than element arguments. Only name case, colour,
                // length of time, unit names and yes/no wording apply to them.
                problem = ParameterName(package, callable, parameter)
                    ?? ParameterColor(package, callable, parameter)
                    ?? LengthOfTimeParameter(package, callable, parameter)
                    ?? UnitParameter(package, callable, parameter)
                    ?? TrueAndFalse(package, Show(callable, parameter), parameter.Description);
                if (problem != null)
                {
                    return problem;
                }
            }
        }

        return null;
    }

    public static string? CallableName(string? package, CallableInfo callable)
    {
        // Commands and methods share this rule, since Show already says which kind the callable
        // is.
        if (!IsSnakeCase(callable.Name))
        {
            return Said(package, Show(callable), "command and method names are snake_case (" + ToSnakeCase(callable.Name) + ").");
        }

        return null;
    }

    public static string? ParameterName(string? package, CallableInfo callable, ParameterInfo parameter)
    {
        // Parameter names follow the same snake_case test as names elsewhere, so "maxRetries" is
        // flagged with "max_retries" offered.
        if (!IsSnakeCase(parameter.Name))
        {
            return Said(package, Show(callable, parameter), "parameter names are snake_case (" + ToSnakeCase(parameter.Name) + ").");
        }

        return null;
    }

    public static string? ParameterColor(string? package, CallableInfo callable, ParameterInfo parameter)
    {
        // The name is checked before the allowed values. The first value that mentions colour is
        // the one reported.
        if (SaysColour(parameter.Name))
        {
            return Color(package, Show(callable, parameter), parameter.Name);
        }

        // Scans the parameter's allowed values in order, in the same way ArgumentColor scans an
        // argument's options.
        for (int i = 0; i < parameter.Values.Count; i++)
        {
            if (SaysColour(parameter.Values[i]))
            {
                return Color(package, "value '" + parameter.Values[i] + "' of " + Show(callable, parameter), parameter.Values[i]);
            }
        }

        return null;
    }

    public static string? RetiredCallable(string? package, CallableInfo callable)
    {
        // A retired method is looked up by receiver type and name, and any non-null entry is a
        // finding.
        if (callable.Kind == CallableKind.Method)
        {
            if (RetiredMembers.Method(callable.ReceiverType, callable.Name) is null)
            {
                return null;
            }

            return Said(package, Show(callable), "that method is in RetiredMembers.Methods, which tells users what to write instead. Don't bring the old name back.");
        }

        // A command in Retired.Commands passes when the replacement text itself calls the same
        // command with "@name(". For example, a retired "round" whose replacement contains
        // "@round(" is still a valid name with different arguments.
        if (!Retired.Commands.TryGetValue(callable.Name, out var retired)
            || retired.Replacement.Contains("@" + callable.Name + "(", StringComparison.Ordinal))
        {
            return null;
        }

        return Said(package, Show(callable), "that command is in Retired.Commands, which tells users what to write instead. Don't bring the old name back.");
    }

    /// <summary>
    /// How many is <c>->count()</c>, with no arguments.
    /// </summary>
    public static string? Count(string? package, CallableInfo callable)
    {
        // Only methods are held to count and length; commands with those names are not checked
        // here.
        if (callable.Kind != CallableKind.Method)
        {
            return null;
        }

        if (callable.Name == "length")
        {
            return Said(package, Show(callable), "the number of items or characters is ->count(), not ->length().");
        }

        // "count" is allowed only when it takes no arguments; any MaxArgs above zero points the
        // author to count_of.
        if (callable.Name == "count" && callable.MaxArgs > 0)
        {
            return Said(package, Show(callable), "->count() takes no arguments; counting what matches is ->count_of(match).");
        }

        return null;
    }

    public static string? AnswersTrueOrFalse(string? package, CallableInfo callable)
    {
        // A bool-returning method passes when its name is a question, or is a listed action. It
        // also passes when it is a verb question that either takes an argument or is one of the
        // three that ask about the receiver. So list->any() with no arguments is flagged, while
        // string->contains(text) and file->exists() pass.
        if (callable.ReturnType != "bool"
            || IsQuestionName(callable.Name)
            || (VerbQuestions.Contains(callable.Name) && (callable.MaxArgs > 0 || AsksWithoutArguments(callable.Name)))
            || ActionsThatReport.Contains(callable.Name))
        {
            return null;
        }

        return Said(package, Show(callable), "it answers true or false, so its name starts with is_ or has_ (is_" + callable.Name + "), unless it is a verb that asks about its argument (Conventions.VerbQuestions) or an action that says whether it worked (Conventions.ActionsThatReport).");
    }

    public static string? QuestionGivesTrueOrFalse(string? package, CallableInfo callable)
    {
        // This is the reverse of the rule above: an is_ or has_ name (or "has") must return bool.
        if (!IsQuestionName(callable.Name) || callable.ReturnType == "bool")
        {
            return null;
        }

        return Said(package, Show(callable), "a name that starts with is_ or has_ answers true or false (returns bool).");
    }

    public static string? StartsWithTrue(string? package, CallableInfo callable)
    {
        // Only bool question names with a description are checked. The prefix test is ordinal and
        // needs "True " with its space, so "True when" and "True for" pass and "true when" or
        // "Returns true" fail.
        if (callable.ReturnType != "bool"
            || !IsQuestionName(callable.Name)
            || callable.Description == null
            || callable.Description.StartsWith("True ", StringComparison.Ordinal))
        {
            return null;
        }

        return Said(package, Show(callable), "describe an is_x or has_x as \"True when ...\" (or \"True for ...\").");
    }

    public static string? KeyedVerb(string? package, CallableInfo callable)
    {
        // These are exact, case-sensitive matches against OtherKeyedVerbs, so a method named "put"
        // is flagged on any receiver.
        if (!OtherKeyedVerbs.Contains(callable.Name))
        {
            return null;
        }

        return Said(package, Show(callable), "things kept by key use get, set, has and remove, and clear empties them.");
    }

    public static string? Flush(string? package, CallableInfo callable)
    {
        // Only the key "logger->flush" may use the name. A command named flush has the key
        // "@flush" and is always flagged.
        if (callable.Name != "flush" || Key(callable) == TheOneFlush)
        {
            return null;
        }

        return Said(package, Show(callable), "flush means \"write out what is being held back\" (the logger's). To remove everything, the word is clear.");
    }

    /// <summary>
    /// A description that calls the callable another name for something.
    /// </summary>
    public static string? SecondName(string? package, CallableInfo callable)
    {
        // Null or empty descriptions cannot claim a second name, so they pass.
        string? description = callable.Description;
        if (string.IsNullOrEmpty(description))
        {
            return null;
        }

        // Whole-word, case-insensitive phrases. "alias" and "aliases" are listed separately
        // because a whole-word match on "alias" rejects "aliases". "synonym" is matched as a
        // prefix, so "synonymous" also counts.
        if (!HasWord(description, "the same as")
            && !HasWord(description, "alias")
            && !HasWord(description, "aliases")
            && !HasWord(description, "short for")
            && !HasWord(description, "synonym", true))
        {
            return null;
        }

        return Said(package, Show(callable), "its description says it is another name for something. One name per thing: keep one.");
    }

    public static string? LengthOfTimeParameter(string? package, CallableInfo callable, ParameterInfo parameter)
    {
        // The exception key here is the callable's written key plus the parameter, e.g.
        // "cache->set ttl", unlike the "<element> <argument>" form used for elements.
        if (!IsTimeName(parameter.Name) || parameter.Type == "duration" || NotALengthOfTime.ContainsKey(Key(callable) + " " + parameter.Name))
        {
            return null;
        }

        return Said(package, Show(callable, parameter), "a length of time is a duration (30s, 5m, 1h30m). Declare it as " + parameter.Name + ": duration.");
    }

    public static string? UnitParameter(string? package, CallableInfo callable, ParameterInfo parameter)
    {
        // Exact names only, as for element arguments. The message's example uses a parameter
        // declaration instead of an element argument.
        if (!UnitNames.Contains(parameter.Name))
        {
            return null;
        }

        return Said(package, Show(callable, parameter), "the unit is part of the value (timeout: 500ms), not of the parameter's name.");
    }

    // ---------------------------------------------------------------- fields

    /// <summary>
    /// The first naming problem of a field, or null.
    /// </summary>
    public static string? Field(string? package, ValueFieldInfo field) =>
        FieldName(package, field)
            ?? Color(package, Show(field), field.Name)
            ?? CountField(package, field)
            ?? FieldTrueOrFalse(package, field)
            ?? QuestionFieldIsTrueOrFalse(package, field)
            ?? TrueAndFalse(package, Show(field), field.Description)
            ?? FieldStartsWithTrue(package, field);

    public static string? FieldName(string? package, ValueFieldInfo field)
    {
        // Field names use the same snake_case test as methods, so a field and a method of one type
        // are held to one spelling rule.
        if (!IsSnakeCase(field.Name))
        {
            return Said(package, Show(field), "field names are snake_case (" + ToSnakeCase(field.Name) + ").");
        }

        return null;
    }

    public static string? CountField(string? package, ValueFieldInfo field)
    {
        // Both "count" and "length" are refused as fields whatever their type; the number of items
        // is only ever the method.
        if (field.Name != "count" && field.Name != "length")
        {
            return null;
        }

        return Said(package, Show(field), "\"how many\" is the method ->count() on every type, never a field.");
    }

    public static string? FieldTrueOrFalse(string? package, ValueFieldInfo field)
    {
        // "exists" is the one bool field allowed without is_ or has_, as it is for methods in
        // AsksWithoutArguments.
        if (field.Type != "bool" || IsQuestionName(field.Name) || field.Name == "exists")
        {
            return null;
        }

        return Said(package, Show(field), "it is true or false, so its name starts with is_ or has_ (is_" + field.Name + ").");
    }

    public static string? QuestionFieldIsTrueOrFalse(string? package, ValueFieldInfo field)
    {
        // A field named is_ or has_ (or "has") must have type bool; a string field called
        // "is_admin" is flagged.
        if (!IsQuestionName(field.Name) || field.Type == "bool")
        {
            return null;
        }

        return Said(package, Show(field), "a name that starts with is_ or has_ is true or false (type bool).");
    }

    public static string? FieldStartsWithTrue(string? package, ValueFieldInfo field)
    {
        // Unlike StartsWithTrue, this applies to every bool field, not only the ones with a
        // question name, but still skips a null description.
        if (field.Type != "bool" || field.Description == null || field.Description.StartsWith("True ", StringComparison.Ordinal))
        {
            return null;
        }

        return Said(package, Show(field), "describe a field that is true or false as \"True when ...\" (or \"True for ...\").");
    }

    // ---------------------------------------------------------------- words

    /// <summary>
    /// Names say color; colour is for prose.
    /// </summary>
    public static string? Color(string? package, string what, string? name)
    {
        // A null name passes, because SaysColour is false for null.
        if (!SaysColour(name))
        {
            return null;
        }

        return Said(package, what, "names say color (as CSS and the color type do); colour is for prose only.");
    }

    /// <summary>
    /// This is a case-insensitive substring test, so "Colours" and "background_colour" both count.
    /// </summary>
    private static bool SaysColour(string? name) =>
        name != null && name.Contains("colour", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An empty or null description never says yes or no. Otherwise either a bare "yes" or a "no
    /// if/when/for" is enough.
    /// </summary>
    private static bool SaysYesOrNo(string? description) =>
        !string.IsNullOrEmpty(description) && (SaysYes(description) || SaysNoIf(description));

    /// <summary>
    /// A description that says yes or no instead of true and false, unless the
    /// yes or no is a person's answer.
    /// </summary>
    public static string? TrueAndFalse(string? package, string what, string? description, bool aboutAPersonsAnswer = false)
    {
        // The person's-answer flag is tested first, so the description of such an element is not
        // scanned at all.
        if (aboutAPersonsAnswer || !SaysYesOrNo(description))
        {
            return null;
        }

        return Said(package, what, "booleans are true and false. Its description says yes or no: write \"True when ...\", not \"yes if ...\".");
    }

    /// <summary>
    /// True when the description has the word yes, not quoted.
    /// </summary>
    private static bool SaysYes(string description)
    {
        // "yes" must stand alone: "eyes" fails because a word character precedes it. Quoted forms
        // such as "Answer 'yes' to go on" or "\"yes\"" also fail, because a quote on either side
        // disqualifies the match. "Yes if set" is flagged.
        for (int at = description.IndexOf("yes", StringComparison.OrdinalIgnoreCase); at >= 0; at = description.IndexOf("yes", at + 1, StringComparison.OrdinalIgnoreCase))
        {
            int end = at + 3;
            bool before = at == 0 || (!IsWord(description[at - 1]) && description[at - 1] != '\'' && description[at - 1] != '"');
            bool after = end == description.Length || (!IsWord(description[end]) && description[end] != '\'' && description[end] != '"');
            if (before && after)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when the description says <c>no if</c>, <c>no when</c> or
    /// <c>no for</c> at its start or after <c>(</c>, <c>.</c> or <c>:</c>.
    /// </summary>
    private static bool SaysNoIf(string description)
    {
        // The search is ordinal and case-sensitive, so only lower-case "no " is found. It counts
        // at index 0, or when the character before it is a space that itself follows '(', '.' or
        // ':'. "Enabled. no if empty" matches, while "(no if" and "none" do not.
        for (int at = description.IndexOf("no ", StringComparison.Ordinal); at >= 0; at = description.IndexOf("no ", at + 1, StringComparison.Ordinal))
        {
            bool starts = at == 0
                || (at >= 2 && description[at - 1] == ' ' && description[at - 2] is '(' or '.' or ':');
            if (!starts)
            {
                continue;
            }

            foreach (string word in NoWords)
            {
                // end is the index just past "no " plus the word. "no for" at the end of the text
                // matches, while "no format" does not, because 'm' is a word character. A text too
                // short to hold the word fails the ordinal compare.
                int end = at + 3 + word.Length;
                if (string.CompareOrdinal(description, at + 3, word, 0, word.Length) == 0
                    && (end >= description.Length || !IsWord(description[end])))
                {
                    return true;
                }
            }
        }

        return false;
    }

    // ---------------------------------------------------------------- other names

    /// <summary>
    /// Any other name a package declares: snake_case, and color rather than
    /// colour.
    /// </summary>
    public static string? Name(string? package, string kind, string name)
    {
        // Colour is checked before case, so "Background_Colour" gets the colour message rather
        // than the snake_case one.
        if (SaysColour(name))
        {
            return Color(package, kind + " '" + name + "'", name);
        }

        if (!IsSnakeCase(name))
        {
            return Said(package, kind + " '" + name + "'", "names are snake_case (" + ToSnakeCase(name) + ").");
        }

        return null;
    }

    /// <summary>
    /// Error types are PascalCase, and only Error itself ends in Error.
    /// </summary>
    public static string? ErrorTypeName(string name)
    {
        // Error types are reported under "KScript.Core" whatever package declares them.
        if (!IsPascalCase(name))
        {
            return Said("KScript.Core", "error type '" + name + "'", "error types are PascalCase (" + ToPascalCase(name) + ").");
        }

        // "Error" itself passes, and so does any name not ending in "Error". The strip below
        // removes its 5 characters, so "NotFoundError" suggests "NotFound".
        if (name == "Error" || !name.EndsWith("Error", StringComparison.Ordinal))
        {
            return null;
        }

        return Said("KScript.Core", "error type '" + name + "'", "no error type but Error itself ends in Error (" + name.Substring(0, name.Length - 5) + ").");
    }

    /// <summary>
    /// True for a setting name: snake_case with no doubled or trailing
    /// underscore, optionally after a <c>$</c>.
    /// </summary>
    public static bool IsSettingName(string name)
    {
        // An empty name is never a setting name.
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        // An optional leading '$' is skipped. A lone "$" makes start equal to the length and fails
        // just below.
        int start = name[0] == '$' ? 1 : 0;
        // After the optional '$' the name must start with a-z and must not end with '_'. So
        // "$max_size" can pass, while "_x" and "size_" cannot.
        if (start == name.Length || name[start] < 'a' || name[start] > 'z' || name[name.Length - 1] == '_')
        {
            return false;
        }

        for (int i = start; i < name.Length; i++)
        {
            char c = name[i];
            // An underscore is only refused when the character before it is also one. Because
            // name[start] is a letter, i - 1 never reaches before start, so "max__size" fails on
            // its second underscore. Any other character must be a-z or 0-9, so "maxSize" fails.
            if (c == '_' ? name[i - 1] == '_' : (c < 'a' || c > 'z') && (c < '0' || c > '9'))
            {
                return false;
            }
        }

        return true;
    }

    public static string? SettingName(string section, string name)
    {
        if (!IsSettingName(name))
        {
            // Settings are reported under "kscript.json" with the section named, e.g. "setting
            // 'maxSize' in cache".
            return Said("kscript.json", "setting '" + name + "' in " + section, "settings are snake_case (" + ToSnakeCase(name) + ").");
        }

        return null;
    }

    /// <summary>
    /// Checks the setting names of a section and gives them back.
    /// </summary>
    public static string[] Settings(string section, params string[] names)
    {
        // The first bad name throws through Enforce, so the names after it are not checked.
        foreach (string name in names)
        {
            Enforce(SettingName(section, name));
        }

        // The same array is handed back, so a call can check a section's names and also provide
        // them in one expression.
        return names;
    }

    // ---------------------------------------------------------------- together

    /// <summary>
    /// The problems that need every registered package: a field or method
    /// registered twice, a name that is both a field and a method, a method with
    /// no arguments that should be a field, a keyed type without has or remove,
    /// an element that is also a command, two callables with one description,
    /// and a command that only repeats a method.
    /// </summary>
    public static IReadOnlyList<string> Together(IReadOnlyList<KScriptPackage> packages)
    {
        // The list is only created on the first problem. With none, the method returns an empty
        // array instead of allocating.
        List<string>? problems = null;
        void Add(string problem) => (problems ??= new List<string>()).Add(problem);

        // methods and fields hold the first registration per key; methodsOf groups methods by
        // receiver for the keyed-type pass. typesWithFields lists receivers with any field,
        // commandList keeps commands in registration order, and meanings maps "<group>\n<meaning>"
        // to the first callable with that description.
        var methods = new Dictionary<string, CallableInfo>(StringComparer.Ordinal);
        var methodsOf = new Dictionary<string, List<CallableInfo>>(StringComparer.Ordinal);
        var fields = new Dictionary<string, ValueFieldInfo>(StringComparer.Ordinal);
        var typesWithFields = new HashSet<string>(StringComparer.Ordinal);
        var commandList = new List<CallableInfo>();
        var commands = new Dictionary<string, CallableInfo>(StringComparer.Ordinal);
        var meanings = new Dictionary<string, CallableInfo>(StringComparer.Ordinal);

        // All fields of all packages are gathered before any method, so a method in an early
        // package still sees a field registered by a later one.
        foreach (KScriptPackage package in packages)
        {
            foreach (ValueFieldDefinition field in package.Fields)
            {
                string key = field.Receiver + "." + field.Name;
                // The first registration is kept. From adds " by <package>" only when the earlier
                // one came from a different package.
                if (!fields.TryAdd(key, field.Info))
                {
                    Add(Said(package.Name, Show(field.Info), "that field is already registered" + From(fields[key].Package, package.Name) + ". A type has each field once."));
                }

                // The receiver counts as having fields even when this field was a duplicate.
                typesWithFields.Add(field.Receiver);
            }
        }

        foreach (KScriptPackage package in packages)
        {
            foreach (MethodDefinition method in package.Methods)
            {
                string key = Key(method.Info);
                // A duplicate method key ("type->name") is reported and then skipped: it is not
                // added to methodsOf and gets no field or description checks.
                if (!methods.TryAdd(key, method.Info))
                {
                    Add(Said(package.Name, Show(method.Info), "that method is already registered" + From(methods[key].Package, package.Name) + ". A type has each method once, from one package."));
                }
                else
                {
                    if (!methodsOf.TryGetValue(method.Receiver, out List<CallableInfo>? ofReceiver))
                    {
                        methodsOf[method.Receiver] = ofReceiver = new List<CallableInfo>();
                    }

                    ofReceiver.Add(method.Info);
                    // A method whose name is also a field of the same receiver is flagged, and
                    // then the zero-argument rule is not applied to it.
                    if (fields.ContainsKey(method.Receiver + "." + method.Name))
                    {
                        Add(Said(package.Name, Show(method.Info), $"'{method.Receiver}.{method.Name}' is a field. A name is a field or a method of a type, never both."));
                    }
                    else if (method.Info.MaxArgs == 0
                        && typesWithFields.Contains(method.Receiver)
                        && !FieldsAreTheUsersOwn.Contains(method.Receiver)
                        && !ConvertsOrAsks(method.Name)
                        && !ZeroArgumentMethods.ContainsKey(key))
                    {
                        // For markdown and latex, a zero-argument method is allowed when the
                        // document method of the same name is listed. For example,
                        // "markdown->words" passes because "document->words" is in
                        // ZeroArgumentMethods.
                        if (Array.IndexOf(FenceTypes, method.Receiver) < 0 || !ZeroArgumentMethods.ContainsKey("document->" + method.Name))
                        {
                            Add(Said(package.Name, Show(method.Info), "it takes no arguments on a type that has fields, so it is a plain fact: make it a field (p.Field), or add it to Conventions.ZeroArgumentMethods with the work it does."));
                        }
                    }

                    // Methods are grouped by receiver, so two methods share a description only
                    // when they are on the same type.
                    SameMeaning(package.Name, method.Info, method.Receiver, meanings, Add);
                }
            }

            foreach (CommandDefinition command in package.Commands.Values)
            {
                // Only the first command with a name enters commands and commandList. A later
                // duplicate is not reported as a duplicate here.
                if (commands.TryAdd(command.Name, command.Info))
                {
                    commandList.Add(command.Info);
                }

                // Every command, duplicate or not, goes into the single "@" group. Two commands
                // with one description clash, while a command and a method with one description
                // are left to Repeats.
                SameMeaning(package.Name, command.Info, "@", meanings, Add);
            }
        }

        // Only receivers with at least one accepted method are visited, so a type is judged on
        // get, set, has, remove and delete across all packages together.
        foreach (KeyValuePair<string, List<CallableInfo>> receiver in methodsOf)
        {
            string type = receiver.Key;
            // A type with both get and set is keyed. It must have has and remove, and may not use
            // delete.
            if (methods.ContainsKey(type + "->get") && methods.ContainsKey(type + "->set"))
            {
                // Missing has or remove is charged to the package that registered set, since there
                // is no method to name.
                string? setPackage = methods[type + "->set"].Package;
                if (methods.ContainsKey(type + "->delete"))
                {
                    Add(Said(methods[type + "->delete"].Package, "method '" + type + "->delete'", type + " has get and set, so it removes a key with remove, not delete."));
                }

                if (!methods.ContainsKey(type + "->has"))
                {
                    Add(Said(setPackage, $"methods '{type}->get' and '{type}->set'", type + " has get and set, so it needs has."));
                }

                if (!methods.ContainsKey(type + "->remove"))
                {
                    Add(Said(setPackage, $"methods '{type}->get' and '{type}->set'", type + " has get and set, so it needs remove."));
                }
            }
        }

        // Elements are checked against the complete command table built above. An element sharing
        // a name with a command is flagged unless StatementAndCommand lists the name.
        foreach (KScriptPackage package in packages)
        {
            foreach (ElementDefinition element in package.Elements.Values)
            {
                // The finding says which package owns the command when it differs from the
                // element's package.
                if (commands.TryGetValue(element.Name, out CallableInfo? command) && !StatementAndCommand.ContainsKey(element.Name))
                {
                    Add(Said(package.Name, Show(element.Info), $"@{command.Name}() is a command{From(command.Package, package.Name)}. An action has one form: a command when it takes values and gives a value back, a statement only when it needs a block or prompt text."));
                }
            }
        }

        // Each command is compared with methods on the type of its first argument and also on
        // "any", whose methods apply to every value. "any" is not searched twice.
        foreach (CallableInfo command in commandList)
        {
            string? type = FirstArgumentType(command);
            if (type != null)
            {
                Repeats(command, type, methods, meanings, Add);
                if (type != "any")
                {
                    Repeats(command, "any", methods, meanings, Add);
                }
            }
        }

        // Returns the collected findings as a read-only list, or an empty array when nothing was
        // added.
        return (IReadOnlyList<string>?)problems ?? Array.Empty<string>();
    }

    private static string From(string? other, string? package)
    {
        // Returns " by <other>" only when the earlier registration names a package that differs
        // from the current one; otherwise it returns nothing.
        if (other != null && other != package)
        {
            return " by " + other;
        }

        return string.Empty;
    }

    /// <summary>
    /// Conversions (to_, as_) and questions are exempt from becoming fields, even with no arguments
    /// on a type that has fields.
    /// </summary>
    private static bool ConvertsOrAsks(string name) =>
        name.StartsWith("to_", StringComparison.Ordinal)
            || name.StartsWith("as_", StringComparison.Ordinal)
            || IsQuestionName(name);

    /// <summary>
    /// A description reduced to what it says: lower case, single spaces, no
    /// trailing full stop.
    /// </summary>
    public static string Meaning(string? description)
    {
        // A null, empty or whitespace-only description has no meaning. SameMeaning skips such
        // callables, so undocumented callables never clash.
        if (string.IsNullOrWhiteSpace(description))
        {
            return string.Empty;
        }

        // Whitespace runs collapse to one space, and leading whitespace is dropped because nothing
        // is appended while the builder is empty. So "  Reads\tthe  File.\n" becomes "reads the
        // file".
        var meaning = new StringBuilder(description.Length);
        foreach (char c in description)
        {
            if (char.IsWhiteSpace(c))
            {
                if (meaning.Length > 0 && meaning[meaning.Length - 1] != ' ')
                {
                    meaning.Append(' ');
                }
            }
            else
            {
                // Invariant lower-casing makes "Reads the file" and "reads the file" the same
                // meaning regardless of culture.
                meaning.Append(char.ToLowerInvariant(c));
            }
        }

        // Trailing spaces and full stops are trimmed together, so "Reads the file. " and "reads
        // the file..." both end as "reads the file".
        while (meaning.Length > 0 && (meaning[meaning.Length - 1] == ' ' || meaning[meaning.Length - 1] == '.'))
        {
            meaning.Length--;
        }

        return meaning.ToString();
    }

    private static void SameMeaning(string? package, CallableInfo callable, string group, Dictionary<string, CallableInfo> meanings, Action<string> add)
    {
        // Callables without a description are never compared.
        string meaning = Meaning(callable.Description);
        if (meaning.Length == 0)
        {
            return;
        }

        // The newline cannot occur inside a meaning, because whitespace was collapsed to spaces,
        // so "<group>\n<meaning>" can never collide across groups.
        string key = group + "\n" + meaning;
        // The first callable with a meaning keeps the slot, and every later one is reported
        // against it.
        if (!meanings.TryAdd(key, callable))
        {
            add(Said(package, Show(callable), $"it has the description of {Key(meanings[key])} (\"{callable.Description}\"). Two names with one description are two spellings of one thing: keep one, or say how they differ."));
        }
    }

    /// <summary>
    /// The type a command's first argument takes, from its type or its name,
    /// or null when it cannot be told.
    /// </summary>
    private static string? FirstArgumentType(CallableInfo command)
    {
        // Only the first signature is read. With no signature, or no parameters, there is nothing
        // to compare and the command is skipped.
        if (command.Signatures.Count == 0 || command.Signatures[0].Parameters.Count == 0)
        {
            return null;
        }

        ParameterInfo first = command.Signatures[0].Parameters[0];
        // A variadic first parameter is only understood when it is named "values", as in
        // @sum(values...), which is compared with list methods.
        if (first.Variadic)
        {
            return first.Name == "values" ? "list" : null;
        }

        // A declared type wins over the parameter's name, and "int" is folded into "number" so
        // @abs(int) finds number->abs.
        if (first.Type != null)
        {
            return first.Type == "int" ? "number" : first.Type;
        }

        // Without a type, a handful of parameter names decide it, e.g. "text" means string and
        // "value" means any. Any other name gives null and the command is skipped.
        return first.Name switch
        {
            "text" => "string",
            "number" or "a" or "n" or "x" => "number",
            "list" => "list",
            "map" => "map",
            "date" => "date",
            "color" => "color",
            "value" => "any",
            _ => null,
        };
    }

    /// <summary>
    /// The key of a command and a method in <see cref="DeliberatePairs"/>.
    /// </summary>
    public static string PairKey(CallableInfo command, CallableInfo method) =>
        $"@{command.Name} = {method.ReceiverType}->{method.Name}";

    private static void Repeats(CallableInfo command, string type, Dictionary<string, CallableInfo> methods, Dictionary<string, CallableInfo> meanings, Action<string> add)
    {
        string name = command.Name;
        methods.TryGetValue(type + "->" + name, out CallableInfo? same);
        methods.TryGetValue(type + "->to_" + name, out CallableInfo? converts);
        CallableInfo? withoutTo = null;
        CallableInfo? described = null;
        // The length test makes sure something follows "to_", so "to_" alone never looks up an
        // empty method name.
        if (name.Length > 3 && name.StartsWith("to_", StringComparison.Ordinal))
        {
            methods.TryGetValue(type + "->" + name.Substring(3), out withoutTo);
        }

        string meaning = Meaning(command.Description);
        if (meaning.Length > 0)
        {
            // This reads the same meanings table SameMeaning filled, where methods were grouped by
            // receiver type, so it finds a method on this type with the command's description.
            meanings.TryGetValue(type + "\n" + meaning, out described);
        }

        if (same is not null)
        {
            Repeats(command, same, add);
        }

        if (converts is not null)
        {
            Repeats(command, converts, add);
        }

        if (withoutTo is not null)
        {
            Repeats(command, withoutTo, add);
        }

        // The described method is only reported when it is a different object from the name-based
        // matches, so one method is not reported twice for one command.
        if (described is not null
            && !ReferenceEquals(described, same)
            && !ReferenceEquals(described, converts)
            && !ReferenceEquals(described, withoutTo))
        {
            Repeats(command, described, add);
        }
    }

    private static void Repeats(CallableInfo command, CallableInfo method, Action<string> add)
    {
        // A pair not in DeliberatePairs is reported as pure repetition, and nothing else is
        // checked for it.
        if (!DeliberatePairs.ContainsKey(PairKey(command, method)))
        {
            add(Said(command.Package, Show(command), $"it only repeats the method {Key(method)}. Methods are the primary form: write $value->{method.Name}() and drop the command, or add \"{PairKey(command, method)}\" to Conventions.DeliberatePairs with a reason."));
            return;
        }

        // A deliberate pair with the same name must also line up parameters. For "@round =
        // number->round", the command's (value, digits) must match the method's (digits).
        if (method.Name == command.Name && !ParametersLineUp(command, method))
        {
            add(Said(command.Package, Show(command), "a command and the method of the same name (" + Key(method) + ") take the same parameter names after the value."));
        }
    }

    /// <summary>
    /// True when the command's parameters after the value are the method's,
    /// with only optional or variadic ones left over on either side.
    /// </summary>
    private static bool ParametersLineUp(CallableInfo command, CallableInfo method)
    {
        // FirstArgumentType only returned a type when the command's first signature had a
        // parameter, so index 0 exists here. The command's first parameter is the value itself and
        // is skipped by the i + 1 offsets.
        IReadOnlyList<ParameterInfo> commandParameters = command.Signatures[0].Parameters;
        IReadOnlyList<ParameterInfo> methodParameters = method.Signatures.Count != 0
            ? method.Signatures[0].Parameters
            : Array.Empty<ParameterInfo>();
        // after is the number of command parameters after the value. Only the overlap with the
        // method's parameters is compared by position and name.
        int after = commandParameters.Count - 1;
        int shared = Math.Min(after, methodParameters.Count);

        // Names must match position by position. Command (value, places) against method (digits)
        // fails here.
        for (int i = 0; i < shared; i++)
        {
            if (commandParameters[i + 1].Name != methodParameters[i].Name)
            {
                return false;
            }
        }

        // Extra command parameters beyond the method's must each be optional or variadic.
        for (int i = shared; i < after; i++)
        {
            if (!commandParameters[i + 1].Optional && !commandParameters[i + 1].Variadic)
            {
                return false;
            }
        }

        // Likewise, extra method parameters beyond the command's must each be optional or
        // variadic. Command (value) against method (digits?) lines up.
        for (int i = shared; i < methodParameters.Count; i++)
        {
            if (!methodParameters[i].Optional && !methodParameters[i].Variadic)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The entries of the retirement tables and of the lists of exceptions here
    /// that no longer match what is registered.
    /// </summary>
    public static IReadOnlyList<string> Tables(IReadOnlyList<KScriptPackage> packages)
    {
        // Unlike Together, these flat lists keep duplicate registrations, since they are only
        // searched for existence.
        var problems = new List<string>();
        List<CallableInfo> methods = packages.SelectMany(p => p.Methods).Select(m => m.Info).ToList();
        List<CallableInfo> commands = packages.SelectMany(p => p.Commands.Values).Select(c => c.Info).ToList();
        List<ElementInfo> elements = packages.SelectMany(p => p.Elements.Values).Select(e => e.Info).ToList();
        // Fields are keyed "receiver.name", which lets a rename that starts with '.' be checked by
        // joining it to the type.
        var fields = new HashSet<string>(packages.SelectMany(p => p.Fields).Select(f => f.Receiver + "." + f.Name), StringComparer.Ordinal);

        foreach (var renamed in Retired.RenamedElements)
        {
            // The name a retired element now points to must be the name of some registered
            // element.
            if (!elements.Any(e => e.Name == renamed.Value.Rename))
            {
                problems.Add($"Retired.RenamedElements: {renamed.Key} renames to {renamed.Value.Rename}, which isn't an element.");
            }
        }

        foreach (var row in Retired.RenamedAttributes)
        {
            // Several elements may share a name, so the new argument only has to exist on one of
            // them. A row with a null new name only needs the element itself.
            List<ElementInfo> named = elements.Where(e => e.Name == row.Item1).ToList();
            if (named.Count == 0)
            {
                problems.Add("Retired.RenamedAttributes: " + row.Item1 + " isn't an element.");
            }
            else if (row.Item3 != null && !named.Any(e => e.GetAttribute(row.Item3) is not null))
            {
                problems.Add($"Retired.RenamedAttributes: {row.Item1} has no {row.Item3}.");
            }
        }

        foreach (var renamed in RetiredMembers.Methods)
        {
            // Entries with no rename have nothing to point at and are skipped.
            if (renamed.Value.Rename != null)
            {
                string rename = renamed.Value.Rename;
                // The type is the text before the first ':' of the key.
                string type = renamed.Key.Substring(0, renamed.Key.IndexOf(':'));
                // A rename starting with '.' points at a field, e.g. ".year" looks for
                // "<type>.year". Otherwise the arguments are stripped with MethodName, and any
                // method of that name that KType.AcceptsMethod applies to the type counts.
                bool found = rename.StartsWith('.')
                    ? fields.Contains(type + rename)
                    : methods.Any(m => m.Name == MethodName(rename) && KType.AcceptsMethod(m.ReceiverType, m.Name, type, null));
                if (!found)
                {
                    problems.Add($"RetiredMembers.Methods: {renamed.Key} renames to {rename}, which {type} doesn't have.");
                }
            }
        }

        foreach (var retired in Retired.Commands.Values)
        {
            // Only commands with a rename are checked, and the rename is compared with registered
            // command names without the '@'.
            if (retired.Rename != null && !commands.Any(c => c.Name == retired.Rename))
            {
                problems.Add($"Retired.Commands: @{retired.Name} renames to @{retired.Rename}, which isn't a command.");
            }
        }

        // Entries are stale when no registered method with that key takes zero arguments, either
        // because it was removed or because it now takes arguments.
        var real = new HashSet<string>(methods.Where(m => m.MaxArgs == 0).Select(Key), StringComparer.Ordinal);
        problems.AddRange(ZeroArgumentMethods.Keys
            .Where(k => !real.Contains(k))
            .Select(k => "Conventions.ZeroArgumentMethods: " + k + " is no longer a method with no arguments. Take it off the list."));

        // This rebuilds every command-and-method pair that Repeats would look at, without the
        // DeliberatePairs filter, so stale exceptions can be found. byKey and byMeaning keep the
        // first method per key, as Together does.
        var pairs = new HashSet<string>(StringComparer.Ordinal);
        var byKey = new Dictionary<string, CallableInfo>(StringComparer.Ordinal);
        var byMeaning = new Dictionary<string, CallableInfo>(StringComparer.Ordinal);
        foreach (CallableInfo method in methods)
        {
            byKey.TryAdd(Key(method), method);
            string meaning = Meaning(method.Description);
            if (meaning.Length > 0)
            {
                byMeaning.TryAdd(method.ReceiverType + "\n" + meaning, method);
            }
        }

        foreach (CallableInfo command in commands)
        {
            string? first = FirstArgumentType(command);
            if (first == null)
            {
                continue;
            }

            // The first argument's type is searched, and "any" too unless the type already is
            // "any", matching Together.
            foreach (string type in first == "any" ? new[] { first } : new[] { first, "any" })
            {
                string meaning = Meaning(command.Description);
                // The same three name-based candidates as Repeats. The third is null for commands
                // not starting with "to_" and is skipped by the null test below.
                foreach (string? key in new[]
                {
                    type + "->" + command.Name,
                    type + "->to_" + command.Name,
                    command.Name.StartsWith("to_", StringComparison.Ordinal) ? type + "->" + command.Name.Substring(3) : null,
                })
                {
                    if (key != null && byKey.TryGetValue(key, out CallableInfo? method))
                    {
                        pairs.Add(PairKey(command, method));
                    }
                }

                // The description match uses the receiver-type grouping of byMeaning, as
                // Together's meanings table does.
                if (meaning.Length > 0 && byMeaning.TryGetValue(type + "\n" + meaning, out CallableInfo? described))
                {
                    pairs.Add(PairKey(command, described));
                }
            }
        }

        // An exception that matches no current pair is stale.
        problems.AddRange(DeliberatePairs.Keys
            .Where(k => !pairs.Contains(k))
            .Select(k => "Conventions.DeliberatePairs: \"" + k + "\" no longer matches a command and a method. Remove it."));
        // The list has a fixed ceiling of 20 entries; with the 15 listed above the check passes.
        if (DeliberatePairs.Count > 20)
        {
            problems.Add("Conventions.DeliberatePairs is meant to stay short (20 at most).");
        }

        // The names that are currently both a command and an element; every StatementAndCommand
        // key must still be one of them.
        var names = new HashSet<string>(commands.Select(c => c.Name).Intersect(elements.Select(e => e.Name)), StringComparer.Ordinal);
        problems.AddRange(StatementAndCommand.Keys
            .Where(k => !names.Contains(k))
            .Select(k => "Conventions.StatementAndCommand: " + k + " is no longer both a statement and a command. Remove it."));

        return problems;
    }

    internal static void Enforce(string? problem)
    {
        // A null problem means the check passed, and nothing is thrown.
        if (problem != null)
        {
            throw new ConventionException(problem);
        }
    }

    internal static void Enforce(IReadOnlyList<string> problems)
    {
        // An empty list passes without throwing.
        if (problems.Count == 0)
        {
            return;
        }

        // One problem is thrown as it is. With more, the message keeps the first and adds a count
        // and at most five of the rest: eight problems give the first, "(and 7 more: ...", then
        // problems two to six joined by spaces.
        throw new ConventionException(problems.Count == 1
            ? problems[0]
            : $"{problems[0]} (and {problems.Count - 1} more: {string.Join(" ", problems.Skip(1).Take(5))})");
    }
}

using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Grammar;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

/// <summary>
/// What a derived type does to a value: shape rules (min, max, pattern, one of, not), a
/// normalize callback that brings it first, and validate blocks that say when it's wrong.
/// The rules go on the <c>&lt;type&gt;</c> tag as attributes and the code goes in element
/// children, so a type reads the way the language reads. This object is made when the script
/// loads and then it only gets checked against, so it's safe to reuse for every value that
/// type ever checks, including ones running in parallel.
/// </summary>
public sealed class TypeRules
{
    /// <summary>The <c>&lt;type&gt;</c> tag's attributes that are rules. What a combinator
    /// ("or", "and") is made of is the <c>&lt;of&gt;</c> list, not an attribute.</summary>
    public static IReadOnlyList<string> Attributes => Lexicon.TypeRuleAttributes;

    /// <summary>
    /// How a <c>unique:</c> or <c>exists:</c> rule gets asked: the Data library installs it, so
    /// saying nothing about the database never opens one. Arguments are the interpreter (its
    /// connections), the scope and module for the script's own code, the check's name, the text
    /// the rule names, and the value being checked. The answer is the message to report, or null
    /// when the value passes.
    /// </summary>
    public static Func<Interpreter, Scope, Module, string, string, object?, string?> DatabaseCheck { get; set; }

    /// <summary>The rules the database checks ask about rather than test a value on their own.</summary>
    public static readonly string[] DatabaseRules = ["unique", "exists"];

    /// <summary>
    /// The body of a <c>normalize</c> element, a callback that brings a value to its stored
    /// shape before the rules are checked. It reads and writes the checked value as
    /// <c>$value</c>, usually first:
    /// <code>&lt;normalize value="$value -> lower()"/&gt;</code>
    /// It has to be plain code, with no statements: it runs before anything else is bound,
    /// the way a defaulted parameter's callback does.
    /// </summary>
    internal DecodedText? Normalize { get; set; }

    /// <summary>
    /// The body of a <c>value:</c> rule, which makes a type of its own from one type, such as
    /// <code>type MultiplierEntry with [string] { value: $value.group(1)? -> to_int() * 100 }</code>
    /// It reads the checked value as <c>$value</c> and its result is the new type's value. An
    /// expression the parser wouldn't take alone, such as a ternary inside braces, is wrapped
    /// in a block: <c>value: { $value.length() == 0 ? 0 : $value -> to_int() }</c>.
    /// </summary>
    internal DecodedText? Computed { get; set; }

    /// <summary>The option map, keyed by the rule's name. Everything validation needs in one
    /// place, so script types and native types both go through the same table.</summary>
    internal Dictionary<string, object?> Options { get; } = new(StringComparer.Ordinal);

    /// <summary>The validate tests, each with the message a failing value reports.</summary>
    internal List<Validator> Validators { get; } = new();

    /// <summary>The <c>pattern</c> option's regular expression, compiled when the rules
    /// load, or the pattern value the option already held.</summary>
    internal RegexValue? Pattern { get; private set; }

    internal string? MinText => Text("min");
    internal string? MaxText => Text("max");
    internal string? PatternText => Options.TryGetValue("pattern", out var value) && value is RegexValue regex ? regex.Text : Text("pattern");
    internal List<object>? OneOf => Options.TryGetValue("one_of", out var value) ? value as List<object>: null;
    internal List<object>? Not => Options.TryGetValue("not", out var value) ? value as List<object> : null;

    private string? Text(string key)
    {
        return Options.TryGetValue(key, out var value) && value != null ? Values.ToStr(value).Trim() : null;
    }

    /// <summary>True when the rules say nothing at all, so a writer can skip them entirely.</summary>
    public bool IsEmpty => Options.Count == 0 && Normalize == null && Computed == null && Validators.Count == 0;

    /// <summary>
    /// Builds the rules from the option names a type set, with the same names and checks as the
    /// elements. Errors report the broken part and return null, so a caller can raise its own
    /// place. The element form is <see cref="Read"/>.
    /// </summary>
    public static TypeRules? FromOptions(IEnumerable<KeyValuePair<string, object?>> options, out string error)
    {
        var rules = new TypeRules();
        foreach (var pair in options)
        {
            var stored = pair.Value;
            // A one_of, not or domains text is split on commas and empty parts are dropped, so "a,
            // ,b" becomes ["a", "b"]. Every item stays text, and other keys are stored as given.
            if (pair.Key is "one_of" or "not" or "domains" && stored is string plain)
                stored = plain.Split(',').Select(part => part.Trim()).Where(part => part.Length > 0).Select(part => (object)part).ToList();
            // A repeated key keeps its last value.
            rules.Options[pair.Key] = stored;
        }
        error = rules.Compile();
        return error != null ? null : rules;
    }

    /// <summary>Reads a <c>&lt;type&gt;</c> tag's attributes into rules.</summary>
    internal static TypeRules Read(MarkupElement e, ElementRun run)
    {
        var pairs = new List<KeyValuePair<string, object?>>();
        foreach (var name in Attributes)
        {
            var attribute = e.GetAttribute(name);
            if (attribute?.Value == null)
                continue;
            object? stored = attribute.ValueText;
            if (name is "one_of" or "not")
                // A membership list is plain values (numbers, text, words) written together,
                // such as one_of: [admin, member] or one_of: [1, 2, 3].
                stored = PlainItems(attribute.ValueText) ?? throw run.Error(ListProblem(name, attribute.ValueText), name);
            pairs.Add(new KeyValuePair<string, object?>(name, stored));
        }

        // Compile only reports pattern problems, so the error is placed at the pattern attribute.
        return FromOptions(pairs, out var error) ?? throw run.Error(error!, "pattern");
    }

    /// <summary>
    /// Builds the rules' cached forms: the pattern's regular expression, or a problem with a
    /// pattern that won't compile. Errors name the rule's own text.
    /// </summary>
    private string? Compile()
    {
        if (PatternText is not { } text)
            return null;

        // A cross-type rule's pattern value is already a carried pattern; otherwise its text
        // is the regular expression, compiled once and shared.
        if (Options["pattern"] is RegexValue carried)
        {
            Pattern = carried;
            return null;
        }

        // On failure Pattern stays null, so CheckPlain applies no pattern.
        if (!RegexValue.TryParse(text, out var parsed, out var parseProblem))
            return $"pattern {text} isn't a regular expression: {parseProblem}.";
        Pattern = parsed;
        return null;
    }

    /// <summary>
    /// Layers these rules over defaults, such as a reusable period or name spec: every
    /// rule set in both takes these rules' value, extra validators from both run, and a
    /// normalize callback of the inner rules wins.
    /// </summary>
    internal TypeRules Over(TypeRules? defaults)
    {
        // With no defaults the same object comes back, not a copy.
        if (defaults == null)
            return this;

        // The inner rules' normalize and value callbacks win, and a fresh object is built so
        // neither source is changed.
        var combined = new TypeRules { Normalize = Normalize ?? defaults.Normalize, Computed = Computed ?? defaults.Computed };
        // Defaults are copied first and this object's options second, so on a shared key these
        // rules' value is kept.
        foreach (var pair in defaults.Options)
            combined.Options[pair.Key] = pair.Value;
        foreach (var pair in Options)
            combined.Options[pair.Key] = pair.Value;
        // Default validators run before this type's own, so their messages come first.
        combined.Validators.AddRange(defaults.Validators);
        combined.Validators.AddRange(Validators);
        // The new object starts with no Pattern; Compile fills it from the merged pattern option.
        combined.Compile();
        return combined;
    }

    /// <summary>
    /// Reads a type declaration's child element: a rule element (validate, normalize, value)
    /// lands in the rules and returns true, anything else is left for the declaration to reject.
    /// </summary>
    internal bool TryAddChild(MarkupElement e, ElementRun run, bool allowNormalize)
    {
        switch (e.Name)
        {
            case "validate":
                // A validator's test is a condition on $value, such as test="$value > 0";
                // its message is what a value that fails the test reports.
                var test = e.GetAttribute("test") is { Value: not null } t ? t.Value : null;
                if (test == null)
                    throw run.Error("<validate> needs a test: test=\"$value > 0\".");
                Validators.Add(new Validator(test, e.GetAttributeValue("message")));
                return true;

            case "normalize" when allowNormalize:
                if (Normalize != null)
                    throw run.Error("A type can only have one <normalize>.");

                if (e.GetAttribute("value")?.Value is not { } callbackValue)
                    throw run.Error("<normalize> needs a value: value=\"$value->lower()\".");

                Normalize = callbackValue;
                CheckCallback(Normalize, run, "A normalize callback takes exactly one parameter.");
                return true;

            case "normalize":
                throw run.Error("<normalize> only goes in a type made with with=\"...\" from one other type, such as <type name=\"Slug\" with=\"string\">.");

            case "value" when allowNormalize:
                if (Computed != null)
                    throw Interpreter.Located(new KScriptException("A type can only have one value: rule."), run.Module, e.Span.Start);
                if (e.GetAttribute("value")?.Value is not { } computedValue)
                    throw Interpreter.Located(new KScriptException("value: needs what the value reads as, such as value: $value->to_int()."), run.Module, e.Span.Start);
                Computed = computedValue;
                CheckCallback(Computed, run, "A value: callback takes exactly one parameter, the checked value.");
                return true;

            case "value":
                throw Interpreter.Located(new KScriptException("value: only goes in a type made from one other type, such as type MultiplierEntry with [string] { value: .group(1)->to_int() }. A type with fields reads as its record."), run.Module, e.Span.Start);

            default:
                return false;
        }
    }

    /// <summary>
    /// A callback passed to normalize or value: must take exactly one parameter, the value. It
    /// runs with nothing bound but the value and the callback's captures (like a defaulted
    /// parameter's value: callback), so a second parameter would read null. The body may read
    /// and write <c>$value</c> as if it were the only thing in scope.
    /// </summary>
    private static void CheckCallback(DecodedText rule, ElementRun run, string arity)
    {
        var module = run.Module;
        var expression = run.Interpreter.GetParse(module, rule, Interpreter.ParseMode.Expression).Root;
        // Only a lambda without a dotted name is arity-checked; a plain expression such as $value
        // -> lower() isn't a LambdaNode and always passes.
        if (expression is LambdaNode callback && callback.DotName == null && callback.Parameters.Count != 1)
            throw Interpreter.Located(new KScriptException(arity), module, rule.ToSource(callback.Span.Start));
    }

    /// <summary>
    /// The rules' problems against a value, asking in order: too small, too large, bad shape,
    /// not in one_of, in not, then each validator with its own failure text. Empty when there's
    /// nothing wrong. <paramref name="closure"/> is the scope the rules run in (the definitions
    /// they may read); <paramref name="self"/> lets <c>validate</c> bodies read the user's own
    /// value as <c>this</c>.
    /// </summary>
    internal IEnumerable<string> Check(Interpreter interpreter, object? value, Scope closure, Module module, Func<object?, object?> convert, object? self = null)
    {
        var plainProblems = false;
        // Check is an iterator, so nothing below runs until the caller enumerates it, and a caller
        // that stops early also skips the database queries and validators further down.
        foreach (var plainProblem in CheckPlain(value, convert, interpreter))
        {
            plainProblems = true;
            yield return plainProblem;
        }

        // Database rules can't run without the plain ones passing first, and the derived
        // types that check them would otherwise assert a correctness the value doesn't have.
        if (plainProblems)
            yield break;

        foreach (var databaseRule in DatabaseRules)
        {
            // A database rule set to null is skipped, and so is a null value.
            if (!Options.TryGetValue(databaseRule, out var databaseSetting) || databaseSetting == null)
                continue;
            if (value == null)
                continue;
            // The missing Data library is only raised once a database rule applies to a non-null
            // value.
            if (DatabaseCheck == null)
                throw new KScriptException($"{databaseRule}: asks the database, which needs import KScript.Data.", "Import");
            if (DatabaseCheck(interpreter, closure, module, databaseRule, Values.ToStr(databaseSetting), value) is { } databaseProblem)
                yield return databaseProblem;
        }

        foreach (var validator in Validators)
        {
            // Each validator gets its own child scope, so names one declares can't reach the next.
            var checkScope = closure.Child();
            checkScope.Declare("value", value, false);
            // Without self, this is not declared, so a validator body that reads this has no this
            // binding in its scope.
            if (self != null)
                checkScope.Declare("this", self, false);

            // Every validator runs; each failing one adds its own message.
            if (!Values.Truthy(interpreter.EvaluateText(validator.Test, checkScope, module)))
                yield return validator.Failure;
        }
    }

    /// <summary>
    /// Every rule's problems against a plain value, no interpreter and no validators. A
    /// <paramref name="convert"/> turns one_of/not items into the value's own type first.
    /// One-of checks a known choice (an enum), where a choice that fits is the list doing its
    /// job, not a failure.
    /// </summary>
    public IEnumerable<string> CheckPlain(object? value, Func<object?, object?>? convert) => CheckPlain(value, convert, null);

    /// <summary>
    /// Membership is skipped, so one_of and not never reject here; with no interpreter the pattern
    /// uses Regex.IsMatch. Any stops at the first problem.
    /// </summary>
    internal bool AcceptsKnownChoice(object? value) => !CheckPlain(value, null, null, false).Any();

    private IEnumerable<string> CheckPlain(object? value, Func<object?, object?>? convert, Interpreter? interpreter, bool checkMembership = true)
    {
        // Both bounds are checked, so a value can report both when min is above max.
        if (MinText is { } minLimit && Below(value, minLimit, out var minMessage))
            yield return minMessage;
        if (MaxText is { } maxLimit && Above(value, maxLimit, out var maxMessage))
            yield return maxMessage;

        if (Pattern != null)
        {
            // With an interpreter and a string value the match goes through MatchesRefinement;
            // otherwise it matches TextOf, so a password is matched on its secret. A match that
            // times out counts as a failure here, the opposite of PatternCanMatchNumber.
            bool matched; try { matched = interpreter is { } active && value is string refined ? active.MatchesRefinement(Pattern, refined) : Pattern.Regex.IsMatch(TextOf(value)); } catch (RegexMatchTimeoutException) { matched = false; }
            if (!matched)
                yield return $"must match {PatternText}";
        }

        if (checkMembership && OneOf is { } allowed)
        {
            // Items are converted to the value's type before StrictEquals, so the text "1" and the
            // number 1 only match when convert makes them the same. The message lists the
            // converted items, with null shown as "null".
            var converted = allowed.Select(convert!).ToList();
            if (!converted.Any(o => Values.StrictEquals(o, value)))
                yield return $"must be one of {string.Join(", ", converted.Select(o => o == null ? "null" : Values.ToStr(o)))}";
        }
        if (checkMembership && Not is { } banned && banned.Select(convert!).Any(o => Values.StrictEquals(o, value)))
            yield return $"is reserved ('{Values.ToStr(value)}')";

        // The semantic options validate against whatever the value is now: a string
        // made from uuid still carries its value: uuid's options.
        foreach (var optionProblem in OptionProblems(value))
            yield return optionProblem;
    }

    private IEnumerable<string> OptionProblems(object? value)
    {
        switch (value)
        {
            case UuidValue uuid:
                // With no v, or v: any, every version passes. The comparison is on text, so v must
                // be written as the bare number.
                if (Text("v") is not { } wanted || wanted == "any")
                    yield break;
                if (wanted != uuid.Version.ToString(CultureInfo.InvariantCulture))
                    yield return $"must be a version {wanted} UUID, but it is version {uuid.Version}";
                yield break;

            case EmailAddress email:
                if (!Options.TryGetValue("domains", out var domains) || domains is not List<object> allowed)
                    yield break;
                // Items are trimmed, lose a leading @ and are lowercased: "@Example.com" becomes
                // "example.com".
                var domainList = allowed.Select(item => Values.ToStr(item).Trim().TrimStart('@').ToLowerInvariant()).ToList();
                // A subdomain passes, as mail.example.com does for example.com, but badexample.com
                // doesn't because of the dot. The comparison is ordinal.
                if (domainList.Any(allowedDomain => email.Domain == allowedDomain || email.Domain.EndsWith("." + allowedDomain, StringComparison.Ordinal)))
                    yield break;
                yield return "must be at " + (domainList.Count == 1 ? domainList[0] : "one of " + string.Join(", ", domainList));
                yield break;

            case NativeText text:
                // The native string types keep their own rules (upper/lower/v,
                // algorithm...) as complete problem messages.
                foreach (var problem in SemanticTypes.OptionProblems(text.TypeName!, text, Options))
                    yield return problem;
                yield break;

            case PasswordValue password:
                // A flag that isn't set is false, and a missing score means a floor of 0.
                foreach (var problem in password.RuleProblems(0, null, Flag("upper"), Flag("lower"), Flag("digit"), Flag("symbol"), Flag("common"), null,
                    Options.TryGetValue("score", out var floor) ? Values.ToInt(floor, "score") : 0))
                    yield return problem;
                yield break;
        }
    }

    private bool Flag(string key)
    {
        return Options.TryGetValue(key, out var value) && Values.Truthy(value);
    }

    /// <summary>
    /// Reads a membership list's text into plain values. Text without brackets is split on
    /// commas; a bracketed list is parsed and every item must be a plain value. Null when it
    /// isn't a list of plain values.
    /// </summary>
    internal static List<object>? PlainItems(string? text)
    {
        var trimmed = (text ?? string.Empty).Trim();
        // Text without brackets is never null: it splits to strings, empty text gives an empty
        // list, and "1, 2" stays the texts "1" and "2".
        if (!trimmed.StartsWith('['))
            return trimmed.Split(',').Select(part => part.Trim()).Where(part => part.Length > 0).Select(part => (object)part).ToList();

        var parsed = ExpressionParser.ParseExpression(trimmed);
        if (!parsed.Success)
            return null;
        // A bracketed expression that isn't a list, or holds anything unplain, yields null.
        return PlainValue(parsed.Root) as List<object>;
    }

    /// <summary>
    /// The plain value a parsed item stands for: a literal, a word, a dotted name, a command
    /// name without arguments, a negative number or a list of those. Anything else is
    /// <see cref="Unplain.Value"/>.
    /// </summary>
    internal static object? PlainValue(ExprNode node)
    {
        switch (node)
        {
            case LiteralNode literal:
                switch (literal.Kind)
                {
                    case LiteralKind.Number:
                        // Every number becomes a double, so [1, 2] holds 1.0 and 2.0.
                        return double.Parse(literal.Value, CultureInfo.InvariantCulture);
                    case LiteralKind.Bool:
                        return literal.Value == "true";
                    case LiteralKind.Null:
                        // A null literal becomes a null item, which ItemFits accepts for any root.
                        return null;
                    case LiteralKind.Regex:
                        // A regex literal becomes a pattern value; one that won't compile is
                        // unplain.
                        if (RegexValue.TryParse(literal.Value, out var regex, out _))
                            return regex;
                        return Unplain.Value;
                    default:
                        return literal.Value;
                }

            case CommandCallNode call:
                // A command without arguments becomes "@" and its name; with arguments it is
                // unplain.
                return call.ArgumentList == null ? "@" + call.Name : Unplain.Value;

            case IdentifierNode identifier:
                // A bare word is its name as text, so [admin, member] holds "admin" and "member".
                return identifier.Name;

            case MemberNode member:
                return member.DottedName is { } dotted ? dotted : Unplain.Value;

            case UnaryNode unary:
                // Only a negated number literal is plain: [-3] holds -3.0, while -x is unplain.
                if (unary.Operator == "-" && unary.Operand is LiteralNode { Kind: LiteralKind.Number } number)
                    return -double.Parse(number.Value, CultureInfo.InvariantCulture);
                return Unplain.Value;

            case ListNode list:
                var items = new List<object>();
                foreach (var item in list.Items)
                {
                    var plain = PlainValue(item);
                    // One unplain item makes the whole list unplain.
                    if (plain is Unplain)
                        return Unplain.Value;
                    items.Add(plain!);
                }
                return items;

            default:
                return Unplain.Value;
        }
    }

    /// <summary>The text a pattern is matched against.</summary>
    internal static string TextOf(object? value)
    {
        return value switch
        {
            PasswordValue password => password.Secret,
            ISemanticText semantic => semantic.Text,
            _ => Values.ToStr(value),
        };
    }

    /// <summary>
    /// What min and max compare for a value: a number itself, or a count of items, keys or
    /// characters. <paramref name="unit"/> names what was counted, null for a number.
    /// </summary>
    private static double? Size(object? value, out string? unit)
    {
        // Text-like values count characters, so "character" is the default unit. Anything not
        // listed returns null, and min and max then don't apply.
        unit = "character";
        switch (value)
        {
            // Only a boxed double is a number here; other numeric CLR types fall to the default.
            case double number:
                unit = null;
                return number;
            case List<object> list:
                unit = "item";
                return list.Count;
            case Dictionary<string, object?> map:
                unit = "key";
                return map.Count;
            case HandleName handle:
                return handle.Name.Length;
            case PasswordValue password:
                return password.Secret.Length;
            case ISemanticText semantic:
                return semantic.Text.Length;
            case string text:
                return text.Length;
            default:
                return null;
        }
    }

    private static bool Below(object? value, string limit, out string? message)
    {
        return OutOfRange(value, limit, true, out message);
    }

    private static bool Above(object? value, string limit, out string? message)
    {
        return OutOfRange(value, limit, false, out message);
    }

    private static bool OutOfRange(object? value, string limit, bool isMin, out string? message)
    {
        message = null;
        if (value is DateTime date)
        {
            // An unreadable date limit reports nothing; Problems reports it when the type is
            // declared.
            if (!Dates.TryRead(limit, out var boundDate))
                return false;
            message = "must be on or " + (isMin ? "after" : "before") + " " + limit;
            // Bounds are inclusive: with min 2020-01-01, 2019-12-31 fails and 2020-01-01 passes.
            return isMin ? date < boundDate : date > boundDate;
        }

        // No size or an unreadable limit also reports nothing.
        if (Size(value, out var unit) is not { } size
            || !double.TryParse(limit, NumberStyles.Float, CultureInfo.InvariantCulture, out var bound))
            return false;

        var side = isMin ? "at least" : "at most";
        // The plural follows the bound: max 1 on text gives "at most 1 character", min 3 on a list
        // gives "must have at least 3 items".
        var plural = bound == 1 ? string.Empty : "s";
        if (unit == null)
            message = "must be " + side + " " + limit;
        else if (unit == "character")
            message = $"must be {side} {limit} character{plural}";
        else
            message = $"must have {side} {limit} {unit}{plural}";
        // A size equal to the bound passes.
        return isMin ? size < bound : size > bound;
    }

    /// <summary>
    /// The first problem with these rules for a type made from <paramref name="root"/>, with
    /// <paramref name="owner"/> (a derived type's name or field path) naming it in the
    /// message; null when there's none. See <see cref="Problems"/>.
    /// </summary>
    public string? ProblemFor(string root, string owner)
        => Problems(root, owner).Select(p => p.Message).FirstOrDefault();

    public IEnumerable<RuleProblem> Problems(string root, string owner)
    {
        // Numeric roots allow any number as a bound; other roots need a whole, non-negative count,
        // so min: 2.5 on a string is a problem while min: -1 on an int isn't.
        var numeric = root is "int" or "float" or "number";
        var options = SemanticTypes.OptionsOf(root);
        foreach (var name in Options.Keys)
        {
            // The suggestion lists the tag's rules and the root's options, not the database rules.
            if (!Attributes.Contains(name) && !DatabaseRules.Contains(name) && !options.Contains(name))
                yield return new RuleProblem(name, $"{owner} has no rule or option '{name}'. Use {string.Join(", ", Attributes.Concat(options))}.");
        }

        // Bounds are written as text and compared as a float or a whole number, so
        // min: 2024-99-01 or max: end would only surface on the first value ever checked.
        foreach (var key in new[] { "min", "max" })
        {
            if (Text(key) is not { } bound)
                continue;
            if (root == "date")
            {
                if (!Dates.TryRead(bound, out _))
                    yield return new RuleProblem(key, $"{key} on {owner} must be a date, such as 2020-01-01.");
            }
            else if (!double.TryParse(bound, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                || !numeric && (number < 0 || number != Math.Floor(number)))
            {
                var at = key;
                yield return new RuleProblem(at, $"{key} on {owner} must be {(numeric ? "a number" : "a whole number (a length or a count)")}, such as {key}: {(key == "min" ? 0 : 100)}.");
            }
        }

        // A password is never compared with a value, only by what matches(value) decides, so
        // one_of and not on a password can't do anything.
        if (root == "password" && (OneOf != null || Not != null))
            yield return new RuleProblem(OneOf != null ? "one_of" : "not", $"{owner} is a password, so it can't list values with one_of or not: a password is never compared with other values.");
        else
        {
            foreach (var key in new[] { "one_of", "not" })
            {
                if (Options.TryGetValue(key, out var stored) && stored is List<object> items)
                {
                    // The items are already plain: the element parser and the declaration
                    // reader both take only plain lists. A text written that isn't, such
                    // as one_of: a+b, reads as one plain value and fails here.
                    var invalid = items.Where(item => !ItemFits(root, item)).Select(item => item is string text ? $"'{text}'" : Values.ToStr(item)).ToList();
                    if (invalid.Count != 0)
                        yield return new RuleProblem(key, $"{key} on {owner} lists {Join(invalid)}, which {(invalid.Count == 1 ? "isn't" : "aren't")} {ValueWords(root, invalid.Count)}. {owner} is made from {root}, so every value in {key} must be one.");
                }
            }
        }

        // pattern matches text, and the numeric types read their values as digits. A
        // pattern that matches none of them can't ever match any value of the type.
        if (Pattern is { } pattern && numeric && !PatternCanMatchNumber(pattern, root))
            yield return new RuleProblem("pattern", $"pattern {PatternText} on {owner} never matches {ValueWords(root, 1)}'s text (digits, with - for a negative number), so no {owner} could be made.");

        // v accepts any, or a whole number from 1 to 8; v: 9 is a problem.
        if (Text("v") is { } version && version is not ("4" or "8" or "any")
            && !(int.TryParse(version, out var n) && n >= 1 && n <= 8))
        {
            yield return new RuleProblem("v", "v on " + owner + " must be a UUID version from 1 to 8, or any.");
        }

        // The algorithm name is case-insensitive, so BCrypt passes.
        if (Text("algorithm") is { } algorithm && algorithm.ToLowerInvariant() is not ("argon2id" or "bcrypt"))
            yield return new RuleProblem("algorithm", "algorithm on " + owner + " must be argon2id or bcrypt.");

        // A domains text was already split into a list by FromOptions, so this only catches other
        // kinds of value.
        if (Options.TryGetValue("domains", out var domainsValue) && domainsValue is not List<object>)
            yield return new RuleProblem("domains", "domains on " + owner + " must be a list, such as domains: ['example.com'].");

        if (root == "money" && Options.TryGetValue("rates", out var ratesValue) && MoneyType.RatesProblem(ratesValue) is { } ratesProblem)
            yield return new RuleProblem("rates", ratesProblem);
    }

    /// <summary>
    /// Every problem with one type declaration's rules. <paramref name="raw"/> gives each
    /// rule's text exactly as written, or null when it isn't set; <paramref name="root"/> is
    /// the type it's made from and <paramref name="owner"/> the name the messages use.
    /// </summary>
    public static IEnumerable<RuleProblem> DeclarationProblems(Func<string, string?> raw, string root, string owner)
    {
        var options = new List<KeyValuePair<string, object?>>();
        var problems = new List<RuleProblem>();
        foreach (var name in Attributes)
        {
            // The membership rules hold plain values, so their element text goes through
            // the plain reader: numbers, words and text, no variables or calls.
            var text = raw(name);
            if (text == null)
                continue;
            // A membership list that isn't plain is reported and left out of the options, so the
            // remaining rules are still built and checked.
            if (name is "one_of" or "not")
            {
                if (PlainItems(text) is { } items)
                    options.Add(new KeyValuePair<string, object?>(name, items));
                else
                    problems.Add(new RuleProblem(name, ListProblem(name, text)));
            }
            else
                options.Add(new KeyValuePair<string, object?>(name, text));
        }

        // When the pattern won't compile, FromOptions returns null, so the other rule problems
        // aren't gathered until the pattern compiles; only the list problems and the pattern
        // problem come back.
        var rules = FromOptions(options, out var compileProblem);
        if (compileProblem != null)
            problems.Add(new RuleProblem("pattern", compileProblem));
        if (rules != null)
            problems.AddRange(rules.Problems(root, owner));
        return problems;
    }

    /// <summary>What's wrong with an element tag's membership list.</summary>
    internal static string ListProblem(string name, string text)
    {
        var parsed = ExpressionParser.ParseExpression((text ?? string.Empty).Trim());
        if (parsed.Success)
            return $"{name} must list plain values (numbers, text and words), not variables or calls, such as {name}: [a, b].";
        var reason = parsed.Errors.FirstOrDefault();
        return $"{name} must list plain values, separated by commas: {name}: [a, b].{(reason != null ? " " + reason.Message : string.Empty)}";
    }

    private static string Join(List<string> items)
    {
        // Expects at least one item: ["a", "b", "c"] reads "a, b and c".
        return items.Count == 1 ? items[0] : string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1];
    }

    private static string ValueWords(string root, int count)
    {
        // number and float read as "number", int stays "int"; the article follows the first
        // letter, as in "an int".
        var word = root is "number" or "float" ? "number" : root;
        if (count != 1)
            return word + "s";
        return (word[0] is 'a' or 'e' or 'i' or 'o' or 'u' ? "an " : "a ") + word;
    }

    /// <summary>Whether an annotation item is a plain value acceptable for a root type
    /// (strings need no coercion, written only as plain text: a+b is an expression the
    /// stored annotation can't carry). Native semantic roots check their format.</summary>
    internal static bool ItemFits(string root, object? item)
    {
        if (item == null)
            return true;
        switch (root)
        {
            case "int" or "float" or "number":
                // Text items are parsed as numbers, and int also needs a whole number: "2.5" fits
                // float but not int.
                return item is double d && (root != "int" || d == Math.Floor(d))
                    || item is string text && double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && (root != "int" || n == Math.Floor(n));
            case "bool":
                return item is true or false
                    || item is string boolText && boolText.Trim() is "true" or "false";
            case "date":
                // A date item must be text that reads as a date.
                return item is string dateText && Dates.TryRead(dateText, out _);
            default:
                // Semantic roots are native string types; an item is checked with the same
                // conversion a value of that type goes through.
                return !NativeTypes.IsNative(root) || root == "password" || SemanticTypes.TryConvert(root, item, out _, out _);
        }
    }

    /// <summary>
    /// Whether a pattern could match some candidate text of the root's values (digits, a
    /// minus sign for a negative number, a point for a decimal number). A pattern that times
    /// out counts as matching.
    /// </summary>
    private static bool PatternCanMatchNumber(RegexValue pattern, string root)
    {
        // A timeout counts as matching so that a slow pattern never produces a "never matches"
        // declaration problem.
        bool Matches(string sample)
        {
            try { return pattern.Regex.IsMatch(sample); }
            catch (RegexMatchTimeoutException) { return true; }
        }

        // Probe numbers of 1 to 19 digits: every leading digit followed by zeros, ones or
        // nines, each also negative and, unless the root is int, with a decimal part.
        IEnumerable<string> probes()
        {
            // Probes for 5, 3 digits and fill 9 are "599", "-599", "599.5" and "599.25". That
            // gives 1 + 19 × 10 × 3 × 2 = 1141 probes for int and 2281 otherwise; at length 1 the
            // three fills give the same probe.
            yield return "0";
            for (var length = 1; length <= 19; length++)
                for (var lead = '0'; lead <= '9'; lead++)
                {
                    foreach (var fill in "019")
                    {
                        var digits = lead + new string(fill, length - 1);
                        yield return digits;
                        yield return "-" + digits;
                        if (root != "int")
                        {
                            yield return digits + ".5";
                            yield return digits + ".25";
                        }
                    }
                }
        }

        // Any stops at the first probe that matches, so a permissive pattern costs one probe.
        try { return probes().Any(Matches); }
        catch (RegexMatchTimeoutException) { return true; }
    }

    /// <summary>Marks a parsed item that isn't a plain value.</summary>
    internal sealed class Unplain
    {
        /// <summary>
        /// One shared marker; callers test with "is Unplain", and PlainItems turns it into null.
        /// </summary>
        public static readonly Unplain Value = new();
    }
}

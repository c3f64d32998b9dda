using KScript.Syntax.Text;

namespace KScript.Syntax.Markup;

/// <summary>
/// The shorthands a handler written in markup reads: actions such as toggle:,
/// increment: and call:, and modifiers such as confirm:, key: and debounce:.
/// </summary>
public static partial class HandlerShorthands
{
    public const string Toggle = "toggle";
    public const string Call = "call";
    public const string Reset = "reset";
    public const string DefaultsVariable = "\0defaults";
    public const string ValueVariable = "shorthand_value";
    public const string Cycle = "cycle";
    public const string Decrement = "decrement";

    /// <summary>One of the action shorthands, and the statement it runs.</summary>
    /// <remarks>
    /// Statement is written with placeholders the standard fills in:
    ///
    ///   {field}   the field a field action acts on (toggle:, add:, increment:)
    ///   {value}   the action's own value (save: $note)
    ///   {companion}  what the companion word was given (to:, by:), or 1 where
    ///             it was not given
    ///
    /// FieldType says what {field} must be - reset: has none, because what it
    /// resets is declared in the field itself.
    /// </remarks>
    public sealed record Action(
        string Name,
        string? Companion,
        bool CompanionRequired,
        bool FieldIsCompanion,
        string? FieldType,
        string? Statement,
        string Description);

    /// <summary>One of the modifiers a shorthand takes, and what its value may look like.</summary>
    public sealed record Modifier(string Name, ModifierValue Value, string Description)
    {
        /// <summary>How it is written - a yes/no modifier stands on its own.</summary>
        public string Written => Value == ModifierValue.Flag ? Name : Name + ":";
    }

    public enum ModifierValue
    {
        /// <summary>confirm: - text, or an expression.</summary>
        Text,
        /// <summary>One key, or a list with ctrl, alt, shift and meta.</summary>
        Keys,
        /// <summary>debounce:, throttle: - a time literal such as 0.3s, 300ms or 1m.</summary>
        Duration,
        /// <summary>prevent:, self: - yes/no, written on its own.</summary>
        Flag,
    }

    /// <summary>
    /// This order is the order names appear in messages. For add: and remove:, {field} is the
    /// companion and {value} the action's own value: add: $draft, to: $tags gives $tags =
    /// $tags-&gt;push($draft).
    /// </summary>
    public static IReadOnlyList<Action> Actions { get; } = new[]
    {
        new Action("toggle", null, false, false, "bool", "{field} = not {field}",
            "Flips a bool field: toggle: $open is open = not $open."),
        new Action("call", "with", false, false, null, null,
            "Calls a function or one of the component's methods: call: $save, with: [$note.id]."),
        new Action("increment", "by", false, false, "number", "{field} = {field} + {companion}",
            "Adds 1 (or by:) to a number field: increment: $count, by: 5."),
        new Action("decrement", "by", false, false, "number", "{field} = {field} - {companion}",
            "Takes 1 (or by:) from a number field, never going below its min: (stock: int(min: 0)): decrement: $stock."),
        new Action("set", "to", true, false, null, "{field} = {companion}",
            "Sets a field to a value: set: $tab, to: 'notes'."),
        new Action("add", "to", true, true, "list", "{field} = {field}->push({value})",
            "Adds a value to a list field: add: $draft, to: $tags."),
        new Action("remove", "from", true, true, "list", "{field} = {field}->remove({value})",
            "Removes a value from a list field: remove: $tag, from: $tags."),
        new Action("reset", null, false, false, null, null,
            "Puts a field (or a list of fields) back to its declared default: reset: $draft, or reset: [$title, $done]."),
        new Action("cycle", "through", false, false, null, null,
            "Moves a field to the next value of its enum, or of a list given with through:, wrapping round: cycle: $view, through: ['list', 'grid']."),
        new Action("save", null, false, false, null, "{value}->save()",
            "Saves a KScript.Data record: save: $note is $note->save()."),
        new Action("delete", null, false, false, null, "{value}->delete()",
            "Deletes a KScript.Data record: delete: $note is $note->delete()."),
        new Action("emit", null, false, false, null, "@emit_event({value})",
            "Sends an event to the page's live blocks: emit: 'notes-changed' is @emit_event('notes-changed')."),
        new Action("go", null, false, false, null, "@live_redirect({value})",
            "Sends the browser to a path on this site: go: '/notes' is @live_redirect('/notes').")
    };

    public static IReadOnlyList<Modifier> Modifiers { get; } = new[]
    {
        new Modifier("confirm", ModifierValue.Text,
            "Asks first, and runs only if the person says yes: confirm: 'Delete this note?'."),
        new Modifier("key", ModifierValue.Keys,
            "Runs only for this key, with any modifier keys: key: enter, key: [ctrl, s]."),
        new Modifier("prevent", ModifierValue.Flag,
            "Stops the browser's own action for the event, such as saving the page on ctrl+s: prevent."),
        new Modifier("debounce", ModifierValue.Duration,
            "Waits until the events stop for this long, then runs once: debounce: 300ms."),
        new Modifier("throttle", ModifierValue.Duration,
            "Runs at most once in this long, however often the event fires: throttle: 1s."),
        new Modifier("once", ModifierValue.Flag,
            "Runs the first time only: once."),
        new Modifier("self", ModifierValue.Flag,
            "Runs only when the event starts on this element itself, not on something inside it: self."),
        new Modifier("disable", ModifierValue.Flag,
            "Disables the element while its action runs: disable."),
    };

    /// <summary>Key names, as a writer says them, with the source each one becomes.</summary>
    /// <remarks>key: A is key: a - the key's name is lower-cased, however the
    /// letter is spelt. Single letters and digits need no entry.</remarks>
    public static IReadOnlyDictionary<string, string> KeyNames { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["enter"] = "enter", ["escape"] = "escape", ["esc"] = "escape",
            ["space"] = " ", ["tab"] = "tab", ["backspace"] = "backspace", ["delete"] = "delete",
            ["up"] = "arrowup", ["down"] = "arrowdown", ["left"] = "arrowleft", ["right"] = "arrowright",
            ["home"] = "home", ["end"] = "end",
        };

    /// <summary>The modifier-key names a key: combination may add, as a list.</summary>
    public static IReadOnlyList<string> ModifierKeys { get; } = new[] { "ctrl", "alt", "shift", "meta" };

    /// <summary>All the action names, for one of the statement's own messages.</summary>
    public static IReadOnlyList<string> ActionNames { get; } =
        Actions.Select(a => a.Name).ToList();

    /// <summary>The action names a window handler takes, with their companions.</summary>
    public static IReadOnlyList<string> WindowNames { get; } =
        Actions.Where(a => a.Name is not ("emit" or "go"))
            .SelectMany(a => a.Companion is null ? new[] { a.Name } : new[] { a.Name, a.Companion })
            .Distinct()
            .ToList();

    /// <summary>Every name that is one of this table's shorthands, action or modifier.</summary>
    public static IReadOnlyList<string> Names { get; } =
        ActionNames.Concat(Modifiers.Select(m => m.Name)).ToList();

    /// <summary>
    /// The match is exact and case-sensitive, and the result is null when nothing matches.
    /// </summary>
    public static Modifier? GetModifier(string name) => Modifiers.FirstOrDefault(m => m.Name == name);

    public static Action? Get(string name) => Actions.FirstOrDefault(a => a.Name == name);

    /// <summary>
    /// Whether a handler is written as shorthands - it starts with a named entry.
    /// </summary>
    public static bool IsShorthand(string handler) => ExpressionParser.StartsWithNamedArgument(handler);

    /// <summary>The shorthands a handler's value is made of, and what is wrong with each one.</summary>
    public static Reading Read(string handler)
    {
        // Parse is set first, so Reading.Parse is never null once Read returns.
        var reading = new Reading { Parse = ExpressionParser.ParseNamedArguments(handler) };

        // Only named entries are read here.
        foreach (var argument in reading.Parse.Nodes.OfType<ArgumentNode>().Where(a => a.Name is not null))
        {
            // A name written bare must be a flag modifier. A bare action, or a valued modifier
            // such as confirm, is reported and dropped. Flag modifiers go on to be read as
            // modifiers below.
            if (argument.Flag)
            {
                var asked = GetModifier(argument.Name!);
                if (asked is null || asked.Value != ModifierValue.Flag)
                {
                    reading.Problems.Add((argument.Span, FlagMessage(argument.Name!), null));
                    continue;
                }
            }

            // Actions are tried before modifiers and companions. An action may repeat, and each
            // one becomes its own step.
            if (Get(argument.Name!) is { } action)
            {
                reading.Steps.Add(new Step(action, argument, null));
                continue;
            }

            if (GetModifier(argument.Name!) is { } modifier)
            {
                // A repeated modifier is reported at its name, and the first one stays.
                if (reading.Modifiers.Any(m => m.Modifier == modifier))
                {
                    reading.Problems.Add((argument.NameSpan, $"{modifier.Name}: is given twice. A handler takes each modifier once.", null));
                    continue;
                }

                // A modifier with a wrong value is dropped, so ModifierArgument returns null for
                // it.
                if (ModifierProblem(modifier, argument.Value) is { } modifierProblem)
                {
                    reading.Problems.Add((argument.Value.Span, modifierProblem, null));
                    continue;
                }

                reading.Modifiers.Add((modifier, argument));
                continue;
            }

            // A companion belongs to the step just before it: set: $tab, to: 'notes'.
            if (reading.Steps.Count > 0
                && reading.Steps[^1] is { Action.Companion: var written, Companion: null } last && written == argument.Name)
            {
                // A companion fills only the newest step, and only while that step has none, so a
                // second to: falls through to the error below. Modifiers are not steps, so one
                // written between an action and its companion does not separate them.
                reading.Steps[^1] = last with { Companion = argument };
                continue;
            }

            // A companion word in the wrong place lists the actions that take it and gets no
            // spelling suggestion. An unknown name gets a suggestion drawn from action and
            // modifier names only.
            var companion = Actions.Any(a => a.Companion == argument.Name);
            reading.Problems.Add((argument.NameSpan, companion
                    ? $"{argument.Name}: goes straight after {string.Join(" or ", Actions.Where(a => a.Companion == argument.Name).Select(a => a.Name + ":"))}, and only once."
                    : UnknownMessage(argument.Name!),
                companion ? null : Spelling.Closest(argument.Name!, Names)));
        }

        // This runs after the loop, because a companion is attached only once it has been read.
        // The problem is reported at the action's name.
        foreach (var step in reading.Steps.Where(s => s.Action.CompanionRequired && s.Companion is null))
            reading.Problems.Add((step.Value.NameSpan, $"{step.Action.Name}: needs {step.Action.Companion}: as well. {step.Action.Description}", null));

        // Only the first modifier is reported, once, however many there are.
        if (reading.Steps.Count == 0 && reading.Modifiers.Count > 0)
        {
            var modifier = reading.Modifiers[0].Item2;
            reading.Problems.Add((modifier.NameSpan, $"{modifier.Name}: changes when an action runs, and this handler has no action. Add one, such as call: $save or toggle: $open.", null));
        }

        return reading;
    }

    /// <summary>
    /// The statement one action stands for, with the place in the handler each
    /// of its characters came from, and one index past the end. Null for an
    /// action that has no statement of its own, such as call: or reset:.
    /// </summary>
    public static (string Text, int[] Map)? Statement(Step step, string handler)
    {
        // call:, reset: and cycle: have no template and yield null here.
        if (step.Action.Statement is not { } template) return null;

        // What the template itself writes points at the action's name.
        var state = (Text: new System.Text.StringBuilder(), Map: new List<int>(), At: step.Value.NameSpan.Start);
        for (var i = 0; i < template.Length;)
        {
            var hole = template.IndexOf('{', i);
            if (hole < 0) { Append(template[i..], null, ref state); break; }

            Append(template[i..hole], null, ref state);
            // Every '{' in a template needs a closing '}'. Without one, end is -1 and the slice
            // below throws.
            var end = template.IndexOf('}', hole);
            // Any hole other than field and value reads the companion.
            ExprNode? node = template[(hole + 1)..end] switch
            {
                "field" => step.Field,
                "value" => step.Value.Value,
                _ => step.Companion?.Value
            };

            // Where the hole has no node, 1 is written, so increment: $count gives $count = $count
            // + 1.
            if (node is null)
                Append("1", null, ref state);
            else
            {
                // The source text is copied as written, so the statement keeps the writer's
                // spelling and spacing.
                var text = handler[node.Span.Start..node.Span.End];
                // Only a field at the very head of the statement, the one being assigned, drops
                // the dot of $.: toggle: $.open gives $open = not $.open. The '$' maps to the
                // source '$' and the name maps from two characters on, so the skipped '.' has no
                // map entry.
                if (template[(hole + 1)..end] == "field" && state.Text.Length == 0 && text.StartsWith("$.", System.StringComparison.Ordinal))
                {
                    Append("$", node.Span.Start, ref state);
                    Append(text[2..], node.Span.Start + 2, ref state);
                }
                else
                    Append(text, node.Span.Start, ref state);
            }
            i = end + 1;
        }

        // The map ends one index past the last character. If the last character came from index
        // 20, the end maps to 21. An empty statement maps its end to the action's name. Map
        // therefore always holds Text.Length + 1 entries.
        state.Map.Add(state.Map.Count > 0 ? state.Map[^1] + 1 : state.At);
        return (state.Text.ToString(), state.Map.ToArray());
    }

    private static void Append(string s, int? from, ref (System.Text.StringBuilder Text, List<int> Map, int At) state)
    {
        // Source characters map one to one from their start, and template characters all map to
        // At.
        for (var i = 0; i < s.Length; i++) { state.Text.Append(s[i]); state.Map.Add(from.HasValue ? from.Value + i : state.At); }
    }

    /// <summary>What is wrong with a modifier given the wrong kind of value, or null.</summary>
    public static string? ModifierProblem(Modifier modifier, ExprNode value)
    {
        switch (modifier.Value)
        {
            case ModifierValue.Keys:
                // A single key is read as a one-item list.
                IEnumerable<ExprNode> items = value is ListNode l ? l.Items : new[] { value };
                var keys = new List<string>();
                foreach (var item in items)
                {
                    // One unreadable item rejects the whole value.
                    if (KeyName(item) is not { } name)
                        return KeyMessage;
                    keys.Add(name);
                }
                // Exactly one non-modifier key is allowed. [ctrl, s] has one, [ctrl] has none and
                // [a, b] has two, and a lone key: ctrl counts as none.
                var combos = keys.Count(n => !ModifierKeys.Contains(n));
                return combos == 1 ? null
                    : combos == 0 ? "key: needs a key as well as ctrl, alt, shift or meta: key: [ctrl, s]."
                    : "key: takes one key, with any of ctrl, alt, shift and meta: key: [ctrl, s].";

            case ModifierValue.Flag:
                // Only a bool literal passes. Any other value, even the string 'true', is
                // reported.
                return value is LiteralNode { Kind: LiteralKind.Bool }
                    ? null
                    : $"{modifier.Name} is a yes/no option: write {modifier.Name} on its own, or not {modifier.Name}.";

            // Text and Duration values are not checked here.
            default:
                return null;
        }
    }

    /// <summary>
    /// The key a value names, or null - lower-cased.
    /// </summary>
    /// <remarks>
    /// key: A means key: a. A quoted key - key: 'enter' - names a key too, and
    /// a single digit is a key in its own right.
    /// </remarks>
    public static string? KeyName(ExprNode? node)
    {
        // An int literal counts only when its value is held as a one-character digit string.
        // Template strings are never read as keys.
        string? name = node switch
        {
            IdentifierNode identifier => identifier.Name,
            LiteralNode { Kind: LiteralKind.String, Template: null } text => text.Value?.ToString(),
            LiteralNode { Kind: LiteralKind.Number } number
                when number.Value is string digit && digit.Length == 1 && char.IsDigit(digit[0]) => digit,
            _ => null,
        };
        if (name is null) return null;

        // The lower-cased name is returned as written, not its KeyNames entry, so esc stays esc.
        name = name.ToLowerInvariant();
        // && binds tighter than ||, so a name passes as a KeyNames entry, as ctrl, alt, shift or
        // meta, or as one letter or digit.
        return KeyNames.ContainsKey(name) || ModifierKeys.Contains(name) || name.Length == 1 && char.IsLetterOrDigit(name[0])
            ? name
            : null;
    }

    /// <summary>
    /// Whether an event's key, and its ctrl, alt, shift and meta flags, answer
    /// to a key: value.
    /// </summary>
    public static bool KeyMatches(ExprNode value, IReadOnlyDictionary<string, object?>? ev)
    {
        var (key, with) = Keys(value);
        // The event's key is lower-cased before comparing. An event with no key, or a null one,
        // compares as null.
        if ((ev is not null && ev.TryGetValue("key", out var pressed) && pressed is { } k
                ? k.ToString()?.ToLowerInvariant() : null) != key)
            return false;

        // All four modifier flags must agree, not just the listed ones, so key: [ctrl, s] does not
        // answer to ctrl+shift+s. A flag counts as held only when it is the bool true.
        return ModifierKeys.All(m => with.Contains(m) == (ev!.TryGetValue(m, out var flag) && flag is true));
    }

    /// <summary>A key: value read as its one key and the modifiers held with it.</summary>
    internal static (string? Key, HashSet<string> With) Keys(ExprNode value)
    {
        IEnumerable<ExprNode> items = value is ListNode l ? l.Items : new[] { value };
        var names = items.Select(KeyName).OfType<string>().ToList();
        return (names.FirstOrDefault(n => !ModifierKeys.Contains(n)), names.Where(ModifierKeys.Contains).ToHashSet());
    }

    public static string WindowModifierMessage(string name) =>
        $"{name}: works on pages, where the browser runs it. A window handler takes actions only, such as toggle: or call:.";

    public static string UnknownMessage(string name) =>
        $"A handler has no '{name}:' shorthand. It takes {string.Join(", ", ActionNames.Select(n => n + ":"))} (with {string.Join(", ", Modifiers.Select(m => m.Written))}), a function to call, or statements.";

    public static string FieldTypeMessage(Action action, string field, string type) =>
        $"{action.Name}: works on a {action.FieldType} field, and {field} is {type}. {action.Description}";

    public static string FlagMessage(string name)
    {
        var flags = string.Join(", ", Modifiers.Where(m => m.Value == ModifierValue.Flag).Select(m => m.Name));
        // An action or valued modifier written bare gets an example built from its description.
        // Any other name gets the list of flags.
        if (GetModifierDescription(name) is { } described)
            return DirectiveFlags.NotAFlag(name, DirectiveFlags.Example(name, described));

        static string? GetModifierDescription(string name)
        {
            return HandlerShorthands.Get(name)?.Description ?? HandlerShorthands.GetModifier(name)?.Description;
        }
        return $"A handler has no '{name}' flag. Its yes/no modifiers are {flags}.";
    }

    private const string KeyMessage =
        "key: takes a key name (enter, escape, space, tab, up, down, left, right, a letter or a digit), or a list with ctrl, alt, shift or meta: key: [ctrl, s].";

    public static string BareBoolMessage(string value) =>
        $"A handler's value is an action to run, and {value} is a bool. Write toggle: {value} to flip it.";

    /// <summary>A handler's shorthands as read: its steps, its modifiers, and what is wrong with them.</summary>
    public sealed class Reading
    {
        public ParseResult Parse { get; internal set; } = null!;

        public List<Step> Steps { get; } = new();

        public List<(Modifier Modifier, ArgumentNode Value)> Modifiers { get; } = new();

        public List<(TextSpan Span, string Message, string? Suggest)> Problems { get; } = new();

        /// <summary>
        /// With no such modifier, FirstOrDefault yields the default pair, and this reads null.
        /// </summary>
        public ArgumentNode? ModifierArgument(string name) => Modifiers.FirstOrDefault(m => m.Modifier.Name == name).Value;
    }

    /// <summary>One action a handler runs, and what it runs it on.</summary>
    public sealed record Step(Action Action, ArgumentNode Value, ArgumentNode? Companion)
    {
        /// <summary>
        /// The field a field action names: the action's own value (toggle: $open),
        /// or its companion's where the field is the companion (add:, remove:).
        /// reset: and cycle: name it as their value. Null where the action's
        /// statement has no field - call:, save:.
        /// </summary>
        public ExprNode? Field => Action.Name is Reset or Cycle
            ? Value.Value
            : Action.Statement?.Contains("{field}", StringComparison.Ordinal) != true
                ? null
                : Action.FieldIsCompanion
                    ? Companion?.Value
                    : Value.Value;

        /// <summary>The span the field is reported on: what was written after the action's name.</summary>
        public TextSpan Span => TextSpan.FromBounds(Value.Span.Start, (Companion ?? Value).Span.End);
    }
}

/*
 * Builds a case-insensitive table of the attributes the live editor knows, each an AttributeInfo
 * with a name, a kind and tooltip text, and answers lookups, listings and argument-shape questions
 * from it. Describe yields the entries when the static table is first built. Get folds every name
 * beginning with live-use- onto one shared entry before looking it up. All leaves out names listed
 * in Retired, while Get, IsDirective and ArgumentFor still find them. ArgumentFor maps an entry to
 * how its parenthesized value is read, and DisableCondition checks the text given to live-disable
 * on its own.
 */
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Pages;

/// <summary>
/// Everything the live editor completes and hovers about: the <c>@on-click</c>
/// and <c>@bind</c> attributes a template handler is written with. They take a
/// marker, not a tag, so they do not appear in the page directives.
/// </summary>
public static class LiveAttributes
{
    /// <summary>
    /// ToDictionary throws if Describe yields two names that are equal ignoring case. Because this
    /// is a static initializer, that would surface as a type initialization failure the first time
    /// the class is used, so each name added to Describe must be unique.
    /// </summary>
    private static readonly Dictionary<string, AttributeInfo> Attributes =
        Describe().ToDictionary(a => a.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>The attributes KScript replaced, and what to write instead, for their tooltips.</summary>
    public static IReadOnlyDictionary<string, string> Retired { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        // These are gone for good. Hovering them says what to write instead.
        ["live-confirm"] = "live-confirm is now the handler's confirm: modifier, such as @on-click(delete: $note, confirm: 'Delete this note?').",
        ["prevent-default"] = "prevent-default is now the handler's prevent: modifier, such as @on-keydown(save: $note, key: [ctrl, s], prevent).",
        ["bind-on"] = "bind-on is now @bind's on: option, such as @bind($draft, on: blur).",
    };

    /// <summary>
    /// Retired is keyed case-insensitively like the table, so a retired name such as bind-on is
    /// dropped here whatever its casing.
    /// </summary>
    public static IEnumerable<AttributeInfo> All => Attributes.Values.Where(a => !Retired.ContainsKey(a.Name));

    /// <summary>
    /// A name starting with live-use- in any case, such as live-use-autosize, resolves to the
    /// single live-use- entry. Other names are looked up as given, ignoring case, and unknown ones
    /// give null. The name must not be null, since StartsWith is called on it.
    /// </summary>
    public static AttributeInfo? Get(string name)
        => Attributes.GetValueOrDefault(name.StartsWith("live-use-", StringComparison.OrdinalIgnoreCase) ? "live-use-" : name);

    /// <summary>
    /// This is true for retired names too, because they stay in the table.
    /// </summary>
    public static bool IsDirective(string name) => Get(name) is not null;

    /// <summary>
    /// Returns the span of the while: condition, or a problem message. When both are null, the
    /// attribute was written bare.
    /// </summary>
    public static (TextSpan? Span, string? Problem) DisableCondition(string? text)
    {
        // With no text, or with nothing inside the parentheses, the element is
        // disabled whenever an action is pending. That is the common case, and
        // `live-disable` alone says so.
        if (string.IsNullOrWhiteSpace(text) || text.Trim() is "" or "true")
        {
            // The trimmed text "true" is treated like an empty one, so live-disable(true) means
            // the same as live-disable(). The match is case-sensitive.
            return (null, null);
        }

        // Only ArgumentNode results are counted as named arguments, and any other node the parser
        // returns is ignored.
        var parsed = ExpressionParser.ParseNamedArguments(text);
        var named = parsed.Nodes.OfType<ArgumentNode>().ToList();
        // The text must parse with no errors to exactly one named argument, spelled while with
        // ordinal case. Anything else, such as another name or a second argument, gets the message
        // below.
        if (parsed.Errors.Count > 0 || named.Count != 1 || named[0].Name != "while")
        {
            return (null, "@live-disable() takes nothing, or while: and a condition: @live-disable(while: $saving).");
        }

        // This is the span of the condition's value, not of the whole while: argument, so a caller
        // can point at just $saving.
        return (named[0].Value.Span, null);
    }

    /// <summary>What an attribute's parenthesized value is.</summary>
    public static LiveDirectiveArgument? ArgumentFor(string name)
    {
        // Get also folds live-use- names, so live-use-autosize arrives here as the live-use- entry
        // and takes the first special case below.
        var attribute = Get(name);
        if (attribute is null)
        {
            // An unknown name gets null, not a default shape.
            return null;
        }

        // live-use-autosize is a directive registered by name, live-dirty names a
        // field, and prevent-default names events, so all take text rather than
        // a value or a flag.
        if (attribute.Name is "live-use-" or "live-dirty" or "prevent-default")
        {
            // These name checks run before the Kind switch and override it. For example,
            // live-dirty is a VariableReference, which the switch would map to Text, but here it
            // gets OptionalText.
            return LiveDirectiveArgument.OptionalText;
        }

        // focus and drag take an optional condition rather than named arguments.
        if (attribute.Name is "focus" or "drag")
        {
            // Both are declared with the Expression kind, which the switch below would map to
            // Statements.
            return LiveDirectiveArgument.OptionalExpression;
        }

        // Expression and Statements kinds are both read as statements, Bool as a flag, and every
        // other kind (Text, Template, Enum, Selector, VariableReference) as text. For example,
        // on-click gives Statements, live-loading gives Flag and sort-axis gives Text.
        return attribute.Kind switch
        {
            AttributeKind.Expression or AttributeKind.Statements => LiveDirectiveArgument.Statements,
            AttributeKind.Bool => LiveDirectiveArgument.Flag,
            _ => LiveDirectiveArgument.Text,
        };
    }

    /// <summary>
    /// This is an iterator, so each entry is created as the static initializer's ToDictionary walks
    /// it.
    /// </summary>
    private static IEnumerable<AttributeInfo> Describe()
    {
        // Each event that can run a method, and what it is.
        var events = new (string Name, string Description)[]
        {
            ("click", "Runs when the element is clicked: `@on-click(toggle: $open)`."),
            ("dblclick", "Runs when the element is double-clicked."),
            ("input", "Runs each time a control's value changes as the person types. The new value is in `$event.value`."),
            ("change", "Runs when a control's value is committed, such as a select being picked or a checkbox ticked."),
            ("submit", "Runs when a form is submitted, instead of the browser posting it: `<form @on-submit($save)>`."),
            ("keydown", "Runs when a key is pressed. Pick the key with `key:`, as in `@on-keydown(save: $note, key: [ctrl, s])`."),
            ("keyup", "Runs when a key is let go."),
            ("enter", "Runs when Enter is pressed in the element: `<input @on-enter(add: $draft, to: $tags)>`."),
            ("escape", "Runs when Escape is pressed in the element."),
            ("focusin", "Runs when the element, or something inside it, gets focus."),
            ("focusout", "Runs when focus leaves the element and everything inside it."),
            ("cancel", "Runs when a `<dialog>` is cancelled, such as with Escape."),
            ("close", "Runs when a `<dialog>` closes."),
            ("pointerdown", "Runs when a mouse button, pen or finger goes down on the element."),
            ("pointerup", "Runs when the mouse button, pen or finger comes up."),
            ("pointercancel", "Runs when the browser takes over a pointer, such as to scroll the page."),
            ("drop", "Runs when something is dropped on the element: a `@drag(copy)` ghost, whose value is in `$event.drag_value`."),
            ("dragend", "Runs when a drag of this element ends. After `@drag`, `$event.x` and `$event.y` are where it landed."),
        };

        // Each of the 18 events becomes an on- attribute of the Statements kind. For example,
        // click becomes on-click, and ArgumentFor then reports Statements for it.
        foreach (var (name, description) in events)
        {
            yield return new AttributeInfo("on-" + name, AttributeKind.Statements, description);
        }

        // These handlers have no shared event-table row, so each is yielded directly with its own
        // tooltip.
        yield return new AttributeInfo("on-init", AttributeKind.Statements, "Runs once, when the component is first drawn: load what it shows here.");
        yield return new AttributeInfo("on-visible", AttributeKind.Statements, "Runs when the element scrolls into view, such as to load the next page of a list.");
        yield return new AttributeInfo("on-tick", AttributeKind.Statements, "Runs again and again, as often as `@every` says: `<p @on-tick(increment: $seconds) every=\"1s\">`.");
        yield return new AttributeInfo("on-event", AttributeKind.Statements,
            "Runs when another live block on the page sends an event with `@emit_event` or `emit:`. Pick which with `@event-name`.");
        yield return new AttributeInfo("on-sort", AttributeKind.Statements,
            "Runs when the person drags one of the `@sort-item` children to a new place. `$event.order` is the new order.");
        yield return new AttributeInfo("on-action", AttributeKind.Statements,
            "Runs when client code calls the action named by `@live-action` with `KScriptLive.call()`. What it sent is in `$event.data`.");
        // Because its kind is Text, ArgumentFor reports Text for live-action's value.
        yield return new AttributeInfo("live-action", AttributeKind.Text,
            "Names the `@on-action` handler, so client code can call it with `KScriptLive.call()`.");
        yield return new AttributeInfo("bind", AttributeKind.VariableReference,
            "Keeps a control and a field in step: `@bind($title)`. Options such as `on: blur` and `trim` go after the field.");
        // bind-on is listed in Retired, so All hides it even though Get still returns it. Type
        // holds the allowed values separated by |.
        yield return new AttributeInfo("bind-on", AttributeKind.Enum, "Choose when the control sends its value.")
        {
            Type = "input|change|blur|action",
        };
        // Template entries fall to the default branch of ArgumentFor's switch, so their value is
        // read as text.
        yield return new AttributeInfo("live-id", AttributeKind.Template,
            "Gives this component a name that stays the same between updates, so two of the same component keep their own state.");
        yield return new AttributeInfo("live-upload", AttributeKind.Bool,
            "Sends the files picked in this file input with the next action. They are in `$event.files`.");
        yield return new AttributeInfo("live-loading", AttributeKind.Bool, "Shows the element only while an action is running, such as a spinner.");
        // The while: form shown in this tooltip is the only argument DisableCondition accepts.
        // Being Bool, the attribute is a Flag to ArgumentFor.
        yield return new AttributeInfo("live-disable", AttributeKind.Bool,
            "Disable this control while an action is pending, or while a condition holds: @live-disable(while: $saving).");
        // if, each and show are Expression entries, so ArgumentFor reads their values as
        // statements.
        yield return new AttributeInfo("if", AttributeKind.Expression, "Draws the tag only while the condition is true: @if($note). Same as <if $note> around it.");
        yield return new AttributeInfo("each", AttributeKind.Expression,
            "Draws the tag once for each item: @each($tasks, as: task, at: i). " +
            "Same as <for each=\"task\" in=\"$tasks\"> around it.");
        yield return new AttributeInfo("show", AttributeKind.Expression,
            "Shows the tag while the value is true and hides it (keeping it in the page) while false: @show($open).");
        yield return new AttributeInfo("live-offline", AttributeKind.Bool, "Shows the element only while the browser is offline.");
        yield return new AttributeInfo("live-error", AttributeKind.Bool, "Shows the element only after an action fails.");
        yield return new AttributeInfo("live-cloak", AttributeKind.Bool, "Hides the element until the page's live code has started, so nothing half-drawn shows.");
        // Although it is a VariableReference entry, ArgumentFor special-cases live-dirty to
        // OptionalText.
        yield return new AttributeInfo("live-dirty", AttributeKind.VariableReference,
            "Shows the element while a binding has edits not yet sent. " +
            "Name a field to watch only that one: `@live-dirty($title)`.");
        yield return new AttributeInfo("live-ignore", AttributeKind.Bool,
            "Leaves everything inside the element alone during updates, for a widget the browser or a script manages.");
        yield return new AttributeInfo("live-replace", AttributeKind.Bool, "Replaces the element whole on each update instead of patching it.");
        yield return new AttributeInfo("live-key", AttributeKind.Template,
            "Gives each repeated element a key that stays the same between updates, so a moved row keeps its focus and state: " +
            "`live-key=\"{$task.id}\"`.");
        // Retired as well, so it is hidden from All, and hovering it can use the replacement text
        // in Retired.
        yield return new AttributeInfo("live-confirm", AttributeKind.Template, "Show a confirmation message before posting an action.");
        yield return new AttributeInfo("live-stream", AttributeKind.Template, "Receives what an action streams to this name, as it arrives.");
        yield return new AttributeInfo("live-portal", AttributeKind.Selector,
            "Draws this `<template>`'s content somewhere else in the page, at the CSS selector given: `live-portal=\"#modals\"`.");
        yield return new AttributeInfo("live-client", AttributeKind.Text,
            "Runs a client action registered with `KScriptLive` when the element is clicked, without a trip to the server.");
        // The trailing hyphen marks a prefix entry. Get maps every live-use- name here, and
        // ArgumentFor gives it OptionalText.
        yield return new AttributeInfo("live-use-", AttributeKind.Text,
            "Attaches a client directive registered with `KScriptLive`, by its name: `@live-use-autosize()`.");
        yield return new AttributeInfo("live-navigate", AttributeKind.Bool,
            "Follows the link without a full page load, swapping in the new page.");
        yield return new AttributeInfo("live-navigate-once", AttributeKind.Bool,
            "Runs this `<script>` only once, even when in-page navigation comes back to the page.");
        yield return new AttributeInfo("sort-item", AttributeKind.Template,
            "Marks a child of an `@on-sort` element as one that can be dragged to a new place, with the value it is known by: " +
            "`sort-item=\"{$task.id}\"`.");
        // Like bind-on, sort-axis keeps its allowed values in Type, separated by |.
        yield return new AttributeInfo("sort-axis", AttributeKind.Enum,
            "Says which way the `@sort-item` children run: vertical (the default) or horizontal.")
        {
            Type = "vertical|horizontal",
        };
        // drag is an Expression entry, but ArgumentFor special-cases it to OptionalExpression, and
        // focus below is handled the same way.
        yield return new AttributeInfo("drag", AttributeKind.Expression,
            "Move this element with the pointer, and run its on-dragend handler where it lands: @drag(front). " +
            "With copy, drag a ghost onto an on-drop target.");
        // Both drop attributes are Text entries, so their quoted names are read as plain text.
        yield return new AttributeInfo("drop-files", AttributeKind.Text,
            "Send files dropped on this element through the named live-upload input inside it: @drop-files('upload').");
        yield return new AttributeInfo("drop-class", AttributeKind.Text,
            "Add classes while something this element accepts is dragged over it: @drop-class('file-over').");
        yield return new AttributeInfo("every", AttributeKind.Template, "How often `@on-tick` runs: `every=\"1s\"`.");
        yield return new AttributeInfo("event-name", AttributeKind.Text,
            "Runs `@on-event` only for events with this name: `event-name=\"notes-changed\"`.");
        yield return new AttributeInfo("class-if", AttributeKind.Expression,
            "Switch classes on by conditions: @class(done: $todo.done) or @class({ $todo.done: ['done', 'struck'] }).");
        // The bare form @focus() is allowed because ArgumentFor treats this entry's argument as
        // optional.
        yield return new AttributeInfo("focus", AttributeKind.Expression,
            "Give this element focus when it appears, or when its condition turns true: @focus() or @focus($editing).");
        yield return new AttributeInfo("autogrow", AttributeKind.Bool, "Makes a `<textarea>` grow taller as its text grows.");
        yield return new AttributeInfo("pending", AttributeKind.Expression,
            "Add classes while an action runs: @pending('saving'), or @pending('crumple', for: 'delete') for one method's actions.");
        // This name is retired and hidden from All, yet ArgumentFor's name check still gives it
        // OptionalText before its kind is looked at.
        yield return new AttributeInfo("prevent-default", AttributeKind.Text, "Cancel the default browser action for the named events.");
    }
}

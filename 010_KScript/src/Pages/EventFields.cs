using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Metadata;

namespace KScript.Pages;

/// <summary>
/// The fields a handler's $event map carries, by what the handler is for.
/// One list per shape, so hovering $event.value on an input's handler and
/// on a button's gives different answers, and the completions offer what
/// the handler actually gets.
/// </summary>
public static class EventFields
{
    /// <summary>The compound value $event is.</summary>
    public const string TypeName = "event";

    /// <summary>
    /// The field in which an on-event or on-action handler's $event carries
    /// what was sent.
    /// </summary>
    public const string Data = "data";

    /// <summary>The handlers that add fields of their own.</summary>
    public static IEnumerable<string> HandlersWithExtraFields => Extra.Keys;

    /// <summary>The fields a handler sees, its own then the common ones.</summary>
    public static IReadOnlyList<Field> ForPage(string? attribute)
    {
        // A null attribute, or one without extra fields, gets the shared Common list itself. The
        // lookup ignores case, so On-Sort finds the on-sort fields.
        if (attribute is null || !Extra.TryGetValue(attribute, out var mine))
            return Common;
        // Names are compared ordinally, and a handler's own field hides a common field of the same
        // name. With the lists as they stand no name is shared, so every common field follows.
        var names = mine.Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
        // The handler's own fields come first, so completions offer them before the common ones.
        // Each call builds a new list: on-sort gives 4 + 21 = 25 fields, and on-drop gives 1 + 21
        // = 22.
        return mine.Concat(Common.Where(f => !names.Contains(f.Name))).ToList();
    }

    /// <summary>
    /// The fields a window event handler's $event map carries: a value for
    /// <c>on_enter</c> and <c>on_change</c>, nothing for the rest.
    /// </summary>
    public static IReadOnlyList<Field> ForWindow(string? attribute)
        => attribute is "on_enter" or "on_change"
            ? [new Field("value", KType.Any,
                attribute == "on_enter"
                    ? "The text in the box when Enter was pressed."
                    : "The control's new value.")]
            : Array.Empty<Field>();

    /// <summary>
    /// What a handler runs for, for the hover on its attribute.
    /// </summary>
    public static string Describe(string? attribute)
        => attribute switch
        {
            null => "The browser event this `<on>` block runs for.",
            "on-event" => "The event another live block sent with `@emit_event`. Read what it sent from `$event.data`.",
            "on-action" => "The named action this handler runs for. Read what the caller sent from `$event.data`.",
            "on-sort" => "The reorder this handler runs for: which item moved, from where to where.",
            _ => attribute.StartsWith("on_", StringComparison.Ordinal)
                ? $"The window event this `{attribute}` handler runs for."
                : $"The browser event this `{attribute}` handler runs for.",
        };

    /// <summary>The fields a DOM event's $event map always carries.</summary>
    public static IReadOnlyList<Field> Common { get; } =
    [
        new("type", KType.String, "The event's name: click, input, submit, component, action, sort..."),
        new("value", KType.String, "The value of the element the event came from (an input, select or textarea), or null."),
        new("checked", KType.Bool, "For a checkbox: whether it is ticked. Null for other elements."),
        new("target_id", KType.String, "The id of the element the event came from, or null."),
        new("key", KType.String, "For a key event: the key pressed, such as Enter, Escape or a. Null otherwise."),
        new("code", KType.String, "For a key event: the physical key, such as KeyA or Digit1. Null otherwise."),
        new("alt", KType.Bool, "True if Alt (Option) was held."),
        new("ctrl", KType.Bool, "True if Ctrl was held."),
        new("meta", KType.Bool, "True if Cmd (Windows key) was held."),
        new("shift", KType.Bool, "True if Shift was held."),
        new("repeat", KType.Bool, "True if a key event is a repeat from a key held down."),
        new("client_x", KType.Number, "The pointer's x in the window, in pixels, or null."),
        new("client_y", KType.Number, "The pointer's y in the window, in pixels, or null."),
        new("page_x", KType.Number, "The pointer's x in the page, counting scroll, or null."),
        new("page_y", KType.Number, "The pointer's y in the page, counting scroll, or null."),
        new("x", KType.Number, "The pointer's x inside the handler's element, counting its scroll, or null."),
        new("y", KType.Number, "The pointer's y inside the handler's element, counting its scroll, or null."),
        new("button", KType.Number, "For a pointer event: the button (0 main, 1 middle, 2 secondary), or null."),
        new("pointer_id", KType.Number, "For a pointer event: the pointer's id, or null."),
        new("pointer_type", KType.String, "For a pointer event: mouse, pen or touch, or null."),
        new("files", KType.Map, "Files uploaded with the event, by the name of their live-upload input."),
    ];

    /// <summary>The handler-specific shapes beside <see cref="Common"/>.</summary>
    static readonly Dictionary<string, Field[]> Extra = new(StringComparer.OrdinalIgnoreCase)
    {
        ["on-event"] =
        [
            new("name", KType.String, "The event's name, as given to @emit_event."),
            new("data", KType.Any, "What @emit_event sent with the event (its data: argument), or null."),
            new("source", KType.String, "The id of the live block that emitted the event."),
        ],
        ["on-action"] =
        [
            new("name", KType.String, "The action's name."),
            new("data", KType.Any, "What the caller sent with the action, or null."),
        ],
        ["on-sort"] =
        [
            new("item", KType.String, "The sort-item value of the item that moved."),
            new("from", KType.Number, "Where the item was, counting from 0."),
            new("index", KType.Number, "Where the item is now, counting from 0."),
            new("order", KType.String + "[]", "Every item's sort-item value, in the new order."),
        ],
        ["on-drop"] =
        [
            new("drag_value", KType.String, "The value of the @drag element dropped here, or null."),
        ],
        ["on-dragend"] =
        [
            new("vx", KType.Number, "How fast the pointer moved across at the end, in pixels per frame."),
            new("vy", KType.Number, "How fast the pointer moved down at the end, in pixels per frame."),
            new("moved", KType.Bool, "True if the element was dragged, false for a press without moving."),
            new("z", KType.Number, "With @drag(front): the z-index the element was given, or null."),
        ],
    };

    /// <summary>One field of the $event map.</summary>
    public sealed record Field(string Name, string Type, string Description);
}

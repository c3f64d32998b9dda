/*
 * Describes the elements, attributes and command of the KScript.UI package, and wires each element
 * to a handler in UIElements. Attribute descriptors are built once as static fields and reused
 * across many elements; With appends the shared Box set after an element's own attributes, and
 * Shorthands adds the handler shortcut attributes to the clickable elements. Register first adds a
 * window render surface to ComponentElements, then registers the Window element, the three
 * layouts, the widgets, Spacer and Timer, and finally the close_window command and its example.
 * The surface resolves component instances through the current UISession.
 */
using KScript.Metadata;
using System;
using System.Linq;
using KScript.Runtime;
using KScript.Syntax.Markup;

namespace KScript.UI;

/// <summary>
/// The UI package (<c>KScript.UI</c>): windows with buttons and text. <c>&lt;KScript.Window&gt;</c>
/// is an element, its <c>on_click</c> attribute handles the presses, <c>{…}</c> is the script's,
/// and <c>$name</c> reads the window's state.
/// </summary>
public sealed class UIPackage : KScriptPackage
{
    public override string Name => "KScript.UI";
    public override string Description => "Desktop windows with buttons, text, inputs and timers, on macOS, Windows and Linux.";

    /// <summary>Hands a freshly opened window to the host, which does the window-system work.</summary>
    public static Action<UISession>? Host { get; set; }

    /// <summary>
    /// The seven sizing and styling attributes shared by most visual elements through With. Window,
    /// Spacer and Timer don't take them: Window lists its own width, height, padding and
    /// background, and the other two list only their own attributes.
    /// </summary>
    static readonly AttributeInfo[] Box =
    [
        new("width", AttributeKind.Value, "Width in pixels."),
        new("height", AttributeKind.Value, "Height in pixels."),
        new("padding", AttributeKind.Value, "Space inside the edge, in pixels."),
        new("margin", AttributeKind.Value, "Space outside the edge, in pixels."),
        new("background", AttributeKind.String, "A colour: a name such as teal, or #1e293b."),
        new("radius", AttributeKind.Value, "How rounded the corners are, in pixels."),
        new("tooltip", AttributeKind.String, "Text shown when the pointer rests on it."),
    ];
    /// <summary>
    /// Reused by Column, Row and Grid; Align goes only to Column and Row, so Grid has no align
    /// attribute.
    /// </summary>
    static readonly AttributeInfo Gap = new("gap", AttributeKind.Value, "Space between items, in pixels.");
    static readonly AttributeInfo Align = new("align", AttributeKind.Choice, "How items line up across the container: start, center, end or stretch.") { Type = "start|center|end|stretch" };

    /// <summary>
    /// Shared by Button and the bound inputs (TextBox, CheckBox, Select, Slider), but not by Box.
    /// </summary>
    static readonly AttributeInfo Disabled = new("disabled", AttributeKind.Value, "true greys it out so it can't be used.");

    /// <summary>
    /// Puts the element's own attributes first and the shared ones after. For Column, own is [Gap,
    /// Align, scroll], so the result is those three followed by the seven Box entries, ten in all.
    /// </summary>
    static AttributeInfo[] With(AttributeInfo[] common, params AttributeInfo[] own) =>
        own.Concat(common).ToArray();

    /// <summary>The handler shorthands, for the elements that have handlers.</summary>
    static AttributeInfo[] Shorthands(string handler) =>
        HandlerShorthands.WindowNames.Select(name => new AttributeInfo(name, AttributeKind.Value,
            HandlerShorthands.Get(name) is { } action ? $"{action.Description} Runs on {handler}, like {handler}: \"{name}: …\"."
            : "Goes with " + string.Join(" or ", HandlerShorthands.Actions.Where(a => a.Companion == name).Select(a => a.Name + ":")) + ".")).ToArray();

    /// <summary>
    /// Marked required and of Literal kind, so it names a variable rather than taking a value.
    /// TextBox, CheckBox, Select and Slider each list it first among their own attributes.
    /// </summary>
    static readonly AttributeInfo Bind = new("bind", AttributeKind.Literal, "The variable it shows and changes. Declare it with <let> directly inside <KScript.Window>.", required: true);
    /// <summary>
    /// Only TextBox spreads these in, right after Bind. CheckBox, Select and Slider get Bind
    /// without them.
    /// </summary>
    static readonly AttributeInfo[] BindOptions =
    [
        new("on", AttributeKind.Choice, "When the typed value is stored: input (as you type, the default), change or blur (when focus leaves or Enter is pressed).") { Type = "input|change|blur" },
        new("trim", AttributeKind.Bool, "true trims spaces from both ends before the value is stored."),
        new("as", AttributeKind.Choice, "Reads the typed value as this type before it is stored, and refuses one that isn't: as: int.") { Type = "'string'|'int'|'number'|'bool'" },
    ];
    /// <summary>
    /// One shared descriptor, so the four bound inputs document on_change identically.
    /// </summary>
    static readonly AttributeInfo OnChange = new("on_change", AttributeKind.Handler, "Runs after the person changes the value ($event.value), e.g. on_change=\"saved = false\".");

    /// <summary>
    /// Every element handler here is a delegate that runs later, once for each use of the element.
    /// Nothing runs at registration time except building the descriptors and adding the surface.
    /// </summary>
    protected override void Register(PackageBuilder p)
    {
        // Surface registration comes before any element registration, so ComponentElements knows
        // about the window surface before the Window element is registered.
        ComponentElements.AddSurface(new WindowSurface());

        // Window gets its own attribute list rather than With(Box, …), and its handler is the
        // UIElements.Window method group instead of a Node lambda.
        p.Element(new ElementInfo("Window", "Opens a desktop window. Its direct <let>, <fn> and <import> children run once and hold its state; the rest is the layout, drawn again after every on_* handler. The script continues when the window is closed.", ContentKind.Blocks,
                [
            new("title", AttributeKind.String, "The title bar text."),
            new("width", AttributeKind.Value, "Starting width in pixels (default 800)."),
            new("height", AttributeKind.Value, "Starting height in pixels (default 600)."),
            new("theme", AttributeKind.Choice, "dark, light or system (the default).") { Type = "dark|light|system" },
            new("background", AttributeKind.String, "The window's colour."),
            new("padding", AttributeKind.Value, "Space around the layout, in pixels (default 16)."),
            new("gap", AttributeKind.Value, "Space between the window's top-level items (default 12)."),
            new("resizable", AttributeKind.Bool, "false fixes the size."),
        ])
        { Context = ElementContext.Blocks,
            Example = """
                <KScript.Window title="Counter" width="300" height="200">
                  <let name="count" value="0" />
                  <Text size="32">{$count}</Text>
                  <Button on_click="$count += 1">Add one</Button>
                </KScript.Window>
                """ },
            UIElements.Window);

        // Column and Row differ only in their third attribute: scroll for Column, wrap for Row.
        Layout(p, "Column", "Stacks its items top to bottom.", [Gap, Align,
            new AttributeInfo("scroll", AttributeKind.Bool, "true adds a scroll bar when the items don't fit.")]);
        Layout(p, "Row", "Puts its items side by side.", [Gap, Align,
            new AttributeInfo("wrap", AttributeKind.Bool, "true moves items to a new line when they don't fit.")]);
        // Grid's columns attribute is required. Layout builds the example from the name, inserting
        // columns="2" only when the name is "Grid".
        Layout(p, "Grid", "Lays its items out in equal columns, filling each row in turn: a board, a keypad, a gallery.", [Gap,
            new AttributeInfo("columns", AttributeKind.Value, "How many columns.", required: true)]);

        // Text, Button and CheckBox are the only elements passed withContent: true, which matches
        // their ContentKind.Text. The other Node calls omit it.
        p.Element(new ElementInfo("Text", "Shows text. `{ }` inserts values.", ContentKind.Text,
                With(Box,
            new AttributeInfo("size", AttributeKind.Value, "Font size in points (default 14)."),
            new AttributeInfo("weight", AttributeKind.Choice, "normal, bold or light.") { Type = "normal|bold|light" },
            new AttributeInfo("color", AttributeKind.String, "Text colour: a name or #hex."),
            new AttributeInfo("wrap", AttributeKind.Bool, "true wraps long text onto more lines."),
            new AttributeInfo("text_align", AttributeKind.Choice, "left, center or right.") { Type = "left|center|right" }
        ))
        { Context = ElementContext.Blocks, Example = """<Text size="24" weight="bold">Hello, {$name}!</Text>""" },
            run => UIElements.Node(run, "Text", withContent: true));

        // Final order of the attributes: on_click, variant, disabled, then one entry for each name
        // in HandlerShorthands.WindowNames, then the Box set. A shorthand whose name has an action
        // says it runs on on_click. A name without one lists the actions that take it as their
        // companion, e.g. "Goes with x: or y:".
        p.Element(new ElementInfo("Button", "A button. Its text is the label; on_click runs when it is pressed, or name the action straight on it: toggle=\"$open\".", ContentKind.Text,
                With(Box,
            new AttributeInfo[] {
            new AttributeInfo("on_click", AttributeKind.Handler, "Runs when the button is pressed, e.g. on_click=\"$count += 1\"."),
            new("variant", AttributeKind.Choice, "primary makes it stand out.") { Type = "normal|primary" },
            Disabled,
            }
            .Concat(Shorthands("on_click"))
            .ToArray()))
        { Context = ElementContext.Blocks, Example = """<Button variant="primary" on_click="$count += 1">Add one</Button>""" },
            run => UIElements.Node(run, "Button", withContent: true));

        // Attribute order is Bind, on, trim, as, placeholder, on_enter, on_change, multiline,
        // disabled, then the Box set. ContentKind.Empty means it takes no child content.
        p.Element(new ElementInfo("TextBox", "A box to type in, tied to a variable. on:, trim: and as: say when and how the typed value is stored, as with @bind on a page.", ContentKind.Empty,
                With(Box,
            [Bind, .. BindOptions,
            new AttributeInfo("placeholder", AttributeKind.String, "Grey text shown while it is empty."),
            new AttributeInfo("on_enter", AttributeKind.Handler, "Runs when Enter is pressed."),
            OnChange,
            new AttributeInfo("multiline", AttributeKind.Bool, "true allows several lines."),
            Disabled]))
        { Context = ElementContext.Blocks, Example = """<TextBox bind="name" trim="true" placeholder="Your name" on_enter="$greeting = 'Hi ' + $name" />""" },
            run => UIElements.Node(run, "TextBox"));

        // Takes no BindOptions, so it has no on, trim or as attributes. Its label comes from the
        // text content.
        p.Element(new ElementInfo("CheckBox", "A tick box tied to a true/false variable. Its text is the label.", ContentKind.Text,
                With(Box,
            [Bind, OnChange, Disabled]))
        { Context = ElementContext.Blocks, Example = """<CheckBox bind="wrap">Wrap around the edges</CheckBox>""" },
            run => UIElements.Node(run, "CheckBox", withContent: true));

        // options is required alongside bind. The description allows three shapes for it, and the
        // example uses the label-to-value map form.
        p.Element(new ElementInfo("Select", "A drop-down list tied to a variable.", ContentKind.Empty,
                With(Box,
            [Bind, new AttributeInfo("options", AttributeKind.Value, "The choices: a list of values, a list of { label, value } maps, or a map from label to value.", required: true),
            OnChange, Disabled]))
        { Context = ElementContext.Blocks, Example = """<Select bind="speed" options="{ Slow: 400, Normal: 150, Fast: 40 }" />""" },
            run => UIElements.Node(run, "Select"));

        // min, max and step are optional. Only min and max state defaults in their descriptions (0
        // and 100); step has none.
        p.Element(new ElementInfo("Slider", "A slider tied to a number variable.", ContentKind.Empty,
                With(Box,
            [Bind, new AttributeInfo("min", AttributeKind.Value, "The smallest value (default 0)."), new AttributeInfo("max", AttributeKind.Value, "The largest value (default 100)."),
             new AttributeInfo("step", AttributeKind.Value, "Snap to multiples of this."),
            OnChange, Disabled]))
        { Context = ElementContext.Blocks, Example = """<Slider bind="volume" min="0" max="10" step="1" />""" },
            run => UIElements.Node(run, "Slider"));

        // Unlike Button, this element has no disabled or variant attribute, but it does have
        // border and the same on_click shortcuts. Its ContentKind.Blocks lets it hold other
        // elements.
        p.Element(new ElementInfo("Box", "A rectangle: a coloured cell, a card or a panel. It can hold other items, and on_click (or a shorthand such as toggle=\"$on\") makes it clickable.", ContentKind.Blocks,
                With(Box,
            [new AttributeInfo("on_click", AttributeKind.Handler, "Runs when it is clicked."),
            new AttributeInfo("border", AttributeKind.String, "A border colour."),
            .. Shorthands("on_click")]))
        { Context = ElementContext.Blocks,
            Example = """<Box width="20" height="20" background="{ $on ? 'lime' : '#222' }" on_click="$on = not $on" />""" },
            run => UIElements.Node(run, "Box"));

        // Takes only size, with none of the Box styling. Its example is written as a plain escaped
        // string, not a raw literal.
        p.Element(new ElementInfo("Spacer", "Empty space.", ContentKind.Empty,
                [new AttributeInfo("size", AttributeKind.Value, "How much space, in pixels (default 12).")])
        { Example = "<Column>\n  <Text>Above</Text>\n  <Spacer size=\"24\" />\n  <Text>Below</Text>\n</Column>", Context = ElementContext.Blocks },
            run => UIElements.Node(run, "Spacer"));

        // every and on_tick are both required. Giving every the type "duration" documents its
        // accepted forms, 500ms and 1s, with a plain number read as seconds.
        p.Element(new ElementInfo("Timer", "Runs on_tick again and again while it is in the layout (and `when` is true). The next tick is counted from when the last one finished.", ContentKind.Empty,
                [new AttributeInfo("every", AttributeKind.Value, "How long between ticks: 500ms, 1s. A plain number is seconds.", required: true) { Type = "duration" },
            new AttributeInfo("when", AttributeKind.Value, "Only tick while this is true, e.g. when=\"$playing\"."),
            new AttributeInfo("on_tick", AttributeKind.Handler, "Runs on every tick.", required: true)])
        { Context = ElementContext.Blocks, Example = """<Timer every="100ms" when="$playing" on_tick="$frame += 1" />""" },
            run => UIElements.Node(run, "Timer"));

        // Declares no parameters ("") and returns "null". The lambda ignores its argument, asks
        // UIElements to close the window and returns null.
        p.Command("close_window", "", "Closes the window, so the script carries on after </KScript.Window>.", "null",
            c => { UIElements.RequestClose(); return null; });

        // Pairs the command's "@close_window" name with a markup example whose Cancel button calls
        // it.
        p.Examples(("@close_window", """
            <KScript.Window title="Are you sure?" width="300" height="140">
              <Text>Delete the draft?</Text>
              <Button on_click="@close_window()">Cancel</Button>
            </KScript.Window>
            """));
    }

    /// <summary>Column, Row and Grid are the same element shape; only the name and its own attributes
    /// differ, so they share one registration.</summary>
    static void Layout(PackageBuilder p, string name, string description, params AttributeInfo[] own) =>
        p.Element(new ElementInfo(name, description, ContentKind.Blocks, With(Box, own))
        {
            Context = ElementContext.Blocks,
            Example = $"<{name}{(name == "Grid" ? " columns=\"2\"" : "")} gap=\"8\">\n  <Text>One</Text>\n  <Text>Two</Text>\n</{name}>",
        }, run => UIElements.Node(run, name));

    /// <summary>The UI's <c>&lt;KScript.Window&gt;</c> as a render surface.</summary>
    sealed class WindowSurface : RenderSurface
    {
        /// <summary>
        /// This name identifies the surface to ComponentElements alongside any others that are
        /// added.
        /// </summary>
        public override string Name => "window";
        /// <summary>
        /// True only while UISession.CurrentParent is set; when it is null this surface reports
        /// itself inactive.
        /// </summary>
        public override bool Active => UISession.CurrentParent != null;
        /// <summary>
        /// Passes the element, the caller's id and the make factory to the current session's
        /// Component method, which returns the Record. This is why the surface is only used while
        /// Active is true.
        /// </summary>
        public override Record Instance(ElementRun run, object id, Func<Record, Record> make) =>
            UISession.Current.Component(run.Element, id, make);
    }
}

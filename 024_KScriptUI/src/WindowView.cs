/*
 * Builds an Avalonia window from a UISession's node tree and keeps it in step with that tree. Each
 * Redrawn event runs Update on the UI thread, which walks the tree by position and reuses a widget
 * when the node in that slot has the same Type; otherwise it creates a new widget. Every widget
 * holds its current node in Tag, so event handlers can look up the node and report to the session
 * through SetBound or Fire. While an update writes properties, the patching flag is raised so that
 * change events caused by the update itself are not sent back as user input. Timer nodes get no
 * widget: after each update, SyncTimers matches them by position to one-shot DispatcherTimers that
 * fire on_tick.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using KScript.Runtime;
using KScript.Syntax;
using System.Collections;

namespace KScript.UI;

// An assembled interface, realised. One live widget per node, patched as the source changes rather
// than rebuilt.

public sealed class WindowView
{
    /// <summary>
    /// Created once in the constructor; Update only changes its title, background and content.
    /// </summary>
    public Window Window { get; }

    // Brushes are parsed once and shared - a list of fifty cards is still one colour object.
    private static readonly Dictionary<string, IBrush> brushes = new(StringComparer.OrdinalIgnoreCase);
    private readonly UISession session;
    private readonly TextBlock errorBar;
    private readonly StackPanel content;
    /// <summary>
    /// Paired by index with the live Timer nodes found by SyncTimers. The node half is replaced on
    /// every sync, so a tick reports the latest node at that position.
    /// </summary>
    private readonly List<(DispatcherTimer timer, UINode node)> timers = new();
    /// <summary>
    /// True only during the synchronous body of Update. Widget handlers check it so that values
    /// written by Apply (Text, IsChecked, SelectedIndex, Value) don't loop back into the session as
    /// user edits.
    /// </summary>
    private bool patching;

    public WindowView(UISession session)
    {
        this.session = session;
        // Docked above the scrolling content and hidden until the session reports an error.
        errorBar = new TextBlock
        {
            IsVisible = false,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.Parse("#b91c1c")),
            Padding = new Thickness(12, 8),
            TextWrapping = TextWrapping.Wrap,
        };
        content = new StackPanel();
        var surface = new DockPanel();
        DockPanel.SetDock(errorBar, Dock.Top);
        surface.Children.Add(errorBar);
        // Added last, so the DockPanel gives it all the space the error bar leaves.
        surface.Children.Add(new ScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        });

        var tree = session.Tree;
        // Size and resizability are read only here, so later Updates don't change them. The window
        // is resizable when the prop is absent; when it is present, its flag decides.
        Window = new Window
        {
            Title = tree.String("title") ?? "KScript",
            Width = tree.Number("width") ?? 800,
            Height = tree.Number("height") ?? 600,
            CanResize = !tree.Props.ContainsKey("resizable") || tree.Flag("resizable"),
            Content = surface,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        // The theme is set on the application, not the window. Any value other than dark or light,
        // including a missing one, falls back to Default.
        var theme = tree.String("theme");
        if (Application.Current is not null)
            Application.Current.RequestedThemeVariant = theme switch
            {
                "dark"  => Avalonia.Styling.ThemeVariant.Dark,
                "light" => Avalonia.Styling.ThemeVariant.Light,
                _       => Avalonia.Styling.ThemeVariant.Default,
            };

        // Redrawn may be raised off the UI thread. Avalonia controls may only be touched on the UI
        // thread, so the handler either updates directly or posts the update there.
        session.Redrawn += () =>
        {
            if (Dispatcher.UIThread.CheckAccess()) Update();
            else Dispatcher.UIThread.Post(Update);
        };
        // The first Update builds the whole widget tree and starts any timers, so the window has
        // content as soon as it is constructed.
        Update();
    }

    // Which widget is showing this node?
    public Control? ControlFor(UINode node) => Find(Window, node);

    /// <summary>
    /// Depth-first search of the logical tree that matches Tag by reference and returns the first
    /// hit, or null. Because Patch overwrites Tag, a node object from an earlier tree is no longer
    /// found.
    /// </summary>
    private static Control? Find(Control c, UINode node)
    {
        if (ReferenceEquals(c.Tag, node)) return c;
        foreach (var child in c.GetLogicalChildren().OfType<Control>())
            if (Find(child, node) is { } hit) return hit;
        return null;
    }

    public void Update()
    {
        // The finally block resets the flag even if Brush throws on a bad colour partway through.
        patching = true;
        try
        {
            var tree = session.Tree;
            Window.Title = tree.String("title") ?? "KScript";
            if (tree.Has("background")) Window.Background = Brush(tree.String("background"));
            var pad = tree.Number("padding") ?? 16;
            content.Margin = new Thickness(pad);
            content.Spacing = tree.Number("gap") ?? 12;
            // Timer nodes are dropped before patching, so they take no slot. Index i of this list
            // lines up with content.Children[i].
            PatchChildren(content.Children, tree.Children.Where(n => n.Type != "Timer").ToList());
            // Top-level widgets are left-aligned rather than stretched across the window.
            foreach (var c in content.Children)
                c.HorizontalAlignment = HorizontalAlignment.Left;
            // A null error empties and hides the bar.
            errorBar.Text = session.Error;
            errorBar.IsVisible = session.Error is not null;
        }
        finally { patching = false; }
        // Runs after patching is cleared, so a tick fired from here is not suppressed.
        SyncTimers();
    }

    /// <summary>
    /// A positional diff. With 3 widgets and 2 nodes, slots 0 and 1 are patched and the last widget
    /// is removed. With 2 widgets and 4 nodes, two widgets are patched and two new ones are
    /// appended. Inserting a node at the front shifts every later node onto its neighbour's widget.
    /// </summary>
    private void PatchChildren(Controls children, IList<UINode> nodes)
    {
        for (var i = 0; i < nodes.Count; i++)
        {
            var existing = i < children.Count ? children[i] : null;
            var updated = Patch(existing, nodes[i]);
            // A different reference means Patch created a replacement because the type changed.
            if (existing is null) children.Add(updated);
            else if (!ReferenceEquals(existing, updated)) children[i] = updated;
        }
        while (children.Count > nodes.Count) children.RemoveAt(children.Count - 1);
    }

    private Control Patch(Control? existing, UINode node)
    {
        // A widget is reused only if its Tag is a node of the same Type. Otherwise it is replaced
        // by a fresh widget with freshly wired handlers.
        var control = existing is not null && existing.Tag is UINode old && old.Type == node.Type
            ? existing
            : Create(node);
        // Tag is updated before Apply, so every handler resolves the newest node rather than the
        // one it was created for.
        control.Tag = node;
        Apply(control, node);
        return control;
    }

    /// <summary>
    /// Creates an empty widget and wires its handlers once; Apply fills in the content. Handlers
    /// look up the node through NodeOf when the event fires, so a reused widget acts for its
    /// current node. Column, Row and Grid share a Border whose inner panel comes from PatchPanel.
    /// Unknown types become a bare Control that Apply sizes as a square.
    /// </summary>
    private Control Create(UINode node) => node.Type switch
    {
        "Column" or "Row" or "Grid" => new Border(),
        "Text"     => new TextBlock(),
        "Button"   => ((Func<Button>)(() =>
        {
            var b = new Button();
            b.Click += (s, e) => Fire((Control)s!, "on_click");
            return b;
        }))(),
        "TextBox"  => ((Func<TextBox>)(() =>
        {
            var t = new TextBox();
            // With BindOn "input", every text change is pushed to the session. Any other value,
            // including null, waits for LostFocus or Enter.
            t.TextChanged += (s, e) =>
            {
                if (!patching && NodeOf(t).BindOn == "input")
                    session.SetBound(NodeOf(t), t.Text ?? string.Empty);
            };
            t.LostFocus += (s, e) =>
            {
                if (!patching && NodeOf(t).BindOn != "input")
                    session.SetBound(NodeOf(t), t.Text ?? string.Empty);
            };
            t.KeyDown += (s, e) =>
            {
                // Enter in a single-line box first commits the text (unless input binding already
                // did), then fires on_enter with the text as "value".
                if (e.Key == Avalonia.Input.Key.Enter && !NodeOf(t).Flag("multiline"))
                {
                    if (NodeOf(t).BindOn != "input") session.SetBound(NodeOf(t), t.Text ?? string.Empty);
                    Fire(t, "on_enter", new() { ["value"] = t.Text ?? string.Empty });
                }
            };
            return t;
        }))(),
        "CheckBox" => ((Func<CheckBox>)(() =>
        {
            var c = new CheckBox();
            c.IsCheckedChanged += (s, e) =>
            {
                // An indeterminate (null) check state is reported as false.
                if (!patching) session.SetBound(NodeOf(c), c.IsChecked ?? false);
            };
            return c;
        }))(),
        "Select"   => ((Func<ComboBox>)(() =>
        {
            var c = new ComboBox { MinWidth = 120 };
            c.SelectionChanged += (s, e) =>
            {
                // An index of -1 means nothing is selected, for example when Apply found no
                // matching option. The index is mapped back to a value through options rebuilt
                // from the current node, and an index past the end is ignored.
                if (patching || c.SelectedIndex < 0) return;
                var options = Options(NodeOf(c));
                if (c.SelectedIndex < options.Count) session.SetBound(NodeOf(c), options[c.SelectedIndex].value);
            };
            return c;
        }))(),
        "Slider"   => ((Func<Slider>)(() =>
        {
            var s = new Slider { MinWidth = 120 };
            s.PropertyChanged += (_, e) =>
            {
                // PropertyChanged fires for every property, so only changes to Value are reported.
                if (!patching && e.Property == Slider.ValueProperty)
                    session.SetBound(NodeOf(s), s.Value);
            };
            return s;
        }))(),
        "Box"      => ((Func<Border>)(() =>
        {
            var b = new Border();
            b.PointerPressed += (s, e) =>
            {
                // Only a Box with an on_click handler reacts, and only to the left button. Marking
                // the press handled stops it bubbling to enclosing Boxes, so each press fires a
                // single click.
                if (NodeOf(b).Handlers.ContainsKey("on_click")
                    && e.GetCurrentPoint(b).Properties.IsLeftButtonPressed)
                {
                    e.Handled = true;
                    Fire(b, "on_click");
                }
            };
            return b;
        }))(),
        _          => new Control(),
    };

    /// <summary>
    /// Relies on Tag being a UINode, which Patch guarantees for every widget it returns.
    /// </summary>
    private static UINode NodeOf(Control c) => (UINode)c.Tag!;

    // An event from a widget, reported through the one path everything reports through.
    private void Fire(Control c, string handler, Dictionary<string, object?>? evt = null)
    {
        // Events raised while widgets are being patched are dropped.
        if (patching) return;
        session.Fire(NodeOf(c), handler, evt);
    }

    /// <summary>
    /// Sets the shared layout props, then the props for each widget type. When a prop is absent,
    /// ClearValue restores the default, so a removed prop doesn't linger on a reused widget.
    /// </summary>
    private void Apply(Control control, UINode n)
    {
        if (n.Has("width")) control.Width = n.Number("width")!.Value;
        else control.ClearValue(Layoutable.WidthProperty);
        if (n.Has("height")) control.Height = n.Number("height")!.Value;
        else control.ClearValue(Layoutable.HeightProperty);
        if (n.Has("margin")) control.Margin = new Thickness(n.Number("margin")!.Value);
        else control.ClearValue(Layoutable.MarginProperty);
        // A null tooltip removes any earlier one.
        ToolTip.SetTip(control, n.String("tooltip"));

        switch (control)
        {
            // Container Borders and Box Borders are the same type, so this guard must come before
            // the plain Border case.
            case Border border when n.Type is "Column" or "Row" or "Grid":
                ApplyBox(border, n);
                // The panel sits either directly in the Border or inside a ScrollViewer left from
                // an earlier scroll setting. PatchPanel may return a different panel when the kind
                // changes.
                var child = (border.Child as Panel)
                          ?? (border.Child as ScrollViewer)?.Content as Panel;
                var panel = PatchPanel(child, n);
                if (n.Flag("scroll"))
                {
                    var scroll = border.Child as ScrollViewer ?? new ScrollViewer();
                    // A control can have only one parent. A panel shown without scroll must leave
                    // the Border before it becomes the ScrollViewer's content.
                    if (ReferenceEquals(border.Child, panel)) border.Child = null;
                    if (!ReferenceEquals(scroll.Content, panel)) scroll.Content = panel;
                    if (!ReferenceEquals(border.Child, scroll)) border.Child = scroll;
                }
                else
                {
                    if (!ReferenceEquals(border.Child, panel))
                    {
                        // The panel is detached from the ScrollViewer first, because it cannot
                        // have two parents.
                        if (border.Child is ScrollViewer sv) sv.Content = null;
                        border.Child = panel;
                    }
                }
                break;

            case Border border:
                // A Box holds at most one child; several in a list are stacked vertically.
                ApplyBox(border, n);
                if (n.Has("border"))
                {
                    border.BorderBrush = Brush(n.String("border"));
                    border.BorderThickness = new Thickness(1);
                }
                border.Cursor = n.Handlers.ContainsKey("on_click")
                    ? new Cursor(StandardCursorType.Hand) : null;
                // With no children the inner stack is dropped; a later child list starts with a
                // new stack.
                if (n.Children.Count == 0) border.Child = null;
                else
                {
                    // Spacing is set only when the stack is created.
                    var stack = border.Child as StackPanel ?? new StackPanel { Spacing = 8 };
                    PatchChildren(stack.Children, n.Children);
                    border.Child = stack;
                }
                break;

            case TextBlock text:
                text.Text = n.Text ?? string.Empty;
                text.FontSize = n.Number("size") ?? 14;
                text.FontWeight = n.String("weight") switch
                {
                    "bold"  => FontWeight.Bold,
                    "light" => FontWeight.Light,
                    _       => FontWeight.Normal,
                };
                if (n.Has("color")) text.Foreground = Brush(n.String("color"));
                else text.ClearValue(TextBlock.ForegroundProperty);
                if (n.Has("background")) text.Background = Brush(n.String("background"));
                else text.ClearValue(TextBlock.BackgroundProperty);
                // Padding is reset to 0 when absent, unlike the ClearValue approach used
                // elsewhere.
                text.Padding = new Thickness(n.Number("padding") ?? 0);
                text.TextWrapping = n.Flag("wrap") ? TextWrapping.Wrap : TextWrapping.NoWrap;
                text.TextAlignment = n.String("text_align") switch
                {
                    "center" => TextAlignment.Center,
                    "right"  => TextAlignment.Right,
                    _        => TextAlignment.Left,
                };
                break;

            case CheckBox check:
                check.Content = n.Text ?? string.Empty;
                // The bound value goes through the script's truthiness rules rather than needing a
                // real boolean.
                check.IsChecked = Values.Truthy(n.Prop("value"));
                check.IsEnabled = !n.Flag("disabled");
                break;

            case Button button:
                button.Content = n.Text ?? string.Empty;
                button.HorizontalContentAlignment = HorizontalAlignment.Center;
                button.IsEnabled = !n.Flag("disabled");
                // Toggles the "accent" style class on or off each time.
                button.Classes.Set("accent", n.String("variant") == "primary");
                if (n.Has("background")) button.Background = Brush(n.String("background"));
                else button.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty!);
                if (n.Has("padding")) button.Padding = new Thickness(n.Number("padding")!.Value);
                else button.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty!);
                break;

            case TextBox box:
                var data = Values.ToStr(n.Prop("value"));
                if (box.Text != data) box.Text = data;     // patching mid-type would kill the caret
                box.Watermark = n.String("placeholder");
                box.AcceptsReturn = n.Flag("multiline");
                box.IsEnabled = !n.Flag("disabled");
                break;

            case ComboBox combo:
                var options = Options(n);
                // Rebuild the items only when they changed.
                var labels = options.Select(o => o.label).ToList();
                // ItemsSource is replaced only when the labels differ from the list this code set
                // last time. Otherwise the current items stay.
                if (combo.ItemsSource is not List<string> shown || !shown.SequenceEqual(labels))
                    combo.ItemsSource = labels;
                // Uses LooseEquals against the bound value. For options [1, 2, 3] and value 2 the
                // index is 1; with no match it is -1, which clears the selection.
                combo.SelectedIndex = options.FindIndex(o => Values.LooseEquals(o.value, n.Prop("value")));
                combo.IsEnabled = !n.Flag("disabled");
                break;

            case Slider slider:
                slider.Minimum = n.Number("min") ?? 0;
                slider.Maximum = n.Number("max") ?? 100;
                // A step is applied only when it is positive.
                if (n.Number("step") is { } step && step > 0)
                {
                    slider.TickFrequency = step;
                    slider.SmallChange = step;
                    slider.IsSnapToTickEnabled = true;
                }
                // A missing value counts as 0. The label is used in any conversion error message.
                var bound = Values.ToNumber(n.Prop("value") ?? 0.0, "<Slider bind>");
                if (slider.Value != bound) slider.Value = bound;
                slider.IsEnabled = !n.Flag("disabled");
                break;

            default:
                // Any unknown node is a square of "size" (default 12) on each side.
                var size = n.Number("size") ?? 12;
                control.Width = control.Height = size;
                break;
        }
    }

    /// <summary>
    /// Shared by containers and Boxes: the background, plus padding and radius that default to 0.
    /// </summary>
    private void ApplyBox(Border border, UINode n)
    {
        if (n.Has("background")) border.Background = Brush(n.String("background"));
        else border.ClearValue(Border.BackgroundProperty);
        border.Padding = new Thickness(n.Number("padding") ?? 0);
        border.CornerRadius = new CornerRadius(n.Number("radius") ?? 0);
    }

    private Panel PatchPanel(Panel? existing, UINode n)
    {
        // The gap defaults to 0 for a Grid and 8 otherwise.
        var gap = n.Number("gap") ?? (n.Type == "Grid" ? 0 : 8);
        var align = n.String("align");
        Panel panel;
        switch (n.Type)
        {
            case "Grid":
                panel = existing as Avalonia.Controls.Primitives.UniformGrid
                     ?? new Avalonia.Controls.Primitives.UniformGrid();
                var grid = (Avalonia.Controls.Primitives.UniformGrid)panel;
                // The cast truncates, and the result is floored at 1: 2.7 gives 2 columns, and 0
                // or a negative number gives 1.
                grid.Columns = Math.Max(1, (int)(n.Number("columns") ?? 1));
                grid.ColumnSpacing = gap;
                grid.RowSpacing = gap;
                grid.HorizontalAlignment = HorizontalAlignment.Left;  // a grid shouldn't stretch
                break;
            case "Row" when n.Flag("wrap"):
                var wrap = existing as WrapPanel ?? new WrapPanel();
                wrap.ItemSpacing = gap;
                wrap.LineSpacing = gap;
                panel = wrap;
                break;
            default:
                // Only a StackPanel is reused. A UniformGrid or WrapPanel left from a previous
                // type or wrap setting is replaced, and Apply swaps the new panel into the Border.
                var stack = existing is StackPanel s && existing is not WrapPanel ? s : new StackPanel();
                stack.Orientation = n.Type == "Row" ? Orientation.Horizontal : Orientation.Vertical;
                stack.Spacing = gap;
                panel = stack;
                break;
        }
        PatchChildren(panel.Children, n.Children.Where(c => c.Type != "Timer").ToList());
        // A Row aligns its children vertically (centre by default) and a Column horizontally (left
        // by default); a Grid leaves alignment alone.
        foreach (var c in panel.Children)
        {
            if (n.Type == "Row")
                c.VerticalAlignment = align switch
                {
                    "start"   => VerticalAlignment.Top,
                    "end"     => VerticalAlignment.Bottom,
                    "stretch" => VerticalAlignment.Stretch,
                    _         => VerticalAlignment.Center,
                };
            else if (n.Type == "Column")
                c.HorizontalAlignment = align switch
                {
                    "center"  => HorizontalAlignment.Center,
                    "end"     => HorizontalAlignment.Right,
                    "stretch" => HorizontalAlignment.Stretch,
                    _         => HorizontalAlignment.Left,
                };
        }
        return panel;
    }

    /// <summary>
    /// A blank or null colour returns null, so callers end up with no brush. Parsing trims the text
    /// but the cache key does not. A parse failure throws a KScriptException tagged "Value".
    /// </summary>
    private IBrush? Brush(string? colour)
    {
        if (string.IsNullOrWhiteSpace(colour)) return null;
        if (brushes.TryGetValue(colour, out var cached)) return cached;
        if (!Color.TryParse(colour.Trim(), out var parsed))
            throw new KScriptException($"'{colour}' isn't a colour. Use a name such as teal, or #rrggbb.", "Value");
        return brushes[colour] = new ImmutableSolidColorBrush(parsed);
    }

    // <Select> takes a list of values, or a map of label -> value.
    private static List<(string label, object? value)> Options(UINode n)
    {
        // The map {"Small": 1, "Large": 2} gives [("Small", 1), ("Large", 2)]. The list ["a",
        // {"label": "B", "value": 2}] gives [("a", "a"), ("B", 2)]. A map entry without "value" is
        // treated as a plain item. Null gives no options, and anything else throws.
        return n.Prop("options") switch
        {
            Dictionary<string, object?> map =>
                map.Select(kv => ((string label, object? value))(kv.Key, kv.Value)).ToList(),
            List<object?> list => list.Select(x => x switch
            {
                Dictionary<string, object?> pair when pair.ContainsKey("value") =>
                    ((string label, object? value))(
                        Values.ToStr(pair.TryGetValue("label", out var l) ? l : pair["value"]),
                        pair["value"]),
                _ => ((string label, object? value))(Values.ToStr(x), x),
            }).ToList(),
            null => new(),
            var other => throw new KScriptException(
                $"<Select options> needs a list or a map, but got {Values.Describe(other)}.", "Type"),
        };
    }

    private void SyncTimers()
    {
        // Timers are gathered from the whole tree, including nested ones. A "when" prop, if
        // present, must be truthy for the timer to run.
        var live = session.Tree.Descendants()
            .Where(n => n.Type == "Timer" && (!n.Props.ContainsKey("when") || n.Flag("when"))).ToList();
        for (var i = 0; i < live.Count; i++)
        {
            var node = live[i];
            // "every" is in seconds and converted to milliseconds, with a 1 s default and a 15 ms
            // floor. For example, 0.005 s becomes 5 ms and is raised to 15.
            var everyMs = Math.Max(15, node.Prop("every") is { } every
                ? Duration.Seconds(every, "<Timer every>") * 1000 : 1000);
            if (i < timers.Count)
            {
                var t = timers[i].timer;
                timers[i] = (t, node);                     // a restyled timer keeps its beat
                t.Interval = TimeSpan.FromMilliseconds(everyMs);
                // Each Tick stops its timer, so every Update re-arms all live timers that have
                // already ticked.
                if (!t.IsEnabled) t.Start();
            }
            else
            {
                // The index, not the node, is what the handler resolves: a stopped timer's node
                // object has no UI behind it, and the position in the tree keeps its state.
                var index = i;
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(everyMs) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();                           // a timer is a beat, not a metronome -
                    // Guards against the timer list having shrunk below this position since the
                    // timer was created.
                    if (index < timers.Count)               // the handler restarts it when its time comes
                        session.Fire(timers[index].node, "on_tick");
                };
                timers.Add((timer, node));
                timer.Start();
            }
        }
        // Surplus timers are stopped and removed from the end, which keeps the index pairing
        // intact.
        while (timers.Count > live.Count)
        {
            timers[^1].timer.Stop();
            timers.RemoveAt(timers.Count - 1);
        }
    }

    /// <summary>
    /// Stops and forgets every timer; the next SyncTimers creates new ones from scratch.
    /// </summary>
    internal void StopTimers()
    {
        foreach (var (timer, _) in timers) timer.Stop();
        timers.Clear();
    }
}

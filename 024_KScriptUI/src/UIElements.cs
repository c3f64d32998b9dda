/*
 * Builds a tree of UINode objects from KScript window markup. Window starts a UISession and passes
 * it either to a host-supplied callback or to DesktopHost on the interpreter's starting thread.
 * Node attaches each element to UISession.CurrentParent and reads its attributes into props,
 * handlers or a binding through ReadProps. It then pushes itself as parent while its child
 * elements run, popping in a finally so the parent stack stays balanced when a child throws.
 * UIHandler keeps handler statements together with the scope and module they close over.
 */
namespace KScript.UI
{
    using KScript.Metadata;
    using KScript.Runtime;
    using KScript.Syntax;
    using KScript.Syntax.Markup;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    internal static class UIElements
    {
        /// <summary>
        /// Static hook that RequestClose fires; with no subscriber the null-conditional call does
        /// nothing.
        /// </summary>
        internal static Action? CloseRequested;
        internal static void RequestClose() => CloseRequested?.Invoke();

        // <KScript.Window>
        internal static bool? Window(ElementRun run)
        {
            UISession session = UISession.Start(run);

            // A host that set UIPackage.Host to an Action<UISession> receives the session
            // directly; otherwise the desktop window is shown on the interpreter's starting
            // thread.
            if (UIPackage.Host is Action<UISession> embed) embed(session);   // embedded in a host app
            else run.Interpreter.InvokeOnStartingThread(() => DesktopHost.Show(session));

            return null;
        }

        // <KScript.Stack>, <KScript.Row>, <KScript.Label>, <KScript.Button> and
        // <KScript.Spacer>: each becomes a node of the window's tree.
        internal static bool? Node(Runtime.ElementRun run, string type, bool withContent = false)
        {
            // The parent comes from the session's stack, so a node element outside a running
            // Window has no parent and is rejected.
            UINode? parent = UISession.CurrentParent;
            if (parent == null)
                throw run.Error($"<{run.Element.Name}> only works inside <KScript.Window>.", null, "Syntax");
            UINode node = new UINode(type, run.Element);
            // Attributes are read before the node joins its parent, so an attribute error leaves
            // the tree without a half-built node.
            ReadProps(run, node, run.Scope);
            parent.Children.Add(node);

            // Content elements keep their text and never run their children as nodes; other
            // elements run children only when they have child elements.
            if (withContent) node.Text = run.Text();
            else if (run.Element.ChildElements.Any())
            {
                UISession.Push(node);
                try { run.RunChildren(null); }
                finally { UISession.Pop(); }
            }
            return null;
        }

        /// <summary>Evaluates the markup's attributes: literals as typed, expressions per the rules.</summary>
        internal static void ReadProps(Runtime.ElementRun run, UINode node, Scope scope)
        {
            // Receives the bound variable's current value in the bind case.
            object? window = null;

            // Any of the window's handler shorthands (toggle, call, …) says: on_click: "<name>::<value>".
            ElementInfo info = run.Definition.Info;
            StringBuilder shorthand = new StringBuilder();
            List<int> shorthandPositions = new List<int>();

            foreach (MarkupAttribute attribute in run.Element.Attributes)
            {
                // Attributes the element's definition doesn't declare, and attributes without a
                // value, are ignored.
                if (info.GetAttribute(attribute.Name) == null || attribute.Value == null) continue;

                // Shorthand attributes are merged into one on_click text only when the element
                // declares on_click; otherwise they fall through to their own kind.
                if (HandlerShorthands.WindowNames.Contains(attribute.Name) && info.GetAttribute("on_click") != null)
                {
                    // shorthandPositions holds one source position per character of shorthand, so
                    // the ", " separator gets two copies of the next value's first position.
                    if (shorthand.Length > 0) { shorthand.Append(", "); shorthandPositions.AddRange(Enumerable.Repeat(attribute.Value.ToSource(0), 2)); }
                    string head = attribute.Name + ": ";
                    shorthand.Append(head).Append(attribute.Value.Value);
                    // For toggle="$open", the head "toggle: " adds eight copies of the value's
                    // first position, then each character of "$open" maps through ToSource.
                    shorthandPositions.AddRange(Enumerable.Repeat(attribute.Value.ToSource(0), head.Length));
                    shorthandPositions.AddRange(Enumerable.Range(0, attribute.Value.Value.Length).Select(attribute.Value.ToSource));
                    continue;
                }

                switch (info.GetAttribute(attribute.Name)!.Kind)
                {
                    case AttributeKind.Expression:
                        node.Props[attribute.Name] = run.Interpreter.EvaluateText(attribute.Value!, scope, run.Module);
                        break;

                    case AttributeKind.Literal when attribute.Name == "bind":
                        // Options must come from the element's own attributes, so a comma inside
                        // bind is refused.
                        if (attribute.ValueText.Contains(','))
                            throw run.Error($"In a window the binding's options are the element's own: {run.Element.Name}(bind: ${attribute.ValueText.Split(',')[0].Trim().TrimStart('$')}, trim).", "bind", "Syntax");
                        List<MarkupAttribute> options = BindDirective.Options.Select(o=>run.Element.GetAttribute(o.Name)).Where(o=>o?.Value!=null && info.GetAttribute(o.Name)!=null).ToList();
                        // Rebuilds the directive text from the path and the declared options;
                        // bind="$name" with trim="true" reads as "$name, trim: true".
                        BindDirective.Reading reading = BindDirective.Read($"${attribute.ValueText.Trim().TrimStart('$')}" + string.Concat(options.Select(o=>", "+o.Name+": "+o.ValueText.Trim())));
                        if (reading.Problems.Count > 0) throw run.Error(reading.Problems[0].Item2.Replace("@bind", run.Element.Name), "bind", "Syntax");
                        string path = reading.Path;
                        // The path must already exist in the scope; its current value seeds the
                        // node's value prop.
                        if (!scope.TryGet(path, out window))
                            throw run.Error($"bind=\"{path}\": ${path} isn't declared. Add <let name=\"{path}\" value=\"…\" /> directly inside <KScript.Window>.", "bind", "Name");
                        node.Bind = path;
                        node.Binding = reading;
                        node.BindScope = scope;
                        node.Props["value"] = window;
                        continue;

                    case AttributeKind.Bool:
                        // A literal true or false is used as typed; anything else is interpolated
                        // and judged by truthiness.
                        node.Props[attribute.Name] = Values.ParseBool(attribute.ValueText) ?? Values.Truthy(run.Interpreter.InterpolateValue(attribute.Value!, scope, run.Module));
                        break;

                    case AttributeKind.Handler:
                        node.Handlers[attribute.Name] = new UIHandler(attribute.Value!, scope, run.Module);
                        break;

                    default:
                        node.Props[attribute.Name] = run.Interpreter.Interpolate(attribute.Value!, scope, run.Module, true);
                        break;
                }
            }

            // on_click joins a shorthand's commands; the node's own on_click may not repeat one.
            if (shorthand.Length > 0)
            {
                // Shorthands and an explicit on_click both target the same handler, so using both
                // is an error.
                if (node.Handlers.ContainsKey("on_click")) throw run.Error("Use on_click or shorthands such as toggle: $open here, not both.", "on_click", "Syntax");
                // Adds one position past the last one, so the array has one more entry than the
                // text has characters; if the last character maps to 40, the extra entry is 41.
                shorthandPositions.Add(shorthandPositions[shorthandPositions.Count - 1] + 1);
                node.Handlers["on_click"] = new UIHandler(new DecodedText(shorthand.ToString(), shorthandPositions.ToArray()), scope, run.Module);
            }
        }
    }

    /// <summary>One node of the desktop window.</summary>
    public sealed class UINode
    {
        /// <summary>
        /// Prop names are matched case-sensitively.
        /// </summary>
        public Dictionary<string, object?> Props { get; } = new Dictionary<string, object?>(StringComparer.Ordinal);
        public List<UINode> Children { get; } = new List<UINode>();
        public Dictionary<string, UIHandler> Handlers { get; } = new Dictionary<string, UIHandler>(StringComparer.Ordinal);

        public UINode(string type, MarkupElement? element = null) { Type = type; Element = element; }

        public string Type { get; }
        public MarkupElement? Element { get; }
        public string? Text { get; set; }
        public string? Bind { get; set; }
        internal Scope? BindScope { get; set; }
        /// <summary>The parsed binding; null when the element isn't bound.</summary>
        public BindDirective.Reading? Binding { get; set; }
        /// <summary>The input's value event; "input" when the element isn't bound.</summary>
        public string BindOn => Binding?.Word("on") ?? "input";

        public object? Prop(string name) => Props.TryGetValue(name, out object? v) ? v : null;
        /// <summary>
        /// A prop that is present but null counts as absent.
        /// </summary>
        public bool Has(string name) => Props.ContainsKey(name) && Props[name] != null;

        public double? Number(string name)
        {
            object? value = Prop(name);
            // A missing or null prop gives null; other values are converted, with a label naming
            // the element type and prop.
            return value == null ? null : Values.ToNumber(value, $"<{Type} {name}>");
        }

        public string? String(string name)
        {
            object? value = Prop(name);
            return value == null ? null : Values.ToStr(value);
        }

        /// <summary>
        /// A missing prop is passed on as null and judged by Values.Truthy.
        /// </summary>
        public bool Flag(string name) => Values.Truthy(Prop(name));

        /// <summary>
        /// Walks the tree depth-first in pre-order, yielding this node before its children.
        /// </summary>
        public IEnumerable<UINode> Descendants()
        {
            yield return this;
            foreach (UINode child in Children)
                foreach (UINode node in child.Descendants()) yield return node;
        }

        /// <summary>
        /// Shows the node's text between tags when it has text, otherwise only the opening tag.
        /// </summary>
        public override string ToString() => Text == null ? $"<{Type}>" : $"<{Type}>{Text}</{Type}>";
    }

    /// <summary>An on_click handler: statements as &lt;do&gt; holds them (assignments and calls, separated by ';'; a statement with a body of its own, such as echo, goes in a fn the handler calls) and the scope they close over.</summary>
    public sealed class UIHandler
    {
        /// <summary>
        /// Stores the statements with the scope and module they are evaluated against.
        /// </summary>
        internal UIHandler(DecodedText statements, Scope scope, Module module)
        { Statements = statements; Scope = scope; Module = module; }
        internal DecodedText Statements { get; }
        internal Scope Scope { get; }
        internal Module Module { get; }
    }
}

using System.Collections.Generic;
using System.Linq;

using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;


namespace KScript.UI;

/// <summary>
/// The live copy of a KScript window: the run that built it, what drawing it has now, and the draw
/// that is going on right now. A <c>.ks</c> window is run again every time the app redraws, and each
/// run builds a new tree. A <see cref="UISession"/> is what keeps things the same across those runs:
/// bound values, and each component's state.
///
/// These pieces of KScript change while the same .ks is re-evaluated, so they can't be in the .ks.
/// The .ks defines the window, not where it is running.
/// </summary>
public sealed class UISession
{
	/// <summary>The components in the draw that is going now, the deepest one is at the top.</summary>
	[System.ThreadStatic]
	private static Stack<UINode> drawing;

	/// <summary>The session the draw that is going now belongs to.</summary>
	[System.ThreadStatic]
	private static UISession current;

	/// <summary>Used by <see cref="UIElements"/> while a draw is going. <c>null</c> otherwise.</summary>
	internal static UINode CurrentParent =>
		drawing?.Count > 0 ? drawing.Peek() : null;

	/// <summary>The session the draw that is going now belongs to. <c>null</c> otherwise.</summary>
	internal static UISession Current => CurrentParent == null ? null : current;

	/// <summary>
	/// Keeps apart the components a loop makes. Without this every iteration would point at whichever
	/// component the .ks asks for first, and loops that build is the whole way in KScript.
	/// </summary>
	private readonly Dictionary<(MarkupElement, string Key), Record> components = new();

	/// <summary>The components drawn in the current draw. There can't be any two the same.</summary>
	private readonly HashSet<(MarkupElement, string)> drawn = new();

	/// <summary>How many times each element has been started with no id this time round. Used to tell the loop iterations apart.</summary>
	private readonly Dictionary<MarkupElement, int> counts = new();

	/// <summary>Everything the draw draws, loaded once.</summary>
	private readonly List<MarkupNode> layout;

	/// <summary>The run that built the window.</summary>
	private readonly ElementRun run;

	/// <summary>
	/// The elements that set up the window's state. They run once when the window starts, not on each draw.
	/// </summary>
	internal static readonly HashSet<string> SetupElements = new(System.StringComparer.Ordinal)
	{
		"let", "fn", "import", "do", "set", "call",
	};

	private UISession(ElementRun run)
	{
		this.run = run;
		State = run.Scope.Child();
		layout = run.Element.Children
			.Where(n => n is not MarkupElement e || !SetupElements.Contains(e.Name))
			.ToList();
	}

	/// <summary>Raised after every redraw, including the first. Might be on another thread.</summary>
	public event System.Action Redrawn;

	/// <summary>The script interpreter the window was built with.</summary>
	public Interpreter	Interpreter => run.Interpreter;

	/// <summary>The file the window was defined in.</summary>
	public Module		Module => run.Module;

	/// <summary>The window's scope.</summary>
	public Scope		State { get; }

	/// <summary>What is drawn now. <c>null</c> while the window is broken.</summary>
	public UINode		Tree { get; private set; }

	/// <summary>The error the window has. <c>null</c> when it has none.</summary>
	public string		Error { get; private set; }

	/// <summary>
	/// The node for the current component. Its children go into it whether or not components drawn
	/// inside it add any of their own.
	/// </summary>
	internal Record Component(MarkupElement element, object id, System.Func<Record, Record> make)
	{
		// Counts are cleared at the start of each draw, so the nth unkeyed use of an element gets
		// the same key in every draw. For example, the third <Row> with no id is "#3" each time
		// and finds the state it had last time.
		if (id == null)
		{
			counts[element] = counts.GetValueOrDefault(element) + 1;
		}
		// The "id " prefix keeps ids apart from counts, so an id written as "#1" becomes "id #1"
		// and cannot take the state of the first unkeyed component.
		var key = (element, id != null ? "id " + Values.ToStr(id) : "#" + counts[element]);
		if (!drawn.Add(key))
		{
			throw new KScriptException($"Two <{element.Name}> components here have the id {Values.ToStr(id)}. Give each its own.", "Argument", null);
		}
		// make gets null the first time a key is drawn, and the record from the last draw after
		// that.
		return components[key] = make(components.GetValueOrDefault(key));
	}

	/// <summary>Called from <see cref="UIElements"/> while a draw is going.</summary>
	internal static void Push(UINode node)
	{
		drawing.Push(node);
	}

	internal static void Pop()
	{
		drawing.Pop();
	}

	/// <summary>Starts the window: its setup elements run once, then it is drawn for the first time.</summary>
	internal static UISession Start(ElementRun run)
	{
		if (CurrentParent != null)
		{
			throw run.Error($"A <Window> can't be inside another window.", type: "Syntax");
		}
		var session = new UISession(run);
		var setup = run.Element.Children
			.Where(n => n is MarkupElement e && SetupElements.Contains(e.Name))
			.ToList();
		run.Run(setup, session.State);
		session.Draw(throwErrors: true, notify: false);
		return session;
	}

	/// <summary>Runs the window's tree again, without changing the window's own state.</summary>
	public void Redraw()
	{
		Draw(throwErrors: false, notify: true);
	}

	/// <summary>
	/// The window's tree is laid out again. Its own state is left as it is, a draw does not cause one.
	/// </summary>
	private void Draw(bool throwErrors, bool notify)
	{
		var root = new UINode("Window", run.Element);
		var saved = drawing;
		var savedCurrent = current;
		// Each thread has its own stack and session. Saving the old ones and restoring them in
		// finally leaves the thread as it was, even when the draw throws.
		drawing = new Stack<UINode>();
		drawing.Push(root);
		current = this;
		drawn.Clear();
		counts.Clear();
		try
		{
			UIElements.ReadProps(run, root, State);
			// Each draw gets a fresh child scope, so a let inside the layout never lands in State.
			Interpreter.ExecuteNodes(layout, State.Child(), Module);
			Tree = root;
			Error = null;
			// This only runs when the draw succeeds. A broken draw keeps every component's state,
			// and a good one drops the state of anything it no longer drew.
			foreach (var key in components.Keys.Where(k => !drawn.Contains(k)).ToList())
			{
				components.Remove(key);
			}
		}
		catch (KScriptException error) when (!throwErrors)
		{
			Error = Interpreter.WithLocation(error, Module).ToString();
		}
		finally
		{
			drawing = saved;
			current = savedCurrent;
		}
		// This is raised after finally, so listeners run with no draw in progress.
		if (notify)
		{
			Redrawn?.Invoke();
		}
	}

	/// <summary>
	/// Runs a window's handler for an event, then draws the window again.
	///
	/// A handler runs with its own scope, and the arguments the component offered are in its
	/// <c>event</c>.
	/// </summary>
	public bool Fire(UINode node, string handler, Dictionary<string, object> evt = null)
	{
		if (!node.Handlers.TryGetValue(handler, out var h))
		{
			return false;
		}
		try
		{
			var scope = h.Scope.Child();
			scope.Declare("event", evt ?? new Dictionary<string, object>(), isConst: false);
			Interpreter.RunHandler(h.Statements, scope, h.Module, true);
		}
		catch (KScriptException error)
		{
			// The message is built first because a good Draw sets Error to null. It is set after
			// the draw and raised once, so the handler's error is what listeners see.
			var e = Interpreter.WithLocation(error, h.Module).ToString();
			Draw(throwErrors: false, notify: false);
			Error = e;
			Redrawn?.Invoke();
			return true;
		}
		Redraw();
		return true;
	}

	/// <summary>A control's change goes back to the <c>let</c> it is bound to, and then its handler is run.</summary>
	public void SetBound(UINode node, object value)
	{
		if (node.Bind == null)
		{
			return;
		}

		// What you put in is checked, and shaped, before the window or its handler ever see it.
		var (read, error) = BoundValues.Read(value, node.Binding, node.Bind);
		value = read;
		if (error != null)
		{
			Error = error;
			Redrawn?.Invoke();
			return;
		}
		try
		{
			node.BindScope.Assign(node.Bind, value);
		}
		catch (KScriptException error2)
		{
			Error = Interpreter.WithLocation(error2, Module).ToString();
			Redrawn?.Invoke();
			return;
		}
		var evt = new Dictionary<string, object> { ["value"] = value };
		// The change itself might be the thing the window has to draw, whether or not there's an
		// <on_change> written.
		if (!Fire(node, "on_change", evt))
		{
			Redraw();
		}
	}

	/// <summary>Everything under <paramref name="type"/>, to test against.</summary>
	public List<UINode> FindAll(string type)
	{
		return Tree.Descendants().Where(n => n.Type == type).ToList();
	}

	/// <summary>The thing of that type saying that text, or a throw with what it does have.</summary>
	public UINode Find(string type, string text)
	{
		var node = Tree.Descendants().FirstOrDefault(
			n => n.Type == type && string.Equals(n.Text?.Trim(), text, System.StringComparison.Ordinal));
		return node ?? throw new System.InvalidOperationException(
			$"No <{type}> says '{text}'. The window has: {string.Join(", ", Tree.Descendants().Where(n => n.Text != null).Select(n => n.ToString()))}");
	}

	/// <summary>Fires the click handler of the button saying that text, in place of clicking it.</summary>
	public void Click(string text)
	{
		// First throws when nothing matches. A match with no on_click does nothing.
		Fire(Tree.Descendants().First(n => (n.Type == "Button" || n.Type == "Box") && n.Text?.Trim() == text), "on_click");
	}
}

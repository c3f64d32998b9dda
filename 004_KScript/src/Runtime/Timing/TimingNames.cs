using System;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime.Timing;

/// <summary>
/// A name plus location for every declaration kind: a function its name and the
/// position of its element, a method the receiver then the name, a command the
/// at sign and the name, an element its own name, and a function value the word
/// fn and the position of its body. The same formatting on every path.
/// </summary>
internal static class TimingNames
{
	/// <summary>Name plus script:line when the module still has its text (an
	/// embedded module cannot translate a position: its own name alone).</summary>
	internal static string Where(Module module, int offset)
	{
		// No module gives null; a module without its text gives its name alone.
		if (module?.Source == null) return module?.DisplayName;
		// An offset the module cannot translate falls back to the name alone.
		try { var (line, _) = module.PositionOf(offset); return module.DisplayName + ":" + line; }
		catch (ArgumentException) { return module.DisplayName; }
	}

	/// <summary>
	/// The element must be a MarkupNode; any other type throws on the cast.
	/// </summary>
	internal static readonly Func<UserFunction, (string, string)> Function = fn => (fn.Name, Where(fn.Module, fn.Element.Span.Start));
	/// <summary>
	/// An untranslatable body position becomes offset 0.
	/// </summary>
	internal static readonly Func<Lambda, (string, string)> Lambda = fn => ("fn", fn.Context.Module is { } module ? Where(module, fn.Context.ToSource(fn.Node.Span.Start).GetValueOrDefault()) : null);
	/// <summary>
	/// A null or "any" receiver leaves a bare arrow before the name, such as "-&gt;sort".
	/// </summary>
	internal static readonly Func<MethodDefinition, (string, string)> Method = m => ((m.Receiver is null or "any" ? string.Empty : m.Receiver) + "->" + m.Name, null);
	internal static readonly Func<CommandDefinition, (string, string)> Command = c => ("@" + c.Name, null);
	/// <summary>
	/// Only the do element is renamed, to statements. Methods, commands and elements carry no
	/// location.
	/// </summary>
	internal static readonly Func<ElementDefinition, (string, string)> Element = e => (e.Name == "do" ? "statements" : e.Name, null);
}

using KScript.Syntax.Markup;

namespace KScript.Runtime;

/// <summary>The module an expression is evaluated in, and the decoded text it came from.</summary>
public readonly struct EvalContext
{
	/// <summary>
	/// Origin may be null, in which case ToSource gives null rather than a source index.
	/// </summary>
	public EvalContext(Module module, DecodedText origin)
	{
		Module = module;
		Origin = origin;
	}

	public Module Module { get; }

	public DecodedText Origin { get; }

	/// <summary>The index in the source for an index in the decoded text, or null without an origin.</summary>
	public int? ToSource(int index) => Origin?.ToSource(index);
}

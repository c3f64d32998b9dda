using System;
using System.Collections.Generic;
using System.Threading;
using KScript.Runtime.Debugging;
using KScript.Runtime.Dependencies;

namespace KScript.Runtime;

/// <summary>How the interpreter may set up and limit a run.</summary>
public sealed class InterpreterOptions
{
	/// <summary>
	/// A cache of parsed scripts shared between files (<c>&lt;import file=""&gt;</c>).
	/// </summary>
	public ScriptCache Scripts { get; set; }

	/// <summary>
	/// What the engine compiles ahead of the first step of a run: trees when fast blocks, their regions
	/// and their trees are all on, regions without trees, blocks without regions, and nothing when fast
	/// blocks are off.
	/// </summary>
	internal Compilation Compile { get; set; } =
		FastBlocks.Enabled ? FastBlocks.Regions ? FastBlocks.Trees ? Compilation.Trees : Compilation.Regions : Compilation.Blocks : Compilation.Off;

	/// <summary>
	/// The packages a script may use without importing them, in order of preference.
	/// </summary>
	public List<string> DefaultPackages { get; } = new();

	/// <summary>
	/// Run the scripts that discover package extensions before the root script.
	/// </summary>
	public bool ProjectExtensions { get; set; } = true;

	/// <summary>
	/// A bound on the total number of steps the script may run. Meant for untrusted scripts, where a
	/// loop with no exit would otherwise hang the interpreter. Null (the default) imposes no bound.
	/// </summary>
	public long? MaxSteps { get; set; }

	/// <summary>
	/// A bound on the script's evaluation depth - how deeply expressions and nested blocks
	/// may nest before the script stops instead of overflowing the thread's stack.
	/// </summary>
	public int MaxCallDepth { get; set; } = 1000;

	/// <summary>
	/// A bound on the wall-clock time the script may run. Null (the default) imposes no bound.
	/// </summary>
	public TimeSpan? Timeout { get; set; }

	/// <summary>
	/// A token that stops the script when it is cancelled.
	/// </summary>
	public CancellationToken Cancellation { get; set; }

	/// <summary>
	/// A hook a debugger watches the run through. Null (the default) runs the script with no debugger.
	/// </summary>
	public ScriptDebugger Debugger { get; set; }

	/// <summary>
	/// Whether the run is short-lived: one that would compile trees compiles regions only.
	/// </summary>
	public bool ShortLived
	{
		get => shortLived;
		set
		{
			shortLived = value;
			// This only lowers Trees to Regions. Setting it back to false does not restore Trees,
			// and Regions, Blocks or Off are left as they are. Setting Compile after this setter
			// bypasses the downgrade.
			if (value && Compile == Compilation.Trees) Compile = Compilation.Regions;
		}
	}
	private bool shortLived;

}

using System.Text.Json;

namespace KScript.Projects;

/// <summary>Exception raised when kscript.json is illegal or incompatible.</summary>
public sealed class ProjectConfigException : Exception, KScript.Runtime.IKScriptError
{
	/// <summary>
	/// The message becomes the script-visible Config error text, so keep it readable.
	/// </summary>
	public ProjectConfigException(string message) : base(message)
	{
	}

	// Surfaces in scripts as an error value of kind Config.
	public KScript.Runtime.KScriptException ToKScriptError()
		=> new(Message, "Config", this);
}

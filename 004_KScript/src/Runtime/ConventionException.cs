using System.Runtime.CompilerServices;
using KScript.Projects;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;

namespace KScript.Runtime;

// A throwing convention means the script must stop. This isn't a catchable KScriptException.
public sealed class ConventionException : InvalidOperationException {
    /// <summary>
    /// Derives from InvalidOperationException, so it escapes script-level catch handlers.
    /// </summary>
    public ConventionException(string message) : base(message) { }
}

using System.Linq;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

/// <summary>An error as seen by a script, which receives it in a catch as <c>$err</c>. It reads
/// as a map and keeps the exception it came from.</summary>
public sealed class ErrorValue : Dictionary<string, object?>
  {
  /// <summary>
  /// Keys are case-sensitive.
  /// </summary>
  internal ErrorValue(KScriptException exception)
      : base(StringComparer.Ordinal) => Exception = exception;

  public KScriptException Exception { get; }

  /// <summary>True when the error is or extends the type: <c>is($err, 'Error')</c>.</summary>
  public bool Is(string type) => ErrorTypes.Matches(Exception, type);
  }

/*
 * Delegate shapes the runtime calls for commands, methods, fields, echo text, elements and
 * defaults.
 */
namespace KScript.Runtime;

public delegate object CommandHandler(CallContext call);

public delegate string EchoFormatter(string text, Interpreter interpreter);

public delegate bool? ElementHandler(ElementRun run);

/// <summary>
/// Try-pattern: true when a value came out through value.
/// </summary>
public delegate bool FieldDefault(string name, out object value);

public delegate object FieldHandler(object target, Interpreter interpreter);

public delegate object MethodHandler(object target, CallContext call);

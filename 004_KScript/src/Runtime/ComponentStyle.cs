using KScript.Syntax.Markup;

namespace KScript.Runtime;

/// <summary>
/// The CSS a component carries: its text, the language it is written in and the module it came from.
/// </summary>
internal sealed record ComponentStyle(string Text, string Language, Module Module);

/*
 * Holds a conversion's output text, null until set, and any warnings.
 */
namespace KScript.Syntax.Markup;

public sealed class ConversionResult
{
    public string? Text { get; internal set; }

    public List<string> Warnings { get; } = new List<string>();
}

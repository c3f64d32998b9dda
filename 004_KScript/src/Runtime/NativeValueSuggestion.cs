/*
 * Holds one suggested value with optional detail and documentation text; Continues is an init-only
 * flag that stays false unless set.
 */
namespace KScript.Runtime;

public sealed class NativeValueSuggestion
{
    public NativeValueSuggestion(string value, string? detail = null, string? documentation = null)
    {
        Value = value;
        Detail = detail;
        Documentation = documentation;
    }

    public string Value { get; }
    public string? Detail { get; }
    public string? Documentation { get; }
    public bool Continues { get; init; }
}

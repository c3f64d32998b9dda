namespace KScript.Syntax.Text;

/// <summary>A Boolean spelled as a piece of text. yes, true, on, 1 and y read as set. no, false, off, 0, n
/// and blank read as not set. Case and surrounding white space do not matter.</summary>
public static class FlagText
{
    /// <summary>True or false for the forms above; null where the text is none of them.</summary>
    public static bool? Read(string? text) => (text ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "yes" or "true" or "on" or "1" or "y" => true,
        "no" or "false" or "off" or "0" or "n" or "" => false,
        _ => null
    };

    /// <summary>Whether the text reads as set; anything <see cref="Read"/> gives up on counts as not.</summary>
    public static bool IsYes(string? text) => Read(text) is true;

    /// <summary>Whether the text is not blank and reads as not set.</summary>
    public static bool IsNo(string? text) => !string.IsNullOrWhiteSpace(text) && Read(text) is false;
}

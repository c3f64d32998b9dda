using KScript.Syntax;
using KScript.Metadata;

namespace KScript.Runtime;

/// <summary>
/// A length of time: <see cref="Metadata.DurationType"/> declares its shape and checking.
/// This class reads the lengths that options such as timeouts and delays take.
/// </summary>
public static class Duration
{
    public const string TypeName = "duration";

    /// <summary>
    /// A value read as a number of seconds for an option that takes a length, accepting a
    /// bare number and any unit shape <see cref="Metadata.DurationType"/> declares. Throws a
    /// <see cref="KScriptException"/> for anything else.
    /// </summary>
    public static double Seconds(object? value, string what)
    {
        // Reading is tried first. A failure is then only examined to choose the message.
        if (TrySeconds(value, out var seconds))
        {
            return seconds;
        }
        // Only a declared duration value gets the months message. Text that counts months gets the
        // general message below.
        if (Values.Unwrap(value) is NativeText declared && declared.TypeName is TypeName && DurationType.Months(declared) != 0)
        {
            throw new KScriptException((Wording)$"{what} needs a fixed length of time, but {declared.Text} counts calendar months, which vary in length. Use days or weeks.",
                "Argument");
        }
        // Text is shown in quotes, and other values are described.
        throw new KScriptException((Wording)$"{what} should be a length of time such as 30s, 5m or 1h30m (a plain number is seconds), not {(value is string text ? $"'{text}'" : Values.Describe(value))}.",
            "Argument");
    }

    /// <summary>
    /// Tries to read <paramref name="value"/> as a number of seconds, whether written as a
    /// bare number, a duration value, or text that reads as one. A calendar month has no
    /// fixed length, so it's refused rather than guessed.
    /// </summary>
    public static bool TrySeconds(object? value, out double seconds)
    {
        // After a false return, seconds may already hold a value read before the months check.
        seconds = 0;
        var raw = Values.Unwrap(value);
        // Only a boxed double counts as a bare number. Other numeric types reach the switch and
        // fail there. Zero and negative values are accepted.
        if (raw is double number)
        {
            if (double.IsNaN(number) || double.IsInfinity(number))
            {
                return false;
            }

            seconds = number;
            return true;
        }
        switch (raw)
        {
            // A declared duration matches before the text case, so it is never read again as text.
            // Another native text type falls through and is read as duration text.
            case NativeText { TypeName: TypeName } declared:
                seconds = (double)declared.Part("seconds");
                return DurationType.Months(declared) == 0;

            // Only text is read this way (reading any other value as text would accept
            // whatever text it renders as), and it is held to the same rule as a
            // duration written directly.
            case string or ISemanticText or NativeText
                when SemanticTypes.TryConvert(TypeName, Values.ToStr(value), out var converted, out _)
                    && converted is NativeText read:
                seconds = (double)read.Part("seconds");
                // Text holds to the same months rule as a declared duration, and a reading that
                // isn't finite is refused too.
                return DurationType.Months(read) == 0 && !double.IsNaN(seconds) && !double.IsInfinity(seconds);
        }
        return false;
    }

    /// <summary>
    /// A length of time from a number of seconds, the inverse of <see cref="Seconds"/>.
    /// </summary>
    public static object Of(double seconds)
        => DurationType.Of(seconds);
}

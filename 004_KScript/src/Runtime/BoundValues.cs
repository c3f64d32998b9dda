using System;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

/// <summary>
/// Reads a handler's input, with '<c>(bind value as number)</c>' reading it as a number and '<c>(bind value trim)</c>' reading it without its spaces at each end.
/// </summary>
public static class BoundValues
{
    /// <summary>The value the bind reads, with its reading applied, and the reason it does not when the type reads none.</summary>
    public static ( object Value, string Problem ) Read( object value, BindDirective.Reading binding, string field )
    {
        // With no bind, the value comes back unchanged and without a problem.
        if ( binding == null )
        {
            return ( value, null );
        }

        // Trimming applies only to strings, and it happens before the value is read as a type.
        if ( binding.Trim && value is string text )
        {
            value = text.Trim();
        }

        string type = binding.Word( "as" );
        // Without an 'as' word, there is no reading and no problem.
        return type == null ? ( value, null ) : As( value, type, field );
    }

    /// <summary>The value read as the named type, or why the text is not one.</summary>
    public static ( object Value, string Problem ) As( object value, string type, string field )
    {
        // A value with no text reads as empty, so bool and number readings report ''.
        string text = Values.ToStr( value )?.Trim() ?? string.Empty;
        switch ( type )
        {
            case "string":
                // A string reading ignores the trim done for the other readings here.
                return ( Values.ToStr( value ), null );
            case "bool":
                if ( value is bool given )
                {
                    return ( given, null );
                }
                return Values.ParseBool( text ) is bool flag
                    ? ( flag, null )
                    : ( null, $"{field} takes true or false, and '{text}' is neither." );
            case "int":
                // A whole number comes back as a double, and '3.0' is accepted as 3.
                return Values.TryNumber( text, out double whole ) && whole == System.Math.Floor( whole )
                    ? ( whole, null )
                    : ( null, $"{field} takes a whole number, and '{text}' isn't one." );
            // Any type name not listed above reads as a number.
            default:
                return Values.TryNumber( text, out double number )
                    ? ( number, null )
                    : ( null, $"{field} takes a number, and '{text}' isn't one." );
        }
    }
}

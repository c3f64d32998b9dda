using System.Numerics;
using System.Runtime.CompilerServices;

namespace KScript.Runtime;

/// <summary>
/// The rule for an argument given to parameter that declares '<c>: int</c>', '<c>: float</c>', '<c>: bool</c>', '<c>: date</c>' or '<c>: duration</c>'.
///
/// What a type checks by itself is the <c>text</c> source, and that reads very differently: a file path, an expression, a template. Converting an argument does not change those, and is skipped.
/// </summary>
internal static class ArgumentTypes
{
    /// <summary>Its argument is to be converted.</summary>
    public static bool Converts(KScript.Metadata.ParameterInfo parameter) =>
        !parameter.Variadic
        && parameter.Values.Count == 0
        && ( parameter.IsNonEmptyText || TypeOf( parameter ) != null );

    /// <summary>
    /// TypeOf keeps only these names, so a parameter of any other type is never converted.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Converted = new System.Collections.Generic.HashSet<string>( System.StringComparer.Ordinal )
    {
        "int",
        "float",
        "number",
        "bool",
        "date",
        "duration",
    };

    /// <summary>Memoised per declaration. <see cref="Converts(KScript.Metadata.ParameterInfo)"/> runs for every parameter of every sub-command before the action is placed, so the one-line rule re-parses its type each time. The type split away from '<c>?</c>' and kept when it is one convertible type, and nothing when it is not.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<KScript.Metadata.ParameterInfo, System.Runtime.CompilerServices.StrongBox<string>> ConvertedTypes = new System.Runtime.CompilerServices.ConditionalWeakTable<KScript.Metadata.ParameterInfo, System.Runtime.CompilerServices.StrongBox<string>>();

    /// <summary>
    /// The table holds a box even when the answer is null, so a type that is not convertible is
    /// also parsed only once per parameter.
    /// </summary>
    private static string TypeOf( KScript.Metadata.ParameterInfo parameter ) =>
        ConvertedTypes.GetValue( parameter, p =>
        {
            // An optional type such as 'int?' is looked up as 'int'.
            string type = p.Type == null ? null : KScript.Syntax.Text.TypeText.WithoutOptional( p.Type );
            return new System.Runtime.CompilerServices.StrongBox<string>( type != null && Converted.Contains( type ) ? type : null );
        } ).Value;

    /// <summary>Converts an argument to its type.</summary>
    public static object Convert( CallContext call, KScript.Metadata.ParameterInfo parameter, object value )
    {
        // This check comes before the null shortcut below, so a value that is not nonempty text is
        // refused here. Whitespace-only text counts as empty. The value goes back still wrapped.
        if ( parameter.IsNonEmptyText )
        {
            return Values.Unwrap( value ) is string text && !string.IsNullOrWhiteSpace( text )
                ? value
                : throw new KScriptException( ( KScript.Syntax.Wording ) $"{call.Display} needs '{parameter.Name}' as nonempty text{( parameter.Example != null ? ", such as " + parameter.Example : string.Empty )}, but got {Values.Describe( value )}.", "Argument" );
        }

        // A missing value stays null whatever the type; this method does not check whether the
        // parameter may be left out.
        if ( value == null )
        {
            return null;
        }

        string type = TypeOf( parameter );
        // A value already of the right kind is kept as is, and a double or a BigInteger both count
        // as a number. An 'int' always goes through ConvertTo, even when it is given a double.
        return ( type, value ) switch
        {
            ( "float" or "number", double or BigInteger ) or ( "bool", bool ) or ( "string", string ) => value,
            _ => Values.ConvertTo( value, type, "'" + parameter.Name + "' of " + call.Display ),
        };
    }
}

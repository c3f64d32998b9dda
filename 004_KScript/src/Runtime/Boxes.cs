namespace KScript.Runtime;

/// <summary>
/// Shared boxes for the <c>bool</c>s and for the whole numbers a program uses most - an index, a count, a column, a line - so boxing them does not allocate each time.
/// </summary>
internal static class Boxes
{
    /// <summary>
    /// Low is included and High is excluded, which gives 4352 shared boxes.
    /// </summary>
    internal const int Low = -256, High = 4096;
    internal static readonly object[] Numbers = MakeNumbers();

    public static readonly object True = true, False = false;

    private static object[] MakeNumbers()
    {
        object[] values = new object[High - Low];
        for ( int i = 0; i < values.Length; i++ )
        {
            // The boxes hold doubles, so only a double box is shared.
            values[ i ] = ( double ) ( i + Low );
        }
        return values;
    }

    /// <summary>The <c>bool</c> held once.</summary>
    public static object Of( bool value ) => value ? True : False;

    /// <summary>The <c>double</c> held once when it is a whole number from -256 up to but not including 4096, which is where a counter lives, and the value itself otherwise.</summary>
    public static object Of( double value )
    {
        // NaN fails both comparisons and comes back as itself.
        if ( value >= Low && value < High )
        {
            int whole = ( int ) value;
            // A fraction such as 2.5 truncates to 2 and fails the equality. -0.0 is excluded so
            // its sign is not lost to the +0 box.
            if ( whole == value && ( value != 0 || !double.IsNegative( value ) ) )
            {
                return Numbers[ whole - Low ];
            }
        }
        return value;
    }
}

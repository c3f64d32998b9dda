namespace KScript.Runtime;

/// <summary>
/// Several block inputs, written each for itself and given as one - '<c>p2 p1 p3</c>' - in some order.
/// </summary>
public sealed class Arrangement : System.Collections.Generic.List<object>
{
    public Arrangement( System.Collections.Generic.IEnumerable<object> items ) : base( items ) { }

    /// <summary>True for the value that makes up the whole of two or more inputs, which is not itself one of them: it has to have one arrangement for each, which is what makes a block that gets a different number of '<c>p1</c>'s than '<c>p2</c>'s into an argument rather than detected as a compound.</summary>
    public static bool Fills( object target, int parameters )
    {
        // Only the first result is inspected. Its arrangement must have exactly one item per
        // parameter, so an empty list or a mismatched count gives false.
        return parameters >= 2
            && Values.Unwrap( target ) is System.Collections.Generic.List<object> results
            && results.Count > 0
            && Values.Unwrap( results[ 0 ] ) is Arrangement arrangement
            && arrangement.Count == parameters;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// A positional parameter of a declared function. Its default is an expression, computed each time the function is called.
/// </summary>
public sealed class Parameter
{
    public Parameter( string name, string type, ExprNode defaultValue, string defaultText = null )
    {
        Name = name;
        Type = type;
        Default = defaultValue;
        DefaultText = defaultText;
    }

    /// <summary>The name, without the $.</summary>
    public string Name { get; }
    /// <summary>The declared type, or <c>null</c>.</summary>
    public string Type { get; }
    /// <summary>The expression computed when the caller writes nothing for it.</summary>
    public ExprNode Default { get; }
    /// <summary>The text the default was written as, or <c>null</c>.</summary>
    public string DefaultText { get; }

    /// <summary>True when the parameter has a default.</summary>
    public bool HasDefault => Default != null || DefaultText != null;

    /// <summary>
    /// The '…' shows only for a parsed default, even though HasDefault also counts a default kept
    /// only as text.
    /// </summary>
    public override string ToString() => Name + ( Type != null ? ": " + Type : string.Empty ) + ( Default != null ? " = …" : string.Empty );

    /// <summary>The inputs written between '<c>(</c>' and '<c>)</c>', each with its default shown as '<c>…</c>' rather than evaluated.</summary>
    public static string Label( IReadOnlyList<Parameter> parameters ) =>
        KScript.Syntax.ParameterList.Label( parameters, p => p.Group, p => p.GroupOptional, p => p.Name, p => p.Type, p => p.ToString() );

    /// <summary>True when the input belongs to a group.</summary>
    public bool InGroup => Group >= 0;

    /// <summary>True when the input's group may be left out.</summary>
    public bool GroupOptional { get; init; }

    /// <summary>The group the input belongs to, or negative when it belongs to none.</summary>
    public int Group { get; init; } = -1;

    /// <summary>The type parameter the input's type names - the '<c>T</c>' of a word typed '<c>T?</c>' - or null when its type is given as itself.</summary>
    public string TypeParameter { get; init; }

    /// <summary>Reads the parameters written between a function's brackets, setting the error for the first one that can't be used.</summary>
    public static List<Parameter> ParseList( string text, out string error, IReadOnlyList<string> generics = null )
    {
        error = null;
        List<Parameter> parameters = new List<Parameter>();
        // Blank text means no parameters and no error.
        if ( string.IsNullOrWhiteSpace( text ) )
        {
            return parameters;
        }

        // The grammar's, so a default written between '(' and ')' - a string, an array, a call - is one parameter.
        List<ParameterProblem> problems = new List<ParameterProblem>();
        List<ParameterEntry> entries = KScript.Syntax.ParameterList.Read( text, problems );
        // Only the first problem is reported, and the list comes back empty.
        if ( problems.Count > 0 )
        {
            error = problems[ 0 ].Message;
            return parameters;
        }

        foreach ( ParameterEntry entry in entries )
        {
            // Used only in the error message.
            string part = text.Substring( entry.Start, entry.Length ).Trim();

            ExprNode defaultValue = null;
            string defaultText = entry.Default;
            if ( defaultText != null )
            {
                ParseResult defaultParse = ExpressionParser.ParseExpression( defaultText );
                // A default that fails to parse is tolerated when a type is declared. It is then
                // kept only as DefaultText, with Default null. On any error, the list holds the
                // parameters before the failing one.
                if ( !defaultParse.Success && entry.Type == null )
                {
                    error = "The default value of '" + entry.Name + "' isn't a valid expression: " + defaultParse.Errors[ 0 ].Message;
                    return parameters;
                }
                defaultValue = defaultParse.Success ? defaultParse.Root : null;
            }

            string type = entry.Type;
            // A type naming one of the generics is kept as the type parameter and erased from the type.
            string typeParameter = Generics.Bare( type, generics );
            type = Generics.Erase( type, generics );
            // The type is checked after the generics are erased, so a bare type parameter needs no
            // lookup.
            if ( type != null && TypeRef.Parse( type ) == null )
            {
                error = $"Unknown type '{type}' for parameter '{entry.Name}'. Use one of: {string.Join( ", ", Values.DeclarableTypes )}, or the name of an <enum> or <type> (with [] for a list and ? to allow null).";
                return parameters;
            }

            string bareName = entry.Name.TrimStart( '$' );
            // Every leading '$' is stripped. An optional mark is refused, and the rest must be a
            // whole identifier.
            if ( entry.Optional || bareName.Length == 0 || !Lexer.IsIdentStart( bareName[ 0 ] ) || !System.Linq.Enumerable.All( bareName, Lexer.IsIdentChar ) )
            {
                error = "'" + part + "' isn't a parameter name. Write names like who, count: int, or greeting = 'Hello'.";
                return parameters;
            }

            parameters.Add( new Parameter( bareName, type, defaultValue, defaultText ) { Group = entry.Group, GroupOptional = entry.GroupOptional, TypeParameter = typeParameter } );
        }

        return parameters;
    }

    /// <summary>The grouped inputs, one list per group.</summary>
    public static System.Collections.Generic.IEnumerable<List<Parameter>> Groups( IReadOnlyList<Parameter> parameters ) =>
        System.Linq.Enumerable.Select(
            System.Linq.Enumerable.GroupBy( System.Linq.Enumerable.Where( parameters, p => p.InGroup ), p => p.Group ),
            g => System.Linq.Enumerable.ToList( g ) );

    /// <summary>The problem with the first group whose inputs are only partly passed, or null when there is none.</summary>
    public static string GroupProblem( string display, IReadOnlyList<Parameter> parameters, System.Func<Parameter, bool> passed ) =>
        System.Linq.Enumerable.FirstOrDefault( System.Linq.Enumerable.Select( Groups( parameters ), group => KScript.Syntax.ParameterList.GroupProblem( display, group.Select( p => p.Name ).ToList(), group[ 0 ].GroupOptional, group.Count( passed ) ) ), problem => problem != null );

    /// <summary>Splits text on a separator that does not appear inside brackets or a string.</summary>
    internal static IEnumerable<string> SplitTopLevel( string text, char separator ) => KScript.Syntax.Text.TopLevel.Split( text, separator );
}

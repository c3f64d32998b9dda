using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Runtime.Timing;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

/// <summary>
/// An anonymous function value, created by the '<c>fn</c>' expression. It captures the scope it was created in, so it can read and change the variables around it.
/// </summary>
public sealed class Lambda : ICallable
{
    /// <summary>
    /// Both arrays are filled on the first call and reused after that. An empty array marks the
    /// slower path.
    /// </summary>
    private string[] names;
    private TypeRef[] types;

    internal Lambda( LambdaNode node, Scope closure, EvalContext context, string source )
    {
        Node = node;
        Closure = closure;
        Context = context;
        Source = source;
    }

    /// <summary>The name shown for it.</summary>
    public string Name => "fn";
    internal LambdaNode Node { get; }
    /// <summary>How a count different from what it takes is reported.</summary>
    public static string TooManyArguments( string written, int takes, int given ) =>
        $"{written} takes {takes} argument{( takes == 1 ? string.Empty : "s" )} but was given {given}.";
    internal Scope Closure { get; }
    internal EvalContext Context { get; }
    /// <summary>The text it was written as, for descriptions.</summary>
    public string Source { get; }
    /// <summary>The parameter names.</summary>
    public IReadOnlyList<string> Parameters => Node.Parameters.Select( p => p.Name ).ToList();

    /// <summary>The value to give a parameter, converted to its declared type when it has one.</summary>
    private object Typed( Interpreter interpreter, int index, object value )
    {
        TypeRef declared = types.Length == 0 ? null : types[ index ];
        return declared == null ? value : Shapes.Convert( interpreter, value, declared, "The '" + Node.Parameters[ index ].Name + "' argument", Closure, Context.Module, true );
    }

    /// <inheritdoc />
    public object Call( CallContext call )
    {
        Scope scope = Closure.Child();
        // Plain positional arguments are used as given. Named, bare or late arguments are bound by
        // name first.
        IReadOnlyList<object> args = call.Named.Count == 0 && !call.Args.Any( a => a is BareWord || a is BareList || a is LatePositional )
                ? call.Args
                : ArgumentBinder.BindByName( call, Parameters, out _, lenient: true );
        int count = Node.Parameters.Count;
        //  A lambda whose parameters are all distinct and few declares them all at once.
        if ( names == null )
        {
            // Duplicate names, or more than eight parameters, take the per-name Declare loop.
            names = Node.Parameters.Select( p => p.Name ).Distinct( System.StringComparer.Ordinal ).Count() == count && count <= 8
                ? Node.Parameters.Select( p => p.Name ).ToArray()
                : System.Array.Empty<string>();
        }
        if ( types == null )
        {
            // An empty array means no parameter is typed, so Typed skips the lookup.
            types = Node.Parameters.Any( p => p.Type != null )
                ? Node.Parameters.Select( p => p.Type == null ? null : TypeRef.Parse( p.Type ) ).ToArray()
                : System.Array.Empty<TypeRef>();
        }
        // With zero parameters, the else loop runs no times.
        if ( count > 0 && names.Length == count )
        {
            object[] valued = new object[ count ];
            for ( int i = 0; i < count; i++ )
            {
                // A missing argument becomes null, and it is still converted when typed. Extra
                // arguments are ignored here.
                valued[ i ] = Typed( call.Interpreter, i, i < args.Count ? args[ i ] : null );
            }
            scope.DeclareFresh( names, valued );
        }
        else
        {
            for ( int i = 0; i < count; i++ )
            {
                scope.Declare( Node.Parameters[ i ].Name, Typed( call.Interpreter, i, i < args.Count ? args[ i ] : null ), false );
            }
        }
        // Timing starts after binding, so argument conversion is not counted under the lambda.
        TimingFrame timing = Timings.Recorder?.EnterCall( TimingKind.Lambda, this, TimingNames.Lambda, Node );
        try
        {
            // An expression body is evaluated in the parameter scope, and a block runs in a child
            // of it.
            return Node.Body is FunctionBlockNode block ? RunBlock( call.Interpreter, block, scope ) : call.Interpreter.Evaluate( Node.Body, scope, Context );
        }
        finally
        {
            timing?.Leave();
        }
    }

    /// <summary>The block's element in the document, found by where the block starts in the source.</summary>
    internal MarkupElement BlockBody => Node.Body is FunctionBlockNode block && Context.ToSource( block.Span.Start ) is int offset ? Context.Module?.Document?.FunctionBlockAt( offset ) : null;

    /// <summary>Runs the statements of a <c>fn {}</c> block.</summary>
    private object RunBlock( Interpreter interpreter, FunctionBlockNode block, Scope scope ) => RunStatements( interpreter, BlockBody, scope, Context.Module );

    /// <summary>A <c>fn {}</c> block's statements, run under a child of the given scope, with '<c>break</c>' / '<c>continue</c>' outside a loop refused.</summary>
    internal static object RunStatements( Interpreter interpreter, MarkupElement body, Scope scope, Module module )
    {
        if ( body == null )
        {
            throw new KScriptException( @"A fn block { } holds statements, so it works in .kscript files. Here, write fn(n) => value, or declare a <fn> and pass it as @name.", "Syntax" );
        }
        try
        {
            ControlSignal signal = interpreter.ExecuteNodesSignalled( body.Children, scope.Child(), module );
            // A signal returned, rather than thrown, is handled the same way: a return gives its
            // value, and break or continue is rethrown into the handler below.
            return signal is ReturnSignal returned ? returned.Value : ( signal == null ? null : throw signal );
        }
        catch ( ReturnSignal returned )
        {
            //  A return from inside the block gives the block's value.
            return returned.Value;
        }
        catch ( ControlSignal signal ) when ( signal is BreakSignal || signal is ContinueSignal )
        {
            throw Interpreter.OutsideLoop( signal, module );
        }
    }

    /// <summary>
    /// The written source is preferred. Only when it is null is a label built from the parameter
    /// names.
    /// </summary>
    public override string ToString() => Source ?? "fn(" + string.Join( ", ", Parameters ) + ") => …";
}

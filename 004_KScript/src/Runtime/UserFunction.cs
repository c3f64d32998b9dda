using KScript.Metadata;

using KScript.Runtime.Dependencies;

using KScript.Syntax;

using KScript.Syntax.Markup;

using KScript.Syntax.Text;

using KScript.Runtime;

namespace KScript.Runtime;

/// <summary>A function declared in KScript. Calling it runs its body on a fresh scope over its closure,
/// with the globals of the module it was defined in.</summary>
public sealed class UserFunction : ICallable
{
  private readonly MarkupElement[] catches;
  private readonly IReadOnlyList<MarkupNode> body;
  private string? returns;
  private IReadOnlyList<string>? generics;
  private string? returnsParameter;
  private bool returnsRead;
  private bool plainValue;
  private ParameterPlan? parameterPlan;
  private string[]? argumentWords;
  private FastBlocks.Compiled compiledBody;
  internal UserFunction(string name, List<Parameter> parameters, MarkupElement element,
                        ExprNode? value, EvalContext? valueContext, Scope closure, Module module,
                        string? description)
  {
    Name = name;
    Parameters = parameters;
    Element = element;
    ValueExpression = value;
    ValueContext = valueContext;
    Closure = closure;
    Module = module;
    Description = description;
    // Catch sections are taken out of the body so the body never runs them as statements.
    catches = element.ChildElements.Where(e => e.Name == "catch").ToArray();
    body = catches.Length == 0
             ? element.Children
             : element.Children.Where(n => n is not MarkupElement c || c.Name != "catch").ToArray();
  }

  public string Name { get; }
  public IReadOnlyList<Parameter> Parameters { get; }

  /// <summary>What this function takes when every argument goes by position, for looking ahead at a call.</summary>
  public Signature PositionalSignature
    => new(Parameters
             .Select(p
                       => new ParameterInfo(p.Name, p.HasDefault || p.InGroup, false, null, p.Type, null)
                           {
                             Group = p.Group, GroupOptional = p.GroupOptional
                           })
             .ToArray());

  public string? Description { get; }
  internal MarkupElement Element { get; } // its catch sections are read from the element

  /// <summary>The expression after `with value`, evaluated when the function is called.</summary>
  internal ExprNode? ValueExpression { get; }

  internal EvalContext? ValueContext { get; }
  internal Scope Closure { get; }

  // The module the function was defined in - its globals are those of its own module, not the caller's.
  public Module Module { get; }

  /// <summary>Catch clauses of the type this function is a member of, run when the body throws an error nothing else handled.</summary>
  internal IReadOnlyList<TypeCatch>? TypeCatches { get; init; }

  /// <summary>The `self` an object type's members run with.</summary>
  internal object? Receiver { get; init; }

  /// The default's own text, for a parameter whose type takes raw text and whose default reads as raw.
  private string? RawDefault(Parameter p)
  {
    // This is only reached for a parameter with a declared type.
    string? raw = Shapes.RawTextKind(TypeRef.Parse(p.Type!), Closure, Module);
    if (raw == null || p.DefaultText == null) return null;

    // A default that is an expression, and reads neither as a raw word nor as raw text, stays the expression.
    if (p.Default != null && !Interpreter.IsRawWord(p.Default, raw, Closure, Module, true)
                          && !Interpreter.LooksRaw(p.DefaultText, raw))
      return null;

    return p.DefaultText;
  }

  public object? Call(CallContext call) => Call(call.Interpreter, call, null);

  // Whether every argument goes by position - then Call's binder is skipped and the arguments are the plain values.
  internal bool TakesPlain(object?[] args)
  {
    // The plan is built only by Invoke. Until one checked call has run, or after the native types
    // change, every call goes through the binder.
    ParameterPlan? plan = parameterPlan;

    if (plan is null || !plan.Plain || plan.TypesVersion != NativeTypes.Version) return false;

    // Extra arguments go through the binder, which reports them.
    if (args.Length > Parameters.Count) return false;

    // A marked value must go through the binder.
    for (int i = 0; i < args.Length; i++)
    {
      object? a = args[i];

      if (a is BareWord or BareList or LatePositional or DotMember) return false;
    }

    return true;
  }

  internal bool TakesPlain(List<object?> args)
  {
    ParameterPlan? plan = parameterPlan;

    if (plan is null || !plan.Plain || plan.TypesVersion != NativeTypes.Version) return false;

    if (args.Count > Parameters.Count) return false;

    // A marked value must go through the binder.
    for (int i = 0; i < args.Count; i++)
    {
      object? a = args[i];

      if (a is BareWord or BareList or LatePositional or DotMember) return false;
    }

    return true;
  }

  // A call with plain positional values: a body the interpreter can compile runs without the checked path.
  internal object? CallPlain(Interpreter interpreter, object?[] args)
  {
    // This path needs the return declaration already read and absent. Only CheckReturn sets
    // returnsRead, so the first call of a function always goes through the checked Call.
    if (catches.Length == 0 && TypeCatches?.Count is not (> 0) && ValueExpression is null && returnsRead
     && returns == null)
      if (parameterPlan is { Names: { } names } plan && args.Length == names.Length
       && plan.TypesVersion == NativeTypes.Version)
      {
        FastBlocks.Block block = interpreter.CompiledBody(body, Module, compiledBody);

        if (block != null) return CallCompiled(interpreter, args, plan, block);
      }

    return Call(interpreter, null, args);
  }

  // Runs the compiled body with already positional values, after the same checks RunPlain makes.
  private object? CallCompiled(Interpreter interpreter, object?[] values, ParameterPlan plan, FastBlocks.Block block)
  {
    DependencyTrace.Reached(Module, Element.Span.Start);

    // The frame is left in the finally, so a throwing call still closes its timing.
    Timing.TimingFrame? timing = Timing.Timings.Recorder?.EnterCall(Timing.TimingKind.Function, this, Timing.TimingNames.Function, null);

    try
    {
      CheckPlain(interpreter, values, plan);

      // RunCall hands a control signal back instead of throwing it. A `return` gives the result,
      // and any other signal is thrown on.
      if (block.RunCall(Closure, plan.Names!, values, out object? result) is { } signal)
        return signal is ReturnSignal ret ? ret.Value : throw signal;

      return result;
    }
    catch (ReturnSignal ret)
    {
      return ret.Value;
    }
    catch (ControlSignal ex) when (ex is BreakSignal or ContinueSignal)
    {
      // A `break` or `continue` that escapes the body has no loop to leave, so it becomes an
      // error.
      throw Interpreter.OutsideLoop(ex, Module);
    }
    finally
    {
      timing?.Leave();
    }
  }

  // Runs the body in a fresh scope over the closure, with either a call's arguments or plain values.
  private object? Call(Interpreter interpreter, CallContext? call, object?[]? plain)
  {
    DependencyTrace.Reached(Module, Element.Span.Start);

    // Each call gets its own child scope, so parameters declared for one call never reach the
    // closure or another call.
    Scope scope = Closure.Child();

    Timing.TimingFrame? timing = Timing.Timings.Recorder?.EnterCall(Timing.TimingKind.Function, this, Timing.TimingNames.Function, null);

    try
    {
      try
      {
        // CheckReturn runs inside this try, so an error from the return check reaches the type's
        // catch clauses too. It does not reach the function's own catch sections, which wrap only
        // Invoke.
        return CheckReturn(InvokeWithFunctionCatches(interpreter, call, plain, scope), scope);
      }

      // The catch clauses of the type this function belongs to. The function's own `catch`
      // sections already ran first, so only an unhandled error reaches here.
      catch (KScriptException ex) when (TypeCatches is { Count: > 0 })
      {
        foreach (TypeCatch tc in TypeCatches)
        {
          // Each type catch runs in its own scope built over the clause's closure, with the
          // receiver and record fields bound.
          Scope owner = CatchClauses.BindReceiver(tc.Closure, Receiver, tc.RecordFields);

          CatchClauses.HandleDeclaration(interpreter, tc.Clause, owner, tc.Module, ex);
        }

        throw; // nothing matched - it keeps going
      }
    }
    catch (ReturnSignal ret) // the body did `return` - its value is this call's result
    {
      // A value given by `return` gets the same return check as a value the body ends with.
      return CheckReturn(ret.Value, scope);
    }
    catch (ControlSignal ex) when (ex is BreakSignal or ContinueSignal)
    {
      throw Interpreter.OutsideLoop(ex, Module);
    }
    finally
    {
      timing?.Leave();
    }
  }

  /// The type a name like `T` is bound to by this call - taken from the parameter that declared it, as long
  /// as an argument for it was passed.
  private (string Type, string Parameter)? BoundType(string typeParameter, Scope scope) => BoundType(typeParameter, scope, Parameters.Count);

  // Only the first `declared` parameters are looked at, since later ones are not in the call's scope yet.
  private (string Type, string Parameter)? BoundType(string typeParameter, Scope scope, int declared)
  {
    // Only an argument that was passed and is not null binds the type parameter.
    foreach (Parameter p in Parameters.Take(declared))
      if (p.TypeParameter == typeParameter && scope.TryGet(p.Name, out object? bound) && bound != null)
        return (Values.TypeOf(bound), p.Name);

    return null;
  }

  /// Words with the "a"/"an" picked to match, for the messages that name them.
  private static string Article(string type) => (type.Length > 0 && "aeiou".Contains(char.ToLowerInvariant(type[0])) ? "an " : "a ") + type;

  // Everything a `returns Type` declaration promises: one type back (or a Component/ComponentStyle),
  // and a generic return type that must agree with the type its parameter was bound to. null type = no declaration.
  private object? CheckReturn(object? value, Scope scope)
  {
    // The attributes are read on the first return check and kept. returnsParameter is set only
    // when the declared type is a bare type parameter like `T`. Erase replaces the generic names
    // in the type that is checked.
    if (!returnsRead)
    {
      returns = Element.GetAttributeValue("returns")?.Trim();
      generics = Generics.Names(Element.GetAttributeValue("generics"), out string? bad);
      returnsParameter = Generics.Bare(returns, generics);
      returns = Generics.Erase(returns, generics);
      returnsRead = true;
    }

    if (returns == null)
      return value;

    // The generic check needs a non-null result and a parameter that bound the type. Otherwise
    // only the erased type below is checked.
    if (returnsParameter != null && value != null
     && BoundType(returnsParameter, scope) is { Type: { } wanted, Parameter: { } from } && Values.TypeOf(value) != wanted)
      throw new KScriptException($"@{Name}() returns {returnsParameter}, and this call made {returnsParameter} {Article(wanted)} ('{from}' is one), but it returned {Values.Describe(value)}.", "Type");

    // A component declaration keeps its own checks.
    if (returns == "Component")
    {
      if (value is not ComponentTemplate)
        throw new KScriptException($"{Name} must return a fenced HTML Component.", "Type");

      return value;
    }
    else if (returns == "ComponentStyle")
    {
      if (value is not ComponentStyle)
        throw new KScriptException($"{Name} must return a CSS or KScript CSS fence (css or ks.css).", "Type");

      return value;
    }

    Shapes.CheckText(value, returns, "The result of " + Name + "()");

    // The result is converted to the declared type.
    return Shapes.Convert(Module.Interpreter, value, returns, "The result of " + Name + "()", Closure, Module);
  }

  // The function's own `catch` sections handle an error its body throws.
  private object? InvokeWithFunctionCatches(Interpreter interpreter, CallContext? call, object?[]? plain, Scope scope)
  {
    try
    {
      return Invoke(interpreter, call, plain, scope);
    }
    catch (KScriptException ex) when (catches.Length != 0)
    {
      // The error gets the function's name as its location before any catch section sees it.
      Interpreter.Located(ex, Module, Element.NameSpan.Start);

      foreach (MarkupElement catchEl in catches)
        CatchClauses.HandleDeclaration(interpreter, catchEl, scope, Module, ex);

      throw; // nothing matched - it goes on to the caller, like any other error
    }
  }

  // Pairs the arguments with the parameters, allows for named arguments, gives defaults, and checks a type when given one
  private object? Invoke(Interpreter interpreter, CallContext? call, object?[]? plain, Scope scope)
  {
    ParameterPlan? plan = parameterPlan;

    // The plan is stored back here, so later calls reuse it until NativeTypes.Version moves on.
    if (plan is null || plan.TypesVersion != NativeTypes.Version) parameterPlan = plan = PlanParameters();

    Dictionary<string, EnumType> enums = plan.Enums;
    Dictionary<string, EnumType> enumLists = plan.EnumLists;
    Dictionary<string, string>? rawItems = plan.RawItems;
    IReadOnlyList<object?> values; // the parameters, in order
    Given given; // whether each of them was passed

    // Plain values count as given for the first plain.Length parameters, and the rest take their
    // defaults in Run.
    if (plain != null)
    {
      values = plain;
      given = new(null, plain.Length);
    }
    else if (IsPlainCall(call!, plan, Parameters.Count))
    {
      values = call!.Args;
      given = new(null, call.Args.Count);
    }
    else
    {
      (object?[] ordered, HashSet<int> passed) = BindArguments(call!, enums, enumLists, rawItems);
      values = ordered;
      given = new(passed, 0);
    }

    // RunPlain skips defaults, so it needs a value for every parameter and distinct names to
    // declare.
    if (plain != null && plan.Names != null && plain.Length == plan.Names.Length && catches.Length == 0)
      return RunPlain(scope, interpreter, plain, plan);

    return Run(scope, interpreter, values, given, enums, plan.Types);
  }

  private object? RunPlain(Scope scope, Interpreter interpreter, object?[] values, ParameterPlan plan)
  {
    CheckPlain(interpreter, values, plan);

    scope.DeclareFresh(plan.Names!, values);

    return RunBody(scope, interpreter);
  }

  private void CheckPlain(Interpreter interpreter, object?[] values, ParameterPlan plan)
  {
    // This is worked out once per call instead of once per parameter.
    bool none = TypeDefaults.NoneNow(Module); // whether no type defaults apply just now

    for (int i = 0; i < values.Length; i++)
    {
      object? value = values[i];

      // The parameter's built-in type - known when the parameter is declared with a simple built-in type.
      string? builtIn = plan.BuiltIn[i];

      // Quick path: a value that already holds its built-in kind is left as is, unless a type
      // default applies to that type just now.
      if (builtIn == null || !PlainKinds.Holds(plan.Kinds[i], value) || (!none && TypeDefaults.For(Module, builtIn) != null))
      {
        Parameter parameter = Parameters[i];

        if (parameter.Type != null)
        {
          try
          {
            // The messages are built once per function and picked by parameter position.
            string word = (argumentWords ??= [.. Parameters.Select(q => $"The '{q.Name}' argument of @{Name}()")])[i];
            TypeRef type = plan.Types[i] ?? throw new KScriptException($"'{parameter.Type}' isn't a type. Write a name such as string, int or Repo, with [] for a list and ? to allow null.", "Type");
            Shapes.CheckText(value, type, word);

            // When a type default exists for the built-in, the full conversion runs so the default
            // is applied. Without one, a plain conversion is needed only when the value is of
            // another kind.
            if (builtIn == null || TypeDefaults.For(Module, builtIn) != null)
              value = Shapes.Convert(interpreter, value, type, word, Closure, Module, true);
            else if (!PlainKinds.Holds(plan.Kinds[i], value)) // no default declared for the type - a plain built-in conversion is enough
              value = Values.ConvertTo(value, builtIn, word);
          }
          catch (KScriptException ex)
          {
            // This marks the error with the parameter it came from before it goes on to the
            // caller.
            ex.Argument = new ArgumentPlace(parameter.Name, i, false);

            throw;
          }
        }

        // The converted value is written back into the caller's array, and that array is what the
        // parameters are then declared from.
        values[i] = value;
      }
    }
  }

  private ParameterPlan PlanParameters()
  {
    // A parameter declared as an enum keeps its members, so a word can be read as one of them.
    // The word is still checked against the enum to stop a non-member.
    Dictionary<string, EnumType>? enums = [];

    Dictionary<string, EnumType>? enumLists = [];

    Dictionary<string, string>? rawItems = null;

    foreach (Parameter p in Parameters.Where(p => p.Type != null))
    {
      TypeRef type = TypeRef.Parse(p.Type!);

      // A list declared with raw items keeps their kind, so an argument written with bare words
      // still stays raw.
      if (type.ListDepth == 1)
        if (Shapes.RawTextKind(type.Item, Closure, Module) is { } raw)
          (rawItems ??= [])[p.Name] = raw;

      // A list typed by a bare enum (`[State]`) keeps the enum - so bare items are read as members.
      // Each one is still checked against the enum, so an unknown name is an error.

      if (type.ListDepth == 1 && !type.Optional && !type.IsBuiltIn && type.Inline == null)
        try
        {
          if (Shapes.Resolve(type.Item, Closure, Module) is EnumType itemEnum)
            enumLists[p.Name] = itemEnum;

          continue;
        }
        catch (KScriptException) { continue; }

      // Only a simple user type, or a derived one with arguments, is resolved here. Built-ins and
      // other forms are left to the conversion at call time.
      if (!type.IsSimple || type.IsBuiltIn || type.Args != null && !type.IsDerived) continue;

      // A parameter typed Mask is only resolved when a Mask is in scope.
      if (type.Name == "Mask" && !Closure.TryGet(type.Name, out _)) continue;

      // A user type that still isn't declared gets named in the message too - the checked path names
      // its parameter first, so the conversion's own "Unknown type 'X'." reads as part of it.
      object? resolved;

      try
      {
        resolved = Shapes.Resolve(type, Closure, Module);
      }
      catch (KScriptException ex)
      {
        // The message is reworded in both wordings, and the error keeps its type.
        string escapees = $"Unknown type '{type.Name}'.",
               escaped = $"Unknown type '{type.Name}' for a parameter of @{Name}().";

        throw new KScriptException(new Wording(ex.Words.Xml.Replace(escapees, escaped),
                                               ex.Words.Code.Replace(escapees, escaped)),
                                   ex.Type);
      }

      if (resolved is EnumType e) enums[p.Name] = e;
    }

    TypeRef?[] types = [.. Parameters.Select(p => p.Type != null ? TypeRef.Parse(p.Type) : null)];

    // Each parameter's own built-in type name (nothing for an enum, a derived type or a set) - for CheckPlain's quick path.
    string? [] builtIn = [.. types.Select(t => t is { IsSimple: true, IsBuiltIn: true, SetItem: null } ? t.Name : null)];

    // The plain path declares the parameters by name, so it needs distinct names and no type
    // parameters or groups. Interned, so "same word" is "same reference".
    string[] names = [.. Parameters.Select(p => string.Intern(p.Name))];

    // A function with no parameters gets no Names, so it never takes RunPlain or the compiled
    // path. Two parameters with one name also leave Names null.
    bool plainNames = names.Length != 0
                   && names.Distinct(StringComparer.Ordinal).Count() == names.Length
                   && Parameters.All(p => p.TypeParameter == null && !p.InGroup);

    return new(enums, enumLists, rawItems, Parameters.Any(p => p.InGroup))
    {
      Types = types, TypesVersion = NativeTypes.Version,
      Names = plainNames ? names : null,
      BuiltIn = builtIn,
      Kinds = [.. types.Select(t => PlainKinds.Of(t?.Name))]
    };
  }

  // The arguments exactly fill the parameters with nothing needed of the named machinery - positional values
  // that are already values, no words and nothing named.
  private static bool IsPlainCall(CallContext call, ParameterPlan plan, int parameterCount)
  {
    // Enum, enum list and raw list parameters need the binder to read words, so a plan with any of
    // them is never plain.
    if (plan.HasGroups || plan.Enums.Count > 0 || plan.EnumLists.Count > 0 || plan.RawItems != null
     || call.Named.Count > 0 || call.Skipped.Count > 0 || call.Args.Count > parameterCount) return false;

    for (int i = 0; i < call.Args.Count; i++)
    {
      object? a = call.Args[i];

      if (a is BareWord or BareList or LatePositional or DotMember) return false;
    }

    return true;
  }

  private (object?[], HashSet<int>) BindArguments(CallContext call, Dictionary<string, EnumType> enums, Dictionary<string, EnumType> enumLists, Dictionary<string, string>? rawItems)
  {
    // OrderBy is stable, so grouped parameters move to the end and the rest keep their order. For
    // example, (a, g in a group, b) gives [0, 2, 1]. The bound values come back in this order and
    // are mapped back by groupedLast.
    int[] groupedLast = [.. Enumerable.Range(0, Parameters.Count).OrderBy(i => Parameters[i].InGroup ? 1 : 0)];

    IReadOnlyList<object?> bound = ArgumentBinder.BindByName(call,
                                                             [.. groupedLast.Select(i => Parameters[i]).Select(p =>
                                                             {
                                                               string name = p.Name;
                                                               bool sharedFirst = false;
                                                               bool namedOnly = false;
                                                               IReadOnlyCollection<string>? items = enums.TryGetValue(p.Name, out EnumType? e)
                                                                                                      ? e.Names
                                                                                                      : null;

                                                               string? itemNoun = e?.Noun ?? enumLists.GetValueOrDefault(p.Name)?.Noun;
                                                               IReadOnlyCollection<string>? listItems = enumLists.GetValueOrDefault(p.Name)?.Names;
                                                               // An enum parameter gets no raw kind, so its words
                                                               // are read as members.
                                                               string? rawKind = p.Type == null || e != null
                                                                                   ? null
                                                                                   : Shapes.RawTextKind(TypeRef.Parse(p.Type), Closure, Module);

                                                               ArgumentBinder.Slot slot = new(name, sharedFirst, namedOnly,
                                                                                              items,
                                                                                              itemNoun, listItems, rawKind)
                                                               {
                                                                 RawItemText = rawItems?.GetValueOrDefault(p.Name)
                                                               };

                                                               // A grouped parameter can only be passed by name,
                                                               // never by position.
                                                               slot.NamedOnly = p.InGroup;

                                                               return slot;
                                                             })],
                                                             out HashSet<int> passed);

    object?[] ordered = new object?[Parameters.Count];
    HashSet<int> given = [];

    for (int i = 0; i < groupedLast.Length; i++)
    {
      // bound may be shorter than the parameter list. The slots it does not reach stay null.
      if (i < bound.Count) ordered[groupedLast[i]] = bound[i];

      // A grouped parameter passed as null counts as not given, so its group is treated as left
      // out.
      if (passed.Contains(i)) if (!Parameters[groupedLast[i]].InGroup || bound[i] != null) given.Add(groupedLast[i]);
    }

    string? groupProblem = Parameter.GroupProblem($"@{Name}()", Parameters, p => given.Contains(IndexOf(p)));

    // The error points at the second member of the group that was given, since a group allows only
    // one.
    if (groupProblem != null)
      throw new KScriptException(groupProblem, "Argument").AtArgument(Parameters.Where(p => p.InGroup && given.Contains(IndexOf(p))).Skip(1).FirstOrDefault()?.Name, -1, true);

    return (ordered, given);
  }

  private object? Run(Scope scope, Interpreter interpreter, IReadOnlyList<object?> args, Given given, Dictionary<string, EnumType> enums, TypeRef?[] types)
  {
    for (int i = 0; i < Parameters.Count; i++)
    {
      Parameter p = Parameters[i];

      // A group nobody gave is null inside.
      if (p.InGroup && !given.Contains(i)) { scope.Declare(p.Name, null, false); continue; }

      object? value;
      if (given.Contains(i)) value = args[i];
      else
      {
        // A raw default takes priority over evaluating the default as an expression.
        if (p.HasDefault && p.Type != null && RawDefault(p) is { } raw)
          value = raw;
        else if (p.Default is not null)
          value = interpreter.Evaluate(p.Default, scope, new EvalContext(Module, null));
        else if (p.DefaultText != null)
          throw new KScriptException($"The default of '{p.Name}' in @{Name}() isn't a value or a {p.Type}: {p.DefaultText}.", "Syntax");
        else
          throw new KScriptException($"@{Name}() needs a value for '{p.Name}'.", "Argument");
      }

      // A DotMember is read for the parameter's declared type; without one, a DotMember on its
      // own object still means that object (`.` is self).
      if (value is DotMember dm && p.Type != null) value = DotMembers.ForType(value, TypeRef.Parse(p.Type), Closure, Module);
      else if (value is DotMember own && own.OnThis) value = own.Resolve();

      try
      {
        // An enum parameter is checked against its members instead of going through the type
        // conversion.
        if (enums.TryGetValue(p.Name, out EnumType? pe))
          value = pe.Check(value, $"The '{p.Name}' argument of @{Name}()");
        else if (p.Type != null)
        {
          string word = (argumentWords ??= [.. Parameters.Select(q => $"The '{q.Name}' argument of @{Name}()")])[i];
          TypeRef type = types[i] ?? throw new KScriptException($"'{p.Type}' isn't a type. Write a name such as string, int or Repo, with [] for a list and ? to allow null.", "Type");
          Shapes.CheckText(value, type, word);

          // A built-in type is converted toward the target, a user type is checked and resolved.
          value = Shapes.Convert(interpreter, value, type, word, Closure, Module);
        }
      }
      catch (KScriptException ex) when (given.Contains(i))
      {
        ex.Argument = new ArgumentPlace(p.Name, i, false);

        throw;
      }

      // BoundType finds the first parameter of this type parameter that is already declared and
      // non-null. That parameter fixes the type, and every later one must match it. A null value
      // binds nothing and is never compared.
      if (p.TypeParameter != null && value != null && BoundType(p.TypeParameter, scope, i) is { Type: { } wanted, Parameter: { } from } && Values.TypeOf(value) != wanted)
        throw new KScriptException($"@{Name}() takes one type for {p.TypeParameter}: '{from}' is {Article(wanted)}, so '{p.Name}' must be too, but it is {Values.Describe(value)}.", "Type")
              {
                Argument = given.Contains(i) ? new ArgumentPlace(p.Name, i, false) : null
              };

      scope.Declare(p.Name, value, false);
    }

    return RunBody(scope, interpreter);
  }

  private object? RunBody(Scope scope, Interpreter interpreter)
  {
    if (ValueExpression is not null)
      if (plainValue)
        return interpreter.Evaluate(ValueExpression, scope, ValueContext.Value);
      else
      {
        // `with value` can also be an HTML component definition. When the fence only holds CSS or KScript CSS,
        // the same declaration becomes a component style instead. The scope is the call's, so the component's
        // parameters are filled by name.
        DecodedText value = Element.GetAttribute("value").Value;
        StringBlock? html = ComponentScript.HtmlBlock(Element, value);

        // A fence that does not read as HTML without error is tried as CSS next, then as a
        // declared component source.
        if (html != null && html.Error == null) return new ComponentTemplate(html, scope, Module, value);

        StringBlock? css = ComponentScript.StyleBlock(Element, value);

        if (css != null && css.Error == null) return new ComponentStyle(css.Value, css.Language, Module);

        if (ComponentSource.From(Element, value, scope, Module) is { } declared) return declared;

        // Not a component: from now on the expression is read as a plain value.
        plainValue = true;

        return interpreter.Evaluate(ValueExpression, scope, ValueContext.Value);
      }

    ControlSignal? signal = interpreter.ExecuteBody(body, scope, Module, ref compiledBody, out object? result, parameterPlan?.Names);

    if (signal is null) return result;

    return signal is ReturnSignal ret ? ret.Value : throw signal;
  }

  // Reference equality: == on the record would say two copies with equal fields are the same parameter.
  private int IndexOf(Parameter p) { for (int i = 0; i < Parameters.Count; i++) if (ReferenceEqualityComparer.Instance.Equals(Parameters[i], p)) return i; return -1; }

  public override string ToString() => $"fn {Name}({Parameter.Label(Parameters)})";

  // What Invoke can work out once per function instead of once per call; it is built again when the
  // native types change.
  private sealed record ParameterPlan(Dictionary<string, EnumType> Enums, Dictionary<string, EnumType> EnumLists, Dictionary<string, string>? RawItems, bool HasGroups)
  {
    /// <summary>
    /// Plain holds only when no parameter needs the binder's groups, enum words or raw list items.
    /// </summary>
    public bool Plain { get; } = !HasGroups && Enums.Count == 0 && EnumLists.Count == 0 && RawItems == null;

    /// <summary>The parameter names, in order, when they are all plain and distinct - for the plain call path.</summary>
    public string[]? Names { get; init; }

    public string? [] BuiltIn { get; init; }
    public PlainKind[] Kinds { get; init; }

    /// Each parameter's declared type, in order, parsed once instead of per call.
    public TypeRef?[] Types { get; init; }
    /// <summary>The <see cref="NativeTypes.Version"/> these types were read from.</summary>
    public int TypesVersion { get; init; }

    public void Deconstruct(out Dictionary<string, EnumType> Enums, out Dictionary<string, EnumType> EnumLists, out Dictionary<string, string>? RawItems, out bool HasGroups)
    { Enums = this.Enums; EnumLists = this.EnumLists; RawItems = this.RawItems; HasGroups = this.HasGroups; }
  }

  // Which parameters a call gave, without a HashSet when the parameters are never left out -
  // only named groups can be, and they allocate the set themselves.
  private readonly record struct Given(HashSet<int>? Set, int Count)
  {
    /// <summary>
    /// Without a set, the first Count parameters are given. For example, Count 2 gives 0 and 1, but
    /// not 2.
    /// </summary>
    public bool Contains(int i) => Set?.Contains(i) ?? i < Count;
  }
}

/*
 * Compiles lists of markup statements into cached Block delegates, so the interpreter can run them
 * as delegates instead of walking the markup. Get and GetFunction look a node list up in one of
 * three tables keyed by that list, and compile it on first use. The list is compiled either as a
 * region, whose local variables live in numbered slots and which may be wrapped in a TieredBlock,
 * or as a plain block that runs against the interpreter's scope. Lists that can't be compiled are
 * cached as NotCompiled. Region compilation takes two passes: Declarations walks the elements and
 * builds a Lex tree of slot names, counts assignments and vets lambdas, then CompileStatement
 * turns each element into a Statement wrapped by Guarded. Statements report break, continue and
 * return through Interpreter.Pending, which RunStatements checks and clears after each one.
 */
using System.Reflection;
using System.Text;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

internal sealed partial class FastBlocks
{
    #region Fields

    private readonly Interpreter it;
    private readonly Module module;
    private readonly BlockTable blocks;
    private readonly BlockTable regions;
    private readonly BlockTable functions;
    private const int MostBails = 8;
    private const int Gave = 1 << 20;
    private const int Demoted = 1 << 21;
    private const int MostDemotable = 1000;
    private const long WholeLimit = 9007199254740991L;
    private const double SmallLimit = 2147483648.0;
    private const int TreeAfter = 64;

    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static |
      BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Each thread has its own copy of this field.
    /// </summary>
    [ThreadStatic] private static Object? ReturnedValue;

    #endregion

    #region Ctors

    internal FastBlocks(Interpreter interpreter, Module module)
    {
        this.it = interpreter;
        this.module = module;

        // Setting Options.Scripts is what makes all three caches concurrent.
        var concurrent = interpreter.Options.Scripts != null;
        blocks = new BlockTable(concurrent);
        regions = new BlockTable(concurrent);
        functions = new BlockTable(concurrent);
    }

    /// <summary>
    /// Every cell starts as Unset, so Materialize can leave out variables that no statement has
    /// written yet. A region with zero slots gets an empty array instead.
    /// </summary>
    private static Cell[] Frame(Int32 slots)
    {
        if (slots == 0)
        {
            return [];
        }

        var frame = new Cell[slots];
        for (var index = 0; index < frame.Length; index++)
        {
            frame[index].O = Unset;
        }

        return frame;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Each statement's chain result is passed to the next, so elif and else can use the result
    /// left by the statement before them. After each statement, a pending signal is taken out of
    /// Interpreter.Pending and returned at once, and the remaining statements are skipped. Clearing
    /// it here stops it from reaching a later statement. Null means the list ran to its end.
    /// </summary>
    private static ControlSignal? RunStatements(Statement[] all, Env env)
    {
        Boolean? chain = null;
        for (var index = 0; index < all.Length; index++)
        {
            chain = all[index](env, chain);
            var signal = Interpreter.Pending;
            if (signal != null)
            {
                Interpreter.Pending = null;
                return signal;
            }
        }

        return null;
    }

    #endregion

    #region Methods

    /// <summary>
    /// With scratch set and Compile at On or Regions, the slot-based region form is tried first.
    /// Otherwise, or when the region comes back NotCompiled, the scope-based block is used. Null
    /// means neither form applies and the caller must interpret the nodes. Example: a list holding
    /// an fn element fails Plain, so both tables cache NotCompiled and later calls return null
    /// without compiling again.
    /// </summary>
    internal Block? Get(IReadOnlyList<MarkupNode> nodes, Boolean scratch)
    {
        if (scratch)
        {
            var level = it.Options.Compile;
            if (level == Compilation.On || level == Compilation.Regions)
            {
                if (!regions.TryGetValue(nodes, out var region))
                {
                    region = regions.GetValue(nodes, CompileRegion);
                }

                if (region is not NotCompiled)
                {
                    return region;
                }
            }
        }

        if (!blocks.TryGetValue(nodes, out var entry))
        {
            // CompileBlock returns null for a rejected list. NotCompiled is stored in its place,
            // so the rejection is cached as well.
            entry = blocks.GetValue(nodes, list => CompileBlock(list) ?? NotCompiled.Instance);
        }

        return entry is NotCompiled ? null : entry;
    }

    /// <summary>
    /// A function body gets the region form with its parameter names only when names are given and
    /// Compile is On. In every other case, including a function entry that came back NotCompiled,
    /// the call falls back to Get with scratch set, which may still find a region or a plain block.
    /// </summary>
    internal Block? GetFunction(IReadOnlyList<MarkupNode> nodes, String[]? names)
    {
        if (names == null || it.Options.Compile != Compilation.On)
        {
            return Get(nodes, true);
        }

        if (!functions.TryGetValue(nodes, out var entry))
        {
            entry = functions.GetValue(nodes,
              list => CompileRegion(list, names) ?? NotCompiled.Instance);
        }

        return entry is NotCompiled ? Get(nodes, true) : entry;
    }

    /// <summary>
    /// Scope-based form: each element becomes a statement with a null Lex, so it reads and writes
    /// the current scope and no slot analysis is needed. Only Plain can reject the list. Nodes that
    /// aren't elements add no statement.
    /// </summary>
    private Block? CompileBlock(IReadOnlyList<MarkupNode> nodes)
    {
        if (!Plain(nodes))
        {
            return null;
        }

        var statements = new List<Statement>();
        foreach (var node in nodes)
        {
            if (node is MarkupElement element)
            {
                statements.Add(CompileStatement(element, null));
            }
        }

        return new ScopeBlock(statements.ToArray());
    }

    private Block? CompileRegion(IReadOnlyList<MarkupNode> nodes)
    {
        return CompileRegion(nodes, null);
    }

    /// <summary>
    /// Any exception during analysis or compilation, a failed Declare, or a refused statement all
    /// produce NotCompiled. At the Regions level the RegionBlock is returned as it is. At On it is
    /// wrapped in a TieredBlock, which is given the nodes, whether they contain a loop, and a
    /// builder: BuildTree for plain blocks, or BuildFunction together with the parameter names.
    /// </summary>
    private Block? CompileRegion(IReadOnlyList<MarkupNode> nodes, String[]? parameters)
    {
        if (!Plain(nodes))
        {
            return NotCompiled.Instance;
        }

        var region = new Region();
        var root = new Lex(region, null);
        try
        {
            if (!Declare(nodes, root))
            {
                return NotCompiled.Instance;
            }

            var statements = new List<Statement>();
            foreach (var node in nodes)
            {
                if (node is MarkupElement element)
                {
                    statements.Add(CompileStatement(element, root));
                }
            }

            // A statement handed back to the interpreter, other than echo, sets Refused. The whole
            // list then falls back to the scope-based form instead of mixing slots with
            // interpreted statements.
            if (region.Refused)
            {
                return NotCompiled.Instance;
            }

            var compiled = new RegionBlock(statements.ToArray(), region.Count);
            if (it.Options.Compile != Compilation.On)
            {
                return compiled;
            }

            return parameters == null ? new TieredBlock(compiled, region.Count, nodes,
              HasLoop(nodes), BuildTree) : new TieredBlock(compiled, region.Count, nodes,
              HasLoop(nodes), parameters, BuildFunction);
        }
        catch (Exception)
        {
            return NotCompiled.Instance;
        }
    }

    /// <summary>
    /// A single definition-like element, or any element whose definition is hoisted, rejects the
    /// whole list in both forms.
    /// </summary>
    private Boolean Plain(IReadOnlyList<MarkupNode> nodes)
    {
        foreach (var node in nodes)
        {
            if (node is MarkupElement element && (element.Name is "import" or
              "extend" or "fn" or "type" or "enum" or "error" or "event" or "job" ||
              module.DefinitionOf(element) is { Hoisted: true }))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Get is called once here, at compile time. If it finds nothing, the interpreter executes the
    /// children each time the body runs.
    /// </summary>
    private Func<Scope, ControlSignal?> ScopeBody(MarkupElement e)
    {
        var nodes = e.Children;
        var block = Get(nodes, true);
        return block != null ? block.Run : scope => it.ExecuteNodesSignalled(
          nodes, scope, module, true);
    }

    #endregion

    #region Methods

    private Boolean Declare(IReadOnlyList<MarkupNode> nodes, Lex root)
    {
        if (!Declarations(nodes, root))
        {
            return false;
        }

        var region = root.Region;

        // A lambda body is only inlined when the names it touches can't come
        // from inside the region: they're either outside any declaration we'd
        // make, or this lambda is the binding the declaration underneath is
        // certain to be reading.
        foreach (var (lambda, names, visible) in region.Lambdas)
        {
            // Example: a lambda reads x, which is a region name visible where the lambda was
            // vetted and assigned exactly once in the region, so the lambda is safe. If x were
            // assigned twice anywhere in the region, this lambda and every lambda nested in it
            // would stay unsafe.
            if (names.All(name => !region.Names.Contains(name) || (visible.Contains(name) &&
              region.Assigned.TryGetValue(name, out var count) && count == 1)))
            {
                foreach (var found in lambda.DescendantsAndSelf().OfType<LambdaNode>())
                {
                    region.SafeLambdas.Add(found);
                }
            }
        }

        return true;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Records each lambda in the expression that neither assigns nor contains a function block.
    /// With it go its free names, meaning variables and identifiers that aren't its own parameters,
    /// without duplicates, and the slot names declared so far in this Lex and every enclosing one.
    /// Lambdas that assign are never recorded, so they can never become safe.
    /// </summary>
    private static void Vet(ExprNode? node, Lex lex)
    {
        if (node == null)
        {
            return;
        }

        foreach (var lambda in node.DescendantsAndSelf().OfType<LambdaNode>())
        {
            if (!lambda.DescendantsAndSelf().Any(found => found is AssignmentNode or
              FunctionBlockNode))
            {
                var names = lambda.DescendantsAndSelf()
                  .Select(found => found is VariableNode variable ? variable.Name :
                  found is IdentifierNode identifier ? identifier.Name : null)
                  .Where(name => name != null && lambda.Parameters.All(parameter =>
                  parameter.Name != name)).Distinct().ToArray();
                var visible = new HashSet<String>(StringComparer.Ordinal);
                for (var level = lex; level != null; level = level.Parent)
                {
                    visible.UnionWith(level.Slots.Keys);
                }

                lex.Region.Lambdas.Add((lambda, names!, visible));
            }
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Nested assignments count as well. Declare reads these per-name counts when it judges
    /// lambdas.
    /// </summary>
    private static void CountAssignments(ExprNode node, Region region)
    {
        foreach (var found in node.DescendantsAndSelf().OfType<AssignmentNode>())
        {
            if (found.Target is VariableNode or IdentifierNode)
            {
                region.Assign(found.Name);
            }
        }
    }

    /// <summary>
    /// True when the expression contains any lambda that Declare didn't mark as safe.
    /// </summary>
    private static Boolean UnsafeLambda(ExprNode node, Lex lex)
    {
        return node.DescendantsAndSelf().Any(found => found is LambdaNode lambda &&
          !lex.Region.SafeLambdas.Contains(lambda));
    }

    #endregion

    #region Methods

    /// <summary>
    /// First pass. It returns false at the first element that can't live in a region: one that
    /// doesn't resolve, has no handler, isn't from the core package, isn't in RegionStatements, or
    /// fails a check below. Each block element gets its own child Lex, stored in Children, so that
    /// Body finds the same Lex in the second pass.
    /// </summary>
    private Boolean Declarations(IReadOnlyList<MarkupNode> nodes, Lex lex)
    {
        foreach (var node in nodes)
        {
            if (node is not MarkupElement element)
            {
                continue;
            }

            ElementDefinition definition;
            try
            {
                definition = it.ResolveElement(module, element);
                if (definition.Handler == null || definition.Package is not CorePackage ||
                  !RegionStatements.Contains(element.Name))
                {
                    return false;
                }

                it.NormaliseArguments(module, element, definition.Info);
            }
            catch (Exception)
            {
                return false;
            }

            switch (element.Name)
            {
                case "let" or "set":
                    // A named let or set names its variable directly, and its value isn't parsed
                    // here. A typed let or set, or a const let, stays with the interpreter. Both
                    // count an assignment, but only let declares a slot at this level.
                    if (element.GetAttribute("name") != null)
                    {
                        if (element.GetAttribute("type") != null || (element.Name == "let" &&
                          element.GetAttribute("const") != null))
                        {
                            return false;
                        }

                        var name = new ElementRun(it, module, element, definition, null,
                          null).VariableName("name", true);
                        lex.Region.Assign(name);
                        if (element.Name == "let")
                        {
                            lex.Declare(name);
                        }

                        continue;
                    }

                    // Without a name attribute, the element's content is script and is handled
                    // like do.
                    goto case "do";

                case "do":
                {
                    if (element.Name != "do" && (element.GetAttribute("type") != null ||
                      element.GetAttribute("const") != null))
                    {
                        return false;
                    }

                    var content = it.ContentOf(module, element);
                    if (content == null || content.Value.Trim().Length == 0)
                    {
                        continue;
                    }

                    var parsed = it.GetParse(module, content, Interpreter.ParseMode.
                      Statements);
                    // In a let, every top-level assignment declares. In a do inside a code module,
                    // only a plain = declares, so a += updates an existing name. For example, "a =
                    // 1; b += 2" declares a and b in a let, but only a in such a do. Other
                    // assignments are only counted.
                    var initial = element.Name == "let";
                    var script = element.Name == "do" && module.IsCode;
                    foreach (var node2 in parsed.Nodes)
                    {
                        // A bare call could be a function that writes a loop
                        // variable through the scope, which the region's slots
                        // would never see.
                        if (node2 is CallNode { Callee: IdentifierNode })
                        {
                            return false;
                        }

                        Vet(node2, lex);
                        CountAssignments(node2, lex.Region);
                        if (node2 is AssignmentNode { Target: VariableNode or
                          IdentifierNode } assignment)
                        {
                            if (initial || (script && assignment.Operator == "="))
                            {
                                lex.Declare(assignment.Name);
                            }
                        }
                    }

                    continue;
                }

                case "return":
                {
                    if (!PlainReturn(element))
                    {
                        return false;
                    }

                    // A return whose value builds an HTML, style or source block stays
                    // interpreted. A plain return's value is only vetted for lambdas.
                    VetAttribute(element, "value", lex);
                    continue;
                }

                case "if" or "elif" or "else" or "while":
                {
                    // The branch or loop body gets its own nested Lex, so the names it declares
                    // are hidden from the enclosing level.
                    var inner = new Lex(lex.Region, lex);
                    lex.Children[element] = inner;
                    if (!Declarations(element.Children, inner))
                    {
                        return false;
                    }

                    continue;
                }

                case "for":
                {
                    var inner = new Lex(lex.Region, lex);
                    lex.Children[element] = inner;
                    // The in expression is vetted against the outer Lex, because it is read before
                    // the loop's own names exist. Example: each="$k, $v" declares k and v in the
                    // inner Lex and counts one assignment for each.
                    var each = element.GetAttribute("each")?.ValueText;
                    if (each == null || element.GetAttribute("in") == null)
                    {
                        return false;
                    }

                    VetAttribute(element, "in", lex);
                    foreach (var name2 in each.Split(',').Select(text => text.Trim().
                      TrimStart('$')).Where(text => text.Length > 0))
                    {
                        lex.Region.Assign(name2);
                        inner.Declare(name2);
                    }

                    var at = element.GetAttribute("at")?.ValueText?.Trim().TrimStart(
                      '$');
                    if (!String.IsNullOrEmpty(at))
                    {
                        lex.Region.Assign(at!);
                        inner.Declare(at!);
                    }

                    // The loop slot is reserved only when the element's text might mention it.
                    if (ReadsLoop(element))
                    {
                        lex.Region.Assign("loop");
                        inner.Declare("loop");
                    }

                    if (HasEcho(element))
                    {
                        // An echo anywhere inside the loop gets a slot declared under this fixed
                        // name. The name isn't counted as an assignment.
                        inner.Declare(" loop item");
                    }

                    if (!Declarations(element.Children, inner))
                    {
                        return false;
                    }

                    continue;
                }
            }
        }

        return true;
    }

    #endregion

    #region Methods

    private void VetAttribute(MarkupElement e, String name, Lex lex)
    {
        var text = e.GetAttribute(name)?.Value;
        if (text == null)
        {
            return;
        }

        try
        {
            // The attribute is parsed as a single expression, and only its lambdas are recorded.
            Vet(it.GetParse(module, text, Interpreter.ParseMode.Expression).Root, lex);
        }
        catch (Exception)
        {
            // The attribute stays in the regular path; a value that won't even
            // parse isn't something a slot could make faster.
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Searches child elements at any depth, not only direct children.
    /// </summary>
    private static Boolean HasEcho(MarkupElement e)
    {
        return e.ChildElements.Any(c => c.Name == "echo" || HasEcho(c));
    }

    /// <summary>
    /// The value is read with the enclosing fn, if there is one, as its owner. A block that builds
    /// but carries an error still counts as plain.
    /// </summary>
    private static Boolean PlainReturn(MarkupElement e)
    {
        var owner = e.Ancestors().FirstOrDefault(a => a.Name == "fn");
        var text = e.GetAttribute("value")?.Value;
        var block = ComponentScript.HtmlBlock(owner, text);
        if (block != null && block.Error == null)
        {
            return false;
        }

        block = ComponentScript.StyleBlock(owner, text);
        if (block != null && block.Error == null)
        {
            return false;
        }

        block = ComponentScript.SourceBlock(owner, text);
        return block == null || block.Error != null;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Conservative: true whenever the element's source text contains "loop" anywhere, for example
    /// in $looped, and also when the span can't be read. A false positive only costs an extra slot.
    /// </summary>
    private Boolean ReadsLoop(MarkupElement e)
    {
        var source = module.Source?.Text;
        if (source == null || e.Span.Start < 0 || e.Span.End > source.Length)
        {
            return true;
        }

        return source.AsSpan(e.Span.Start, e.Span.Length).Contains("loop".AsSpan(),
          StringComparison.Ordinal);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Builds a child scope holding the current slot values, for an element the interpreter runs
    /// inside a region. Example: with x set to 1 in the outer level and 2 in an inner one, only 2
    /// is declared. Slots still Unset are left out.
    /// </summary>
    private static Scope Materialize(Env env, Lex? lex)
    {
        if (lex == null)
        {
            return env.Scope;
        }

        var scope = env.Scope.Child();
        var declared = new HashSet<String>(StringComparer.Ordinal);

        // Innermost first, the order the interpreter's own scopes give their names in (a misspelt
        // name is offered the first of two as near); a name an inner level holds hides the outer one.
        for (Lex? level = lex; level != null; level = level.Parent)
        {
            foreach (var entry in level.Slots)
            {
                var value = env.Slots[entry.Value].Value;
                if (value != Unset && declared.Add(entry.Key))
                {
                    scope.Declare(entry.Key, value, false);
                }
            }
        }

        return scope;
    }

    /// <summary>
    /// Runs each time a block is entered, so a let from the previous loop iteration doesn't show as
    /// set. Slots owned by enclosing levels are not touched.
    /// </summary>
    private static void Reset(Cell[] slots, Int32[] own)
    {
        for (var index = 0; index < own.Length; index++)
        {
            slots[own[index]].O = Unset;
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// The interpreter's fallback. Outside a region it uses the current scope directly, and inside
    /// one it uses a scope that Materialize builds fresh on every run.
    /// </summary>
    private Statement Interpreted(MarkupElement e, Lex? lex)
    {
        if (lex == null)
        {
            return (env, chain) => it.ExecuteElement(e, env.Scope, module,
              chain, true);
        }

        return (env, chain) => it.ExecuteElement(e, Materialize(env, lex), module,
          chain, true);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Unresolved or non-core elements, names the switch doesn't know, builders that return null,
    /// and exceptions at compile time are all handed back to the interpreter through Refuse. Only
    /// statements that compiled are wrapped by Guarded.
    /// </summary>
    private Statement? CompileStatement(MarkupElement e, Lex? lex)
    {
        Statement? plain;
        try
        {
            var definition = it.ResolveElement(module, e);
            if (definition.Handler == null || definition.Package is not CorePackage)
            {
                return Refuse(e, lex);
            }

            it.NormaliseArguments(module, e, definition.Info);
            plain = e.Name switch
            {
                "do" => Statements(e, lex, false, module.IsCode),
                "let" => LetOrSet(e, definition, lex, true),
                "set" => LetOrSet(e, definition, lex, false),
                "if" => If(e, lex),
                "elif" => Elif(e, lex),
                "else" => Else(e, lex),
                "while" => While(e, lex),
                "for" => For(e, definition, lex),
                "break" => Leave(new BreakSignal { Module = module,
                  Offset = e.Span.Start }),
                "continue" => Leave(new ContinueSignal { Module = module,
                  Offset = e.Span.Start }),
                "return" => Return(e, lex),
                _ => null
            };
        }
        catch (Exception)
        {
            return Refuse(e, lex);
        }

        return plain != null ? Guarded(e, plain) : Refuse(e, lex);
    }

    #endregion

    #region Methods

    /// <summary>
    /// The signal object is built once at compile time, and the same instance becomes pending on
    /// every run.
    /// </summary>
    private static Statement Leave(ControlSignal signal)
    {
        return (_, _) =>
        {
            Interpreter.Pending = signal;
            return null;
        };
    }

    private Statement Refuse(MarkupElement e, Lex? lex)
    {
        // echo is the one element that can go back to the interpreter without giving up the
        // region.
        if (lex != null && e.Name != "echo")
        {
            lex.Region.Refused = true;
        }

        return Interpreted(e, lex);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Turns runtime exceptions from a compiled statement into script failures. The listed runtime
    /// faults go to env.Fail. Errors that Interpreter.Wrap maps are rethrown at this statement. Any
    /// other exception propagates unchanged.
    /// </summary>
    private Statement Guarded(MarkupElement e, Statement inner)
    {
        return delegate(Env env, Boolean? chain)
        {
            try
            {
                return inner(env, chain);
            }
            catch (InvalidCastException exception)
            {
                // With no failure recorded, or a sticky one, an invalid cast is treated as a plain
                // statement failure.
                if (env.Failure == null || env.Failure.Sticky())
                {
                    return env.Fail(e, module);
                }

                // An ArgumentException takes this same path, but only while a non-sticky failure
                // is recorded. If FailInStatement gives a signal, the failure is cleared, the
                // exception is kept in Behind and the signal becomes pending. If it gives none,
                // the statement is skipped and the chain passes through unchanged.
                var signal = it.FailInStatement(env.Failure, env.Scope, module, env.In, e);
                if (signal != null)
                {
                    env.Failure.Clear();
                    env.Behind = exception;
                    Interpreter.Pending = signal;
                    return null;
                }

                return chain;
            }
            catch (ArgumentException exception) when (env.Failure != null &&
              !env.Failure.Sticky())
            {
                // A type name that isn't there, a cast the runtime refused:
                // deterministic, so the parser's warning stands and the program
                // carries on, which is what it always did.
                var signal = it.FailInStatement(env.Failure, env.Scope, module, env.In, e);
                if (signal != null)
                {
                    env.Failure.Clear();
                    env.Behind = exception;
                    Interpreter.Pending = signal;
                    return null;
                }

                return chain;
            }
            catch (IndexOutOfRangeException)
            {
                return env.Fail(e, module);
            }
            catch (NullReferenceException)
            {
                return env.Fail(e, module);
            }
            catch (OverflowException)
            {
                return env.Fail(e, module);
            }
            catch (DivideByZeroException)
            {
                return env.Fail(e, module);
            }
            catch (KeyNotFoundException)
            {
                return env.Fail(e, module);
            }
            catch (DecoderFallbackException)
            {
                return env.Fail(e, module);
            }
            catch (Exception other) when (Interpreter.Wrap(other) != null)
            {
                // An error, or a host's failure (a missing file...) as the script error it stands
                // for, is placed at the statement as the interpreter places it, so a try around it
                // catches it and sees its line.
                throw StatementError(other, e);
            }
        };
    }

    #endregion

    #region Methods

    /// <summary>
    /// Resolves the element again on each call and builds a fresh ElementRun from it.
    /// </summary>
    private ElementRun Run(MarkupElement e, Scope? scope, Boolean? chain = null)
    {
        return new ElementRun(it, module, e, it.ResolveElement(module, e), scope, chain);
    }

    /// <summary>
    /// A missing attribute gives null. An attribute written without a value, such as a bare flag,
    /// always evaluates to True. Any other value is compiled as an expression.
    /// </summary>
    private Expr? Attribute(MarkupElement e, String name, Lex? lex)
    {
        var attribute = e.GetAttribute(name);
        if (attribute == null)
        {
            return null;
        }

        if (attribute.Value == null)
        {
            return _ => Boxes.True;
        }

        return Text(attribute.Value, lex);
    }

    private Expr? Text(DecodedText text, Lex? lex)
    {
        var parsed = it.GetParse(module, text, Interpreter.ParseMode.Expression);
        return Compile(parsed.Root, new EvalContext(module, text), lex);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Without a region, each run gets a new child scope. Inside one, the children are compiled
    /// against the Lex that Declarations stored for this element. A missing Lex throws, because
    /// both passes must walk the same elements.
    /// </summary>
    private Func<Env, ControlSignal?> Body(MarkupElement e, Lex? lex)
    {
        if (lex == null)
        {
            var body = ScopeBody(e);
            return env => body(env.Scope.Child());
        }

        var inner = lex.Child(e) ?? throw new InvalidOperationException(
          "A block the region didn't see.");
        var statements = e.Children.OfType<MarkupElement>().Select(child =>
          CompileStatement(child, inner)!).ToArray();
        var own = inner.Own;
        return env =>
        {
            Reset(env.Slots, own);
            return RunStatements(statements, env);
        };
    }

    #endregion

    #region Methods

    /// <summary>
    /// Assignments are compiled through Assignment with the declare flags, and other expressions
    /// run only for their effects. Empty content is a no-op for do, but gives null for let or set,
    /// so those are refused. A bare identifier call anywhere makes the whole element null. The
    /// statements returned never pass a chain result on.
    /// </summary>
    private Statement? Statements(MarkupElement e, Lex? lex, Boolean declare, Boolean declareNew)
    {
        var text = it.ContentOf(module, e);
        if (text == null || text.Value.Trim().Length == 0)
        {
            return e.Name == "do" ? (_, _) => null : null;
        }

        var parsed = it.GetParse(module, text, Interpreter.ParseMode.Statements);
        var ctx = new EvalContext(module, text);
        var all = new List<Action<Env>>();
        foreach (var node in parsed.Nodes)
        {
            if (node is AssignmentNode assignment)
            {
                all.Add(Assignment(assignment, ctx, lex, declare, declareNew));
            }
            else
            {
                // A bare callee is resolved by the interpreter itself at run
                // time, so it stays where it is.
                if (node is CallNode { Callee: IdentifierNode })
                {
                    return null;
                }

                var expr = Compile(node, ctx, lex);
                all.Add(env => expr!(env));
            }
        }

        var statements = all.ToArray();
        // With one statement, the loop over the array is skipped.
        if (statements.Length == 1)
        {
            var only = statements[0];
            return (env, _) =>
            {
                only(env);
                return null;
            };
        }

        return (env, _) =>
        {
            for (var i = 0; i < statements.Length; i++)
            {
                statements[i](env);
            }

            return null;
        };
    }

    #endregion
}

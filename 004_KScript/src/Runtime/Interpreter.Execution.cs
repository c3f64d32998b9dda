using KScript.Metadata;
using KScript.Projects;
using KScript.Runtime.Timing;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;

namespace KScript.Runtime;

/// <summary>
/// The execution engine for KScript markup scripts.
/// </summary>
public sealed partial class Interpreter
{
    /// <summary>
    /// Works out what an exception means to the user. Almost everything a script does goes through
    /// the platform (files, the network, dates, rendering), and so it arrives as a .NET exception,
    /// which a console user has no use for at all. This maps each one they can plausibly meet to a
    /// script-level cause and the channel to catch it by, such as a <c>FileNotFound</c> from a
    /// missing file rather than "Could not find file '...'."
    /// </summary>
    internal static KScriptException? Wrap(Exception ex)
    {
        switch (ex)
        {
            // Order matters in this switch. FileNotFound and DirectoryNotFound must come before
            // IOException, PlatformNotSupported before NotSupported, and the unwrapping
            // InvalidOperationException case before the general one. Otherwise the more general
            // case would take them first.
            case KScriptException kScriptException: return kScriptException;
            // An InvalidOperationException that only carries a script error hands back the script
            // error itself.
            case InvalidOperationException wrapped when wrapped.InnerException is KScriptException inner: return inner;
            case FileNotFoundException missingFile:
                string? name = missingFile.FileName;
                return new KScriptException(name is { Length: > 0 } ? $"There is no file at '{name}'." : missingFile.Message, "FileNotFound", ex);
            case DirectoryNotFoundException missingFolder:
                // When the platform message doesn't match the expected shape, the platform's own
                // message is kept.
                Match parent = MissingFolderPath.Match(missingFolder.Message);
                return new KScriptException(parent.Success ? $"There is no file at '{parent.Groups[1].Value}': a folder in that path doesn't exist." : missingFolder.Message, "FileNotFound", missingFolder);
            case UnauthorizedAccessException access: return new KScriptException(access.Message, "Access", access);
            case IOException io: return new KScriptException(io.Message, "IO", io);
            case HttpRequestException http: return new KScriptException(http.Message, "Network", http);
            case TaskCanceledException slow: return new KScriptException("The request timed out.", "Timeout", slow);
            case FormatException format: return new KScriptException(format.Message, "Format", format);
            case OverflowException overflow: return new KScriptException(overflow.Message, "Type", overflow);
            case ArgumentException bad: return new KScriptException(bad.Message, "Argument", bad);
            case InvalidOperationException operation: return new KScriptException(operation.Message, "Error", operation);
            case PlatformNotSupportedException platform: return new KScriptException(platform.Message, "Platform", platform);
            case NotSupportedException unsupported: return new KScriptException(unsupported.Message, "Platform", unsupported);
            // Null leaves the exception unmapped, so the caller decides what to do with it.
            default: return null;
        }
    }

    public int Run(Module module)
    {
        TimingFrame? timing = Timings.Phase("run", module.Path);
        try
        {
            return RunOnItsThread(module);
        }
        finally
        {
            timing?.Leave();
        }
    }

    /// <summary>
    /// Runs the script on a thread of its own with a large stack, so deeply recursive scripts do
    /// not overflow the platform's default. The calling thread meanwhile runs whatever work the
    /// script hands back to it through <see cref="InvokeOnStartingThread"/>, until the script ends.
    /// </summary>
    private int RunOnItsThread(Module module)
    {
        // A run started from inside a running script stays on the thread it is already on and
        // keeps the queue already in place.
        if (onRunThread)
        {
            return RunHere(module);
        }

        int result = 0;
        ExceptionDispatchInfo? failure = null;
        BlockingCollection<Action> queue = new();

        Thread thread = new(() =>
        {
            onRunThread = true;
            startingThread = queue;
            try
            {
                result = RunHere(module);
            }
            catch (Exception ex)
            {
                failure = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                onRunThread = false;
                startingThread = null;
                // This ends the consuming loop on the starting thread. Without it that loop would
                // block forever once the script is done, and the outer Join would never be
                // reached.
                queue.CompleteAdding();
            }
        }, RunStackSize);

        thread.Start();

        // The starting thread stays in this loop for the whole run, serving work sent through
        // InvokeOnStartingThread, and leaves it only once the run thread has closed the queue.
        foreach (Action work in queue.GetConsumingEnumerable())
        {
            work();
        }

        thread.Join();
        // The script's failure is rethrown on the caller's thread with its original stack trace.
        failure?.Throw();

        return result;
    }

    /// <summary>
    /// Runs work on the thread the run was started from, which drains a queue for as long as the
    /// script runs, and waits for it, rethrowing whatever it threw. When no run is under way on
    /// this thread, or its queue is already closed, the work runs at once on the calling thread.
    /// </summary>
    public void InvokeOnStartingThread(Action work)
    {
        BlockingCollection<Action>? queue = startingThread;
        // A closed queue means the drain loop has already ended, and adding to it would throw, so
        // the work runs on the calling thread instead.
        if (queue == null || queue.IsAddingCompleted)
        {
            work();

            return;
        }

        ExceptionDispatchInfo? failure = null;

        using ManualResetEventSlim done = new();
        queue.Add(() =>
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                failure = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                done.Set();
            }
        });

        // Blocks the script's thread until the starting thread has run the work, so the work's
        // effects and errors are seen in order.
        done.Wait();
        failure?.Throw();
    }

    /// <summary>
    /// Runs the script, then its entry function, then waits for every spawned call to finish. An
    /// exit gives its code; a break or continue that escaped every loop is reported as an error.
    /// </summary>
    private int RunHere(Module module)
    {
        // Only the outermost run with a debugger creates the debug stack, and only that run clears
        // it again.
        bool debugging = Options.Debugger != null && debugStack.Value == null;
        if (debugging)
        {
            debugStack.Value = new Debugging.DebugStack(module);
        }

        try
        {
            RunModule(module);
            int code = RunEntryFunction(module);
            // This is reached only when the script and its entry function finish normally. An exit
            // or an error returns without waiting for spawned calls.
            WaitForSpawned();

            return code;
        }
        catch (ExitSignal exit)
        {
            return exit.Code;
        }
        catch (ControlSignal signal) when (signal is BreakSignal || signal is ContinueSignal)
        {
            // A stray break or continue becomes a syntax error placed where the signal came from.
            throw OutsideLoop(signal, module);
        }
        finally
        {
            if (debugging)
            {
                debugStack.Value = null;
            }

            // Logs are flushed on every path, including exits and errors.
            Host.FlushLogs();
        }
    }

    /// <summary>
    /// Calls the project's entry function when the script declares it at its top level, handing it
    /// the host's arguments when it takes a parameter. A whole-number result within range is the
    /// exit code; anything else is 0.
    /// </summary>
    private int RunEntryFunction(Module module)
    {
        string name = EntryScript.FunctionName(module.Directory);

        // Only a function declared directly under this module's root counts as the entry. A nested
        // declaration, or one brought in from another script, does not.
        if (module.Globals == null || !module.Globals.HasOwn(name) || !module.Globals.TryGet(name, out object? value)
            || value is not UserFunction entry || entry.Module != module || entry.Element.Parent != module.Root)
        {
            return 0;
        }

        // At most one parameter may lack a default, because the entry is only ever given the
        // single list of host arguments.
        if (entry.Parameters.Count(parameter => !parameter.HasDefault) > 1)
        {
            int? located = entry.Element.GetAttribute("name")?.Value?.SourceSpan.Start;
            throw Located(new KScriptException(EntryScript.TooManyParameters(name), "Argument"), module, located ?? entry.Element.Span.Start);
        }

        object?[] args = entry.Parameters.Count == 0 ? Array.Empty<object?>() : new object?[] { Host.Arguments.Cast<object>().ToList() };
        object? result = Call(entry, args, null, module.Globals, module);

        // A bool result gives 0. So does a whole number outside the int range, such as 3000000000.
        if (result is bool || !WholeNumbers.TryWhole(result, out BigInteger whole) || !(whole >= int.MinValue) || !(whole <= int.MaxValue))
        {
            return 0;
        }

        return (int)whole;
    }

    /// <summary>The error for a <c>break</c> or <c>continue</c> that is not inside any loop, placed where the signal came from.</summary>
    internal static KScriptException OutsideLoop(ControlSignal signal, Module module)
    {
        return Located(new KScriptException(ContentRules.OutsideLoop(signal is BreakSignal ? "break" : "continue"), "Syntax"), signal.Module ?? module, signal.Offset);
    }

    public int RunFile(string path)
    {
        return Run(Load(path));
    }

    /// <summary>Runs a script given as text, for hosts that have no script file to give.</summary>
    public int RunText(string text, string? path = null)
    {
        return Run(LoadText(text, path));
    }

    internal void RunModule(Module module)
    {
        // The Running check is what breaks an import cycle. A script that imports one still
        // running sees whatever that script has declared so far.
        if (module.HasRun || module.Running)// Import cycles and shared dependencies run once.
            return;

        module.Running = true;
        TimingFrame? timing = Timings.Recorder?.Enter(TimingKind.Script, module.DisplayName, module.Path);

        try
        {
            ConfigValue.PrepareProject(Host, module.Directory);

            module.ProjectExtensions = ProjectExtensionsFor(module);

            // Package-source exports go into the outer scope and the script's globals into the
            // inner one, so a script's own declaration shadows a package's.
            Scope scope = new(module.ProjectExtensions?.NativeScope);
            module.Globals = new Scope(scope);

            // A copy of the list is iterated, so the package collection may change while the
            // sources run.
            foreach (KScriptPackage package in module.packages.ToList())
            {
                DeclarePackageSources(module, package, scope);
            }

            foreach (VariableDefinition variable in module.Variables.Values)
            {
                module.Globals.Declare(variable.Name, variable.Value.Invoke(this, module), isConst: false);
            }

            if (module.IsPackageRoot)
            {
                ExecuteElement(module.Root, module.Globals, module, null);
            }
            else
            {
                ExecuteNodes((module.Root.Children), module.Globals, module);
            }

            // Exports are read after the body has run, so they hold the final values.
            CollectExports(module);
        }
        catch (KScriptException error) when (!error.HasLocation)
        {
            // A compiled statement gives its error an offset only: it is placed here, in the
            // module the offset was read in.
            throw Located(error, module, null);
        }
        finally
        {
            timing?.Leave();
            // This runs even when the script failed, so a failed script is not run again by a
            // later import.
            module.Running = false;
            module.HasRun = true;
        }
    }

    /// <summary>
    /// Runs a package's source files into the scope before the script itself, in the order the
    /// manifest lists them, and lets the script refer to the functions and constants they declare.
    /// Nothing is run for a script that is itself one of the package's sources.
    /// </summary>
    private void DeclarePackageSources(Module module, KScriptPackage package, Scope scope)
    {
        if (package.Sources.Count == 0) { return; }

        // A script inside the package's own source folder doesn't run its package's sources, which
        // would otherwise run it again.
        if (PackageSource.IsSource(module.Path) && module.Path!.StartsWith(Path.Combine(PackageSource.Root, package.Name), StringComparison.Ordinal)) { return; }

        List<string> sourceFiles = ProjectModelFiles(module.Directory);
        string? self = module.Path != null ? Path.GetFullPath(module.Path) : null;
        if (self != null && package.Sources.Any(candidate => candidate.ProjectCopy(sourceFiles) == self)) { return; }

        foreach (PackageSource source in package.Sources)
        {
            // The project's own copy of the source, when the project keeps one, is run in place of the one the package supplies.
            string? projectCopy = source.ProjectCopy(sourceFiles);

            // Modules loaded earlier are reused by path, so a source shared by several scripts is
            // loaded only once.
            if (!modulesByPath.TryGetValue(projectCopy ?? source.Path, out Module? imported))
            {
                imported = projectCopy != null ? Load(projectCopy) : LoadText(source.Text, source.Path);
            }

            imported.PackageOrigin = source;

            RunModule(imported);

            foreach (KeyValuePair<string, object?> export in imported.Exports)
            {
                // An export already bound to the very same value is left alone rather than
                // declared again.
                if (scope.TryGet(export.Key, out object? existing) && ReferenceEquals(existing, export.Value)) { continue; }

                scope.Declare(export.Key, export.Value, isConst: false);
            }
        }
    }

    /// <summary>
    /// The project file paths of the sources a package lists in its manifest, read once per project. A project whose configuration cannot be read has none.
    /// </summary>
    private List<string> ProjectModelFiles(string? directory)
    {
        if (directory == null) { return new List<string>(); }

        List<string>? cached;
        // The configuration is read outside the lock. Two threads may both read it, and the last
        // one's list is kept.
        lock (projectModelFiles) { if (projectModelFiles.TryGetValue(directory, out cached)) { return cached; } }

        List<string> files;
        try { files = ProjectConfig.FindAndLoad(directory)?.ModelFiles() ?? new List<string>(); }
        catch (ProjectConfigException) { files = new List<string>(); }

        lock (projectModelFiles) { projectModelFiles[directory] = files; }

        return files;
    }

    /// <summary>
    /// Collects the exports of a script: its top-level declarations, and any top-level <c>let</c>
    /// marked <c>const</c>.
    /// </summary>
    private void CollectExports(Module module)
    {
        // A package root exports nothing.
        if (module.IsPackageRoot) { return; }
        foreach (var e in module.Root.ChildElements)
        {
            string? name = e.GetAttributeValue("name")?.Trim().TrimStart('@', '$');
            if (name == null)
            {
                continue;
            }

            // The && binds tighter than the ||, so only a let needs const="true". Every other
            // declaration is exported by its kind alone.
            bool exported = Declarations.Contains(e.Name) || e.Name == "let" && (Values.ParseBool(e
                .GetAttributeValue("const")) ?? false);
            if (exported && module.Globals!.TryGet(name, out var value))
            {
                module.Exports[name] = value;
            }
        }
    }

    internal void ImportScript(MarkupElement element, Scope scope, Module module)
    {
        if (!module.ScriptImports.TryGetValue(element, out var imported))
        {
            return;
        }

        RunModule(imported);
        Extensions.Import(module, imported);

        // An aliased import declares none of the exported names in the scope.
        if (element.GetAttribute("as") != null)
        {
            return;
        }

        DeclareExports(imported, element.GetAttributeValue("names"), scope);
    }

    /// <summary>Copies the named exports, or all of them, from an imported module into the scope.</summary>
    private static void DeclareExports(Module imported, string? names, Scope scope)
    {
        // A leading @ or $ is stripped from each requested name, and names left empty are dropped.
        IEnumerable<string> selected = names != null ? NameList.Names(names).Select(name => name.TrimStart('@', '$')).Where(name => name.Length > 0) : imported.Exports.Keys;

        foreach (string name in selected)
        {
            if (!imported.Exports.TryGetValue(name, out object? value))
            {
                string? closest = Spelling.Closest(name, imported.Exports.Keys);
                throw new KScriptException($"{imported.DisplayName} doesn't export '{name}'." + (closest is not null ? $" Did you mean {closest}?" : string.Empty) + " Scripts export their top-level <fn> functions, <const> values, <enum>s, <type>s, <error>s, <model>s and <job>s.", "Import");
            }

            if (!scope.TryGet(name, out object? existing) || !ReferenceEquals(existing, value))
            {
                // Functions and types are never declared constant. Other values keep the constness
                // they had in the exporting script.
                scope.Declare(name, value, isConst: !(value is ICallable || value is IDeclaredType) && imported.Globals!.IsConst(name));
            }
        }
    }

    /// <summary>Evaluates markup children in order, throwing a control signal that escapes them.</summary>
    public void ExecuteChildren(MarkupElement parent, Scope scope, Module module)
    {
        ExecuteNodes(parent.Children, scope, module);
    }

    public void ExecuteNodes(IReadOnlyList<MarkupNode> nodes, Scope scope, Module module)
    {
        ControlSignal? p0 = ExecuteNodesSignalled(nodes, scope, module, scratch: false);
        if (p0 != null)
        {
            throw p0;
        }
    }

    /// <summary>
    /// The body of a user function. The fast executor runs it when it can, compiling it once into
    /// <paramref name="compiled"/>, and hands back what it returned; otherwise the statements run one by one.
    /// </summary>
    internal ControlSignal? ExecuteBody(IReadOnlyList<MarkupNode> nodes, Scope scope, Module module, ref FastBlocks.Compiled? compiled, out object? returned, string[]? parameters = null)
    {
        Compilation mode = Options.Compile;

        // The fast executor is used only when the body has no leading imports to run first. The
        // import scan is done only on the statement-by-statement path.
        if ((module.ScriptImports.Count == 0 || nodes.Count > 0 && nodes[0] is MarkupElement first && first.Name != "import")
            && mode != Compilation.Off && Options.Debugger == null && module.Interpreter == this)
        {
            FastBlocks fast = module.Fast ??= new FastBlocks(this, module);
            FastBlocks.Compiled? current = compiled;
            // The body is compiled again when the module's executor was replaced or the compile
            // mode changed since it was last compiled.
            if (current == null || current.Fast != fast || current.Mode != mode)
            {
                compiled = current = new FastBlocks.Compiled(fast, mode, fast.GetFunction(nodes, parameters));
            }

            // A null block means the executor can't take this body, so the statements run one by
            // one.
            if (current.Block != null)
            {
                return current.Block.RunFunction(scope, out returned);
            }
        }

        returned = null;

        return ExecuteNodesSignalled(nodes, scope, module, scratch: true);
    }

    /// <summary>The fast executor's block for the body of a user function, exactly as <see cref="ExecuteBody"/> would run it, or null when it would not run it (no block, the executor off or recompiled since, a debugger attached, or imports before the body's first statement).</summary>
    internal FastBlocks.Block? CompiledBody(IReadOnlyList<MarkupNode> nodes, Module module, FastBlocks.Compiled? compiled)
    {
        Compilation mode = Options.Compile;

        // These conditions must match ExecuteBody's, or this would report a block that ExecuteBody
        // doesn't run.
        if (compiled != null && compiled.Block != null && compiled.Mode == mode && mode != Compilation.Off && Options.Debugger == null && module.Interpreter == this)
        {
            FastBlocks? fast = module.Fast;
            if (fast != null && compiled.Fast == fast)
            {
                if (module.ScriptImports.Count == 0)
                {
                    return compiled.Block;
                }

                if (nodes.Count > 0 && nodes[0] is MarkupElement first && first.Name != "import")
                {
                    return compiled.Block;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The shared work of running a body: its leading imports, then the fast executor when it takes the body; otherwise the declarations that are hoisted to the body's top, then each statement in turn, returning the control signal that ends it.
    /// </summary>
    internal ControlSignal? ExecuteNodesSignalled(IReadOnlyList<MarkupNode> nodes, Scope scope, Module module, bool scratch = false)
    {
        int start = 0;
        if (module.ScriptImports.Count > 0)
        {
            // Non-element nodes between imports are passed over, and the scan stops at the first
            // element that is not an import.
            for (; start < nodes.Count; start++)
            {
                if (nodes[start] is MarkupElement import)
                {
                    if (import.Name != "import") { break; }

                    ExecuteElement(import, scope, module, null);
                }
            }
        }

        // The fast path is taken only when the import scan consumed nothing. Otherwise the
        // statement loop starts after the imports.
        if (start == 0 && Options.Compile != Compilation.Off && Options.Debugger == null && module.Interpreter == this
            && (module.Fast ??= new FastBlocks(this, module)).Get(nodes, scratch) is { } block)
        {
            return block.Run(scope);
        }

        // Whether this body has declarations to hoist, worked out once per body.
        bool hoists = module.DeclaringBodies.GetValue(nodes, body => new StrongBox<bool>(body.Any(node => node is MarkupElement element && (IsFunctionDeclaration(module, element) || IsTypeDeclaration(module, element))))).Value;
        HashSet<string>? declared = null;

        // Hoisting happens in three passes: first all functions, then types, then extensions.
        // Types can then use any function in the body, and extensions any type, wherever they are
        // written.
        if (hoists)
        {
            foreach (MarkupNode node in nodes)
            {
                if (node is not MarkupElement e || !IsFunctionDeclaration(module, e)) { continue; }

                try
                {
                    string name = DeclareFunction(e, scope, module).Name;
                    declared ??= new HashSet<string>(StringComparer.Ordinal);
                    // Two functions with the same name in one body are an error, not a silent
                    // replacement.
                    if (!declared.Add(name))
                    {
                        int? located = e.GetAttribute("name")?.Value?.SourceSpan.Start;
                        throw new KScriptException($"A function named '{name}' is already declared.", "Syntax") { Offset = located, OffsetModule = !located.HasValue ? null : module };
                    }
                }
                catch (KScriptException exception)
                {
                    throw Located(exception, module, e.Span.Start);
                }
            }

            foreach (MarkupNode node in nodes)
            {
                if (node is not MarkupElement element || !IsTypeDeclaration(module, element) || IsExtension(module, element)) { continue; }

                ExecuteElement(element, scope, module, null);
            }

            foreach (MarkupNode node in nodes)
            {
                if (node is MarkupElement element && IsExtension(module, element))
                {
                    ExecuteElement(element, scope, module, null);
                }
            }
        }

        bool? chain = null;
        for (int i = start; i < nodes.Count; i++)
        {
            if (nodes[i] is not MarkupElement element) { continue; }

            // Hoisted declarations are not run again here, and they end any if/elif chain, so an
            // elif after one doesn't continue the chain before it.
            if (hoists && (IsFunctionDeclaration(module, element) || IsTypeDeclaration(module, element))) { chain = null; continue; }

            chain = ExecuteElement(element, scope, module, chain, true);

            // A signal raised by the statement ends the body here. It is cleared first so it is
            // not picked up again by an outer body.
            ControlSignal? signal = Pending;
            if (signal != null)
            {
                Pending = null;

                return signal;
            }
        }

        return null;
    }

    /// <summary>A <c>&lt;fn&gt;</c> the core package defines, which is hoisted to the top of its body.</summary>
    internal bool IsFunctionDeclaration(Module module, MarkupElement e)
    {
        return e.Name == "fn" && module.DefinitionOf(e)?.Package is CorePackage;
    }

    private static bool IsExtension(Module module, MarkupElement e) => e.Name == "extend" && module.DefinitionOf(e)?.Package is CorePackage;

    /// <summary>A declaration that is run ahead of the other statements of its body: a core <c>&lt;type&gt;</c>, <c>&lt;enum&gt;</c>, <c>&lt;error&gt;</c> or <c>&lt;extend&gt;</c>, one its definition marks as hoisted, and a <c>&lt;job&gt;</c> or <c>&lt;event&gt;</c> of the KScript.Queue package.</summary>
    private bool IsTypeDeclaration(Module module, MarkupElement e)
    {
        string name = e.Name;
        bool declares = name == "type" || name == "enum" || name == "error" || name == "extend";

        if (declares && module.DefinitionOf(e)?.Package is CorePackage)
        {
            return true;
        }

        if (module.DefinitionOf(e)?.Hoisted ?? false)
        {
            return true;
        }

        if (e.Name == "job" || e.Name == "event")
        {
            return module.DefinitionOf(e)?.Package?.Name == "KScript.Queue";
        }

        return false;
    }

    /// <summary>The public entry, for callers outside the executor, which run an element as a statement of its own.</summary>
    public bool? ExecuteElement(MarkupElement e, Scope scope, Module module, bool? chain)
    {
        return ExecuteElement(e, scope, module, chain, false);
    }

    /// <summary>Stops at a statement for the debugger, except at imports, <c>else</c>, an <c>elif</c> that continues a chain, and the declarations run ahead of a body along with what they contain.</summary>
    private void DebugStatement(MarkupElement e, Scope scope, Module module, bool? chain)
    {
        Debugging.DebugStack? stack = debugStack.Value;
        if (stack == null)
        {
            return;
        }

        string name = e.Name;
        // An elif is a stop only when it is actually tested. When the chain has already been
        // taken, chain is true and the debugger skips it.
        if (name == "import" || name == "else" || (e.Name == "elif" && chain.GetValueOrDefault()) || IsTypeDeclaration(module, e) || IsExtension(module, e))
        {
            return;
        }

        MarkupElement? parent = e.Parent;
        if (parent != null && (IsTypeDeclaration(module, parent) || IsExtension(module, parent)))
        {
            return;
        }

        stack.Top.At(module, e, scope);
        Options.Debugger!.Statement(this, stack);
    }

    /// <summary>
    /// Tells the debugger about an error once, as it is thrown, and hands the error back.
    /// </summary>
    internal KScriptException DebugThrown(KScriptException error)
    {
        // An error rethrown through several frames is reported to the debugger only the first
        // time.
        if (Options.Debugger != null && debugStack.Value is { } stack && stack.LastThrown != error)
        {
            stack.LastThrown = error;
            Options.Debugger.Thrown(this, stack, error);
        }

        return error;
    }

    /// <summary>
    /// Declares a <c>&lt;fn&gt;</c> in a scope: <c>name</c>, <c>generics</c>, <c>params</c> and
    /// <c>value</c>, the expression that gives its result.
    /// </summary>
    internal UserFunction DeclareFunction(MarkupElement e, Scope scope, Module module, IReadOnlyList<TypeCatch>? typeCatches = null, object? receiver = null)
    {
        // A leading @ on the name is dropped.
        string? name = e.GetAttributeValue("name")?.Trim().TrimStart('@');
        if (string.IsNullOrEmpty(name))
        {
            throw new KScriptException("<fn> needs a name, such as <fn name=\"greet\" params=\"who\">.", "Syntax");
        }

        IReadOnlyList<string> generics = Generics.Names(e.GetAttributeValue("generics"), out string? genericsProblem);
        if (genericsProblem != null)
        {
            throw new KScriptException(genericsProblem, "Syntax") { Offset = e.GetAttribute("generics")?.Value?.SourceSpan.Start };
        }

        List<Parameter> parameters = Parameter.ParseList(e.GetAttributeValue("params"), out string? problem, generics);
        if (problem != null)
        {
            throw new KScriptException(problem, "Syntax") { Offset = e.GetAttribute("params")?.Value?.SourceSpan.Start };
        }

        ExprNode? body = null;
        EvalContext context = default;
        DecodedText? value = e.GetAttribute("value")?.Value;
        if (value != null)
        {
            body = GetParse(module, value, ParseMode.Expression, false).Root;
            context = new EvalContext(module, value);
        }

        UserFunction declared = new(name, parameters, e, body, context, scope, module, e.Documentation) { TypeCatches = typeCatches, Receiver = receiver };

        // Functions are declared non-constant, so a later declaration with the same name may
        // replace this one.
        scope.Declare(name, declared, isConst: false);

        return declared;
    }

    /// <summary>
    /// <c>spawn</c> runs a function on its own background thread: the statement moves on at once and
    /// the call's value is discarded (there is nobody to give it to). An error in a spawned call goes
    /// to <see cref="KScriptHost.Error"/>.
    /// </summary>
    internal void Spawn(ICallable fn, IReadOnlyList<object?> args, Module module)
    {
        Thread thread = new(() =>
        {
            // A control signal escaping the call is dropped; any other error is reported to the host.
            try { Call(fn, args, null, null, module); }
            catch (ControlSignal) { }
            catch (Exception ex)
            {
                ErrorReport.Write(Host.Error, ex);
            }
        }, maxStackSize: 16 * 1024 * 1024) { IsBackground = true, Name = $"kscript spawn {fn.Name}" };
        lock (spawned)
        {
            spawned.Add(thread);
        }

        thread.Start();
    }

    private void WaitForSpawned()
    {
        while (true)
        {
            Thread? next;
            lock (spawned)
            {
                // The list is scanned again after every join, because a spawned call may itself
                // spawn more.
                next = spawned.FirstOrDefault((t) => t.IsAlive);
            }
            if (next == null) { break; }

            next.Join();
        }
    }

    /// <summary>
    /// Counts one step, and only rarely does anything else: a step count is one comparison, and the limit against the clock and the cancellation are behind it.
    /// </summary>
    internal void Step()
    {
        long count = ++steps;

        // The smallest step still needing either answer below, so this is the step's whole overhead
        // until then: a count and a comparison.
        if (count >= stepStop)
        {
            StepCheck();
        }
    }

    /// <summary>
    /// Everything <see cref="Step"/> postpones: the runaway limit, which it reports the instant it is
    /// crossed, and the deadline and the cancellation, which are only looked at every 1024 steps and
    /// so may be a little late.
    /// </summary>
    internal void StepCheck()
    {
        long count = steps;
        long? limit = Options.MaxSteps;
        stepLimit = limit.GetValueOrDefault(long.MaxValue);

        if (limit.HasValue && count > limit.Value)
        {
            // Counts only rise, so without this a handler that keeps running after a reported limit would be told again the step after.
            stepStop = count + 1;
            throw new KScriptException($"The script took more than {limit.Value:N0} steps. Is there an endless loop?", "Limit");
        }

        // The deadline and the cancellation are rate-limited to one look every 1024 steps.
        bool slow = count >= stepDue;

        if (slow)
        {
            // Rounds up to the next multiple of 1024 above the count, so the deadline and the
            // cancellation are looked at on steps 1024, 2048 and so on. For example, a count of
            // 1500 gives (1500 | 1023) + 1 = 2048, and a count of 1024 also gives 2048.
            stepDue = (count | 1023) + 1;
        }

        // The next step this needs a thought about at all: the limit if one is set (so it is reported on the step it is crossed), or the next step a slow check is due.
        stepStop = limit.HasValue && limit.Value + 1 < stepDue ? limit.Value + 1 : stepDue;

        if (slow)
        {
            Options.Cancellation.ThrowIfCancellationRequested();

            if (Options.Timeout is { } bound && DateTime.UtcNow - started > bound)
            {
                throw new KScriptException($"The script ran for more than {bound.TotalSeconds:0.#} seconds.", "Limit");
            }
        }
    }
}

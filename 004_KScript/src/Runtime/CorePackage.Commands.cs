/*
 * Defines the core package's commands, variables and helpers for errors, item lists and retries.
 * Each command and variable is registered on a PackageBuilder with a signature, description,
 * result type and callback. The callbacks read their arguments through a CallContext and reach the
 * outside world through the host. Environment values come from three layers: the project's
 * configured environment, the process environment and per-run overrides. The $env map and @env()
 * stack these layers in different orders.
 */
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

public sealed partial class CorePackage : KScriptPackage
{
    /// <summary>
    /// Builds an error type from an &lt;error&gt; element. It rejects names that aren't capitalized
    /// or that reuse a built-in type, a status outside 100–599, and fields that share a name with
    /// the members every error already has.
    /// </summary>
    private static ErrorType DeclareError(ElementRun run)
    {
        string name = run.VariableName("name", true)!;
        // The message suggests the capitalized spelling, so name="timeout" is answered with
        // Timeout.
        if (!char.IsUpper(name[0]))
            throw run.Error($"Error type names start with a capital letter, so catch can tell them from variables: {char.ToUpperInvariant(name[0])}{name[1..]}.", "name", "Syntax");
        if (ErrorTypes.BuiltIn.ContainsKey(name))
            throw run.Error($"{name} is a built-in error type. Give yours another name, and extend it: <error name=\"My{name}\" extends=\"{name}\">.", "name", "Syntax");
        int? status = null;
        string? raw = run.Raw("status");
        if (raw != null)
        {
            // The raw text is trimmed before parsing, so status=" 404 " gives 404, while "600" or
            // "abc" throws.
            if (!int.TryParse(raw.Trim(), out int parsed) || parsed is < 100 or > 599)
                throw run.Error($"status=\"{raw}\" isn't an HTTP status. Use a number from 100 to 599, such as 404.", "status", "Syntax");
            status = parsed;
        }
        // The record first gathers the element's field declarations through Shapes.AddFields, so
        // the reserved-name check below can inspect them.
        RecordType fields = new(name, run.Raw("description"), ExtraKeys.Error, run.Scope, run.Module);
        Shapes.AddFields(run, fields);
        // FirstOrDefault means only the first clashing field is reported, even when several clash.
        string? reserved = fields.Fields.Select(f => f.Name).FirstOrDefault(f => f is "type" or "line" or "file" or "message" or "cause" or "status" or "column");
        if (reserved != null)
            throw run.Error($"'{reserved}' is part of every error, so <error name=\"{name}\"> can't have a field with that name.", "fields", "Syntax");
        string? extends = run.Raw("extends")?.Trim();
        // An empty extends attribute is treated as absent, so the parent falls back to "Error".
        if (extends is { Length: 0 }) extends = null;
        ErrorType the = new(name, extends ?? "Error", status, run.Raw("description"),
                            run.Element.GetAttribute("message")?.Value, fields, run.Scope, run.Module)
        {
            DeclarationOffset = run.Element.NameSpan.Start,
        };
        // Parent is read only when the named parent resolves in the current scope, and the result
        // is discarded.
        if (extends != null && ErrorTypes.Find(extends, run.Scope) != null)
            _ = the.Parent;
        return the;
    }

    /// <summary>
    /// Each finally element runs in list order, each in its own new child scope, so names it
    /// declares stay out of the enclosing scope and the next block.
    /// </summary>
    private static void RunFinally(ElementRun run, List<MarkupElement> finallies)
    {
        foreach (MarkupElement fin in finallies) run.RunElementChildren(fin, run.Scope.Child());
    }

    /// <summary>
    /// Turns the &lt;item&gt; children of an element into a list or a map. Every child is checked
    /// to be &lt;item&gt; before any value is evaluated, so a stray element throws before any item
    /// has run.
    /// </summary>
    private static object? Items(ElementRun run, MarkupElement parent)
    {
        List<MarkupElement> items = parent.ChildElements.ToList();
        foreach (MarkupElement item in items)
        {
            if (item.Name != "item")
                throw new KScriptException($"Only <item> can go inside <{parent.Name}>, not <{item.Name}>.", "Syntax") { Offset = item.Span.Start, OffsetModule = run.Module };
        }
        // A single keyed item makes the whole result a map, so any unkeyed sibling then throws
        // instead of producing a mixed value.
        if (items.Any(c => c.GetAttribute("key") != null))
        {
            Dictionary<string, object?> map = [];
            foreach (MarkupElement item in items)
            {
                string? key = item.GetAttributeValue("key")
                    ?? throw new KScriptException("Every <item> in a map needs a key, or none of them should have one (for a list).", "Syntax") { Offset = item.Span.Start, OffsetModule = run.Module };
                // This is plain assignment, so a repeated key keeps the value of its last item.
                map[key] = ItemValue(run, item);
            }
            return map;
        }
        return items.Select(c => ItemValue(run, c)).ToList();
    }

    /// <summary>
    /// Resolves one item in order of precedence: nested elements recurse into Items and yield a
    /// nested list or map, then a value attribute is evaluated as an expression, then text content
    /// is filled. Text that reads as a number becomes a double, so "42" gives 42.0 while "4x" stays
    /// a string.
    /// </summary>
    private static object? ItemValue(ElementRun run, MarkupElement item)
    {
        if (item.ChildElements.Any()) return Items(run, item);
        DecodedText? attribute = item.GetAttribute("value")?.Value;
        if (attribute != null)
            return run.Interpreter.EvaluateText(attribute, run.Scope, run.Module);
        DecodedText? content = run.Interpreter.ContentOf(run.Module, item);
        // An item with no value attribute and no content yields an empty string, not null.
        if (content == null) return string.Empty;
        string text = TextLayout.Fill(run.Interpreter, content, run.Scope, run.Module, null, null, 0);
        return Values.TryNumber(text, out double number) ? number : text;
    }

    /// <summary>
    /// Calls work until it succeeds or the retry limit is reached. times must be a whole number
    /// from 1 to 1000, so 2.5, 0 and 1001 all throw.
    /// </summary>
    private static object? Retry(CallContext c)
    {
        double times = c.Num(0);
        if (times < 1 || times != Math.Floor(times) || times > 1000)
            throw c.Error("@retry() needs times: a whole number from 1 to 1000.", "Argument");
        ICallable work = c.Fn(1);
        // Both backoff and when can be passed by position or by name; backoff is converted to
        // seconds through Duration.Seconds.
        double backoff = c.Arg(2, "backoff") is { } b ? Duration.Seconds(b, "backoff") : 0;
        ICallable? when = c.Arg(3, "when") is { } w
            ? w as ICallable ?? throw c.Error("when: takes a function of the error: when: fn(err) => $err.type == 'Timeout'.", "Argument")
            : null;
        // The loop has no exit condition of its own and ends only by returning a result or letting
        // an exception escape.
        for (int attempt = 1; ; attempt++)
        {
            // Work receives the attempt number as a double, starting at 1.
            try { return c.Call(work, (double)attempt); }
            catch (KScriptException e) when (attempt < times && (when == null || Values.Truthy(c.Call(when, e.ToValue()))))
            {
                if (backoff > 0)
                    Task.Delay(TimeSpan.FromSeconds(backoff), c.Interpreter.Options.Cancellation).GetAwaiter().GetResult();
            }
        }
    }

    private static void RegisterCommands(PackageBuilder p)
    {
        p.Command("set_exchange_rate", "from: currency, to: currency, rate: number",
            "Sets a rate for this run. One unit of from buys rate units of to. Overrides the project's money.exchange_rates entry for this direction.",
            "null", c =>
        {
            // The rate argument is passed on unconverted; checking it is left to
            // MoneyExchangeRates.Set.
            MoneyExchangeRates.Set(c.Host, Values.ToStr(c.Arg(0, "from")), Values.ToStr(c.Arg(1, "to")), c.Arg(2, "rate"));
            return null;
        }, "@set_exchange_rate(from: 'EUR', to: 'GBP', rate: 0.80)");
        p.Command("now", "", "The current date and time.", "date", c => c.Host.Now, "@now()->format('d MMMM yyyy')");
        p.Command("today", "", "Today's date, at midnight.", "date", c => c.Host.Now.Date);
        p.Command("range", "start, end?, step?", "Numbers from start up to (not including) end; with one argument, from 0. start..end is the short form when the step is 1.", "list", c =>
        {
            // With one argument that argument is the end and the start is 0, so @range(3) gives 0,
            // 1, 2.
            double start = c.Count > 1 ? c.Num(0) : 0, end = c.Count > 1 ? c.Num(1) : c.Num(0);
            // When no step is given, its sign follows the direction, so @range(5, 1) counts 5, 4,
            // 3, 2. A step pointing the wrong way, as in @range(0, 5, -1), fails the loop test at
            // once and gives an empty list.
            double step = c.Num(2, end >= start ? 1 : -1);
            if (step == 0) throw c.Error("@range() can't have a step of 0.", "Argument");
            List<object?> result = [];
            for (double i = start; step > 0 ? i < end : i > end; i += step)
            {
                result.Add(i);
                // The check runs after each add, so the error fires on the 10,000,001st element.
                if (result.Count > 10_000_000) throw c.Error("The range is too large.", "Limit");
            }
            return result;
        });
        p.Command("uuid", "v?: int, name?: string, namespace?: string", "A new UUID. Version 4 (the default) is random. Version 7 starts with the time, so newer ones sort later and sit together in a database index; its .timestamp gives the time back. Version 8 is custom: with a name it is a SHA-256 hash of the namespace and the name, so the same name always gives the same UUID; without one it starts with the time, so newer ones sort later.", "uuid", c =>
            UuidValue.New(c.Int(0, 4), c.Arg(1) == null ? null : c.Str(1), c.Arg(2) == null ? null : c.Str(2), new DateTimeOffset(c.Host.Now)),
            "@uuid().version");
        p.Command("retry", "times: number, work: fn, backoff?: duration, when?: fn",
            "Calls work, and calls it again when it throws, up to times calls in all; returns what it returns, or throws the last error. backoff waits between calls; when, given the error, says whether to try again: `@retry(3, fn() => @api($url), backoff: 1s, when: fn(err) => $err.type == 'Timeout')`. Work is given the attempt, 1 for the first.",
            "any", Retry,
            "<fn name=\"flaky\" params=\"attempt: int\">\n" +
            "  <if test=\"$attempt lt 3\"><throw message=\"busy\" type=\"Timeout\" /></if>\n" +
            "  <return value=\"'worked on try ' + $attempt\" />\n" +
            "</fn>\n" +
            "<echo>{ @retry(3, @flaky) }</echo>");
        p.Command("min", "values...", "The smallest of the arguments (or of one list).", "any", c => MinMax(c, true));
        p.Command("max", "values...", "The largest of the arguments (or of one list).", "any", c => MinMax(c, false));
        p.Command("char_of", "code: number", "The character with this character code: @char_of(65) is A.", "string", c => char.ConvertFromUtf32(c.Int(0)));
        // Command returns a registration whose Info is kept so the next two lines can set
        // properties on it after registration.
        CallableInfo inject = p.Command("inject", "model?, from?, can?", "The record of a model that the route being answered holds. As the default of an input, post: Post = @inject(), it reads the model from the input's type and takes the route's {post}; from: names another route parameter. On its own it is given the model: @inject(Post). can: names an ability the model's policy must allow, @inject(can: read), and answers 403 when it doesn't. What a caller passes always wins over the default.",
            "any", Injection.Inject,
            "<import package=\"KScript.Data\" />" +
            "<model name=\"Post\"><field name=\"title\" type=\"string\" /></model>" +
            "<type name=\"PostCard\"><construct><field name=\"post\" type=\"Post\" default=\"@inject()\" /></construct></type>").Info;
        inject.KeepsBareWords = true;
        inject.Role = CallableRole.Injection;
        p.Command("env", "name, default?", "An environment variable, or default when it isn't set.", "string", c =>
        {
            string name = c.Str(0);
            object? fallback = c.Arg(1);
            // A per-run override wins outright, even over the process environment. An override
            // mapped to null returns the default rather than reading the process.
            if (c.Host.EnvironmentOverrides?.TryGetValue(name, out string? set) ?? false) return set ?? fallback;
            object? fromEnvironment() => c.Host.EnvironmentVariable(name);
            object? value = fromEnvironment();
            if (value == null)
            {
                // Without a real variable, the project's configured environment stands in for one.
                if (c.Host.ConfigEnvironment?.TryGetValue(name, out string? configured) ?? false) value = configured;
                value ??= fallback;
            }
            return value;
        });
    }

    private static object? MinMax(CallContext c, bool min)
    {
        // A lone list argument is compared element by element, so @min([3, 1, 2]) and @min(3, 1,
        // 2) both give 1.
        IReadOnlyList<object?> all = c.Count == 1 && Values.Unwrap(c.Arg(0)) is List<object?> list ? list : c.Args;
        var all2 = all.ToList();
        // With no values at all, the result is null rather than an error.
        if (all2.Count == 0) return null;
        // On ties, <= and >= keep the earlier value, so the first of several equal values wins for
        // both min and max.
        return all2.Aggregate((a, b) => min ? (Values.Compare(a, b, "min") <= 0 ? a : b) : (Values.Compare(a, b, "max") >= 0 ? a : b));
    }

    private static void RegisterVariables(PackageBuilder p)
    {
        p.Variable("args", "list", "The command line arguments after the script path.",
            (i, _) => i.Host.Arguments.Cast<object?>().ToList());
        p.Variable("env", "map", "Environment variables: $env.HOME, $env['PATH'].", (i, _) =>
        {
            // Keys ignore case on Windows, where $env.path and $env.PATH name the same variable,
            // and are case-sensitive elsewhere.
            Dictionary<string, object?> env = new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            // A project's .env files, then the process environment over them.
            if (i.Host.ConfigEnvironment != null)
                foreach (KeyValuePair<string, string> pair in i.Host.ConfigEnvironment) env[pair.Key] = pair.Value;
            // With HideEnvironment set, the map holds only the configured values and the
            // overrides.
            if (!i.Host.HideEnvironment)
                foreach (KeyValuePair<string, string> pair in i.ProcessEnvironment()) env[pair.Key] = pair.Value;
            // Then the values a program supplied for this run: they win, and one set to null
            // takes its name away, so $env reads empty rather than falling back.
            if (i.Host.EnvironmentOverrides != null)
                foreach (KeyValuePair<string, string?> pair in i.Host.EnvironmentOverrides)
                    if (pair.Value == null) env.Remove(pair.Key);
                    else env[pair.Key] = pair.Value;
            return env;
        });
        p.Variable("os", "map", "The computer: $os.name (windows, macos or linux), $os.user, $os.machine, $os.home, $os.temp, $os.separator, $os.newline.",
            (i, _) => new Dictionary<string, object?>
        {
            ["name"] = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsLinux() ? "linux" : "other",
            ["user"] = Environment.UserName, ["machine"] = Environment.MachineName,
            ["home"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ["temp"] = Path.GetTempPath(), ["separator"] = Path.DirectorySeparatorChar.ToString(), ["newline"] = Environment.NewLine,
        }).WithFields(("name", "string", "The operating system: windows, macos or linux (other elsewhere)."), ("user", "string", "The name of the user running the script."), ("machine", "string", "The computer's name."), ("home", "string", "The user's home folder."), ("temp", "string", "The folder for temporary files."), ("separator", "string", "The folder separator in paths: / or \\."), ("newline", "string", "The line ending: \\n, or \\r\\n on Windows."));
        p.Variable("script", "map", "This script: $script.path, $script.dir, $script.name.", (_, m) =>
            new Dictionary<string, object?> { ["path"] = m.Path, ["dir"] = m.Directory, ["name"] = m.Path != null ? Path.GetFileName(m.Path) : null })
            .WithFields(("path", "string", "The full path of this script file, or null when it has no file."), ("dir", "string", "The folder this script is in."), ("name", "string", "This script's file name, such as tidy.kscript, or null when it has no file."));
    }
}

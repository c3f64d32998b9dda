/*
 * Registers terminal scripting features with a PackageBuilder: prompting elements (input, picker,
 * menu, confirm, pause), screen and styling commands, a progress element with its progress_bar
 * method and fields, a Markdown echo format, and labelled output elements. Register is the entry
 * point and calls RegisterOutput and RegisterExamples. The prompting handlers share Prompt for the
 * prompt text and Read for the answer. They retry a bad answer up to the Attempts bound and
 * declare the accepted value in the run's scope under the into variable. The output elements all
 * render through Write, which builds a CliOutput over a StringWriter and then sends the finished
 * string to the host's output or error stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KScript.Metadata;
using KScript.Output;
using KScript.Runtime;

namespace KScript.Terminal;

/// <summary>Prompts, menus, colours and typed output for terminal scripts.</summary>
public sealed class TerminalPackage : KScriptPackage
{
    /// <summary>
    /// Retry bound for the prompting loops. Picker, Menu and Confirm stop after 100 failed answers.
    /// Input's checks run at attempts 0 through 100, so it accepts up to 101 answers before it
    /// throws.
    /// </summary>
    private const int Attempts = 100;

    public override string Name => "KScript.Terminal";
    public override string Description => "Prompts, menus, colours, Markdown, and artisan-style labels, tasks and tables for terminal scripts.";

    /// <summary>
    /// Registration order is the elements and commands first, then the output elements, the
    /// markdown echo format and finally the examples.
    /// </summary>
    protected override void Register(PackageBuilder p)
    {
        // The handler is Input. The attribute's Type list also admits 'float', which Input
        // converts as a number.
        p.Element(
                new ElementInfo("input",
                    "Asks for a line of input and stores it. The element text is the prompt. With `type`, the answer is converted and asked again until it fits.",
                    ContentKind.Text,
                    new AttributeInfo("into", AttributeKind.Variable, "The variable that receives the answer.", required: true),
                    new AttributeInfo("type", AttributeKind.Enum, "Convert the answer: string (the default), int, number, bool, email, handle, uuid or password. A password is never echoed back.") { Type = "'string'|'int'|'number'|'float'|'bool'|'email'|'handle'|'uuid'|'password'" },
                    new AttributeInfo("default", AttributeKind.Expression, "The value used when the answer is empty (or input has ended)."),
                    new AttributeInfo("secret", AttributeKind.Bool, "true hides what is typed. type=\"password\" hides it too and keeps the answer as a password."),
                    new AttributeInfo("error", AttributeKind.Text, "What to say when the answer doesn't fit the type.")
                ) { Context = ElementContext.OutsideEvaluation, HtmlWins = true, Example = "<input into=\"name\">What's your name? </input>\n<input into=\"age\" type=\"int\">Age: </input>" },
                Input);
            // The handler is Picker. must_exist is read with a default of true, so paths must
            // exist unless it is set to no.
            p.Element(
                new ElementInfo("picker", "Asks for a file or folder path, and asks again until it exists.", ContentKind.Text,
                    new AttributeInfo("into", AttributeKind.Variable, "The variable that receives the path.", required: true),
                    new AttributeInfo("type", AttributeKind.Enum, "What to ask for: folder (the default) or file.") { Type = "folder|file" },
                    new AttributeInfo("must_exist", AttributeKind.Bool, "no accepts paths that don't exist yet."),
                    new AttributeInfo("error", AttributeKind.Text, "What to say when the path doesn't exist.")) { Context = ElementContext.OutsideEvaluation, Example = "<picker into=\"folder\">Which folder? </picker>" },
                Picker);
            // The handler is Menu. With multiple, into and at receive lists instead of single
            // values.
            p.Element(
                new ElementInfo("menu", "Shows a numbered list and stores the chosen item. The element text is the title.", ContentKind.Text,
                    new AttributeInfo("into", AttributeKind.Variable, "The variable that receives the chosen item.", required: true),
                    new AttributeInfo("options", AttributeKind.Expression, "The choices: a list, or a map (the key is shown, the value is stored).", required: true),
                    new AttributeInfo("at", AttributeKind.Variable, "A variable for the chosen position, from 0 (a list of positions with multiple)."),
                    new AttributeInfo("multiple", AttributeKind.Bool, "true lets the answer pick several, such as 1, 3: the variable is then a list of the chosen items, in the menu's order.")) { Context = ElementContext.OutsideEvaluation, HtmlWins = true, Example = "<menu into=\"choice\" options=\"['Settings', 'Exit']\">What next?</menu>\n<menu into=\"toppings\" options=\"['Cheese', 'Ham', 'Olives']\" multiple=\"true\">Toppings?</menu>" },
                Menu);
            // This registers the element with an inline handler and declares the progress_bar
            // type, whose advance method and fields are registered just below.
            p.Element(
                new ElementInfo("progress",
                    "Shows a progress bar for work done in steps, and stores it: $bar->advance() moves it on. The element text is its label. At a terminal it is redrawn in place; piped output gets one line when it is done.",
                    ContentKind.Text,
                    new AttributeInfo("into", AttributeKind.Variable, "The variable that receives the bar.", required: true),
                    new AttributeInfo("total", AttributeKind.Expression, "How many steps there are, such as $files->count().", required: true)) { Context = ElementContext.OutsideEvaluation, HtmlWins = true, DeclaresType = "progress_bar",
                Example = "<let name=\"files\" value=\"['a.csv', 'b.csv', 'c.csv']\" />\n<progress into=\"bar\" total=\"$files->count()\">Importing</progress>\n<for each=\"file\" in=\"$files\">\n  <do>$bar->advance()</do>\n</for>" },
                run =>
                {
                    // The total is evaluated as an expression and converted to a number. The
                    // argument hint tells ToNumber which element and attribute to name if
                    // conversion fails.
                    double total = Values.ToNumber(run.Eval("total"), run.Module.ArgumentHint("progress", "total"));
                    // A total of 0 is allowed. Negative totals and NaN are rejected as Argument
                    // errors that point at the total attribute.
                    if (total < 0 || double.IsNaN(total)) throw run.Error($"<progress> needs a total of 0 or more, not {Values.FormatNumber(total)}.", "total", "Argument");
                    // The bar's label is the trimmed element text, or "Working" when the element
                    // has no content.
                    run.Scope.Declare(run.VariableName("into", true), new ProgressBar(run.Host, run.HasContent ? run.Text().Trim() : "Working", total));
                    return null;
                });

        // The call is forwarded to the ProgressBar's own TryCallMethod under the name "advance",
        // and null is returned if that method reports no result. The cast assumes the target is a
        // ProgressBar.
        p.Method("progress_bar", "advance", "by?: number", "Moves the bar on by a number of steps (1 by default) and returns it. Reaching the total finishes the bar.", "progress_bar",
            (t, c) => ((ProgressBar)t).TryCallMethod(c, "advance", out object? r) ? r : null);
        p.Field("progress_bar", "current", "number", "How many steps are done.");
        p.Field("progress_bar", "total", "number", "How many steps there are.");
        p.Field("progress_bar", "label", "string", "The bar's label.");

        // The handler is Confirm. The default attribute also changes which letter is capitalised
        // in the [y/n] hint.
        p.Element(
                new ElementInfo("confirm", "Asks a yes/no question and stores true or false.", ContentKind.Text,
                    new AttributeInfo("into", AttributeKind.Variable, "The variable that receives the answer.", required: true),
                    new AttributeInfo("default", AttributeKind.Bool, "The answer when nothing is typed.")
                ) { Context = ElementContext.OutsideEvaluation, Example = "<confirm into=\"sure\">Delete the files?</confirm>" },
                Confirm);
            // On a redirected host the element does nothing, so escape codes never reach a pipe or
            // file.
            p.Element(
                new ElementInfo("clear", "Clears the terminal.", ContentKind.Empty) { Context = ElementContext.OutsideEvaluation, Example = "<clear />\n<echo>A fresh screen</echo>" },
                run =>
                {
                    if (run.Host.IsInteractive)
                    {
                        // When ClearScreen throws IOException, the ANSI sequences for erasing the
                        // display and moving the cursor home are written instead.
                        try { run.Host.ClearScreen(); }
                        catch (IOException) { run.Host.Write("\x1b[2J\x1b[H"); }
                    }
                    return null;
                });
            p.Element(
                new ElementInfo("pause", "Waits for a key press (or Enter when input is piped). The element text is the prompt.", ContentKind.Text) { Context = ElementContext.OutsideEvaluation, Example = "<pause>Press any key to continue...</pause>" },
                run =>
                {
                    // Unlike the other prompts, this text is written as it is, without Prompt's
                    // trailing-space rule.
                    string prompt = run.HasContent ? run.Text() : "Press any key to continue...";
                    run.Host.Write(prompt);
                    if (run.Host.IsInteractive)
                    {
                        // At a terminal any single key continues. If reading a key throws
                        // InvalidOperationException, a whole line is read instead.
                        try { run.Host.ReadKey(); }
                        catch (InvalidOperationException) { run.Host.ReadLine(); }
                    }
                    else run.Host.ReadLine();
                    // A newline is written after the key or line, so whatever is printed next
                    // starts on a fresh line.
                    run.Host.WriteLine(string.Empty);
                    return null;
                });
            p.Command("color", "text, color", "Text in a colour: red, green, yellow, blue, magenta, cyan, white, gray (or a bright_ one). Plain text when the output isn't a terminal.", "string",
                c =>
                {
                    var host = c.Host;
                    string text = c.Str(0);
                    string name = c.Str(1);
                    // Ansi.Colour maps a colour name to its code and returns null for an unknown
                    // name. That null becomes an Argument error listing the accepted names.
                    string? code = Ansi.Colour(name);
                    if (code is null) throw c.Error($"Unknown colour '{c.Str(1)}'. Use one of: {string.Join(", ", Ansi.ColourNames)}.", "Argument");
                    return Ansi.Style(host, text, code);
                }, "<echo>{ @color('Done', 'green') }</echo>");
            // These commands pass ANSI SGR codes: 1 bold, 2 dim, 3 italic, 4 underline. Whether
            // the codes are actually emitted is left to Ansi.Style and the host.
            p.Command("bold", "text", "Bold text.", "string", c => Ansi.Style(c.Host, c.Str(0), "1"));
            p.Command("dim", "text", "Dimmed text.", "string", c => Ansi.Style(c.Host, c.Str(0), "2"));
            p.Command("italic", "text", "Italic text.", "string", c => Ansi.Style(c.Host, c.Str(0), "3"));
            p.Command("underline", "text", "Underlined text.", "string", c => Ansi.Style(c.Host, c.Str(0), "4"));
            p.Command("terminal_width", "", "The width of the terminal in characters (80 when it isn't a terminal).", "number",
                c =>
                {
                    // The width is a double, like every script number. A non-interactive host and
                    // an IOException from reading the width both give 80.
                    try { return c.Host.IsInteractive ? c.Host.TerminalWidth : 80.0; }
                    catch (IOException) { return 80.0; }
                });
            p.Command("is_terminal", "", "True when a person is at a terminal, false when input or output is redirected (a pipe, a file, a test). Use it to skip animations and prompts.", "bool", c => c.Host.IsInteractive,
                "<if @is_terminal()><clear /></if>");

        RegisterOutput(p);

        // The Markdown echo format renders with colour only when Ansi.Enabled reports that the
        // host allows it.
        p.EchoFormat("markdown", (text, interpreter) => TerminalMarkdown.Render(text, Ansi.Enabled(interpreter.Host)));

        RegisterExamples(p);
    }

    /// <summary>The artisan-style output elements.</summary>
    private static void RegisterOutput(PackageBuilder p)
    {
        // This local function registers one fixed-label element. Each call captures the label text
        // and its SGR colour code, and the handler passes format: true so the element text is
        // formatted.
        void Label(string name, string label, string code, string description) =>
            p.Element(
                    new ElementInfo(name, description, ContentKind.Text) { Context = ElementContext.OutsideEvaluation, Example = $"<{name}>Saved [report.pdf].</{name}>" },
                    run =>
                    {
                        Write(run, o => o.Label(label, code, run.Text(), format: true));
                        return null;
                    });

        // The codes combine SGR attributes, for example 1;97;44 is bold, bright white text on a
        // blue background.
        Label("info", "INFO", "1;97;44", "Prints the text after a blue INFO label, as kscript's own commands do. [Bracketed] parts are shown bold.");
        Label("success", "DONE", "1;97;42", "Prints the text after a green DONE label.");
        Label("warn", "WARN", "1;30;43", "Prints the text after a yellow WARN label.");

        p.Element(
                new ElementInfo("alert", "Prints the text after a label: type is info (the default), success, warn or error. Errors go to stderr.", ContentKind.Text,
                    new AttributeInfo("type", AttributeKind.Enum, "The label: info, success, warn or error.") { Type = "info|success|warn|error" }
                ) { Context = ElementContext.OutsideEvaluation, Example = "<alert type=\"error\">The file [data.csv] is empty.</alert>" },
                run =>
                {
                    // A missing type gives "info". The value is trimmed and lower-cased, so "WARN
                    // " matches warn, and any unrecognised value also falls through to the info
                    // label.
                    string type = run.Raw("type")?.Trim().ToLowerInvariant() ?? "info";
                    string text = run.Text();
                    switch (type)
                    {
                        case "success": Write(run, o => o.Success(text)); break;
                        case "warn": Write(run, o => o.Warn(text)); break;
                        // Only the error label is sent to the error stream, and only it passes
                        // format: true explicitly.
                        case "error": Write(run, o => o.Error(text, format: true), error: true); break;
                        default: Write(run, o => o.Info(text)); break;
                    }
                    return null;
                });
            p.Element(
                new ElementInfo("heading", "Prints a heading in bold yellow, like the sections of kscript --help.", ContentKind.Text) { Context = ElementContext.OutsideEvaluation, Example = "<heading>Settings:</heading>" },
                run =>
                {
                    Write(run, o => o.Heading(run.Text()));
                    return null;
                });
            p.Element(
                new ElementInfo("detail", "Prints a name, a line of dots and a value: \"  Version ........ 1.2\". The text is the value.", ContentKind.Text,
                    new AttributeInfo("name", AttributeKind.Text, "The name on the left.", required: true)) { Context = ElementContext.OutsideEvaluation, Example = "<detail name=\"Total\">{ 1 + 2 }</detail>" },
                run =>
                {
                    // The name is expanded as a template and the element text becomes the value
                    // column.
                    Write(run, o => o.TwoColumn(run.Template("name"), run.Text()));
                    return null;
                });
            p.Element(
                new ElementInfo("bullets", "Prints each item of a list on its own line, after a ⇂.", ContentKind.Empty,
                    new AttributeInfo("items", AttributeKind.Expression, "The list.", required: true)) { Context = ElementContext.OutsideEvaluation, Example = "<bullets items=\"['routes/web.kscript', 'views/home.html']\" />" },
                run =>
                {
                    object? value = run.Eval("items");
                    // Only a list is accepted. A map or a scalar is a Type error pointing at
                    // items.
                    if (value is not List<object?> items) throw run.Error($"items needs a list, but got {Values.Describe(value)}.", "items", "Type");
                    // Each item is turned into a string with Values.ToStr before printing.
                    Write(run, o => o.Bullets(items.Select(i => Values.ToStr(i))));
                    return null;
                });
            p.Element(
                new ElementInfo("task",
                    "Runs what's inside, then prints \"  name ........ 12ms DONE\" (or FAIL, when it throws: the error goes on to be caught as usual).",
                    ContentKind.Script,
                    new AttributeInfo("name", AttributeKind.Text, "What the task does, such as Copying files.", required: true)) { Context = ElementContext.OutsideEvaluation, Example = "<task name=\"Adding up\">\n  <let name=\"total\" value=\"1 + 2\" />\n</task>" },
                run =>
                {
                    // The name is expanded before the children run, so variables that the children
                    // change do not alter the printed name.
                    string name = run.Template("name");
                    // The stopwatch starts just before the children, so the elapsed time covers
                    // only their execution.
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    bool ok = false;
                    // The finally block prints the task line whether or not the children throw. ok
                    // is still false after an exception, so the line shows FAIL, and the exception
                    // keeps propagating once the line is written.
                    try
                    {
                        run.RunChildren();
                        ok = true;
                    }
                    finally
                    {
                        Write(run, o => o.TaskLine(name, ok, clock.Elapsed));
                    }
                    return null;
                });
            p.Element(
                new ElementInfo("table",
                    "Prints a list of maps (or of lists) as a table with borders, like kscript queue status. It takes the same rows, columns, align and header as a document's Table.", ContentKind.Empty,
                    new AttributeInfo("rows", AttributeKind.Expression, "The rows: a list of maps (each a row), or a list of lists (the first is the heading row).", required: true),
                    new AttributeInfo("columns", AttributeKind.Expression, "Which values of each map to show, in order: a list of keys ['name', 'age'], or a map from heading to key { Name: 'name' }. Defaults to the first row's keys.") { Type = "rows.item.fields[]" },
                    new AttributeInfo("align", AttributeKind.Expression, "left, center or right for each column, such as ['left', 'right']. Numbers line up right by default."),
                    new AttributeInfo("header", AttributeKind.Bool, "false: no heading row.")) { Context = ElementContext.OutsideEvaluation, Example = "<table rows=\"[{ name: 'Joan', age: 82 }, { name: 'Sam', age: 9 }]\" columns=\"{ Name: 'name', Age: 'age' }\" />" },
                run =>
                {
                    // Rows, optional columns and align, and the header flag (true by default) are
                    // handed to TableArguments.Read. It reports bad arguments through the given
                    // callback as Argument errors.
                    var data = TableArguments.Read(run.Eval("rows"),
                        run.Has("columns") ? run.Eval("columns") : null, run.Has("align") ? run.Eval("align") : null, run.Flag("header", true),
                        (message, argument) => run.Error(message, argument, "Argument"));
                    // Each column's alignment string is mapped to a CliAlign value. "right" and
                    // "center" are recognised, and anything else, including no value, becomes
                    // Left.
                    var align = Enumerable.Range(0, data.ColumnCount).Select(i => data.AlignOf(i) switch
                    {
                        "right" => CliAlign.Right,
                        "center" => CliAlign.Center,
                        _ => CliAlign.Left
                    }).ToList();
                    // Null cells print as empty strings and every other value goes through
                    // Values.ToStr. Each row is materialised as a list to fit Table's
                    // IReadOnlyList parameter.
                    Write(run, o => o.Table(data.Headings, data.Cells.Select(row => (IReadOnlyList<string>)row.Select(v => v is null ? string.Empty : Values.ToStr(v)).ToList()), align));
                    return null;
                });
    }

    /// <summary>Renders an output element into a string, then writes it to the host's output (or its error stream).</summary>
    private static void Write(ElementRun run, Action<Output.CliOutput> write, bool error = false)
    {
        // The writer uses the host output's newline, so rendered lines end the same way as the
        // host's own writes.
        var text = new System.IO.StringWriter { NewLine = run.Host.Out.NewLine };
        // A width is passed only at an interactive terminal. When reading the width throws
        // IOException it stays null, the same as for piped output.
        int? width = null;
        if (run.Host.IsInteractive)
        {
            try { width = run.Host.TerminalWidth; }
            catch (IOException) { }
        }
        // Colour follows the host's UseColour setting, not whether the host is interactive.
        write(new Output.CliOutput(text, run.Host.UseColour, width));
        if (error) run.Host.Error.Write(text.ToString());
        else run.Host.Write(text.ToString());
    }

    /// <summary>
    /// Registers extra usage examples for the progress_bar method and for the style and width
    /// commands, each keyed by its call name.
    /// </summary>
    private static void RegisterExamples(PackageBuilder p)
    {
        p.Examples(("progress_bar->advance", "<progress into=\"bar\" total=\"10\">Copying</progress>\n<do>$bar->advance(4)</do>\n<do>$bar->advance(6)</do>"));
        p.Examples(("@bold", "@bold('Important')"), ("@dim", "@dim('(optional)')"), ("@italic", "@italic('emphasis')"), ("@underline", "@underline('a link')"), ("@terminal_width", "@terminal_width()"));
    }

    /// <summary>The prompt text, with a space added when it ends in a colon or a question mark.</summary>
    private static string Prompt(ElementRun run)
    {
        // A missing prompt becomes an empty string, which is written as nothing.
        string prompt = run.HasContent ? run.Text() : string.Empty;
        // Prompts ending in a non-space character other than a colon or question mark are returned
        // unchanged: "Name" stays "Name".
        if (prompt.Length > 0 && !char.IsWhiteSpace(prompt[^1]) && !prompt.EndsWith(":", StringComparison.Ordinal) && !prompt.EndsWith("?", StringComparison.Ordinal)) return prompt;
        // An empty prompt, or one that already ends in whitespace, is kept as it is. Otherwise a
        // space follows the colon or question mark: "Age:" becomes "Age: ", while "Ready? " is
        // kept.
        return prompt.Length == 0 || char.IsWhiteSpace(prompt[^1]) ? prompt : prompt + " ";
    }

    /// <summary>
    /// The answer to a prompt: a line, read key by key and not echoed back when secret and at a terminal.
    /// Null at the end of the input.
    /// </summary>
    private static string? Read(ElementRun run, bool secret)
    {
        // The secret branch runs only at a terminal. Piped input is read as an ordinary line even
        // when secret is set.
        if (secret && run.Host.IsInteractive)
        {
            var buffer = new System.Text.StringBuilder();
            while (true)
            {
                // Keys are read one at a time and never written back, so nothing typed appears on
                // screen.
                var key = run.Host.ReadKey();
                if (key.Key == ConsoleKey.Enter) break;
                if (key.Key == ConsoleKey.Backspace)
                {
                    // Backspace on an empty buffer does nothing. Other control characters are
                    // dropped, and Enter ends the answer.
                    if (buffer.Length > 0) buffer.Length--;
                }
                else if (!char.IsControl(key.KeyChar)) buffer.Append(key.KeyChar);
            }
            // The Enter key was not echoed, so a newline is written to move past the prompt line.
            // This branch never returns null.
            run.Host.WriteLine(string.Empty);
            return buffer.ToString();
        }
        string? line = run.Host.ReadLine();
        // From a pipe nothing echoed the Enter, so a newline is written (unless the output is TextWriter.Null).
        if (!run.Host.IsInteractive && line is not null && !ReferenceEquals(run.Host.Out, System.IO.TextWriter.Null)) run.Host.WriteLine(string.Empty);
        return line;
    }

    /// <summary>
    /// The handler for input. It declares the answer, or the default, under into and returns null.
    /// </summary>
    private static bool? Input(ElementRun run)
    {
        string into = run.VariableName("into", true);
        // The type is trimmed and lower-cased, and defaults to "string" when the attribute is
        // absent.
        string? type = run.Raw("type")?.Trim().ToLowerInvariant() ?? "string";
        // A password type always hides typing, even when secret is false.
        bool secret = run.Flag("secret", false) || type == "password";
        string prompt = Prompt(run);
        bool hasDefault = run.Has("default");
        // The loop has no bound of its own. The retry limit is enforced by the catch filter and
        // the throw in the semantic branch.
        for (int attempt = 0; ; attempt++)
        {
            run.Host.Write(prompt);
            var input = Read(run, secret);
            // End of input, or an empty answer when a default exists, uses the default. An empty
            // answer with no default goes on to conversion like any other answer.
            if (input is null || (input.Length == 0 && hasDefault))
            {
                // With no default, end of input cannot be answered, so it is an Input error rather
                // than an endless loop.
                if (!hasDefault) throw run.Error($"<input into=\"{into}\"> reached the end of the input with no answer. Give it a default=\"...\".", null, "Input");
                // The default expression is evaluated only at this point, when it is actually
                // used.
                run.Scope.Declare(into, run.Eval("default"));
                return null;
            }
            // Trimmed, except a password, which is kept exactly as it was typed.
            string answer = type == "password" ? input : input.Trim();
            // Types that SemanticTypes does not handle are converted with Values.ConvertTo, and
            // "float" is converted as "number".
            if (!SemanticTypes.IsSemantic(type))
            {
                try
                {
                    run.Scope.Declare(into, Values.ConvertTo(input, type == "float" ? "number" : type, "The answer"));
                    return null;
                }
                catch (KScriptException) when (attempt < Attempts)
                {
                    // The error attribute, when present, replaces the default message. Otherwise
                    // int asks for "a whole number", bool for "yes or no", and every other type
                    // for "a number".
                    run.Host.WriteLine(run.Template("error") ?? $"Please enter {type switch { "int" => "a whole number", "bool" => "yes or no", _ => "a number" }}.");
                }
            }
            else if (SemanticTypes.TryConvert(type, answer, out var converted, out string? reason))
            {
                run.Scope.Declare(into, converted);
                return null;
            }
            else
            {
                // Reaching attempt 100 throws, after 101 rejected answers.
                if (attempt >= Attempts) throw run.Error($"No valid {type} after {Attempts} tries.", null, "Input");
                // The article is chosen only for email, so the message reads "That isn't an email:
                // ..." or "That isn't a uuid: ...".
                run.Host.WriteLine(run.Template("error") ?? $"That isn't {(type == "email" ? "an" : "a")} {type}: {reason}. Try again.");
            }
        }
    }

    /// <summary>
    /// The handler for picker. It resolves the typed path and declares it as a full path under
    /// into.
    /// </summary>
    private static bool? Picker(ElementRun run)
    {
        string into = run.VariableName("into", true);
        // Only the exact text file, after trimming, selects files. Any other value asks for a
        // folder.
        bool file = (run.Raw("type")?.Trim() ?? "folder") == "file";
        bool must = run.Flag("must_exist", true);
        string prompt = Prompt(run);
        for (int attempt = 0; attempt < Attempts; attempt++)
        {
            run.Host.Write(prompt);
            var typed = Read(run, false);
            // There is no default for a picker, so end of input is an Input error.
            if (typed is null) throw run.Error($"<picker into=\"{into}\"> reached the end of the input with no answer.", null, "Input");
            // Whitespace and then surrounding double quotes are removed, so a pasted "C:\My Files"
            // becomes C:\My Files.
            string path = typed.Trim().Trim('"');
            // A leading tilde is replaced by the user profile folder: "~/docs" becomes the profile
            // path followed by "/docs".
            if (path.StartsWith("~", StringComparison.Ordinal)) path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path[1..];
            // Relative paths are resolved against the host's working directory, while rooted paths
            // pass through Path.Combine unchanged. An empty answer stays empty and is rejected
            // below.
            if (path.Length > 0) path = System.IO.Path.GetFullPath(System.IO.Path.Combine(run.Host.WorkingDirectory, path));
            // An answer is accepted when it is non-empty and either existence isn't required or a
            // file or folder, as asked, exists there.
            if (path.Length > 0 && (!must || (file ? File.Exists(path) : Directory.Exists(path))))
            {
                run.Scope.Declare(into, path);
                return null;
            }
            // The message repeats what was typed, not the resolved full path.
            run.Host.WriteLine(run.Template("error") ?? $"There is no {(file ? "file" : "folder")} at '{typed.Trim()}'. Try again.");
        }
        throw run.Error($"No valid path after {Attempts} tries.", null, "Input");
    }

    /// <summary>
    /// The handler for menu. It stores the chosen value, or a list of values with multiple, and
    /// optionally the zero-based position.
    /// </summary>
    private static bool? Menu(ElementRun run)
    {
        string into = run.VariableName("into", true);
        bool multiple = run.Flag("multiple", false);
        var options = run.Eval("options");
        // What's shown, and what it stands for: a map shows its keys and stores their values.
        List<(string Label, object? Value)> choices;
        // A list item that is a map with a "label" key is shown by that label but stores the whole
        // map. Any other item is shown through ToStr and stored as it is.
        if (options is List<object?> items) choices = items.Select(x => (x is Dictionary<string, object?> d && d.TryGetValue("label", out var l) ? Values.ToStr(l) : Values.ToStr(x), x)).ToList();
        else if (options is Dictionary<string, object?> map) choices = map.Select(kv => (kv.Key, kv.Value)).ToList();
        else throw run.Error($"options needs a list or a map, but got {Values.Describe(options)}.", "options", "Type");
        // An empty list or map is rejected before anything is shown.
        if (choices.Count == 0) throw run.Error("The menu has no options.", "options", "Argument");
        string? title = run.HasContent ? run.Text() : null;
        for (int attempt = 0; attempt < Attempts; attempt++)
        {
            // The title and the numbered list, starting from 1, are printed again on every
            // attempt.
            if (title is not null) run.Host.WriteLine(title);
            for (int i = 0; i < choices.Count; i++) run.Host.WriteLine($"  {i + 1}. {choices[i].Label}");
            run.Host.Write(multiple ? "Choose any, such as 1, 3 > " : "> ");
            var answer = Read(run, false);
            // There is no default for a menu, so end of input is an Input error.
            if (answer is null) throw run.Error($"<menu into=\"{into}\"> reached the end of the input with no answer.", null, "Input");
            answer = answer.Trim();
            if (multiple)
            {
                // Several, such as "1, 3" or "Settings, Exit": they are given back in the menu's order, whatever their order in the answer, once each.
                var picked = Picks(answer, choices.Select(c => c.Label).ToList());
                if (picked is not null)
                {
                    run.Scope.Declare(into, picked.Select(i => choices[i].Value).ToList());
                    // Positions are stored as zero-based doubles, matching the order of the chosen
                    // items.
                    if (run.Has("at")) run.Scope.Declare(run.VariableName("at", true), picked.Select(i => (object?)(double)i).ToList());
                    return null;
                }
                run.Host.WriteLine($"Please choose numbers from 1 to {choices.Count}, such as 1, 3.");
                continue;
            }
            int chosen = -1;
            // An in-range number wins over a label match. With options ['3', '1'], the answer "1"
            // picks the first option. Otherwise the first label equal to the answer, ignoring
            // case, is chosen.
            if (int.TryParse(answer, out int number) && number >= 1 && number <= choices.Count) chosen = number - 1;
            else chosen = choices.FindIndex(c => string.Equals(c.Label, answer, StringComparison.OrdinalIgnoreCase));
            if (chosen >= 0)
            {
                run.Scope.Declare(into, choices[chosen].Value);
                // at receives the zero-based position as a double: the answer "2" stores 1.
                if (run.Has("at")) run.Scope.Declare(run.VariableName("at", true), (double)chosen);
                return null;
            }
            run.Host.WriteLine($"Please choose a number from 1 to {choices.Count}.");
        }
        throw run.Error($"No valid choice after {Attempts} tries.", null, "Input");
    }

    /// <summary>The chosen positions, in the menu's order and without repeats; null when any answer doesn't fit (a menu's word matches, like one chosen on its own).</summary>
    private static List<int>? Picks(string answer, List<string> labels)
    {
        // A SortedSet removes repeats and orders the positions: "3, 1, 3" gives [2, 0]
        // deduplicated and sorted as [0, 2].
        var chosen = new SortedSet<int>();
        foreach (string part in answer.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Each part is an in-range number or, failing that, a label compared without case.
            int index = int.TryParse(part, out int number) && number >= 1 && number <= labels.Count ? number - 1
                : labels.FindIndex(l => string.Equals(l, part, StringComparison.OrdinalIgnoreCase));
            // One unmatched part rejects the whole answer, so Menu asks again.
            if (index < 0) return null;
            chosen.Add(index);
        }
        // An answer with no parts, such as an empty line, returns an empty list, and Menu then
        // stores an empty selection.
        return chosen.ToList();
    }

    /// <summary>
    /// The handler for confirm. It declares true or false under into, using the default for blank
    /// input or end of input when one is given.
    /// </summary>
    private static bool? Confirm(ElementRun run)
    {
        string into = run.VariableName("into", true);
        // fallback is null when no default attribute is given, which makes a blank answer invalid
        // and end of input an error.
        bool? fallback = run.Has("default") ? run.Flag("default", false) : null;
        // The capital letter marks the default: [Y/n] for true, [y/N] for false, [y/n] when there
        // is none.
        string choices = fallback == true ? "[Y/n]" : fallback == false ? "[y/N]" : "[y/n]";
        string question = run.HasContent ? run.Text() : "Are you sure?";
        for (int attempt = 0; attempt < Attempts; attempt++)
        {
            run.Host.Write($"{question} {choices} ");
            string? answer = Read(run, false);
            if (answer is null && fallback is null) throw run.Error($"<confirm into=\"{into}\"> reached the end of the input with no answer.", null, "Input");
            // Reaching this test with a null answer implies a fallback exists, because of the
            // throw above, so the null-forgiving Value is set in both cases.
            if (answer is null || (answer.Trim().Length == 0 && fallback is not null))
            {
                run.Scope.Declare(into, fallback!.Value);
                return null;
            }
            // The answer must parse as a boolean and not be blank. A blank answer without a
            // default falls through to the retry message.
            if (Values.ParseBool(answer) is bool b && answer.Trim().Length > 0)
            {
                run.Scope.Declare(into, b);
                return null;
            }
            run.Host.WriteLine("Please answer y or n.");
        }
        throw run.Error($"No valid answer after {Attempts} tries.", null, "Input");
    }
}

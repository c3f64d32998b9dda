/*
 * Registers the test runner's elements and commands with a package builder and implements each of
 * them. When a file's body runs, <describe>, <test>, <before_each> and <after_each> run no tests.
 * They record groups, tests and hooks in the TestSession found from the host, and session.Current
 * tracks the group a <describe>'s children belong to. The checking elements and commands
 * (<expect>, <expect_error>, @assert(), @fail()) throw a KScriptException of type "Assertion" when
 * a check fails, with messages built by Show, Difference and ExplainFalse. <capture> redirects the
 * host's output, and optionally its input, while its body runs. @run_script() runs another file in
 * a new host and interpreter without this package and returns its output, exit code and error as a
 * map.
 */
using System.IO;
using System.Text.RegularExpressions;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Testing;

/// <summary>
/// <c>kscript test</c>'s library: the test elements and the <c>@assert()</c> command.
/// </summary>
public sealed class TestPackage : KScriptPackage
{
    /// <summary>
    /// The type of an error raised by a failed <c>&lt;expect&gt;</c>, <c>&lt;assert&gt;</c> or
    /// <c>@assert()</c>.
    /// </summary>
    public const string AssertionType = "Assertion";

    /// <inheritdoc />
    public override string Name => "KScript.Test";

    /// <inheritdoc />
    public override string Description =>
        "Tests run by kscript test: <test>, <describe>, <expect>, <expect_error>, <capture> and @assert().";

    /// <summary>
    /// The checks accepted by <c>&lt;expect&gt;</c>. Exactly one is given; none or more than one
    /// is a Syntax error.
    /// </summary>
    internal static readonly string[] Matchers = ["equals", "not_equals", "same", "contains", "not_contains", "matches", "type", "count", "count_at_most", "close_to", "has", "throws"];

    /// <summary>The operators whose two sides <c>@assert()</c> shows when a comparison fails.</summary>
    private static readonly HashSet<string> Comparisons = new(StringComparer.Ordinal) { "==", "!=", "===", "!==", "<", "<=", ">", ">=", "in" };

    /// <inheritdoc />
    protected override void Register(PackageBuilder p)
    {
        // Built once and shared by <test> and <describe>. skip is a template, so it can be "true",
        // "false" or free text, and SkipReason sorts these out. only is a flag.
        var skip = new AttributeInfo("skip", AttributeKind.Template,
            "Skip it: skip=\"true\", or a reason such as skip=\"needs a network\".");
        var only = new AttributeInfo("only", AttributeKind.Flag,
            "true runs only the tests marked only in this file, while you work on them.");

        // The handler is Test, which only records the test in the session. The body is kept as the
        // element and run later, once per recorded test.
        p.Element(new("test",
            "A test. Its body runs on its own when kscript test runs the file, and it passes if nothing in it fails. Inside a <for> loop it is one test per item.", ContentKind.Statements,
            [
                new("name", AttributeKind.Template, "What the test checks, shown in the results. In a <for> loop, `{ }` can use the loop's variables.", required: true),
                skip,
                only,
                new("timeout", AttributeKind.Value, "Fail the test if it runs longer than this: 30s, 2m (the default is 10s, or test.timeout in kscript.json). A plain number is seconds.")
                {
                    Type = "duration",
                },
            ])
        {
            Role = ElementRole.Test,
            Context = ElementContext.Statement,
            Example = """
                      <fn name="add" params="a, b" value="$a + $b" />
                      <test name="adds two numbers">
                        <expect value="@add(2, 3)" equals="5" />
                      </test>
                      <for each="n" in="[1, 2, 3]">
                        <test name="doubles {$n}">
                          <expect value="@add($n, $n)" equals="$n * 2" />
                        </test>
                      </for>
                      """,
        }, Test);

        // Describe sets session.Current to the new group while its children run, so tests and
        // hooks inside attach to that group.
        p.Element(new("describe", "A group of tests. Its name goes in front of each test's name, and its <before_each> and <after_each> apply to every test inside.", ContentKind.Statements,
            [
                new("name", AttributeKind.Template, "What the group is about.", required: true),
                skip,
                only,
            ])
        {
            Context = ElementContext.Statement,
            Example = """
                      <describe name="lists">
                        <test name="push adds to the end">
                          <expect value="[1]->push(2)" equals="[1, 2]" />
                        </test>
                      </describe>
                      """,
        }, Describe);

        // Hook with before: true appends to the current group's BeforeEach list. Nothing runs at
        // this point.
        p.Element(new("before_each", "Runs before every test in its file or <describe>, in the test's own scope. Use it to reset shared variables with <set>.", ContentKind.Statements)
        {
            Role = ElementRole.Test,
            Context = ElementContext.Statement,
            Example = """
                      <let name="cart" value="[]" />
                      <before_each>
                        <set name="cart" value="[]" />
                      </before_each>
                      """,
        }, run => Hook(run, before: true));

        // Same as before_each, but the hook goes into the current group's AfterEach list.
        p.Element(new("after_each", "Runs after every test in its file or <describe>, even when the test fails. Use it to tidy up files a test made.", ContentKind.Statements)
        {
            Role = ElementRole.Test,
            Context = ElementContext.Statement,
            Example = """
                      <after_each>
                        <set name="cart" value="[]" />
                      </after_each>
                      """,
        }, run => Hook(run, before: false));

        // Expect treats an attribute as a check only when its name is in Matchers, so a new check
        // needs both an entry here and a name there. within and message are not in Matchers: they
        // only change how a check behaves or reports.
        p.Element(new("expect", "Checks a value and fails the test if the check doesn't hold. Give the value and one check, such as equals=\"5\".", ContentKind.None,
            [
                new("value", AttributeKind.Value, "The value to check.", required: true),
                new("equals", AttributeKind.Value, "It equals this (== for text and numbers, item by item for lists and maps)."),
                new("not_equals", AttributeKind.Value, "It doesn't equal this."),
                new("same", AttributeKind.Value, "It is strictly equal (===): same type and value."),
                new("contains", AttributeKind.Value, "A list has this item, text has this text, or a map has this key."),
                new("not_contains", AttributeKind.Value, "A list doesn't have this item, text doesn't have this text, or a map doesn't have this key."),
                new("matches", AttributeKind.Value, "Text matches this regular expression, such as '^\\d+$'."),
                new("type", AttributeKind.TypeName, "Its type is this.") { Type = "'string'|'number'|'bool'|'list'|'map'|'date'|'fn'|error|null" },
                new("count", AttributeKind.Value, "A list, map or text has this many items or characters."),
                new("count_at_most", AttributeKind.Value, "A list, map or text has at most this many items or characters: `expect(@queries(), count_at_most: 4)`."),
                new("close_to", AttributeKind.Value, "A number is within `within` of this, for maths that floats can't hold exactly: `expect(0.1 + 0.2, close_to: 0.3)`."),
                new("within", AttributeKind.Value, "How far from close_to the number may be (0.000000001 by default): `expect($average, close_to: 4.33, within: 0.01)`."),
                new("has", AttributeKind.Value, "A map has these keys with these values, and may have others; for a list, every item does: `expect($order, has: { status: 'paid' })`. Nested maps are checked the same way."),
                new("throws", AttributeKind.ErrorType, "Working out the value stops with an error of this type, or one that extends it: throws=\"NotFound\"."),
                new("message", AttributeKind.Template, "What to say when it fails, instead of the usual message."),
            ])
        {
            Context = ElementContext.Statement,
            Example = """
                      <expect value="2 + 3" equals="5" />
                      <expect value="$names" contains="'Joan'" />
                      <expect value="$id" matches="'^[a-z0-9-]+$'" />
                      <expect value="'nope'->convert(from: json)" throws="Json" />
                      """,
        }, Expect);

        // Caught errors are filtered in ExpectError, so a failing <expect> inside the body is not
        // mistaken for the expected error.
        p.Element(new("expect_error", "Fails the test unless its body stops with an error. `type` and `contains` check which error; `as` keeps it for more checks.", ContentKind.Statements,
            [
                new("type", AttributeKind.ErrorType, "The error type it should be (or a type that extends it), such as Validation, FileNotFound or an <error>."),
                new("contains", AttributeKind.Template, "Text the error message should contain."),
                new("as", AttributeKind.Name, "A variable for the error (type, message, line, and the fields of <throw>), declared after the element."),
            ])
        {
            Role = ElementRole.Assertion,
            Context = ElementContext.Statement,
            Example = """
                      <expect_error type="Validation" contains="positive">
                        <call fn="set_age" args="-1" />
                      </expect_error>
                      """,
        }, ExpectError);

        // into is required, so Capture can read the variable name without a null check.
        p.Element(new("capture", "Runs its body and keeps what it prints in a variable instead of showing it. `input` gives it lines to read.", ContentKind.Statements,
            [
                new("into", AttributeKind.Variable, "The variable that receives the output (line endings are \\n, without the last one).", required: true),
                new("input", AttributeKind.Value, "What <input> and other prompts read: text, or a list of lines."),
            ])
        {
            Context = ElementContext.Statement,
            Example = """
                      <capture into="out">
                        <call fn="greet" args="'Joan'" />
                      </capture>
                      <expect value="$out" equals="'Hello, Joan!'" />
                      """,
        }, Capture);

        // The assertion error type is passed in with the builder, alongside the commands
        // registered here.
        TestHelpers.Register(p, AssertionType);

        // Throws on every call, so the declared null result is never returned. With no argument it
        // uses a fixed message.
        p.Command("fail", "message?", "Fails the test now.", "null", c => throw new KScriptException(
            c.Has(0) ? c.Str(0) : "@fail() was called.", AssertionType), null);

        // Pairs command names with sample tests showing their use.
        p.Examples(
        [
            ("@with_clock", """
                            <test name="a new year starts on 1 January">
                              <let name="year" value="@with_clock('2027-01-01'->to_date(), fn() => @today().year)" />
                              <expect value="$year" equals="2027" />
                            </test>
                            """),
            ("@with_environment", """
                                  <test name="reads the region from the environment">
                                    <let name="region" value="@with_environment({ REGION: 'eu-west' }, fn() => @env('REGION'))" />
                                    <expect value="$region" equals="'eu-west'" />
                                  </test>
                                  """),
            ("@assert_response", """
                                 <test name="the API lists people">
                                   <do>@assert_response(@api('http://localhost:8080/api/people'), status: 200, headers: { 'Content-Type': 'application/json' })</do>
                                 </test>
                                 """),
            ("@fail", """
                      <test name="every price is positive">
                        <for each="price" in="[3, 5, 8]">
                          <if $price le 0>
                            <do>@fail('Found a price of {$price}')</do>
                          </if>
                        </for>
                      </test>
                      """),
        ]);

        // Returns true when the condition holds and throws an Assertion error otherwise, so it
        // never returns false.
        p.Command("assert", "condition, message?", "Fails the test unless the condition is true. A failed comparison shows the value of each side. message is what to say instead.", "bool", c =>
        {
            // The decision goes through Values.Truthy, not a strict bool test, so the condition
            // need not be a bool.
            if (Values.Truthy(c.Arg(0)))
                return true;
            // A message argument given explicitly as null falls back to ExplainFalse, the same as
            // leaving it out.
            var message = c.Has(1) && c.Arg(1) is not null
                ? c.Str(1)
                : ExplainFalse(c);
            // The error carries AssertionType, so <expect_error> and <expect throws> only catch it
            // when asked for type Assertion.
            throw new KScriptException(message, AssertionType);
        },
        """
        <do>@assert(2 + 3 eq 5)</do>
        <do>@assert([1, 2]->count() gt 0, 'The cart should not be empty')</do>
        """);

        // Implemented by RunScript below. The script gets its own host and interpreter, so its
        // output and errors stay out of the test's own.
        p.Command(new CallableInfo(CallableKind.Function, "run_script",
            "Runs another script on its own and returns what happened: { output, code, error }. `output` is what it printed, `code` its exit code (3 when it stopped with an error) and `error` the error, or null.",
            [Signature.Parse("path, options?")])
        {
            ReturnType = "map",
            Example = """
                      <let name="result" value="@run_script('../scripts/hello.ks.xml', { args: ['Joan'], input: ['yes'] })" />
                      <expect value="$result.output" contains="'Hello, Joan'" />
                      <expect value="$result.code" equals="0" />
                      """,
        }, RunScript);

        // The handler is ScriptChecks.Check. Unlike run_script, this checks the file without
        // running it.
        p.Command(new CallableInfo(CallableKind.Function, "check_script",
            "Checks another script as kscript check does, without running it, and returns its problems: a list of { line, column, end_line, end_column, severity, code, message, fixes }, in the order they appear. fixes lists the titles of the quick fixes the editor offers, such as 'Quote as '1.2.3''. The path is relative to the test file. The script is checked even when lint.exclude leaves it out, so mistakes kept on purpose for a test can sit in an excluded folder.",
            [Signature.Parse("path: string")])
        {
            ReturnType = "list",
            Example = """
                      <let name="problems" value="@check_script('mistakes/flags.kscript')" />
                      <expect value="$problems[0].message" contains="'needs true or false'" />
                      """,
        }, ScriptChecks.Check);
    }

    // ---------------------------------------------------------------------
    // Registration: <describe>s and <test>s as the file's body runs
    // ---------------------------------------------------------------------

    private static TestSession Session(ElementRun run)
    {
        // Returns null when the host is not running under kscript test. The error then suggests
        // the command, using the module's file name or a placeholder when the module has no path.
        var session = TestSession.Of(run.Host);
        if (session is null)
            throw run.Error(
                $"<{run.Name}> only works in a test file run by kscript test. Run: kscript test {(run.Module.Path is not null ? Path.GetFileName(run.Module.Path) : "your-file.test.kscript")}");
        // Running is set while a test body executes. Registering elements only belong to the
        // collecting pass, so meeting one inside a test body is an error.
        if (session.Running is not null)
            throw run.Error($"<{run.Name}> can't be inside a test. Put it at the top of the file or in a <describe>.");
        return session;
    }

    /// <summary>Why the test or <describe> is skipped, or null when it isn't.</summary>
    private static string? SkipReason(ElementRun run)
    {
        // No attribute gives null, so callers fall back to the enclosing group's skip reason.
        if (!run.Has("skip"))
            return null;
        // A missing template result becomes an empty string, which ParseBool then sees.
        var reason = run.Template("skip")?.Trim() ?? string.Empty;
        // A false flag doesn't skip it; text that isn't a flag is the reason.
        var flag = Values.ParseBool(reason);
        // skip="true" gives "" (skipped, no reason), skip="needs a network" gives that text, and
        // skip="false" gives null. Callers use ?? with the group's reason, so false inside a
        // skipped <describe> still ends up skipped.
        return flag == true ? string.Empty : flag == false ? null : reason;
    }

    private static bool? Describe(ElementRun run)
    {
        // Throws outside a test session or inside a running test, before any group is made.
        var session = Session(run);
        var parent = session.Current;
        // The group links to its parent. It inherits the parent's skip reason unless it has its
        // own, and it is marked only when either it or an ancestor is.
        var group = new TestGroup(run.RequiredTemplate("name"), parent)
        {
            Skip = SkipReason(run) ?? parent.Skip,
            Only = run.Flag("only") || parent.Only,
        };
        // Children run with this group as Current, so <test> and hook elements inside attach to
        // it.
        session.Current = group;
        try
        {
            run.RunChildren();
        }
        finally
        {
            // Restored in finally, so an error in a child doesn't leave later top-level elements
            // attached to this group.
            session.Current = parent;
        }

        return null;
    }

    private static bool? Hook(ElementRun run, bool before)
    {
        // Hooks may only be declared while collecting, not inside a running test.
        var session = Session(run);
        // The hook keeps the element and its module, not a scope. Whatever runs the tests later
        // uses these to run the hook's body for each test.
        var hook = new TestHook
        {
            Element = run.Element,
            Module = run.Module,
        };
        (before ? session.Current.BeforeEach : session.Current.AfterEach).Add(hook);
        return null;
    }

    private static bool? Test(ElementRun run)
    {
        // Same guard as the other registering elements.
        var session = Session(run);
        var group = session.Current;
        // The test's own skip attribute wins. Otherwise it inherits the group's reason, where an
        // empty string still means skipped.
        var skip = SkipReason(run) ?? group.Skip;
        var only = run.Flag("only") || group.Only;
        // Read from the timeout attribute as seconds, such as 30s or 2m. A plain number is taken
        // as seconds.
        var timeout = run.Seconds("timeout");
        // Converts the element's start offset into a line, used when reporting the test.
        var line = run.Module.PositionOf(run.Element.Span.Start).Line;
        // Names of every group in the chain, leaving out those with no name. The list is built
        // once, here.
        var groups = group.Chain()
            .Where(g => g.Name is not null)
            .Select(g => g.Name!)
            .ToList();
        // Captures the values computed above. Only the scope and name vary between entries.
        void add(Scope scope, string name)
        {
            // The test gets the scope it was declared in, not a copy of the file's top scope. Its
            // body can therefore see variables declared before it.
            session.Tests.Add(new()
            {
                Name = name,
                Groups = groups,
                Skip = skip,
                Only = only,
                Timeout = timeout,
                Line = line,
                Element = run.Element,
                Scope = scope,
                Module = run.Module,
                Group = group,
            });
        }

        // The element runs again for each item of an enclosing <for>, and each run adds an entry
        // with that iteration's scope. A name such as "doubles {$n}" is evaluated per item, giving
        // "doubles 1", "doubles 2" and so on.
        add(run.Scope, run.RequiredTemplate("name"));
        return null;
    }

    // ---------------------------------------------------------------------
    // Checking
    // ---------------------------------------------------------------------

    /// <summary>
    /// The error for a failed assertion: its own <c>message</c> when there is one
    /// (<c>&lt;expect value="$page" equals="200" message="The home page should return 200" /&gt;</c>),
    /// otherwise what <c>&lt;expect&gt;</c> usually says.
    /// </summary>
    private static KScriptException Failure(ElementRun run, string message, string? attribute = null)
    {
        // An empty message attribute counts as none, so the default text is used.
        var custom = run.Template("message");
        // The attribute name tells run.Error which attribute the failure points at. Most checks
        // pass "value".
        return run.Error(!string.IsNullOrEmpty(custom) ? custom : message, attribute, AssertionType);
    }

    /// <summary>
    /// What <c>@assert()</c> says when it isn't given a message: each side of a comparison, or
    /// which step of an <c>and</c>/<c>or</c> turned out false.
    /// </summary>
    private static string ExplainFalse(CallContext c)
    {
        // Site describes the call in source. Without it, or without the first argument's source
        // text, only the value can be shown.
        var site = c.Site;
        var expression = site?.Argument(0);
        var text = site?.TextOf(expression);
        if (text is null)
            return $"@assert() got {Show(c.Arg(0))}, which isn't true.";

        // For @assert($a + 1 == $b) with a = 2 and b = 4, the result reads "Expected $a + 1 == $b
        // to be true.", then "  $a + 1 is 3" and "  $b is 4".
        var lines = new List<string> { $"Expected {text} to be true." };

        // Comparisons show both sides, a chain shows every operand, and a unary shows its operand.
        // and/or show their two sides. Anything else shows the whole expression. The comparison
        // arm comes first, but and/or aren't in Comparisons, so they reach their own arm.
        ExprNode[] parts = expression switch
        {
            BinaryNode b when Comparisons.Contains(b.Operator) => [b.Left, b.Right],
            ChainNode chain => [.. chain.Operands],
            UnaryNode u => [u.Operand],
            BinaryNode @and when @and.Operator is "and" or "&&" or "or" or "||" => [@and.Left, @and.Right],
            _ => [expression],
        };
        foreach (var operand in parts)
        {
            // A literal's text already shows its value, so it gets no line.
            if (operand is null || operand is LiteralNode)
                continue;
            var operandText = c.Site!.TextOf(operand);
            try
            {
                // The operand is evaluated again in the caller's scope, so any side effect it has
                // happens a second time here.
                var value = c.Interpreter.Evaluate(operand, c.Scope, c.Site.Source);
                lines.Add($"  {operandText} is {Show(value)}");
            }
            catch (KScriptException error)
            {
                // An error while evaluating a side becomes part of the message instead of
                // replacing the assertion error.
                lines.Add($"  {operandText} fails: {error.Message}");
            }
        }

        // One line per part, joined with \n, so the failure shows as an indented list under the
        // first sentence.
        return string.Join("\n", lines);
    }

    private static bool? Expect(ElementRun run)
    {
        // Collects the check attributes that are present, in the order of Matchers.
        var given = Matchers.Where(run.Has).ToArray();
        if (given.Length != 1)
            throw run.Error(
                given.Length == 0
                    ? "<expect> needs one check, such as equals=\"5\". Checks: " + string.Join(", ", Matchers) + "."
                    : $"<expect> takes one check, but has {string.Join(" and ", given)}. Write one <expect> for each.",
                given.Length > 1 ? given[1] : null);

        var matcher = given[0];
        // within only makes sense with close_to, and is a Syntax-style error, not a failed check,
        // anywhere else.
        if (run.Has("within") && matcher != "close_to")
            throw run.Error("within=\"...\" goes with close_to=\"...\": <expect value=\"$x\" close_to=\"0.3\" within=\"0.01\" />.", "within");
        // throws must evaluate value inside a try of its own, so it is handled before value is
        // evaluated below.
        if (matcher == "throws")
            return ExpectThrows(run);

        var value = run.Eval("value");
        // The raw source text of value, used in messages so they show what was written, not only
        // the result.
        var valueText = run.Raw("value").Trim();
        var but = $"but it was {Show(value)}";
        switch (matcher)
        {
            // LooseEquals is used. For a list or map, Difference appends where the first mismatch
            // is.
            case "equals":
                var expected = run.Eval("equals");
                if (!Values.LooseEquals(value, expected))
                    throw Failure(run, $"Expected {valueText} to equal {Show(expected)}, {but}." + Difference(value, expected), "value");
                break;

            case "not_equals":
                var unexpected = run.Eval("not_equals");
                if (Values.LooseEquals(value, unexpected))
                    throw Failure(run, $"Expected {valueText} not to equal {Show(unexpected)}.", "value");
                break;

            // StrictEquals also compares types, so the message shows both types next to the
            // values.
            case "same":
                var strict = run.Eval("same");
                if (!Values.StrictEquals(value, strict))
                    throw Failure(run, $"Expected {valueText} to be {Show(strict)} ({Values.TypeOf(strict)}), {but} ({Values.TypeOf(value)}).", "value");
                break;

            // Both share Contains, which itself fails the test when the value is not a list, text
            // or map, even for not_contains.
            case "contains":
            case "not_contains":
                var needle = run.Eval(matcher);
                var holds = Contains(run, value, needle, matcher);
                if (matcher == "contains" && !holds)
                    throw Failure(run, $"Expected {valueText} to contain {Show(needle)}, {but}.", "value");
                if (matcher == "not_contains" && holds)
                    throw Failure(run, $"Expected {valueText} not to contain {Show(needle)}, {but}.", "value");
                break;

            case "matches":
                var pattern = Values.ToStr(run.Eval("matches"));
                Regex regex;
                try
                {
                    // The two-second timeout bounds how long a match may run.
                    regex = new(pattern, RegexOptions.None, TimeSpan.FromSeconds(2));
                }
                catch (ArgumentException error)
                {
                    // A bad pattern goes through run.Error without the assertion type, so it
                    // reports a mistake in the test, not a failed check.
                    throw run.Error($"matches=\"...\" isn't a valid regular expression: {error.Message}", "matches");
                }

                // Only text can match. The number 42 against '^\d+$' fails, because the value is
                // not converted to text.
                if (value is not string text || !regex.IsMatch(text))
                    throw Failure(run, $"Expected {valueText} to match /{pattern}/, {but}.", "value");
                break;

            case "type":
                // The type attribute's raw text is compared without case, so type="String" matches
                // 'string'. Error values count as "error".
                var expectedType = run.Raw("type").Trim();
                var actualType = value is ErrorValue ? "error" : Values.TypeOf(value);
                if (!string.Equals(actualType, expectedType, StringComparison.OrdinalIgnoreCase))
                    throw Failure(run, $"Expected {valueText} to be a {expectedType}, but it was {Show(value)}, a {actualType}.", "value");
                break;

            case "close_to":
                var near = Values.ToNumber(run.Eval("close_to"), run.Module.ArgumentHint("expect", "close_to"));
                // The default tolerance is 1e-9.
                var within = run.Has("within") ? Values.ToNumber(run.Eval("within"), run.Module.ArgumentHint("expect", "within")) : 1e-9;
                // After unwrapping, the value must be a double. Text such as '0.3' fails with "a
                // number close to".
                if (Values.Unwrap(value) is not double actual)
                    throw Failure(run, $"Expected {valueText} to be a number close to {Values.FormatNumber(near)}, {but}.", "value");
                // NaN never passes, and a negative within is used as its absolute value. 0.1 + 0.2
                // with close_to 0.3 is about 5.6e-17 away, well inside 1e-9.
                if (double.IsNaN(actual) || Math.Abs(actual - near) > Math.Abs(within))
                    throw Failure(run, $"Expected {valueText} to be within {Values.FormatNumber(Math.Abs(within))} of {Values.FormatNumber(near)}, {but}, which is {Values.FormatNumber(Math.Abs(actual - near))} away.", "value");
                break;

            case "has":
                // has must evaluate to a map. Anything else is an error in the test itself.
                if (Values.Unwrap(run.Eval("has")) is not Dictionary<string, object?> wanted)
                    throw run.Error("has=\"...\" takes a map of the keys and values to look for, such as has=\"{ status: 'paid' }\".", "has");
                var unwrapped = Values.Unwrap(value);
                // For a list, every item is checked against the same map, and the first failing
                // index is reported. An empty list passes.
                if (unwrapped is List<object?> list)
                {
                    for (var i = 0; i < list.Count; i++)
                    {
                        var missing = Missing(run, list[i], wanted, string.Empty);
                        if (missing is not null)
                            throw Failure(run,
                                $"Expected every item of {valueText} to have {Show(wanted)}, but item {i} doesn't: {missing}.", "value");
                    }
                    break;
                }

                {
                    // Any value that isn't a list is checked directly. If it isn't a map, Missing
                    // reports that.
                    var missing = Missing(run, unwrapped, wanted, string.Empty);
                    if (missing is not null)
                        throw Failure(run, $"Expected {valueText} to have {Show(wanted)}, {but}: {missing}.", "value");
                }

                break;

            case "count":
            case "count_at_most":
                var atMost = matcher == "count_at_most";
                // The expected count is a double and is compared with the integer count, so
                // count="2.5" can never match.
                var wantedCount = Values.ToNumber(run.Eval(matcher), run.Module.ArgumentHint("expect", matcher));
                // The value is matched as it is, without Values.Unwrap, unlike has and close_to.
                // Lists and maps count entries, and text counts its characters.
                var count = value switch
                {
                    List<object?> l => (int?)l.Count,
                    Dictionary<string, object?> d => d.Count,
                    string t => t.Length,
                    _ => null,
                };
                if (count is null)
                    throw Failure(run, $"Expected {valueText} to have {Values.FormatNumber(wantedCount)} items, but it was {Show(value)}, which has no count.", "value");
                var unit = value is string ? "characters" : "items";
                // count_at_most="4" passes with four items and fails with five. count needs
                // exactly the number.
                if (atMost && count > wantedCount)
                    throw Failure(run, $"Expected {valueText} to have at most {Values.FormatNumber(wantedCount)} {unit}, but it has {count}: {Show(value)}.", "value");
                if (!atMost && count != wantedCount)
                    throw Failure(run, $"Expected {valueText} to have {Values.FormatNumber(wantedCount)} {unit}, but it has {count}: {Show(value)}.", "value");
                break;
        }

        return null;
    }

    /// <summary>
    /// Whether <paramref name="wanted"/> is contained in <paramref name="value"/>. A map is
    /// subset-matched: it needs to have the wanted keys, and may have others.
    /// </summary>
    private static string? Missing(ElementRun run, object? value, Dictionary<string, object?> wanted, string path)
    {
        // Returns null when everything wanted is present, otherwise a description of the first
        // difference. An empty path means the top level, shown as "it".
        if (Values.Unwrap(value) is not Dictionary<string, object?> map)
            return $"{(path.Length == 0 ? "it" : $"'{path}'")} is {Show(value)}, not a map";
        foreach (var (key, expected) in wanted)
        {
            // The dotted path to the key, for messages. A nested key status under order becomes
            // "order.status".
            var place = path.Length == 0 ? key : path + "." + key;
            // A missing key fails at once. Later keys are not checked.
            if (!map.TryGetValue(key, out var actual))
                return $"it has no '{place}'";
            // Nested maps recurse with the longer path. With wanted { order: { status: 'paid' } }
            // and a status of 'new', the result is "'order.status' is 'new', not 'paid'".
            if (Values.Unwrap(expected) is Dictionary<string, object?> nested)
            {
                var deeper = Missing(run, actual, nested, place);
                if (deeper is not null)
                    return deeper;
            }
            else if (!Values.LooseEquals(actual, expected))
                return $"'{place}' is {Show(actual)}, not {Show(expected)}";
        }

        return null;
    }

    /// <summary>
    /// A list uses LooseEquals on each item. Text uses an ordinal, case-sensitive substring of the
    /// item converted to text. A map checks for the item's text as a key.
    /// </summary>
    private static bool Contains(ElementRun run, object? container, object? item, string matcher) => container switch
    {
        List<object?> list => list.Any(x => Values.LooseEquals(x, item)),
        string text => text.Contains(Values.ToStr(item), StringComparison.Ordinal),
        Dictionary<string, object?> map => map.ContainsKey(Values.ToStr(item)),
        _ => throw Failure(run, $"{matcher}=\"...\" checks a list, text or a map, but {run.Raw("value").Trim()} is {Show(container)}.", "value"),
    };

    /// <summary>
    /// Where a list or map first differs from what <c>&lt;expect equals&gt;</c> expected.
    /// </summary>
    private static string Difference(object? actual, object? expected)
    {
        // Compares by index up to the longer length and reports only the first difference. With
        // [1, 2] against [1, 2, 3], index 2 is past the actual list's end, so it reports item 2 as
        // missing.
        if (actual is List<object?> have && expected is List<object?> want)
            for (var i = 0; i < Math.Max(have.Count, want.Count); i++)
            {
                if (i >= have.Count)
                    return $"\n  It is missing item {i}: {Show(want[i])}";
                if (i >= want.Count)
                    return $"\n  It has an extra item {i}: {Show(have[i])}";
                if (!Values.LooseEquals(have[i], want[i]))
                    return $"\n  Item {i} is {Show(have[i])}, not {Show(want[i])}";
            }

        // Expected keys are checked first, for missing or differing values. Then the first key the
        // actual map has beyond them is reported. Only the top level is compared.
        if (actual is Dictionary<string, object?> got && expected is Dictionary<string, object?> asked)
        {
            foreach (var (key, value) in asked)
                if (!got.TryGetValue(key, out var here))
                    return $"\n  It has no '{key}' (expected {Show(value)})";
                else if (!Values.LooseEquals(here, value))
                    return $"\n  '{key}' is {Show(here)}, not {Show(value)}";
            if (got.Keys.FirstOrDefault(k => !asked.ContainsKey(k)) is string extra)
                return $"\n  It has an extra '{extra}': {Show(got[extra])}";
        }

        // Other values add nothing, so the equals message stays a single line.
        return string.Empty;
    }

    /// <summary>
    /// <c>&lt;expect_error&gt;</c>: the body must stop with an error, optionally of a given type
    /// and with some of its message. <c>as="error"</c> keeps the error so more checks can follow.
    /// </summary>
    private static bool? ExpectError(ElementRun run)
    {
        // type is the raw attribute text, so it names an error type, not an expression.
        var type = run.Raw("type")?.Trim();
        var contains = run.Template("contains");
        // The second argument false presumably makes as optional. keep is null when it is absent.
        var keep = run.VariableName("as", false);

        // Only an error raised by the body counts: a failed check inside it isn't the error
        // the test asked for.
        KScriptException? caught = null;
        try
        {
            // Any non-KScript exception the body throws is not caught and passes straight through.
            run.RunChildren();
        }
        catch (KScriptException error) when (error.Type is not "Cancelled"
                                                      && (error.Type != AssertionType || string.Equals(type, AssertionType, StringComparison.OrdinalIgnoreCase)))
        {
            caught = error;
        }

        // type="Validation" reads "a Validation error". type="Assertion" reads "an Assertion
        // error". No type reads "an error".
        var expected = string.IsNullOrEmpty(type) ? "an error" : $"{Article(type!)} {type} error";
        if (caught is null)
            throw Failure(run, $"Expected {expected}, but the body ran without one.");
        // ErrorTypes.Matches decides whether the caught type counts, which also covers types that
        // extend the one named.
        if (!string.IsNullOrEmpty(type) && !ErrorTypes.Matches(caught, type!))
            throw Failure(run, $"Expected {expected}, but got {caught.Type}: {caught.Message}");
        // The message check is ordinal and case-sensitive.
        if (!string.IsNullOrEmpty(contains) && !caught.Message.Contains(contains, StringComparison.Ordinal))
            throw Failure(run,
                $"Expected the error message to contain '{contains}', but it was: {caught.Message}");
        // The error is declared only after every check has passed, so a failed check leaves no
        // variable behind.
        if (keep is not null)
            run.Scope.Declare(keep, caught.ToValue());

        return null;
    }

    /// <summary>
    /// <c>&lt;expect value="..." throws="NotFound"&gt;</c>: the expression must stop with an error
    /// of that type (or one that extends it).
    /// </summary>
    private static bool? ExpectThrows(ElementRun run)
    {
        // The type is taken from the raw attribute text and trimmed, not evaluated.
        var type = run.Raw("throws").Trim();
        var valueText = run.Raw("value").Trim();
        object? nothing;
        try
        {
            // Assigned only when evaluation finishes, which is the case reported as a failure at
            // the end.
            nothing = run.Eval("value");
        }
        catch (KScriptException caught) when (caught.Type is not "Cancelled"
                                                      && (caught.Type != AssertionType || string.Equals(type, AssertionType, StringComparison.OrdinalIgnoreCase)))
        {
            // Same filter as in ExpectError. A matching error passes, and one of another type
            // fails, pointing at throws.
            if (!ErrorTypes.Matches(caught, type))
                throw Failure(run, $"Expected {valueText} to throw {Article(type)} {type} error, but it threw {caught.Type}: {caught.Message}", "throws");
            return null;
        }

        // Reached only when the value evaluated without an error, so the message shows that value.
        throw Failure(run, $"Expected {valueText} to throw {Article(type)} {type} error, but it was {Show(nothing)}.", "value");
    }

    /// <summary>"a" or "an" for an error type: an Assertion, a Validation.</summary>
    private static string Article(string word) => word.Length > 0 && "AEIOU".Contains(char.ToUpperInvariant(word[0])) ? "an" : "a";

    // ---------------------------------------------------------------------
    // Capture
    // ---------------------------------------------------------------------

    private static bool? Capture(ElementRun run)
    {
        // Required, so the name is never null here.
        var into = run.VariableName("into", true)!;

        // The input is evaluated before capturing starts, so anything printed while evaluating it
        // is not captured.
        TextReader? input = run.Has("input")
            ? InputReader(run.Eval("input"))
            : null;
        var captured = new StringWriter();
        // Both redirections end when the using blocks exit, even if the body throws. The input
        // block uses a null resource when there is no input, which using allows.
        using (run.Host.CaptureOutput(captured))
        using (input is null ? null : run.Host.ProvideInput(input))
            run.RunChildren();

        // Declared only when the body finishes. If it throws, the variable isn't declared and the
        // captured text is dropped.
        run.Scope.Declare(into, Tidy(captured.ToString()));
        return null;
    }

    /// <summary>What prompts read: text as it is, or a list as one line per item.</summary>
    private static TextReader InputReader(object? input) => new StringReader(input switch
    {
        null => string.Empty,
        List<object?> lines => string.Join("\n", lines.Select(Values.ToStr)) + "\n",
        _ => Values.ToStr(input),
    });

    /// <summary>Windows line endings become \n, and trailing line endings are dropped.</summary>
    internal static string Tidy(string output) => output.Replace("\r\n", "\n").TrimEnd('\n');

    // ---------------------------------------------------------------------
    // @run_script()
    // ---------------------------------------------------------------------

    private static object? RunScript(CallContext c)
    {
        // The path is resolved against the calling module's directory, or the host's working
        // directory when there is no module.
        var path = c.Str(0);
        var resolved = Path.GetFullPath(Path.Combine(c.Module?.Directory ?? c.Host.WorkingDirectory, path));

        // An options argument that is present but not a map is rejected just below. A missing one
        // becomes an empty map.
        var options = c.Has(1) && c.Arg(1) is Dictionary<string, object?> map ? map : [];
        if (c.Has(1) && c.Arg(1) is not Dictionary<string, object?>)
            throw new KScriptException(
                $"@run_script() takes its options as a map, such as {{ args: ['a'], input: 'yes' }}, but got {Values.Describe(c.Arg(1))}.", "Argument");
        // Only args and input are accepted, so a misspelt option is an error instead of being
        // ignored.
        foreach (var key in options.Keys)
            if (key is not ("args" or "input"))
                throw new KScriptException($"@run_script() has no option '{key}'. Options: args, input.", "Argument");

        // The same writer fills both of the host's first two arguments, so everything the script
        // writes to either lands in one output.
        var output = new StringWriter();
        var host = new KScriptHost(output, output, InputReader(options.TryGetValue("input", out var input) ? input : null))
        {
            // A list of args becomes one text per item, and a single value becomes a one-item
            // list, so args: 'Joan' gives ['Joan']. No args gives an empty list.
            Arguments = options.TryGetValue("args", out var args) && args is List<object?> list
                ? list.Select(Values.ToStr).ToList()
                : args is null ? [] : [Values.ToStr(args)],
            WorkingDirectory = Path.GetDirectoryName(resolved),
        };
        // Only cancellation and the call-depth limit are copied from the running interpreter.
        // Everything else keeps InterpreterOptions' defaults.
        var options2 = new InterpreterOptions
        {
            Cancellation = c.Interpreter.Options.Cancellation,
            MaxCallDepth = c.Interpreter.Options.MaxCallDepth,
        };
        // The script runs without this test package, as plain kscript would run it.
        options2.DefaultPackages.AddRange(c.Interpreter.Options.DefaultPackages
            .Where(n => !string.Equals(PackageRegistry.Normalise(n), "KScript.Test", StringComparison.OrdinalIgnoreCase)));
        object? error = null;
        int code;
        try
        {
            // The interpreter shares the running one's packages, but its defaults leave out the
            // test package.
            code = new Interpreter(host, c.Interpreter.Packages, options2).RunFile(resolved);
        }
        catch (KScriptException caught) when (caught.Type is not "Cancelled")
        {
            // An error that escapes the script is what `kscript` would exit 3 with; the test can
            // check it through `.error` instead of having to trust the exit code.
            code = 3;
            // The error is kept as a script value, so a test can read its fields from
            // result.error.
            error = caught.ToValue();
        }

        // code is stored as a double, the number form Show and the checks work with.
        return new Dictionary<string, object?>
        {
            ["output"] = Tidy(output.ToString()),
            ["code"] = (double)code,
            ["error"] = error,
        };
    }

    /// <summary>One line, kept short, for failed checks and skipped tests.</summary>
    internal static string Show(object? value)
    {
        // Text is quoted with backslash, quote and newline escaped, so it's shows as 'it\'s'.
        // Lists and maps are shown recursively through Show, and functions by name.
        var text = value switch
        {
            null => "null",
            string s => "'" + s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n") + "'",
            bool b => b ? "true" : "false",
            double n => Values.FormatNumber(n),
            List<object?> list => "[" + string.Join(", ", list.Select(Show)) + "]",
            Dictionary<string, object?> map => map.Count == 0 ? "{}" : "{ " + string.Join(", ", map.Select(kv => kv.Key + ": " + Show(kv.Value))) + " }",
            ICallable fn => "fn " + fn.Name,
            _ => Values.ToStr(value),
        };
        // Every call cuts its own result at 300 characters plus an ellipsis. Nested items are cut
        // first, then the whole text is cut again.
        return text.Length > 300 ? text[..300] + "…" : text;
    }
}

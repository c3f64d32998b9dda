/*
 * Tests the interpreter core by running scripts. Run builds a text-backed KScriptHost with
 * optional input and arguments, runs the source through Interpreter.RunText, and returns the exit
 * code and the captured output; Out keeps only the output. Uncaught script errors leave RunText as
 * KScriptException, and tests catch it to check its type, line and file. Compiled runs one source
 * with compilation on and off and requires the same result. Other tests cover debugger hooks,
 * project config and env files, secrets, translations, semantic types and CLI option parsing.
 */
using KScript.Runtime;
using Xunit;

namespace KScript.Tests;

public class RuntimeTests
{
    /// <summary>
    /// The path defaults to a fixed name in the temp folder. Tests that need files beside the
    /// script pass a path inside their own temp directory instead.
    /// </summary>
    internal static (int Exit, string Output) Run(string source, string? path = null, string? input = null, params string[] args)
    {
        var output = new StringWriter();
        var host = KScriptHost.ForText(output, input);
        host.Arguments = args;
        // RunText's return value is the script's exit code, for example 3 after `exit 3`.
        var exit = new Interpreter(host).RunText(source, path ?? Path.Combine(Path.GetTempPath(), "h004-test.kscript"));
        return (exit, output.ToString());
    }

    /// <summary>
    /// The trailing strings become the script's $args.
    /// </summary>
    static string Out(string source, params string[] args) => Run(source, null, null, args).Output;

    // ---- running a script ----

    [Fact]
    public void ScriptWithVariablesArgsAndFunctions()
    {
        // With arguments "Ada" and "x", $args[0] is the first one and $args->count() is 2.
        Assert.Equal("hello Ada, 2 args\n6\n", Out("""
            fn double(n: int) => $n * 2
            $name = $args[0]
            echo "hello {$name}, {$args->count()} args"
            echo @double(3)
            """, "Ada", "x"));
    }

    [Fact]
    public void AGenericParameterIsBoundByItsArgumentNotByAVariableOfItsName()
    {
        // The top-level $a holds 'text', yet the function's $a is its own parameter bound to 1, so
        // 1 is printed.
        Assert.Equal("1\n", Out("""
            $a = 'text'
            fn first<T>(a: T, b: T) => $a
            echo @first(1, 2)
            """));
    }

    [Fact]
    public void AFunctionNamedWithItsAtIsImported()
    {
        var dir = Directory.CreateTempSubdirectory("kscript-export-").FullName;
        // The library is an XML file beside main.kscript. Its function is declared with the @ in
        // its name, and it is still called as @greet.
        File.WriteAllText(Path.Combine(dir, "lib.ks.xml"), "<kscript>\n<fn name=\"@greet\" params=\"who\" value=\"'Hi ' + $who\" />\n</kscript>\n");
        Assert.Equal("Hi Ada\n", Run("import \"lib.ks.xml\"\necho @greet('Ada')\n", Path.Combine(dir, "main.kscript")).Output);
    }

    [Fact]
    public void TypesRecordsListsAndMaps()
    {
        // The first task takes the default done = false, so the filter keeps it first.
        Assert.Equal("Write tests\n2\nJoan 82\n", Out("""
            type Task {
              title: string
              done: bool = false
            }
            $tasks = [Task(title: 'Write tests'), Task(title: 'Ship', done: true)]
            echo $tasks->filter(fn(t) => not $t.done)[0].title
            echo $tasks->count()
            $person = { name: 'Joan', age: 82 }
            echo "{$person.name} {$person.age}"
            """));
    }

    [Fact]
    public void AQuotedValueOfASlashWrittenTypeIsTheTextInsideItsQuotes()
    {
        // The bare value, written with its slash, and the quoted one print the same text.
        Assert.Equal("Asia/Tokyo\nAsia/Tokyo\n", Out("""
            $quoted: timezone = 'Asia/Tokyo'
            $bare: timezone = Asia/Tokyo
            echo $quoted
            echo $bare
            """));
    }

    [Fact]
    public void LoopsAndMatch()
    {
        // 1..4 yields 1, 2 and 3, so the end is excluded. The line is "1 2 3 ", whose six
        // characters fall to the _ arm.
        Assert.Equal("1 2 3 \nsome\n", Out("""
            $line = ''
            for n in 1..4 {
              $line = $line + "{$n} "
            }
            echo $line
            match $line->count() {
              0 => echo 'none'
              _ => echo 'some'
            }
            """));
    }

    [Fact]
    public void LongLoopsGiveTheSameAnswersOnceCompiled()
    {
        // Past 64 runs a loop body is compiled; the answers must not change.
        Assert.Equal("499999 267 8955050\n", Out("""
            fn sq(n) => $n * $n
            $total = 0
            for i in 1..1000 {
              $total += $i
              if $i % 2 == 0 { $total += 1 } else { $total += 0 }
            }
            $i = 0
            $hits = 0
            while $i < 500 {
              $i += 1
              if $i % 3 == 0 { continue }
              if $i > 400 { break }
              $hits += 1
            }
            $s = 0
            for n in 0..300 {
              $s = $s + @sq($n)
            }
            echo "{$total} {$hits} {$s}"
            """));
    }

    [Fact]
    public void FunctionLoopsSeeTheFunctionsVariables()
    {
        // A function body is compiled at its first call; its loops read and change its variables.
        Assert.Equal("6 3\n", Out("""
            fn total(list) {
              $sum = 0
              for x in $list { $sum = $sum + $x }
              return $sum
            }
            fn last(list) {
              $found = 0
              for x in $list { $found = $x }
              return $found
            }
            echo "{@total([1, 2, 3])} {@last([1, 2, 3])}"
            """));
    }

    /// <summary>Runs the script compiled, as kscript run does, and with compilation off: the output, or the error and its
    /// place, must be the same.</summary>
    static string Compiled(string source)
    {
        // This local Run shadows the class's Run. A caught error is written as type, line:column
        // and message, so the place of an error is compared too.
        string Run(bool off)
        {
            var output = new StringWriter();
            var options = new InterpreterOptions();
            if (off) options.Compile = Compilation.Off;
            try { new Interpreter(KScriptHost.ForText(output), options: options).RunText(source, Path.Combine(Path.GetTempPath(), "h004-compiled.kscript")); }
            catch (KScriptException e) { output.Write($"{e.Type} {e.Line}:{e.Column} {e.Message}"); }
            return output.ToString();
        }
        var compiled = Run(false);
        // The run with compilation off is the reference; the compiled output must match it and is
        // then returned.
        Assert.Equal(Run(true), compiled);
        return compiled;
    }

    [Fact]
    public void CompiledLoopsAndTreesComputeWhatTheInterpreterDoes()
    {
        // spread's loop runs as a native nest (a counter that comes in as a fraction is read as one); labels' loop and
        // label run as compiled trees and expressions: member reads, an index, method and command calls, not, a
        // negation and a chain.
        Assert.Equal("608463 608849 80 P1b!, -1, 102 P0a, -4, 108\n", Compiled("""
            import KScript.Math
            fn spread(from, n) {
              $s = 0
              $x = $from
              for i in 0..$n {
                if $i % 7 == 3 { continue }
                if $i > 900 { break }
                $s = $s + @abs($i - 50) + $x
                $x = $x + 1
              }
              return $s
            }
            fn label(p) {
              $tag = $p.name->upper() + $p.tags[$p.age % 2]
              if not $p.ok or 0 < $p.age < 3 { $tag = $tag + '!' }
              return [$tag, -$p.age, @spread($p.age, 2)]
            }
            fn labels(people) {
              $out = []
              for p in $people {
                if $p.age == 0 { continue }
                $out = $out->push(@label($p))
              }
              return $out
            }
            $people = []
            for i in 0..100 { $people = $people->push({ name: "p{$i % 3}", age: $i % 5, ok: $i % 4 > 0, tags: ['a', 'b'] }) }
            $labels = @labels($people)
            echo "{@spread(0, 1000)} {@spread(0.5, 1000)} {$labels->count()} {$labels[0]} {$labels[79]}"
            """));
    }

    /// <summary>A call that fails on its 50th run, inside a compiled body, fails with the interpreter's error at the
    /// interpreter's place: the innermost expression, or the argument a call names.</summary>
    [Theory]
    [InlineData("if $n == 50 { $s = -$x }", "Type 5:22 '-' in '-$x' needs a number, but got the string 'q'.")]
    [InlineData("if $n == 50 { $s = 'abc'->slice(0, $x) }", "Type 5:38 The 'end' argument needs a number, but 'q' is text.")]
    [InlineData("if $n == 50 { $s = @read_text('h004-missing.txt') }", "FileNotFound 5:22 There is no file at")]
    [InlineData("if $n == 50 { $s2 = 1; $s = $s12 }", "Name 5:32 $s12 is not defined. Did you mean $s2?")]
    [InlineData("if $n == 50 {\n    $s = [1,\n      -$x]\n  }", "Type 7:7 '-' in '-$x' needs a number")]
    [InlineData("for i in 0..$n { $s = $s + 100 / ($n - 50 - $i) }", "Math 5:36 Division by zero in '100 / ($n - 50 - $i)'.")]
    public void ACompiledBodyFailsAsTheInterpreterDoes(string statement, string error)
    {
        Assert.StartsWith(error, Compiled($$"""
            import KScript.IO
            fn f(x, n) {
              $s = 0
              $s1 = 0
              {{statement}}
              return $s
            }
            $t = 0
            for i in 0..100 { $t = $t + @f('q', $i) }
            echo $t
            """));
    }

    [Fact]
    public void CatchClauseSeesTheError()
    {
        // throw sets the error's type from the word after it and its message from the text.
        Assert.Equal("caught Argument: bad\n", Out("""
            try {
              throw Argument "bad"
            } catch err {
              echo "caught {$err.type}: {$err.message}"
            }
            """));
    }

    [Fact]
    public void UncaughtErrorNamesFileAndLine()
    {
        var path = Path.Combine(Path.GetTempPath(), "h004-fails.kscript");
        var error = Assert.Throws<KScriptException>(() => Run("$a = 1\n$b = $missing + 1\n", path));
        Assert.Equal("Name", error.Type);
        Assert.Equal(2, error.Line);
        Assert.Equal(path, error.File);
        Assert.Contains($"{path}:2:", ErrorReport.Format(error));
    }

    [Fact]
    public void CatchMatchesByTypeAndLetsOthersThrough()
    {
        // The first clause's when test is false for a NotFound error, so the unconditioned clause
        // below catches it.
        Assert.Equal("not found\n", Out("""
            try {
              throw NotFound "gone"
            } catch err when $err.type == 'Argument' {
              echo 'argument'
            } catch err {
              echo 'not found'
            }
            """));
        // When no clause matches, the error leaves the try unchanged, still typed Argument.
        var error = Assert.Throws<KScriptException>(() => Run("try {\n  throw Argument \"x\"\n} catch err when $err.type == 'IO' {\n  echo 'io'\n}\n"));
        Assert.Equal("Argument", error.Type);
    }

    [Fact]
    public void CatchSeesAMissingFileFromACommand()
    {
        // The same once the loop body is compiled (past 64 runs) as in the tree, at the line that failed.
        Assert.Equal("Type 6, FileNotFound 9, 100\n", Out("""
            import KScript.IO
            $seen = []
            $b = 0
            for i in 0..100 {
              try {
                if $i == 98 { $n = 'abc'->to_number() }
                $a = 1
                if $i == 99 {
                  $t = @read_text('h004-missing.txt')
                }
              } catch FileNotFound as e {
                $seen = $seen->push("FileNotFound {$e.line}")
              } catch e {
                $seen = $seen->push("{$e.type} {$e.line}")
              }
              $b += @read_text('h004-missing.txt') catch FileNotFound => 1
            }
            echo "{$seen->join(', ')}, {$b}"
            """));
    }

    [Fact]
    public void BreakOutsideALoopIsASyntaxError()
    {
        // The error is reported as Syntax at the line of the break.
        var error = Assert.Throws<KScriptException>(() => Run("echo 'a'\nbreak\n"));
        Assert.Equal("Syntax", error.Type);
        Assert.Equal(2, error.Line);
    }

    [Fact]
    public void BadProjectFileIsAConfigError()
    {
        var dir = Directory.CreateTempSubdirectory("h004-bad").FullName;
        // The JSON is cut off after a key, so FindAndLoad throws ProjectConfigException, and
        // ToKScriptError maps it to the Config type.
        File.WriteAllText(Path.Combine(dir, "kscript.json"), "{ \"name\": ");
        var error = Assert.Throws<KScript.Projects.ProjectConfigException>(() => KScript.Projects.ProjectConfig.FindAndLoad(dir));
        Assert.Equal("Config", error.ToKScriptError().Type);
        Assert.Contains("not valid JSON", error.Message);
    }

    [Fact]
    public void ExitCodeComesBack()
    {
        Assert.Equal(3, Run("echo 'bye'\nexit 3\n").Exit);
    }

    /// <summary>
    /// Records each statement as function name, line and stack depth, and each thrown error with
    /// its type and line.
    /// </summary>
    sealed class RecordingDebugger : KScript.Runtime.Debugging.ScriptDebugger
    {
        public readonly List<string> Stops = [];
        public override void Statement(Interpreter interpreter, KScript.Runtime.Debugging.DebugStack stack) =>
            Stops.Add($"{stack.Top.Name}:{stack.Top.Line}:{stack.Count}");
        public override void Thrown(Interpreter interpreter, KScript.Runtime.Debugging.DebugStack stack, KScriptException error) =>
            Stops.Add($"thrown {error.Type} at {stack.Top.Line}");
    }

    [Fact]
    public void DebuggerStopsAtEachStatementWithItsFrames()
    {
        var debugger = new RecordingDebugger();
        var interpreter = new Interpreter(KScriptHost.ForText(new StringWriter()), options: new InterpreterOptions { Debugger = debugger });
        Assert.Throws<KScriptException>(() => interpreter.RunText("fn f(n) {\n  return $n + 1\n}\n$x = @f(1)\nthrow Argument \"stop\"\n", Path.Combine(Path.GetTempPath(), "h004-debug.kscript")));
        Assert.Contains(debugger.Stops, s => s.EndsWith(":4:1"));
        Assert.Contains(debugger.Stops, s => s.StartsWith("f:2:2"));
        Assert.Equal("thrown Argument at 5", debugger.Stops[^1]);
    }

    // ---- the core package ----

    [Fact]
    public void StringsAndConversions()
    {
        // to_number turns '41' into a number, so adding 1 prints 42.
        Assert.Equal("HELLO\n42\ntrue\n", Out("""
            echo 'hello'->upper()
            echo '41'->to_number() + 1
            echo 'a,b'->split(',')->count() == 2
            """));
    }

    [Fact]
    public void JsonRoundTrip()
    {
        Assert.Equal("Ada\n{\"n\":1}\n", Out("""
            $data = '{"name": "Ada"}'->convert(from: json)
            echo $data.name
            echo { n: 1 }->convert(to: json)
            """));
    }

    [Fact]
    public void RegexAndSemanticTypes()
    {
        Assert.Equal("true\nexample.com\n10.0.0.0/8\n", Out("""
            echo /^[a-z]+$/->test('abc')
            $who: email = 'Joan@Example.com'
            echo $who.domain
            $net: cidr = '10.1.2.3/8'
            echo $net
            """));
    }

    [Fact]
    public void ShapesFindsMasksAndFlaggedShapes()
    {
        // Ell's layout is an L of three cells, found once in the 2×2 grid. The 2×3 grid holds one
        // 2×2 square of '#'.
        Assert.Equal("1\n1\n", Out("type Ell extends Mask {\n  layout: string = \"#\n##\"\n}\n" +
            "echo [['#', '.'], ['#', '#']]->shapes(Ell)->count()\n" +
            "echo [['#', '#', '.'], ['#', '#', '.']]->shapes(square, of: '#')->count()\n"));
    }

    [Fact]
    public void SemanticTypeRefusesBadText()
    {
        // Text that isn't an email, assigned to an email variable, fails with a Type error.
        var error = Assert.Throws<KScriptException>(() => Run("$who: email = 'not an email'\n"));
        Assert.Equal("Type", error.Type);
    }

    [Fact]
    public void DatesDurationsAndMoney()
    {
        // 1h30m is 90 minutes, and adding one day moves the date forward one calendar day.
        Assert.Equal("90\n2026-11-21\n", Out("""
            $d: duration = '1h30m'
            echo $d.minutes
            echo '2026-11-20'->to_date()->add(days: 1)->format('yyyy-MM-dd')
            """));
    }

    [Fact]
    public void FractionalDurationsReadAsTheirWholeUnits()
    {
        // 1.1h is 66 minutes, so it reads as 1h6m. 0.7d is 16.8 hours, so it reads as 16h48m and
        // in ISO form as PT16H48M.
        Assert.Equal("1h6m true\n16h48m true PT16H48M\n", Out("""
            $a: duration = '1.1h'
            $b: duration = '1h6m'
            echo "{$a} {$a == $b}"
            $c: duration = '0.7d'
            $d: duration = '16h48m'
            echo "{$c} {$c == $d} {$c->iso()}"
            """));
    }

    [Fact]
    public void ScriptReadsConfigAndEnvOfItsEnvironment()
    {
        // The staging file overrides db.host only, so db.port still comes from kscript.json.
        // .env.staging supplies TOKEN for @env.
        var dir = Directory.CreateTempSubdirectory("h004-project").FullName;
        File.WriteAllText(Path.Combine(dir, "kscript.json"), """{ "name": "demo", "config": { "db": { "host": "localhost", "port": 5432 } } }""");
        File.WriteAllText(Path.Combine(dir, "kscript.staging.json"), """{ "config": { "db": { "host": "staging.example" } } }""");
        File.WriteAllText(Path.Combine(dir, ".env.staging"), "TOKEN=abc\n");
        var output = new StringWriter();
        var host = KScriptHost.ForText(output);
        host.Config = new ConfigOptions { Root = dir, Environment = "staging" };
        new Interpreter(host).RunText("echo $config.db.host\necho $config.db.port\necho $config->environment()\necho @env('TOKEN')\n", Path.Combine(dir, "main.kscript"));
        Assert.Equal("staging.example\n5432\nstaging\nabc\n", output.ToString());
    }

    [Fact]
    public void SecretsRoundTripWithTheAppSecret()
    {
        // Sets KSCRIPT_SECRET for the whole process before the round trip. A string that is not a
        // token fails to decrypt with a Format error.
        Environment.SetEnvironmentVariable("KSCRIPT_SECRET", "h004-test-secret-0123456789abcdef0123");
        Assert.Equal("1\n", Out("echo @decrypt(@encrypt({ a: 1 })).a\n"));
        var error = Assert.Throws<KScriptException>(() => Run("@decrypt('not-a-token')\n"));
        Assert.Equal("Format", error.Type);
    }

    [Fact]
    public void LoggingAndTranslations()
    {
        var dir = Directory.CreateTempSubdirectory("h004-i18n").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "locales"));
        File.WriteAllText(Path.Combine(dir, "locales", "en.json"), """{ "greeting": "Hello {name}" }""");
        var output = new StringWriter();
        // The locales folder sits beside main.kscript. The log line lands in the same output,
        // before the translated greeting.
        new Interpreter(KScriptHost.ForText(output)).RunText("$log->info('started')\necho @t('greeting', { name: 'Ada' })\n", Path.Combine(dir, "main.kscript"));
        Assert.Contains("INFO  started", output.ToString());
        Assert.EndsWith("Hello Ada\n", output.ToString());
    }

    [Fact]
    public void MoneyAddsInOneCurrencyAndRefusesTwo()
    {
        // 12.50 plus 2.50 in one currency prints as EUR 15.00, and mixing EUR with USD is a Type
        // error.
        Assert.Equal("EUR 15.00\n", Out("$m: money = '12.50 EUR'\necho $m + '2.50 EUR'\n"));
        var error = Assert.Throws<KScriptException>(() => Run("$a: money = '1 EUR'\n$b: money = '1 USD'\necho $a + $b\n"));
        Assert.Equal("Type", error.Type);
    }

    [Fact]
    public void RequiredSettingThatIsMissingFails()
    {
        var dir = Directory.CreateTempSubdirectory("h004-config").FullName;
        File.WriteAllText(Path.Combine(dir, "kscript.json"), """{ "config": { "db": { "host": "localhost" } } }""");
        var output = new StringWriter();
        var error = Assert.Throws<KScriptException>(() => new Interpreter(KScriptHost.ForText(output)).RunText(
            "config(require: ['db.host'])\necho $config.db.host\nconfig(require: ['db.host', 'api.key'])\necho 'not here'\n", Path.Combine(dir, "main.kscript")));
        Assert.Equal("localhost\n", output.ToString());
        Assert.Equal("Config", error.Type);
        Assert.Equal(3, error.Line);
        Assert.Contains("'api.key' is required", error.Message);
    }

    [Fact]
    public void RoundWithoutDigitsRoundsToAWholeNumber() => Assert.Equal("3\n", Out("echo 2.5->round()\n"));

    [Fact]
    public void UnknownArgumentNameIsAnArgumentError()
    {
        // add has no parameter called hours, so the call fails with an Argument error that names
        // it.
        var error = Assert.Throws<KScriptException>(() => Run("echo @now()->add(hours: 2)\n"));
        Assert.Equal("Argument", error.Type);
        Assert.Contains("no parameter named 'hours'", error.Message);
    }

    // ---- the command reference and its output ----

    [Fact]
    public void CommandReferenceParsesOptionsAndPrintsHelp()
    {
        // The option list sets output to json and fix as a flag, and Unknown returns the one
        // unrecognized option, --wrong.
        var args = CliReference.Parse("check", ["src", "--output", "json", "--fix", "--wrong"]);
        Assert.Equal(["src"], args.Positional);
        Assert.Equal("json", args.Value("output"));
        Assert.True(args.Flag("fix"));
        Assert.Equal("--wrong", Assert.Single(CliReference.Unknown("check", args)));
        var help = new StringWriter();
        // The help printed for run must list its --env option.
        CliReference.PrintCommand(help, CliReference.Get("run"));
        Assert.Contains("--env", help.ToString());
    }
}

using KScript.Runtime;
using Xunit;

namespace KScript.Tests;

public class RuntimeTests
{
    static (int Exit, string Output) Run(string source, string? path = null, string? input = null, params string[] args)
    {
        var output = new StringWriter();
        var host = KScriptHost.ForText(output, input);
        host.Arguments = args;
        var exit = new Interpreter(host).RunText(source, path ?? Path.Combine(Path.GetTempPath(), "h004-test.kscript"));
        return (exit, output.ToString());
    }

    static string Out(string source, params string[] args) => Run(source, null, null, args).Output;

    // ---- running a script ----

    [Fact]
    public void ScriptWithVariablesArgsAndFunctions()
    {
        Assert.Equal("hello Ada, 2 args\n6\n", Out("""
            fn double(n: int) => $n * 2
            $name = $args[0]
            echo "hello {$name}, {$args->count()} args"
            echo @double(3)
            """, "Ada", "x"));
    }

    [Fact]
    public void TypesRecordsListsAndMaps()
    {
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
    public void LoopsAndMatch()
    {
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
    public void CatchClauseSeesTheError()
    {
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
    public void ExitCodeComesBack()
    {
        Assert.Equal(3, Run("echo 'bye'\nexit 3\n").Exit);
    }

    // ---- the core package ----

    [Fact]
    public void StringsAndConversions()
    {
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
    public void SemanticTypeRefusesBadText()
    {
        var error = Assert.Throws<KScriptException>(() => Run("$who: email = 'not an email'\n"));
        Assert.Equal("Type", error.Type);
    }

    [Fact]
    public void DatesDurationsAndMoney()
    {
        Assert.Equal("90\n2026-11-21\n", Out("""
            $d: duration = '1h30m'
            echo $d.minutes
            echo '2026-11-20'->to_date()->add(days: 1)->format('yyyy-MM-dd')
            """));
    }

    [Fact]
    public void ConfigLayersEnvironmentFileOverProjectFile()
    {
        var dir = Directory.CreateTempSubdirectory("h004-config").FullName;
        File.WriteAllText(Path.Combine(dir, "kscript.json"), """{ "config": { "db": { "host": "localhost", "port": 5432 } } }""");
        File.WriteAllText(Path.Combine(dir, "kscript.staging.json"), """{ "config": { "db": { "host": "staging.example" } } }""");
        var options = new ConfigOptions { Root = dir, Environment = "staging" };
        var loaded = ConfigLoader.LoadWithEnvironment(options, KScriptHost.ForText(new StringWriter()), dir);
        Assert.True(ConfigLoader.TryGet(loaded.Values, "db.host", out var host));
        Assert.Equal("staging.example", host);
        Assert.True(ConfigLoader.TryGet(loaded.Values, "db.port", out var port));
        Assert.Equal(5432.0, port);
        Assert.Equal("staging", loaded.Name);
    }

    [Fact]
    public void RequiredSettingThatIsMissingFails()
    {
        var dir = Directory.CreateTempSubdirectory("h004-config").FullName;
        var options = new ConfigOptions { Root = dir, Required = ["api.key"] };
        var error = Assert.Throws<KScriptException>(() => ConfigLoader.LoadWithEnvironment(options, KScriptHost.ForText(new StringWriter()), dir));
        Assert.Equal("Config", error.Type);
    }
}

using KScript.Runtime;
using Xunit;

namespace KScript.Tests;

public class RuntimeTests
{
    static (int Exit, string Output) Run(string source, string path = "/tmp/h004-test.kscript", params string[] args)
    {
        var output = new StringWriter();
        var host = KScriptHost.ForText(output);
        host.Arguments = args;
        var exit = new Interpreter(host).RunText(source, path);
        return (exit, output.ToString());
    }

    [Fact]
    public void Smoke()
    {
        var (exit, output) = Run("$name = 'Ada'\necho \"hello {$name}\"\n");
        Assert.Equal("hello Ada\n", output);
        Assert.Equal(0, exit);
    }
}

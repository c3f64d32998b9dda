/*
 * A fixture sets an API key and, unless a base URL is already in the environment, starts a Python
 * server script and points the base URL at the port it prints. Each test runs a small script that
 * imports KScript.AI through Scripts.Run and compares the exit code and output with what the
 * server answers.
 */
using System.Diagnostics;
using System.Reflection;
using KScript.AI;
using KScript.Runtime;
using Xunit;

namespace KScript.Tests;

/// <summary>
/// The Claude Messages API stand-in (stubs/claude_messages_stub.py) on 127.0.0.1, with ANTHROPIC_BASE_URL
/// pointing at it, unless .ci/run already started one and set ANTHROPIC_BASE_URL.
/// </summary>
public sealed class ClaudeStub : IDisposable
{
    readonly Process? process;

    public ClaudeStub()
    {
        // The key is set before the early return, so both paths run with a key present.
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", "test-key");
        // When a base URL exists no process is started, process stays null and Dispose does
        // nothing.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL"))) return;
        process = Process.Start(new ProcessStartInfo("python3", [Path.Combine(ToolsTests.Stubs, "claude_messages_stub.py"), "0"]) { RedirectStandardOutput = true })!;
        // ReadLine blocks until the script prints its first line, which is taken as the port.
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", "http://127.0.0.1:" + process.StandardOutput.ReadLine());
    }

    /// <summary>
    /// Only a process this fixture started is killed.
    /// </summary>
    public void Dispose() { process?.Kill(); process?.Dispose(); }
}

/// <summary>
/// As a class fixture, one ClaudeStub is created before the first test and shared by every test in
/// the class.
/// </summary>
public class AITests(ClaudeStub stub) : IClassFixture<ClaudeStub>
{
    readonly ClaudeStub stub = stub;

    /// <summary>
    /// Markup scripts are wrapped in a kscript element with an import element and given a .ks.xml
    /// name; plain scripts get an import line and a .kscript name.
    /// </summary>
    static (int Code, string Output) Run(string script, bool markup = false) =>
        Scripts.Run(markup ? "<kscript>\n<import package=\"KScript.AI\" />\n" + script + "\n</kscript>" : "import KScript.AI\n" + script,
            Path.Combine(Path.GetTempPath(), markup ? "ai.ks.xml" : "ai.kscript"));

    [Fact]
    public void PromptGetsTheModelsAnswer() =>
        Assert.Equal((0, "5|[Answer briefly.] 3 words: blue sky the"), Run("echo \"{ @llm('What is 2 + 3?') }|{ @llm('the sky blue', system: 'Answer briefly.') }\""));

    [Fact]
    public void LlmElementStoresTheAnswer() =>
        Assert.Equal((0, "12"), Run("<let name=\"n\" value=\"5\" />\n<llm into=\"answer\">What is { $n } + 7?</llm>\n<echo>{ $answer }</echo>", markup: true));

    [Fact]
    public void ConversationKeepsItsHistory() =>
        Assert.Equal((0, "[Be brief.] 5 [Be brief.] 11 4"), Run("$chat = @chat(system: 'Be brief.')\n$a = $chat->ask('What is 2 + 3?')\n$b = $chat->ask('And 5 + 6?')\necho \"{ $a } { $b } { $chat.history->count() }\""));

    [Fact]
    public void ToolCallsRunTheScriptsFunction() =>
        Assert.Equal((0, "Tool add said: 9"), Run("fn add(a: number, b: number) => $a + $b\necho \"{ @llm('Add 4 and 5', tools: [@add]) }\""));

    [Fact]
    public void SchemaShapesTheAnswer() =>
        Assert.Equal((0, "4 happy"), Run("$r = @llm('Rate this review: 4 stars', schema: { stars: 'int 1-5', mood: 'happy|sad' })\necho \"{ $r.stars } { $r.mood }\""));

    [Fact]
    public void OverloadedServiceIsRetried() => Assert.Equal((0, "2"), Run("echo \"{ @llm('flaky: 1 + 1') }\""));

    [Fact]
    public void RefusalIsAnAIError()
    {
        // The script catches the error itself, so the exit code is 0 and the error's type and
        // message come out as output.
        var (code, output) = Run("try {\n  @llm('Please refuse this')\n} catch err {\n  echo \"{ $err.type }: { $err.message }\"\n}");
        Assert.Equal((0, "AI: The model declined to answer: the stub refuses prompts that ask it to refuse"), (code, output));
    }

    [Fact]
    public void ServiceErrorIsAnAIError() =>
        Assert.Contains("Claude returned an error: this prompt is not allowed", Run("@llm('something forbidden')").Output);

    [Fact]
    public void NoKeyIsAnAIError()
    {
        // The connection type is reached by its full name through reflection.
        var connection = typeof(AIPackage).Assembly.GetType("KScript.AI.ClaudeConnection")!;
        var fromEnvironment = connection.GetMethod("FromEnvironment", BindingFlags.Public | BindingFlags.Static)!;
        // Both lookup functions answer null, so no key can be found; Invoke wraps the thrown
        // exception in TargetInvocationException, which is why the inner exception is the one
        // checked.
        var error = Assert.IsType<KScriptException>(Assert.Throws<TargetInvocationException>(() =>
            fromEnvironment.Invoke(null, [(Func<string, string?>)(_ => null), (Func<string?>)(() => null)])).InnerException);
        Assert.Equal("AI", error.Type);
        Assert.StartsWith("KScript.AI needs an API key", error.Message);
    }
}

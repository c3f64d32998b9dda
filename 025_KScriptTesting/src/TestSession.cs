/*
 * Holds collection state for the test files being loaded: a tree of TestGroup nodes under an
 * unnamed root, the registered TestCase list, the group currently being filled and the running
 * test. One session is stored per host under a fixed key, so code that only has the host can reach
 * it.
 */
using KScript.Runtime;
using KScript.Syntax.Markup;

namespace KScript.Testing;

public enum TestOutcome { Passed, Failed, Skipped }

public sealed class TestGroup
{
    internal TestGroup(string? name, TestGroup? parent)
    {
        Name = name;
        Parent = parent;
    }

    public string? Name { get; }
    public TestGroup? Parent { get; }
    public string? Skip { get; internal set; }
    public bool Only { get; internal set; }
    internal List<TestHook> BeforeEach { get; } = new();
    internal List<TestHook> AfterEach { get; } = new();

    /// <summary>
    /// Inserts at the front on each step up, so the result runs from the root down to this group.
    /// </summary>
    internal IEnumerable<TestGroup> Chain()
    {
        var chain = new List<TestGroup>();
        for (var g = this; g is not null; g = g.Parent)
            chain.Insert(0, g);
        return chain;
    }
}

internal sealed class TestHook
{
    public MarkupElement Element = null!;
    public Module Module = null!;
}

public sealed class TestCase
{
    internal TestCase() { }

    public string Name { get; internal set; } = null!;
    public IReadOnlyList<string> Groups { get; internal set; } = null!;
    /// <summary>
    /// For example, groups ["math", "add"] and name "one" give "math › add › one".
    /// </summary>
    public string FullName => string.Join(" › ", Groups.Append(Name));
    public string? Skip { get; internal set; }
    public bool Only { get; internal set; }
    public double? Timeout { get; internal set; }
    public int Line { get; internal set; }
    internal MarkupElement Element { get; set; } = null!;
    internal Scope Scope { get; set; } = null!;
    internal Module Module { get; set; } = null!;
    internal TestGroup Group { get; set; } = null!;
}

/// <summary>The tests registered by the files currently being collected, kept in host.Items.</summary>
public sealed class TestSession
{
    internal const string Key = "KScript.Test.session";

    public TestSession()
    {
        Root = new TestGroup(null, null);
        // Registration starts at the root, so tests outside any group belong to it.
        Current = Root;
    }

    public TestGroup Root { get; }
    internal TestGroup Current { get; set; }
    public List<TestCase> Tests { get; } = new();
    public TestCase? Running { get; internal set; }

    /// <summary>
    /// Returns null when nothing is stored under the key or the stored value is not a TestSession.
    /// </summary>
    public static TestSession? Of(KScriptHost host) =>
        host.Items.TryGetValue(Key, out var v) ? v as TestSession : null;

    /// <summary>
    /// Replaces any session already stored on the host.
    /// </summary>
    public void Attach(KScriptHost host) => host.Items[Key] = this;
}

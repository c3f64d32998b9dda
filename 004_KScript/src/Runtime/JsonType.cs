/*
 * Holds text that parses as JSON: Parse keeps the trimmed text together with the value that
 * Values.FromJson builds from it, and equality compares those built values rather than the text.
 */
using KScript.Metadata;
using System.Text.Json;

namespace KScript.Runtime;

/// <summary>JSON text.</summary>
public sealed class JsonType : NativeType
{
    public override string Name => "json";
    public override string Description => "Text that holds valid JSON. ->convert(from: json) gives the value.";
    public override string Example => "'{\"a\": 1}'";
    public override RawText RawText => RawText.Word;
    public override IReadOnlyList<string> StringMethods => NativeTypes.Searchable;
    public override IReadOnlyList<string> Completions => Array.Empty<string>();
    /// <summary>
    /// Because the built values are compared, '{"a":1}' and '{ "a": 1 }' can match even though
    /// their text differs.
    /// </summary>
    public override Equality Equality => Equality.By((a, b) => Values.StrictEquals(((NativeText)a!).Part("value"), ((NativeText)b!).Part("value")));
    public override Ordering Ordering => Ordering.None;
    public override Iteration Iteration => Iteration.None;

    protected override void DeclareOperators(NativeOperators o) { }
    protected override void DeclareListMembers(NativeListMembers l) { }
    protected override void DeclareMembers(NativeMembers m) { }

    public override (object? Value, string? Problem) Parse(string s)
    {
        try
        {
            // FromJson runs before the document is disposed at the end of the block, since its
            // elements can't be read after that.
            using var document = JsonDocument.Parse(s);
            return (new NativeText("json", s.Trim(),
                new Dictionary<string, object?> { ["value"] = Values.FromJson(document.RootElement) }), null);
        }
        catch (JsonException problem)
        {
            // The parser appends its position after " Path:" and " LineNumber:"; keep just the
            // problem at the head.
            var head = problem.Message.Split(" Path:")[0].Split(" LineNumber:")[0].TrimEnd('.');
            // The first letter of the kept message head is lowercased so it reads on after the
            // colon.
            return (null, $"it isn't valid JSON: {char.ToLowerInvariant(head[0])}{head[1..]}");
        }
    }
}

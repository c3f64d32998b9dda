/*
 * Defines the command-line surface. A table maps retired flags, per command, to their
 * replacements, and Retired turns a matching argument into a rename message. Records describe
 * commands, options and examples, and CliOption reads its flag names and whether it takes a value
 * from its Name text.
 */
namespace KScript;

public static class CliFlags
{
    public const string Output = "--output";
    public const string Syntax = "--syntax";
    /// <summary>
    /// Keys are matched by command and exact flag name, compared case-sensitively.
    /// </summary>
    public static readonly IReadOnlyDictionary<(string Command, string Flag), string> RetiredFlags = new Dictionary<(string, string), string>
    {
        [("check", "--format")] = "--output text|json",
        [("check", "--warnaserror")] = "--warnings-as-errors",
        [("queue", "--format")] = "--output text|json",
        [("db", "--format")] = "--output text|json for db status, or --syntax kscript|xml for db diff",
        [("openapi", "--yaml")] = "--output yaml",
        [("openapi", "--json")] = "--output json",
        [("make", "--format")] = "--syntax kscript|xml",
        [("docs", "--format")] = "--syntax kscript|xml",
        [("mcp", "--format")] = "--syntax kscript|xml",
        [("convert", "--to")] = "--syntax kscript|xml",
        [("update", "--version")] = "kscript version use <version>",
        [("update", "--tag")] = "kscript version use <version>"
    };

    public static string? Retired(string command, string? argument)
    {
        if (argument is null || !argument.StartsWith("-", StringComparison.Ordinal)) return null;
        // Cutting at '=' lets "--format=json" match the "--format" entry. The cut needs equals >
        // 0, so an argument that starts with '=' stays whole.
        var equals = argument.IndexOf('=');
        string name = equals > 0 ? argument[..equals] : argument;
        return RetiredFlags.TryGetValue((command, name), out string? replacement) ? $"kscript {command}: {name} was renamed. Use {replacement}." : null;
    }
}

public sealed record CliOption(string Name, string Description)
{
    /// <summary>The flag names in Name without their leading dashes, e.g. "o","output" from "-o, --output".</summary>
    public IReadOnlyList<string> Flags => Name.Split(new[] { ',', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries)
        .Where(w => w.StartsWith('-')).Select(w => w.TrimStart('-')).Where(w => w.Length > 0).ToArray();

    /// <summary>
    /// Prefers the first multi-letter flag, so "-o, --output" yields "output". With no flags this
    /// is null.
    /// </summary>
    public string Long => Flags.FirstOrDefault(f => f.Length > 1) ?? Flags.FirstOrDefault()!;

    public bool TakesValue
    {
        get
        {
            if (Flags.Count == 0) return false;
            // The last token is a value placeholder unless it is a flag or is bracketed. "--output
            // <format>" gives true, while "--verbose" and "--level [n]" give false.
            string value = Name.Split(new[] { ',', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries).Last()!;
            return value is not null && !value.StartsWith('-') && !value.StartsWith('[');
        }
    }
}

public sealed record CliExample(string Command, string Does);

public sealed record CliCommand(string Name, string Usage, string Summary, IReadOnlyList<CliOption> Options, IReadOnlyList<CliExample>? Examples = null, string? Guide = null)
{
    public string? Group { get; init; }

    public string? Details { get; init; }
}

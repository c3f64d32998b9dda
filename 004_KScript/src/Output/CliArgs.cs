using KScript.Syntax.Text;

namespace KScript.Output;

/// <summary>
/// Command-line arguments, parsed once: positionals in order and a flat map of options. 
/// </summary>
public sealed class CliArgs
{
    /// <summary>
    /// Option names are matched case-sensitively.
    /// </summary>
    private readonly Dictionary<string, string> values = new(StringComparer.Ordinal);

    public List<string> Positional { get; } = [];

    /// <summary>
    /// Holds each option once, in the order first seen; a repeated option overwrites its value, so
    /// the last one wins.
    /// </summary>
    public List<string> Names { get; } = [];

    /// <param name="valued">
    /// Options that take the next argument as their value: <c>--port 4000</c> works, not only
    /// <c>--port=4000</c>. A value of its own may still start with <c>-</c> (a negative number).
    /// </param>
    /// <param name="aliases">Short names folded into their canonical one: <c>-h</c> is <c>--help</c>.</param>
    public static CliArgs Parse(IEnumerable<string> args, IEnumerable<string> valued = null, IReadOnlyDictionary<string, string> aliases = null)
    {
        var parsed = new CliArgs();
        var takesValue = new HashSet<string>(valued ?? Enumerable.Empty<string>(), StringComparer.Ordinal);

        var array = args.ToList();
        var literal = false;
        for (var index = 0; index < array.Count; index++)
        {
            var raw = array[index];

            // A lone "-" counts as a positional, not an option.
            if (literal || raw == "-" || !raw.StartsWith("-", StringComparison.Ordinal))
            {
                // AFTER `--` EVERYTHING IS POSITIONAL, even something that looks like an option.
                parsed.Positional.Add(raw);
                continue;
            }

            if (raw == "--")
            {
                literal = true;
                continue;
            }

            // Any number of leading dashes is stripped, so -h, --h and ---h all give "h".
            var body = raw.TrimStart('-');
            string value = null;
            // Only the first '=' splits, so the value may contain '=' itself.
            var equals = body.IndexOf('=');
            if (equals >= 0)
            {
                value = body[(equals + 1)..];
                body = body[..equals];
            }

            if (aliases != null && aliases.TryGetValue(body, out var canonical))
                body = canonical;

            // The next argument is taken unless it starts with "--", so "-5" is consumed as the
            // value. The alias is resolved first, so valued lists canonical names.
            if (value == null && takesValue.Contains(body) && index + 1 < array.Count && !array[index + 1].StartsWith("--", StringComparison.Ordinal))
                value = array[++index];

            // Only a bare flag that takes no value is turned off this way; "--no-cache=x" stays
            // the option "no-cache".
            if (value == null && body.StartsWith("no-", StringComparison.Ordinal) && !takesValue.Contains(body))
            {
                // `--no-verbose` is `--verbose=false`: a lone flag turned off, spelled naturally.
                body = body[3..];
                value = "false";
            }

            parsed.values[body] = value ?? "true";
            if (!parsed.Names.Contains(body)) parsed.Names.Add(body);
        }

        return parsed;
    }


    public bool Has(string name) => values.ContainsKey(name);

    public string Value(string name) => values.TryGetValue(name, out var value) ? value : null;

    /// <summary>A bare <c>--flag</c> stores true, so <c>--flag=no</c> switches it off.</summary>
    public bool? Flag(string name) => values.TryGetValue(name, out var value) ? !FlagText.IsNo(value) : null;

    public IEnumerable<string> Unknown(IEnumerable<string> known)
    {
        var set = new HashSet<string>(known, StringComparer.Ordinal);
        return Names.Where(n => !set.Contains(n));
    }
}

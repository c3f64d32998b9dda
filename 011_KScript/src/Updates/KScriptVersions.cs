using KScript.Projects;

namespace KScript.Updates;

/// <summary>
/// The forms a KScript version takes: the exact `0.50.0` a release names, a `0.50` series that
/// stands for its newest release, and `latest` for the newest release. The shapes kscript.json,
/// KSCRIPT_USE and kscript version accept all fall in these.
/// </summary>
internal static class KScriptVersions
{
    public const string Latest = "latest";

    /// <summary>The version as written, without a v in front of it, or null when it isn't a version at all.</summary>
    public static string? Normalize(string? text)
    {
        var version = text?.Trim();
        if (string.IsNullOrEmpty(version)) return null;

        // latest is accepted in any case and returned in lower case.
        if (string.Equals(version, Latest, StringComparison.OrdinalIgnoreCase)) return Latest;

        // The v is trimmed only after the pattern accepts the text: v0.50.0 becomes 0.50.0.
        return ProjectConfig.KScriptVersionPattern.IsMatch(version) ? version.TrimStart('v', 'V') : null;
    }

    /// <summary>A whole release, such as 0.50.0: the only form kscript version use and pin store and remove takes.</summary>
    public static bool IsExact(string? version)
        => version != null && version != Latest && ProjectConfig.KScriptVersionPattern.IsMatch(version) && Numbers(version).Length == 3;

    /// <summary>
    /// Whether a version is the one wanted: an exact version is itself and a series is the releases
    /// under it, so 0.50 covers 0.50.0 and 0.50.1 but not 0.51. A preview only matches when named
    /// in full: 0.51 doesn't turn up 0.51-2. latest matches nothing here.
    /// </summary>
    public static bool Matches(string wanted, string version)
    {
        if (wanted == null || version == null || wanted == Latest) return false;

        // A preview on either side needs the whole text to match, ignoring case, so 0.51 never
        // finds 0.51-2.
        if (wanted.Contains('-') || version.Contains('-')) return string.Equals(wanted, version, StringComparison.OrdinalIgnoreCase);

        var wantedNumbers = Numbers(wanted);
        var versionNumbers = Numbers(version);
        // A more precise wanted never matches a shorter version: 0.50.1 doesn't match 0.50.
        if (wantedNumbers.Length > versionNumbers.Length) return false;

        for (var part = 0; part < wantedNumbers.Length; part++)
        {
            // Parts compare as integers: 0.50 against 0.50.3 compares 0 with 0 and 50 with 50. A
            // part that isn't a number fails the match.
            if (!int.TryParse(wantedNumbers[part], out var asked) || !int.TryParse(versionNumbers[part], out var actual) || asked != actual) return false;
        }

        return true;
    }

    /// <summary>The newest of <paramref name="versions"/> that matches <paramref name="wanted"/>, or null when none does.</summary>
    public static string? Newest(string wanted, IEnumerable<string> versions)
        => versions.Where(v => Matches(wanted, v)).OrderByDescending(Order).FirstOrDefault();

    /// <summary>The version as a number to order on, 0.0.0 if it doesn't parse.</summary>
    public static Version Order(string version) => SelfUpdater.TryParseVersion(version, out var full) ? full : new(0, 0, 0);

    private static string[] Numbers(string version)
    {
        var dash = version.IndexOf('-');
        var numeric = dash < 0 ? version : version[..dash];
        return numeric.Split('.');
    }
}

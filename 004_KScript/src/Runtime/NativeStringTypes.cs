/*
 * Declares two native script types. The regex type wraps RegexValue objects and exposes matching,
 * replacing and splitting through Run. The semver type keeps each version as a NativeText holding
 * its cleaned text and a five-entry parts map built by Read. Compare orders two such values, and
 * the type's Equality, Ordering, latest, compare and satisfies all rest on it, while the list
 * filters look only at the prerelease part. Bad input ends in a KScriptException of kind "Value"
 * from the members, or in a (null, problem) pair from Parse.
 */
namespace KScript.Runtime;

// ---- regex: a RegexValue, named /.../ ---------------------------------------------

public sealed class RegexType : NativeType
{
    public override string Name => "regex";
    public override bool IgnoresCase => true;
    public override bool HasLiteralForm => true;
    public override string Description =>
        "A regular expression with flags i, m, s and x, written /.../ in code.";
    public override string Example => "/^[a-z]+$/i";
    public override RawText RawText => RawText.Word;
    public override string JsonFormat => "regex";

    public override IReadOnlyList<string> StringMethods { get; } =
        ["contains", "starts_with", "ends_with", "count", "escape", "markdown_escape"];

    public override IReadOnlyList<string> Completions => [];
    public override Equality Equality => Equality.ByText;
    public override Ordering Ordering => Ordering.None;
    public override Iteration Iteration => Iteration.None;

    protected override void DeclareOperators(NativeOperators o) { }
    protected override void DeclareListMembers(NativeListMembers l) { }

    protected override void DeclareMembers(NativeMembers m)
    {
        m.Method("test", "text: string",
            "True when the text matches somewhere (use ^ and $ to match all of it).", "bool",
            (t, c) => Run(t, _ => ((RegexValue)t).Regex.IsMatch(c.Str(0))),
            "/^[a-z]+$/i->test('Hello')");
        m.Method("match", "text: string",
            "The first match: { text, index, groups, captures }, where groups holds named groups (?<name>...) and captures numbered ones. null if none.", "map",
            (t, c) => Run(t, _ =>
            {
                var match = ((RegexValue)t).Regex.Match(c.Str(0));
                // The property pattern also covers a null result, so a failed match becomes script
                // null rather than an empty map.
                return match is not { Success: true } ? null : RegexValue.MatchMap(((RegexValue)t).Regex, match);
            }), "/(\\d{4})-(\\d\\d)/->match('Due 2026-11').groups");
        m.Method("match_all", "text: string",
            "Every match, as { text, index, groups, captures } maps.", "list",
            (t, c) => Run(t, _ => ((RegexValue)t).Regex.Matches(c.Str(0))
                .Select(match => RegexValue.MatchMap(((RegexValue)t).Regex, match)).ToList<object>()),
            "/\\d+/->match_all('3 cats, 12 dogs')->map(fn(m) => $m.text)");
        m.Method("replace", "text: string, with",
            "The text with every match replaced. with is text, where $1 and ${name} are groups, or fn(match) returning text.", "string",
            (t, c) => Run(t, _ =>
            {
                //with is text or a callable: $1 references don't help with computed output
                var with = Values.Unwrap(c.Arg(1));
                // Plain text goes to the .NET replacement syntax, where $1 and ${name} insert
                // groups and $$ writes a literal dollar sign.
                if (with is not ICallable f)
                {
                    return ((RegexValue)t).Regex.Replace(c.Str(0), c.Str(1));
                }
                // The callable runs once per match with that match's map, and Values.ToStr turns
                // whatever it returns into the replacement text.
                return ((RegexValue)t).Regex.Replace(c.Str(0),
                    match => Values.ToStr(c.Call(f, [RegexValue.MatchMap(((RegexValue)t).Regex, match)])));
            }), "/(\\d{4})-(\\d\\d)/->replace('2026-11', '$2/$1')");
        m.Method("split", "text: string",
            "The text split at every match.", "list",
            (t, c) => Run(t, _ => ((RegexValue)t).Regex.Split(c.Str(0)).Select<string, object>(x => x).ToList()),
            "/\\s*[,;]\\s*/->split('tea, coffee;milk')");
        m.Field("pattern", "string", "The pattern, without slashes or flags.",
            (t, _) => ((RegexValue)t).Pattern, "/^[a-z]+$/i.pattern");
        m.Field("flags", "string", "The flags, such as i.",
            (t, _) => ((RegexValue)t).Flags, "/^[a-z]+$/i.flags");
    }

    /// <summary>
    /// Parsing is left wholly to RegexValue.TryParse, which turns a failure into the problem half
    /// of the pair.
    /// </summary>
    public override (object? Value, string? Problem) Parse(string text)
    {
        return RegexValue.TryParse(text, out var regex, out var problem)
            ? (regex, null)
            : (null, problem);
    }

    /// <summary>
    /// The cast expects the target to be a RegexValue, and RegexValue.Run decides how the work is
    /// carried out.
    /// </summary>
    internal static object? Run(object? t, Func<System.Text.RegularExpressions.Regex, object?> work) =>
        RegexValue.Run<object?>((RegexValue)t!, work);
}

// ---- semver: NativeText, like duration, parsed and compared by its own rules ------

/// <summary>
/// A semver is NativeText: it keeps its text and its parts, and comparing two of them compares
/// numbers rather than the words.
/// </summary>
public sealed class SemverType : NativeType
{
    public override string Name => "semver";
    public override string Description =>
        "A semantic version such as 1.4.2, 2.0.0-beta.1 or 1.0.0+build.5. A leading v is dropped.";
    public override string Example => "1.4.2";
    public override RawText RawText => RawText.Word;
    public override IReadOnlyList<string> StringMethods { get; } = [.. KScript.Metadata.NativeTypes.Searchable, "split"];
    public override IReadOnlyList<string> Completions => ["0.1.0", "1.0.0", "1.0.0-beta.1", "2.0.0"];
    /// <summary>
    /// Equality goes through Compare, so build metadata is ignored: 1.0.0+a equals 1.0.0+b, though
    /// their texts differ.
    /// </summary>
    public override Equality Equality => Equality.By((a, b) => Compare((NativeText)a, (NativeText)b) == 0);
    public override Ordering Ordering => Ordering.By((a, b) => Compare((NativeText)a, (NativeText)b));
    public override Iteration Iteration => Iteration.None;

    protected override void DeclareOperators(NativeOperators o) { }

    protected override void DeclareListMembers(NativeListMembers l)
    {
        // A release is a version whose prerelease part is the empty string, which Read stores
        // whenever there is no dash.
        _ = l.Filter("releases", "Versions without a prerelease: 1.0.0 but not 1.1.0-rc.1.",
            v => Prerelease(v).Length == 0)
         .Filter("prereleases", "Versions with a prerelease, such as 1.1.0-rc.1 or 2.0.0-beta.",
            v => Prerelease(v).Length > 0)
         .Filter("release_candidates", "Versions whose prerelease starts with rc: 1.1.0-rc.1.",
            v => IsRelease(v, "rc"))
         .Filter("betas", "Versions whose prerelease starts with beta: 1.1.0-beta.2.",
            v => IsRelease(v, "beta"))
         .Filter("alphas", "Versions whose prerelease starts with alpha: 2.0.0-alpha.",
            v => IsRelease(v, "alpha"));
        // Prereleases are dropped first, and the rest are sorted with this type's Ordering, which
        // is Compare. For [1.0.0, 1.1.0-rc.1, 1.1.0-beta.2, 1.0.10] that leaves 1.0.0 and 1.0.10,
        // and because the parts compare as numbers, 1.0.10 comes last. LastOrDefault yields null
        // on an empty set.
        _ = l.WithItems("latest", "",
            "The highest release, leaving out prereleases (null when there is none). ->max() includes prereleases.",
            "semver", (items, _) => items.Where(v => Prerelease(Values.Unwrap(v)).Length == 0)
                .OrderBy(Values.Unwrap, System.Collections.Generic.Comparer<object>.Create(Ordering.Compare.Invoke)).LastOrDefault(),
            """
            <let name="x" type="semver[]" value="[1.0.0, 1.1.0-rc.1, 1.1.0-beta.2, 1.0.10]" />
            <echo>{ $x->latest() }</echo>
            """);
    }

    protected override void DeclareMembers(NativeMembers m)
    {
        // Part reads from the map Read built, so major, minor and patch come back as boxed
        // doubles.
        m.Field("major", "number", "The first number: 1 in 1.4.2.",
            (t, _) => Part(t, "major"), """
            <let name="x" type="semver" value="'1.4.2-beta.1'" />
            <echo>{ $x.major }</echo>
            """);
        m.Field("minor", "number", "The second number: 4 in 1.4.2.",
            (t, _) => Part(t, "minor"), """
            <let name="x" type="semver" value="'1.4.2-beta.1'" />
            <echo>{ $x.minor }</echo>
            """);
        m.Field("patch", "number", "The third number: 2 in 1.4.2.",
            (t, _) => Part(t, "patch"), """
            <let name="x" type="semver" value="'1.4.2-beta.1'" />
            <echo>{ $x.patch }</echo>
            """);
        m.Field("prerelease", "string",
            "What comes after -, such as beta.1, or '' for a release.",
            (t, _) => Part(t, "prerelease"), """
            <let name="x" type="semver" value="'1.4.2-beta.1'" />
            <echo>{ $x.prerelease }</echo>
            """);
        // Another semver is used as it is, while any other argument is read as text and parsed by
        // Require, which throws on bad text. For 1.4.2-beta.1 against 1.4.2 this gives -1.
        m.Method("compare", "other: semver",
            "-1, 0 or 1 as this version comes before, with or after the other (build metadata is ignored).", "number",
            (t, c) => (double)Compare((NativeText)t, c.Arg(0) is NativeText o && o.TypeName == "semver"
                ? o : Require(c.Str(0))),
            """
            <let name="x" type="semver" value="'1.4.2-beta.1'" />
            <echo>{ $x->compare('1.4.2') }</echo>
            """);
        m.Method("satisfies", "range: string",
            "True when the version is in the range: ^1.2.0, ~1.2, >=1.0.0 <2.0.0, 1.x, or several joined with ||.", "bool",
            (t, c) =>
            {
                // A malformed range is raised as an error rather than answered with false, with a
                // full stop added to the problem text.
                var satisfies = Satisfies((NativeText)t, c.Str(0), out var problem);
                return problem is null
                    ? satisfies
                    : throw new KScriptException(problem + ".", "Value");
            }, """
            <let name="x" type="semver" value="'1.4.2-beta.1'" />
            <echo>{ $x->satisfies('^1.2.0') }</echo>
            """);
        m.Method("bump", "part: string",
            "The next version: bump('major'), bump('minor') or bump('patch'). The prerelease is dropped.", "semver",
            (t, c) =>
            {
                // The parts are doubles, and a whole double interpolates without a decimal part,
                // so 1.4.2 bumped by minor gives the text 1.5.0.
                var major = (double)Part(t, "major");
                var minor = (double)Part(t, "minor");
                var patch = (double)Part(t, "patch");
                string bumped = c.Str(0) switch
                {
                    "major" => $"{major + 1}.0.0",
                    "minor" => $"{major}.{minor + 1}.0",
                    "patch" => (string)Part(t, "prerelease") == ""
                        ? $"{major}.{minor}.{patch + 1}" : $"{major}.{minor}.{patch}",  //2.0.0-beta.1 -> 2.0.0
                    string other => throw new KScriptException($"bump takes major, minor or patch, not '{other}'.", "Value"),
                };
                // The new text is parsed again so that the result carries its own parts map.
                return Require(bumped);
            },
            """
            <let name="x" type="semver" value="'1.4.2-beta.1'" />
            <echo>{ $x->bump('minor') }</echo>
            """);
    }

    public override (object? Value, string? Problem) Parse(string s) => Read(s);

    static object? Part(object? target, string name) => ((NativeText)target!).Part(name);

    /// <summary>
    /// On a failure Read runs a second time just to fetch its problem, which is then worded with
    /// the type's article form.
    /// </summary>
    static NativeText Require(string text) => Read(text).Value is NativeText version
        ? version : throw new KScriptException($"'{text}' isn't {KScript.Metadata.NativeTypes.Get("semver").WithArticle}: {Read(text).Problem}.", "Value");

    /// <summary>Parses 1.2.3, 2.0.0-beta.1+build.9, dropping a leading v. null and a reason on what isn't one.</summary>
    internal static (object? Value, string? Problem) Read(string s)
    {
        // Surrounding space is trimmed and at most one leading v or V is dropped, so v1.2.3 reads
        // as 1.2.3.
        s = s.Trim();
        if (s.StartsWith('v') || s.StartsWith('V'))
        {
            s = s[1..];
        }
        string? build = null, prerelease = null;
        // The plus is cut off before the dash is looked for, so a dash inside build metadata is
        // left alone: 1.0.0+build-5 has the build build-5 and no prerelease.
        int plus = s.IndexOf('+');
        if (plus >= 0)
        {
            build = s[(plus + 1)..];
            s = s[..plus];
        }
        // Only the first dash splits, so 1.0.0-rc-1 has the prerelease rc-1.
        int dash = s.IndexOf('-');
        if (dash >= 0)
        {
            prerelease = s[(dash + 1)..];
            s = s[..dash];
        }
        var numbers = s.Split('.');
        if (numbers.Length != 3)
        {
            return (null, "it needs three numbers, as in 1.4.2");
        }
        var nums = new List<double>();
        foreach (var x in numbers)
        {
            // Each part must be non-empty and consist of ASCII digits only, so signs, spaces and
            // decimal points are rejected.
            if (x.Length == 0 || !x.All(char.IsAsciiDigit))
            {
                return (null, $"'{x}' isn't a number");
            }
            // A lone 0 is allowed, but 01 is not.
            if (x.Length > 1 && x[0] == '0')
            {
                return (null, $"'{x}' can't start with 0");
            }
            nums.Add(double.Parse(x, System.Globalization.CultureInfo.InvariantCulture));
        }
        // A trailing dash or plus leaves an empty group, and splitting it gives one empty
        // identifier, so 1.0.0- is rejected as well.
        foreach (var group in new[] { prerelease, build }.Where(x => x is not null))
        {
            if (group!.Split('.').Any(x => x.Length == 0 || x.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-')))
            {
                return (null, $"'{group}' must be dot-separated letters, digits and -");
            }
        }
        // The stored text is rebuilt from the checked pieces, so it no longer has the v or the
        // outer whitespace.
        var clean = string.Join(".", numbers) + (prerelease is null ? "" : "-" + prerelease)
            + (build is null ? "" : "+" + build);
        // Every other member relies on these five keys, with an empty string standing for a
        // missing prerelease or build.
        return (new NativeText("semver", clean, new()
        {
            ["major"] = nums[0], ["minor"] = nums[1], ["patch"] = nums[2],
            ["prerelease"] = prerelease ?? "", ["build"] = build ?? ""
        }), null);
    }

    //the order semver prescribes: the numbers first, then 1.0.0-alpha before 1.0.0-beta, and a
    //release above any prerelease of it; build metadata plays no part
    internal static int Compare(NativeText a, NativeText b)
    {
        // The first number that differs settles the order, and Math.Sign keeps the result to -1, 0
        // or 1.
        foreach (var part in new[] { "major", "minor", "patch" })
        {
            int by = ((double)a.Part(part)).CompareTo((double)b.Part(part));
            if (by != 0) return Math.Sign(by);
        }
        var (one, two) = ((string)a.Part("prerelease"), (string)b.Part("prerelease"));
        // When either side has no prerelease, the release ranks higher, and two releases with
        // equal numbers are equal.
        if (one.Length == 0 || two.Length == 0)
        {
            return one.Length == two.Length ? 0 : one.Length == 0 ? 1 : -1;
        }
        var ones = one.Split('.');
        var twos = two.Split('.');
        for (int i = 0; i < Math.Min(ones.Length, twos.Length); i++)
        {
            // Two numeric identifiers compare as numbers, so beta.2 comes before beta.11. A
            // numeric identifier ranks below a word, and two words compare by ordinal, which is
            // case-sensitive.
            bool ab = long.TryParse(ones[i], out var an), bb = long.TryParse(twos[i], out var bn);
            int by = ab && bb ? an.CompareTo(bn) : ab ? -1 : bb ? 1 : string.CompareOrdinal(ones[i], twos[i]);
            if (by != 0) return Math.Sign(by);
        }
        return Math.Sign(ones.Length.CompareTo(twos.Length));  //1.0.0-beta.2 above 1.0.0-beta
    }

    /// <summary>True when the version is in the range: ^1.2.0, ~1.2, >=1.0.0 <2.0.0, 1.x, || for several.</summary>
    internal static bool Satisfies(NativeText version, string range, out string? problem)
    {
        problem = null;
        // Each alternative is a space-separated list of comparators that must all hold, and the
        // first one that holds returns true. An empty range, or an empty alternative such as the
        // one after 1.x ||, has no comparators and so matches any version.
        foreach (var alternative in range.Split("||"))      //any of these will do
        {
            bool all = true;
            foreach (var word in alternative.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // The operator is the run of leading comparison characters, so >=1.2 gives >= and
                // 1.2, while an unknown run such as => fails further on.
                var op = new string(word.TakeWhile(c => c is '<' or '=' or '>' or '^' or '~').ToArray());
                var arg = word[op.Length..];
                if (arg == "*")
                {
                    continue;  //anything
                }
                var bits = arg.TrimStart('v').Split('.');
                //missing parts, and x or *, read as 0; given counts the parts written
                int given = Math.Min(3, bits.TakeWhile(b => b is not ("x" or "X" or "*")).Count());
                var (bound, error) = Read(string.Join(".", Enumerable.Range(0, 3).Select(i => i < given ? bits[i] : "0")));
                if (bound is not NativeText target || error is not null)
                {
                    problem = $"'{word}' isn't a version range part (use ^1.2.0, ~1.2, >=1.0.0, 1.x or 1.2.3)";
                    return false;
                }
                // Splitting on dots cuts 1.2.3-beta.1 into 1, 2, 3-beta and 1, so the whole
                // argument is read again to keep the full prerelease beta.1 in the bound.
                if (arg.Contains('-') && given == 3)
                {
                    (bound, error) = Read(arg);
                    if (bound is NativeText exact && error is null)
                    {
                        target = exact;         //=1.2.3-beta.1
                    }
                }
                int sign = Compare(version, target);
                double major = (double)target.Part("major"), minor = (double)target.Part("minor"), patch = (double)target.Part("patch");
                bool? ok = op switch
                {
                    "=" or "" => given == 3 ? sign == 0 : (given < 1 || (double)version.Part("major") == major)
                        && (given < 2 || (double)version.Part("minor") == minor),
                    ">" => sign > 0,
                    ">=" => sign >= 0,
                    "<" => sign < 0,
                    "<=" => sign <= 0,
                    "~" => sign >= 0 && (double)version.Part("major") == major
                        && (given < 2 || (double)version.Part("minor") == minor),
                    "^" => sign >= 0 && (major > 0 ? (double)version.Part("major") == major   //below 1.0.0 the range stops at the next minor, or the next patch
                        : minor > 0 || given < 3 ? (double)version.Part("major") == 0 && (given < 2 || (double)version.Part("minor") == minor)
                            : (double)version.Part("major") == 0 && (double)version.Part("minor") == 0 && (double)version.Part("patch") == patch),
                    _ => null,
                };
                if (ok is null)
                {
                    problem = $"'{op}' isn't a version comparison (use ^, ~, >, >=, <, <= or =)";
                    return false;
                }
                // A failed comparator doesn't end the loop, so a malformed word later in the same
                // alternative is still reported as a problem.
                if (ok == false)
                {
                    all = false;
                }
            }
            if (all)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The cast relies on Read having stored the prerelease part as a string.
    /// </summary>
    static string Prerelease(object? v) => (string)Part(v, "prerelease")!;
    static bool IsRelease(object? v, string tag) => Prerelease(v).Split('.')[0]
        .StartsWith(tag, StringComparison.OrdinalIgnoreCase);
}
